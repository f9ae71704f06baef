// Stand-in for the gateway and its players: serves the websocket API of ../shared/GATEWAY.md from a
// JSON data file, computing every reply and push from that file and the requests it gets.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using System.Threading;

namespace Gateway
{
    public class GatewayServer
    {
        /// <summary>
        /// Status request paths and the endpoint of a room's state that each one reads.
        /// </summary>
        static readonly Dictionary<string, string> statusPaths = new Dictionary<string, string>
        {
            { "/V2/product/status", "product" },
            { "/V2/volume/status", "volume" },
            { "/V2/transport/status", "transport" },
            { "/V2/metadata/status", "metadata" },
            { "/V2/queue/status", "queue" },
            { "/V2/sources/status", "sources" },
            { "/V2/pins/status", "pins" },
            { "/V2/services/status", "services" },
            { "/V2/seek/status", "seek" },
        };
        const string topologyPath = "/V2/topology/status";

        /// <summary>
        /// The class prefix that each /media/match class asks for.
        /// </summary>
        static readonly Dictionary<string, string> matchClasses = new Dictionary<string, string>
        {
            { "audio.stations", "md.station." },
            { "audio.artist", "md.artist." },
            { "audio.tracks", "md.track." },
            { "audio.album", "md.album." },
            { "audio.playlist", "md.playlist." },
        };

        class Subscription
        {
            public WebSocketListener.Connection Client;
            public string Tag;
            public string Path;
            public string Room;
        }

        readonly object gate = new object();
        readonly List<Subscription> subscriptions = new List<Subscription>();
        readonly List<JObject> requests = new List<JObject>();
        readonly HashSet<WebSocketListener.Connection> answered = new HashSet<WebSocketListener.Connection>();
        JObject house;
        WebSocketListener server;
        DiscoveryResponder discovery;
        LpecPlayers players;
        int lastSession;

        /// <summary>
        /// Lines the players received over LPEC, as "room: line".
        /// </summary>
        public IReadOnlyList<string> LpecLines => players.Lines;

        public IReadOnlyList<string> LpecConnectedRooms => players.ConnectedRooms;

        /// <summary>
        /// Every request received, in order.
        /// </summary>
        public IReadOnlyList<JObject> Requests
        {
            get { lock (gate) return requests.ToArray(); }
        }

        public string Version
        {
            get { lock (gate) return (string)house["currentVersion"]; }
            set { lock (gate) house["currentVersion"] = value; }
        }

        public void Start(string address, int port, string dataFile)
        {
            house = JObject.Parse(File.ReadAllText(dataFile));
            server = new WebSocketListener(address, port, Handle, Closed);

            discovery = new DiscoveryResponder(address, port, (string)house["udn"], (bool)house["onDevice"]);
            players = new LpecPlayers(Rooms().ToDictionary(r => (string)r["location"], r => (string)r["name"]));
            Console.WriteLine("Gateway stand-in: ws://" + address + ":" + port + "/ serving " + dataFile);
        }

        public void Stop()
        {
            server?.Stop();
            discovery?.Dispose();
            players?.Dispose();
            Console.WriteLine("Gateway stand-in stopped");
        }

        /// <summary>
        /// A copy of one room's state, for checking what the requests changed.
        /// </summary>
        public JObject RoomState(string roomName)
        {
            lock (gate) return (JObject)Room(roomName)["state"].DeepClone();
        }

        public IReadOnlyList<string> RoomQueue(string roomName)
        {
            lock (gate) return Room(roomName)["queue"].Select(id => (string)id).ToList();
        }

        public JObject MediaItem(string id)
        {
            lock (gate) return (JObject)house["media"][id]?.DeepClone();
        }

        IEnumerable<JObject> Rooms()
        {
            return house["rooms"].Cast<JObject>();
        }

        JObject Room(string name)
        {
            return Rooms().FirstOrDefault(r => (string)r["name"] == name);
        }

        void Closed(WebSocketListener.Connection client)
        {
            lock (gate)
            {
                subscriptions.RemoveAll(s => s.Client == client);
                answered.Remove(client);
            }
        }

