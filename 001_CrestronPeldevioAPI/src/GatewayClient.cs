using System;
using WebSocketSharp;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Crestron.PeldevioAPI
{
    /// <summary>
    /// Handling websocket communication to the gateway.
    /// </summary>
    public class GatewayClient
    {
        // Request paths
        const string apiVersionRP = "/V2/api/version";
        const string metadataRP = "/V2/metadata/status";
        const string pinsRP = "/V2/pins/status";
        const string productRP = "/V2/product/status";
        const string queueRP = "/V2/queue/status";
        const string seekRP = "/V2/seek/status";
        const string servicesRP = "/V2/services/status";
        const string mediaListRP = "/media/list";
        const string sessionCreateRP = "/session/create";
        const string sessionDestroyRP = "/session/destroy";
        const string sourcesRP = "/V2/sources/status";
        const string sourcesSetSourceBySystemNameRP = "/V2/sources/set_source_by_system_name";
        const string topologyRP = "/V2/topology/status";
        const string transportRP = "/V2/transport/status";
        const string transportPlayRP = "/V2/transport/play";
        const string transportPauseRP = "/V2/transport/pause";
        const string transportSetShuffleRP = "/V2/transport/set_shuffle";
        const string transportSetRepeatRP = "/V2/transport/set_repeat";
        const string transportSkipTrackRP = "/V2/transport/skip_track";
        const string volumeRP = "/V2/volume/status";
        const string volumeSetVolRP = "/V2/volume/set_vol";
        const string volumeStepVolRP = "/V2/volume/step_vol";
        const string volumeSetMuteRP = "/V2/volume/set_mute";
        const string mediaActionsRP = "/media/actions";
        const string mediaBrowseRP = "/media/browse";
        const string mediaFavouriteRP = "/media/favourite";
        const string mediaMatchRP = "/media/match";
        const string roomSelectRP = "/room/select";

        /// <summary>
        /// Each request class is serialized as-is by JsonConvert, so every property name becomes a
        /// JSON key. Keep the lowercase and snake_case spellings exactly, or the gateway will not
        /// see the field.
        /// </summary>
        class ApiVersionRequest
        {
            public string requestPath { get; set; }
            public string tag { get; set; }

            /// <summary>
            /// The tag is echoed back in the response, and WsClient_OnMessage hands it to the
            /// receive callback so replies can be matched to requests.
            /// </summary>
            public ApiVersionRequest(string Tag)
            {
                requestPath = apiVersionRP;
                tag = Tag;
            }
        }

        class MetadataStatusRequest
        {
            public string requestPath { get; set; }
            public string tag { get; set; }
            public string session { get; set; }
            public string room { get; set; }
            /// <summary>
            /// Update 1 asks the gateway to hold the reply until something changes. Update 0 asks
            /// for the current state immediately.
            /// </summary>
            public int update { get; set; }

            public MetadataStatusRequest(string Tag, string Session, string Room, int Update)
            {
                requestPath = metadataRP;
                tag = Tag;
                session = Session;
                room = Room;
                update = Update;
            }
        }

        class PinsStatusRequest
        {
            public string requestPath { get; set; }
            public string tag { get; set; }
            public string session { get; set; }
            public string room { get; set; }
            public int update { get; set; }

            public PinsStatusRequest(string Tag, string Session, string Room, int Update)
            {
                requestPath = pinsRP;
                tag = Tag;
                session = Session;
                room = Room;
                update = Update;
            }
        }

        class SetPinRequest
        {
            public string requestPath { get; set; }
            public string tag { get; set; }
            public string session { get; set; }
            public string room { get; set; }
            public int pin_index { get; set; }
            public string media_id { get; set; }

            public SetPinRequest(string Tag, string Session, string Room, int PinIndex, string MediaId)
            {
                // This path is written inline rather than held in a constant like the others. The
                // value sent is the same either way.
                requestPath = "/V2/pins/set";
                tag = Tag;
                session = Session;
                room = Room;
                pin_index = PinIndex;
                media_id = MediaId;
            }
        }

        class ProductStatusRequest
        {
            public string requestPath { get; set; }
            public string tag { get; set; }
            public string session { get; set; }
            public string room { get; set; }
            public int update { get; set; }

            public ProductStatusRequest(string Tag, string Session, string Room, int Update)
            {
                requestPath = productRP;
                tag = Tag;
                session = Session;
                room = Room;
                update = Update;
            }
        }

        class SetStandbyRequest
        {
            public string requestPath { get; set; }
            public string session { get; set; }
            public string tag { get; set; }
            public string room { get; set; }
            public bool standby { get; set; }

            public SetStandbyRequest(string Tag, string Session, string Room, bool Standby)
            {
                requestPath = "/V2/product/set_standby";
                session = Session;
                tag = Tag;
                room = Room;
                standby = Standby;
            }
        }

        class QueueStatusRequest
        {
            public string requestPath { get; set; }
            public string tag { get; set; }
            public string session { get; set; }
            public string room { get; set; }
            public int update { get; set; }

            public QueueStatusRequest(string Tag, string Session, string Room, int Update)
            {
                requestPath = queueRP;
                tag = Tag;
                session = Session;
                room = Room;
                update = Update;
            }
        }

        class SeekStatusRequest
        {
            public string requestPath { get; set; }
            public string tag { get; set; }
            public string session { get; set; }
            public string room { get; set; }
            public int update { get; set; }

            public SeekStatusRequest(string Tag, string Session, string Room, int Update)
            {
                requestPath = seekRP;
                tag = Tag;
                session = Session;
                room = Room;
                update = Update;
            }
        }

        class SetPositionRequest
        {
            public string requestPath { get; set; }
            public string tag { get; set; }
            public string session { get; set; }
            public string room { get; set; }
            public int position { get; set; }

            public SetPositionRequest(string Tag, string Session, string Room, int Position)
            {
                requestPath = "/V2/seek/set_position";
                tag = Tag;
                session = Session;
                room = Room;
                position = Position;
            }
        }

        class ServicesStatusRequest
        {
            public string requestPath { get; set; }
            public string tag { get; set; }
            public string session { get; set; }
            public string room { get; set; }
            public int update { get; set; }

            public ServicesStatusRequest(string Tag, string Session, string Room, int Update)
            {
                requestPath = servicesRP;
                tag = Tag;
                session = Session;
                room = Room;
                update = Update;
            }
        }

        class MediaListRequest
        {
            public string requestPath { get; set; }
            public string tag { get; set; }
            public string session { get; set; }
            public string media_id { get; set; }
            /// <summary>
            /// The @ prefix only escapes the C# keyword. The serialized JSON key is "class".
            /// </summary>
            public string @class { get; set; }
            public int index { get; set; }
            public int count { get; set; }

            public MediaListRequest(string Tag, string Session, string MediaId, string Class, int Index, int Count)
            {
                requestPath = mediaListRP;
                tag = Tag;
                session = Session;
                media_id = MediaId;
                @class = Class;
                index = Index;
                count = Count;
            }
        }

        class SessionCreateRequest
        {
            public string requestPath { get; set; }
            public string tag { get; set; }

            public SessionCreateRequest(string Tag)
            {
                requestPath = sessionCreateRP;
                tag = Tag;
            }
        }

        class SessionDestroyRequest
        {
            public string requestPath { get; set; }
            public string tag { get; set; }
            public string session { get; set; }

            public SessionDestroyRequest(string Tag, string Session)
            {
                requestPath = sessionDestroyRP;
                tag = Tag;
                session = Session;
            }
        }

        class SourcesStatusRequest
        {
            public string requestPath { get; set; }
            public string tag { get; set; }
            public string session { get; set; }
            public string room { get; set; }
            public int update { get; set; }

            public SourcesStatusRequest(string Tag, string Session, string Room, int Update)
            {
                requestPath = sourcesRP;
                tag = Tag;
                session = Session;
                room = Room;
                update = Update;
            }
        }

        class SetSourceBySystemNameRequest
        {
            public string requestPath { get; set; }
            public string tag { get; set; }
            public string session { get; set; }
            public string room { get; set; }
            public string system_name { get; set; }

            public SetSourceBySystemNameRequest(string Tag, string Session, string Room, string SystemName)
            {
                requestPath = sourcesSetSourceBySystemNameRP;
                tag = Tag;
                session = Session;
                room = Room;
                system_name = SystemName;
            }
        }

        /// <summary>
        /// Topology covers the whole system, so unlike the other status requests it carries no room
        /// field.
        /// </summary>
        class TopologyRequest
        {
            public string requestPath { get; set; }
            public string tag { get; set; }
            public string session { get; set; }
            public int update { get; set; }

            public TopologyRequest(string Tag, string Session, int Update)
            {
                requestPath = topologyRP;
                tag = Tag;
                session = Session;
                update = Update;
            }
        }

        class TransportStatusRequest
        {
            public string requestPath { get; set; }
            public string tag { get; set; }
            public string session { get; set; }
            public string room { get; set; }
            public int update { get; set; }

            public TransportStatusRequest(string Tag, string Session, string Room, int Update)
            {
                requestPath = transportRP;
                tag = Tag;
                session = Session;
                room = Room;
                update = Update;
            }
        }

        class PlayRequest
        {
            public string requestPath { get; set; }
            public string tag { get; set; }
            public string session { get; set; }
            public string room { get; set; }

            public PlayRequest(string Tag, string Session, string Room)
            {
                requestPath = transportPlayRP;
                tag = Tag;
                session = Session;
                room = Room;
            }
        }

        class PauseRequest
        {
            public string requestPath { get; set; }
            public string tag { get; set; }
            public string session { get; set; }
            public string room { get; set; }

            public PauseRequest(string Tag, string Session, string Room)
            {
                requestPath = transportPauseRP;
                tag = Tag;
                session = Session;
                room = Room;
            }
        }

        class SetShuffleRequest
        {
            public string requestPath { get; set; }
            public string tag { get; set; }
            public string session { get; set; }
            public string room { get; set; }
            public bool shuffle { get; set; }

            public SetShuffleRequest(string Tag, string Session, string Room, bool Shuffle)
            {
                requestPath = transportSetShuffleRP;
                tag = Tag;
                session = Session;
                room = Room;
                shuffle = Shuffle;
            }
        }

        class SetRepeatRequest
        {
            public string requestPath { get; set; }
            public string tag { get; set; }
            public string session { get; set; }
            public string room { get; set; }
            public bool repeat { get; set; }

            public SetRepeatRequest(string Tag, string Session, string Room, bool Repeat)
            {
                requestPath = transportSetRepeatRP;
                tag = Tag;
                session = Session;
                room = Room;
                repeat = Repeat;
            }
        }

        class SkipTrackRequest
        {
            public string requestPath { get; set; }
            public string tag { get; set; }
            public string session { get; set; }
            public string room { get; set; }
            /// <summary>
            /// The sign selects the direction. SkipNext sends 1 and SkipPrev sends -1.
            /// </summary>
            public int skip_track { get; set; }

            public SkipTrackRequest(string Tag, string Session, string Room, int SkipTrack)
            {
                requestPath = transportSkipTrackRP;
                tag = Tag;
                session = Session;
                room = Room;
                skip_track = SkipTrack;
            }
        }

        class VolumeStatusRequest
        {
            public string requestPath { get; set; }
            public string tag { get; set; }
            public string session { get; set; }
            public string room { get; set; }
            public int update { get; set; }

            public VolumeStatusRequest(string Tag, string Session, string Room, int Update)
            {
                requestPath = volumeRP;
                tag = Tag;
                session = Session;
                room = Room;
                update = Update;
            }
        }

        class SetVolRequest
        {
            public string requestPath { get; set; }
            public string tag { get; set; }
            public string session { get; set; }
            public string room { get; set; }
            public int volume { get; set; }

            public SetVolRequest(string Tag, string Session, string Room, int Volume)
            {
                requestPath = volumeSetVolRP;
                tag = Tag;
                session = Session;
                room = Room;
                volume = Volume;
            }
        }

        class StepVolRequest
        {
            public string requestPath { get; set; }
            public string tag { get; set; }
            public string session { get; set; }
            public string room { get; set; }
            /// <summary>
            /// The sign selects the direction. VolumeInc sends 1 and VolumeDec sends -1.
            /// </summary>
            public int volume_step { get; set; }

            public StepVolRequest(string Tag, string Session, string Room, int VolumeStep)
            {
                requestPath = volumeStepVolRP;
                tag = Tag;
                session = Session;
                room = Room;
                volume_step = VolumeStep;
            }
        }

        class SetMuteRequest
        {
            public string requestPath { get; set; }
            public string tag { get; set; }
            public string session { get; set; }
            public string room { get; set; }
            public bool mute { get; set; }

            public SetMuteRequest(string Tag, string Session, string Room, bool Mute)
            {
                requestPath = volumeSetMuteRP;
                tag = Tag;
                session = Session;
                room = Room;
                mute = Mute;
            }
        }

        class MediaActionsRequest
        {
            public string requestPath { get; set; }
            public string tag { get; set; }
            public string session { get; set; }
            public string media_id { get; set; }
            public int index { get; set; }
            public int count { get; set; }

            public MediaActionsRequest(string Tag, string Session, string Class, int Index, int Count)
            {
                requestPath = mediaActionsRP;
                tag = Tag;
                session = Session;
                // The Class argument is sent under the media_id key. There is no class property,
                // so nothing is serialized as "class" for this request.
                media_id = Class; // "media_id" == "class" for media/actions request
                index = Index;
                count = Count;
            }
        }

        class MediaBrowseRequest
        {
            public string requestPath { get; set; }
            public string tag { get; set; }
            public string session { get; set; }
            public string media_id { get; set; }
            public int index { get; set; }
            public int count { get; set; }

            public MediaBrowseRequest(string Tag, string Session, string MediaId, int Index, int Count)
            {
                requestPath = mediaBrowseRP;
                tag = Tag;
                session = Session;
                media_id = MediaId;
                index = Index;
                count = Count;
            }
        }

        class MediaFavouriteRequest
        {
            public string requestPath { get; set; }
            public string tag { get; set; }
            public string session { get; set; }
            public string media_id { get; set; }
            public bool favourite { get; set; }

            public MediaFavouriteRequest(string Tag, string Session, string MediaId, bool Favourite)
            {
                requestPath = mediaFavouriteRP;
                tag = Tag;
                session = Session;
                media_id = MediaId;
                favourite = Favourite;
            }
        }

        class MediaMatchRequest
        {
            public string requestPath { get; set; }
            public string tag { get; set; }
            public string session { get; set; }
            public string media_id { get; set; }
            public string @class { get; set; }
            public string match { get; set; }
            public int index { get; set; }
            public int count { get; set; }

            public MediaMatchRequest(string Tag, string Session, string MediaId, string Class, string Match, int Index, int Count)
            {
                requestPath = mediaMatchRP;
                tag = Tag;
                session = Session;
                media_id = MediaId;
                @class = Class;
                match = Match;
                index = Index;
                count = Count;
            }
        }

        class RoomSelectRequest
        {
            public string requestPath { get; set; }
            public string tag { get; set; }
            public string session { get; set; }
            public string room { get; set; }
            public string media_id { get; set; }
            public string queue { get; set; }

            public RoomSelectRequest(string Tag, string Session, string Room, string MediaId, string Queue)
            {
                requestPath = roomSelectRP;
                tag = Tag;
                session = Session;
                room = Room;
                media_id = MediaId;
                queue = Queue;
            }
        }

        /// <summary>
        /// Websocket client
        /// </summary>
        WebSocketSharp.WebSocket wsClient;

        /// <summary>
        /// Pass up callback
        /// -- Arguments are:
        /// --   data
        /// --   tag
        /// --   request path
        /// </summary>
        Action<JObject, string, string> receiveCallback;

        /// <summary>
        /// Connection status event callback
        /// </summary>
        Action<bool> gatewayClientStatusChangedCallback;

        /// <summary>
        /// Logger
        /// </summary>
        Log log;

        /// <summary>
        /// Whether or not to enable polling to ensure the connection
        /// remains open and active
        /// Note: should not need to disabled. But can be, if needed
        /// </summary>
        bool enablePolling;

        /// <summary>
        /// Cancelation token source
        /// Used for exiting from polling
        /// </summary>
        CancellationTokenSource cts;

        /// <summary>
        /// Get service api version.
        /// </summary>
        /// <param name="Tag"></param>
        public void GetApiVersion(string Tag)
        {
            // Every public command below follows the same two steps: serialize a request object,
            // then pass it to Send. Send drops the request while disconnected, so a command issued
            // before OnOpen or after OnClose is never delivered.
            string request = JsonConvert.SerializeObject(new ApiVersionRequest(Tag));
            Send(request);
        }

        /// <summary>
        /// Get metadata from different active rooms.
        /// </summary>
        /// <param name="Tag">Used for mapping resposnes to requests</param>
        /// <param name="Session">Session integer</param>
        /// <param name="Room">Room name</param>
        /// <param name="Update">When set to 1, the request will hold until something needs to be updated. When set to 0 the current state is returned immediately</param>
        public void GetMetadataStatus(string Tag, string Session, string Room, int Update)
        {
            string request = JsonConvert.SerializeObject(new MetadataStatusRequest(Tag, Session, Room, Update));
            Send(request);
        }

        /// <summary>
        /// Get all pins from room
        /// </summary>
        /// <param name="Tag">Used for mapping responses to requests</param>
        /// <param name="Session">Session integer</param>
        /// <param name="Room">Room name</param>
        /// <param name="Update">When set to 1, the request will hold until something needs to be updated. When set to 0 the current state is returned immediately</param>
        public void GetPinsStatus(string Tag, string Session, string Room, int Update)
        {
            string request = JsonConvert.SerializeObject(new PinsStatusRequest(Tag, Session, Room, Update));
            Send(request);
        }

        /// <summary>
        /// Save the item specified by media_id into the given pin
        /// </summary>
        /// <param name="Tag">Used for mapping responses to requests</param>
        /// <param name="Session">Session integer</param>
        /// <param name="Room">Room name</param>
        /// <param name="PinIndex">The 1-based index of the pin to save the track to</param>
        /// <param name="MediaId">Unique media identifier</param>
        public void SetPin(string Tag, string Session, string Room, int PinIndex, string MediaId)
        {
            string request = JsonConvert.SerializeObject(new SetPinRequest(Tag, Session, Room, PinIndex, MediaId));
            Send(request);
        }

        /// <summary>
        /// Get the current product status. This corresponds to the state shown on the More->Other Products screen in BubbleUPnP and Kazoo
        /// </summary>
        /// <param name="Tag">Used for mapping responses to requests</param>
        /// <param name="Session">Session integer</param>
        /// <param name="Room">Room name</param>
        /// <param name="Update">When set to 1, the request will hold until something needs to be updated. When set to 0 the current state is returned immediately</param>
        public void GetProductStatus(string Tag, string Session, string Room, int Update)
        {
            string request = JsonConvert.SerializeObject(new ProductStatusRequest(Tag, Session, Room, Update));
            Send(request);
        }

        /// <summary>
        /// Set a device to standby
        /// </summary>
        /// <param name="Tag">Used for mapping responses to requests</param>
        /// <param name="Session">Session integer</param>
        /// <param name="Room">Room name</param>
        /// <param name="Standby">Request for device standby</param>
        public void SetStandby(string Tag, string Session, string Room, bool Standby)
        {
            string request = JsonConvert.SerializeObject(new SetStandbyRequest(Tag, Session, Room, Standby));
            Send(request);
        }
        
        /// <summary>
        /// Get the state of the play queue
        /// </summary>
        /// <param name="Tag">Used for mapping responses to requests</param>
        /// <param name="Session">Session integer</param>
        /// <param name="Room">Room name</param>
        /// <param name="Update">When set to 1, the request will hold until something needs to be updated. When set to 0 the current state is returned immediately</param>
        public void GetQueueStatus(string Tag, string Session, string Room, int Update)
        {
            string request = JsonConvert.SerializeObject(new QueueStatusRequest(Tag, Session, Room, Update));
            Send(request);
        }

        /// <summary>
        /// Get positional information for the current track
        /// </summary>
        /// <param name="Tag">Used for mapping responses to requests</param>
        /// <param name="Session">Session integer</param>
        /// <param name="Room">Room name</param>
        /// <param name="Update">When set to 1, the request will hold until something needs to be updated. When set to 0 the current state is returned immediately</param>
        public void GetSeekStatus(string Tag, string Session, string Room, int Update)
        {
            string request = JsonConvert.SerializeObject(new SeekStatusRequest(Tag, Session, Room, Update));
            Send(request);
        }

        /// <summary>
        /// Specify a track position to move to
        /// </summary>
        /// <param name="Tag">Used for mapping responses to requests</param>
        /// <param name="Session">Session integer</param>
        /// <param name="Room">Room name</param>
        /// <param name="Position">Requested position in the track</param>
        public void SetPosition(string Tag, string Session, string Room, int Position)
        {
            string request = JsonConvert.SerializeObject(new SetPositionRequest(Tag, Session, Room, Position));
            Send(request);
        }

        /// <summary>
        /// Get the 'services enabled' and 'services available' states. These correspond to the state of toggle switches shown on the More->Other Products screen in BubbleUPnP and Kazoo
        /// </summary>
        /// <param name="Tag">Used for mapping responses to requests</param>
        /// <param name="Session">Session integer</param>
        /// <param name="Room">Room name</param>
        /// <param name="Update">When set to 1, the request will hold until something needs to be updated. When set to 0 the current state is returned immediately</param>
        public void GetServicesStatus(string Tag, string Session, string Room, int Update)
        {
            string request = JsonConvert.SerializeObject(new ServicesStatusRequest(Tag, Session, Room, Update));
            Send(request);
        }

        /// <summary>
        /// Request detailed information about a media item and its children, if any. Note, if there are many children (say more than 10) then Kazoo will fetch metadata for children in batches of 10
        /// </summary>
        /// <param name="Tag">Used for mapping responses to requests</param>
        /// <param name="Session">Session integer</param>
        /// <param name="MediaId">Unique media identifier</param>
        /// <param name="Class">Category of the media item. Not required if media_id is specified, must be one of the top category classes specified above if media_id is not given</param>
        /// <param name="Index">Index of the first child. For a media list of 10 items, Index 0 would get the first to fifth items, and Index 5 would get the 6th to 10th items. Use this to select a subset of children to display in a 'windowed view'</param>
        /// <param name="Count">Number of children to include in the output</param>
        public void MediaList(string Tag, string Session, string MediaId, string Class, int Index, int Count)
        {
            string request = JsonConvert.SerializeObject(new MediaListRequest(Tag, Session, MediaId, Class, Index, Count));
            Send(request);
        }

        /// <summary>
        /// Create a session
        /// </summary>
        /// <param name="Tag">Used for mapping responses to requests</param>
        public void SessionCreate(string Tag)
        {
            string request = JsonConvert.SerializeObject(new SessionCreateRequest(Tag));
            Send(request);
        }

        /// <summary>
        /// Destroy the current session
        /// </summary>
        /// <param name="Tag">Used for mapping responses to requests</param>
        /// <param name="Session">Session integer</param>
        public void SessionDestroy(string Tag, string Session)
        {
            string request = JsonConvert.SerializeObject(new SessionDestroyRequest(Tag, Session));
            Send(request);
        }

        /// <summary>
        /// Get the selected source for the room
        /// </summary>
        /// <param name="Tag">Used for mapping responses to requests</param>
        /// <param name="Session">Session integer</param>
        /// <param name="Room">Room name</param>
        /// <param name="Update">When set to 1, the request will hold until something needs to be updated. When set to 0 the current state is returned immediately</param>
        public void GetSourcesStatus(string Tag, string Session, string Room, int Update)
        {
            string request = JsonConvert.SerializeObject(new SourcesStatusRequest(Tag, Session, Room, Update));
            Send(request);
        }

        /// <summary>
        /// Select a different audio input for the room. This may *not* be selectable if the room used as input is part of an active multiroom configuration and not yet leader
        /// </summary>
        /// <param name="Tag">Used for mapping responses to requests</param>
        /// <param name="Session">Session integer</param>
        /// <param name="Room">Room name</param>
        /// <param name="SystemName">
        /// Options are:
        /// - "Playlist"
        /// - "Radio"
        /// - "Upnp"
        /// - "Receiver"
        /// </param>
        public void SetSourceBySystemName(string Tag, string Session, string Room, string SystemName)
        {
            string request = JsonConvert.SerializeObject(new SetSourceBySystemNameRequest(Tag, Session, Room, SystemName));
            Send(request);
        }

        /// <summary>
        /// Get the current multiroom topology
        /// </summary>
        /// <param name="Tag">Used for mapping responses to requests</param>
        /// <param name="Session">Session integer</param>
        /// <param name="Update">When set to 1, the request will hold until something needs to be updated. When set to 0 the current state is returned immediately</param>
        public void GetTopologyStatus(string Tag, string Session, int Update)
        {
            string request = JsonConvert.SerializeObject(new TopologyRequest(Tag, Session, Update));
            Send(request);
        }

        /// <summary>
        /// Get the transport status. This corresponds to the play/pause/shuffle/repeat buttons shown on the blue media playback bar at the bottom of the screen in BubbleUPnP and Kazoo. Values for and buttons for transport_actions gives a hint on how the buttons should be illuminated or greyed out
        /// </summary>
        /// <param name="Tag">Used for mapping responses to requests</param>
        /// <param name="Session">Session integer</param>
        /// <param name="Room">Room name</param>
        /// <param name="Update">When set to 1, the request will hold until something needs to be updated. When set to 0 the current state is returned immediately</param>
        public void GetTransportStatus(string Tag, string Session, string Room, int Update)
        {
            string request = JsonConvert.SerializeObject(new TransportStatusRequest(Tag, Session, Room, Update));
            Send(request);
        }

        /// <summary>
        /// Play the media selected in the play queue. This is the equivalent of pressing the play button in the BubbleUPnP or Kazoo media playback bar
        /// </summary>
        /// <param name="Tag">Used for mapping responses to requests</param>
        /// <param name="Session">Session integer</param>
        /// <param name="Room">Room name</param>
        public void Play(string Tag, string Session, string Room)
        {
            string request = JsonConvert.SerializeObject(new PlayRequest(Tag, Session, Room));
            Send(request);
        }

        /// <summary>
        /// Pause the media selected in the play queue. This is the equivalent of pressing the pause button in the BubbleUPnP or Kazoo media playback bar
        /// </summary>
        /// <param name="Tag">Used for mapping responses to requests</param>
        /// <param name="Session">Session integer</param>
        /// <param name="Room">Room name</param>
        public void Pause(string Tag, string Session, string Room)
        {
            string request = JsonConvert.SerializeObject(new PauseRequest(Tag, Session, Room));
            Send(request);
        }

        /// <summary>
        /// Specify if shuffle playback should be enabled
        /// </summary>
        /// <param name="Tag">Used for mapping responses to requests</param>
        /// <param name="Session">Session integer</param>
        /// <param name="Room">Room name</param>
        /// <param name="Shuffle">Set shuffle state, "true" or "false"</param>
        public void SetShuffle(string Tag, string Session, string Room, bool Shuffle)
        {
            string request = JsonConvert.SerializeObject(new SetShuffleRequest(Tag, Session, Room, Shuffle));
            Send(request);
        }

        /// <summary>
        /// Specify if repeat playback should be enabled
        /// </summary>
        /// <param name="Session">Session integer</param>
        /// <param name="Room">Room name</param>
        /// <param name="Repeat">Set repeat state, "true" or "false"</param>
        public void SetRepeat(string Tag, string Session, string Room, bool Repeat)
        {
            string request = JsonConvert.SerializeObject(new SetRepeatRequest(Tag, Session, Room, Repeat));
            Send(request);
        }

        /// <summary>
        /// Request a skip to the next track in the play order. If shuffle is enabled then the actual track selected may not be the next track in the queue list. If repeat is enabled the the track may stay the same if the queue only has a single track in it
        /// </summary>
        /// <param name="Tag">Used for mapping responses to requests</param>
        /// <param name="Session">Session integer</param>
        /// <param name="Room">Room name</param>
        public void SkipNext(string Tag, string Session, string Room)
        {
            // The skip_track value of 1 moves forward one track in the play order.
            string request = JsonConvert.SerializeObject(new SkipTrackRequest(Tag, Session, Room, 1));
            Send(request);
        }

        /// <summary>
        /// Request a skip to the previous track in the play order. If shuffle is enabled then the actual track selected may not be the next track in the queue list. If repeat is enabled the the track may stay the same if the queue only has a single track in it
        /// </summary>
        /// <param name="Tag">Used for mapping responses to requests</param>
        /// <param name="Session">Session integer</param>
        /// <param name="Room">Room name</param>
        public void SkipPrev(string Tag, string Session, string Room)
        {
            // The skip_track value of -1 moves back one track in the play order.
            string request = JsonConvert.SerializeObject(new SkipTrackRequest(Tag, Session, Room, -1));
            Send(request);
        }

        /// <summary>
        /// Get the current volume levels and mute states
        /// </summary>
        /// <param name="Tag">Used for mapping responses to requests</param>
        /// <param name="Session">Session integer</param>
        /// <param name="Room">Room name</param>
        /// <param name="Update">When set to 1, the request will hold until something needs to be updated. When set to 0 the current state is returned immediately</param>
        public void GetVolumeStatus(string Tag, string Session, string Room, int Update)
        {
            string request = JsonConvert.SerializeObject(new VolumeStatusRequest(Tag, Session, Room, Update));
            Send(request);
        }

        /// <summary>
        /// Specify a new volume level
        /// </summary>
        /// <param name="Tag">Used for mapping responses to requests</param>
        /// <param name="Session">Session integer</param>
        /// <param name="Room">Room name</param>
        /// <param name="Volume">Requested volume level expressed as an integer between 0 and 100</param>
        public void SetVolume(string Tag, string Session, string Room, int Volume)
        {
            string request = JsonConvert.SerializeObject(new SetVolRequest(Tag, Session, Room, Volume));
            Send(request);
        }

        /// <summary>
        /// Increase the current volume
        /// </summary>
        /// <param name="Tag">Used for mapping responses to requests</param>
        /// <param name="Session">Session integer</param>
        /// <param name="Room">Room name</param>
        public void VolumeInc(string Tag, string Session, string Room)
        {
            // This steps the volume by one unit relative to the current level, not to an absolute
            // level.
            string request = JsonConvert.SerializeObject(new StepVolRequest(Tag, Session, Room, 1));
            Send(request);
        }

        /// <summary>
        /// Decrease the current volume
        /// </summary>
        /// <param name="Tag">Used for mapping responses to requests</param>
        /// <param name="Session">Session integer</param>
        /// <param name="Room">Room name</param>
        public void VolumeDec(string Tag, string Session, string Room)
        {
            string request = JsonConvert.SerializeObject(new StepVolRequest(Tag, Session, Room, -1));
            Send(request);
        }

        /// <summary>
        /// Specify desired volume mute state
        /// </summary>
        /// <param name="Tag">Used for mapping responses to requests</param>
        /// <param name="Session">Session integer</param>
        /// <param name="Room">Room name</param>
        /// <param name="Mute">Set mute state, "true" or "false"</param>
        public void SetMute(string Tag, string Session, string Room, bool Mute)
        {
            string request = JsonConvert.SerializeObject(new SetMuteRequest(Tag, Session, Room, Mute));
            Send(request);
        }

        /// <summary>
        /// Request actions for a given media category. This gives a charactersation of the playback feature set that the media object supports, such as whether it can be added to the queue and whether it is a track, a collection of medias, or a category
        /// In the bubble UPnP client app and Kazoo client app, the associated button actions are presented in a popup when the 3-dot to the right-hand side of the media object is double tapped
        /// </summary>
        /// <param name="Tag">Used for mapping responses to requests</param>
        /// <param name="Session">Session integer</param>
        /// <param name="Class">Category of the media item. Not required if media_id is specified, must be one of the top category classes specified above if media_id is not given</param>
        /// <param name="Index">Index of the first child. For a media list of 10 items, Index 0 would get the first to fifth items, and Index 5 would get the 6th to 10th items. Use this to select a subset of children to display in a 'windowed view'</param>
        /// <param name="Count">Number of children to include in the output</param>
        public void MediaActions(string Tag, string Session, string Class, int Index, int Count)
        {
            string request = JsonConvert.SerializeObject(new MediaActionsRequest(Tag, Session, Class, Index, Count));
            Send(request);
        }

        /// <summary>
        /// Directly browse into a specified media id
        /// </summary>
        /// <param name="Tag">Used for mapping responses to requests</param>
        /// <param name="Session">Session integer</param>
        /// <param name="MediaId">Unique media identifier</param>
        /// <param name="Index">Index of the first child. For a media list of 10 items, Index 0 would get the first to fifth items, and Index 5 would get the 6th to 10th items. Use this to select a subset of children to display in a 'windowed view'</param>
        /// <param name="Count">Number of children to include in the output</param>
        public void MediaBrowse(string Tag, string Session, string MediaId, int Index, int Count)
        {
            string request = JsonConvert.SerializeObject(new MediaBrowseRequest(Tag, Session, MediaId, Index, Count));
            Send(request);
        }

        /// <summary>
        /// Toggle the favourite state of a media item
        /// </summary>
        /// <param name="Tag">Used for mapping responses to requests</param>
        /// <param name="Session">Session integer</param>
        /// <param name="MediaId">Unique media identifier</param>
        /// <param name="Favourite">Specify if the specified media id should be favourited</param>
        public void MediaFavourite(string Tag, string Session, string MediaId, bool Favourite)
        {
            string request = JsonConvert.SerializeObject(new MediaFavouriteRequest(Tag, Session, MediaId, Favourite));
            Send(request);
        }

        /// <summary>
        /// Request a search match. This corresponds to the use of the search box at the top of the 'All' pages in BubbleUPnP and Kazoo Client
        /// </summary>
        /// <param name="Tag">Used for mapping responses to requests</param>
        /// <param name="Session">Session integer</param>
        /// <param name="MediaId">Unique media identifier</param>
        /// <param name="Class">Search this category rather than the top level, so "album" would mean "search only albums"</param>
        /// <param name="Match">Search string. Example: a string of "Slay" against "track" would match all tracks called e.g. "Slayer", "Slayed" etc</param>
        /// <param name="Index">Index of the first child. For a media list of 10 items, Index 0 would get the first to fifth items, and Index 5 would get the 6th to 10th items. Use this to select a subset of children to display in a 'windowed view'</param>
        /// <param name="Count">Number of children to include in the output</param>
        public void MediaMatch(string Tag, string Session, string MediaId, string Class, string Match, int Index, int Count)
        {
            string request = JsonConvert.SerializeObject(new MediaMatchRequest(Tag, Session, MediaId, Class, Match, Index, Count));
            Send(request);
        }

        /// <summary>
        /// Selects a room, either to start playback with the specified media_id added to the play queue, or to simply queue, attach or service a set of objects.
        /// </summary>
        /// <param name="Tag">Used for mapping responses to requests</param>
        /// <param name="Session">Session integer</param>
        /// <param name="Room">Room name</param>
        /// <param name="MediaId">Unique media identifier</param>
        /// <param name="Queue">
        /// Operation to perform: one of:
        ///    - "clear_and_play_all"
        ///    - "queue_all"
        ///    - "clear_and_attach"
        ///    - "attach"
        ///    - "queue_or_service"
        ///    - "clear", clears the queue
        ///    (synonym "clear_and_service")
        /// </param>
        public void RoomSelect(string Tag, string Session, string Room, string MediaId, string Queue)
        {
            string request = JsonConvert.SerializeObject(new RoomSelectRequest(Tag, Session, Room, MediaId, Queue));
            Send(request);
        }

        /// <summary>
        /// Get the connected status value
        /// </summary>
        public bool Connected
        {
            // Only the websocket open and close handlers write this value. It is false until the
            // first OnOpen.
            get;
            private set;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="ReceiveCallback"></param>
        /// <param name="GatewayClientStatusChangedCallback"></param>
        public GatewayClient(
            Action<JObject, string, string> ReceiveCallback,
            Action<bool> GatewayClientStatusChangedCallback)
        {
            // Neither callback is null-checked, so both must be non-null. They are invoked from
            // websocket-sharp event threads, not the caller's thread.
            receiveCallback = ReceiveCallback;
            gatewayClientStatusChangedCallback = GatewayClientStatusChangedCallback;
        }

        /// <summary>
        /// Enable logger
        /// </summary>
        public void EnableLogging()
        {
            // Logging stays off until this is called. Every log use below is null-conditional, so
            // an unset logger simply drops messages.
            log = new Log("GatewayClient");
        }

        /// <summary>
        /// Open the websocket connection to the gateway
        /// </summary>
        /// <param name="gatewayIp"></param>
        /// <param name="gatewayPort"></param>
        /// <param name="enablePolling"></param>
        public void Connect(string gatewayIp, int gatewayPort, bool enablePolling)
        {
            string url = string.Format("ws://{0}:{1}/", gatewayIp, gatewayPort);
            // The polling flag is stored here because it is read later, inside OnOpen, not during
            // this call.
            this.enablePolling = enablePolling;
            // Each Connect call builds a new socket and replaces the reference. An earlier socket
            // is closed without its handlers first, so its close cannot stop this connection's
            // polling or report it disconnected.
            if (wsClient != null)
            {
                wsClient.OnMessage -= WsClient_OnMessage;
                wsClient.OnOpen -= WsClient_OnOpen;
                wsClient.OnClose -= WsClient_OnClose;
                cts?.Cancel();
                wsClient.Close();
            }
            wsClient = new WebSocketSharp.WebSocket(url);
            // Handlers must be attached before Connect, or an open event raised during the
            // connection attempt would be missed.
            wsClient.OnMessage += WsClient_OnMessage;
            wsClient.OnOpen += WsClient_OnOpen;
            wsClient.OnClose += WsClient_OnClose;
            wsClient.Connect();
        }

        /// <summary>
        /// Close an open connection. If the socket was never created or is not connected, this only
        /// logs and returns.
        /// </summary>
        public void Disable()
        {
            if (wsClient == null)
            {
                log?.Print("Attempted to disable whilst websocket client is null");
                return;
            }

            if (Connected)
            {
                log?.Print("Closing websocket connection...");
                // Closing raises OnClose, which cancels polling and reports the disconnected
                // state. No status is changed here directly.
                wsClient.Close();
                return;
            }

            log?.Print("Attempted to disable whilst disconnected");
        }

        private void WsClient_OnOpen(object sender, EventArgs e)
        {
            log?.Print("Websocket connection open");
            // Connected is assigned before the callback runs, so the callback already sees the
            // client as connected and can send immediately.
            gatewayClientStatusChangedCallback(Connected = true);

            // Start polling
            cts = new CancellationTokenSource();
            // The token is captured now, so the loop is tied to this session even if cts is later
            // replaced by a new open.
            CancellationToken ct = cts.Token;
            if (enablePolling)
                Task.Run(() => this.StartPolling(ct));
        }

        private void WsClient_OnClose(object sender, CloseEventArgs e)
        {
            log?.Print("Websocket connection closed");
            // The null-conditional guards a close that arrives before any open has created a token
            // source.
            cts?.Cancel();
            // Connected is cleared before notifying, so Send refuses requests from this point on.
            gatewayClientStatusChangedCallback(Connected = false);
        }

        /// <summary>
        /// Every incoming frame is expected to be a JSON object with requestPath and tag fields.
        /// </summary>
        private void WsClient_OnMessage(object sender, MessageEventArgs e)
        {
            string incoming = e.Data;
            log?.Print("Received incoming data -- Length: " + incoming.Length + " -- Data: " + incoming);
            try
            {
                JObject response = JObject.Parse(incoming);
                // A missing requestPath or tag yields null rather than an exception, and null is
                // passed to the callback.
                string requestPath = (string)response["requestPath"];
                string tag = (string)response["tag"];
                // The callback runs inside the try, so exceptions thrown by the consumer are also
                // caught and only logged here.
                receiveCallback(response, tag, requestPath);
            }
            catch (Exception ex)
            {
                // Invalid JSON or a non-object payload ends up here. The message is dropped after
                // logging.
                log?.Print("Something went wrong - receive error: " + ex);
                log?.Print("Incoming message on error: " + incoming);
            }
        }

        /// <summary>
        /// Send a request to the gateway
        /// </summary>
        /// <param name="data"></param>
        public void Send(string data)
        {
            // While disconnected, the data is discarded with only a log line. It is not queued or
            // retried.
            if (Connected)
            {
                log?.Print("Attempting to send data: " + data);
                wsClient.Send(data);
                return;
            }

            log?.Print("Error: attempted to make gateway request while client is disconnected");
        }

        /// <summary>
        /// Starts polling the connection to ensure it stays open
        /// </summary>
        public void StartPolling(CancellationToken ct)
        {
            // Cancellation is checked only between sleeps, so the loop can run for up to ten
            // seconds after the close.
            while (!ct.IsCancellationRequested)
            {
                // Ping blocks until a pong arrives or the websocket-sharp wait time expires. It
                // returns false on failure.
                if (!wsClient.Ping())
                {
                    log?.Print("Warning: Poll response not received");
                    // Closing fires OnClose, which marks the client as disconnected. The loop then
                    // exits rather than pinging a dead socket.
                    wsClient.Close();
                    break;
                }
                // The keep-alive interval is ten seconds between the end of one ping and the start
                // of the next.
                Thread.Sleep(TimeSpan.FromSeconds(10));
            }
        }
    }
}
