/*
 * Runs end-to-end jobs against the one shared driver and gateway server. Each test first calls
 * EnsureConnected to recover from whatever the previous test left, then works the driver through
 * its public calls. It then checks either the signal values the fixture recorded or the gateway's
 * own state. A mark taken before an action limits the checks to events raised after it, so values
 * from earlier runs can't satisfy them. Because the jobs collection shares one static driver, the
 * tests run one at a time.
 */
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using Crestron.PeldevioAPI;
using Xunit;

namespace PeldevioDriver.Tests
{
    [Collection("jobs")]
    public class DriverJobTests
    {
        readonly DriverFixture f;

        public DriverJobTests(DriverFixture fixture)
        {
            f = fixture;
        }

        [Fact]
        public void Job01_StartWithConfiguredGateway_ListsRoomsAndOpensLpec()
        {
            f.EnsureConnected();
            Assert.Equal("1", f.Value("driver.DriverStatus"));
            Assert.Equal("1", f.Value("driver.GatewayConnectionStatus"));
            Assert.Equal("8", f.Value("driver.NumberOfRooms"));
            // The bracketed number on a lead row matches the indented rows under it. Indentation
            // is six &nbsp; per level, so Garden, with twelve, sits one level below Hall.
            Assert.Equal("Living Room (2)", f.Value("driver.RoomName[1]"));
            Assert.Equal("&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;Kitchen", f.Value("driver.RoomName[2]"));
            Assert.Equal("&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;Dining Room", f.Value("driver.RoomName[3]"));
            Assert.Equal("Study", f.Value("driver.RoomName[4]"));
            Assert.Equal("Hall Group (2)", f.Value("driver.RoomName[5]"));
            Assert.Equal("&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;Hall", f.Value("driver.RoomName[6]"));
            Assert.Equal("&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;Garden", f.Value("driver.RoomName[7]"));
            // Study's row offers standby and Hall's indented row does not.
            Assert.Equal("1", f.Value("driver.RoomStandbyAvailable[4]"));
            Assert.Equal("0", f.Value("driver.RoomStandbyAvailable[6]"));
            Assert.True(f.Seen(0, "cp1.HeaderStatus", "Room Not Selected"));
            // LPEC sessions are polled for rather than read once; the test expects six of them to
            // open.
            Assert.True(DriverFixture.WaitFor(() => f.Gateway.LpecConnectedRooms.Count == 6),
                "LPEC connections: " + string.Join(", ", f.Gateway.LpecConnectedRooms));
        }

        [Fact]
        public void Job02_StartByDiscovery_Connects()
        {
            // Discovery sends multicast, so the test refuses to run unless every network interface
            // is loopback.
            Assert.True(NetworkInterface.GetAllNetworkInterfaces().All(i => i.NetworkInterfaceType == NetworkInterfaceType.Loopback),
                "Discovery sends multicast: run the tests with ./test.sh, which gives them a loopback-only network");
            f.EnsureConnected();
            f.Driver.DriverToggle();
            f.AssertValue("driver.DriverStatus", "0");

            int mark = f.Mark();
            // An empty address and port make Initialize search for the gateway, as the Searching
            // header shows. It runs on its own thread so this thread stays free to poll events
            // and, later, to send queries and restart the gateway.
            new Thread(() => f.Driver.Initialize("", "", 20, 10)).Start();
            f.AssertSeen(mark, "cp1.HeaderStatus", "Searching for Gateway API...");
            f.AssertSeen(mark, "driver.GatewayConnectionStatus", "1");
            f.AssertSeen(mark, "driver.NumberOfRooms", "8");
            f.AssertValue("driver.RoomName[1]", "Living Room (2)");
            Assert.True(DriverFixture.WaitFor(() => f.Ready(mark)), "the rooms did not get ready");

            // Another device's query reaches the discovery port before the gateway answers.
            f.Driver.DriverToggle();
            f.AssertValue("driver.DriverStatus", "0");
            // The gateway is stopped before the search starts, so the foreign queries arrive while
            // no gateway can answer.
            f.Gateway.Stop();
            mark = f.Mark();
            new Thread(() => f.Driver.Initialize("", "", 20, 10)).Start();
            f.AssertSeen(mark, "cp1.HeaderStatus", "Searching for Gateway API...");
            byte[] query = new GatewayDiscovery().GetMulticastQuery(GATEWAY_TYPE.ON_DEVICE);
            using (var other = new UdpClient())
            {
                for (int i = 0; i < 10; i++)
                {
                    other.Send(query, query.Length, "127.0.0.1", 54542);
                    Thread.Sleep(100);
                }
            }
            f.StartGateway();
            // Longer timeout, since the driver has to find the restarted gateway through its own
            // search.
            f.AssertSeen(mark, "driver.GatewayConnectionStatus", "1", 20000);
            Assert.True(DriverFixture.WaitFor(() => f.Ready(mark)), "the rooms did not get ready");
        }