        void Handle(WebSocketListener.Connection client, string text)
        {
            JObject request = JObject.Parse(text);
            string path = (string)request["requestPath"];
            string tag = (string)request["tag"];
            string roomName = (string)request["room"];
            // websocket-sharp's client on this runtime loses a message that arrives while its
            // OnOpen handler still runs: it hands the queued message to Delegate.BeginInvoke,
            // which throws out of Connect and leaves the client deaf. The driver sends its first
            // request from that handler and then only returns from it, which took at most 40 ms
            // here with both cores busy; a first answer a second later finds the handler returned.
            bool first;
            lock (gate) first = answered.Add(client);
            if (first)
                Thread.Sleep(1000);

            Console.WriteLine("Gateway request " + path + " tag=" + tag + (roomName != null ? " room=" + roomName : "") + " " + text);

            lock (gate)
            {
                requests.Add(request);
                JObject room = roomName != null ? Room(roomName) : null;
                if (roomName != null && room == null)
                {
                    Reply(client, path, tag, null, new JObject { ["message"] = "Room not found" });
                    return;
                }

                if (path == topologyPath || (statusPaths.ContainsKey(path) && room != null))
                {
                    Subscribe(client, tag, path, roomName, (int?)request["update"] == 1);
                    Send(client, Status(path, tag, room));
                    return;
                }

                switch (path)
                {
                    case "/V2/api/version":
                        Reply(client, path, tag, null, new JObject
                        {
                            ["data"] = new JObject { ["currentVersion"] = house["currentVersion"], ["onDevice"] = house["onDevice"] }
                        });
                        return;
                    case "/session/create":
                        lastSession++;
                        Reply(client, path, tag, null, new JObject { ["session"] = lastSession.ToString() });
                        return;
                    case "/session/destroy":
                        Reply(client, path, tag, null, new JObject());
                        return;
                    case "/media/browse":
                    case "/media/list":
                        Reply(client, path, tag, null, Browse(request));
                        return;
                    case "/media/match":
                        Reply(client, path, tag, null, Match(request));
                        return;
                    case "/media/favourite":
                        JToken item = house["media"][(string)request["media_id"]];
                        if (item != null)
                        {
                            item["isFavourite"] = (bool)request["favourite"];
                            Console.WriteLine("Gateway change: " + request["media_id"] + " isFavourite=" + item["isFavourite"]);
                        }
                        Reply(client, path, tag, null, new JObject());
                        return;
                }

                if (room == null)
                {
                    Console.WriteLine("Gateway: no action for " + path);
                    return;
                }

                Reply(client, path, tag, roomName, new JObject { ["data"] = new JObject() });
                Change(room, path, request);
            }
        }

        static void Send(WebSocketListener.Connection client, JObject message)
        {
            client.Send(message.ToString(Newtonsoft.Json.Formatting.None));
        }

        void Reply(WebSocketListener.Connection client, string path, string tag, string roomName, JObject body)
        {
            body.AddFirst(new JProperty("tag", tag));
            body.AddFirst(new JProperty("requestPath", path));
            if (roomName != null)
                body["room"] = roomName;
            Send(client, body);
        }

        void Subscribe(WebSocketListener.Connection client, string tag, string path, string roomName, bool update)
        {
            subscriptions.RemoveAll(s => s.Client == client && s.Tag == tag && s.Path == path && s.Room == roomName);
            if (update)
                subscriptions.Add(new Subscription { Client = client, Tag = tag, Path = path, Room = roomName });
        }

        /// <summary>
        /// The status message of one endpoint of a room, or of the topology when room is null.
        /// </summary>
        JObject Status(string path, string tag, JObject room)
        {
            var message = new JObject { ["requestPath"] = path, ["tag"] = tag };
            if (room == null)
            {
                message["data"] = new JObject
                {
                    ["rooms"] = new JArray(Rooms().Select(r => new JObject
                    {
                        ["name"] = r["name"],
                        ["udn"] = r["udn"],
                        ["location"] = r["location"],
                        ["staticZoneReceivers"] = r["staticZoneReceivers"],
                        ["listeners"] = r["listeners"],
                    }))
                };
                return message;
            }

            message["room"] = room["name"];
            string endpoint = statusPaths[path];
            JToken state = room["state"][endpoint];
            if (endpoint == "metadata")
                message["metadata"] = state.DeepClone();
            else if (endpoint == "queue")
                message["data"] = new JObject { ["queue_length"] = ((JArray)room["queue"]).Count };
            else if (state == null)
                message["message"] = endpoint == "pins" ? "Pins endpoint not available" : "Endpoint not available";
            else
                message["data"] = state.DeepClone();
            return message;
        }

