// Stand-in for tries and tests, not part of the product. It plays one device of stubs/cameras.txt
// on the test LAN: ONVIF WS-Discovery, an HTTP page, Hikvision SADP, Dahua DHDiscover and the query
// of the SDK helper stand-ins (SdkHelper.cs), each answered from the device's own address.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace CameraStub
{
    internal static class Program
    {
        /// <summary>
        /// Port of the stand-in SDK query, used only between SdkHelper and this program.
        /// </summary>
        public const int SdkPort = 37891;

        private static IPAddress ip;
        private static string vendor;
        private static string model;
        private static string serial;
        private static string mac;
        private static string name;

        /// <summary>
        /// Arguments: address vendor model serial MAC name. Copied into uniview/ or jovision/, the
        /// program is that vendor's SDK helper instead and takes the seconds to search.
        /// </summary>
        private static int Main(string[] args)
        {
            string folder = Path.GetFileName(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location));
            if (folder == "uniview" || folder == "jovision") return SdkHelper.Run(folder, args.Length > 0 ? Int32.Parse(args[0]) : 6);
            if (args.Length < 6)
            {
                Console.Error.WriteLine("usage: CameraStub address vendor model serial MAC name");
                return 2;
            }
            ip = IPAddress.Parse(args[0]);
            vendor = args[1];
            model = args[2];
            serial = args[3];
            mac = args[4];
            name = String.Join(" ", args.Skip(5));

            Start(ServeHttp);
            if (vendor != "web") Start(delegate { Listen(3702, "239.255.255.250", AnswerOnvif); });
            if (vendor == "hikvision") Start(delegate { Listen(37020, "239.255.255.250", AnswerSadp); });
            if (vendor == "dahua") Start(delegate { Listen(37810, "239.255.255.251", AnswerDahua); });
            if (vendor == "uniview" || vendor == "jovision") Start(delegate { Listen(SdkPort, null, AnswerSdk); });
            Console.WriteLine("ready " + ip + " " + vendor);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        private static void Start(ThreadStart work)
        {
            Thread thread = new Thread(work);
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Every stub of the namespace binds the port on any address, so each gets the multicast
        /// and broadcast datagrams; answers leave from the device's own address.
        /// </summary>
        private static void Listen(int port, string group, Func<byte[], byte[]> answer)
        {
            UdpClient listener = new UdpClient(AddressFamily.InterNetwork);
            listener.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Client.Bind(new IPEndPoint(IPAddress.Any, port));
            if (group != null) listener.JoinMulticastGroup(IPAddress.Parse(group), ip);
            UdpClient sender = new UdpClient(new IPEndPoint(ip, 0));
            while (true)
            {
                IPEndPoint remote = new IPEndPoint(IPAddress.Any, 0);
                byte[] data = listener.Receive(ref remote);
                byte[] reply;
                try { reply = answer(data); }
                catch { continue; }
                if (reply != null) sender.Send(reply, reply.Length, remote);
            }
        }

        private static byte[] AnswerOnvif(byte[] data)
        {
            XDocument probe = XDocument.Parse(Encoding.UTF8.GetString(data));
            // Any Probe gets a match whatever Types or Scopes it names, while WS-Discovery has a
            // device answer only a Probe it matches.
            if (!probe.Descendants().Any(e => e.Name.LocalName == "Probe")) return null;
            XElement id = probe.Descendants().FirstOrDefault(e => e.Name.LocalName == "MessageID");
            string scopes = "onvif://www.onvif.org/name/" + Uri.EscapeDataString(name) + " onvif://www.onvif.org/hardware/" + Uri.EscapeDataString(model);
            // Each ProbeMatch lacks the wsa:EndpointReference that WS-Discovery requires in a
            // match.
            return Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
                "<e:Envelope xmlns:e=\"http://www.w3.org/2003/05/soap-envelope\" xmlns:w=\"http://schemas.xmlsoap.org/ws/2004/08/addressing\" xmlns:d=\"http://schemas.xmlsoap.org/ws/2005/04/discovery\" xmlns:dn=\"http://www.onvif.org/ver10/network/wsdl\">" +
                "<e:Header><w:MessageID>uuid:" + Guid.NewGuid() + "</w:MessageID><w:RelatesTo>" + (id == null ? "" : SecurityElement.Escape(id.Value)) + "</w:RelatesTo>" +
                "<w:Action>http://schemas.xmlsoap.org/ws/2005/04/discovery/ProbeMatches</w:Action></e:Header>" +
                "<e:Body><d:ProbeMatches><d:ProbeMatch><d:Types>dn:NetworkVideoTransmitter</d:Types>" +
                "<d:Scopes>" + SecurityElement.Escape(scopes) + "</d:Scopes><d:XAddrs>http://" + ip + "/onvif/device_service</d:XAddrs>" +
                "<d:MetadataVersion>1</d:MetadataVersion></d:ProbeMatch></d:ProbeMatches></e:Body></e:Envelope>");
        }

        private static byte[] AnswerSadp(byte[] data)
        {
            string text = Encoding.UTF8.GetString(data);
            if (text.IndexOf("<Types>inquiry", StringComparison.Ordinal) < 0) return null;
            return Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?><ProbeMatch>" +
                "<Uuid>" + SecurityElement.Escape(XDocument.Parse(text).Root.Element("Uuid").Value) + "</Uuid><Types>inquiry</Types>" +
                Element("DeviceType", model) + Element("DeviceDescription", name) + Element("DeviceSN", serial) +
                Element("MAC", mac) + Element("IPv4Address", ip.ToString()) + Element("HttpPort", "80") + "</ProbeMatch>");
        }

        private static string Element(string tag, string value)
        {
            return "<" + tag + ">" + SecurityElement.Escape(value) + "</" + tag + ">";
        }

        /// <summary>
        /// A DHIP reply: the search's 32-byte header layout with this body's length, then the body.
        /// </summary>
        private static byte[] AnswerDahua(byte[] data)
        {
            if (data.Length < 32 || Encoding.ASCII.GetString(data, 4, 4) != "DHIP") return null;
            if (Encoding.UTF8.GetString(data, 32, data.Length - 32).IndexOf("DHDiscover.search", StringComparison.Ordinal) < 0) return null;
            byte[] body = Encoding.UTF8.GetBytes("{\"mac\":" + Json(mac) + ",\"method\":\"client.notifyDevInfo\",\"params\":{\"deviceInfo\":{" +
                "\"DeviceType\":" + Json(model) + ",\"SerialNo\":" + Json(serial) + ",\"MachineName\":" + Json(name) +
                ",\"HttpPort\":80,\"IPv4Address\":{\"IPAddress\":" + Json(ip.ToString()) + "}}}}");
            byte[] packet = new byte[32 + body.Length];
            Array.Copy(data, packet, 16);
            BitConverter.GetBytes(body.Length).CopyTo(packet, 16);
            BitConverter.GetBytes(body.Length).CopyTo(packet, 24);
            body.CopyTo(packet, 32);
            return packet;
        }

        private static byte[] AnswerSdk(byte[] data)
        {
            if (Encoding.UTF8.GetString(data) != SdkHelper.Query + vendor) return null;
            return Encoding.UTF8.GetBytes("{\"ip\":" + Json(ip.ToString()) + ",\"mac\":" + Json(mac) + ",\"model\":" + Json(model) +
                ",\"serial\":" + Json(serial) + ",\"name\":" + Json(name) + ",\"httpPort\":80}");
        }

        private static string Json(string value)
        {
            return "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// A small page whose Server header names the vendor.
        /// </summary>
        private static void ServeHttp()
        {
            TcpListener listener = new TcpListener(ip, 80);
            listener.Start();
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                Start(delegate
                {
                    try
                    {
                        using (client)
                        {
                            client.ReceiveTimeout = 2000;
                            NetworkStream stream = client.GetStream();
                            StringBuilder request = new StringBuilder();
                            byte[] buffer = new byte[1024];
                            int read;
                            while (request.ToString().IndexOf("\r\n\r\n", StringComparison.Ordinal) < 0 && (read = stream.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                request.Append(Encoding.ASCII.GetString(buffer, 0, read));
                            }
                            byte[] body = Encoding.UTF8.GetBytes("<html><head><title>" + SecurityElement.Escape(name) + "</title></head><body>" + SecurityElement.Escape(name) + "</body></html>");
                            byte[] head = Encoding.ASCII.GetBytes("HTTP/1.0 200 OK\r\nServer: " + vendor + "\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
                            stream.Write(head, 0, head.Length);
                            stream.Write(body, 0, body.Length);
                        }
                    }
                    catch { }
                });
            }
        }
    }
}
