using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Gateway;
using PeldevioDriverSIMPLSharp;
using PeldevioDriverSIMPLSharp.ServiceModules;
using SimplHost;
using Xunit;

namespace PeldevioDriver.Tests
{
    /// <summary>
    /// The driver's state is static, so the gateway stand-in and one SIMPL+ program (panels cp1 and
    /// cp2, each with its Airable and Tidal modules) are started once for every job test.
    /// </summary>
    public class DriverFixture : IDisposable
    {
        public const int Port = 8091;
        readonly object sync = new object();
        readonly List<KeyValuePair<string, string>> history = new List<KeyValuePair<string, string>>();
        readonly Dictionary<string, string> latest = new Dictionary<string, string>();

        public GatewayServer Gateway { get; private set; }
        public SimplProgram Program { get; }
        public PeldevioDriverSIMPLSharp.PeldevioDriver Driver => Program.Driver;

        public DriverFixture()
        {
            StartGateway();
            Program = new SimplProgram(new[] { "cp1", "cp2" }, Record);
            Program.Start(false, "127.0.0.1", Port.ToString());
            if (!WaitFor(() => Ready(0), 30000))
                throw new Exception("The driver did not start: cp1 header is " + Value("cp1.HeaderStatus"));
        }

        public void StartGateway()
        {
            Gateway = new GatewayServer();
            Gateway.Start("127.0.0.1", Port, Path.Combine(AppContext.BaseDirectory, "house.json"));
        }

        void Record(string name, string value)
        {
            lock (sync)
            {
                history.Add(new KeyValuePair<string, string>(name, value));
                latest[name] = value;
            }
        }

        public ControlPointModule Cp(string name) => (ControlPointModule)Program.Targets[name];
        public AirableModule Airable(string panel) => (AirableModule)Program.Targets[panel + ".airable"];
        public TidalModule Tidal(string panel) => (TidalModule)Program.Targets[panel + ".tidal"];

        public string Value(string name)
        {
            lock (sync)
            {
                string value;
                return latest.TryGetValue(name, out value) ? value : null;
            }
        }

        /// <summary>
        /// A point in the event history; Seen and WaitSeen look only at events after it.
        /// </summary>
        public int Mark()
        {
            lock (sync) return history.Count;
        }

        public bool Seen(int mark, string name, string value)
        {
            lock (sync) return history.Skip(mark).Any(e => e.Key == name && e.Value == value);
        }

        public List<string> ValuesSince(int mark, string name)
        {
            lock (sync) return history.Skip(mark).Where(e => e.Key == name).Select(e => e.Value).ToList();
        }

        public bool WaitSeen(int mark, string name, string value, int timeoutMs = 10000)
        {
            return WaitFor(() => Seen(mark, name, value), timeoutMs);
        }

        public void AssertSeen(int mark, string name, string value, int timeoutMs = 10000)
        {
            Assert.True(WaitSeen(mark, name, value, timeoutMs), name + " never became '" + value + "'; it is '" + Value(name) + "'");
        }

        public void AssertValue(string name, string value, int timeoutMs = 10000)
        {
            Assert.True(WaitFor(() => Value(name) == value, timeoutMs), name + " is '" + Value(name) + "', expected '" + value + "'");
        }

        public static bool WaitFor(Func<bool> condition, int timeoutMs = 10000)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!condition())
            {
                if (DateTime.UtcNow > end)
                    return false;
                Thread.Sleep(50);
            }
            return true;
        }

        static readonly string[] passingHeaders = { "Loading...", "Disconnected", "Searching for Gateway API..." };

        /// <summary>
        /// True once every panel has shown, since the mark, the header the finished start leaves
        /// (a room, "Room Not Selected", an error) and still shows it.
        /// </summary>
        public bool Ready(int mark)
        {
            return Program.Panels.All(p => ValuesSince(mark, p + ".HeaderStatus").Any(h => !passingHeaders.Contains(h)) &&
                !passingHeaders.Contains(Value(p + ".HeaderStatus")));
        }

        public void Refresh()
        {
            int mark = Mark();
            Driver.DriverRefresh();
            Assert.True(WaitFor(() => Ready(mark), 20000), "the driver did not start again: cp1 header is " + Value("cp1.HeaderStatus"));
        }

        /// <summary>
        /// Brings the driver back to connected with the room list shown, whatever a test left.
        /// </summary>
        public void EnsureConnected()
        {
            Func<bool> settled = () => Value("driver.GatewayConnectionStatus") == "1" &&
                Program.Panels.All(p => !passingHeaders.Contains(Value(p + ".HeaderStatus")) && !Value(p + ".HeaderStatus").StartsWith("Error"));
            bool failed = Value("driver.DriverStatus") == "0" || Value("cp1.HeaderStatus").StartsWith("Error");
            if (!failed && WaitFor(settled, 20000))
                return;
            int mark = Mark();
            if (Value("driver.DriverStatus") == "1")
                Driver.DriverRefresh();
            else
                Driver.DriverToggle();
            Assert.True(WaitFor(() => Ready(mark) && settled(), 20000), "the driver did not reconnect");
        }

        /// <summary>
        /// Selects a row on a panel; going through Study, which offers no services, first makes
        /// the panel's Airable and Tidal modules load again for the room.
        /// </summary>
        public void SelectRoom(string panel, int row, bool reloadServices = false)
        {
            EnsureConnected();
            if (reloadServices)
                Cp(panel).RoomSelect(4);
            Cp(panel).RoomSelect(row);
        }

        public void Dispose()
        {
            Gateway.Stop();
        }
    }

    [CollectionDefinition("jobs")]
    public class JobsCollection : ICollectionFixture<DriverFixture>
    {
    }
}