        /// <summary>
        /// Pushes each named endpoint of the room to every subscriber of it.
        /// </summary>
        void Changed(JObject room, params string[] endpoints)
        {
            foreach (string endpoint in endpoints)
            {
                Console.WriteLine("Gateway change: " + room["name"] + " " + endpoint + " " +
                    (endpoint == "queue" ? room["queue"] : room["state"][endpoint])?.ToString(Newtonsoft.Json.Formatting.None));
                string path = statusPaths.First(p => p.Value == endpoint).Key;
                foreach (Subscription s in subscriptions.Where(s => s.Path == path && s.Room == (string)room["name"]).ToList())
                    Send(s.Client, Status(path, s.Tag, room));
            }
        }

        void Change(JObject room, string path, JObject request)
        {
            JToken state = room["state"];
            switch (path)
            {
                case "/V2/volume/set_vol":
                    state["volume"]["volume"] = Math.Max(0, Math.Min(100, (int)request["volume"]));
                    Changed(room, "volume");
                    break;
                case "/V2/volume/step_vol":
                    state["volume"]["volume"] = Math.Max(0, Math.Min(100, (int)state["volume"]["volume"] + (int)request["volume_step"]));
                    Changed(room, "volume");
                    break;
                case "/V2/volume/set_mute":
                    state["volume"]["mute"] = (bool)request["mute"];
                    Changed(room, "volume");
                    break;
                case "/V2/transport/play":
                case "/V2/transport/pause":
                    state["transport"]["transport_state"] = path.EndsWith("play") ? "play" : "pause";
                    Changed(room, "transport");
                    if (path.EndsWith("play"))
                        LeaveStandby(room);
                    break;
                case "/V2/transport/set_shuffle":
                    state["transport"]["shuffle"] = (bool)request["shuffle"];
                    Changed(room, "transport");
                    break;
                case "/V2/transport/set_repeat":
                    state["transport"]["repeat"] = (bool)request["repeat"];
                    Changed(room, "transport");
                    break;
                case "/V2/transport/skip_track":
                    int last = ((JArray)room["queue"]).Count - 1;
                    room["current"] = Math.Max(0, Math.Min(last, (int)room["current"] + (int)request["skip_track"]));
                    PlayCurrent(room);
                    Changed(room, "metadata", "seek");
                    break;
                case "/V2/product/set_standby":
                    state["product"]["standby"] = (bool)request["standby"];
                    Changed(room, "product");
                    break;
                case "/V2/sources/set_source_by_system_name":
                    JToken source = state["sources"]["visible_sources"].FirstOrDefault(s => (string)s["system_name"] == (string)request["system_name"]);
                    if (source == null)
                    {
                        Console.WriteLine("Gateway: no source " + request["system_name"] + " in " + room["name"]);
                        break;
                    }
                    state["sources"]["current_source"] = source.DeepClone();
                    Changed(room, "sources");
                    LeaveStandby(room);
                    break;
                case "/V2/seek/set_position":
                    state["seek"]["elapsed"] = (int)request["position"];
                    Changed(room, "seek", "transport");
                    break;
                case "/V2/pins/set":
                    JToken pinItem = house["media"][(string)request["media_id"]];
                    if (state["pins"] == null || pinItem == null)
                        break;
                    state["pins"]["pin_list"][(int)request["pin_index"] - 1] = new JObject
                    {
                        ["id"] = request["media_id"],
                        ["name"] = pinItem["name"],
                        ["art_uri"] = pinItem["art_uri"] ?? "",
                    };
                    Changed(room, "pins");
                    break;
                case "/room/select":
                    SelectMedia(room, (string)request["media_id"], (string)request["queue"]);
                    break;
                default:
                    Console.WriteLine("Gateway: no action for " + path);
                    break;
            }
        }

        void LeaveStandby(JObject room)
        {
            if (!(bool)room["state"]["product"]["standby"])
                return;
            room["state"]["product"]["standby"] = false;
            Changed(room, "product");
        }

