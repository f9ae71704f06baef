/*
 * Keeps, per room, the latest sources message and the one before it. Callers can read the current
 * source list and also ask whether the visible sources changed with the last update. StoreState
 * keys by the message's room field and shifts the old message into prevStates. The readers index
 * visible_sources by zero-based position or read current_source from the latest message. Remove
 * and Clear act on both dictionaries together, so the two keep the same keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Crestron.PeldevioAPI
{
    public class Sources
    {
        private Log log;
        private IDictionary<string, JObject> states = new Dictionary<string, JObject>();
        /// <summary>
        /// Previous message per room. After a room's first message it holds an empty JObject, so
        /// the comparison always finds an entry.
        /// </summary>
        private IDictionary<string, JObject> prevStates = new Dictionary<string, JObject>();
        /// <summary>
        /// Guards StoreState so that the copy into prevStates and the replacement in states happen
        /// as one step between concurrent StoreState calls.
        /// </summary>
        private readonly object sourceLock = new object();

        public Sources() { }

        public void EnableLogging()
        {
            this.log = new Log("Sources");
        }

        /// <summary>
        /// Returns null and stores nothing when the message has no room field; otherwise returns
        /// the room name.
        /// </summary>
        public string StoreState(JObject input)
        {
            lock(this.sourceLock)
            {
                if (input["room"] == null)
                {
                    return null;
                }
                string roomName = input["room"].ToString();

                // Order matters here. The current message must be copied to prevStates before it
                // is overwritten, or the comparison would see the new message on both sides.
                if (this.states.ContainsKey(roomName))
                {
                    this.prevStates[roomName] = this.states[roomName];
                    this.states[roomName] = input;
                }
                else
                {
                    // A first message gets an empty previous entry, whose missing data makes the
                    // comparison see null on that side.
                    this.prevStates.Add(roomName, new JObject());
                    this.states.Add(roomName, input);
                }

                return roomName;
            }
        }

        /// <summary>
        /// Compares the visible sources of the last two messages by their JSON contents, and throws
        /// KeyNotFoundException for a room that was never stored.
        /// </summary>
        public bool HaveAvailableSourcesChanged(string roomName)
        {
            // Worked case: after a room's first message with a visible_sources array, the previous
            // side is null, so DeepEquals is false and a change is reported. Two messages with the
            // same array report no change. If neither has the field, both sides are null and no
            // change is reported.
            return !JToken.DeepEquals(this.states[roomName]["data"]?["visible_sources"], this.prevStates[roomName]["data"]?["visible_sources"]);
        }

        public void Remove(string key)
        {
            this.prevStates.Remove(key);
            this.states.Remove(key);
        }

        public void Clear()
        {
            this.prevStates.Clear();
            this.states.Clear();
        }

        /// <summary>
        /// Returns 0 on any failure, the same as an empty list; it serves as the bound for
        /// sourceIndex in the two readers below.
        /// </summary>
        public int Count(string roomName)
        {
            try
            {
                return states[roomName]["data"]["visible_sources"].Count();
            }
            catch (Exception e)
            {
                this.log?.Print("Count - ERROR: " + e.ToString());
                return 0;
            }
        }

        /// <summary>
        /// Returns null when the indexed entry is null, and "" when a step throws, such as an
        /// unknown room or an index past the list end.
        /// </summary>
        public string GetSystemName(string roomName, int sourceIndex)
        {
            try
            {
                if (states[roomName]["data"]["visible_sources"][sourceIndex] == null)
                {
                    return null;
                }
                else
                {
                    return states[roomName]["data"]["visible_sources"][sourceIndex]["system_name"].ToString();
                }
            }
            catch (Exception e)
            {
                this.log?.Print("GetSystemName - ERROR: " + e.ToString());
                return "";
            }
        }

        /// <summary>
        /// Same lookup and null-versus-"" split as GetSystemName, but reading display_name.
        /// </summary>
        public string GetDisplayName(string roomName, int sourceIndex)
        {
            try
            {
                if (states[roomName]["data"]["visible_sources"][sourceIndex] == null)
                {
                    return null;
                }
                else
                {
                    return states[roomName]["data"]["visible_sources"][sourceIndex]["display_name"].ToString();
                }
            }
            catch (Exception e)
            {
                this.log?.Print("GetDisplayName - ERROR: " + e.ToString());
                return "";
            }
        }

        /// <summary>
        /// GetActiveSystemName, GetActiveDisplayName and GetActiveType read current_source from the
        /// latest message, not from visible_sources, and return "" on any failure.
        /// </summary>
        public string GetActiveSystemName(string roomName)
        {
            try
            {
                return states[roomName]["data"]["current_source"]["system_name"].ToString();
            }
            catch (Exception e)
            {
                this.log?.Print("GetActiveSystemName - ERROR: " + e.ToString());
                return "";
            }
        }

        public string GetActiveDisplayName(string roomName)
        {
            try
            {
                return states[roomName]["data"]["current_source"]["display_name"].ToString();
            }
            catch (Exception e)
            {
                this.log?.Print("GetActiveDisplayName - ERROR: " + e.ToString());
                return "";
            }
        }

        public string GetActiveType(string roomName)
        {
            try
            {
                return states[roomName]["data"]["current_source"]["type"].ToString();
            }
            catch (Exception e)
            {
                this.log?.Print("GetActiveType - ERROR: " + e.ToString());
                return "";
            }
        }
    }
}   
