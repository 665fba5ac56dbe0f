/*
 * Adds discovery paths beside WS-Discovery: two vendor UDP search protocols, an HTTP banner sweep
 * of the local /24 subnets, and launching an external discovery helper. The two UDP scanners only
 * supply probe bytes and a reply parser; VendorNet.Exchange owns the sockets, the resend timing
 * and the per-IP filtering. Each path turns what it finds into a DeviceInfo through
 * VendorNet.NewDevice or CameraProfiles.Apply, so defaults are filled the same way everywhere.
 * Each scanner blocks its caller while it runs and reports through an onFound callback, which the
 * sweep and the helper call from other threads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using System.Net.NetworkInformation;

namespace OnvifScanner
{
    internal static class VendorNet
    {
        /// <summary>
        /// Same rule as DiscoveryScanner's address list: up, non-loopback IPv4 addresses, narrowed
        /// to the selected one, falling back to IPAddress.Any alone.
        /// </summary>
        public static List<IPAddress> LocalAddresses(string selected)
        {
            List<IPAddress> result = new List<IPAddress>();
            try
            {
                foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    foreach (UnicastIPAddressInformation ip in nic.GetIPProperties().UnicastAddresses)
                    {
                        if (ip.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                        if (!String.IsNullOrEmpty(selected) && selected != ip.Address.ToString()) continue;
                        result.Add(ip.Address);
                    }
                }
            }
            catch { }
            if (result.Count == 0) result.Add(IPAddress.Any);
            return result;
        }

        public static string SubnetPrefix(IPAddress address)
        {
            byte[] b = address.GetAddressBytes();
            return b[0] + "." + b[1] + "." + b[2] + ".";
        }

        /// <summary>
        /// Opens one UDP socket per local address, joined to the group, and until the timeout or
        /// cancellation sends the probes of each round to the group and to the limited broadcast
        /// address on port, every 900 ms. Each reply goes through parse, and the first device for
        /// an IP is reported.
        /// </summary>
        public static void Exchange(int timeoutSeconds, string interfaceAddress, IPAddress group, int port, Func<byte[][]> buildProbes, Func<byte[], IPEndPoint, DeviceInfo> parse, Action<DeviceInfo> onFound, CancellationToken token)
        {
            List<UdpClient> clients = new List<UdpClient>();
            try
            {
                foreach (IPAddress localAddress in LocalAddresses(interfaceAddress))
                {
                    UdpClient client = null;
                    try
                    {
                        client = new UdpClient(AddressFamily.InterNetwork);
                        client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                        client.Client.Bind(new IPEndPoint(localAddress, 0));
                        // The Broadcast option lets the socket send to the limited broadcast
                        // address.
                        client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, true);
                        // A socket bound to IPAddress.Any joins the group on the default
                        // interface; a socket bound to a specific address joins on that address's
                        // interface.
                        if (!localAddress.Equals(IPAddress.Any)) client.JoinMulticastGroup(group, localAddress);
                        else client.JoinMulticastGroup(group);
                        client.MulticastLoopback = false;
                        // The 70 ms receive timeout bounds one pass over the sockets, so resends
                        // and cancellation are checked soon.
                        client.Client.ReceiveTimeout = 70;
                        clients.Add(client);
                    }
                    catch { if (client != null) client.Close(); }
                }

                // If no socket opened, the loop sends and reads nothing and only waits out the
                // timeout, which is at least one second.
                DateTime end = DateTime.Now.AddSeconds(Math.Max(1, timeoutSeconds));
                DateTime nextSend = DateTime.MinValue;
                HashSet<string> seen = new HashSet<string>();
                while (DateTime.Now < end && !token.IsCancellationRequested)
                {
                    if (DateTime.Now >= nextSend)
                    {
                        // Probes are rebuilt each round, so builders can put a new id into each
                        // one.
                        byte[][] probes = buildProbes();
                        foreach (UdpClient client in clients)
                        {
                            foreach (byte[] data in probes)
                            {
                                try { client.Send(data, data.Length, new IPEndPoint(group, port)); } catch { }
                                try { client.Send(data, data.Length, new IPEndPoint(IPAddress.Broadcast, port)); } catch { }
                            }
                        }
                        nextSend = DateTime.Now.AddMilliseconds(900);
                    }

                    foreach (UdpClient client in clients)
                    {
                        try
                        {
                            IPEndPoint remote = new IPEndPoint(IPAddress.Any, 0);
                            byte[] data = client.Receive(ref remote);
                            DeviceInfo device = parse(data, remote);
                            // parse returns null for anything it does not accept, and that
                            // datagram is dropped.
                            if (device == null) continue;
                            // Deduplication is by IP only, across ports and sockets. The first
                            // parsed reply for an address is reported, and later ones are dropped
                            // even when they bring new details. onFound runs on the calling
                            // thread.
                            string key = device.Ip;
                            if (seen.Add(key) && onFound != null) onFound(device);
                        }
                        catch (SocketException) { }
                        catch { }
                    }
                }
            }
            finally
            {
                foreach (UdpClient client in clients) try { client.Close(); } catch { }
            }
        }

        public static DeviceInfo NewDevice(string ip, int httpPort, string name, string model, string serial, string mac, string brand, string protocol)
        {
            DeviceInfo device = new DeviceInfo();
            device.Ip = ip;
            device.Port = httpPort;
            device.Name = name;
            device.Model = model;
            device.Serial = serial;
            device.Mac = CameraProfiles.NormalizeMac(mac);
            device.Brand = brand;
            device.Protocol = protocol;
            device.LastSeen = DateTime.Now;
            CameraProfiles.Apply(device, brand, httpPort, "", 80);
            return device;
        }
    }

    public sealed class SadpScanner
    {
        private static readonly IPAddress Multicast = IPAddress.Parse("239.255.255.250");
        private const int Port = 37020;

        public void Scan(int timeoutSeconds, string interfaceAddress, Action<DeviceInfo> onFound, CancellationToken token)
        {
            VendorNet.Exchange(timeoutSeconds, interfaceAddress, Multicast, Port, BuildProbes, Parse, onFound, token);
        }

        /// <summary>
        /// Both probes of a round share one uuid and differ only in the Types value; a new uuid is
        /// made each round.
        /// </summary>
        private static byte[][] BuildProbes()
        {
            string uuid = Guid.NewGuid().ToString();
            string[] probes = new string[]
            {
                "<?xml version=\"1.0\" encoding=\"utf-8\"?><Probe><Uuid>" + uuid + "</Uuid><Types>inquiry</Types></Probe>",
                "<?xml version=\"1.0\" encoding=\"utf-8\"?><Probe><Uuid>" + uuid + "</Uuid><Types>inquiry_v32</Types></Probe>"
            };
            return probes.Select(probe => Encoding.UTF8.GetBytes(probe)).ToArray();
        }

        private static DeviceInfo Parse(byte[] data, IPEndPoint remote)
        {
            try
            {
                string text = Encoding.UTF8.GetString(data);
                // This text check skips XML parsing for datagrams that cannot hold a match. Any
                // parse failure returns null through the catch.
                if (text.IndexOf("<ProbeMatch", StringComparison.OrdinalIgnoreCase) < 0) return null;
                XDocument doc = XDocument.Parse(text);
                // Only the first ProbeMatch in a datagram is used.
                XElement node = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "ProbeMatch");
                if (node == null) return null;
                // The reported IPv4Address field takes precedence over the sender's address.
                string ip = Value(node, "IPv4Address");
                if (String.IsNullOrEmpty(ip)) ip = remote.Address.ToString();
                string model = Value(node, "DeviceType");
                string name = Value(node, "DeviceDescription");
                // The name falls back from the description to the device type, and then to a
                // default label.
                string displayName = String.IsNullOrEmpty(name) ? model : name;
                string serial = Value(node, "DeviceSN");
                string mac = CameraProfiles.NormalizeMac(Value(node, "MAC"));
                // Example: HttpPort "8080" gives 8080; missing, zero, negative or non-numeric text
                // gives 80.
                int httpPort = ParseInt(Value(node, "HttpPort"), 80);
                DeviceInfo device = new DeviceInfo();
                device.Ip = ip;
                device.Port = httpPort;
                device.Name = String.IsNullOrEmpty(displayName) ? "HIKVISION 设备" : displayName;
                device.Model = model;
                device.Serial = serial;
                device.Mac = mac;
                device.Brand = CameraProfiles.Hikvision;
                device.Protocol = "海康 SADP";
                device.LastSeen = DateTime.Now;
                // The explicit endpoint is on port 80 of the reported IP. Apply keeps the preset
                // brand and protocol, since it fills only empty fields, and adds the web and RTSP
                // defaults.
                CameraProfiles.Apply(device, CameraProfiles.Hikvision, httpPort, "http://" + ip + "/onvif/device_service", 80);
                CameraProfiles.AddProtocol(device, "海康 SADP");
                return device;
            }
            catch { return null; }
        }

        private static string Value(XElement parent, string name)
        {
            XElement element = parent.Descendants().FirstOrDefault(e => e.Name.LocalName == name);
            return element == null ? "" : element.Value.Trim();
        }

        private static int ParseInt(string value, int fallback)
        {
            int parsed;
            return Int32.TryParse(value, out parsed) && parsed > 0 ? parsed : fallback;
        }
    }

    public sealed class DahuaScanner
    {
        private static readonly IPAddress Multicast = IPAddress.Parse("239.255.255.251");
        private const int Port = 37810;
        /// <summary>
        /// Shared by every instance and thread. Interlocked.Increment gives each packet a distinct
        /// id and wraps to negative values after Int32.MaxValue.
        /// </summary>
        private static int requestId;

        /// <summary>
        /// Sends a DHDiscover search to both the multicast group and the limited broadcast address
        /// on Port. Replies are deduplicated by IP only.
        /// </summary>
        public void Scan(int timeoutSeconds, string interfaceAddress, Action<DeviceInfo> onFound, CancellationToken token)
        {
            VendorNet.Exchange(timeoutSeconds, interfaceAddress, Multicast, Port, BuildSearch, Parse, onFound, token);
        }

        /// <summary>
        /// A DHIP packet: 20 00 00 00, "DHIP", session id, request id, then the body length as a
        /// little-endian int and four zero bytes, twice, and the JSON body.
        /// </summary>
        private static byte[][] BuildSearch()
        {
            byte[] body = Encoding.UTF8.GetBytes("{\"method\":\"DHDiscover.search\",\"params\":{\"mac\":\"\",\"uni\":1}}");
            // Example: a body of N bytes gives a packet of 32 + N bytes. Bytes the code does not
            // set, including the session id, stay zero.
            byte[] packet = new byte[32 + body.Length];
            packet[0] = 0x20;
            Encoding.ASCII.GetBytes("DHIP").CopyTo(packet, 4);
            BitConverter.GetBytes(Interlocked.Increment(ref requestId)).CopyTo(packet, 12);
            BitConverter.GetBytes(body.Length).CopyTo(packet, 16);
            BitConverter.GetBytes(body.Length).CopyTo(packet, 24);
            body.CopyTo(packet, 32);
            return new byte[][] { packet };
        }

        private static DeviceInfo Parse(byte[] data, IPEndPoint remote)
        {
            // Other traffic on the port has no DHIP header and is ignored.
            if (data.Length < 32 || Encoding.ASCII.GetString(data, 4, 4) != "DHIP") return null;
            // The body length is clamped to the bytes received and is never below zero. Example: a
            // 100-byte datagram claiming 500 reads 68 bytes, and a negative length reads none.
            int length = Math.Min(data.Length - 32, Math.Max(0, BitConverter.ToInt32(data, 16)));
            string body = Encoding.UTF8.GetString(data, 32, length);
            string ip = CameraProfiles.FirstString(body, "IPAddress");
            // Without an IPAddress field, the sender's address is used.
            if (String.IsNullOrEmpty(ip)) ip = remote.Address.ToString();
            // Missing fields become empty strings and HttpPort falls back to 80. FirstString
            // ignores key case, so "mac" also matches "MAC".
            return VendorNet.NewDevice(ip, CameraProfiles.FirstInt(body, "HttpPort", 80), CameraProfiles.FirstString(body, "MachineName"), CameraProfiles.FirstString(body, "DeviceType"),
                CameraProfiles.FirstString(body, "SerialNo"), CameraProfiles.FirstString(body, "mac"), CameraProfiles.Dahua, "大华 DHDiscover");
        }
    }

    public sealed class HttpFingerprintScanner
    {
        private const int Port = 80;
        private const int Parallel = 32;
        private const int ConnectTimeout = 800;
        private const int ReadTimeout = 1500;

        /// <summary>
        /// Sweeps hosts 1 to 254 of each selected interface's /24 on Port, Parallel at a time.
        /// Only pages whose text names a known brand are reported, once per IP.
        /// </summary>
        public void Scan(int timeoutSeconds, string interfaceAddress, Action<DeviceInfo> onFound, CancellationToken token)
        {
            DateTime end = DateTime.Now.AddSeconds(Math.Max(1, timeoutSeconds));
            List<string> hosts = new List<string>();
            foreach (IPAddress localAddress in VendorNet.LocalAddresses(interfaceAddress))
            {
                // The IPAddress.Any fallback has no subnet, so with no real interface the list
                // stays empty, no thread starts and Scan returns at once.
                if (localAddress.Equals(IPAddress.Any)) continue;
                string prefix = VendorNet.SubnetPrefix(localAddress);
                for (int host = 1; host <= 254; host++)
                {
                    // Two interfaces on the same /24 yield its 254 hosts once.
                    if (!hosts.Contains(prefix + host)) hosts.Add(prefix + host);
                }
            }

            // Workers share one counter. Starting it at -1 makes the first Interlocked.Increment
            // claim index 0, and each index is claimed by at most one thread.
            int next = -1;
            List<Thread> threads = new List<Thread>();
            for (int i = 0; i < Math.Min(Parallel, hosts.Count); i++)
            {
                Thread thread = new Thread(delegate()
                {
                    int index;
                    // A worker stops when the hosts run out, the deadline passes or cancellation
                    // is requested. A probe that has already started finishes on its own timeouts.
                    while ((index = Interlocked.Increment(ref next)) < hosts.Count && DateTime.Now < end && !token.IsCancellationRequested)
                    {
                        DeviceInfo device = Probe(hosts[index]);
                        // onFound runs on this worker thread, possibly on several threads at once,
                        // so the callback must handle concurrent calls and any hand-off to a UI
                        // thread.
                        if (device != null && onFound != null) onFound(device);
                    }
                });
                // Background threads do not keep the process alive if it exits while probes are
                // still running.
                thread.IsBackground = true;
                thread.Start();
                threads.Add(thread);
            }
            // Probes still running at the end are left to their own timeouts.
            foreach (Thread thread in threads)
            {
                while (!thread.Join(100) && DateTime.Now < end && !token.IsCancellationRequested) { }
            }
        }

        private static DeviceInfo Probe(string ip)
        {
            try
            {
                using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
                {
                    // A non-blocking connect waited on with Poll needs no pool thread, so every
                    // probe gets its full ConnectTimeout however many run at once.
                    socket.Blocking = false;
                    // On a non-blocking socket, Connect throws WouldBlock while the connection is
                    // pending, so that exception is ignored. Poll for write readiness then waits
                    // up to ConnectTimeout, given in microseconds.
                    try { socket.Connect(IPAddress.Parse(ip), Port); } catch (SocketException) { }
                    if (!socket.Poll(ConnectTimeout * 1000, SelectMode.SelectWrite)) return null;
                    // Back in blocking mode, each send and receive waits at most ReadTimeout ms.
                    socket.Blocking = true;
                    socket.ReceiveTimeout = ReadTimeout;
                    socket.SendTimeout = ReadTimeout;
                    NetworkStream stream = new NetworkStream(socket);
                    // HTTP/1.0 asks the server to close after the response, so the read loop below
                    // ends at end of stream.
                    byte[] request = Encoding.ASCII.GetBytes("GET / HTTP/1.0\r\nHost: " + ip + "\r\n\r\n");
                    stream.Write(request, 0, request.Length);
                    // The status line, the headers and the start of the body are enough to guess.
                    byte[] buffer = new byte[4096];
                    int total = 0;
                    try
                    {
                        int read;
                        while (total < buffer.Length && (read = stream.Read(buffer, total, buffer.Length - total)) > 0) total += read;
                    }
                    catch (IOException) { }
                    // Reading stops when the buffer is full, the peer closes, or a read times out
                    // as an IOException; whatever arrived by then is matched. Pages that name no
                    // known brand yield null.
                    string brand = CameraProfiles.GuessBrand(Encoding.UTF8.GetString(buffer, 0, total));
                    if (brand == CameraProfiles.Generic) return null;
                    // The port is fixed at 80 and the name, model, serial and MAC are empty, so
                    // Apply names the device after its brand.
                    return VendorNet.NewDevice(ip, Port, "", "", "", "", brand, "HTTP 指纹");
                }
            }
            catch { return null; }
        }
    }

    /// <summary>
    /// Runs a vendor's SDK discovery helper from a folder beside the program. The helper prints one
    /// device a line as a JSON object.
    /// </summary>
    internal static class NativeDiscovery
    {
        /// <summary>
        /// Runs nothing and returns at once when the helper is missing. The helper gets the timeout
        /// in seconds as its only argument and runs in its own folder.
        /// </summary>
        public static void Scan(string folder, string exeName, string brand, string protocol, int timeoutSeconds, Action<DeviceInfo> onFound, CancellationToken token)
        {
            string path = Path.Combine(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, folder), exeName);
            if (!File.Exists(path)) return;
            ProcessStartInfo info = new ProcessStartInfo(path, timeoutSeconds.ToString());
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            info.RedirectStandardOutput = true;
            info.StandardOutputEncoding = Encoding.UTF8;
            info.WorkingDirectory = Path.GetDirectoryName(path);
            HashSet<string> seen = new HashSet<string>();
            using (Process process = new Process())
            {
                process.StartInfo = info;
                // Runs on a thread-pool thread for each output line, and once more with null data
                // at end of output, which FirstString turns into an empty ip that is skipped. Only
                // the first line for each ip is reported, and a line without an ip field is
                // ignored.
                process.OutputDataReceived += delegate(object sender, DataReceivedEventArgs e)
                {
                    string ip = CameraProfiles.FirstString(e.Data, "ip");
                    if (String.IsNullOrEmpty(ip) || !seen.Add(ip)) return;
                    // Field keys are matched without regard to case. httpPort falls back to 80,
                    // and missing text fields become empty.
                    DeviceInfo device = VendorNet.NewDevice(ip, CameraProfiles.FirstInt(e.Data, "httpPort", 80), CameraProfiles.FirstString(e.Data, "name"), CameraProfiles.FirstString(e.Data, "model"),
                        CameraProfiles.FirstString(e.Data, "serial"), CameraProfiles.FirstString(e.Data, "mac"), brand, protocol);
                    if (onFound != null) onFound(device);
                };
                process.Start();
                process.BeginOutputReadLine();
                // The helper gets a few seconds past its timeout before it is ended.
                DateTime end = DateTime.Now.AddSeconds(timeoutSeconds + 3);
                // Polls every 100 ms so that cancellation ends the helper promptly. Kill can throw
                // if the process has just exited, which is ignored.
                while (!process.WaitForExit(100))
                {
                    if (token.IsCancellationRequested || DateTime.Now > end)
                    {
                        try { process.Kill(); } catch { }
                        break;
                    }
                }
                // Waits for the rest of the output to be read.
                process.WaitForExit();
            }
        }
    }
}
