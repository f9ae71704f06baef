/*
 * Checks the driver's parsing and bookkeeping code directly, with no gateway or panels involved.
 * Most tests build the JSON messages a cache or topology takes, feed them in, and read the answers
 * back. This covers the flattening of rooms into list rows, version and address rules, and the
 * bytes of the discovery query. PageMathsTests instead registers modules in the static CPHub and
 * collects the page texts they raise while lists are sized.
 */
using System.Collections.Generic;
using System.Text;
using Crestron.PeldevioAPI;
using Newtonsoft.Json.Linq;
using PeldevioDriverSIMPLSharp;
using PeldevioDriverSIMPLSharp.ServiceModules;
using Xunit;

namespace PeldevioDriver.Tests
{
    public class RulesTests
    {
        /// <summary>
        /// Builds a room entry for the topology test; the udn is "udn-" plus the name, so a row can
        /// be looked up by it.
        /// </summary>
        static JObject Room(string name, string[] zones, string[] listeners)
        {
            return new JObject
            {
                ["name"] = name,
                ["udn"] = "udn-" + name,
                ["location"] = "127.0.0.9",
                ["staticZoneReceivers"] = new JArray(zones),
                ["listeners"] = new JArray(listeners),
            };
        }

        [Fact]
        public void Topology_ParsesLeadsListenersStreamsAndZonesIntoRows()
        {
            string[] none = new string[0];
            var rooms = new JArray(
                Room("Lounge", none, new[] { "Bar", "Patio" }), Room("Bar", none, none), Room("Patio", none, none),
                Room("Hall", new[] { "Zone A", "Zone B" }, new[] { "Porch" }), Room("Zone A", none, none), Room("Zone B", none, none),
                Room("Porch", none, none), Room("Radio Room", new[] { "Zone C" }, none), Room("Zone C", none, none),
                Room("Office", none, none));
            var topology = new Topology();
            // CheckForNewState must report the first room list as new; ParseTopology then builds
            // the rows from it.
            Assert.True(topology.CheckForNewState(new JObject { ["data"] = new JObject { ["rooms"] = rooms } }));
            topology.ParseTopology();

            var rows = new List<string>();
            // Each row is encoded as name:indentation level:listener count, followed by its flags,
            // so one comparison checks the whole list.
            for (int i = 0; i < topology.RoomListItemsCount(); i++)
            {
                rows.Add(string.Format("{0}:{1}:{2}{3}{4}{5}", topology.GetRoomListItemName(i), topology.GetRoomListItemIndentationLevel(i),
                    topology.GetRoomListItemNumberOfListeners(i), topology.IsRoomListItemListening(i) ? " listening" : "",
                    topology.IsRoomListItemStreamGroupLead(i) ? " group" : "", topology.IsRoomListItemRepeatedStream(i) ? " repeated" : ""));
            }
            // Rooms named as another room's listener or zone appear only under it, never as
            // top-level rows. Hall has two zones and one listener, giving count 3 and the group
            // flag. A repeated Hall row at level 2 then heads Zone A and Zone B at level 3, before
            // Porch. Radio Room's single zone gives count 1 with no group flag.
            Assert.Equal(new[]
            {
                "Lounge:1:2", "Bar:2:0 listening", "Patio:2:0 listening",
                "Hall:1:3 group", "Hall:2:0 listening repeated", "Zone A:3:0 listening", "Zone B:3:0 listening", "Porch:2:0 listening",
                "Radio Room:1:1", "Zone C:2:0 listening",
                "Office:1:0",
            }, rows);
            // Hall, which has zones, counts as a stream. Zone C, a zone receiver, counts as a
            // zone, while Porch, only a listener, does not.
            Assert.True(topology.IsRoomKustomStream("Hall"));
            Assert.True(topology.IsRoomKustomZone("Zone C"));
            Assert.False(topology.IsRoomKustomZone("Porch"));
            // Indexes are zero-based in row order: Lounge 0, Bar 1, Patio 2, Hall 3, repeated Hall
            // 4, Zone A 5, Zone B 6, Porch 7. An unknown udn gives -1.
            Assert.Equal(7, topology.GetRoomListItemIndexFromUdn("udn-Porch"));
            Assert.Equal(-1, topology.GetRoomListItemIndexFromUdn("udn-Cellar"));
        }

