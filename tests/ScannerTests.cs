/*
 * Runs each discovery scanner against the devices listed for the test LAN and checks what it
 * reports. Each test passes a scanner call to TestLan.Collect, which gathers every report with
 * repeats kept, then matches reports to listed cameras by IP. Expected brand, main RTSP address
 * and protocol label are computed from CameraProfiles and TestLan.RtspMain or written out
 * literally. A change to a brand profile's stream path or to a scanner's label must therefore be
 * made on both sides.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Xunit;

namespace OnvifScanner.Tests
{
    /// <summary>
    /// Each scanner against the stand-in cameras; run inside the test LAN's PC namespace.
    /// </summary>
    public class ScannerTests
    {
        [Fact]
        public void OnvifFindsEveryCameraOnceWithScopesAndBrand()
        {
            // Collect keeps repeats, so the Assert.Single below fails when a camera is reported
            // twice as well as when it is missed.
            List<DeviceInfo> found = TestLan.Collect(report => new DiscoveryScanner().Scan(3, "", report, CancellationToken.None));
            // The "web" entry is skipped here and checked at the end, where it must not be
            // reported at all.
            foreach (Camera camera in TestLan.Cameras().Where(c => c.Vendor != "web"))
            {
                DeviceInfo device = Assert.Single(found, d => d.Ip == camera.Ip);
                // The expected brand comes from GuessBrand on the name, a space and the model, not
                // from the vendor column.
                string brand = CameraProfiles.GuessBrand(camera.Name + " " + camera.Model);
                // The key is the IP with port 80 appended.
                Assert.Equal(camera.Ip + ":80", device.Key);
                Assert.Equal(camera.Name, device.Name);
                Assert.Equal(camera.Model, device.Model);
                Assert.Equal(brand, device.Brand);
                // RtspMain returns null for brands without a main path, so for such a camera the
                // device must carry no main RTSP address.
                Assert.Equal(TestLan.RtspMain(brand, camera.Ip), device.RtspMain);
                Assert.Equal("http://" + camera.Ip + "/onvif/device_service", device.OnvifUrl);
            }
            Assert.DoesNotContain(found, d => d.Ip == TestLan.Camera("web").Ip);
        }

        [Fact]
        public void SadpFindsHikvisionOnceWithModelFromDeviceType()
        {
            Camera camera = TestLan.Camera("hikvision");
            // Unlike the other scanners, this one gets a non-empty second argument.
            List<DeviceInfo> found = TestLan.Collect(report => new SadpScanner().Scan(3, "198.51.100.1", report, CancellationToken.None));
            // Single without a predicate means the whole result is one device, so no other listed
            // camera may be reported.
            DeviceInfo device = Assert.Single(found);
            Assert.Equal(camera.Ip, device.Ip);
            // If the listed name equalled the model, the next assertion could not show that Model
            // is filled from something other than the name.
            Assert.NotEqual(camera.Model, camera.Name);
            Assert.Equal(camera.Model, device.Model);
            Assert.Equal(camera.Name, device.Name);
            Assert.Equal(camera.Serial, device.Serial);
            // Expected MAC is the listed one upper-cased with dashes turned to colons, e.g.
            // "0a-1b" becomes "0A:1B".
            Assert.Equal(camera.Mac.ToUpperInvariant().Replace('-', ':'), device.Mac);
            Assert.Equal(TestLan.RtspMain(CameraProfiles.Hikvision, camera.Ip), device.RtspMain);
            Assert.Equal("海康 SADP", device.Protocol);
        }

        [Fact]
        public void DahuaFindsTheDahuaCameraOnce()
        {
            Camera camera = TestLan.Camera("dahua");
            List<DeviceInfo> found = TestLan.Collect(report => new DahuaScanner().Scan(3, "", report, CancellationToken.None));
            // Only the one matching camera may appear; any other listed device reported here fails
            // the test.
            DeviceInfo device = Assert.Single(found);
            Assert.Equal(camera.Ip, device.Ip);
            Assert.Equal(camera.Model, device.Model);
            Assert.Equal(camera.Serial, device.Serial);
            Assert.Equal(camera.Name, device.Name);
            Assert.Equal(camera.Mac.ToUpperInvariant().Replace('-', ':'), device.Mac);
            Assert.Equal(CameraProfiles.Dahua, device.Brand);
            Assert.Equal(TestLan.RtspMain(CameraProfiles.Dahua, camera.Ip), device.RtspMain);
            Assert.Equal("大华 DHDiscover", device.Protocol);
        }

        [Fact]
        public void HttpSweepFindsBrandedPagesOnlyWithinItsTime()
        {
            Stopwatch watch = Stopwatch.StartNew();
            List<DeviceInfo> found = TestLan.Collect(report => new HttpFingerprintScanner().Scan(15, "", report, CancellationToken.None));
            // Allows one second beyond the 15 passed to Scan; the elapsed time is the failure
            // message.
            Assert.True(watch.Elapsed.TotalSeconds < 16, watch.Elapsed.ToString());
            foreach (Camera camera in TestLan.Cameras())
            {
                // Cameras with vendor "generic" or "web" must not be matched at all; every other
                // one must be found exactly once with its vendor's brand.
                if (camera.Vendor == "generic" || camera.Vendor == "web")
                {
                    Assert.DoesNotContain(found, d => d.Ip == camera.Ip);
                    continue;
                }
                DeviceInfo device = Assert.Single(found, d => d.Ip == camera.Ip);
                Assert.Equal(camera.Brand, device.Brand);
                Assert.Equal("HTTP 指纹", device.Protocol);
                Assert.Equal("http://" + camera.Ip + "/", device.WebUrl);
            }
            // No IP may be reported twice, including IPs that are not in the camera list.
            Assert.Equal(found.Count, found.Select(d => d.Ip).Distinct().Count());
        }

        [Fact]
        public void HttpSweepStopsOnCancellation()
        {
            Stopwatch watch = Stopwatch.StartNew();
            // The token cancels after 300 ms, so the scan must end well before its 15; the report
            // action is null, so Scan must also return without throwing when given none.
            new HttpFingerprintScanner().Scan(15, "", null, new CancellationTokenSource(300).Token);
            Assert.True(watch.Elapsed.TotalSeconds < 3, watch.Elapsed.ToString());
        }

        [Fact]
        public void SdkHelpersFindTheirVendorsCamera()
        {
            // Each row holds the vendor key, helper executable, expected brand and expected
            // protocol label.
            foreach (string[] helper in new string[][] { new string[] { "uniview", "UNVDiscovery.exe", "宇视", "宇视 SDK" }, new string[] { "jovision", "JovisionDiscovery.exe", "中维世纪", "中维 SDK" } })
            {
                Camera camera = TestLan.Camera(helper[0]);
                List<DeviceInfo> found = TestLan.Collect(report => NativeDiscovery.Scan(helper[0], helper[1], helper[2], helper[3], 2, report, CancellationToken.None));
                DeviceInfo device = Assert.Single(found);
                Assert.Equal(camera.Ip, device.Ip);
                Assert.Equal(camera.Model, device.Model);
                Assert.Equal(camera.Name, device.Name);
                // Brand and protocol are compared with the row's literal values rather than with
                // CameraProfiles.
                Assert.Equal(helper[2], device.Brand);
                Assert.Equal(helper[3], device.Protocol);
                Assert.Equal(TestLan.RtspMain(helper[2], camera.Ip), device.RtspMain);
            }
        }
    }
}
