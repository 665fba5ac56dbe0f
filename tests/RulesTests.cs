/*
 * Checks the rules behind the scans without sockets. CameraProfiles helpers are called directly,
 * and each scanner's private static Parse is invoked by reflection on hand-built replies from one
 * sender. NativeDiscovery runs on shell scripts written as Helper.exe in new folders beside the
 * test binaries.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using Xunit;

namespace OnvifScanner.Tests
{
    /// <summary>
    /// The rules and error paths that the scans rest on, without the network.
    /// </summary>
    public class RulesTests
    {
        private static readonly IPEndPoint Sender = new IPEndPoint(IPAddress.Parse("198.51.100.30"), 3702);

        /// <summary>
        /// Found by name only. DiscoveryScanner's version takes the seen map and a report callback;
        /// the others return a DeviceInfo or null.
        /// </summary>
        private static object Parse(Type scanner, params object[] args)
        {
            return scanner.GetMethod("Parse", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
        }

        /// <summary>
        /// Rule order decides, not position in the text: uniview hik gives Hikvision though uniview
        /// comes first, and null gives Generic.
        /// </summary>
        [Fact]
        public void BrandGuessFollowsRuleOrder()
        {
            Assert.Equal(CameraProfiles.Hikvision, CameraProfiles.GuessBrand("uniview hik"));
            Assert.Equal(CameraProfiles.Tiandy, CameraProfiles.GuessBrand("IPTRONIC TVT"));
            Assert.Equal(CameraProfiles.Generic, CameraProfiles.GuessBrand(null));
        }

        /// <summary>
        /// The WebUrl already set is kept despite web port 82, while Name, the ONVIF address on the
        /// default port and Protocol ONVIF are filled. For Generic, port 8080 goes into WebUrl, the
        /// endpoint string becomes Endpoint and no RTSP address is made.
        /// </summary>
        [Fact]
        public void ApplyFillsOnlyEmptyFieldsWithTheBrandsDefaults()
        {
            DeviceInfo device = new DeviceInfo();
            device.Ip = "198.51.100.30";
            device.WebUrl = "http://kept/";
            CameraProfiles.Apply(device, CameraProfiles.Uniview, 82, "", -1);
            Assert.Equal("http://kept/", device.WebUrl);
            Assert.Equal(CameraProfiles.Uniview, device.Name);
            Assert.Equal("http://198.51.100.30/onvif/device_service", device.OnvifUrl);
            Assert.Equal("rtsp://198.51.100.30:554/media/video2", device.RtspSub);
            Assert.Equal("ONVIF", device.Protocol);

            DeviceInfo generic = new DeviceInfo();
            generic.Ip = "198.51.100.31";
            CameraProfiles.Apply(generic, CameraProfiles.Generic, 8080, "http://198.51.100.31:8000/onvif", 8000);
            Assert.Equal("http://198.51.100.31:8080/", generic.WebUrl);
            Assert.Equal("http://198.51.100.31:8000/onvif", generic.Endpoint);
            Assert.Null(generic.RtspMain);
        }

        /// <summary>
        /// AddProtocol drops repeats and null, keeping first order. NormalizeMac trims, uppercases
        /// and turns dots into colons, and gives "" for null. FirstString ignores key case and
        /// takes the first hit, and a number gives "". FirstInt returns the default 7 for a value
        /// past the int range or a negative one.
        /// </summary>
        [Fact]
        public void ProtocolsMacsAndJsonValues()
        {
            DeviceInfo device = new DeviceInfo();
            CameraProfiles.AddProtocol(device, "ONVIF");
            CameraProfiles.AddProtocol(device, "海康 SADP");
            CameraProfiles.AddProtocol(device, "ONVIF");
            CameraProfiles.AddProtocol(device, null);
            Assert.Equal("ONVIF / 海康 SADP", device.Protocol);

            Assert.Equal("AABB:CCDD:EEFF", CameraProfiles.NormalizeMac(" aabb.ccdd.eeff "));
            Assert.Equal("", CameraProfiles.NormalizeMac(null));
            Assert.Equal("x1", CameraProfiles.FirstString("{\"IP\" : \"x1\",\"ip\":\"x2\"}", "ip"));
            Assert.Equal("", CameraProfiles.FirstString("{\"ip\":1}", "ip"));
            Assert.Equal(7, CameraProfiles.FirstInt("{\"port\":99999999999}", "port", 7));
            Assert.Equal(7, CameraProfiles.FirstInt("{\"port\":-5}", "port", 7));
        }

        /// <summary>
        /// One match lists a URN and an http XAddr; the http one gives port 8080, and the name
        /// scope Cam%201/x gives Cam 1. The other, without XAddrs, keys on sender and port 80 with
        /// the default endpoint and name, and HIK-1 makes it Hikvision. A repeat of the same XAddr
        /// sets found[0]'s model to M2 without a new report. Text that is not XML is dropped
        /// without throwing.
        /// </summary>
        [Fact]
        public void OnvifRepliesKeyByXAddrAndRepeatsOnlyUpdate()
        {
            Dictionary<string, DeviceInfo> seen = new Dictionary<string, DeviceInfo>();
            List<DeviceInfo> found = new List<DeviceInfo>();
            Action<DeviceInfo> report = found.Add;
            string match = "<e:Envelope xmlns:e=\"http://www.w3.org/2003/05/soap-envelope\" xmlns:d=\"http://schemas.xmlsoap.org/ws/2005/04/discovery\"><e:Body><d:ProbeMatches>{0}</d:ProbeMatches></e:Body></e:Envelope>";
            string first = "<d:ProbeMatch><d:XAddrs>urn:x http://cam.local:8080/onvif/device_service</d:XAddrs><d:Scopes>onvif://www.onvif.org/name/Cam%201/x</d:Scopes></d:ProbeMatch>"
                + "<d:ProbeMatch><d:Scopes>onvif://www.onvif.org/hardware/HIK-1</d:Scopes></d:ProbeMatch>";
            string repeat = "<d:ProbeMatch><d:XAddrs>http://cam.local:8080/onvif/device_service</d:XAddrs><d:Scopes>onvif://www.onvif.org/hardware/M2</d:Scopes></d:ProbeMatch>";
            Parse(typeof(DiscoveryScanner), Encoding.UTF8.GetBytes(String.Format(match, first)), Sender, seen, report);
            Parse(typeof(DiscoveryScanner), Encoding.UTF8.GetBytes(String.Format(match, repeat)), Sender, seen, report);
            Parse(typeof(DiscoveryScanner), Encoding.UTF8.GetBytes("not xml"), Sender, seen, report);

            Assert.Equal(2, found.Count);
            Assert.Equal("198.51.100.30:8080", found[0].Key);
            Assert.Equal("Cam 1", found[0].Name);
            Assert.Equal("M2", found[0].Model);
            Assert.Equal("198.51.100.30:80", found[1].Key);
            Assert.Equal("ONVIF 设备", found[1].Name);
            Assert.Equal(CameraProfiles.Hikvision, found[1].Brand);
            Assert.Equal("http://198.51.100.30/onvif/device_service", found[1].Endpoint);
        }

        /// <summary>
        /// No IPv4Address gives the sender's IP, and a HttpPort that is not a number gives port 80;
        /// DeviceType fills both Name and Model. A root of Probe rather than ProbeMatch gives null.
        /// </summary>
        [Fact]
        public void SadpReplyFallsBackToSenderAndPort80()
        {
            DeviceInfo device = (DeviceInfo)Parse(typeof(SadpScanner), Encoding.UTF8.GetBytes("<ProbeMatch><DeviceType>DS-1</DeviceType><HttpPort>abc</HttpPort></ProbeMatch>"), Sender);
            Assert.Equal("198.51.100.30", device.Ip);
            Assert.Equal("DS-1", device.Name);
            Assert.Equal("DS-1", device.Model);
            Assert.Equal("http://198.51.100.30/", device.WebUrl);
            Assert.Equal("海康 SADP", device.Protocol);
            Assert.Null(Parse(typeof(SadpScanner), Encoding.UTF8.GetBytes("<Probe><Uuid>1</Uuid></Probe>"), Sender));
        }

        /// <summary>
        /// The packet carries DHIP at offset 4, the body length at 16 and the JSON from 32. The
        /// sender's IP, HttpPort 8080 and the brand as Name fill the gaps. A wrong marker, or data
        /// shorter than the 32-byte header, gives null.
        /// </summary>
        [Fact]
        public void DahuaReplyNeedsTheHeaderAndFallsBackToSender()
        {
            byte[] body = Encoding.UTF8.GetBytes("{\"params\":{\"deviceInfo\":{\"DeviceType\":\"IPC-1\",\"HttpPort\":8080}}}");
            byte[] packet = new byte[32 + body.Length];
            packet[0] = 0x20;
            Encoding.ASCII.GetBytes("DHIP").CopyTo(packet, 4);
            BitConverter.GetBytes(body.Length).CopyTo(packet, 16);
            body.CopyTo(packet, 32);
            DeviceInfo device = (DeviceInfo)Parse(typeof(DahuaScanner), packet, Sender);
            Assert.Equal("198.51.100.30", device.Ip);
            Assert.Equal("IPC-1", device.Model);
            Assert.Equal(CameraProfiles.Dahua, device.Name);
            Assert.Equal("http://198.51.100.30:8080/", device.WebUrl);
            Assert.Equal("大华 DHDiscover", device.Protocol);

            Encoding.ASCII.GetBytes("XXXX").CopyTo(packet, 4);
            Assert.Null(Parse(typeof(DahuaScanner), packet, Sender));
            Assert.Null(Parse(typeof(DahuaScanner), new byte[10], Sender));
        }

        /// <summary>
        /// Writes a helper script under the program's folder and runs NativeDiscovery on it.
        /// </summary>
        private static List<DeviceInfo> RunHelper(string script, int timeoutSeconds, CancellationToken token)
        {
            // Scan gets the folder relative to the program's base directory, and the #! line lets
            // Unix run Helper.exe as a shell script.
            string folder = "helper-" + Guid.NewGuid().ToString("N");
            string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, folder);
            Directory.CreateDirectory(dir);
            try
            {
                File.WriteAllText(Path.Combine(dir, "Helper.exe"), "#!/bin/sh\n" + script + "\n");
                Process.Start("chmod", "+x " + Path.Combine(dir, "Helper.exe")).WaitForExit();
                return TestLan.Collect(report => NativeDiscovery.Scan(folder, "Helper.exe", CameraProfiles.Tiandy, "天地 SDK", timeoutSeconds, report, token));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void HelperLinesNeedAnIpAndCountOnce()
        {
            // The line without ip is dropped, aa-bb becomes AA:BB, and a second line for the same
            // IP adds no report and leaves model M. The script saves its first argument beside the
            // helper folder, showing that Scan passes the timeout, 5. The Tiandy brand given to
            // Scan yields the RTSP path /1/1.
            List<DeviceInfo> found = RunHelper("echo '{\"name\":\"no ip\"}'; echo '{\"ip\":\"198.51.100.40\",\"mac\":\"aa-bb\",\"model\":\"M\"}'; echo '{\"ip\":\"198.51.100.40\"}'; echo \"$1\" > \"$(dirname \"$0\")/../helper-args\"", 5, CancellationToken.None);
            DeviceInfo device = Assert.Single(found);
            Assert.Equal("M", device.Model);
            Assert.Equal("AA:BB", device.Mac);
            Assert.Equal("天地 SDK", device.Protocol);
            Assert.Equal("rtsp://198.51.100.40:554/1/1", device.RtspMain);
            Assert.Equal("http://198.51.100.40/", device.WebUrl);
            Assert.Equal("5", File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "helper-args")).Trim());
        }

        [Fact]
        public void HelperIsEndedPastItsTimeOrOnCancellation()
        {
            // exec lets sleep take over the shell's process, so ending the helper ends sleep. With
            // a 1 s timeout Scan returns after 3 to 8 s, so it waits past the timeout before
            // ending the helper. A cancel after 500 ms ends a 30 s run within 4 s.
            Stopwatch watch = Stopwatch.StartNew();
            RunHelper("exec sleep 60", 1, CancellationToken.None);
            Assert.InRange(watch.Elapsed.TotalSeconds, 3, 8);

            watch.Restart();
            RunHelper("exec sleep 60", 30, new CancellationTokenSource(500).Token);
            Assert.True(watch.Elapsed.TotalSeconds < 4, watch.Elapsed.ToString());

            watch.Restart();
            // A helper that does not exist gives no devices and no exception, within a second.
            Assert.Empty(TestLan.Collect(report => NativeDiscovery.Scan("missing", "Missing.exe", CameraProfiles.Uniview, "宇视 SDK", 30, report, CancellationToken.None)));
            Assert.True(watch.Elapsed.TotalSeconds < 1, watch.Elapsed.ToString());
        }
    }
}
