/*
 * Finds devices on the local network with WS-Discovery probes and keeps each one as a DeviceInfo
 * that raises change notifications. Scan opens UDP sockets on the chosen IPv4 interfaces, repeats
 * an untyped and a typed Probe every 900 ms until the timeout or cancellation, and hands each
 * datagram to Parse. Parse reads every ProbeMatch, works out address, port and scope details, and
 * merges them into a dictionary keyed by ip:port that lives for one Scan call only. New devices go
 * to the callback once; later replies update the same object in place, and CameraProfiles fills in
 * vendor defaults.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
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
    /// Each setter stores the value and raises PropertyChanged with the property's name, so
    /// listeners see a field change when a later reply updates it.
    /// </summary>
    public sealed class DeviceInfo : INotifyPropertyChanged
    {
        private string ip;
        private int port;
        private string name;
        private string model;
        private string location;
        private string endpoint;
        private string types;
        private DateTime lastSeen;
        private string brand;
        private string protocol;
        private string webUrl;
        private string onvifUrl;
        private string rtspMain;
        private string rtspSub;
        private string serial;
        private string mac;

        public string Ip { get { return ip; } set { ip = value; Raise("Ip"); } }
        public int Port { get { return port; } set { port = value; Raise("Port"); } }
        public string Name { get { return name; } set { name = value; Raise("Name"); } }
        public string Model { get { return model; } set { model = value; Raise("Model"); } }
        public string Location { get { return location; } set { location = value; Raise("Location"); } }
        public string Endpoint { get { return endpoint; } set { endpoint = value; Raise("Endpoint"); } }
        public string Types { get { return types; } set { types = value; Raise("Types"); } }
        /// <summary>
        /// Notifies under LastSeenText, the HH:mm:ss form that depends on this field.
        /// </summary>
        public DateTime LastSeen { get { return lastSeen; } set { lastSeen = value; Raise("LastSeenText"); } }
        public string Brand { get { return brand; } set { brand = value; Raise("Brand"); } }
        public string Protocol { get { return protocol; } set { protocol = value; Raise("Protocol"); } }
        public string WebUrl { get { return webUrl; } set { webUrl = value; Raise("WebUrl"); } }
        public string OnvifUrl { get { return onvifUrl; } set { onvifUrl = value; Raise("OnvifUrl"); } }
        public string RtspMain { get { return rtspMain; } set { rtspMain = value; Raise("RtspMain"); } }
        public string RtspSub { get { return rtspSub; } set { rtspSub = value; Raise("RtspSub"); } }
        public string Serial { get { return serial; } set { serial = value; Raise("Serial"); } }
        public string Mac { get { return mac; } set { mac = value; Raise("Mac"); } }
        public string LastSeenText { get { return lastSeen.ToString("HH:mm:ss"); } }
        /// <summary>
        /// Same ip:port form as the key Parse uses for its seen dictionary.
        /// </summary>
        public string Key { get { return ip + ":" + port; } }

        public event PropertyChangedEventHandler PropertyChanged;
        private void Raise(string name)
        {
            // Copying the handler first means a subscriber removed on another thread between the
            // null check and the call cannot cause a null invocation.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(name));
        }
    }

    public sealed class InterfaceOption
    {
        public string Display { get; set; }
        public string Address { get; set; }
        /// <summary>
        /// Returns Display, so controls that show items through ToString list the label.
        /// </summary>
        public override string ToString() { return Display; }
    }

    public sealed class DiscoveryScanner
    {
        /// <summary>
        /// The standard WS-Discovery multicast group and port.
        /// </summary>
        private static readonly IPAddress MulticastAddress = IPAddress.Parse("239.255.255.250");
        private const int MulticastPort = 3702;

        /// <summary>
        /// Blocks the calling thread for the whole timeout, at least one second, unless cancelled.
        /// onFound runs on this thread, once per new ip:port.
        /// </summary>
        public void Scan(int timeoutSeconds, string interfaceAddress, Action<DeviceInfo> onFound, CancellationToken token)
        {
            List<IPAddress> localAddresses = LocalAddresses(interfaceAddress);
            List<UdpClient> clients = new List<UdpClient>();
            try
            {
                foreach (IPAddress localAddress in localAddresses)
                {
                    UdpClient client = null;
                    try
                    {
                        // One socket per local IPv4 address, joined to the group on that
                        // interface, so probes leave from every selected interface. A socket that
                        // fails to open is closed and skipped.
                        client = new UdpClient(AddressFamily.InterNetwork);
                        client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                        // Port 0 lets the system pick a free source port, and replies to the probe
                        // come back to that port.
                        client.Client.Bind(new IPEndPoint(localAddress, 0));
                        client.JoinMulticastGroup(MulticastAddress, localAddress);
                        client.MulticastLoopback = false;
                        // The 60 ms receive timeout keeps one pass over all sockets short, so
                        // sending and cancellation are checked again soon.
                        client.Client.ReceiveTimeout = 60;
                        clients.Add(client);
                    }
                    catch { if (client != null) client.Close(); }
                }

                // When every per-address socket failed, one socket bound to any address and joined
                // on the default interface still lets the scan run.
                if (clients.Count == 0)
                {
                    UdpClient client = new UdpClient(AddressFamily.InterNetwork);
                    clients.Add(client);
                    client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                    client.Client.Bind(new IPEndPoint(IPAddress.Any, 0));
                    client.JoinMulticastGroup(MulticastAddress);
                    client.MulticastLoopback = false;
                    client.Client.ReceiveTimeout = 60;
                }

                Dictionary<string, DeviceInfo> seen = new Dictionary<string, DeviceInfo>();
                DateTime end = DateTime.Now.AddSeconds(Math.Max(1, timeoutSeconds));
                DateTime nextSend = DateTime.MinValue;
                while (DateTime.Now < end)
                {
                    if (token.IsCancellationRequested) break;
                    // nextSend starts at MinValue, so the first pass sends at once. After that,
                    // both probes go out again every 900 ms through every socket, and a failed
                    // send is ignored.
                    if (DateTime.Now >= nextSend)
                    {
                        // The untyped probe asks every WS-Discovery target to answer, the typed
                        // one only network video transmitters. Both are rebuilt each round, so
                        // each carries a new MessageID.
                        byte[] anyProbe = Encoding.UTF8.GetBytes(BuildProbe(false));
                        byte[] typedProbe = Encoding.UTF8.GetBytes(BuildProbe(true));
                        foreach (UdpClient client in clients)
                        {
                            try { client.Send(anyProbe, anyProbe.Length, new IPEndPoint(MulticastAddress, MulticastPort)); } catch { }
                            try { client.Send(typedProbe, typedProbe.Length, new IPEndPoint(MulticastAddress, MulticastPort)); } catch { }
                        }
                        nextSend = DateTime.Now.AddMilliseconds(900);
                    }

                    // Each socket is read once per pass. A receive that times out throws
                    // SocketException, which is ignored, as is any other failure, so one bad
                    // datagram or socket does not end the scan.
                    foreach (UdpClient client in clients)
                    {
                        try
                        {
                            IPEndPoint remote = new IPEndPoint(IPAddress.Any, 0);
                            byte[] data = client.Receive(ref remote);
                            Parse(data, remote, seen, onFound);
                        }
                        catch (SocketException) { }
                        catch { }
                    }
                }
            }
            finally
            {
                // Closing runs even on cancellation or an exception, so no socket outlives the
                // call.
                foreach (UdpClient client in clients) try { client.Close(); } catch { }
            }
        }

        /// <summary>
        /// Collects the IPv4 addresses of up, non-loopback interfaces, narrowed to the one whose
        /// text equals selected when it is given. If none match, or listing interfaces fails, the
        /// list holds only IPAddress.Any, so Scan still has one address to bind.
        /// </summary>
        private static List<IPAddress> LocalAddresses(string selected)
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

        /// <summary>
        /// The probe is a SOAP 1.2 envelope with WS-Addressing headers. MessageID is a fresh uuid
        /// on each call and To is the discovery URN.
        /// </summary>
        private static string BuildProbe(bool typed)
        {
            string uuid = "uuid:" + Guid.NewGuid().ToString();
            string types = typed ? "<d:Types>dn:NetworkVideoTransmitter</d:Types>" : "";
            return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
                   "<e:Envelope xmlns:e=\"http://www.w3.org/2003/05/soap-envelope\" xmlns:w=\"http://schemas.xmlsoap.org/ws/2004/08/addressing\" xmlns:d=\"http://schemas.xmlsoap.org/ws/2005/04/discovery\" xmlns:dn=\"http://www.onvif.org/ver10/network/wsdl\">" +
                   "<e:Header><w:MessageID>" + uuid + "</w:MessageID><w:To>urn:schemas-xmlsoap-org:ws:2005:04:discovery</w:To>" +
                   "<w:Action>http://schemas.xmlsoap.org/ws/2005/04/discovery/Probe</w:Action></e:Header>" +
                   "<e:Body><d:Probe>" + types + "</d:Probe></e:Body></e:Envelope>";
        }

        /// <summary>
        /// Text that is not well-formed XML is dropped. A reply may hold several ProbeMatch
        /// elements, and each is handled on its own.
        /// </summary>
        private static void Parse(byte[] data, IPEndPoint remote, Dictionary<string, DeviceInfo> seen, Action<DeviceInfo> onFound)
        {
            XDocument doc;
            try { doc = XDocument.Parse(Encoding.UTF8.GetString(data)); }
            catch { return; }

            IEnumerable<XElement> matches = doc.Descendants().Where(e => e.Name.LocalName == "ProbeMatch");
            foreach (XElement match in matches)
            {
                string xaddrs = Value(match, "XAddrs");
                string scopes = Value(match, "Scopes");
                string types = Value(match, "Types");
                string endpoint = FirstHttpEndpoint(xaddrs);
                string ip = remote.Address.ToString();
                int port = 80;
                if (!String.IsNullOrEmpty(endpoint))
                {
                    Uri uri;
                    if (Uri.TryCreate(endpoint, UriKind.Absolute, out uri))
                    {
                        port = uri.Port;
                        IPAddress parsed;
                        if (IPAddress.TryParse(uri.Host, out parsed)) ip = parsed.ToString();
                    }
                }
                else
                {
                    // With no http or https address, the endpoint is built from the sender's
                    // address and port stays 80.
                    endpoint = "http://" + ip + "/onvif/device_service";
                }

                string name = "";
                string model = "";
                string location = "";
                if (!String.IsNullOrEmpty(scopes))
                {
                    foreach (string scope in scopes.Split(new char[] { ' ', '\r', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        string decoded;
                        // A scope that cannot be unescaped is matched as it stands.
                        try { decoded = Uri.UnescapeDataString(scope); } catch { decoded = scope; }
                        if (decoded.IndexOf("/name/", StringComparison.OrdinalIgnoreCase) >= 0) name = After(decoded, "/name/");
                        else if (decoded.IndexOf("/hardware/", StringComparison.OrdinalIgnoreCase) >= 0) model = After(decoded, "/hardware/");
                        else if (decoded.IndexOf("/location/", StringComparison.OrdinalIgnoreCase) >= 0) location = After(decoded, "/location/");
                    }
                }

                string key = ip + ":" + port;
                DeviceInfo device;
                // A repeat sighting copies only non-empty new values onto the existing object, so
                // its listeners see the update, and it does not call onFound again.
                if (seen.TryGetValue(key, out device))
                {
                    device.LastSeen = DateTime.Now;
                    if (!String.IsNullOrEmpty(name)) device.Name = name;
                    if (!String.IsNullOrEmpty(model)) device.Model = model;
                    if (!String.IsNullOrEmpty(location)) device.Location = location;
                    if (!String.IsNullOrEmpty(endpoint)) device.Endpoint = endpoint;
                    if (!String.IsNullOrEmpty(types)) device.Types = types;
                    CameraProfiles.AddProtocol(device, "ONVIF");
                    // The brand is guessed only while the device has none, and Apply then fills
                    // only the fields still empty.
                    CameraProfiles.Apply(device, String.IsNullOrEmpty(device.Brand) ? CameraProfiles.GuessBrand(name + " " + model) : device.Brand, 80, endpoint, port);
                    continue;
                }

                DeviceInfo d = new DeviceInfo();
                d.Ip = ip;
                d.Port = port;
                // A default name is used when the scopes carry none. The brand guess also reads
                // the raw scopes text, which can hold vendor words that the name and model lack.
                d.Name = String.IsNullOrEmpty(name) ? "ONVIF 设备" : name;
                d.Model = model;
                d.Location = location;
                d.Endpoint = endpoint;
                d.Types = types;
                d.LastSeen = DateTime.Now;
                d.Protocol = "ONVIF";
                d.Brand = CameraProfiles.GuessBrand(name + " " + model + " " + scopes);
                CameraProfiles.Apply(d, d.Brand, 80, endpoint, port);
                // The device is stored before onFound runs, so a duplicate reply in the same scan
                // finds it.
                seen[key] = d;
                if (onFound != null) onFound(d);
            }
        }

        private static string Value(XElement parent, string localName)
        {
            // Matches on local name only, so the element is found whatever namespace prefix the
            // device uses. The first descendant wins, and its text is trimmed, or empty when the
            // element is absent.
            XElement value = parent.Descendants().FirstOrDefault(e => e.Name.LocalName == localName);
            return value == null ? "" : value.Value.Trim();
        }

        private static string FirstHttpEndpoint(string xaddrs)
        {
            if (String.IsNullOrEmpty(xaddrs)) return "";
            foreach (string item in xaddrs.Split(new char[] { ' ', '\r', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Returns the first http or https address in list order. Other schemes are
                // skipped, and a list with neither gives an empty string.
                if (item.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || item.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return item;
            }
            return "";
        }

        private static string After(string value, string marker)
        {
            int index = value.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
            if (index < 0) return "";
            string rest = value.Substring(index + marker.Length);
            int slash = rest.IndexOf('/');
            if (slash >= 0) rest = rest.Substring(0, slash);
            return rest;
        }
    }
}
