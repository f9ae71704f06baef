// Stand-in for the Crestron SIMPL# SDK (Crestron.SimplSharp.CrestronSockets): a UDP server and a
// TCP client on real .NET sockets, with only the members this driver calls.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Crestron.SimplSharp.CrestronSockets
{
    public enum SocketErrorCodes
    {
        SOCKET_OK = 0,
        SOCKET_ALREADY_LISTENING,
        SOCKET_NOT_CONNECTED,
        SOCKET_BIND_FAILED,
        SOCKET_SEND_FAILED
    }

    public enum SocketStatus
    {
        SOCKET_STATUS_NO_CONNECT = 0,
        SOCKET_STATUS_CONNECTED,
        SOCKET_STATUS_CONNECT_FAILED,
        SOCKET_STATUS_BROKEN_REMOTELY
    }

    public delegate void UDPServerReceiveDataEventHandler(UDPServer myUDPServer, int numberOfBytesReceived);

    /// <summary>
    /// One bound UDP socket; each ReceiveDataAsync call receives one datagram into
    /// IncomingDataBuffer and runs the callback on a receive thread, so a caller that wants more
    /// calls ReceiveDataAsync again.
    /// </summary>
    public class UDPServer : IDisposable
    {
        Socket socket;

        public byte[] IncomingDataBuffer { get; private set; } = new byte[65536];

        public SocketErrorCodes EnableUDPServer(string addressToAcceptConnectionFrom, int localPort, int remotePort)
        {
            try
            {
                socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                socket.Bind(new IPEndPoint(IPAddress.Parse(addressToAcceptConnectionFrom), localPort));
                return SocketErrorCodes.SOCKET_OK;
            }
            catch (Exception)
            {
                socket?.Dispose();
                socket = null;
                return SocketErrorCodes.SOCKET_BIND_FAILED;
            }
        }

        public SocketErrorCodes ReceiveDataAsync(UDPServerReceiveDataEventHandler callback)
        {
            Socket s = socket;
            if (s == null)
                return SocketErrorCodes.SOCKET_NOT_CONNECTED;
            new Thread(() =>
            {
                int received;
                try
                {
                    received = s.Receive(IncomingDataBuffer);
                }
                catch (Exception)
                {
                    return;
                }
                callback(this, received);
            }) { IsBackground = true }.Start();
            return SocketErrorCodes.SOCKET_ALREADY_LISTENING;
        }

        public SocketErrorCodes SendData(byte[] data, int dataLength, IPEndPoint remoteEndPoint)
        {
            if (socket == null)
                return SocketErrorCodes.SOCKET_NOT_CONNECTED;
            try
            {
                socket.SendTo(data, 0, dataLength, SocketFlags.None, remoteEndPoint);
                return SocketErrorCodes.SOCKET_OK;
            }
            catch (Exception)
            {
                return SocketErrorCodes.SOCKET_SEND_FAILED;
            }
        }

        public void Dispose()
        {
            socket?.Dispose();
            socket = null;
        }
    }

    public delegate void TCPClientConnectCallback(TCPClient myTCPClient);

    /// <summary>
    /// A TCP client for one address and port; every connect opens a new socket.
    /// </summary>
    public class TCPClient
    {
        readonly string address;
        readonly int port;
        readonly object sync = new object();
        Socket socket;
        int timeoutInMs;

        public byte[] IncomingDataBuffer { get; private set; }
        public SocketStatus ClientStatus { get; private set; } = SocketStatus.SOCKET_STATUS_NO_CONNECT;

        public TCPClient(string addressToConnectTo, int portNumber, int bufferSize)
        {
            address = addressToConnectTo;
            port = portNumber;
            IncomingDataBuffer = new byte[bufferSize];
        }

        public int SocketSendOrReceiveTimeOutInMs
        {
            get { return timeoutInMs; }
            set
            {
                timeoutInMs = value;
                ApplyTimeout(socket);
            }
        }

        void ApplyTimeout(Socket s)
        {
            if (s == null)
                return;
            s.SendTimeout = timeoutInMs;
            s.ReceiveTimeout = timeoutInMs;
        }

        /// <summary>
        /// Returns at once; the callback runs on its own thread once connecting succeeds or fails.
        /// A disconnect while connecting closes the socket, and the callback then sees NO_CONNECT.
        /// </summary>
        public SocketErrorCodes ConnectToServerAsync(TCPClientConnectCallback callback)
        {
            var s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            lock (sync) socket = s;
            Task.Run(() =>
            {
                bool connected = false;
                try
                {
                    s.Connect(address, port);
                    ApplyTimeout(s);
                    connected = true;
                }
                catch (Exception)
                {
                    s.Dispose();
                }
                lock (sync)
                {
                    if (socket == s)
                        ClientStatus = connected ? SocketStatus.SOCKET_STATUS_CONNECTED : SocketStatus.SOCKET_STATUS_CONNECT_FAILED;
                    else
                        s.Dispose();
                }
                callback(this);
            });
            return SocketErrorCodes.SOCKET_OK;
        }

        /// <summary>
        /// Waits up to a millisecond for data; a readable socket with nothing to read was closed by
        /// the far end.
        /// </summary>
        public bool DataAvailable
        {
            get
            {
                Socket s = socket;
                if (s == null || ClientStatus != SocketStatus.SOCKET_STATUS_CONNECTED)
                    return false;
                try
                {
                    if (!s.Poll(1000, SelectMode.SelectRead))
                        return false;
                    if (s.Available > 0)
                        return true;
                }
                catch (Exception)
                {
                }
                ClientStatus = SocketStatus.SOCKET_STATUS_BROKEN_REMOTELY;
                return false;
            }
        }

        public int ReceiveData()
        {
            try
            {
                int received = socket.Receive(IncomingDataBuffer);
                if (received > 0)
                    return received;
            }
            catch (Exception)
            {
            }
            ClientStatus = SocketStatus.SOCKET_STATUS_BROKEN_REMOTELY;
            return 0;
        }

        public SocketErrorCodes SendData(byte[] data, int dataLength)
        {
            if (socket == null || ClientStatus != SocketStatus.SOCKET_STATUS_CONNECTED)
                return SocketErrorCodes.SOCKET_NOT_CONNECTED;
            try
            {
                socket.Send(data, 0, dataLength, SocketFlags.None);
                return SocketErrorCodes.SOCKET_OK;
            }
            catch (Exception)
            {
                ClientStatus = SocketStatus.SOCKET_STATUS_BROKEN_REMOTELY;
                return SocketErrorCodes.SOCKET_SEND_FAILED;
            }
        }

        public SocketErrorCodes DisconnectFromServer()
        {
            lock (sync)
            {
                socket?.Dispose();
                socket = null;
                ClientStatus = SocketStatus.SOCKET_STATUS_NO_CONNECT;
            }
            return SocketErrorCodes.SOCKET_OK;
        }
    }
}
