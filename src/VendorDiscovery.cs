using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using System.Net.NetworkInformation;

namespace OnvifScanner
{
    /// <summary>
    /// Applies the same interface selection rules as DiscoveryScanner.LocalAddresses.
    /// </summary>
    internal static class VendorNet
    {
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
    }

    public sealed class SadpScanner
    {
        private static readonly IPAddress Multicast = IPAddress.Parse("239.255.255.250");
        private const int Port = 37020;

        /// <summary>
        /// Sends each inquiry to both the multicast group and the limited broadcast address on
        /// Port. Replies are deduplicated by IP only.
        /// </summary>
        public void Scan(int timeoutSeconds, string interfaceAddress, Action<DeviceInfo> onFound, CancellationToken token)
        {
            List<UdpClient> clients = new List<UdpClient>();
            try
            {
                foreach (IPAddress localAddress in VendorNet.LocalAddresses(interfaceAddress))
                {
                    try
                    {
                        UdpClient client = new UdpClient(AddressFamily.InterNetwork);
                        client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                        client.Client.Bind(new IPEndPoint(localAddress, 0));
                        // The Broadcast option must be set, or sends to IPAddress.Broadcast fail.
                        client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, true);
                        // Any cannot name an interface for the join, so it uses the default one.
                        if (!localAddress.Equals(IPAddress.Any)) client.JoinMulticastGroup(Multicast, localAddress);
                        else client.JoinMulticastGroup(Multicast);
                        client.MulticastLoopback = false;
                        client.Client.ReceiveTimeout = 70;
                        clients.Add(client);
                    }
                    catch { }
                }

                // If every socket failed, this loop still waits out the timeout with nothing to
                // send or read.
                DateTime end = DateTime.Now.AddSeconds(Math.Max(1, timeoutSeconds));
                DateTime nextSend = DateTime.MinValue;
                HashSet<string> seen = new HashSet<string>();
                while (DateTime.Now < end && !token.IsCancellationRequested)
                {
                    if (DateTime.Now >= nextSend)
                    {
                        // Both probe variants share one uuid per round. Every socket sends four
                        // datagrams, so one device may answer several times.
                        string uuid = Guid.NewGuid().ToString();
                        string[] probes = new string[]
                        {
                            "<?xml version=\"1.0\" encoding=\"utf-8\"?><Probe><Uuid>" + uuid + "</Uuid><Types>inquiry</Types></Probe>",
                            "<?xml version=\"1.0\" encoding=\"utf-8\"?><Probe><Uuid>" + uuid + "</Uuid><Types>inquiry_v32</Types></Probe>"
                        };
                        foreach (UdpClient client in clients)
                        {
                            foreach (string probe in probes)
                            {
                                byte[] data = Encoding.UTF8.GetBytes(probe);
                                try { client.Send(data, data.Length, new IPEndPoint(Multicast, Port)); } catch { }
                                try { client.Send(data, data.Length, new IPEndPoint(IPAddress.Broadcast, Port)); } catch { }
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
                            DeviceInfo device = Parse(data, remote);
                            if (device == null) continue;
                            // The first reply for an IP wins; later replies from the same IP are
                            // dropped without updating the device.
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

        private static DeviceInfo Parse(byte[] data, IPEndPoint remote)
        {
            try
            {
                string text = Encoding.UTF8.GetString(data);
                // A cheap text check skips XML parsing for unrelated traffic on the port.
                if (text.IndexOf("<ProbeMatch", StringComparison.OrdinalIgnoreCase) < 0) return null;
                XDocument doc = XDocument.Parse(text);
                XElement node = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "ProbeMatch");
                if (node == null) return null;
                // Prefers the address reported in the payload over the sender address.
                string ip = Value(node, "IPv4Address");
                if (String.IsNullOrEmpty(ip)) ip = remote.Address.ToString();
                string model = Value(node, "DeviceType");
                string name = Value(node, "DeviceDescription");
                string displayName = String.IsNullOrEmpty(name) ? model : name;
                string displayModel = String.IsNullOrEmpty(name) ? model : name;
                string serial = Value(node, "DeviceSN");
                string mac = CameraProfiles.NormalizeMac(Value(node, "MAC"));
                // A missing, non-numeric, zero or negative HttpPort becomes 80.
                int httpPort = ParseInt(Value(node, "HttpPort"), 80);
                DeviceInfo device = new DeviceInfo();
                device.Ip = ip;
                device.Port = httpPort;
                device.Name = String.IsNullOrEmpty(displayName) ? "HIKVISION 设备" : displayName;
                device.Model = displayModel;
                device.Serial = serial;
                device.Mac = mac;
                device.Brand = CameraProfiles.Hikvision;
                // Protocol is set before Apply, so Apply's ONVIF default does not replace it.
                device.Protocol = "海康 SADP";
                device.LastSeen = DateTime.Now;
                // The ONVIF endpoint is assumed on port 80 whatever HttpPort says.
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
}
