/*
 * Exercises the driver's Tidal service module for control point "cp1" through a shared
 * DriverFixture. Tests press module commands, then check the values the module publishes, such as
 * "cp1.tidal.BrowsePageInfo", and the "Living Room" state held by the fixture's gateway. Every
 * test starts from WhatsNewTracks, or from BlueAlbum, which builds on it. Each of these selects
 * the room with its services reloaded, so no test depends on where an earlier test left the
 * browser. A Mark taken before an action is passed to AssertSeen, so that a value published by
 * that action is the one checked.
 */
using System.Collections.Generic;
using Xunit;

namespace PeldevioDriver.Tests
{
    /// <summary>
    /// Tests in one xUnit collection never run in parallel with each other, which matters because
    /// every test drives the same room and queue.
    /// </summary>
    [Collection("jobs")]
    public class TidalJobTests
    {
        /// <summary>
        /// Shared fixture, so published values and gateway state carry over from earlier tests
        /// unless a helper resets them.
        /// </summary>
        readonly DriverFixture f;

        public TidalJobTests(DriverFixture fixture)
        {
            f = fixture;
        }

        /// <summary>
        /// Looked up on every access rather than cached, so each call reaches whatever module the
        /// fixture returns for cp1 after a reload.
        /// </summary>
        PeldevioDriverSIMPLSharp.ServiceModules.TidalModule Tidal => f.Tidal("cp1");

        /// <summary>
        /// Read from the gateway on each access, which lets the WaitFor lambdas poll it until the
        /// queue reaches the expected count.
        /// </summary>
        IReadOnlyList<string> Queue => f.Gateway.RoomQueue("Living Room");

        /// <summary>
        /// Living Room on cp1 with Tidal loaded afresh and What's New open on its Tracks.
        /// </summary>
        void WhatsNewTracks()
        {
            // Taken before the room is selected, so the WhatsNewAvailable published during the
            // reload counts as seen.
            int mark = f.Mark();
            f.SelectRoom("cp1", 1, reloadServices: true);
            f.AssertSeen(mark, "cp1.tidal.WhatsNewAvailable", "1");
            Tidal.WhatsNew();
            f.AssertSeen(mark, "cp1.tidal.BrowseListCollectionLine1[1]", "Blue Album");
            // Container 3 is "Tracks" (Job22 checks BrowseContainerName[3]). Pages hold 20 items,
            // so 25 blue tracks give "Page 1 of 2", with item 20 as the last line of page 1.
            Tidal.BrowseContainerSelect(3);
            f.AssertSeen(mark, "cp1.tidal.BrowsePageInfo", "Page 1 of 2");
            f.AssertValue("cp1.tidal.BrowseListItemLine1[20]", "Blue Track 20");
        }

        /// <summary>
        /// What's New's albums, with the Blue Album (25 tracks) open as the collection.
        /// </summary>
        void BlueAlbum()
        {
            WhatsNewTracks();
            Tidal.BrowseContainerSelect(1);
            f.AssertValue("cp1.tidal.BrowseListCollectionLine1[2]", "Green Album");
            int mark = f.Mark();
            // The shared fixture may leave Blue Album already open. Selecting it again would
            // publish nothing and the AssertSeen below would fail, so Green Album is opened first
            // and the mark is retaken after it.
            if (f.Value("cp1.tidal.CollectionLine1") == "Blue Album")
            {
                // Selecting the open collection again loads nothing.
                Tidal.BrowseListCollectionSelect(2);
                f.AssertSeen(mark, "cp1.tidal.CollectionItemLine1[4]", "Green Track 4");
                mark = f.Mark();
            }
            Tidal.BrowseListCollectionSelect(1);
            // Blue Album's 25 tracks at 20 per page make two pages.
            f.AssertSeen(mark, "cp1.tidal.CollectionPageInfo", "Page 1 of 2");
            f.AssertValue("cp1.tidal.CollectionItemLine1[20]", "Blue Track 20");
        }

