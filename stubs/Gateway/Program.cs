// Stand-in for the gateway and its players: starts the websocket gateway, the discovery responder
// and the LPEC players from a JSON data file, and runs until it is stopped.
using System;
using System.Threading;

namespace Gateway
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string dataFile = "stubs/Gateway/house.json";
            string address = "127.0.0.1";
            int port = 8090;

            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--data": dataFile = args[i + 1]; break;
                    case "--address": address = args[i + 1]; break;
                    case "--port": port = int.Parse(args[i + 1]); break;
                    default:
                        Console.Error.WriteLine("usage: Gateway [--data FILE] [--address IP] [--port N]");
                        return 2;
                }
            }

            var gateway = new GatewayServer();
            gateway.Start(address, port, dataFile);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
