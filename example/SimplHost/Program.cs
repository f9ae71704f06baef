/*
 * Parses the command line into an address, port, logging flag and panel names, hands them to
 * SimplProgram, which builds and starts the driver and prints each event as "name = value", then
 * passes each line read from standard input to it until input ends.
 */
using System;
using System.Collections.Generic;

namespace SimplHost
{
    /// <summary>
    /// SimplHost [--ip IP] [--port PORT] [--discover] [--log] [panel...]: starts the driver as a
    /// SIMPL+ program does, prints every event, then runs typed commands from standard input.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            string ip = "127.0.0.1";
            string port = "8090";
            bool logging = false;
            var panels = new List<string>();

            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--ip": ip = args[++i]; break;
                    case "--port": port = args[++i]; break;
                    case "--discover": ip = ""; port = ""; break;
                    case "--log": logging = true; break;
                    default: panels.Add(args[i]); break;
                }
            }
            if (panels.Count == 0)
                panels.Add("cp1");

            var program = new SimplProgram(panels, (name, value) => Crestron.SimplSharp.CrestronConsole.PrintLine(name + " = " + value));
            program.Start(logging, ip, port);

            string line;
            // The loop ends when standard input is closed and ReadLine returns null; an empty line
            // is still passed on, and Execute returns null for it.
            while ((line = Console.ReadLine()) != null)
            {
                string error = program.Execute(line);
                if (error != null)
                    Crestron.SimplSharp.CrestronConsole.PrintLine("error: " + error);
            }
            Environment.Exit(0);
            return 0;
        }
    }
}