        [Fact]
        public void Job21_Register_LinksAndLoadsTheTabs()
        {
            int mark = f.Mark();
            f.SelectRoom("cp1", 1, reloadServices: true);
            // Checked from mark 0 rather than this test's mark, so a link published before this
            // test also passes.
            Assert.True(f.Seen(0, "cp1.tidal.ModuleLinked", "1"));
            f.AssertValue("cp1.tidal.ServiceAvailable", "1");
            foreach (string tab in new[] { "WhatsNew", "TidalRising", "Genres", "Moods", "MyTidal" })
                f.AssertSeen(mark, "cp1.tidal." + tab + "Available", "1");
        }

        [Fact]
        public void Job22_BrowseTabs_ContainersReturnAndPages()
        {
            WhatsNewTracks();
            // Page 2 starts at track 21. The second NextPage goes past the last page, and one
            // PrevPage afterwards still lands on page 1.
            Tidal.BrowseNextPage();
            f.AssertValue("cp1.tidal.BrowsePageInfo", "Page 2 of 2");
            f.AssertValue("cp1.tidal.BrowseListItemLine1[1]", "Blue Track 21");
            Tidal.BrowseNextPage();
            Tidal.BrowsePrevPage();
            f.AssertValue("cp1.tidal.BrowsePageInfo", "Page 1 of 2");
            f.AssertValue("cp1.tidal.BrowseListItemLine1[1]", "Blue Track 1");

            Tidal.TidalRising();
            f.AssertValue("cp1.tidal.BrowseListItemLine1[1]", "Red Track 1");
            Tidal.Moods();
            f.AssertValue("cp1.tidal.BrowseContainerName[1]", "Chill");
            f.AssertValue("cp1.tidal.BrowseListCollectionLine1[1]", "Evening Blues");
            Tidal.MyTidal();
            f.AssertValue("cp1.tidal.BrowseListItemLine1[1]", "Green Track 3");

            Tidal.Genres();
            f.AssertValue("cp1.tidal.BrowseContainerName[2]", "Rock");
            // Opening a Genres container pushes a level: return becomes available and the active
            // name shows the parent. BrowseContainerReturn pops back to the genre list and clears
            // return.
            Tidal.BrowseContainerSelect(1);
            f.AssertValue("cp1.tidal.BrowseContainerReturnAvailable", "1");
            f.AssertValue("cp1.tidal.BrowseActiveContainerName", "Genres");
            f.AssertValue("cp1.tidal.BrowseContainerName[3]", "Tracks");
            Tidal.BrowseContainerReturn();
            f.AssertValue("cp1.tidal.BrowseContainerName[2]", "Rock");
            f.AssertValue("cp1.tidal.BrowseContainerReturnAvailable", "0");
            f.AssertValue("cp1.tidal.WhatsNewAvailable", "1");
            Tidal.BrowseContainerSelect(2);
            f.AssertValue("cp1.tidal.BrowseContainerName[2]", "Fresh");
            // A mark is used because "Page 1 of 1" may already be the current value; this requires
            // it to be published again by the selection.
            int mark = f.Mark();
            Tidal.BrowseContainerSelect(2);
            f.AssertSeen(mark, "cp1.tidal.BrowsePageInfo", "Page 1 of 1");
            Tidal.BrowseContainerReturn();
            f.AssertValue("cp1.tidal.BrowseContainerName[2]", "Rock");

            // Switching tabs resets to What's New's own containers, where container 3 is Tracks
            // again.
            Tidal.WhatsNew();
            f.AssertValue("cp1.tidal.BrowseContainerName[3]", "Tracks");
        }

        [Fact]
        public void Job23_BrowseList_PlaysItemsOpensCollectionsAndQueuesTheList()
        {
            WhatsNewTracks();
            Tidal.BrowseListItemSelect(2);
            f.AssertValue("cp1.MetadataLine1", "Blue Track 2");

            Tidal.BrowseContainerSelect(1);
            f.AssertValue("cp1.tidal.BrowseListCollectionLine1[2]", "Green Album");
            Tidal.BrowseListCollectionSelect(2);
            f.AssertValue("cp1.tidal.CollectionLine1", "Green Album");
            f.AssertValue("cp1.tidal.CollectionItemLine1[4]", "Green Track 4");

            // PlayNow on the active container queues its whole contents, 32 items here, and starts
            // at the first one. PlayLater appends the same 32 again for 64.
            Tidal.BrowseActivePlayNow();
            Assert.True(DriverFixture.WaitFor(() => Queue.Count == 32), "queue: " + Queue.Count);
            f.AssertValue("cp1.MetadataLine1", "Blue Track 1");
            Tidal.BrowseActivePlayLater();
            Assert.True(DriverFixture.WaitFor(() => Queue.Count == 64), "queue: " + Queue.Count);
        }

