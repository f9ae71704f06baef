/*
 * Drives the Airable module on panel cp1 through the driver fixture, then checks the values the
 * driver publishes and the requests and media state the stub gateway records. Every test but the
 * first starts from Browse, which reloads the services so the Jazz container is back on page 1
 * whatever earlier tests left. Commands go through the fixture's Airable handle for the panel.
 * States that earlier tests may have changed, such as a favourite flag, are read from the gateway
 * before acting, not assumed.
 */
using System.Linq;
using Xunit;

namespace PeldevioDriver.Tests
{
    /// <summary>
    /// Being in the "jobs" xUnit collection keeps these tests from running in parallel with the
    /// other job classes, which drive the same panels and rooms.
    /// </summary>
    [Collection("jobs")]
    public class AirableJobTests
    {
        readonly DriverFixture f;

        public AirableJobTests(DriverFixture fixture)
        {
            f = fixture;
        }

        /// <summary>
        /// Living Room on cp1 with Airable loaded afresh: the Jazz container open on page 1.
        /// </summary>
        void Browse()
        {
            // The mark is taken before the reload so AssertSeen can look for the page text among
            // the values published after it, not among those left by an earlier browse.
            int mark = f.Mark();
            f.SelectRoom("cp1", 1, reloadServices: true);
            f.AssertSeen(mark, "cp1.airable.PageInfo", "Page 1 of 2");
            f.AssertValue("cp1.airable.ItemName[20]", "Jazz Radio 20");
        }

        [Fact]
        public void Job17_Register_LinksAndFollowsTheRoomsServices()
        {
            f.EnsureConnected();
            // Registration and linking are checked from position 0 rather than from a fresh mark,
            // since they are expected once when the connection is made, not again per test.
            Assert.True(f.Seen(0, "cp1.airable.ModuleRegistered", "1"));
            Assert.True(f.Seen(0, "cp1.airable.ModuleLinked", "1"));

            f.SelectRoom("cp1", 1);
            // Room 4 (Study) is expected to have no Airable service, so ServiceAvailable drops to
            // 0 there and comes back to 1 on Living Room.
            f.SelectRoom("cp1", 4);
            f.AssertValue("cp1.airable.ServiceAvailable", "0");
            f.SelectRoom("cp1", 1);
            f.AssertValue("cp1.airable.ServiceAvailable", "1");
            f.AssertValue("cp1.airable.ContainerName[1]", "Jazz");
        }

        [Fact]
        public void Job18_Browse_ListsContainersItemsAndPages()
        {
            Browse();
            var airable = f.Airable("cp1");
            f.AssertValue("cp1.airable.NumberOfContainers", "2");
            f.AssertValue("cp1.airable.ContainerSelected[1]", "1");
            f.AssertValue("cp1.airable.NextPageAvailable", "1");

            airable.NextPage();
            f.AssertValue("cp1.airable.PageInfo", "Page 2 of 2");
            // Page 2 holds 5 items, so its item 5 is the 25th station overall: 20 items on page 1
            // plus 5 gives Jazz Radio 25.
            f.AssertValue("cp1.airable.ItemName[5]", "Jazz Radio 25");
            f.AssertValue("cp1.airable.NumberOfItems", "5");
            // NextPage on the last page is expected to do nothing, so the PrevPage after it lands
            // on page 1, not page 2. The last PrevPage, on page 1, is sent with nothing asserted
            // afterwards.
            airable.NextPage();
            airable.PrevPage();
            f.AssertValue("cp1.airable.PageInfo", "Page 1 of 2");
            f.AssertValue("cp1.airable.ItemName[1]", "Jazz Radio 1");
            airable.PrevPage();

            airable.ContainerSelect(2);
            f.AssertValue("cp1.airable.ContainerSelected[2]", "1");
            f.AssertValue("cp1.airable.ItemName[3]", "Local");
            f.AssertValue("cp1.airable.PageInfo", "Page 1 of 1");
            // Item 3 of container 2 is the sub-container "Local". Selecting it lists Valley Jazz
            // as item 2, and its item 1 starts Harbour FM on the Radio source.
            airable.ItemSelect(3);
            f.AssertValue("cp1.airable.ItemName[2]", "Valley Jazz");
            airable.ItemSelect(1);
            f.AssertValue("cp1.MetadataLine1", "Harbour FM");
            f.AssertValue("cp1.SourceStatus", "Radio");
        }

        [Fact]
        public void Job19_Search_ListsAndPlaysResultsAndIgnoresAnEmptySearch()
        {
            Browse();
            var airable = f.Airable("cp1");

            airable.Search("valley");
            f.AssertValue("cp1.airable.SearchName[1]", "Valley Jazz");
            f.AssertValue("cp1.airable.NumberOfSearchResults", "1");

            // The request count before the empty search lets the check below look only at requests
            // sent since then.
            int requests = f.Gateway.Requests.Count;
            airable.Search("");
            airable.Search("JAZZ RADIO 2");
            // The search matches regardless of case. "jazz radio 2" matches Jazz Radio 2 and 20 to
            // 25, seven stations, so the seventh result is Jazz Radio 25.
            f.AssertValue("cp1.airable.SearchName[7]", "Jazz Radio 25");
            // Exactly one /media/match request since the count shows that the empty search sent
            // nothing and only the second search reached the gateway.
            Assert.Single(f.Gateway.Requests.Skip(requests), r => (string)r["requestPath"] == "/media/match");

            airable.SearchSelect(2);
            f.AssertValue("cp1.MetadataLine1", "Jazz Radio 20");
        }

        [Fact]
        public void Job20_Actions_PlayFavouriteAndPin()
        {
            Browse();
            var airable = f.Airable("cp1");
            bool favourite = (bool)f.Gateway.MediaItem("st-jazz-3")["isFavourite"];

            airable.ItemAction(3);
            f.AssertValue("cp1.airable.ActionItemName", "Jazz Radio 3");
            airable.ActionPlayNow();
            f.AssertValue("cp1.MetadataLine1", "Jazz Radio 3");

            airable.ActionFavouriteToggle();
            f.AssertValue("cp1.airable.ActionFavouriteStatus", favourite ? "0" : "1");
            // The gateway's flag is polled with WaitFor, because the panel status and the
            // gateway's stored item may not change at the same moment.
            Assert.True(DriverFixture.WaitFor(() => (bool)f.Gateway.MediaItem("st-jazz-3")["isFavourite"] != favourite));
            airable.ActionFavouriteToggle();
            f.AssertValue("cp1.airable.ActionFavouriteStatus", favourite ? "1" : "0");
            Assert.True(DriverFixture.WaitFor(() => (bool)f.Gateway.MediaItem("st-jazz-3")["isFavourite"] == favourite));

            airable.Search("harbour");
            f.AssertValue("cp1.airable.SearchName[1]", "Harbour FM");
            airable.SearchAction(1);
            f.AssertValue("cp1.airable.ActionItemName", "Harbour FM");
            airable.ActionSetToPin(5);
            f.AssertValue("cp1.PinName[5]", "Harbour FM");
            f.AssertValue("cp1.PinAvailable[5]", "1");
            // Pin slot 5 on the panel is element 4 of the gateway's zero-based pin_list, and
            // Harbour FM is stored there by its media id.
            Assert.Equal("st-local-1", (string)f.Gateway.RoomState("Living Room")["pins"]["pin_list"][4]["id"]);
        }
    }
}