        /// <summary>
        /// "now" replaces the queue with the item's tracks and plays the first; "next" inserts them
        /// after the current item and "last" appends them.
        /// </summary>
        void SelectMedia(JObject room, string mediaId, string queueMode)
        {
            var ids = new List<string>();
            Leaves(mediaId, ids, new HashSet<string>());
            if (ids.Count == 0)
            {
                Console.WriteLine("Gateway: no media " + mediaId);
                return;
            }

            var queue = (JArray)room["queue"];
            bool wasEmpty = queue.Count == 0;
            if (queueMode == "now")
            {
                queue.RemoveAll();
                room["current"] = 0;
            }
            int insertAt = queueMode == "next" && !wasEmpty ? (int)room["current"] + 1 : queue.Count;
            for (int i = 0; i < ids.Count; i++)
                queue.Insert(insertAt + i, ids[i]);
            Changed(room, "queue");

            if (queueMode != "now" && !wasEmpty)
                return;

            JToken state = room["state"];
            string type = ((string)house["media"][ids[0]]["class"]).StartsWith("md.station.") ? "Radio" : "Playlist";
            JToken source = state["sources"]["visible_sources"].FirstOrDefault(s => (string)s["type"] == type);
            if (source != null)
                state["sources"]["current_source"] = source.DeepClone();
            state["transport"]["transport_state"] = "play";
            PlayCurrent(room);
            Changed(room, "sources", "metadata", "transport", "seek");
            LeaveStandby(room);
        }

        /// <summary>
        /// An item without children is played as it is; a container gives all the items below it.
        /// </summary>
        void Leaves(string id, List<string> ids, HashSet<string> seen)
        {
            JToken item = house["media"][id];
            if (item == null || !seen.Add(id))
                return;
            if (item["children"] == null)
            {
                ids.Add(id);
                return;
            }
            foreach (JToken child in item["children"])
                Leaves((string)child, ids, seen);
        }

        /// <summary>
        /// Metadata and seek follow the item at the current queue position.
        /// </summary>
        void PlayCurrent(JObject room)
        {
            var queue = (JArray)room["queue"];
            if (queue.Count == 0)
                return;
            JToken item = house["media"][(string)queue[(int)room["current"]]];
            JToken metadata = room["state"]["metadata"];
            metadata["line_1"] = item["name"];
            metadata["line_2"] = item["artist"] != null ? string.Join(", ", item["artist"].Select(a => (string)a)) : (string)item["description"] ?? "";
            metadata["line_3"] = item["album"] ?? "";
            metadata["art_uri"] = item["art_uri"] ?? "";
            JToken seek = room["state"]["seek"];
            seek["seekable"] = item["duration"] != null;
            seek["elapsed"] = 0;
            seek["duration"] = item["duration"] ?? 0;
        }

        JObject Child(string id)
        {
            var child = (JObject)house["media"][id].DeepClone();
            child.Remove("children");
            child.AddFirst(new JProperty("id", id));
            return child;
        }

        static JObject Page(IList<string> ids, JObject request, Func<string, JObject> child)
        {
            int index = (int?)request["index"] ?? 0;
            int count = (int?)request["count"] ?? 20;
            var page = ids.Skip(index).Take(count).ToList();
            return new JObject
            {
                ["index"] = index,
                ["count"] = page.Count,
                ["total"] = ids.Count,
                ["children"] = new JArray(page.Select(child)),
            };
        }

        /// <summary>
        /// The item with one page of its children.
        /// </summary>
        JObject Browse(JObject request)
        {
            string id = (string)request["media_id"];
            JToken item = house["media"][id];
            if (item == null)
                return new JObject { ["message"] = "Media not found" };
            var ids = (item["children"] ?? new JArray()).Select(c => (string)c).ToList();
            JObject data = Page(ids, request, Child);
            data.AddFirst(new JProperty("name", item["name"]));
            data.AddFirst(new JProperty("id", id));
            data.AddFirst(new JProperty("class", item["class"]));
            return new JObject { ["data"] = data };
        }

        /// <summary>
        /// The items below the service whose class fits the asked class and whose name holds the
        /// text, ignoring case.
        /// </summary>
        JObject Match(JObject request)
        {
            string prefix;
            matchClasses.TryGetValue((string)request["class"] ?? "", out prefix);
            string text = (string)request["match"] ?? "";
            var found = new List<string>();
            var seen = new HashSet<string>();
            var pending = new Stack<string>();
            pending.Push((string)request["media_id"]);
            while (pending.Count > 0)
            {
                string id = pending.Pop();
                JToken item = house["media"][id];
                if (item == null || !seen.Add(id))
                    continue;
                if (prefix != null && ((string)item["class"]).StartsWith(prefix) &&
                    ((string)item["name"]).IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0)
                    found.Add(id);
                foreach (JToken child in (item["children"] ?? new JArray()).Reverse())
                    pending.Push((string)child);
            }
            return new JObject { ["data"] = Page(found, request, Child) };
        }
    }
}
