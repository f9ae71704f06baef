/*
 * Turns the room topology message into a lookup of rooms by name and an ordered, indented room
 * list for display. CheckForNewState must run first. It accepts a message only when its contents
 * differ from the stored one, then rebuilds the room dictionary from data.rooms. ParseTopology
 * then reads that dictionary to rebuild the kustom stream map, the zone list and the room list,
 * with levels 1 to 3. The RoomListItem getters read that list by position, and the remaining
 * lookups read the room dictionary by name or by position in its enumeration order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Crestron.PeldevioAPI
{
    public class Topology
    {
        private Log log;
        /// <summary>
        /// Last accepted topology message. It starts as an empty JObject, so the first real message
        /// differs from it and is accepted.
        /// </summary>
        private JObject state = new JObject();
        /// <summary>
        /// Rooms from the last accepted message, keyed by room name; only CheckForNewState rebuilds
        /// it.
        /// </summary>
        private Dictionary<string, TopologyRoom> topology = new Dictionary<string, TopologyRoom>();
        /// <summary>
        /// Display rows in output order, rebuilt by ParseTopology; a row's position is the index
        /// all RoomListItem getters take.
        /// </summary>
        private List<RoomListItem> roomList = new List<RoomListItem>();
        /// <summary>
        /// Maps a room name to its static zone receivers, only for rooms whose receiver list is
        /// non-empty.
        /// </summary>
        private Dictionary<string, List<string>> kustomStreams = new Dictionary<string, List<string>>();
        /// <summary>
        /// Distinct receiver names across all rooms, in first-seen order.
        /// </summary>
        private List<string> allKustomZones = new List<string>();

        public Topology() { }

        public void EnableLogging()
        {
            this.log = new Log("Topology");
        }

        /// <summary>
        /// Returns true when the message was accepted and the room dictionary rebuilt, and false
        /// when its contents equal the stored ones. It does not call ParseTopology, so the room
        /// list stays stale until the caller does.
        /// </summary>
        public bool CheckForNewState(JObject input)
        {
            if(this.state == null)
            {
                return true;
            }

            // Compared by JSON contents, so a new message with identical contents is not new.
            if(JToken.DeepEquals(input, this.state))
            {
                return false;
            }

            // state is replaced before the rooms are read, so a message lacking data.rooms throws
            // here after it has already been stored.
            this.state = input;
            this.topology.Clear();

            // Dictionary.Add throws on a repeated room name, leaving topology partly filled.
            foreach (var t in this.state["data"]["rooms"].ToObject<List<TopologyRoom>>())
            {
                this.topology.Add(t.name, t);
            }
            
            return true;
        }

        /// <summary>
        /// Works on the rooms from the last CheckForNewState and clears its three outputs first, so
        /// calling it twice on the same rooms gives the same result.
        /// </summary>
        public void ParseTopology()
        {
            this.roomList.Clear();
            this.kustomStreams.Clear();
            this.allKustomZones.Clear();

            // First pass: record each room that has static zone receivers and gather every
            // receiver name once. A room whose receiver list is absent from the message
            // deserializes with that list null and throws at Count.
            for (int i = 0; i < this.topology.Count; i++)
            {
                TopologyRoom r = this.topology.ElementAt(i).Value;

                if (r.staticZoneReceivers.Count != 0)
                {
                    List<string> zones = new List<string>();

                    for (int j = 0; j < r.staticZoneReceivers.Count; j++)
                    {
                        string z = r.staticZoneReceivers[j];
                        if (!this.allKustomZones.Contains(z))
                        {
                            this.allKustomZones.Add(z);
                        }

                        zones.Add(z);
                    }

                    this.kustomStreams.Add(r.name, zones);
                }
            }

            // Compile a list of contributors for each vanilla room
            Dictionary<String, List<string>> contributorLists = new Dictionary<string, List<string>>();
            List<string> membersOfKustomStreams = new List<string>();

            // A listener that is itself a zone receiver is dropped, so it appears only under its
            // stream's room. Every kept listener also goes into membersOfKustomStreams, so that
            // list holds, with repeats, each room that is listed as a listener of any room.
            for (int i = 0; i < this.topology.Count; i++)
            {
                TopologyRoom r = this.topology.ElementAt(i).Value;
                int listenerCount = r.listeners.Count;
                List<string> listeners = new List<string>();

                for (int j = 0; j < listenerCount; j++)
                {
                    string l = r.listeners[j];
                    if (!this.allKustomZones.Contains(l))
                    {
                        listeners.Add(l);
                        membersOfKustomStreams.Add(l);
                    }
                }

                contributorLists.Add(r.name, listeners);
            }

            // Get lead from input-only list
            List<string> leads = new List<string>();
            // Example: rooms A and B, with A listing B as a listener and neither having receivers.
            // B is in membersOfKustomStreams, so only A becomes a lead and B appears under it.
            for (int i = 0; i < contributorLists.Count; i++)
            {
                string r = contributorLists.ElementAt(i).Key;
                if (!this.allKustomZones.Contains(r) && !membersOfKustomStreams.Contains(r))
                {
                    leads.Add(r);
                }
            }

            // Each lead gets a level 1 row, followed by its stream and contributor rows. Every
            // name added as a row must be a key in topology, or the indexer throws
            // KeyNotFoundException.
            for (int i = 0; i < leads.Count; i++)
            {
                string l = leads[i];
                RoomListItem lead = new RoomListItem(l, this.topology[l].udn, 1, false);
                this.roomList.Add(lead);

                // A lead with no contributors lists only its own zones, at level 2.
                if(contributorLists[l].Count == 0)
                {
                    if (this.kustomStreams.ContainsKey(l))
                    {
                        for (int j = 0; j < this.kustomStreams[l].Count; j++)
                        {
                            string s = this.kustomStreams[l][j];
                            RoomListItem retransmitter = new RoomListItem(s, this.topology[s].udn, 2, true);
                            this.roomList.Add(retransmitter);
                        }
                    }
                }
                else
                {
                    // A lead with both contributors and zones is flagged as group lead. It is
                    // repeated at level 2 with isRepeatedStream set, and its zones move down to
                    // level 3.
                    if (this.kustomStreams.ContainsKey(l))
                    {
                        this.roomList[this.roomList.Count - 1].isRoomStreamGroupLead = true;

                        RoomListItem repeatedRetransmitter = new RoomListItem(l, this.topology[l].udn, 2, true);
                        repeatedRetransmitter.isRepeatedStream = true;
                        this.roomList.Add(repeatedRetransmitter);
                        
                        for (int j = 0; j < this.kustomStreams[l].Count; j++)
                        {
                            string s = this.kustomStreams[l][j];
                            RoomListItem retransmitter = new RoomListItem(s, this.topology[s].udn, 3, true);
                            this.roomList.Add(retransmitter);
                        }
                    }

                    // Contributors that have their own zones are added first, each followed by its
                    // zones at level 3. Plain contributors are held back and appended after all of
                    // them, at level 2.
                    List<string> outputOnly = new List<string>();

                    for(int j = 0; j < contributorLists[l].Count; j++)
                    {
                        string c = contributorLists[l][j];
                        if (this.kustomStreams.ContainsKey(c))
                        {
                            RoomListItem retransmitter = new RoomListItem(c, this.topology[c].udn, 2, true);
                            this.roomList.Add(retransmitter);

                            for (int k = 0; k < this.kustomStreams[c].Count; k++)
                            {
                                string s = this.kustomStreams[c][k];
                                RoomListItem secondRetransmitter = new RoomListItem(s, this.topology[s].udn, 3, true);
                                this.roomList.Add(secondRetransmitter);
                            }
                        }
                        else
                        {
                            outputOnly.Add(c);
                        }
                    }

                    for (int j = 0; j < outputOnly.Count; j++)
                    {
                        string p = outputOnly[j];
                        RoomListItem player = new RoomListItem(p, this.topology[p].udn, 2, true);
                        this.roomList.Add(player);
                    }
                } 
            }

            // Last pass: for each level 1 row, count the rows up to the next level 1 row. A level
            // 3 row that comes straight after a level 2 row cancels its own count. Example: lead,
            // repeated lead (2), zone (3), zone (3), player (2) runs the count 1, 1, 2, 3, so
            // numberOfListeners is 3.
            for(int i = 0; i < this.roomList.Count; i++)
            {
                if(this.roomList[i].indentation == 1)
                {
                    int listenerCount = 0, innerCount = 0;
                    for (int j = i + 1; j < this.roomList.Count; j++)
                    {
                        int ind = this.roomList[j].indentation;
                        if((ind == 3) && (ind == (innerCount + 1)))
                        {
                            listenerCount--;
                        }
                        if(ind == 1)
                        {
                            break;
                        }
                        innerCount = ind;
                        listenerCount++;
                    }
                    this.roomList[i].numberOfListeners = listenerCount;
                }
            }
        }

        public int RoomListItemsCount()
        {
            return roomList.Count;
        }

        /// <summary>
        /// These getters index roomList directly and throw ArgumentOutOfRangeException for an index
        /// outside 0 to RoomListItemsCount() - 1, instead of falling back to a default.
        /// </summary>
        public string GetRoomListItemName(int index)
        {
            return this.roomList[index].room;
        }

        public string GetRoomListItemUdn(int index)
        {
            return this.roomList[index].udn;
        }

        public int GetRoomListItemIndentationLevel(int index)
        {
            return this.roomList[index].indentation;
        }

        public bool IsRoomListItemStreamGroupLead(int index)
        {
            return this.roomList[index].isRoomStreamGroupLead;
        }

        public bool IsRoomListItemListening(int index)
        {
            return this.roomList[index].isRoomListening;
        }

        public bool IsRoomListItemRepeatedStream(int index)
        {
            return this.roomList[index].isRepeatedStream;
        }

        /// <summary>
        /// Only level 1 rows carry a count; all other rows keep 0.
        /// </summary>
        public int GetRoomListItemNumberOfListeners(int index)
        {
            return this.roomList[index].numberOfListeners;
        }

        /// <summary>
        /// Returns the first row with this udn, or -1. A lead repeated as a stream row shares its
        /// udn, so the level 1 row is the one found.
        /// </summary>
        public int GetRoomListItemIndexFromUdn(string udn)
        {
            for(int i = 0; i < this.roomList.Count; i++)
            {
                if(this.GetRoomListItemUdn(i) == udn)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// True only for rooms that had a non-empty receiver list in the last ParseTopology.
        /// </summary>
        public bool IsRoomKustomStream(string roomName)
        {
            return this.kustomStreams.Keys.Contains(roomName);
        }

        public bool IsRoomKustomZone(string roomName)
        {
            return this.allKustomZones.Contains(roomName);
        }

        /// <summary>
        /// Count and the index-based lookups below follow the dictionary's enumeration order. Each
        /// ElementAt walks from the start, so the search loops below take steps that grow with the
        /// square of the room count.
        /// </summary>
        public int Count()
        {
            return this.topology.Count();
        }

        public string GetName(int index)
        {
            return this.topology.ElementAt(index).Value.name;
        }

        /// <summary>
        /// The name-based overloads throw KeyNotFoundException for an unknown room;
        /// ContainsRoomName can check first.
        /// </summary>
        public string GetUdn(string roomName)
        {
            return this.topology[roomName].udn;
        }

        public string GetUdn(int index)
        {
            return this.topology.ElementAt(index).Value.udn;
        }

        public string GetLocation(string roomName)
        {
            return this.topology[roomName].location;
        }

        public string GetLocation(int index)
        {
            return this.topology.ElementAt(index).Value.location;
        }

        public bool ContainsRoomName(string roomName)
        {
            return this.topology.Keys.Contains(roomName);
        }

        public bool ContainsUdn(string udn)
        {
            for (int i = 0; i < this.topology.Count; i++)
            {
                if (this.GetUdn(i) == udn)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Does an exact string match against each room's location and returns null when no room
        /// matches.
        /// </summary>
        public string GetRoomNameFromAddress(string ipAddress)
        {
            for (int i = 0; i < this.topology.Count; i++)
            {
                if (this.GetLocation(i) == ipAddress)
                {
                    return this.GetName(i);
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the position in the room dictionary's enumeration order, the same index
        /// GetName(int) and GetUdn(int) take, or -1 when none matches.
        /// </summary>
        public int GetRoomIndexFromUdn(string udn)
        {
            for(int i = 0; i < this.topology.Count; i++)
            {
                if(this.GetUdn(i) == udn)
                {
                    return i;
                }
            }
            return -1;
        }

        public int GetRoomIndexFromRoomName(string roomName)
        {
            for (int i = 0; i < this.topology.Count; i++)
            {
                if (this.GetName(i) == roomName)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Filled by ToObject from each data.rooms entry, with property names matched against the
        /// message's field names.
        /// </summary>
        private class TopologyRoom
        {
            public string name { get; set; }
            public string udn { get; set; }
            public string location { get; set; }
            public List<string> staticZoneReceivers { get; set; }
            public List<string> listeners { get; set; }
        };

        /// <summary>
        /// One display row. indentation is 1 for a lead and 2 or 3 beneath it. Only ParseTopology
        /// changes the group lead flag, repeated stream flag and listener count after construction.
        /// </summary>
        private class RoomListItem
        {
            public RoomListItem(string Room, string Udn, int Indentation, bool IsRoomListening)
            {
                this.room = Room;
                this.udn = Udn;
                this.indentation = Indentation;
                this.isRoomStreamGroupLead = false;
                this.isRoomListening = IsRoomListening;
                this.isRepeatedStream = false;
                this.numberOfListeners = 0;
            }

            public string room { get; set; }

            public string udn { get; set; }

            public int indentation { get; set; }

            public bool isRoomStreamGroupLead { get; set; }

            public bool isRoomListening { get; set; }

            public bool isRepeatedStream { get; set; }

            public int numberOfListeners { get; set; }
        };
    }
}   