        [Fact]
        public void Job03_ToggleOffAndOnAndRefresh_Reconnects()
        {
            f.EnsureConnected();
            // The header is kept so the test can check that re-enabling restores the same room
            // view.
            string header = f.Value("cp1.HeaderStatus");
            int mark = f.Mark();
            f.Driver.DriverToggle();
            f.AssertSeen(mark, "driver.DriverStatus", "0");
            f.AssertValue("cp1.HeaderStatus", "Disconnected");
            f.AssertValue("driver.GatewayConnectionStatus", "0");

            mark = f.Mark();
            f.Driver.DriverToggle();
            f.AssertSeen(mark, "driver.DriverStatus", "1");
            f.AssertSeen(mark, "driver.NumberOfRooms", "8");
            Assert.True(DriverFixture.WaitFor(() => f.Ready(mark)));
            f.AssertValue("cp1.HeaderStatus", header);

            mark = f.Mark();
            // Refresh waits for Ready itself. The checks after it show that the refresh dropped
            // the connection and published the room count again.
            f.Refresh();
            Assert.True(f.Seen(mark, "driver.GatewayConnectionStatus", "0"));
            Assert.True(f.Seen(mark, "driver.NumberOfRooms", "8"));
            f.AssertValue("driver.GatewayConnectionStatus", "1");
        }

        [Fact]
        public void Job04_Errors_ShowHeaderAndReenable()
        {
            f.EnsureConnected();

            int mark = f.Mark();
            f.Gateway.Stop();
            // Stopping the gateway under a connected driver must show up as a header error.
            f.AssertSeen(mark, "cp1.HeaderStatus", "Error: Gateway Disconnected");
            mark = f.Mark();
            f.Driver.DriverRefresh();
            // With the gateway still down, a refresh may end in either error text, and both are
            // accepted.
            Assert.True(DriverFixture.WaitFor(() => f.ValuesSince(mark, "cp1.HeaderStatus").Any(h => h == "Error: Gateway Disconnected" || h == "Error: Connection Failed")),
                "an unreachable gateway showed " + f.Value("cp1.HeaderStatus"));
            f.StartGateway();
            f.Refresh();
            f.AssertValue("driver.GatewayConnectionStatus", "1");

            // The driver rejects a gateway reporting 4.1.27 and retries on a countdown. Two
            // distinct "Next attempt in" texts show that the countdown moves rather than standing
            // still.
            f.Gateway.Version = "4.1.27";
            mark = f.Mark();
            f.Driver.DriverRefresh();
            f.AssertSeen(mark, "cp1.HeaderStatus", "Error: Incorrect Gateway Version");
            Assert.True(DriverFixture.WaitFor(() => f.ValuesSince(mark, "cp1.SubHeaderStatus").Where(v => v.StartsWith("Next attempt in")).Distinct().Count() >= 2),
                "the countdown did not move");

            f.Gateway.Version = "4.1.28";
            // No refresh follows, so the driver's own retry has to reconnect, hence the 75-second
            // wait. The mark from before the bad-version refresh still limits which events count.
            f.AssertSeen(mark, "driver.NumberOfRooms", "8", 75000);
            Assert.True(DriverFixture.WaitFor(() => f.Ready(mark)));
            f.AssertValue("driver.GatewayConnectionStatus", "1");
            Assert.False(f.Value("cp1.HeaderStatus").StartsWith("Error"));
        }

        [Fact]
        public void Job05_RoomStandbyToggle_FollowsRoom()
        {
            f.EnsureConnected();
            // Study is row 4. The status signal reads the opposite of the gateway's standby flag:
            // if standby was true, one toggle sets it false and the status becomes 1.
            bool standby = (bool)f.Gateway.RoomState("Study")["product"]["standby"];
            f.Driver.RoomStandbyToggle(4);
            f.AssertValue("driver.RoomStandbyStatus[4]", standby ? "1" : "0");
            Assert.Equal(!standby, (bool)f.Gateway.RoomState("Study")["product"]["standby"]);

            f.Driver.RoomStandbyToggle(4);
            f.AssertValue("driver.RoomStandbyStatus[4]", standby ? "0" : "1");
            Assert.Equal(standby, (bool)f.Gateway.RoomState("Study")["product"]["standby"]);
        }

        [Fact]
        public void Job06_MacroCommands_ReachTheRoomsPlayer()
        {
            f.EnsureConnected();
            // These three are malformed or name an unknown room, so none may reach a player; the
            // last assertion checks that no LPEC line ends in Mute.
            f.Driver.MacroCommands("Kitchen Mute");
            f.Driver.MacroCommands("[Kitchen>Mute");
            f.Driver.MacroCommands("<Cellar>Mute");
            // The players connect once the rooms are ready, so the macro is sent until one arrives.
            Assert.True(DriverFixture.WaitFor(() =>
            {
                // Each try sends the macro again and waits 500 ms for "<Kitchen>Volume 30" to
                // arrive as the LPEC line "Kitchen: Volume 30", within the outer 10-second limit.
                f.Driver.MacroCommands("<Kitchen>Volume 30");
                return DriverFixture.WaitFor(() => f.Gateway.LpecLines.Contains("Kitchen: Volume 30"), 500);
            }), "LPEC lines: " + string.Join(" | ", f.Gateway.LpecLines));
            Assert.DoesNotContain(f.Gateway.LpecLines, l => l.EndsWith("Mute"));
        }
    }
}
