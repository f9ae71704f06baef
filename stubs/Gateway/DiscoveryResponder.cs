// Stand-in for the gateway's discovery responder: answers the driver's one-question DNS query on
// 224.0.0.251:5353 with the JSON datagram that names the websocket endpoint.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace Gateway
{
    public class DiscoveryResponder : IDisposable
    {
        readonly Socket socket;
        readonly string address;
        readonly int port;
        readonly string udn;
        readonly bool onDevice;

        public DiscoveryResponder(string address, int port, string udn, bool onDevice)
        {
            this.address = address;
            this.port = port;
            this.udn = udn;
            this.onDevice = onDevice;

            socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            socket.Bind(new IPEndPoint(IPAddress.Any, 5353));
            socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership,
                new MulticastOption(IPAddress.Parse("224.0.0.251"), IPAddress.Loopback));
            new Thread(Listen) { IsBackground = true }.Start();
        }

        void Listen()
        {
            var buffer = new byte[1500];
            while (true)
            {
                EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                int received;
                try
                {
                    received = socket.ReceiveFrom(buffer, ref from);
                }
                catch (Exception)
                {
                    return;
                }

                string name = QuestionName(buffer, received);
                string service = Service(name);
                Console.WriteLine("Discovery query for " + (name ?? "(unreadable name)") + " from " + from + (service == null ? ", not answered" : ""));
                if (service == null)
                    continue;

                var answer = new JObject
                {
                    ["service"] = service,
                    ["address"] = address,
                    ["port"] = port,
                    ["udn"] = udn,
                };
                byte[] bytes = Encoding.ASCII.GetBytes(answer.ToString(Newtonsoft.Json.Formatting.None));
                socket.SendTo(bytes, from);
            }
        }

        /// <summary>
        /// The service that answers a name: the generic name always, each specific one only for its
        /// kind of gateway.
        /// </summary>
        string Service(string name)
        {
            string own = onDevice ? "peldevio-gateway-ds" : "peldevio-gateway";
            if (name == "gateway-peldevio.local" || name == own + ".local")
                return own;
            return null;
        }

        /// <summary>
        /// Reads the labels of the first question after the 12-byte header; null when they run past
        /// the datagram or the header asks no question.
        /// </summary>
        static string QuestionName(byte[] datagram, int length)
        {
            if (length < 12 || (datagram[4] << 8 | datagram[5]) == 0)
                return null;
            var labels = new List<string>();
            int offset = 12;
            while (offset < length && datagram[offset] != 0)
            {
                int labelLength = datagram[offset];
                if (offset + 1 + labelLength >= length)
                    return null;
                labels.Add(Encoding.ASCII.GetString(datagram, offset + 1, labelLength));
                offset += 1 + labelLength;
            }
            if (offset + 4 >= length)
                return null;
            return string.Join(".", labels);
        }

        public void Dispose()
        {
            socket.Dispose();
        }
    }
}
