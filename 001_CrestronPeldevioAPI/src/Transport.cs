/*
 * Holds the latest transport message per room and reads its play state string and its shuffle and
 * repeat flags from data. On any failure the readers return "" or false and log the error when
 * logging is on.
 */
using System;
using System.Collections.Generic;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Crestron.PeldevioAPI
{
    public class Transport
    {
        private Log log;
        private IDictionary<string, JObject> states = new Dictionary<string, JObject>();

        public Transport() { }

        public void EnableLogging()
        {
            this.log = new Log("Transport");
        }

        public string StoreState(JObject input)
        {
            return Tools.StoreState(this.states, input, this.log);
        }

        public void Remove(string key)
        {
            this.states.Remove(key);
        }

        public void Clear()
        {
            this.states.Clear();
        }

        /// <summary>
        /// The state string is passed through as received; "" means the lookup failed, not a
        /// distinct transport state.
        /// </summary>
        public string GetTransportState(string roomName)
        {
            try
            {
                return states[roomName]["data"]["transport_state"].ToString();
            }
            catch (Exception e)
            {
                this.log?.Print("GetTransportState - ERROR: " + e.ToString());
                return "";
            }
        }

        /// <summary>
        /// false is both the off value and the fallback for an unknown room or a missing flag;
        /// GetRepeatState behaves the same way.
        /// </summary>
        public bool GetShuffleState(string roomName)
        {
            try
            {
                return states[roomName]["data"]["shuffle"].Value<Boolean>();
            }
            catch (Exception e)
            {
                this.log?.Print("GetShuffleState - ERROR: " + e.ToString());
                return false;
            }
        }

        public bool GetRepeatState(string roomName)
        {
            try
            {
                return states[roomName]["data"]["repeat"].Value<Boolean>();
            }
            catch (Exception e)
            {
                this.log?.Print("GetRepeatState - ERROR: " + e.ToString());
                return false;
            }
        }
    }
}    
