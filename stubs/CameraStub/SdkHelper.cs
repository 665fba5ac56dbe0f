// Stand-in for tries and tests, not part of the product. Copied as uniview/UNVDiscovery.exe and
// jovision/JovisionDiscovery.exe, it plays the vendors' SDK discovery helpers: for the given
// seconds it broadcasts a query naming its vendor on the test LAN, and prints each camera's answer
// as one JSON line.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace CameraStub
{
    internal static class SdkHelper
    {
        public const string Query = "STUB-SDK-DISCOVER ";

        public static int Run(string vendor, int seconds)
        {
            using (UdpClient client = new UdpClient(new IPEndPoint(IPAddress.Any, 0)))
            {
                client.EnableBroadcast = true;
                client.Client.ReceiveTimeout = 200;
                byte[] query = Encoding.UTF8.GetBytes(Query + vendor);
                HashSet<string> printed = new HashSet<string>();
                DateTime end = DateTime.Now.AddSeconds(seconds);
                DateTime nextSend = DateTime.MinValue;
                while (DateTime.Now < end)
                {
                    if (DateTime.Now >= nextSend)
                    {
                        client.Send(query, query.Length, new IPEndPoint(IPAddress.Broadcast, Program.SdkPort));
                        nextSend = DateTime.Now.AddSeconds(1);
                    }
                    try
                    {
                        IPEndPoint remote = new IPEndPoint(IPAddress.Any, 0);
                        string line = Encoding.UTF8.GetString(client.Receive(ref remote));
                        if (printed.Add(line)) Console.WriteLine(line);
                    }
                    catch (SocketException) { }
                }
            }
            return 0;
        }
    }
}