        [Fact]
        public void Job24_Collection_PlaysPagesAndQueues()
        {
            BlueAlbum();
            Tidal.CollectionNextPage();
            f.AssertValue("cp1.tidal.CollectionPageInfo", "Page 2 of 2");
            f.AssertValue("cp1.tidal.CollectionItemLine1[1]", "Blue Track 21");
            Tidal.CollectionNextPage();
            Tidal.CollectionPrevPage();
            f.AssertValue("cp1.tidal.CollectionPageInfo", "Page 1 of 2");
            f.AssertValue("cp1.tidal.CollectionItemLine1[1]", "Blue Track 1");

            Tidal.CollectionItemSelect(3);
            f.AssertValue("cp1.MetadataLine1", "Blue Track 3");
            Tidal.CollectionActivePlayNow();
            // Playing the album queues all 25 tracks across both pages, not just the visible 20.
            // PlayLater adds another 25 for 50.
            Assert.True(DriverFixture.WaitFor(() => Queue.Count == 25), "queue: " + Queue.Count);
            f.AssertValue("cp1.MetadataLine1", "Blue Track 1");
            Tidal.CollectionActivePlayLater();
            Assert.True(DriverFixture.WaitFor(() => Queue.Count == 50), "queue: " + Queue.Count);
        }

        [Fact]
        public void Job25_Search_CategoriesPagesAndASearchWithNoResults()
        {
            WhatsNewTracks();
            int mark = f.Mark();
            Tidal.Search("blue");
            // Search categories become available only after a query, so this waits on a value
            // published after the mark.
            f.AssertSeen(mark, "cp1.tidal.SearchTypesAvailable", "1");
            Tidal.SearchArtists();
            f.AssertValue("cp1.tidal.SearchArtistsSelected", "1");
            f.AssertValue("cp1.tidal.SearchListCollectionLine1[1]", "The Blues");

            Tidal.SearchTracks();
            f.AssertValue("cp1.tidal.SearchPageInfo", "Page 1 of 2");
            f.AssertValue("cp1.tidal.SearchListItemLine1[20]", "Blue Track 20");
            Tidal.SearchNextPage();
            f.AssertValue("cp1.tidal.SearchPageInfo", "Page 2 of 2");
            f.AssertValue("cp1.tidal.SearchListItemLine1[1]", "Blue Track 21");
            // As with browse, NextPage past page 2 has no effect, and PrevPage returns to page 1.
            Tidal.SearchNextPage();
            Tidal.SearchPrevPage();
            f.AssertValue("cp1.tidal.SearchPageInfo", "Page 1 of 2");
            f.AssertValue("cp1.tidal.SearchListItemLine1[2]", "Blue Track 2");
            Tidal.SearchListItemSelect(2);
            f.AssertValue("cp1.MetadataLine1", "Blue Track 2");

            Tidal.SearchPlaylists();
            f.AssertValue("cp1.tidal.SearchListCollectionLine1[1]", "Evening Blues");
            Tidal.SearchAlbums();
            f.AssertValue("cp1.tidal.SearchListCollectionLine1[1]", "Blue Album");

            mark = f.Mark();
            // A query with no results still publishes page info, as a single empty page.
            Tidal.Search("zzz");
            f.AssertSeen(mark, "cp1.tidal.SearchPageInfo", "Page 1 of 1");
            Tidal.Search("red");
            f.AssertValue("cp1.tidal.SearchListCollectionLine1[1]", "Red Album");
            Tidal.SearchListCollectionSelect(1);
            f.AssertValue("cp1.tidal.CollectionLine1", "Red Album");
            f.AssertValue("cp1.tidal.CollectionItemLine1[3]", "Red Track 3");
        }

