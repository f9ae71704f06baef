using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronSockets;
using System.Linq;
using System.Net;

namespace Crestron.PeldevioAPI
{
    /// <summary>
    /// Zero marks success; each negative value names the step at which Begin stopped.
    /// </summary>
    public enum DISCOVERY_RESULT_CODES
    {
        DISCOVERY_SUCCESS = 0,
        DISCOVERY_CANCELLED = -1,
        DISCOVERY_SOCKET_RECEIVE_ERROR = -2,
        DISCOVERY_SOCKET_ENABLE_ERROR = -3
    }

    /// <summary>
    /// Chooses which service name GetMulticastQuery asks for; any other value makes it throw.
    /// </summary>
    public enum GATEWAY_TYPE
    {
        ANY = 0,
        ON_DEVICE = -1,
        KAZOO_SERVER = -2
    }

    public class GatewayDiscovery
    {
        private UDPServer udpServer;
        private IPEndPoint multicastEndpoint;

        /// <summary>
        /// Written by the receive callback and polled by Begin; an empty string means nothing has
        /// been found yet.
        /// </summary>
        private string gatewayIP;
        private int gatewayPort;

        /// <summary>
        /// Set by IsDiscoveryResponse: true when the reply's service is "peldevio-gateway-ds",
        /// false for "peldevio-gateway".
        /// </summary>
        private bool onDevice = false;
        private bool discovering = false;
        public string GatewayIP { get { return gatewayIP; } }
        public int GatewayPort { get { return gatewayPort; } }
        public bool OnDevice { get { return onDevice; } }
        public bool Active { get { return discovering; } }

        private Log log;

        public GatewayDiscovery() {}

        public void EnableLogging()
        {
            this.log = new Log("GatewayDiscovery");
        }

        public DISCOVERY_RESULT_CODES Begin(string ParamIP, string ParamPort, GATEWAY_TYPE gatewayType)
        {
            this.discovering = true;
            // Reset to empty rather than null so the Length checks in the loop and in
            // AwaitDiscoveryResponse work, and so a result from an earlier run cannot end this one
            // early.
            this.gatewayIP = "";
            this.gatewayPort = 0;

            this.log?.Print("Checking input IP and port for validity...");
            if (this.ValidateIPv4(ParamIP) == true && this.ValidatePort(ParamPort) == true)
            {
                this.gatewayIP = ParamIP;
                this.gatewayPort = Convert.ToInt32(ParamPort);
                return DISCOVERY_RESULT_CODES.DISCOVERY_SUCCESS;
            }

            this.log?.Print("A valid IP address and port number were not found in symbol parameter fields. Beginning discovery...");

            // A server left from an earlier Begin is disposed before a new one takes the port.
            if (this.udpServer != null)
            {
                this.log?.Print("Disposing of existing discovery UDP server");
                this.udpServer.Dispose();
            }

            int udpServerPort = 54542;

            IPAddress multicastAddr = IPAddress.Parse("224.0.0.251");
            int multicastPort = 5353;
            this.multicastEndpoint = new IPEndPoint(multicastAddr, multicastPort);

            this.udpServer = new UDPServer();
            SocketErrorCodes enableStatus = this.udpServer.EnableUDPServer("0.0.0.0", udpServerPort, multicastPort);

            this.log?.Print("Attempted to enabled UDP server >> enable status: " + enableStatus.ToString());
            if (enableStatus == SocketErrorCodes.SOCKET_OK)
            {
                // The callback handles one datagram. Only SOCKET_ALREADY_LISTENING counts as a
                // started receive; any other status ends Begin with a receive error.
                SocketErrorCodes receiveStatus = this.udpServer.ReceiveDataAsync(this.DiscoveryReceiveCallback);

                if (receiveStatus == SocketErrorCodes.SOCKET_ALREADY_LISTENING)
                    this.log?.Print("Discovery socket ready for receiving >> receive status: " + receiveStatus.ToString());
                else
                {
                    this.log?.Print("Error in discovery socket receiving data >> receive status: " + receiveStatus.ToString());
                    return DISCOVERY_RESULT_CODES.DISCOVERY_SOCKET_RECEIVE_ERROR;
                }
            }
            else
            {
                this.log?.Print("Error enabling discovery socket >> enable status: " + enableStatus.ToString());
                return DISCOVERY_RESULT_CODES.DISCOVERY_SOCKET_ENABLE_ERROR;
            }

            int multicastSendTimeout = 0;
            byte[] multicastMessage = this.GetMulticastQuery(gatewayType);
            while (this.discovering)
            {
                if (this.gatewayIP.Length > 0)
                    return DISCOVERY_RESULT_CODES.DISCOVERY_SUCCESS;

                if (this.discovering == false)
                    return DISCOVERY_RESULT_CODES.DISCOVERY_CANCELLED;

                // The wait between queries grows and then levels off: the first pass waits 10
                // seconds, the second 20, and every later pass 30.
                if (multicastSendTimeout < 3)
                    multicastSendTimeout++;

                int awaitResponseSeconds = multicastSendTimeout * 10;
                this.log?.Print("Sending discovery multicast messages (on-device gateway service only), next multicast message in " + awaitResponseSeconds + " seconds");
                this.udpServer.SendData(multicastMessage, multicastMessage.Length, multicastEndpoint);
                this.AwaitDiscoveryResponse(awaitResponseSeconds);
            }
            return DISCOVERY_RESULT_CODES.DISCOVERY_CANCELLED;
        }

