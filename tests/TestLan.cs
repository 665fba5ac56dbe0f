/*
 * Reads the test LAN's device list from stubs/cameras.txt and gives the scanner tests their shared
 * helpers: camera lookup by vendor, the expected main RTSP address per brand, collecting reports,
 * and running code on an STA thread. Cameras() rereads the file on every call. The assembly
 * attribute turns off parallel execution for the whole test assembly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OnvifScanner.Tests
{
    /// <summary>
    /// One line of stubs/cameras.txt, the stand-in devices of the test LAN.
    /// </summary>
    internal sealed class Camera
    {
        /// <summary>
        /// Fields follow the file's columns in order: IP, vendor, model, serial, MAC, then the rest
        /// of the line as the name.
        /// </summary>
        public string Ip;
        public string Vendor;
        public string Model;
        public string Serial;
        public string Mac;
        public string Name;

        /// <summary>
        /// Throws KeyNotFoundException for a vendor missing from Brands.
        /// </summary>
        public string Brand { get { return TestLan.Brands[Vendor]; } }
    }

    internal static class TestLan
    {
        /// <summary>
        /// "web" maps to an empty brand.
        /// </summary>
        public static readonly Dictionary<string, string> Brands = new Dictionary<string, string>
        {
            { "hikvision", CameraProfiles.Hikvision }, { "dahua", CameraProfiles.Dahua }, { "uniview", CameraProfiles.Uniview },
            { "jovision", CameraProfiles.Jovision }, { "tiandy", CameraProfiles.Tiandy }, { "generic", CameraProfiles.Generic }, { "web", "" }
        };

        /// <summary>
        /// Keyed by brand value, not vendor; generic and web have no entry.
        /// </summary>
        private static readonly Dictionary<string, string> MainPaths = new Dictionary<string, string>
        {
            { CameraProfiles.Hikvision, ":554/Streaming/Channels/101" }, { CameraProfiles.Dahua, ":554/cam/realmonitor?channel=1&subtype=0" },
            { CameraProfiles.Uniview, ":554/media/video1" }, { CameraProfiles.Jovision, ":8554/live0.264" }, { CameraProfiles.Tiandy, ":554/1/1" }
        };

        public static List<Camera> Cameras()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs/cameras.txt"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return File.ReadAllLines(Path.Combine(dir, "stubs/cameras.txt"))
                .Where(line => line.Trim().Length > 0 && !line.TrimStart().StartsWith("#"))
                .Select(line => line.Split(new char[] { ' ', '\t' }, 6, StringSplitOptions.RemoveEmptyEntries))
                .Select(f => new Camera { Ip = f[0], Vendor = f[1], Model = f[2], Serial = f[3], Mac = f[4], Name = f[5].Trim() })
                .ToList();
        }

        public static Camera Camera(string vendor)
        {
            // Single throws unless exactly one listed camera has that vendor.
            return Cameras().Single(c => c.Vendor == vendor);
        }

        /// <summary>
        /// The main RTSP address that brand's profile gives, or null for brands without one.
        /// </summary>
        public static string RtspMain(string brand, string ip)
        {
            return MainPaths.ContainsKey(brand) ? "rtsp://" + ip + MainPaths[brand] : null;
        }

        /// <summary>
        /// Runs scan with a report action and returns every report, repeats included.
        /// </summary>
        public static List<DeviceInfo> Collect(Action<Action<DeviceInfo>> scan)
        {
            List<DeviceInfo> found = new List<DeviceInfo>();
            // Adds run under a lock on the list, so reports arriving from more than one thread
            // cannot interleave inside List.Add.
            scan(device => { lock (found) found.Add(device); });
            return found;
        }

        /// <summary>
        /// Runs body on an STA thread, as the program's own UI thread is.
        /// </summary>
        public static void OnSta(Action body)
        {
            Exception error = null;
            // The exception is caught on the worker thread, because one left unhandled there would
            // end the process instead of failing the test.
            Thread thread = new Thread(() => { try { body(); } catch (Exception ex) { error = ex; } });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            // Rethrows on the calling thread with the original stack trace kept.
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }
    }
}
