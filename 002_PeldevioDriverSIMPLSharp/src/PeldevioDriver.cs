/*
 * Drives a network audio gateway from a Crestron program and mirrors its state onto registered
 * control points through CPHub. Enable discovers the gateway and connects; the connection callback
 * requests the API version, CheckVersion creates the "crestron" session, and its reply starts the
 * topology subscription. TopologyUpdate builds a RoomData per listed room and, once every room is
 * ready, reselects rooms on the panels and opens LPEC connections. Status replies are routed by
 * tag and request path into per-endpoint stores, and each *Received handler either marks a
 * subscription while initializing is set or refreshes the control points showing that room.
 * Failures go through ErrorOccurred, which resets the driver and schedules a single re-enable
 * after a one-minute countdown.
 */
using Crestron.PeldevioAPI;
using Crestron.SimplSharp;
using Crestron.SimplSharp.Net;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PeldevioDriverSIMPLSharp
{
    public partial class PeldevioDriver
    {
        /// <summary>
        /// Set by ErrorOccurred and cleared by CancelErrorAutomaticReenable, DriverToggle or the
        /// re-enable countdown. While it is true, later error callbacks are ignored and a gateway
        /// disconnect only resets data instead of raising another error.
        /// </summary>
        bool errorState = false;
        /// <summary>
        /// Static, so every driver instance shares it. It is held only for the span of one
        /// ErrorOccurred call, which keeps two errors arriving together from both resetting the
        /// driver.
        /// </summary>
        public static Mutex errorMutex = new Mutex();
        /// <summary>
        /// Cancels the pending re-enable countdown started by Error. CancelErrorAutomaticReenable
        /// cancels it and puts a fresh source in its place, so a countdown started afterwards does
        /// not begin already cancelled.
        /// </summary>
        static CancellationTokenSource reenableTokenSource = new CancellationTokenSource();
        /// <summary>
        /// True from the point in TopologyUpdate where rooms are set up until CheckIfTopologyReady
        /// sees every RoomData ready, or until ErrorOccurred clears it. While it is set, each
        /// *Received handler only marks the room's subscription flag and leaves the panels alone.
        /// </summary>
        static bool initializing = false;
        /// <summary>
        /// enabling keeps Enable from running twice until a topology finishes, an error occurs or
        /// Reset runs; disabling blocks Enable and repeated ResetDriver calls until Reset clears
        /// it. Both are static, like initializing, so every driver instance shares them.
        /// </summary>
        static bool enabling = false;
        static bool disabling = false;

        /// <summary>
        /// Created anew by each TopologyUpdate. CheckIfTopologyReady cancels it to tell the waiting
        /// task that all rooms are ready, and TopologyReceived compares the reference before and
        /// after processing to learn whether a wait was started.
        /// </summary>
        CancellationTokenSource tokenSource;

        /// <summary>
        /// Address found by discovery; TopologyUpdate only logs whether the topology contains a
        /// device at this address.
        /// </summary>
        string gatewayIP;
        /// <summary>
        /// Discovery parameters stored by Initialize and passed again to gwDiscovery.Begin on every
        /// Enable.
        /// </summary>
        string paramIP;
        string paramPort;

        /// <summary>
        /// Artwork URIs set by SetSourceImageURIs; each specific image falls back to the default
        /// one when it is given empty.
        /// </summary>
        string defaultSourceImageUri;
        string analogSourceImageUri;
        string spdifSourceImageUri;
        string toslinkSourceImageUri;
        string hdmiSourceImageUri;

        GatewayClient gwClient;
        public AirableService airableService;
        public TidalService tidalService;

        /// <summary>
        /// Counts pin selections whose four-second CheckIfLoaded timer is still pending. Only the
        /// last of overlapping timers does the status checks, and it resets the count to zero.
        /// </summary>
        int pinLoadingCount;
        /// <summary>
        /// Number of pin slots on each control point; every pin loop runs over indices 0 to 5.
        /// </summary>
        const int pinCount = 6;

        /// <summary>
        /// connectTimeout covers the 5 s from Connect until the client reports a connection;
        /// startupTimeout covers the 20 s from the connection until a topology update finishes.
        /// </summary>
        Timeout connectTimeout;
        Timeout startupTimeout;

        bool registered;
        /// <summary>
        /// Set by DriverRefresh so that the reset path calls Enable again when it finishes; Reset
        /// clears it.
        /// </summary>
        bool refreshing;

        /// <summary>
        /// Makes Enable and the locked part of ResetDriver run one at a time, so discovery and
        /// teardown never overlap.
        /// </summary>
        readonly object enableLock = new object();

        /// <summary>
        /// Set once by Initialize. A topology with more room list items than MaxRooms is an error,
        /// and a room with more sources than MaxSources makes SourcesMenuUpdate throw.
        /// </summary>
        public int MaxRooms { get; private set; }
        public int MaxSources { get; private set; }

        /// <summary>
        /// Error occured callback
        /// </summary>
        /// <param name="error">Error event which has triggered callback</param>
        public void ErrorOccurred(DRIVER_ERROR_CODES error)
        {
            Tools.log?.Print("Error occured: " + error.ToString());

            // The mutex is tried only while no error is set, so it is always released below;
            // WaitOne(0) takes it only if it is free at once. A failed take also clears disabling
            // so a later reset is not blocked.
            if (errorState || !errorMutex.WaitOne(0))
            {
                Tools.log?.Print("Error in progress, ignoring");
                disabling = false;
                return;
            }

            // Set before the reset, so that when the gateway client reports the disconnect caused
            // by ResetDriver, GatewayClientStatusChangedCallback takes its error-state branch and
            // only resets data instead of raising GATEWAY_DISCONNECTED_ERROR on top.
            errorState = true;

            // Clearing both lets the Enable run by the later countdown get past its guard, and
            // stops the *Received handlers from treating further messages as subscription
            // confirmations.
            initializing = false;
            enabling = false;

            // Both timeouts are cancelled so that neither can raise a second error for the same
            // failure after the reset.
            connectTimeout?.Cancel();
            startupTimeout?.Cancel();

            // Every listed code resets the driver and schedules a re-enable. A code not listed
            // here only sets the flags above, and errorState stays set with no reset.
            switch (error)
            {
                case DRIVER_ERROR_CODES.INCORRECT_GATEWAY_VERSION_ERROR:
                    Error("Incorrect Gateway Version", true);
                    break;
                case DRIVER_ERROR_CODES.DISCOVERY_FAILED_ERROR:
                    Error("Discovery Failed", true);
                    break;
                case DRIVER_ERROR_CODES.MAX_ROOMS_EXCEEDED_ERROR:
                    Error("Max Rooms Exceeded", true);
                    break;
                case DRIVER_ERROR_CODES.GATEWAY_CONNECTION_FAILED_ERROR:
                    Error("Connection Failed", true);
                    break;
                case DRIVER_ERROR_CODES.LOADING_TOPOLOGY_FAILED_ERROR:
                    Error("Loading Topology Failed", true);
                    break;
                case DRIVER_ERROR_CODES.GATEWAY_DISCONNECTED_ERROR:
                    Error("Gateway Disconnected", true);
                    break;
                case DRIVER_ERROR_CODES.STARTUP_FAILED_ERROR:
                    Error("Startup Failed", true);
                    break;
            }

            errorMutex.ReleaseMutex();
        }

        /// <summary>
        /// General error behaviour code, executes when a specific error callback has added feedback specific to the event
        /// </summary>
        /// <param name="header">The header text to display on the touch panel</param>
        /// <param name="attemptToReenable">Will attempt to reenable once (or should attempt to reenable)</param>
        public void Error(string header, bool attemptToReenable)
        {
            // Reset
            ResetDriver(true);
            // ResetDriver is passed true so the reported driver status stays on while in error;
            // that lets DriverToggle treat the driver as running and cancel the countdown, and
            // lets the countdown's own ResetDriver pass its status check.
            CPHub.SetHeaderStatus("Error: " + header);

            // Start re-enabling again after some timeout but only once
            if (attemptToReenable)
            {
                // Runs on a pool thread so the error path returns at once. The sub-header counts
                // down from 60 once a second, and cancellation is checked after each sleep, so a
                // cancel stops the countdown within about a second.
                Task.Run(() =>
                {
                    Tools.log?.Print("Will attempt to reenable in 1 minute");
                    // CancelErrorAutomaticReenable cancels the source this token came from before
                    // it replaces the field, so this countdown sees the cancel.
                    var ct = reenableTokenSource.Token;

                    for (int i = 60; i > 0; i--)
                    {
                        CPHub.SetSubHeaderStatus(string.Format("Next attempt in {0} seconds", i));
                        Thread.Sleep(TimeSpan.FromSeconds(1));

                        if (ct.IsCancellationRequested) return;

                    }

                    if (!ct.IsCancellationRequested)
                    {
                        Tools.log?.Print("Reenabling...");
                        // errorState is cleared first so that a failure during this attempt is
                        // handled as a new error. ResetDriver runs again because the status was
                        // left on, then Enable restarts discovery; both return at once while a
                        // disable is still in progress.
                        errorState = false;
                        ResetDriver(true);
                        Enable();
                    }
                });
            }
        }

        /// <summary>
        /// Cancels any running countdown, disposes its source and puts a new one in the field so a
        /// later Error can count down again. It also clears errorState, so ErrorOccurred handles
        /// new errors again.
        /// </summary>
        void CancelErrorAutomaticReenable()
        {
            reenableTokenSource.Cancel();
            reenableTokenSource.Dispose();
            reenableTokenSource = new CancellationTokenSource();
            errorState = false;
        }

        /// <summary>
        /// Handler for macro command SIMPL+ callback. Extracts the room name and command
        /// </summary>
        /// <param name="command">Macro command input from SIMPL+</param>
        public void MacroCommands(string command)
        {
            Tools.log?.Print("Input macro: " + command);

            // A macro has the form <room>command. For example "<Kitchen> volume up" has its first
            // '>' at index 8, so the room is Substring(1, 7) = "Kitchen" and the trimmed remainder
            // "volume up" is the command.
            if (!command.StartsWith("<"))
            {
                Tools.log?.Print("ERROR: Received invalid macro command: first character was not a left chevron");
                return;
            }
            // The first '>' ends the room name, so a room whose name contains '>' cannot be
            // addressed by a macro.
            var lci = command.IndexOf('>');
            if (lci == -1)
            {
                Tools.log?.Print("ERROR: Received invalid macro command: no right chevron found after room name");
                return;
            }

            var room = command.Substring(1, lci - 1);

            Tools.log?.Print("Received macro command with room name <" + room + ">");

            var cmd = command.Substring(lci + 1).Trim();

            // The room must match a roomData key exactly, case included, because the dictionary
            // uses the default string comparer. The command text is handed to that room's SendLpec
            // unchanged.
            if (roomData.ContainsKey(room))
            {
                roomData[room].SendLpec(cmd);
            }
            else
            {
                Tools.log?.Print("ERROR: Room name in macro command was not found in the active topology");
            }
        }

        #region METADATA
        /// <summary>
        /// Per-room metadata store. StoreState keeps the incoming message and returns the room name
        /// that MainReceived passes on to MetadataReceived.
        /// </summary>
        readonly Metadata metadata = new Metadata();

        /// <summary>
        /// Handler for metadata subscription message from gateway. Stores metadata and executes all actions associated with it
        /// next
        /// </summary>
        /// <param name="room">Room name of the parsed response from gateway</param>
        void MetadataReceived(string room)
        {
            // Remove invalid keys
            if (string.IsNullOrEmpty(room)) return;
            // Data stored for a room missing from roomData is removed again at once, so the store
            // only holds rooms of the active topology.
            if (!roomData.ContainsKey(room))
            {
                Tools.log?.Print("Metadata", "Received response for room that is not in room data");
                metadata.Remove(room);
                return;
            }

            // During a topology update the message only marks the room's metadata subscription as
            // done; control points get their display once all rooms are ready and SelectRoom runs.
            if (initializing)
            {
                roomData[room].MetadataSubscribed = true;
                return;
            }

            // Check each control point for update required
            for (int i = 0; i < CPHub.Count(); i++)
            {
                // Only control points whose selected (source) room matches are updated here; a
                // control point that only listens from this room is not refreshed by metadata.
                var cpId = CPHub.GetId(i);
                if (CPHub.GetSelectedRoom(cpId) == room)
                {
                    // While a pin is loading, the arrival is only recorded with MetadataLoaded.
                    // The panel is refreshed in full by ControlPointUpdate once
                    // IsPinFinishedLoading reports true; the sources and transport handlers make
                    // the same check, so whichever arrives last triggers it.
                    if (CPHub.IsPinLoading(cpId))
                    {
                        Tools.log?.PrintCP(cpId, "Metadata for pin received");
                        CPHub.MetadataLoaded(cpId);

                        if (CPHub.IsPinFinishedLoading(cpId))
                        {
                            // All pin endpoint responses are now received and we have temporarily stored current data, update what is displayed
                            ControlPointUpdate(cpId);
                        }
                    }
                    else
                    {
                        MetadataUpdate(cpId);
                    }
                }
            }
        }

        /// <summary>
        /// Writes the metadata lines, audio format, sample rate, bit depth and artwork for the
        /// control point's selected room, comparing each with the panel's current value so
        /// unchanged fields are not sent again. Rooms in standby are skipped because SetCpStandby
        /// fills the panel then.
        /// </summary>
        void MetadataUpdate(string cpId)
        {
            var room = CPHub.GetSelectedRoom(cpId);

            if (product.GetStandbyState(room)) return;

            if (CPHub.GetSelectedSourceType(cpId) == "Playlist" && CPHub.IsQueueEmpty(cpId))
            {
                CPHub.SetMetadataLine1(cpId, "Playlist Empty");
                CPHub.SetMetadataLine2(cpId, "");
                CPHub.SetMetadataLine3(cpId, "");
                CPHub.SetMetadataArtworkUri(cpId, "");
                CPHub.SetPlayPauseAvailable(cpId, false);
                return;
            }

            if (CPHub.GetSelectedSourceType(cpId) == "Radio" && metadata.GetLine1(room).Length == 0)
            {
                CPHub.SetMetadataLine1(cpId, "Radio");
                CPHub.SetMetadataLine2(cpId, "");
                CPHub.SetMetadataLine3(cpId, "");
                CPHub.SetMetadataArtworkUri(cpId, "");
                CPHub.SetPlayPauseAvailable(cpId, false);
                return;
            }

            if (CPHub.GetSelectedSourceType(cpId) == "Spotify" && metadata.GetLine1(room).Length == 0)
            {
                CPHub.SetMetadataLine1(cpId, "Spotify");
                CPHub.SetMetadataLine2(cpId, "");
                CPHub.SetMetadataLine3(cpId, "");
                CPHub.SetMetadataArtworkUri(cpId, "");
                return;
            }

            var line1 = metadata.GetLine1(room);
            var line2 = metadata.GetLine2(room);
            var line3 = metadata.GetLine3(room);

            // The lines are compared in HTML-encoded form, the form they are sent in. For example
            // "Rock & Roll" becomes "Rock &amp; Roll"; comparing the raw text with the panel value
            // would make every message look like a change.
            var encodedLine1 = HttpUtility.HtmlEncode(line1);
            var encodedLine2 = HttpUtility.HtmlEncode(line2);
            var encodedLine3 = HttpUtility.HtmlEncode(line3);

            if (CPHub.GetMetadataLine1(cpId) != encodedLine1)
            {
                if (CPHub.GetSelectedSourceType(cpId) == "NetAux")
                {
                    CPHub.SetMetadataLine1(cpId, "NetAux");
                }
                else
                {
                    CPHub.SetMetadataLine1(cpId, encodedLine1);
                }
            }

            if (encodedLine1.Length == 0 && CPHub.GetSelectedSourceType(cpId) == "AirPlay")
            {
                CPHub.SetMetadataLine1(cpId, "AirPlay");
            }

            if (CPHub.GetMetadataLine2(cpId) != encodedLine2)
            {
                CPHub.SetMetadataLine2(cpId, encodedLine2);
            }

            if (CPHub.GetMetadataLine3(cpId) != encodedLine3)
            {
                CPHub.SetMetadataLine3(cpId, encodedLine3);
            }

            var audioFormat = metadata.GetAudioFormat(room);
            if (CPHub.GetMetadataAudioFormat(cpId) != audioFormat)
            {
                CPHub.SetMetadataAudioFormat(cpId, audioFormat);
            }

            var sampleRate = metadata.GetSampleRate(room);
            if (CPHub.GetMetadataSampleRate(cpId) != sampleRate)
            {
                CPHub.SetMetadataSampleRate(cpId, sampleRate);
            }

            var bitDepth = metadata.GetBitDepth(room);
            if (CPHub.GetMetadataBitDepth(cpId) != bitDepth)
            {
                CPHub.SetMetadataBitDepth(cpId, bitDepth);
            }

            // External sources, Bluetooth included, keep the artwork chosen by SourcesUpdate (the
            // configured source images), so the metadata artwork is not applied to them.
            var sourceType = CPHub.GetSelectedSourceType(cpId);

            if (allExternals.Contains(sourceType)) return;

            var artUri = metadata.GetArtUri(room);
            if (CPHub.GetMetadataArtworkUri(cpId) != artUri)
            {
                CPHub.SetMetadataArtworkUri(cpId, artUri);
            }
        }

        /// <summary>
        /// allExternals adds Bluetooth to externals. allExternals decides artwork handling and the
        /// elapsed-time display; externals decides the "External" status, the always-playing
        /// transport and the pin-loading shortcut in SourcesReceived.
        /// </summary>
        readonly List<string> allExternals = new List<string>()
        {
            "Analog", "Digital", "Hdmi", "NetAux", "Bluetooth"
        };

        readonly List<string> externals = new List<string>()
        {
            "Analog", "Digital", "Hdmi", "NetAux"
        };

        /// <summary>
        /// Picks a source image for the active external source. An Analog type wins first, then the
        /// system name is searched case-sensitively for "SPDIF", "TOSLINK" and "HDMI" in that
        /// order, else the default image is used. For example a Digital source named "SPDIF 1" gets
        /// the SPDIF image, and "HDMI ARC" gets the HDMI image.
        /// </summary>
        void SetExternalSourceArtworkUri(string cpId)
        {
            var systemName = sources.GetActiveSystemName(CPHub.GetSelectedRoom(cpId));
            string artUri;

            if (sources.GetActiveType(CPHub.GetSelectedRoom(cpId)) == "Analog")
            {
                artUri = analogSourceImageUri;
            }
            else if (systemName.Contains("SPDIF"))
            {
                artUri = spdifSourceImageUri;
            }
            else if (systemName.Contains("TOSLINK"))
            {
                artUri = toslinkSourceImageUri;
            }
            else if (systemName.Contains("HDMI"))
            {
                artUri = hdmiSourceImageUri;
            }
            else
            {
                artUri = defaultSourceImageUri;
            }

            if (CPHub.GetMetadataArtworkUri(cpId) != artUri)
            {
                CPHub.SetMetadataArtworkUri(cpId, artUri);
            }
        }
        #endregion

        #region PINS
        /// <summary>
        /// Per-room pin store. Its message text can report that a room has no pins endpoint, which
        /// PinsReceived and PinsUpdate check.
        /// </summary>
        readonly Pins pins = new Pins();

        /// <summary>
        /// Handler for pins subscription message from gateway. Stores pins and executes all actions associated with it
        /// next
        /// </summary>
        /// <param name="room">Room name of the parsed response from gateway</param>
        void PinsReceived(string room)
        {
            // Remove invalid keys
            if (string.IsNullOrEmpty(room)) return;
            if (!roomData.ContainsKey(room))
            {
                Tools.log?.Print("Pins", "Received response for room that is not in room data");
                pins.Remove(room);
                return;
            }

            // re-subscribe if no pins endpoint is available
            if (pins.GetMessage(room) == "Pins endpoint not available")
            {
                // A room without a pins endpoint still counts as subscribed so its readiness is
                // not held up, and a new subscribe is sent 10 seconds later. The attempt counter
                // is raised before the test, so retries stop once it reaches 5. The handler goes
                // on afterwards, so panels still show the unavailable pins.
                roomData[room].PinsSubscribed = true;
                roomData[room].pinSubscribeAttempt++;
                if (roomData[room].pinSubscribeAttempt < 5)
                {
                    // The 10-second delay runs on its own task so the receive path is not held up
                    // while waiting.
                    Task.Factory.StartNew(() =>
                    {
                        Thread.Sleep(TimeSpan.FromSeconds(10));
                        roomData[room].PinsSubscribe(true);
                    });
                }
            }

            if (initializing)
            {
                roomData[room].PinsSubscribed = true;
                return;
            }

            // Check each control point for update required
            for (int i = 0; i < CPHub.Count(); i++)
            {
                var cpId = CPHub.GetId(i);
                if (CPHub.GetSelectedRoom(cpId) == room)
                {
                    PinsUpdate(cpId);
                }
            }
        }

        /// <summary>
        /// A pin named "Empty" is shown as empty and disabled; any other name is HTML-encoded and
        /// enabled with its artwork. A room without a pins endpoint shows every slot unavailable.
        /// </summary>
        void PinsUpdate(string cpId)
        {
            // Unavailable pins replace all six slots through PinsDisable; otherwise each slot is
            // filled from the room's stored pins.
            if (pins.GetMessage(CPHub.GetSelectedRoom(cpId)) == "Pins endpoint not available")
            {
                PinsDisable(cpId);
                return;
            }

            for (ushort i = 0; i < pinCount; i++)
            {
                var name = pins.GetName(CPHub.GetSelectedRoom(cpId), i);
                var artUri = "";

                // A pin counts as empty only when its stored name is exactly "Empty"; SelectPin
                // refuses the same slots. The artwork URI of an empty slot is the empty string.
                if (name == "Empty")
                {
                    CPHub.SetPinEmpty(cpId, true, i);
                    CPHub.SetPinName(cpId, "Empty", i);
                    CPHub.SetPinAvailable(cpId, false, i);
                }
                else
                {
                    CPHub.SetPinEmpty(cpId, false, i);
                    CPHub.SetPinName(cpId, HttpUtility.HtmlEncode(name), i);
                    CPHub.SetPinAvailable(cpId, true, i);
                    artUri = GetPinArtworkUri(cpId, i);
                }

                if (CPHub.GetPinArtworkUri(cpId, i) != artUri)
                {
                    CPHub.SetPinArtworkUri(cpId, artUri, i);
                }
            }
        }

        /// <summary>
        /// Marks every slot empty and unavailable, names it "Unavailable" and clears its artwork,
        /// writing each value without comparing.
        /// </summary>
        void PinsDisable(string cpId)
        {
            for (ushort i = 0; i < pinCount; i++)
            {
                CPHub.SetPinEmpty(cpId, true, i);
                CPHub.SetPinName(cpId, "Unavailable", i);
                CPHub.SetPinArtworkUri(cpId, "", i);
                CPHub.SetPinAvailable(cpId, false, i);
            }
        }

        /// <summary>
        /// Artwork URIs that describe a physical input are swapped for the configured source
        /// images, matched by substring in this order: "type=Analog", then SPDIF, TOSLINK and HDMI
        /// digital forms. For example art containing "type=Digital&amp;systemName=TOSLINK" maps to
        /// the TOSLINK image. Any other URI is returned unchanged.
        /// </summary>
        string GetPinArtworkUri(string cpId, int pinIndex)
        {
            var pinArt = pins.GetArtUri(CPHub.GetSelectedRoom(cpId), pinIndex);

            if (pinArt.Contains("type=Analog")) return analogSourceImageUri;
            if (pinArt.Contains("type=Digital&systemName=SPDIF")) return spdifSourceImageUri;
            if (pinArt.Contains("type=Digital&systemName=TOSLINK")) return toslinkSourceImageUri;
            if (pinArt.Contains("type=Digital&systemName=HDMI") || pinArt.Contains("type=Hdmi&systemName=HDMI")) return hdmiSourceImageUri;

            return pinArt;
        }

        /// <summary>
        /// Starts loading a pin: it marks the control point as pin-loading, blanks the metadata,
        /// disables transport and pin buttons, sends RoomSelect with the pin id and arms
        /// CheckIfLoaded for 4 seconds later. The metadata, sources and transport handlers then
        /// record arrivals until IsPinFinishedLoading lets ControlPointUpdate restore the panel.
        /// </summary>
        public void SelectPin(string cpId, int pinIndex)
        {
            var room = CPHub.GetSelectedRoom(cpId);
            if (pins.GetName(room, pinIndex) == "Empty")
            {
                Tools.log?.PrintCP(cpId, "Attempted to select an empty pin");
                return;
            }

            Tools.log?.PrintCP(cpId, " Loading pin " + pinIndex + " for room " + room);

            // Each selection adds one, so with several selections inside the 4-second window all
            // timers but the last only count down.
            pinLoadingCount++;

            CPHub.SetPinLoading(cpId);
            CPHub.SetSourceStatus(cpId, "Loading...");
            CPHub.SetMetadataVisible(cpId, false);
            CPHub.SetMetadataLine1(cpId, "");
            CPHub.SetMetadataLine2(cpId, "");
            CPHub.SetMetadataLine3(cpId, "");
            CPHub.SetMetadataArtworkUri(cpId, "");
            CPHub.SetPlayPauseAvailable(cpId, false);
            CPHub.SetSkipAvailable(cpId, false);
            CPHub.SetShuffleRepeatAvailable(cpId, false);

            for (ushort i = 0; i < pinCount; i++)
            {
                CPHub.SetPinAvailable(cpId, false, i);
            }

            var pinId = pins.GetId(room, pinIndex);
            gwClient.RoomSelect("crestron", Tools.MainId, room, pinId, "now");

            // The control point id is the timer's state object; CheckIfLoaded turns it back into
            // the id with ToString.
            new CTimer(CheckIfLoaded, cpId, 4000);
        }

        /// <summary>
        /// For each endpoint not yet recorded while the pin is still loading, it requests that
        /// endpoint's status once, so a missed subscription message does not leave the panel in its
        /// loading state. For example two pins picked one second apart give a count of 2; the first
        /// timer lowers it to 1 and returns, and the second runs the checks and sets it to 0.
        /// </summary>
        void CheckIfLoaded(object o)
        {
            if (pinLoadingCount > 1)
            {
                pinLoadingCount -= 1;
                return;
            }

            var id = o.ToString();
            var room = CPHub.GetSelectedRoom(id);

            if (CPHub.IsPinLoading(id) && !CPHub.IsMetadataLoaded(id))
            {
                Tools.log?.PrintCP(id, "Timed out waiting for metadata response, requesting");
                gwClient.GetMetadataStatus("crestron", Tools.MainId, room, 1);
            }

            if (CPHub.IsPinLoading(id) && !CPHub.IsSourcesLoaded(id))
            {
                Tools.log?.PrintCP(id, "Timed out waiting for sources response, requesting");
                gwClient.GetSourcesStatus("crestron", Tools.MainId, room, 1);
            }

            if (CPHub.IsPinLoading(id) && !CPHub.IsTransportLoaded(id))
            {
                Tools.log?.PrintCP(id, "Timed out waiting for transport response, requesting");
                gwClient.GetTransportStatus("crestron", Tools.MainId, room, 1);
            }

            pinLoadingCount = 0;
        }
        #endregion

        #region PRODUCT
        /// <summary>
        /// Per-room product store; it supplies the standby state that most update methods check
        /// before writing to a panel.
        /// </summary>
        readonly Product product = new Product();

        /// <summary>
        /// Both standby events are indexed by room list position, not by room name.
        /// </summary>
        public event EventHandler<DigitalArrayEventArgs> RoomStandbyStatus;
        public void SetRoomStandbyStatus(bool val, int index)
        {
            RoomStandbyStatus?.Invoke(this, new DigitalArrayEventArgs(val, index));
        }

        public event EventHandler<DigitalArrayEventArgs> RoomStandbyAvailable;
        public void SetRoomStandbyAvailable(bool val, int index)
        {
            RoomStandbyAvailable?.Invoke(this, new DigitalArrayEventArgs(val, index));
        }

        /// <summary>
        /// Handler for product subscription message from gateway. Stores product and executes all actions associated with it
        /// next
        /// </summary>
        /// <param name="room">Room name of the parsed response from gateway</param>
        void ProductReceived(string room)
        {
            // Remove invalid keys
            if (string.IsNullOrEmpty(room)) return;
            if (!roomData.ContainsKey(room))
            {
                Tools.log?.Print("Product", "Received response for room that is not in room data");
                product.Remove(room);
                return;
            }

            // Room list standby feedback is sent even during initialization, before the
            // subscription flag is set, because it does not depend on any control point.
            RoomStandbyUpdate(room);

            if (initializing)
            {
                roomData[room].ProductSubscribed = true;
                return;
            }

            // Check each control point for update required
            for (int i = 0; i < CPHub.Count(); i++)
            {
                var cpId = CPHub.GetId(i);
                // Product changes reach control points that listen from this room as well as those
                // whose source room it is, since standby of either room puts the panel into
                // standby in ControlPointUpdate.
                if (CPHub.GetSelectedRoom(cpId) == room || CPHub.GetSelectedListeningRoom(cpId) == room)
                {
                    ControlPointUpdate(cpId);
                }
            }
        }

        /// <summary>
        /// Sends the inverse of the stored standby state, so true means the room is on. Every room
        /// list row whose name matches is set, not just the first.
        /// </summary>
        void RoomStandbyUpdate(string roomName)
        {

            for (int i = 0; i < topology.RoomListItemsCount(); i++)
            {
                if (roomName == topology.GetRoomListItemName(i))
                {
                    var standbyState = product.GetStandbyState(roomName);
                    SetRoomStandbyStatus(!standbyState, i);
                }
            }
        }

        void SetCpStandby(string cpId)
        {
            CPHub.SetSourceStatus(cpId, "...");
            CPHub.SetVolumeStatus(cpId, "...");
            // StandbyStatus is false here and set true by ControlPointUpdate when neither room is
            // in standby, so the output reads as "powered on".
            CPHub.SetStandbyStatus(cpId, false);
            CPHub.SetMuteStatus(cpId, false);
            CPHub.SetPlayStatus(cpId, false);
            CPHub.SetPauseStatus(cpId, false);
            CPHub.SetPlayPauseAvailable(cpId, false);
            CPHub.SetSkipAvailable(cpId, false);
            CPHub.SetShuffleStatus(cpId, false);
            CPHub.SetRepeatStatus(cpId, false);
            CPHub.SetShuffleRepeatAvailable(cpId, false);

            CPHub.SetMetadataLine1(cpId, "Standby On");
            CPHub.SetMetadataLine2(cpId, "");
            CPHub.SetMetadataLine3(cpId, "");
            CPHub.SetMetadataArtworkUri(cpId, "");
            CPHub.SetMetadataAudioFormat(cpId, "");
            CPHub.SetMetadataSampleRate(cpId, "");
            CPHub.SetMetadataBitDepth(cpId, "");

            CPHub.SetTimeElapsed(cpId, "00:00");
            CPHub.SetTimeRemaining(cpId, "-00:00");
            CPHub.SetMediaProgress(cpId, 0);

            CPHub.SetMetadataVisible(cpId, true);

            for (var i = 0; i < DriverHub.GetMaxSources(); i++)
            {
                CPHub.SetSourceSelected(cpId, false, i);
            }
        }

        /// <summary>
        /// roomIndex counts from 1, so 1 toggles room list item 0. The stored state only changes
        /// when a product message is stored, so feedback follows the gateway's reply.
        /// </summary>
        public void RoomStandbyToggle(int roomIndex)
        {
            var room = topology.GetRoomListItemName(roomIndex - 1);
            var standbyState = product.GetStandbyState(room);

            gwClient.SetStandby("crestron", Tools.MainId, room, !standbyState);
        }

        public void StandbyToggle(string cpId)
        {
            // A control point with a listening room toggles that room; an empty listening-room
            // string means none, and the selected room is used.
            var room = CPHub.GetSelectedListeningRoom(cpId).Length > 0 ? CPHub.GetSelectedListeningRoom(cpId) : CPHub.GetSelectedRoom(cpId);
            var standbyState = product.GetStandbyState(room);

            gwClient.SetStandby("crestron", Tools.MainId, room, !standbyState);
        }
        #endregion

        #region QUEUE
        /// <summary>
        /// Per-room queue store; its emptiness drives the "Playlist Empty" display and the disabled
        /// transport for empty playlists.
        /// </summary>
        readonly Queue queue = new Queue();

        /// <summary>
        /// Handler for queue subscription message from gateway. Stores queue and executes all actions associated with it
        /// next
        /// </summary>
        /// <param name="room">Room name of the parsed response from gateway</param>
        void QueueReceived(string room)
        {
            // Remove invalid keys
            if (string.IsNullOrEmpty(room)) return;
            if (!roomData.ContainsKey(room))
            {
                Tools.log?.Print("Queue", "Received response for room that is not in room data");
                queue.Remove(room);
                return;
            }

            if (initializing)
            {
                roomData[room].QueueSubscribed = true;
                return;
            }

            for (int i = 0; i < CPHub.Count(); i++)
            {
                var cpId = CPHub.GetId(i);
                // Control points loading a pin are skipped. For the others, only a change in
                // emptiness triggers a full ControlPointUpdate, because an empty playlist changes
                // metadata, transport and button availability together.
                if (CPHub.GetSelectedRoom(cpId) == room && !CPHub.IsPinLoading(cpId))
                {
                    bool empty = queue.IsEmpty(room);
                    if (CPHub.IsQueueEmpty(cpId) != empty)
                    {
                        ControlPointUpdate(cpId);
                    }
                }
            }
        }
        #endregion

        #region ROOMS
        public event EventHandler<SerialArrayEventArgs> RoomName;
        public void SetRoomName(string val, int index)
        {
            RoomName?.Invoke(this, new SerialArrayEventArgs(val, index));
        }

        /// <summary>
        /// Sets room list string value to send to touch panel based upon room/stream level in topology
        /// </summary>
        /// <param name="roomIndex">Real index of the room list item</param>
        void SetRoomListItem(int roomIndex)
        {
            var v = string.Empty;

            var name = topology.GetRoomListItemName(roomIndex);

            // TopologyUpdate adds the RoomData before calling this, except for repeated-stream
            // rows, which rely on the same name having been added by an earlier row.
            if (!roomData.ContainsKey(name))
            {
                throw new RoomDataNotFoundException("Attempted to set room list item but room <" + name + "> was not found in room data");
            }

            // Standby is offered by default and withdrawn only for a repeated stream at
            // indentation level 2.
            SetRoomStandbyAvailable(true, roomIndex);

            // Level 1 rows are top-level rooms labelled with their listener count: "Lounge" with 3
            // listeners reads "Lounge Group (3)" when it leads a stream group, else "Lounge (3)",
            // and fewer than 2 listeners shows the bare name. Levels 2 and 3 are indented by 6 and
            // 12 &nbsp; entities; any other level leaves the label empty.
            switch (topology.GetRoomListItemIndentationLevel(roomIndex))
            {
                case 1:
                    var n = topology.GetRoomListItemNumberOfListeners(roomIndex);
                    if (n < 2)
                    {
                        v = name;
                    }
                    else if (topology.IsRoomListItemStreamGroupLead(roomIndex))
                    {
                        v = string.Format("{0} Group ({1})", name, n);
                    }
                    else
                    {
                        v = string.Format("{0} ({1})", name, n);
                    }
                    break;
                case 2:
                    v = GetWhiteSpace(6) + name;
                    if (topology.IsRoomListItemRepeatedStream(roomIndex))
                    {
                        SetRoomStandbyAvailable(false, roomIndex);
                    }
                    break;
                case 3:
                    v = GetWhiteSpace(12) + name;
                    break;
            }

            Tools.log?.Print("Setting room list item " + roomIndex + " name: " + v);
            SetRoomName(v, roomIndex);
        }

        /// <summary>
        /// Clears every row up to MaxRooms, then highlights only the chosen row and raises the
        /// any-room-selected flag.
        /// </summary>
        void HighlightRoomListItem(string cpId, int roomIndex)
        {
            for (int i = 0; i < MaxRooms; i++)
            {
                CPHub.SetRoomSelected(cpId, false, i);
            }

            CPHub.SetRoomSelected(cpId, true, roomIndex);
            CPHub.SetAnyRoomSelected(cpId, true);
        }

        /// <summary>
        /// Returns count copies of the &amp;nbsp; entity, for example 2 gives
        /// "&amp;nbsp;&amp;nbsp;".
        /// </summary>
        string GetWhiteSpace(int count)
        {
            string htmlWhiteSpace = "&nbsp;";
            return new StringBuilder().Insert(0, htmlWhiteSpace, count).ToString();
        }

        /// <summary>
        /// Blanks the name and standby outputs of all MaxRooms rows, then reports a room count of
        /// zero.
        /// </summary>
        void ResetRoomList()
        {
            for (int i = 0; i < MaxRooms; i++)
            {
                SetRoomName("", i);
                SetRoomStandbyAvailable(false, i);
                SetRoomStandbyStatus(false, i);
            }
            SetNumberOfRooms(0);
        }
        #endregion

        #region SEEK
        /// <summary>
        /// Per-room seek store holding whether the current track is seekable, its elapsed time and
        /// its duration in seconds.
        /// </summary>
        readonly Seek seek = new Seek();

        /// <summary>
        /// Handler for seek subscription message from gateway. Stores seek and executes all actions associated with it
        /// next
        /// </summary>
        /// <param name="room">Room name of the parsed response from gateway</param>
        void SeekReceived(string room)
        {
            // Remove invalid keys
            if (string.IsNullOrEmpty(room)) return;
            if (!roomData.ContainsKey(room))
            {
                Tools.log?.Print("Seek", "Received response for room that is not in room data");
                seek.Remove(room);
                return;
            }

            if (initializing)
            {
                roomData[room].SeekSubscribed = true;
                return;
            }

            // Check each control point for update required
            for (int i = 0; i < CPHub.Count(); i++)
            {
                // Seek messages only refresh the time display of control points whose source room
                // matches.
                var cpId = CPHub.GetId(i);
                if (CPHub.GetSelectedRoom(cpId) == room)
                {
                    SeekUpdate(cpId);
                }
            }
        }

        /// <summary>
        /// Turns the room's seek data into a progress value from 0 to 255 and elapsed and remaining
        /// strings, sending each only when it differs. For example 90 s of a 360 s track gives p =
        /// 90 / 360 × 255 = 63.75, truncated to 63, elapsed "01:30" and remaining "-04:30".
        /// </summary>
        void SeekUpdate(string cpId)
        {
            var room = CPHub.GetSelectedRoom(cpId);

            if (product.GetStandbyState(room)) return;

            // The flag is written to CPHub and the branch below reads it back with
            // CPHub.IsSeekable rather than using the local value.
            var isSeekable = seek.IsSeekable(room);

            CPHub.SetSeekable(cpId, isSeekable);

            // Defaults shown for sources that neither seek nor count time.
            int p = 0;
            string e = "0:00";
            string r = "-0:00";

            if (CPHub.IsSeekable(cpId))
            {
                var elapsed = seek.GetElapsed(room);
                var duration = seek.GetDuration(room);
                var remaining = duration - elapsed;
                // A zero duration, as at a track's start, shows no progress.
                p = duration > 0 ? (int)((float)elapsed / duration * 255f) : 0;

                var te = TimeSpan.FromSeconds(elapsed);
                var tr = TimeSpan.FromSeconds(remaining);

                // The formats widen with length: under an hour mm:ss, then hh:mm:ss, then
                // d:hh:mm:ss. For example 3725 s elapsed shows "01:02:05", while 3725 s remaining
                // shows "-1:02:05" because the remaining hour is not zero-padded.
                if (te.Days > 0)
                {
                    e = string.Format("{0}:{1:D2}:{2:D2}:{3:D2}", te.Days, te.Hours, te.Minutes, te.Seconds);
                }
                else if (te.Hours > 0)
                {
                    e = string.Format("{0:D2}:{1:D2}:{2:D2}", te.Hours, te.Minutes, te.Seconds);
                }
                else
                {
                    e = string.Format("{0:D2}:{1:D2}", te.Minutes, te.Seconds);
                }

                if (tr.Days > 0)
                {
                    r = string.Format("-{0}:{1:D2}:{2:D2}:{3:D2}", tr.Days, tr.Hours, tr.Minutes, tr.Seconds);
                }
                else if (tr.Hours > 0)
                {
                    r = string.Format("-{0}:{1:D2}:{2:D2}", tr.Hours, tr.Minutes, tr.Seconds);
                }
                else
                {
                    r = string.Format("-{0:D2}:{1:D2}", tr.Minutes, tr.Seconds);
                }
            }
            else if (IsRadioSource(cpId) || IsExternalSource(cpId))
            {
                // Radio and external sources, Bluetooth included, show only elapsed time as mm:ss,
                // with zero progress and the default remaining text.
                var elapsed = seek.GetElapsed(room);
                var te = TimeSpan.FromSeconds(elapsed);
                e = string.Format("{0:D2}:{1:D2}", te.Minutes, te.Seconds);
            }

            if (CPHub.GetMediaProgress(cpId) != p)
            {
                CPHub.SetMediaProgress(cpId, p);
            }

            if (CPHub.GetTimeElapsed(cpId) != e)
            {
                CPHub.SetTimeElapsed(cpId, e);
            }

            if (CPHub.GetTimeRemaining(cpId) != r)
            {
                CPHub.SetTimeRemaining(cpId, r);
            }
        }

        /// <summary>
        /// Maps a slider position from 0 to 255 to seconds of the track: 128 on a 240 s track gives
        /// 128 / 255 × 240 = 120.47, sent as 120. Play/pause and skip are disabled here and come
        /// back when TransportUpdate runs again; positions above 255 are clamped to the end.
        /// </summary>
        public void MediaSeek(string cpId, int position)
        {
            if (!CPHub.IsSeekable(cpId))
            {
                return;
            }

            CPHub.SetPlayPauseAvailable(cpId, false);
            CPHub.SetSkipAvailable(cpId, false);

            if (position > 255) position = 255;

            var room = CPHub.GetSelectedRoom(cpId);
            float p = (position / 255f) * seek.GetDuration(room);

            gwClient.SetPosition("crestron", Tools.MainId, room, (int)p);
        }
        #endregion

        #region SERVICES
        /// <summary>
        /// Per-room service store listing each service's class and id, used to enable or disable
        /// the linked streaming modules.
        /// </summary>
        readonly Services services = new Services();

        void ServicesReceived(string room)
        {
            // Remove invalid keys
            if (string.IsNullOrEmpty(room)) return;
            if (!roomData.ContainsKey(room))
            {
                Tools.log?.Print("Services", "Received response for room that is not in room data");
                services.Remove(room);
                return;
            }

            if (initializing)
            {
                roomData[room].ServicesSubscribed = true;
                return;
            }

            // Check each control point for update required
            for (int i = 0; i < CPHub.Count(); i++)
            {
                var cpId = CPHub.GetId(i);
                if (CPHub.GetSelectedRoom(cpId) == room)
                {
                    // roomChanged is false for subscription updates; SelectRoom passes true when a
                    // control point changes room.
                    ServicesUpdate(cpId, false);
                }
            }
        }

        /// <summary>
        /// Collects the room's services into a class-to-id map, then, for each linked module,
        /// either updates it with the service id when its class is present or marks it unavailable
        /// and resets it if it is active. An update is sent only when the module's selected room
        /// differs from the control point's room, so repeated service messages for the same room do
        /// nothing.
        /// </summary>
        void ServicesUpdate(string cpId, bool roomChanged)
        {
            var room = CPHub.GetSelectedRoom(cpId);
            var serviceCount = services.Count(room);

            var availableServices = new Dictionary<string, string>();

            for (int i = 0; i < serviceCount; i++)
            {
                var serviceClass = services.GetClass(room, i);
                var serviceId = services.GetId(room, i);
                // Dictionary.Add throws on a repeated key, so each service class must appear at
                // most once per room.
                availableServices.Add(serviceClass, serviceId);
            }

            if (CPHub.Airable.IsModuleLinked(cpId))
            {
                if (availableServices.ContainsKey("md.airable"))
                {
                    if (CPHub.Airable.GetSelectedRoom(cpId) != room)
                    {
                        CPHub.Airable.SetSelectedRoom(cpId, room);
                        CPHub.Airable.SetAvailable(cpId, true);
                        airableService.Update(cpId, availableServices["md.airable"], roomChanged);
                    }
                    else
                    {
                        Tools.log?.PrintCP(cpId, "Selected room hasn't changed. No airable update required");
                    }
                }
                else
                {
                    CPHub.Airable.SetAvailable(cpId, false);

                    if (CPHub.Airable.IsActive(cpId))
                    {
                        airableService.Reset(cpId);
                    }
                }
            }

            if (CPHub.Tidal.IsModuleLinked(cpId))
            {
                if (availableServices.ContainsKey("md.tidal"))
                {
                    if (CPHub.Tidal.GetSelectedRoom(cpId) != room)
                    {
                        CPHub.Tidal.SetSelectedRoom(cpId, room);
                        CPHub.Tidal.SetAvailable(cpId, true);
                        tidalService.Update(cpId, availableServices["md.tidal"], roomChanged);
                    }
                    else
                    {
                        Tools.log?.PrintCP(cpId, "Selected room hasn't changed. No tidal update required");
                    }
                }
                else
                {
                    CPHub.Tidal.SetAvailable(cpId, false);

                    if (CPHub.Tidal.IsActive(cpId))
                    {
                        tidalService.Reset(cpId);
                    }
                }
            }
        }
        #endregion

        #region SHUFFLE/REPEAT
        /// <summary>
        /// Source types whose shuffle and repeat state is shown and may be toggled.
        /// </summary>
        readonly List<string> shuffleAndRepeatableTypes = new List<string>()
        {
            "Playlist", "Spotify"
        };

        /// <summary>
        /// Shows the room's stored shuffle and repeat states for Playlist and Spotify only; any
        /// other type shows both off.
        /// </summary>
        void ShuffleRepeatUpdate(string cpId)
        {
            var room = CPHub.GetSelectedRoom(cpId);
            var type = CPHub.GetSelectedSourceType(cpId);

            if (shuffleAndRepeatableTypes.Contains(type))
            {
                CPHub.SetShuffleStatus(cpId, transport.GetShuffleState(room));
                CPHub.SetRepeatStatus(cpId, transport.GetRepeatState(room));
            }
            else
            {
                CPHub.SetShuffleStatus(cpId, false);
                CPHub.SetRepeatStatus(cpId, false);
            }
        }

        /// <summary>
        /// Toggles from the last stored transport state, and does nothing for other source types.
        /// The panel changes only when transport feedback arrives and ShuffleRepeatUpdate runs.
        /// </summary>
        public void ShuffleToggle(string cpId)
        {
            if (!shuffleAndRepeatableTypes.Contains(CPHub.GetSelectedSourceType(cpId))) return;

            var room = CPHub.GetSelectedRoom(cpId);
            var shuffleState = transport.GetShuffleState(room);
            gwClient.SetShuffle("crestron", Tools.MainId, room, !shuffleState);
        }

        public void RepeatToggle(string cpId)
        {
            if (!shuffleAndRepeatableTypes.Contains(CPHub.GetSelectedSourceType(cpId))) return;

            var room = CPHub.GetSelectedRoom(cpId);
            var repeatState = transport.GetRepeatState(room);
            gwClient.SetRepeat("crestron", Tools.MainId, room, !repeatState);
        }
        #endregion

        #region SOURCES
        /// <summary>
        /// Per-room source store holding the active source and the room's source list in menu
        /// order.
        /// </summary>
        readonly Sources sources = new Sources();

        /// <summary>
        /// Handler for sources subscription message from gateway. Stores sources and executes all actions associated with it
        /// next
        /// </summary>
        /// <param name="room">Room name of the parsed response from gateway</param>
        void SourcesReceived(string room)
        {
            // Remove invalid keys
            if (string.IsNullOrEmpty(room)) return;
            if (!roomData.ContainsKey(room))
            {
                Tools.log?.Print("Sources", "Received response for room that is not in room data");
                sources.Remove(room);
                return;
            }

            if (initializing)
            {
                roomData[room].SourcesSubscribed = true;
                return;
            }

            // Check each control point for update required
            for (int i = 0; i < CPHub.Count(); i++)
            {
                var cpId = CPHub.GetId(i);
                if (CPHub.GetSelectedRoom(cpId) == room)
                {
                    // Update source list only if new sources are added or sources are removed
                    if (sources.HaveAvailableSourcesChanged(room))
                    {
                        SourcesMenuUpdate(cpId);
                    }

                    // While a pin is loading, an external source has no transport change to wait
                    // for, so transport is marked loaded together with sources. Other types wait
                    // for TransportReceived to mark transport.
                    if (CPHub.IsPinLoading(cpId))
                    {
                        var type = sources.GetActiveType(room);

                        Tools.log?.PrintCP(cpId, "Sources for pin received");
                        CPHub.SourcesLoaded(cpId);

                        if (externals.Contains(type))
                        {
                            Tools.log?.PrintCP(cpId, "Transport for pin received");
                            CPHub.TransportLoaded(cpId);
                            CPHub.SourcesLoaded(cpId);

                            if (CPHub.IsPinFinishedLoading(cpId))
                            {
                                ControlPointUpdate(cpId);
                            }
                        }
                        else if (CPHub.IsPinFinishedLoading(cpId))
                        {
                            ControlPointUpdate(cpId);
                        }
                    }
                    else
                    {
                        // Outside pin loading, every sources message triggers a full
                        // ControlPointUpdate.
                        ControlPointUpdate(cpId);
                    }
                }
            }
        }

        /// <summary>
        /// Update for all information pertaining to source
        /// </summary>
        /// <param name="cpId"></param>
        void SourcesUpdate(string cpId)
        {
            var room = CPHub.GetSelectedRoom(cpId);

            var type = sources.GetActiveType(room);
            var displayName = sources.GetActiveDisplayName(room);
            var systemName = sources.GetActiveSystemName(room);

            // The type, display name and system name are copied to the control point first,
            // because MetadataUpdate, TransportUpdate and SeekUpdate read the type from CPHub
            // rather than from the store.
            CPHub.SetSelectedSourceType(cpId, type);
            CPHub.SetSelectedSourceDisplayName(cpId, displayName);
            CPHub.SetSelectedSourceSystemName(cpId, systemName);

            SourcesMenuHighlightUpdate(cpId);

            // Each type sets the status text and which controls work. Playlist and Spotify get
            // play, skip and shuffle/repeat; Radio gets play only; externals get their source
            // image; Receiver hides metadata; Bluetooth gets the default image; an unknown type is
            // logged and hides metadata.
            if (type == "Playlist")
            {
                CPHub.SetSourceStatus(cpId, "Playlist");
                CPHub.SetPlayPauseAvailable(cpId, true);
                CPHub.SetSkipAvailable(cpId, true);
                CPHub.SetShuffleRepeatAvailable(cpId, true);
                CPHub.SetMetadataVisible(cpId, true);
            }
            else if (type == "Radio")
            {
                CPHub.SetSourceStatus(cpId, "Radio");
                CPHub.SetPlayPauseAvailable(cpId, true);
                CPHub.SetSkipAvailable(cpId, false);
                CPHub.SetShuffleRepeatAvailable(cpId, false);
                CPHub.SetMetadataVisible(cpId, true);
            }
            else if (type == "Spotify")
            {
                CPHub.SetSourceStatus(cpId, "Spotify");
                CPHub.SetPlayPauseAvailable(cpId, true);
                CPHub.SetSkipAvailable(cpId, true);
                CPHub.SetShuffleRepeatAvailable(cpId, true);
                CPHub.SetMetadataVisible(cpId, true);
            }
            else if (externals.Contains(type))
            {
                CPHub.SetSourceStatus(cpId, "External");
                SetExternalSourceArtworkUri(cpId);
                CPHub.SetPlayPauseAvailable(cpId, false);
                CPHub.SetSkipAvailable(cpId, false);
                CPHub.SetShuffleRepeatAvailable(cpId, false);
                CPHub.SetMetadataVisible(cpId, true);
            }
            else if (type == "Receiver")
            {
                CPHub.SetSourceStatus(cpId, "Songcast");
                CPHub.SetPlayPauseAvailable(cpId, false);
                CPHub.SetSkipAvailable(cpId, false);
                CPHub.SetShuffleRepeatAvailable(cpId, false);
                CPHub.SetMetadataVisible(cpId, false);
            }
            else if (type == "Bluetooth")
            {
                CPHub.SetSourceStatus(cpId, "Bluetooth");
                if (CPHub.GetMetadataArtworkUri(cpId) != defaultSourceImageUri)
                {
                    CPHub.SetMetadataArtworkUri(cpId, defaultSourceImageUri);
                }
                CPHub.SetPlayPauseAvailable(cpId, false);
                CPHub.SetSkipAvailable(cpId, false);
                CPHub.SetShuffleRepeatAvailable(cpId, false);
                CPHub.SetMetadataVisible(cpId, true);
            }
            else
            {
                Tools.log?.PrintCP(cpId, "WARNING - Unknown source for room " + room + ", type found as " + type);
                CPHub.SetSourceStatus(cpId, "Unknown Source");
                CPHub.SetPlayPauseAvailable(cpId, false);
                CPHub.SetSkipAvailable(cpId, false);
                CPHub.SetShuffleRepeatAvailable(cpId, false);
                CPHub.SetMetadataVisible(cpId, false);
            }
        }

        /// <summary>
        /// sourceIndex indexes the room's source list in menu order, as written by
        /// SourcesMenuUpdate, and the source is chosen by its system name.
        /// </summary>
        public void SelectSource(string cpId, int sourceIndex)
        {
            var room = CPHub.GetSelectedRoom(cpId);
            var chosenSystemName = sources.GetSystemName(room, sourceIndex);
            gwClient.SetSourceBySystemName("crestron", Tools.MainId, room, chosenSystemName);


            // request product to get feedback that will allow the power to turn on, as it's not reported by sources feedback
            if (product.GetStandbyState(room))
            {
                gwClient.GetProductStatus("crestron", Tools.MainId, room, 1);
            }
        }

        public bool IsRadioSource(string cpId)
        {
            return CPHub.GetSelectedSourceType(cpId) == "Radio";
        }

        public bool IsExternalSource(string cpId)
        {
            return allExternals.Contains(CPHub.GetSelectedSourceType(cpId));
        }

        /// <summary>
        /// Writes the number of sources and their labels for the selected room. A count above
        /// MaxSources throws before anything is written.
        /// </summary>
        void SourcesMenuUpdate(string cpId)
        {
            var room = CPHub.GetSelectedRoom(cpId);
            var count = sources.Count(room);
            if (count > MaxSources)
            {
                throw new Exception("Source count of device exceeds limits of Crestron module. Contact Peldevio support. Workaround: make some DS sources invisible");
            }
            CPHub.SetNumberOfSources(cpId, count);

            for (int j = 0; j < count; j++)
            {
                // Two &nbsp; entities indent the label; plain spaces would be collapsed.
                var s = "&nbsp;&nbsp;" + sources.GetDisplayName(room, j);
                CPHub.SetSourceText(cpId, s, j);
            }
        }

        /// <summary>
        /// Highlights every source whose display name equals the selected one, so two sources
        /// sharing a name are both highlighted. Rows beyond the room's source count are not
        /// touched.
        /// </summary>
        void SourcesMenuHighlightUpdate(string cpId)
        {
            var count = sources.Count(CPHub.GetSelectedRoom(cpId));
            for (int j = 0; j < count; j++)
            {
                if (CPHub.GetSelectedSourceDisplayName(cpId) == sources.GetDisplayName(CPHub.GetSelectedRoom(cpId), j))
                {
                    CPHub.SetSourceSelected(cpId, true, j);
                }
                else
                {
                    CPHub.SetSourceSelected(cpId, false, j);
                }
            }
        }
        #endregion

        #region TOPOLOGY
        /// <summary>
        /// Replaced with an empty instance by SubscribeTopologyStatus for each new session.
        /// CheckForNewState decides whether an incoming message is processed at all.
        /// </summary>
        Topology topology = new Topology();
        /// <summary>
        /// Held from a topology message until the ten-second readiness wait completes, so the next
        /// topology waits for the current one to finish. A semaphore, not a Mutex, because the
        /// readiness task releases it on another thread.
        /// </summary>
        Semaphore topologyMutex = new Semaphore(1, 1);

        public event EventHandler<AnalogEventArgs> NumberOfRooms;
        public void SetNumberOfRooms(int val)
        {
            NumberOfRooms?.Invoke(this, new AnalogEventArgs(val));
        }

        /// <summary>
        /// Handler for topology subscription message from gateway. Stores topology and executes all actions associated with it
        /// next
        /// </summary>
        /// <param name="incoming">Parsed response from gateway</param>
        void TopologyReceived(JObject incoming)
        {
            bool locked = false;
            try
            {
                // Waits up to 5 s for the previous topology's readiness wait to end. On timeout
                // the failure is reported through ErrorOccurred, and the message is still
                // processed without holding the semaphore.
                locked = topologyMutex.WaitOne(5000);
                if (!locked)
                {
                    Tools.log?.Print("Timed out waiting for previous topology to process. Possible error occured");
                    ErrorOccurred(DRIVER_ERROR_CODES.LOADING_TOPOLOGY_FAILED_ERROR);
                }
            }
            catch (AbandonedMutexException)
            {
                locked = true;
            }
            // Remembers which readiness source existed before processing; TopologyUpdate replaces
            // it only when it starts a readiness wait, and that is what the finally block checks.
            var readiness = tokenSource;
            try
            {
                // When CheckForNewState returns false nothing is updated and the semaphore is
                // released at once in the finally block.
                if (topology.CheckForNewState(incoming))
                {
                    TopologyUpdate();
                }
            }
            finally
            {
                // Once TopologyUpdate has started a readiness wait, that task releases the mutex
                // when it completes.
                if (locked && tokenSource == readiness) topologyMutex.Release();
            }
        }

        /// <summary>
        /// Both map a control point id to the UDN of its selected room. Reselection targets are
        /// taken at the start of every topology update and disconnection targets when the gateway
        /// connection drops; after readiness a disconnection target is tried before a reselection
        /// target.
        /// </summary>
        readonly Dictionary<string, string> cpReselectionTargets = new Dictionary<string, string>();
        readonly Dictionary<string, string> cpDisconnectionTargets = new Dictionary<string, string>();

        /// <summary>
        /// Applies a new topology: it records each control point's room for reselection, parses,
        /// checks the room count, removes rooms that are gone, creates or updates RoomData for
        /// every listed room and fills the room list. It then waits up to 10 s on a pool task for
        /// every room to be ready before reselecting rooms on the panels and opening LPEC
        /// connections.
        /// </summary>
        void TopologyUpdate()
        {
            // This check is only logged; a topology that lacks the gateway's own device is still
            // applied.
            if (topology.GetRoomNameFromAddress(gatewayIP) == null)
            {
                Tools.log?.Print("Newly received topology does not contain IP address of the DS actively running the gateway");
            }
            else
            {
                Tools.log?.Print("Topology received contains device running gateway at IP address: " + gatewayIP);
            }

            // Room UDNs are checked against the topology before ParseTopology runs; a control
            // point whose room is missing is reset at once and shows "Loading..." until the rooms
            // are ready.
            cpReselectionTargets.Clear();
            for (int i = 0; i < CPHub.Count(); i++)
            {
                var cpId = CPHub.GetId(i);
                if (!string.IsNullOrEmpty(CPHub.GetSelectedRoom(cpId)))
                {
                    var udn = CPHub.GetReselectionUdn(cpId);
                    cpReselectionTargets.Add(cpId, udn);

                    // If room isn't in a newly received room, set to loading callback
                    if (!topology.ContainsUdn(udn))
                    {
                        ResetControlPoint(cpId);
                        CPHub.SetHeaderStatus(cpId, "Loading...");
                    }
                }
            }

            topology.ParseTopology();

            Tools.log?.Print("Topology parsed");

            var roomCount = topology.RoomListItemsCount();

            // Too many rows end the update through ErrorOccurred before initializing is set or any
            // room is touched.
            if (roomCount > MaxRooms)
            {
                ErrorOccurred(DRIVER_ERROR_CODES.MAX_ROOMS_EXCEEDED_ERROR);
                return;
            }

            Tools.log?.Print("Number of rooms: " + roomCount);

            SetNumberOfRooms(roomCount);

            // From here on, each subscription message only marks its RoomData flag until
            // CheckIfTopologyReady clears this.
            initializing = true;

            // The index steps back after each removal so the entry now at that position is not
            // skipped.
            for (int i = 0; i < roomData.Count; i++)
            {
                string roomName = roomData.ElementAt(i).Key;
                if (!topology.ContainsRoomName(roomName))
                {
                    Tools.log?.Print("Room <" + roomName + "> no longer in topology. Removing...");
                    RemoveRoom(roomName);
                    i--;
                }
            }

            for (int i = 0; i < roomCount; i++)
            {
                Tools.log?.PrintRaw("==========================================================================");

                var roomName = topology.GetRoomListItemName(i);

                // A repeated-stream row gets no RoomData of its own; it is only listed, with its
                // standby output off.
                if (topology.IsRoomListItemRepeatedStream(i))
                {
                    Tools.log?.Print("Room list item is a repeated stream, skipping setup");
                    SetRoomStandbyStatus(false, i);
                    SetRoomListItem(i);
                    continue;
                }

                bool isListener = topology.IsRoomListItemListening(i);

                if (!roomData.ContainsKey(roomName))
                {
                    // Only add if not already in room data, room order may change but UDNs wont
                    bool isKustomZone = topology.IsRoomKustomZone(roomName);
                    roomData.Add(roomName, new RoomData(gwClient, roomName, isListener, isKustomZone, CheckIfTopologyReady));
                }
                else
                {
                    Tools.log?.Print("Room <" + roomName + "> already in room data. Checking if listener...");

                    // SetRoomListeningState returning true while isListener is true means the room
                    // has just become a listener. Its stored endpoint data is then cleared, while
                    // product and volume data are kept.
                    if (roomData[roomName].SetRoomListeningState(isListener) && isListener == true)
                    {
                        // Existing room has changed to a listening room, clear station storage
                        Tools.log?.Print("Clearing listener endpoints storage for room <" + roomName + ">");
                        transport.Remove(roomName);
                        metadata.Remove(roomName);
                        queue.Remove(roomName);
                        sources.Remove(roomName);
                        pins.Remove(roomName);
                        services.Remove(roomName);
                        seek.Remove(roomName);
                    }

                    // Existing rooms take standby feedback from the stored product data; new rooms
                    // get theirs when their product message reaches ProductReceived.
                    SetRoomStandbyStatus(!product.GetStandbyState(roomName), i);
                }

                SetRoomListItem(i);

            }

            // A new source for each update; the task below waits on its token, and
            // CheckIfTopologyReady cancels it.
            tokenSource = new CancellationTokenSource();
            var ct = tokenSource.Token;
            // If every RoomData is already ready, this call cancels the token at once, so the wait
            // below ends immediately and initializing is cleared.
            CheckIfTopologyReady(); // Fix for initializing state occuring when all rooms already exist
            Task.Factory.StartNew(() =>
            {
                // Cancellation signals success; a ten-second timeout without cancellation is
                // treated as a failed load. Either way the wait is over, so the next topology may
                // go ahead.
                if (ct.WaitHandle.WaitOne(10000)) // If canceled within 10 seconds
                {
                    topologyMutex.Release();
                    Tools.log?.PrintRaw("==========================================================================");
                    Tools.log?.Print("All rooms ready!");
                    Tools.log?.PrintRaw("==========================================================================");

                    // Set any CPs to previously selected or disconnected rooms
                    for (int i = 0; i < CPHub.Count(); i++)
                    {
                        // For each control point the order is: a device lock that matches a UDN,
                        // then one that matches a room name, then any other lock except "none"
                        // shows an error, then the room held before a disconnect, then the room
                        // held before this update, else no room.
                        var cpId = CPHub.GetId(i);
                        var deviceRoomLock = CPHub.GetDeviceLockParam(cpId);
                        if (topology.ContainsUdn(deviceRoomLock))
                        {
                            Tools.log?.PrintCP(cpId, "Valid device lock input found, selecting room with UDN: " + deviceRoomLock);
                            SelectRoom(cpId, topology.GetRoomListItemIndexFromUdn(deviceRoomLock));
                        }
                        else if (topology.ContainsRoomName(deviceRoomLock))
                        {
                            Tools.log?.PrintCP(cpId, "Valid device lock input found, selecting room: " + deviceRoomLock);
                            var udn = topology.GetUdn(deviceRoomLock);
                            SelectRoom(cpId, topology.GetRoomListItemIndexFromUdn(udn));
                        }
                        else if (deviceRoomLock != "none")
                        {
                            Tools.log?.PrintCP(cpId, "Device lock entered but not found in topology. Displaying error");
                            ResetControlPoint(cpId);
                            CPHub.SetHeaderStatus(cpId, "Room '" + deviceRoomLock + "' Not Found");
                            CPHub.SetSubHeaderStatus(cpId, "");
                        }
                        else if (cpDisconnectionTargets.ContainsKey(cpId) && topology.ContainsUdn(cpDisconnectionTargets[cpId]))
                        {
                            Tools.log?.PrintCP(cpId, "Found the room that was previously selected before a disconnect occured. Reselecting room with UDN: " + cpDisconnectionTargets[cpId]);
                            SelectRoom(cpId, topology.GetRoomListItemIndexFromUdn(cpDisconnectionTargets[cpId]));
                        }
                        else if (cpReselectionTargets.ContainsKey(cpId) && topology.ContainsUdn(cpReselectionTargets[cpId]))
                        {
                            Tools.log?.PrintCP(cpId, "Found the room that was previously selected before the topology update. Reselecting room with UDN: " + cpReselectionTargets[cpId]);
                            SelectRoom(cpId, topology.GetRoomListItemIndexFromUdn(cpReselectionTargets[cpId]));
                        }
                        else
                        {
                            Tools.log?.PrintCP(cpId, "No device locking or previous rooms detected. Setting to room not selected state");
                            ResetControlPoint(cpId);
                            CPHub.SetHeaderStatus(cpId, "Room Not Selected");
                            CPHub.SetSubHeaderStatus(cpId, "");
                        }
                    }

                    Tools.log?.Print("Attempting to open LPEC connections");
                    // Every RoomData, listening rooms included, opens its LPEC connection using
                    // the location from the topology.
                    foreach (var room in roomData)
                    {
                        var location = topology.GetLocation(room.Value.name);
                        room.Value.ConnectLpec(location);
                    }

                    // Only here, after success, is enabling cleared so Enable may run again; the
                    // startup timeout is cancelled last.
                    enabling = false;
                    Tools.log?.PrintRaw("==========================================================================");
                    Tools.log?.Print("Finished topology update!");
                    Tools.log?.PrintRaw("==========================================================================");

                    startupTimeout.Cancel();
                }
                else
                {
                    // The semaphore is still released on timeout so a later topology is not
                    // blocked, and the failure resets the driver through ErrorOccurred.
                    topologyMutex.Release();
                    ErrorOccurred(DRIVER_ERROR_CODES.LOADING_TOPOLOGY_FAILED_ERROR);
                }
            });
        }

        /// <summary>
        /// Returns unless every RoomData reports Ready; then it clears initializing and cancels
        /// tokenSource, which the waiting task takes as success. An empty roomData counts as ready.
        /// </summary>
        void CheckIfTopologyReady()
        {
            for (int i = 0; i < roomData.Count; i++)
            {
                if (!roomData.ElementAt(i).Value.Ready)
                {
                    return;
                }
            }

            initializing = false;
            tokenSource.Cancel();
        }

        /// <summary>
        /// Drops the room from roomData and from every per-endpoint store, product and volume
        /// included.
        /// </summary>
        public void RemoveRoom(string room)
        {
            roomData.Remove(room);
            product.Remove(room);
            volume.Remove(room);
            transport.Remove(room);
            metadata.Remove(room);
            queue.Remove(room);
            sources.Remove(room);
            pins.Remove(room);
            services.Remove(room);
            seek.Remove(room);
        }

        /// <summary>
        /// Replaces the topology with an empty instance so no state from an earlier session is
        /// compared against, then requests topology status.
        /// </summary>
        public void SubscribeTopologyStatus()
        {
            topology = new Topology();
            Tools.log?.Print("Subscribing to topology...");
            gwClient.GetTopologyStatus("crestron", Tools.MainId, 1);
        }

        /// <summary>
        /// Points a control point at one room list row. For a listening row the row becomes the
        /// listening room and the nearest non-listening row above it the selected room: with rows
        /// [Lounge, Kitchen (listening)], index 1 gives header "Lounge" and sub-header "Kitchen".
        /// The sources, pins, queue flag, full panel and services are then refreshed.
        /// </summary>
        public void SelectRoom(string cpId, int roomIndex)
        {
            Tools.log?.WhiteSpace();
            Tools.log?.Print("Selecting room...");

            HighlightRoomListItem(cpId, roomIndex);

            var roomName = topology.GetRoomListItemName(roomIndex);
            CPHub.SetReselectionUdn(cpId, topology.GetRoomListItemUdn(roomIndex));

            if (topology.IsRoomListItemListening(roomIndex))
            {
                CPHub.SetSelectedListeningRoom(cpId, roomName);

                // If no non-listening row lies above, the selected room keeps its previous value.
                for (int i = roomIndex - 1; i >= 0; i--)
                {
                    if (!topology.IsRoomListItemListening(i))
                    {
                        CPHub.SetSelectedRoom(cpId, topology.GetRoomListItemName(i));

                        if (topology.IsRoomListItemStreamGroupLead(i))
                        {
                            CPHub.SetHeaderStatus(cpId, string.Format("{0} Group", CPHub.GetSelectedRoom(cpId)));
                        }
                        else
                        {
                            CPHub.SetHeaderStatus(cpId, CPHub.GetSelectedRoom(cpId));
                        }
                        break;
                    }
                }
                CPHub.SetSubHeaderStatus(cpId, CPHub.GetSelectedListeningRoom(cpId));
                Tools.log?.PrintCP(cpId, "Changing to room: " + CPHub.GetSelectedListeningRoom(cpId) + " -- Listening to room: " + CPHub.GetSelectedRoom(cpId));
            }
            else
            {
                CPHub.SetSelectedListeningRoom(cpId, "");
                CPHub.SetSelectedRoom(cpId, roomName);

                if (topology.IsRoomListItemStreamGroupLead(roomIndex))
                {
                    CPHub.SetHeaderStatus(cpId, string.Format("{0} Group", CPHub.GetSelectedRoom(cpId)));
                }
                else
                {
                    CPHub.SetHeaderStatus(cpId, CPHub.GetSelectedRoom(cpId));
                }

                CPHub.SetSubHeaderStatus(cpId, "");
                Tools.log?.PrintCP(cpId, "Changing to room: " + CPHub.GetSelectedRoom(cpId));
            }

            // Standby is offered unless the row is a repeated stream.
            CPHub.SetStandbyAvailable(cpId, !topology.IsRoomListItemRepeatedStream(roomIndex));

            // Update room/source information
            SourcesMenuUpdate(cpId);
            PinsUpdate(cpId);
            CPHub.SetQueueEmpty(cpId, queue.IsEmpty(CPHub.GetSelectedRoom(cpId)));
            ControlPointUpdate(cpId);
            // ServicesUpdate runs last with roomChanged true; a service module is updated only
            // when its own selected room differs from the new room.
            ServicesUpdate(cpId, true);

            Tools.log?.PrintCP(cpId, "Successfully changed room");
        }
        #endregion

        #region TRANSPORT
        /// <summary>
        /// Per-room transport store holding play state and the shuffle and repeat flags.
        /// </summary>
        readonly Transport transport = new Transport();

        /// <summary>
        /// Handler for transport subscription message from gateway. Stores transport and executes all actions associated with it
        /// next
        /// </summary>
        /// <param name="room">Room name of the parsed response from gateway</param>
        void TransportReceived(string room)
        {
            // Remove invalid keys
            if (string.IsNullOrEmpty(room)) return;
            if (!roomData.ContainsKey(room))
            {
                Tools.log?.Print("Transport", "Received response for room that is not in room data");
                transport.Remove(room);
                return;
            }

            if (initializing)
            {
                roomData[room].TransportSubscribed = true;
                return;
            }

            // Check each control point for update required
            for (int i = 0; i < CPHub.Count(); i++)
            {
                var cpId = CPHub.GetId(i);
                if (CPHub.GetSelectedRoom(cpId) == room)
                {
                    if (CPHub.IsPinLoading(cpId))
                    {
                        var state = transport.GetTransportState(room);
                        var type = sources.GetActiveType(room);

                        // During pin loading, transport counts as loaded only once the room
                        // reports "play", or at once for a Usb source; paused or stopped rooms
                        // keep waiting, and CheckIfLoaded requests status again after 4 s.
                        if (state == "play" || type == "Usb")
                        {
                            Tools.log?.PrintCP(cpId, "Transport for pin received");
                            CPHub.TransportLoaded(cpId);
                        }

                        if (CPHub.IsPinFinishedLoading(cpId))
                        {
                            // All pin endpoint responses are now received and we have temporarily stored current data, update what is displayed
                            ControlPointUpdate(cpId);
                        }
                    }
                    else
                    {
                        TransportUpdate(cpId);
                    }
                }
            }
        }

        /// <summary>
        /// Sets play and pause indicators and control availability from the stored state and the
        /// source type. An empty playlist is handled first, then external and Receiver types always
        /// show playing, Radio follows "play" against anything else, and other types map play,
        /// pause or stop and buffering. Buffering returns without touching play status or
        /// shuffle/repeat; an unknown state leaves the indicators alone but still updates
        /// shuffle/repeat.
        /// </summary>
        void TransportUpdate(string cpId)
        {
            var room = CPHub.GetSelectedRoom(cpId);

            if (product.GetStandbyState(room)) return;

            var state = transport.GetTransportState(room);
            var type = CPHub.GetSelectedSourceType(cpId);

            if (CPHub.IsQueueEmpty(cpId) && type == "Playlist")
            {
                CPHub.SetPlayStatus(cpId, false);
                CPHub.SetPauseStatus(cpId, true);
                CPHub.SetPlayPauseAvailable(cpId, false);
                CPHub.SetSkipAvailable(cpId, false);
                CPHub.SetMetadataVisible(cpId, true);
                ShuffleRepeatUpdate(cpId);
                return;
            }

            if (externals.Contains(type))
            {
                CPHub.SetPlayStatus(cpId, true);  // External sources are always 'playing'
                CPHub.SetPauseStatus(cpId, false);
                CPHub.SetPlayPauseAvailable(cpId, false);
                CPHub.SetSkipAvailable(cpId, false);
                CPHub.SetMetadataVisible(cpId, true);
            }
            else if (type == "Receiver")
            {
                CPHub.SetPlayStatus(cpId, true);  // Receiver sources are always 'playing'
                CPHub.SetPauseStatus(cpId, false);
                CPHub.SetPlayPauseAvailable(cpId, false);
                CPHub.SetSkipAvailable(cpId, false);
                CPHub.SetMetadataVisible(cpId, false);
            }
            else if (type == "Radio")
            {
                if (state == "play") CPHub.SetPlayStatus(cpId, true);
                else CPHub.SetPlayStatus(cpId, false);
                if (state == "play") CPHub.SetPauseStatus(cpId, false);
                else CPHub.SetPauseStatus(cpId, true);
                CPHub.SetPlayPauseAvailable(cpId, true);
                CPHub.SetSkipAvailable(cpId, false); // Radio has no skipping
                CPHub.SetMetadataVisible(cpId, true);
            }
            else if (state == "play")
            {
                CPHub.SetPlayStatus(cpId, true);
                CPHub.SetPauseStatus(cpId, false);
                CPHub.SetPlayPauseAvailable(cpId, true);
                CPHub.SetSkipAvailable(cpId, true);
                CPHub.SetMetadataVisible(cpId, true);
            }
            else if (state == "pause" || state == "stop")
            {
                CPHub.SetPlayStatus(cpId, false);
                CPHub.SetPauseStatus(cpId, true);
                CPHub.SetPlayPauseAvailable(cpId, true);
                CPHub.SetSkipAvailable(cpId, true);
                CPHub.SetMetadataVisible(cpId, true);
            }
            else if (state == "buffering")
            {
                CPHub.SetPlayPauseAvailable(cpId, false);
                CPHub.SetSkipAvailable(cpId, false);
                return;
            }

            ShuffleRepeatUpdate(cpId);
        }

        /// <summary>
        /// A room with the stored mute state on is unmuted before Play is sent.
        /// </summary>
        public void Play(string cpId)
        {
            var room = CPHub.GetSelectedRoom(cpId);

            if (volume.GetMuteState(room))
            {
                gwClient.SetMute("crestron", Tools.MainId, room, false);
            }

            gwClient.Play("crestron", Tools.MainId, room);
        }

        public void Pause(string cpId)
        {
            var room = CPHub.GetSelectedRoom(cpId);
            gwClient.Pause("crestron", Tools.MainId, room);
        }

        public void PlayPauseToggle(string cpId)
        {
            var room = CPHub.GetSelectedRoom(cpId);
            // Any stored state other than "play", buffering and stop included, sends Play instead
            // of Pause.
            if (transport.GetTransportState(room) == "play") // If playing
            {
                gwClient.Pause("crestron", Tools.MainId, room);

            }
            else
            {
                if (volume.GetMuteState(room))
                {
                    gwClient.SetMute("crestron", Tools.MainId, room, false);
                }

                gwClient.Play("crestron", Tools.MainId, room);
            }
        }

        /// <summary>
        /// Source types that accept skip commands; other types are only logged by SkipNext and
        /// SkipPrev.
        /// </summary>
        readonly List<string> skippableTypes = new List<string>()
        {
            "Playlist", "Spotify"
        };

        public void SkipNext(string cpId)
        {
            if (skippableTypes.Contains(CPHub.GetSelectedSourceType(cpId)))
            {
                gwClient.SkipNext("crestron", Tools.MainId, CPHub.GetSelectedRoom(cpId));
            }
            else
            {
                Tools.log?.PrintCP(cpId, "Not a skippable type: " + CPHub.GetSelectedSourceType(cpId));
            }
        }

        public void SkipPrev(string cpId)
        {
            if (skippableTypes.Contains(CPHub.GetSelectedSourceType(cpId)))
            {
                gwClient.SkipPrev("crestron", Tools.MainId, CPHub.GetSelectedRoom(cpId));
            }
            else
            {
                Tools.log?.PrintCP(cpId, "Not a skippable type: " + CPHub.GetSelectedSourceType(cpId));
            }
        }
        #endregion

        #region VOLUME
        /// <summary>
        /// Per-room volume store holding the level text and mute state.
        /// </summary>
        readonly Volume volume = new Volume();

        /// <summary>
        /// Handler for volume subscription message from gateway. Stores volume and executes all actions associated with it
        /// next
        /// </summary>
        /// <param name="room">Room name of the parsed response from gateway</param>
        void VolumeReceived(string room)
        {
            // Remove invalid keys
            if (string.IsNullOrEmpty(room)) return;
            if (!roomData.ContainsKey(room))
            {
                Tools.log?.Print("Volume", "Received response for room that is not in room data");
                volume.Remove(room);
                return;
            }

            if (initializing)
            {
                roomData[room].VolumeSubscribed = true;
                return;
            }

            for (int i = 0; i < CPHub.Count(); i++)
            {
                var cpId = CPHub.GetId(i);
                // Volume changes reach control points whose source or listening room it is;
                // VolumeUpdate decides which room's values to show.
                if (CPHub.GetSelectedRoom(cpId) == room || CPHub.GetSelectedListeningRoom(cpId) == room)
                {
                    VolumeUpdate(cpId);
                }
            }
        }

        /// <summary>
        /// A control point with a listening room shows that room's volume and mute, or "..." when
        /// either that room or its source room is in standby. Without a listening room, the source
        /// room's values are shown.
        /// </summary>
        void VolumeUpdate(string cpId)
        {
            var mainRoom = CPHub.GetSelectedRoom(cpId);
            var listeningRoom = CPHub.GetSelectedListeningRoom(cpId);

            if (listeningRoom.Length > 0 && product.GetStandbyState(listeningRoom))
            {
                CPHub.SetVolumeStatus(cpId, "...");
                CPHub.SetMuteStatus(cpId, false);
                return;
            }

            if (listeningRoom.Length > 0 && product.GetStandbyState(mainRoom))
            {
                CPHub.SetVolumeStatus(cpId, "...");
                CPHub.SetMuteStatus(cpId, false);
                return;
            }

            if (listeningRoom.Length > 0)
            {
                CPHub.SetVolumeStatus(cpId, volume.GetVolume(listeningRoom));
                CPHub.SetMuteStatus(cpId, volume.GetMuteState(listeningRoom));
            }
            else
            {
                CPHub.SetVolumeStatus(cpId, volume.GetVolume(mainRoom));
                CPHub.SetMuteStatus(cpId, volume.GetMuteState(mainRoom));
            }
        }

        /// <summary>
        /// vol goes unchanged to the listening room, or the selected room when there is none; a
        /// muted room is unmuted after the level is sent.
        /// </summary>
        public void VolumeAbs(string cpId, int vol)
        {
            var room = CPHub.GetSelectedListeningRoom(cpId).Length > 0 ? CPHub.GetSelectedListeningRoom(cpId) : CPHub.GetSelectedRoom(cpId);

            gwClient.SetVolume("crestron", Tools.MainId, room, vol);

            if (volume.GetMuteState(room))
            {
                gwClient.SetMute("crestron", Tools.MainId, room, false);
            }
        }

        /// <summary>
        /// Sends one step at once, then a pool task repeats it every 250 ms until the control
        /// point's volume token is cancelled. ResetVolumeTokenSource runs before the token is
        /// taken, and VolumeStop calls it as well. Holding for one second gives one step now and
        /// about three or four from the ramp.
        /// </summary>
        public void VolumeDec(string cpId)
        {
            CPHub.ResetVolumeTokenSource(cpId);
            var ct = CPHub.GetVolumeToken(cpId);

            var room = CPHub.GetSelectedListeningRoom(cpId).Length > 0 ? CPHub.GetSelectedListeningRoom(cpId) : CPHub.GetSelectedRoom(cpId);

            gwClient.VolumeDec("crestron", Tools.MainId, room);

            if (volume.GetMuteState(room))
            {
                gwClient.SetMute("crestron", Tools.MainId, room, false);
            }

            Task.Run(() => VolumeRampDown(cpId, ct));
        }

        void VolumeRampDown(string cpId, CancellationToken ct)
        {
            Thread.Sleep(250);

            // The target room is read again after the first delay, so a room change within those
            // 250 ms moves the ramp to the new room.
            var room = CPHub.GetSelectedListeningRoom(cpId).Length > 0 ? CPHub.GetSelectedListeningRoom(cpId) : CPHub.GetSelectedRoom(cpId);

            while (!ct.IsCancellationRequested)
            {
                gwClient.VolumeDec("crestron", Tools.MainId, room);
                Thread.Sleep(250);
            }
        }

        /// <summary>
        /// Same pattern as VolumeDec, stepping up instead of down.
        /// </summary>
        public void VolumeInc(string cpId)
        {
            CPHub.ResetVolumeTokenSource(cpId);
            var ct = CPHub.GetVolumeToken(cpId);

            var room = CPHub.GetSelectedListeningRoom(cpId).Length > 0 ? CPHub.GetSelectedListeningRoom(cpId) : CPHub.GetSelectedRoom(cpId);

            gwClient.VolumeInc("crestron", Tools.MainId, room);

            if (volume.GetMuteState(room))
            {
                gwClient.SetMute("crestron", Tools.MainId, room, false);
            }

            Task.Run(() => VolumeRampUp(cpId, ct));
        }

        void VolumeRampUp(string cpId, CancellationToken ct)
        {
            Thread.Sleep(250);

            var room = CPHub.GetSelectedListeningRoom(cpId).Length > 0 ? CPHub.GetSelectedListeningRoom(cpId) : CPHub.GetSelectedRoom(cpId);

            while (!ct.IsCancellationRequested)
            {
                gwClient.VolumeInc("crestron", Tools.MainId, room);
                Thread.Sleep(250);
            }
        }

        public void VolumeStop(string cpId)
        {
            Tools.log?.Print(cpId, "Stopping volume ramping");
            CPHub.ResetVolumeTokenSource(cpId);
        }

        /// <summary>
        /// Sends the inverse of the stored mute state to the listening room, or the selected room
        /// when there is none.
        /// </summary>
        public void MuteToggle(string cpId)
        {
            var room = CPHub.GetSelectedListeningRoom(cpId).Length > 0 ? CPHub.GetSelectedListeningRoom(cpId) : CPHub.GetSelectedRoom(cpId);
            var muteState = volume.GetMuteState(room);
            gwClient.SetMute("crestron", Tools.MainId, room, !muteState);
        }
        #endregion

        #region DRIVER
        public event EventHandler<DigitalEventArgs> DriverStatus;

        public bool GetDriverStatus()
        {
            return driverStatus;
        }

        /// <summary>
        /// Static, so every driver instance shares it. Enable sets it true, Initialize false, and
        /// ResetDriver sets it to its argument; error and refresh resets pass true.
        /// </summary>
        static bool driverStatus = false;

        public void SetDriverStatus(bool val)
        {
            driverStatus = val;
            DriverStatus?.Invoke(this, new DigitalEventArgs(val));
        }

        public event EventHandler<DigitalEventArgs> GatewayConnectionStatus;
        public void SetGatewayConnectionStatus(bool val)
        {
            GatewayConnectionStatus?.Invoke(this, new DigitalEventArgs(val));
        }
        #endregion

        #region ROOMDATA
        /// <summary>
        /// Keyed by room name as listed in the topology. TopologyUpdate adds rooms, RemoveRoom and
        /// Reset drop them, and every *Received handler ignores rooms not present here.
        /// </summary>
        readonly Dictionary<string, RoomData> roomData = new Dictionary<string, RoomData>();
        #endregion

        #region CONSTRUCTOR
        public PeldevioDriver()
        {

        }
        #endregion

        #region DRIVERREGISTRATION
        public event EventHandler<DriverRegisterEventArgs> DriverRegistered;
        public bool Registered
        {
            get
            {
                return registered;
            }
            // Each set raises DriverRegistered, even when the value is unchanged.
            set
            {
                registered = value;
                DriverRegistered?.Invoke(this, new DriverRegisterEventArgs(registered));
            }
        }

        /// <summary>
        /// Any nonzero value creates a logger and zero does nothing. It has to run before
        /// Initialize, which switches on logging in each component only when Tools.log is already
        /// set.
        /// </summary>
        public void SetLogging(int logging)
        {
            if (Convert.ToBoolean(logging)) Tools.log = new Log();
        }

        public void Register()
        {
            Tools.log?.WhiteSpace();
            Tools.log?.Print("Registering driver module...");

            DriverHub.AddDriver(this);
        }

        /// <summary>
        /// Blocks the calling thread for 2 s, logs, then blocks 4 s more.
        /// </summary>
        public void AwaitModuleRegistration()
        {
            CrestronEnvironment.Sleep(2000);

            Tools.log?.Print("Waiting for control points and service modules to register...");
            CrestronEnvironment.Sleep(4000);
        }
        #endregion EOF DRIVERREGISTRATION

        #region INITIALISATION
        readonly GatewayDiscovery gwDiscovery = new GatewayDiscovery();

        /// <summary>
        /// Initialises base discovery and handlers for Peldevio Driver module
        /// to be called from SIMPL+
        /// </summary>
        /// <param name="paramIP">Discovery IP address parameter</param>
        /// <param name="paramPort">Discovery port parameter</param>
        /// <param name="maxRooms">Maximum number of rooms that the room list and volume lists should be able to display</param>
        /// <param name="maxSources">Maximum number of sources that the source button list can display</param>
        public void Initialize(
            string paramIP,
            string paramPort,
            int maxRooms,
            int maxSources)
        {
            Tools.log?.Print("Initialising driver...");
            Tools.log?.Print("Currently " + CPHub.Count() + " control points registered in the system");

            // The client sends replies to GatewayReceiveCallback and connection changes to
            // GatewayClientStatusChangedCallback. It must exist before the services and Reset,
            // which both use it.
            gwClient = new GatewayClient(GatewayReceiveCallback, GatewayClientStatusChangedCallback);

            if (Tools.log != null)
            {
                gwClient.EnableLogging();
                gwDiscovery.EnableLogging();
                topology.EnableLogging();
                product.EnableLogging();
                volume.EnableLogging();
                transport.EnableLogging();
                metadata.EnableLogging();
                queue.EnableLogging();
                sources.EnableLogging();
                pins.EnableLogging();
                services.EnableLogging();
                seek.EnableLogging();
            }

            this.paramIP = paramIP;
            this.paramPort = paramPort;

            MaxRooms = maxRooms;
            MaxSources = maxSources;

            // The service modules share the same gateway client; GatewayReceiveCallback sends them
            // replies whose tags start with "airable" or "tidal".
            airableService = new AirableService(gwClient);
            CPHub.Airable.LinkModules();

            tidalService = new TidalService(gwClient);
            CPHub.Tidal.LinkModules();
            CrestronConsole.PrintLine("Finshing linking");
            // Reset clears earlier state and blanks all control points; both status outputs are
            // then forced off before Enable starts discovery.
            Reset();
            SetDriverStatus(false);
            SetGatewayConnectionStatus(false);

            Tools.log?.Print("Finished initialising!");

            Enable();
        }

        public void SetSourceImageURIs(string defaultSource, string analogSource, string spdifSource, string toslinkSource, string hdmiSource)
        {
            defaultSourceImageUri = defaultSource;
            // An empty specific image falls back to the default; for example an empty spdifSource
            // makes SPDIF inputs show defaultSource.
            analogSourceImageUri = analogSource.Length > 0 ? analogSource : defaultSource;
            spdifSourceImageUri = spdifSource.Length > 0 ? spdifSource : defaultSource;
            toslinkSourceImageUri = toslinkSource.Length > 0 ? toslinkSource : defaultSource;
            hdmiSourceImageUri = hdmiSource.Length > 0 ? hdmiSource : defaultSource;
        }

        /// <summary>
        /// When the driver status is on, this disables the driver: any pending re-enable is
        /// cancelled and ResetDriver(false) turns the status off. Otherwise it runs Enable.
        /// </summary>
        public void DriverToggle()
        {
            Tools.log?.Print(string.Format("Toggling driver -- current state: {0} -- (enabling={1}, disabling={2})", GetDriverStatus(), enabling, disabling));

            if (GetDriverStatus())
            {
                if (disabling)
                {
                    Tools.log?.Print("Attempted to disable driver but disable is already in progress");
                    return;
                }

                CancelErrorAutomaticReenable();
                errorState = false;
                ResetDriver(false);
            }
            else
            {
                Enable();
            }
        }

        /// <summary>
        /// refreshing makes the reset path call Enable again, either directly in ResetDriver when
        /// the client is not connected, or in the disconnect callback.
        /// </summary>
        public void DriverRefresh()
        {
            Tools.log?.Print("Refreshing driver...");

            if (errorState)
            {
                CancelErrorAutomaticReenable();
            }

            refreshing = true;
            ResetDriver(true);
        }

        /// <summary>
        /// Runs discovery synchronously while holding enableLock. On success it starts the 5 s
        /// connect timeout and connects, and GatewayClientStatusChangedCallback carries the
        /// start-up on. enabling stays true until the topology is ready or an error or reset clears
        /// it.
        /// </summary>
        public void Enable()
        {
            Tools.log?.Print(string.Format("enabling={0} -- disabling={1}", enabling, disabling));

            // Checked outside the lock so a call made while another enable holds it returns at
            // once, and again inside, so of two concurrent calls only the first goes on.
            if (enabling || disabling) return;

            lock (enableLock)
            {
                if (enabling || disabling) return;
                enabling = true;
                SetDriverStatus(true);

                Tools.log?.WhiteSpace();
                Tools.log?.PrintRaw("==========================================================================");
                Tools.log?.Print("Enabling driver...");
                Tools.log?.Print("Beginnning discovery...");
                CPHub.SetHeaderStatus("Searching for Gateway API...");
                CPHub.SetSubHeaderStatus("");

                // Begin returns a result code once discovery ends, and enableLock is held
                // meanwhile; ResetDriver stops an active discovery before it waits for that lock.
                var result = gwDiscovery.Begin(paramIP, paramPort, GATEWAY_TYPE.ANY);

                if (result == DISCOVERY_RESULT_CODES.DISCOVERY_SUCCESS)
                {
                    Tools.log?.Print("Discovery successful");
                    gwDiscovery.Stop();

                    // The timeout is created before Connect, so a connection that never reports
                    // success raises GATEWAY_CONNECTION_FAILED_ERROR after 5 s.
                    connectTimeout = new Timeout(5, DRIVER_ERROR_CODES.GATEWAY_CONNECTION_FAILED_ERROR, ErrorOccurred);
                    gatewayIP = gwDiscovery.GatewayIP;
                    gwClient.Connect(gatewayIP, gwDiscovery.GatewayPort, gwDiscovery.OnDevice);
                }
                else if (result == DISCOVERY_RESULT_CODES.DISCOVERY_CANCELLED)
                {
                    Tools.log?.Print("Discovery cancelled - error response: " + result.ToString());
                }
                else
                {
                    Tools.log?.Print("ERROR: discovery failed - error response: " + result.ToString());
                    gwDiscovery.Stop();
                    ErrorOccurred(DRIVER_ERROR_CODES.DISCOVERY_FAILED_ERROR);
                }
            }
        }

        /// <summary>
        /// Disables the driver and sets the reported status to driverStatus. If the gateway is
        /// connected, it destroys sessions, disables the client and leaves the data reset to
        /// GatewayClientStatusChangedCallback; otherwise Reset runs here, then Enable if a refresh
        /// asked for it.
        /// </summary>
        public void ResetDriver(bool driverStatus)
        {
            if (disabling)
            {
                Tools.log?.Print("Attempted to disable driver but disable already in progress");
                return;
            }

            // An active discovery is stopped before the lock is taken, because Enable holds the
            // lock while discovery runs.
            if (gwDiscovery.Active)
            {
                gwDiscovery.Stop();
            }

            lock (enableLock)
            {
                // A driver whose status is already off is left alone, so after ResetDriver(false)
                // later resets do nothing until Enable turns the status on again.
                if (!GetDriverStatus())
                {
                    Tools.log?.Print("Attempted to disable but driver is already in an inactive state");
                    return;
                }

                Tools.log?.Print("Disabling driver...");
                // disabling stays true until Reset clears it, here or in the disconnect callback,
                // and blocks Enable and further resets meanwhile.
                disabling = true;

                startupTimeout?.Cancel();
                SetDriverStatus(driverStatus);

                if (gwClient.Connected)
                {
                    DestroyAllSessions();
                    gwClient.Disable();
                    return;
                }

                // refreshing is read before Reset, which clears it.
                var wasRefreshing = refreshing;
                Reset();

                if (wasRefreshing)
                {
                    Enable();
                }
            }
        }

        /// <summary>
        /// Sends a destroy for each stored session tag and id, then clears the local store without
        /// waiting for the replies.
        /// </summary>
        void DestroyAllSessions()
        {
            var count = Tools.session.Count();
            for (int i = 0; i < count; i++)
            {
                var tag = Tools.session.GetTagByIndex(i);
                var id = Tools.session.GetId(tag);
                gwClient.SessionDestroy(tag, id);
            }

            Tools.session.Clear();
        }

        /// <summary>
        /// Routes by tag: exactly "crestron" goes to the driver's own handlers, tags starting with
        /// "airable" or "tidal" go to those services, and anything else is only logged.
        /// </summary>
        private void GatewayReceiveCallback(JObject incoming, string tag, string requestPath)
        {
            if (tag == "crestron")
            {
                MainReceived(incoming, requestPath);
            }
            else if (tag.StartsWith("airable"))
            {
                airableService.Received(incoming, requestPath, tag);
            }
            else if (tag.StartsWith("tidal"))
            {
                tidalService.Received(incoming, requestPath, tag);
            }
            else
            {
                Tools.log?.Print("Received communication containing tag with no defined action: " + incoming);
            }
        }

        /// <summary>
        /// Each status path stores the message in its endpoint store first; StoreState returns the
        /// room name that the matching *Received handler works on.
        /// </summary>
        void MainReceived(JObject incoming, string requestPath)
        {
            switch (requestPath)
            {
                // VERSION
                case "/V2/api/version":
                    CheckVersion(incoming);
                    break;
                // SESSION
                case "/session/create":
                    SessionCreateReceived(Tools.session.StoreSessionInfo(incoming));
                    break;
                case "/session/destroy":
                    SessionDestroyReceived(incoming);
                    break;
                // TOPOLOGY
                case "/V2/topology/status":
                    TopologyReceived(incoming);
                    break;
                // PRODUCT
                case "/V2/product/status":
                    ProductReceived(product.StoreState(incoming));
                    break;
                // METADATA
                case "/V2/metadata/status":
                    MetadataReceived(metadata.StoreState(incoming));
                    break;
                // SOURCES 
                case "/V2/sources/status":
                    SourcesReceived(sources.StoreState(incoming));
                    break;
                // TRANSPORT
                case "/V2/transport/status":
                    TransportReceived(transport.StoreState(incoming));
                    break;
                // VOLUME
                case "/V2/volume/status":
                    VolumeReceived(volume.StoreState(incoming));
                    break;
                // QUEUE
                case "/V2/queue/status":
                    QueueReceived(queue.StoreState(incoming));
                    break;
                // PINS
                case "/V2/pins/status":
                    PinsReceived(pins.StoreState(incoming));
                    break;
                // SERVICES
                case "/V2/services/status":
                    ServicesReceived(services.StoreState(incoming));
                    break;
                // SEEK
                case "/V2/seek/status":
                    SeekReceived(seek.StoreState(incoming));
                    break;
                // DEFAULT
                default:
                    Tools.log?.Print("Received communication with no defined action: " + incoming.ToString(Newtonsoft.Json.Formatting.None));
                    break;
            }
        }

        /// <summary>
        /// Compared with the gateway's reported version by Tools.CompareVersion in CheckVersion.
        /// </summary>
        const string minimumGatewayVersion = "4.1.28";

        /// <summary>
        /// The reply must hold data.currentVersion and data.onDevice. A newer gateway, such as
        /// 4.2.0, creates the session with a warning; an equal one creates it quietly; an older
        /// one, such as 4.0.50, raises INCORRECT_GATEWAY_VERSION_ERROR. The session reply then
        /// leads to the topology subscription.
        /// </summary>
        void CheckVersion(JObject incoming)
        {
            var gatewayVersion = incoming["data"]["currentVersion"].ToString();
            var onDevice = incoming["data"]["onDevice"].ToString();

            Tools.log?.Print("Gateway in use has version: " + gatewayVersion);
            Tools.log?.Print("Gateway is on-device: " + onDevice);
            Tools.log?.Print("Peldevio Driver has a target version: " + minimumGatewayVersion);

            int comparison = Tools.CompareVersion(gatewayVersion, minimumGatewayVersion);

            if (comparison > 0)
            {
                Tools.log?.Print("Warning: Version of gateway exceeds the target version of this program. Please update Crestron program with the most recent version of Peldevio Driver.");
                gwClient.SessionCreate("crestron");
            }
            else if (comparison < 0)
            {
                Tools.log?.Print("Error: version of gateway is outdated. Please update gateway.");
                ErrorOccurred(DRIVER_ERROR_CODES.INCORRECT_GATEWAY_VERSION_ERROR);
            }
            else
            {
                Tools.log?.Print("Matches target gateway version. Creating session...");
                gwClient.SessionCreate("crestron");
            }
        }

        /// <summary>
        /// Only the "crestron" session starts the topology subscription; other tags are logged.
        /// </summary>
        void SessionCreateReceived(string tag)
        {
            if (tag == "crestron")
            {
                SubscribeTopologyStatus();
            }
            else
            {
                Tools.log?.Print("Unknown session creation received: " + tag);
            }
        }

        void SessionDestroyReceived(JObject incoming)
        {
            Tools.log?.Print("Session destroy message received: " + incoming.ToString(Newtonsoft.Json.Formatting.None));
        }

        /// <summary>
        /// Callback to handle changes to gateway client connection status
        /// </summary>
        /// <param name="connectionStatus">The connection status that the gateway client is reporting</param>
        void GatewayClientStatusChangedCallback(bool connectionStatus)
        {
            Tools.log?.Print("Gateway client status changed. Connection status > " + connectionStatus);
            SetGatewayConnectionStatus(connectionStatus);

            if (connectionStatus)
            {
                // On connect, the connect timeout is cancelled and a 20 s startup timeout begins;
                // only a finished topology update cancels it, so the whole start-up after
                // connecting must finish within that time.
                connectTimeout.Cancel();

                Tools.log?.Print("Gateway connection estabilished");
                SetGatewayConnectionStatus(true);
                CPHub.SetHeaderStatus("Loading...");

                startupTimeout = new Timeout(20, DRIVER_ERROR_CODES.STARTUP_FAILED_ERROR, ErrorOccurred);
                gwClient.GetApiVersion("crestron");
            }
            else
            {
                // On disconnect each control point's room UDN is kept, so the first topology after
                // reconnecting can select the same room again.
                cpDisconnectionTargets.Clear();
                for (int i = 0; i < CPHub.Count(); i++)
                {
                    var cpId = CPHub.GetId(i);
                    if (!string.IsNullOrEmpty(CPHub.GetSelectedRoom(cpId)))
                    {
                        var udn = CPHub.GetReselectionUdn(cpId);
                        cpDisconnectionTargets.Add(cpId, udn);
                    }
                }

                // Disconnect unexpected
                if (errorState)
                {
                    // In error state only the data is reset. The branches after this handle a
                    // refresh, an unexpected drop while the status is still on, and an expected
                    // disconnect after a disable, in that order.
                    Tools.log?.Print("Disconnected whilst in error state");
                    Reset();
                }
                else if (refreshing)
                {
                    Reset();
                    Enable();
                }
                else if (GetDriverStatus()) // By device button press or other error
                {
                    ErrorOccurred(DRIVER_ERROR_CODES.GATEWAY_DISCONNECTED_ERROR);
                }
                else // Disconnect expected
                {
                    Reset();
                }
            }
        }

        /// <summary>
        /// Reset all program data in the currently running driver, or prepare if driver has not yet been intialized
        /// </summary>
        public void Reset()
        {
            Tools.log?.Print("Resetting program data...");

            Tools.session.Clear();
            ResetRoomList();

            // Every room's LPEC connection is closed before roomData is cleared.
            for (int i = 0; i < roomData.Count(); i++)
            {
                roomData.ElementAt(i).Value.DisconnectLpec();
            }
            roomData.Clear();

            for (int i = 0; i < CPHub.Count(); i++)
            {
                ResetControlPoint(CPHub.GetId(i));
            }

            // The client is disabled here only if it still reports a connection.
            if (gwClient.Connected)
            {
                gwClient.Disable();
            }

            product.Clear();
            volume.Clear();
            transport.Clear();
            metadata.Clear();
            queue.Clear();
            sources.Clear();
            pins.Clear();
            services.Clear();
            seek.Clear();
            Tools.log?.Print("Finished resetting program data");

            // The flags are cleared last, which ends a disable in progress and lets Enable run
            // again.
            disabling = false;
            enabling = false;
            refreshing = false;
        }

        /// <summary>
        /// Passes the connection state to CPHub.Reset and resets each linked service module for
        /// that control point.
        /// </summary>
        void ResetControlPoint(string cpId)
        {
            CPHub.Reset(cpId, gwClient.Connected);

            if (CPHub.Airable.IsModuleLinked(cpId))
            {
                airableService.Reset(cpId);
            }

            if (CPHub.Tidal.IsModuleLinked(cpId))
            {
                tidalService.Reset(cpId);
            }
        }

        /// <summary>
        /// Refreshes one control point in full: the queue flag, then standby, where SetCpStandby
        /// replaces everything if the listening or source room is in standby. Otherwise sources go
        /// first, because the later metadata, transport and seek updates read the source type it
        /// sets; volume and seek follow.
        /// </summary>
        public void ControlPointUpdate(string cpId)
        {
            var room = CPHub.GetSelectedRoom(cpId);
            var listeningRoom = CPHub.GetSelectedListeningRoom(cpId);

            // Queue
            CPHub.SetQueueEmpty(cpId, queue.IsEmpty(room));

            // Standby
            if (listeningRoom.Length > 0 && product.GetStandbyState(listeningRoom))
            {
                SetCpStandby(cpId);
                return;
            }
            else if (product.GetStandbyState(room))
            {
                SetCpStandby(cpId);
                return;
            }
            else
            {
                CPHub.SetStandbyStatus(cpId, true);
            }

            // Sources
            SourcesUpdate(cpId);

            // Metadata
            MetadataUpdate(cpId);

            // Transport
            TransportUpdate(cpId);

            // Volume
            VolumeUpdate(cpId);

            // Seek
            SeekUpdate(cpId);
        }
        #endregion
    }
}