        /// <summary>
        /// Sleeps in 100 ms steps, so 10 seconds is 100 iterations. It returns early once a gateway
        /// IP is stored or discovery stops, and it logs the remaining time on each whole second.
        /// </summary>
        private void AwaitDiscoveryResponse(int SecondsToAwait)
        {
            for (int i = SecondsToAwait * 10; i > 0; i--)
            {
                if (this.gatewayIP.Length > 0 || this.discovering == false)
                    return;
                if (i % 10 == 0)
                    this.log?.Print("Time until next search: " + (i / 10));
                CrestronEnvironment.Sleep(100);
            }
        }

        /// <summary>
        /// Runs on the socket's receive thread, not on Begin's thread; storing gatewayIP here is
        /// what lets Begin's polling loop return success.
        /// </summary>
        private void DiscoveryReceiveCallback(UDPServer udpServer, int numberOfBytesReceived)
        {
            if (this.discovering == false || numberOfBytesReceived == 0)
                return;

            string incomingString = System.Text.Encoding.ASCII.GetString(udpServer.IncomingDataBuffer, 0, numberOfBytesReceived);

            this.log?.Print("Discovery socket received response: " + incomingString);

            if (this.gatewayIP != null)
                this.log?.Print("Endpoint already discovered, ignoring");

            // A matching reply is not followed by another receive, so datagrams after the first
            // accepted response are not read.
            if (this.IsDiscoveryResponse(incomingString))
            {
                // Takes address and port from the same JSON text that IsDiscoveryResponse has
                // already accepted.
                DiscoveryResponse response = JsonConvert.DeserializeObject<DiscoveryResponse>(incomingString);
                this.gatewayIP = response.address;
                this.gatewayPort = response.port;
                this.log?.Print("Stored gateway endpoint: " + this.gatewayIP + ":" + this.gatewayPort);
            }
            else
            {
                this.log?.Print("Incorrect discovery response, discarding");
                // Each receive takes one datagram, so the next one is asked for here.
                udpServer.ReceiveDataAsync(this.DiscoveryReceiveCallback);
            }
        }

        /// <summary>
        /// Clearing the flag first makes the callback ignore late datagrams and makes Begin return
        /// DISCOVERY_CANCELLED within about 100 ms.
        /// </summary>
        public void Stop()
        {
            this.discovering = false;
            this.udpServer?.Dispose();
        }

