// Stand-in for the gateway and its players: the TCP listening that the websocket endpoint and the
// LPEC players share.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Gateway
{
    public static class TcpAcceptor
    {
        /// <summary>
        /// Listens on the address and port and serves each connection on its own thread until the
        /// listener is stopped.
        /// </summary>
        public static TcpListener Listen(IPAddress address, int port, Action<TcpClient> serve)
        {
            var listener = new TcpListener(address, port);
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client;
                    try
                    {
                        client = listener.AcceptTcpClient();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    new Thread(() => serve(client)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
            return listener;
        }
    }
}
