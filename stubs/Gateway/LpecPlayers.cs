// Stand-in for the players' LPEC command port: greets each connection with ALIVE and prints every
// line it receives, with the room whose address took it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace Gateway
{
    public class LpecPlayers : IDisposable
    {
        readonly TcpListener listener;
        readonly Dictionary<string, string> roomsByAddress;
        readonly List<string> lines = new List<string>();
        readonly List<string> connectedRooms = new List<string>();

        public IReadOnlyList<string> Lines
        {
            get { lock (lines) return lines.ToArray(); }
        }

        /// <summary>
        /// The room of each open connection.
        /// </summary>
        public IReadOnlyList<string> ConnectedRooms
        {
            get { lock (lines) return connectedRooms.ToArray(); }
        }

        public LpecPlayers(Dictionary<string, string> roomsByAddress)
        {
            this.roomsByAddress = roomsByAddress;
            listener = TcpAcceptor.Listen(IPAddress.Any, 23, Serve);
        }

        void Serve(TcpClient client)
        {
            var local = (IPEndPoint)client.Client.LocalEndPoint;
            string room;
            if (!roomsByAddress.TryGetValue(local.Address.ToString(), out room))
                room = local.Address.ToString();
            Console.WriteLine("LPEC " + room + ": connection from " + client.Client.RemoteEndPoint);
            lock (lines) connectedRooms.Add(room);

            using (client)
            using (var stream = client.GetStream())
            using (var reader = new StreamReader(stream))
            {
                try
                {
                    byte[] alive = System.Text.Encoding.ASCII.GetBytes("ALIVE " + room + "\r\n");
                    stream.Write(alive, 0, alive.Length);
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        if (line.Length == 0)
                            continue;
                        Console.WriteLine("LPEC " + room + " from " + client.Client.RemoteEndPoint + ": " + line);
                        lock (lines) lines.Add(room + ": " + line);
                    }
                }
                catch (Exception)
                {
                }
            }
            lock (lines) connectedRooms.Remove(room);
            Console.WriteLine("LPEC " + room + ": connection closed");
        }

        public void Dispose()
        {
            listener.Stop();
        }
    }
}