        /// <summary>
        /// Builds a single-question DNS query; each label is prefixed by its length, e.g. 0x13 for
        /// the 19 characters of "peldevio-gateway-ds", and the name ends with a zero byte.
        /// </summary>
        public byte[] GetMulticastQuery(GATEWAY_TYPE gatewayType)
        {
            // The twelve-byte DNS header has every count at zero except one question. For
            // ON_DEVICE the whole query is 12 + 27 name bytes + 2 + 2 = 43 bytes.
            byte[] dnsSDHeader = new byte[]
            {
                0x00, 0x00,  // Transaction ID
                0x00, 0x00,  // Flags
                0x00, 0x01,  // Questions
                0x00, 0x00,  // Answer RRs
                0x00, 0x00,  // Authority RRs
                0x00, 0x00   // Additional RRs
            };
            byte[] service;
            if (gatewayType == GATEWAY_TYPE.ON_DEVICE)
                service = this.Combine(new byte[] { 0x13 }, System.Text.Encoding.ASCII.GetBytes("peldevio-gateway-ds"), new byte[] { 0x05 }, System.Text.Encoding.ASCII.GetBytes("local"), new byte[] { 0x00 });
            else if (gatewayType == GATEWAY_TYPE.KAZOO_SERVER)
                service = this.Combine(new byte[] { 0x10 }, System.Text.Encoding.ASCII.GetBytes("peldevio-gateway"), new byte[] { 0x05 }, System.Text.Encoding.ASCII.GetBytes("local"), new byte[] { 0x00 });
            else if (gatewayType == GATEWAY_TYPE.ANY)
                service = this.Combine(new byte[] { 0x10 }, System.Text.Encoding.ASCII.GetBytes("gateway-peldevio"), new byte[] { 0x05 }, System.Text.Encoding.ASCII.GetBytes("local"), new byte[] { 0x00 });
            else
                throw new System.Exception("Unknown gateway type");
            byte[] questionType = new byte[] { 0x00, 0x00 };
            byte[] questionClass = new byte[] { 0x80, 0x01 };
            return this.Combine(dnsSDHeader, service, questionType, questionClass);
        }

        /// <summary>
        /// Any parse failure or a missing "service" value gives false. A match also records
        /// onDevice, which the OnDevice property then reports.
        /// </summary>
        private bool IsDiscoveryResponse(string incomingMsg)
        {
            string service;
            try
            {
                this.log?.Print("Attempting to parse: " + incomingMsg);
                service = (string)JObject.Parse(incomingMsg)["service"];
                this.log?.Print("Service found: " + service);
            }
            catch
            {
                return false;
            }
            if (service == "peldevio-gateway")
            {
                this.onDevice = false;
                return true;
            }
            else if (service == "peldevio-gateway-ds")
            {
                this.onDevice = true;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Concatenates the arrays in argument order into one array sized by the sum of their
        /// lengths.
        /// </summary>
        private byte[] Combine(params byte[][] arrays)
        {
            byte[] rv = new byte[arrays.Sum(a => a.Length)];
            int offset = 0;
            foreach (byte[] array in arrays) {
                System.Buffer.BlockCopy(array, 0, rv, offset, array.Length);
                offset += array.Length;
            }
            return rv;
        }

        public bool ValidateIPv4(string ipString)
        {
            if (string.IsNullOrEmpty(ipString))
                return false;

            string[] splitValues = ipString.Split('.');
            if (splitValues.Length != 4)
                return false;

            for (int i = 0; i < splitValues.Length; i++)
            {
                try
                {
                    int t = int.Parse(splitValues[i]);
                    if (t > 255 || t < 0)
                        return false;
                }
                catch
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Ports up to and including 1024 and above 65535 are rejected; null or non-numeric text
        /// returns false.
        /// </summary>
        public bool ValidatePort(string portString)
        {
            int port;
            try
            {
                port = int.Parse(portString);
            }
            catch
            {
                return false;
            }
            if (port < 1025 || port > 65535)
                return false;

            return true;
        }
    }
}
