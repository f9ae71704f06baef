// Stand-in for the gateway and its players: the gateway's websocket endpoint, one text frame per
// JSON message, on .NET's own WebSocket over a TCP listener. (websocket-sharp's server drops a
// connection whose first message arrives while it is still opening, on this runtime.)
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Gateway
{
    public class WebSocketListener
    {
        public class Connection
        {
            readonly WebSocket socket;
            readonly object sendLock = new object();

            public Connection(WebSocket socket)
            {
                this.socket = socket;
            }

            public void Send(string text)
            {
                lock (sendLock)
                {
                    if (socket.State != WebSocketState.Open)
                        return;
                    try
                    {
                        socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            public void Close()
            {
                try
                {
                    lock (sendLock)
                        socket.CloseOutputAsync(WebSocketCloseStatus.EndpointUnavailable, "Gateway stopped", CancellationToken.None).Wait(1000);
                }
                catch (Exception)
                {
                }
                socket.Abort();
            }

            internal string Receive()
            {
                var buffer = new byte[65536];
                var message = new MemoryStream();
                while (true)
                {
                    WebSocketReceiveResult result = socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).Result;
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        lock (sendLock)
                            socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).Wait(1000);
                        return null;
                    }
                    message.Write(buffer, 0, result.Count);
                    if (result.EndOfMessage)
                        return Encoding.UTF8.GetString(message.ToArray());
                }
            }
        }

        readonly TcpListener listener;
        readonly List<Connection> connections = new List<Connection>();
        readonly Action<Connection, string> received;
        readonly Action<Connection> closed;

        public WebSocketListener(string address, int port, Action<Connection, string> received, Action<Connection> closed)
        {
            this.received = received;
            this.closed = closed;
            listener = TcpAcceptor.Listen(IPAddress.Parse(address), port, Serve);
        }

        void Serve(TcpClient client)
        {
            Connection connection = null;
            try
            {
                NetworkStream stream = client.GetStream();
                if (!Handshake(stream))
                {
                    client.Close();
                    return;
                }
                connection = new Connection(WebSocket.CreateFromStream(stream, true, null, TimeSpan.FromSeconds(30)));
                lock (connections) connections.Add(connection);
                string text;
                while ((text = connection.Receive()) != null)
                    received(connection, text);
            }
            catch (Exception)
            {
            }
            if (connection != null)
            {
                lock (connections) connections.Remove(connection);
                closed(connection);
            }
            client.Close();
        }

        /// <summary>
        /// Reads the HTTP upgrade request and answers it with the key the protocol asks for.
        /// </summary>
        static bool Handshake(NetworkStream stream)
        {
            var request = new StringBuilder();
            while (!request.ToString().EndsWith("\r\n\r\n"))
            {
                int b = stream.ReadByte();
                if (b < 0)
                    return false;
                request.Append((char)b);
            }
            string key = null;
            foreach (string line in request.ToString().Split("\r\n"))
            {
                if (line.StartsWith("Sec-WebSocket-Key:", StringComparison.OrdinalIgnoreCase))
                    key = line.Substring("Sec-WebSocket-Key:".Length).Trim();
            }
            if (key == null)
                return false;
            string accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            byte[] response = Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n");
            stream.Write(response, 0, response.Length);
            return true;
        }

        /// <summary>
        /// Stops listening and closes every connection.
        /// </summary>
        public void Stop()
        {
            listener.Stop();
            Connection[] open;
            lock (connections) open = connections.ToArray();
            foreach (Connection connection in open)
                connection.Close();
        }
    }
}