        [Fact]
        public void Job26_Actions_PlayQueueFavouriteAndPin()
        {
            BlueAlbum();
            // The list action targets the Blue Album row. The active-container action targets the
            // container itself, named from tab plus container.
            Tidal.BrowseListAction(1);
            f.AssertValue("cp1.tidal.ActionsLine1", "Blue Album");
            Tidal.BrowseActiveAction();
            f.AssertValue("cp1.tidal.ActionsLine1", "What's New - Albums");
            Tidal.CollectionActiveAction();
            f.AssertValue("cp1.tidal.ActionsLine1", "Blue Album");

            Tidal.CollectionItemAction(2);
            f.AssertValue("cp1.tidal.ActionsLine1", "Blue Track 2");
            // PlayNow leaves one queued item. PlayNext then inserts track 5 at index 1 (count 2),
            // and PlayLater appends it at index 2 (count 3).
            Tidal.ActionsPlayNow();
            f.AssertValue("cp1.MetadataLine1", "Blue Track 2");
            Tidal.CollectionItemAction(5);
            Tidal.ActionsPlayNext();
            Assert.True(DriverFixture.WaitFor(() => Queue.Count == 2 && (string)Queue[1] == "tr-blue-5"), "queue: " + string.Join(",", Queue));
            Tidal.ActionsPlayLater();
            Assert.True(DriverFixture.WaitFor(() => Queue.Count == 3 && (string)Queue[2] == "tr-blue-5"), "queue: " + string.Join(",", Queue));

            Tidal.ActionsFavouriteToggle();
            f.AssertValue("cp1.tidal.ActionsFavouriteStatus", "1");
            // The toggle is checked both on the panel value and in the gateway's media item.
            Assert.True(DriverFixture.WaitFor(() => (bool)f.Gateway.MediaItem("tr-blue-5")["isFavourite"]));
            Tidal.ActionsFavouriteToggle();
            f.AssertValue("cp1.tidal.ActionsFavouriteStatus", "0");
            Assert.True(DriverFixture.WaitFor(() => !(bool)f.Gateway.MediaItem("tr-blue-5")["isFavourite"]));
            // Turned on, then the actions menu is reopened for the same item to confirm that the
            // status read back is 1 before turning it off.
            Tidal.ActionsFavouriteToggle();
            Tidal.CollectionItemAction(5);
            f.AssertValue("cp1.tidal.ActionsFavouriteStatus", "1");
            Tidal.ActionsFavouriteToggle();
            f.AssertValue("cp1.tidal.ActionsFavouriteStatus", "0");
            Assert.True(DriverFixture.WaitFor(() => !(bool)f.Gateway.MediaItem("tr-blue-5")["isFavourite"]));

            int mark = f.Mark();
            Tidal.Search("red");
            f.AssertSeen(mark, "cp1.tidal.SearchPageInfo", "Page 1 of 1");
            Tidal.SearchAlbums();
            f.AssertSeen(mark, "cp1.tidal.SearchListCollectionLine1[1]", "Red Album");
            // Album actions go through the same favourite toggle, keyed by the album id "al-red".
            Tidal.SearchListAction(1);
            Tidal.ActionsFavouriteToggle();
            Assert.True(DriverFixture.WaitFor(() => (bool)f.Gateway.MediaItem("al-red")["isFavourite"]));
            Tidal.SearchListAction(1);
            f.AssertValue("cp1.tidal.ActionsFavouriteStatus", "1");
            Tidal.ActionsFavouriteToggle();
            Assert.True(DriverFixture.WaitFor(() => !(bool)f.Gateway.MediaItem("al-red")["isFavourite"]));

            // Panel pin 6 corresponds to zero-based index 5 of the gateway's pin_list.
            Tidal.ActionsSetToPin(6);
            f.AssertValue("cp1.PinName[6]", "Red Album");
            Assert.Equal("al-red", (string)f.Gateway.RoomState("Living Room")["pins"]["pin_list"][5]["id"]);
        }
    }
}