        [Fact]
        public void CompareVersion_ComparesNumbersInOrderAndIgnoresExtraParts()
        {
            // Parts compare as numbers in order, so 4.10.0 beats 4.9.99 even though "10" sorts
            // before "9" as text. A fourth part after three equal ones still gives 0, and "v5" is
            // expected to rank above 4.1.28.
            Assert.Equal(-1, PeldevioDriverSIMPLSharp.Tools.CompareVersion("4.1.27", "4.1.28"));
            Assert.Equal(1, PeldevioDriverSIMPLSharp.Tools.CompareVersion("4.10.0", "4.9.99"));
            Assert.Equal(0, PeldevioDriverSIMPLSharp.Tools.CompareVersion("4.1.28", "4.1.28"));
            Assert.Equal(0, PeldevioDriverSIMPLSharp.Tools.CompareVersion("4.1.28.7", "4.1.28"));
            Assert.Equal(1, PeldevioDriverSIMPLSharp.Tools.CompareVersion("v5", "4.1.28"));
        }

        [Fact]
        public void Discovery_RejectsBadAddressesAndPorts()
        {
            var discovery = new GatewayDiscovery();
            Assert.True(discovery.ValidateIPv4("127.0.0.1"));
            // Rejected addresses cover null, empty, too few or too many parts, a part over 255, a
            // negative part and letters.
            foreach (string ip in new[] { null, "", "127.0.0", "127.0.0.1.1", "256.0.0.1", "1.2.3.-4", "a.b.c.d" })
                Assert.False(discovery.ValidateIPv4(ip), ip);
            Assert.True(discovery.ValidatePort("1025"));
            // 1025 is accepted while 1024 and 80 are not, so ports up to 1024 are refused. 65537
            // is beyond the 16-bit range, and "port" is not a number.
            foreach (string port in new[] { null, "", "1024", "80", "65537", "port" })
                Assert.False(discovery.ValidatePort(port), port);
        }

        /// <summary>
        /// Reads the one question: its labels, then type and class, and nothing after them.
        /// </summary>
        static string Question(byte[] query)
        {
            // The 12-byte DNS header holds the question count big-endian in bytes 4 and 5, and it
            // must be 1.
            Assert.Equal(1, query[4] << 8 | query[5]);
            var labels = new List<string>();
            int offset = 12;
            // Labels are length-prefixed and end at a zero byte. For gateway-peldevio.local, the
            // 16-byte and 5-byte labels with their length bytes fill offsets 12 to 34, so the zero
            // sits at 35.
            while (query[offset] != 0)
            {
                labels.Add(Encoding.ASCII.GetString(query, offset + 1, query[offset]));
                offset += 1 + query[offset];
            }
            // Two bytes of type and two of class follow the zero byte, so the query must end
            // exactly offset + 5 bytes in; for the example above that is 40.
            Assert.Equal(offset + 5, query.Length);
            return string.Join(".", labels);
        }

        [Fact]
        public void Discovery_QueryIsOneDnsQuestionForTheGatewaysName()
        {
            var discovery = new GatewayDiscovery();
            // Each gateway type asks for its own .local name.
            Assert.Equal("gateway-peldevio.local", Question(discovery.GetMulticastQuery(GATEWAY_TYPE.ANY)));
            Assert.Equal("peldevio-gateway-ds.local", Question(discovery.GetMulticastQuery(GATEWAY_TYPE.ON_DEVICE)));
            Assert.Equal("peldevio-gateway.local", Question(discovery.GetMulticastQuery(GATEWAY_TYPE.KAZOO_SERVER)));
        }

        [Fact]
        public void Sources_ReportAChangeOnlyWhenTheVisibleSourcesChange()
        {
            var sources = new Sources();
            System.Func<string, string, JObject> message = (visible, current) => new JObject
            {
                ["room"] = "Den",
                ["data"] = new JObject { ["visible_sources"] = new JArray(new JObject { ["display_name"] = visible }), ["current_source"] = current },
            };
            // The first store counts as a change. Changing only current_source does not, and a
            // different visible source does again.
            sources.StoreState(message("Radio", "Radio"));
            Assert.True(sources.HaveAvailableSourcesChanged("Den"));
            sources.StoreState(message("Radio", "TV"));
            Assert.False(sources.HaveAvailableSourcesChanged("Den"));
            sources.StoreState(message("Playlist", "TV"));
            Assert.True(sources.HaveAvailableSourcesChanged("Den"));
        }

