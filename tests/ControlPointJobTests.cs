/*
 * Exercises a panel's core controls (device lock, room and source choice, transport, volume,
 * shuffle and repeat, standby, pins and seeking) through the fixture's panel handles. Each step
 * compares the driver's published values with the stub gateway's room state and request log. Tests
 * share the fixture, so each first sets up the room and source it needs and reads starting states
 * from the gateway. Where a command must be dropped, the test waits for the request of a later
 * Pause and then checks that no request for the dropped command was logged.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace PeldevioDriver.Tests
{
    [Collection("jobs")]
    public class ControlPointJobTests
    {
        readonly DriverFixture f;

        public ControlPointJobTests(DriverFixture fixture)
        {
            f = fixture;
        }

        /// <summary>
        /// Expression-bodied, so every use fetches the Living Room state anew and a check made
        /// after an action sees the gateway's current values.
        /// </summary>
        JObject Living => f.Gateway.RoomState("Living Room");

        /// <summary>
        /// Living Room on cp1, playing its queue from the Playlist source.
        /// </summary>
        void PlaylistOnCp1()
        {
            f.SelectRoom("cp1", 1);
            f.AssertValue("cp1.HeaderStatus", "Living Room");
            // The source is only switched when the gateway reports something other than Playlist,
            // so a test that follows one already on Playlist sends no extra request.
            if ((string)Living["sources"]["current_source"]["type"] != "Playlist")
            {
                f.Cp("cp1").SourceSelect(1);
                f.AssertValue("cp1.SourceStatus", "Playlist");
            }
        }

        [Fact]
        public void Job07_DeviceLock_SelectsTheLockedRoom()
        {
            f.EnsureConnected();
            f.Cp("cp2").DeviceLock = "Study";
            // Each new DeviceLock value is checked only after Refresh.
            f.Refresh();
            f.AssertValue("cp2.HeaderStatus", "Study");

            // A lock can name a room by its id as well as by its name. Kitchen then shows as the
            // sub-header under its group's header, Living Room.
            f.Cp("cp2").DeviceLock = "uuid-kitchen";
            f.Refresh();
            f.AssertValue("cp2.HeaderStatus", "Living Room");
            f.AssertValue("cp2.SubHeaderStatus", "Kitchen");

            // An unknown name puts the name into the header text. The value "none" leaves the
            // panel with no room selected.
            f.Cp("cp2").DeviceLock = "Cellar";
            f.Refresh();
            f.AssertValue("cp2.HeaderStatus", "Room 'Cellar' Not Found");

            f.Cp("cp2").DeviceLock = "none";
            f.Refresh();
            f.AssertValue("cp2.HeaderStatus", "Room Not Selected");
        }

        [Fact]
        public void Job08_RoomSelect_ShowsTheRoom()
        {
            // Room indexes on this panel as used here: 1 is Living Room, 2 is Kitchen inside the
            // Living Room group, 4 is Study, 5 is Hall Group and 6 is Hall inside it.
            f.SelectRoom("cp1", 4);
            f.AssertValue("cp1.HeaderStatus", "Study");
            f.AssertValue("cp1.RoomSelected[4]", "1");
            // Source names are expected with two non-breaking spaces in front, as HTML entities.
            f.AssertValue("cp1.SourceText[3]", "&nbsp;&nbsp;Spotify");

            // The mark is taken before switching rooms so the check below can confirm that Study's
            // selection flag was cleared to 0 after the switch.
            int mark = f.Mark();
            f.Cp("cp1").RoomSelect(1);
            f.AssertValue("cp1.HeaderStatus", "Living Room");
            f.AssertValue("cp1.SubHeaderStatus", "");
            f.AssertValue("cp1.RoomSelected[1]", "1");
            Assert.True(f.Seen(mark, "cp1.RoomSelected[4]", "0"));
            f.AssertValue("cp1.NumberOfSources", "4");
            f.AssertValue("cp1.SourceText[4]", "&nbsp;&nbsp;TV");
            f.AssertValue("cp1.PinName[2]", "Green Album");
            // Pin 3 of Living Room is empty, which Job14 depends on when it presses that pin.
            f.AssertValue("cp1.PinAvailable[3]", "0");
            f.AssertValue("cp1.MetadataLine1", (string)Living["metadata"]["line_1"]);
            f.AssertValue("cp1.MetadataAudioFormat", "FLAC");
            f.AssertValue("cp1.VolumeStatus", (string)Living["volume"]["volume"]);
            f.AssertValue("cp1.StandbyStatus", "1");

            f.Cp("cp1").RoomSelect(2);
            f.AssertValue("cp1.SubHeaderStatus", "Kitchen");
            f.AssertValue("cp1.HeaderStatus", "Living Room");
            f.AssertValue("cp1.VolumeStatus", (string)f.Gateway.RoomState("Kitchen")["volume"]["volume"]);

            f.Cp("cp1").RoomSelect(5);
            f.AssertValue("cp1.HeaderStatus", "Hall Group");
            f.AssertValue("cp1.SubHeaderStatus", "");
            f.Cp("cp1").RoomSelect(6);
            f.AssertValue("cp1.HeaderStatus", "Hall Group");
            f.AssertValue("cp1.SubHeaderStatus", "Hall");
            // The Hall member of the group is expected to offer no standby.
            f.AssertValue("cp1.StandbyAvailable", "0");
        }

        [Fact]
        public void Job09_SourceSelect_ChangesTheSource()
        {
            PlaylistOnCp1();

            // Source indexes for Living Room: 1 Playlist, 2 Radio, 3 External (analog artwork), 4
            // (spdif artwork). Radio offers no skip and External no play/pause.
            f.Cp("cp1").SourceSelect(2);
            f.AssertValue("cp1.SourceStatus", "Radio");
            f.AssertValue("cp1.SourceSelected[2]", "1");
            f.AssertValue("cp1.SourceSelected[1]", "0");
            f.AssertValue("cp1.SkipAvailable", "0");
            Assert.Equal("Radio", (string)Living["sources"]["current_source"]["system_name"]);

            f.Cp("cp1").SourceSelect(3);
            f.AssertValue("cp1.SourceStatus", "External");
            f.AssertValue("cp1.MetadataArtworkUri", "http://art.example/source-analog.png");
            f.AssertValue("cp1.PlayPauseAvailable", "0");

            f.Cp("cp1").SourceSelect(4);
            f.AssertValue("cp1.SourceSelected[4]", "1");
            f.AssertValue("cp1.MetadataArtworkUri", "http://art.example/source-spdif.png");

            f.Cp("cp1").SourceSelect(1);
            f.AssertValue("cp1.SourceStatus", "Playlist");
            f.AssertValue("cp1.ShuffleRepeatAvailable", "1");
        }

        [Fact]
        public void Job10_Transport_PlaysPausesAndSkips()
        {
            PlaylistOnCp1();
            var cp = f.Cp("cp1");

            cp.Play();
            f.AssertValue("cp1.PlayStatus", "1");
            cp.Pause();
            f.AssertValue("cp1.PauseStatus", "1");
            Assert.Equal("pause", (string)Living["transport"]["transport_state"]);
            cp.PlayPauseToggle();
            f.AssertValue("cp1.PlayStatus", "1");
            cp.PlayPauseToggle();
            f.AssertValue("cp1.PauseStatus", "1");

            cp.Pin(2);
            f.AssertValue("cp1.MetadataLine1", "Green Track 1");
            cp.SkipNext();
            f.AssertValue("cp1.MetadataLine1", "Green Track 2");
            cp.SkipPrev();
            f.AssertValue("cp1.MetadataLine1", "Green Track 1");

            cp.SourceSelect(2);
            f.AssertValue("cp1.SourceStatus", "Radio");
            // The request count is taken after Radio is confirmed, so only requests sent for the
            // skip and the pause below are inspected.
            int requests = f.Gateway.Requests.Count;
            cp.SkipNext();
            cp.Pause();
            // The Pause request is the marker. Once it has reached the gateway, the skip sent just
            // before it would have been logged too, so finding no skip_track shows the skip on
            // Radio was not sent.
            Assert.True(DriverFixture.WaitFor(() => f.Gateway.Requests.Skip(requests).Any(r => (string)r["requestPath"] == "/V2/transport/pause")));
            Assert.DoesNotContain(f.Gateway.Requests.Skip(requests), r => (string)r["requestPath"] == "/V2/transport/skip_track");
        }

        [Fact]
        public void Job11_Volume_SetsStepsAndMutes()
        {
            PlaylistOnCp1();
            var cp = f.Cp("cp1");

            cp.VolumeAbs(33);
            f.AssertValue("cp1.VolumeStatus", "33");

            cp.VolumeInc();
            // VolumeInc is expected to raise the volume in repeated steps. From 33 the test waits
            // until it reaches at least 36.
            Assert.True(DriverFixture.WaitFor(() => (int)Living["volume"]["volume"] >= 36), "the volume did not ramp up");
            cp.VolumeStop();
            int stopped = (int)Living["volume"]["volume"];
            // After VolumeStop the volume may still rise by at most one step. WaitFor is given
            // 1000 here, and it must return false, meaning no further rise happened.
            Assert.False(DriverFixture.WaitFor(() => (int)Living["volume"]["volume"] > stopped + 1, 1000), "the ramp did not stop");
            f.AssertValue("cp1.VolumeStatus", (string)Living["volume"]["volume"]);

            cp.VolumeDec();
            Assert.True(DriverFixture.WaitFor(() => (int)Living["volume"]["volume"] <= 33), "the volume did not ramp down");
            cp.VolumeStop();

            cp.MuteToggle();
            f.AssertValue("cp1.MuteStatus", "1");
            cp.MuteToggle();
            f.AssertValue("cp1.MuteStatus", "0");

            // Living Room's volume is saved so the check at the end can show that setting
            // Kitchen's volume to 12 left it unchanged.
            int living = (int)Living["volume"]["volume"];
            cp.RoomSelect(2);
            f.AssertValue("cp1.SubHeaderStatus", "Kitchen");
            cp.VolumeAbs(12);
            f.AssertValue("cp1.VolumeStatus", "12");
            Assert.Equal(12, (int)f.Gateway.RoomState("Kitchen")["volume"]["volume"]);
            Assert.Equal(living, (int)Living["volume"]["volume"]);
        }

        [Fact]
        public void Job12_ShuffleAndRepeat_ToggleForPlaylistsOnly()
        {
            PlaylistOnCp1();
            var cp = f.Cp("cp1");
            // The starting flags come from the gateway, so each toggle is checked against the
            // opposite of what was there, whatever state earlier tests left.
            bool shuffle = (bool)Living["transport"]["shuffle"];
            bool repeat = (bool)Living["transport"]["repeat"];

            cp.ShuffleToggle();
            f.AssertValue("cp1.ShuffleStatus", shuffle ? "0" : "1");
            cp.RepeatToggle();
            f.AssertValue("cp1.RepeatStatus", repeat ? "0" : "1");
            cp.ShuffleToggle();
            f.AssertValue("cp1.ShuffleStatus", shuffle ? "1" : "0");

            cp.SourceSelect(2);
            f.AssertValue("cp1.SourceStatus", "Radio");
            int requests = f.Gateway.Requests.Count;
            cp.RepeatToggle();
            cp.Pause();
            Assert.True(DriverFixture.WaitFor(() => f.Gateway.Requests.Skip(requests).Any(r => (string)r["requestPath"] == "/V2/transport/pause")));
            // On Radio the repeat toggle must send no set_repeat request, found the same way as in
            // Job10, and the panel keeps showing repeat as 0.
            Assert.DoesNotContain(f.Gateway.Requests.Skip(requests), r => (string)r["requestPath"] == "/V2/transport/set_repeat");
            f.AssertValue("cp1.RepeatStatus", "0");
        }

        [Fact]
        public void Job13_StandbyToggle_ShowsStandbyAndRestores()
        {
            PlaylistOnCp1();
            // The first metadata line is saved so it can be compared after the room comes out of
            // standby.
            string line1 = f.Value("cp1.MetadataLine1");

            f.Cp("cp1").StandbyToggle();
            f.AssertValue("cp1.MetadataLine1", "Standby On");
            f.AssertValue("cp1.StandbyStatus", "0");
            // While the room is in standby the volume is shown as "...", not a number.
            f.AssertValue("cp1.VolumeStatus", "...");

            f.Cp("cp1").StandbyToggle();
            f.AssertValue("cp1.StandbyStatus", "1");
            f.AssertValue("cp1.MetadataLine1", line1);
            f.AssertValue("cp1.SourceStatus", "Playlist");
        }

        [Fact]
        public void Job14_Pin_PlaysThePinAndIgnoresAnEmptyOne()
        {
            PlaylistOnCp1();
            var cp = f.Cp("cp1");

            cp.Pin(1);
            f.AssertValue("cp1.SourceStatus", "Radio");
            f.AssertValue("cp1.MetadataLine1", "Jazz Radio 1");
            // The pin plays by media id: pin 1 holds st-jazz-1, the last /room/select request
            // logged.
            Assert.Equal("st-jazz-1", (string)f.Gateway.Requests.Last(r => (string)r["requestPath"] == "/room/select")["media_id"]);

            int requests = f.Gateway.Requests.Count;
            cp.Pin(3);
            // Pin 3 is empty (see Job08), so only pin 2 sends a /room/select, which is why exactly
            // one is expected since the count.
            cp.Pin(2);
            f.AssertValue("cp1.SourceStatus", "Playlist");
            f.AssertValue("cp1.MetadataLine1", "Green Track 1");
            Assert.Single(f.Gateway.Requests.Skip(requests), r => (string)r["requestPath"] == "/room/select");

            f.SelectRoom("cp1", 4);
            f.AssertValue("cp1.HeaderStatus", "Study");
            // Study has no pins, so all six slots are expected to read "Unavailable" and not
            // available.
            for (int n = 1; n <= 6; n++)
            {
                f.AssertValue("cp1.PinName[" + n + "]", "Unavailable");
                Assert.Equal("0", f.Value("cp1.PinAvailable[" + n + "]"));
            }
            f.SelectRoom("cp1", 1);
            f.AssertValue("cp1.PinName[2]", "Green Album");
            f.AssertValue("cp1.PinAvailable[2]", "1");
        }

        [Fact]
        public void Job15_MediaSeek_MovesElapsedRemainingAndProgress()
        {
            PlaylistOnCp1();
            f.Cp("cp1").Pin(2);
            f.AssertValue("cp1.MetadataLine1", "Green Track 1");
            // Green Track 1 lasts 181 s, shown as -03:01 before any seek.
            f.AssertValue("cp1.TimeRemaining", "-03:01");

            // The expected values fit a 0 to 255 seek scale, rounded down both ways. 128 × 181 /
            // 255 ≈ 90.85 gives 90 s elapsed and 91 s remaining. 90 × 255 / 181 ≈ 126.8 gives
            // progress 126.
            f.Cp("cp1").MediaSeek(128);
            f.AssertValue("cp1.TimeElapsed", "01:30");
            f.AssertValue("cp1.TimeRemaining", "-01:31");
            f.AssertValue("cp1.MediaProgress", "126");
            Assert.Equal(90, (int)Living["seek"]["elapsed"]);
            f.AssertValue("cp1.PlayPauseAvailable", "1");
            f.AssertValue("cp1.SkipAvailable", "1");
        }

        [Fact]
        public void SeekTimes_ShowHoursOnLongTracks()
        {
            PlaylistOnCp1();
            f.AssertValue("cp1.tidal.MyTidalAvailable", "1");
            f.Tidal("cp1").MyTidal();
            f.AssertValue("cp1.tidal.BrowseListItemLine1[3]", "Long Session");
            f.Tidal("cp1").BrowseListItemSelect(3);
            f.AssertValue("cp1.MetadataLine1", "Long Session");

            // Seeking to 255 reaches the end: 7384 s elapsed, shown as 02:03:04 with two-digit
            // hours. Remaining is shown as -00:00, without hours.
            f.Cp("cp1").MediaSeek(255);
            f.AssertValue("cp1.TimeElapsed", "02:03:04");
            f.AssertValue("cp1.TimeRemaining", "-00:00");
            // 128 × 7384 / 255 ≈ 3706.5 gives 3706 s elapsed, shown as 01:01:46. The 3678 s
            // remaining are shown as -1:01:18, with an unpadded hour.
            f.Cp("cp1").MediaSeek(128);
            f.AssertValue("cp1.TimeElapsed", "01:01:46");
            f.AssertValue("cp1.TimeRemaining", "-1:01:18");
        }

        [Fact]
        public void Job16_GatewayPushes_ReachEveryPanelOnTheRoom()
        {
            PlaylistOnCp1();
            f.SelectRoom("cp2", 1);
            f.AssertValue("cp2.HeaderStatus", "Living Room");

            // Commands go through cp2 while cp1 is checked, so each result must reach cp1 through
            // the gateway's pushes for the room both panels show.
            f.Cp("cp2").VolumeAbs(47);
            f.AssertValue("cp1.VolumeStatus", "47");

            f.Cp("cp2").Pin(2);
            f.AssertValue("cp1.MetadataLine1", "Green Track 1");
            f.Cp("cp2").SkipNext();
            f.AssertValue("cp1.MetadataLine1", "Green Track 2");
            f.AssertValue("cp1.PlayStatus", "1");
            f.Cp("cp2").Pause();
            f.AssertValue("cp1.PauseStatus", "1");
            f.Cp("cp2").MediaSeek(255);
            f.AssertValue("cp1.TimeRemaining", "-00:00");

            f.Cp("cp2").StandbyToggle();
            f.AssertValue("cp1.MetadataLine1", "Standby On");
            // Standby on Living Room is also published by the driver as room 1's standby status, 0
            // while in standby.
            f.AssertValue("driver.RoomStandbyStatus[1]", "0");
            f.Cp("cp2").StandbyToggle();
            f.AssertValue("cp1.MetadataLine1", "Green Track 2");
        }
    }
}