        [Fact]
        public void StateCaches_AnswerEmptyForAnUnknownRoomOrAMissingField()
        {
            var bare = new JObject { ["room"] = "Den", ["data"] = new JObject() };
            var volume = new Volume();
            var product = new Product();
            var transport = new Transport();
            var metadata = new Metadata();
            var queue = new Queue();
            var sources = new Sources();
            var pins = new Pins();
            var services = new Services();
            var seek = new Seek();
            // A message without a room is not stored and returns null. Every cache returns the
            // room name for a message whose data is empty.
            Assert.Null(volume.StoreState(new JObject { ["data"] = new JObject() }));
            foreach (var store in new System.Func<JObject, string>[] { volume.StoreState, product.StoreState, transport.StoreState, metadata.StoreState,
                queue.StoreState, sources.StoreState, pins.StoreState, services.StoreState, seek.StoreState })
                Assert.Equal("Den", store(bare));

            // A room stored with no fields and a room never stored give the same defaults: empty
            // text, false or 0. The queue's IsEmpty is expected to be false in both cases.
            foreach (string room in new[] { "Den", "Cellar" })
            {
                Assert.Equal("", volume.GetVolume(room));
                Assert.False(volume.GetMuteState(room));
                Assert.False(product.GetStandbyState(room));
                Assert.Equal("", transport.GetTransportState(room));
                Assert.False(transport.GetShuffleState(room));
                Assert.Equal("", metadata.GetLine1(room));
                Assert.Equal("", metadata.GetArtUri(room));
                Assert.False(queue.IsEmpty(room));
                Assert.Equal(0, sources.Count(room));
                Assert.Equal("", sources.GetDisplayName(room, 0));
                Assert.Equal("", sources.GetActiveType(room));
                Assert.Equal("", pins.GetName(room, 0));
                Assert.Equal("", pins.GetMessage(room));
                Assert.Equal(0, services.Count(room));
                Assert.Equal("", services.GetClass(room, 0));
                Assert.False(seek.IsSeekable(room));
                Assert.Equal(0, seek.GetElapsed(room));
                Assert.Equal(0, seek.GetDuration(room));
            }

            // Pins keeps a top-level message field as the room's message text.
            pins.StoreState(new JObject { ["room"] = "Den", ["message"] = "Pins endpoint not available" });
            Assert.Equal("Pins endpoint not available", pins.GetMessage("Den"));

            var session = new Session();
            // Session info without a tag is not stored; with a tag, the tag is returned. A second
            // session for the same tag leaves the first id in place, and an unknown tag gives
            // empty text.
            Assert.Null(session.StoreSessionInfo(new JObject { ["session"] = "1" }));
            Assert.Equal("crestron", session.StoreSessionInfo(new JObject { ["tag"] = "crestron", ["session"] = "1" }));
            session.StoreSessionInfo(new JObject { ["tag"] = "crestron", ["session"] = "2" });
            Assert.Equal("1", session.GetId("crestron"));
            Assert.Equal("", session.GetId("tidal-tabs-cp1"));
        }
    }

    /// <summary>
    /// Placed in the jobs collection so xUnit never runs it alongside the driver tests, since it
    /// adds modules to the static CPHub.
    /// </summary>
    [Collection("jobs")]
    public class PageMathsTests
    {
        [Fact]
        public void PageInfo_CountsWholeAndPartPagesOfTwenty()
        {
            var airable = new AirableModule { cpId = "page-maths" };
            var tidal = new TidalModule { cpId = "page-maths" };
            var pages = new List<string>();
            airable.PageInfo += (s, e) => pages.Add("airable " + e.val);
            tidal.BrowsePageInfo += (s, e) => pages.Add("browse " + e.val);
            tidal.CollectionPageInfo += (s, e) => pages.Add("collection " + e.val);
            tidal.SearchPageInfo += (s, e) => pages.Add("search " + e.val);
            // The modules are added under the cpId page-maths, so the hub calls below for that id
            // raise their page events.
            CPHub.Airable.AddModule(airable);
            CPHub.Tidal.AddModule(tidal);

            // 45 items at 20 per page gives 3 pages (20, 20, 5), and 20 items gives exactly 1, as
            // the texts below expect.
            foreach (int total in new[] { 45, 20 })
            {
                CPHub.AirableBrowse.ListInitialize("page-maths", "container");
                CPHub.AirableBrowse.ListSetTotal("page-maths", total);
                CPHub.TidalBrowse.ListInitialize("page-maths", "container", "Container", null);
                CPHub.TidalBrowse.ListSetTotal("page-maths", total);
                CPHub.TidalCollection.Initialize("page-maths", "album", "Album", "Artist", "", false);
                CPHub.TidalCollection.SetTotal("page-maths", total);
                CPHub.TidalSearch.ListInitialize("page-maths");
                CPHub.TidalSearch.ListSetTotal("page-maths", total);
            }

            // Entries ending in a space are dropped, so only the page texts with a count are
            // compared.
            pages.RemoveAll(p => p.EndsWith(" "));
            Assert.Equal(new[]
            {
                "airable Page 1 of 3", "browse Page 1 of 3", "collection Page 1 of 3", "search Page 1 of 3",
                "airable Page 1 of 1", "browse Page 1 of 1", "collection Page 1 of 1", "search Page 1 of 1",
            }, pages);
            // After a total of 20, the single page is reported as maximum page 0, so the maximum
            // page counts from zero.
            Assert.Equal(0, CPHub.AirableBrowse.GetMaxPage("page-maths"));
            Assert.Equal(0, CPHub.TidalSearch.GetMaxPage("page-maths"));
        }
    }
}
