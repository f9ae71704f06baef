/*
 * Holds the latest volume message per room and reads its volume and mute fields from data.
 * Failures fall back to "" or false, and are logged when logging is on.
 */
using System;
using System.Collections.Generic;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Crestron.PeldevioAPI
{
    public class Volume
    {
        private Log log;
        private IDictionary<string, JObject> states = new Dictionary<string, JObject>();

        public Volume() { }

        public void EnableLogging()
        {
            this.log = new Log("Volume");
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
        /// Returns the volume as its JSON text rather than a number, so callers must parse it; ""
        /// marks a failed lookup.
        /// </summary>
        public string GetVolume(string roomName)
        {
            try
            {
                return states[roomName]["data"]["volume"].ToString();
            }
            catch (Exception e)
            {
                this.log?.Print("GetVolume - ERROR: " + e.ToString());
                return "";
            }
        }

        /// <summary>
        /// false covers both the unmuted state and an unknown room or missing mute field.
        /// </summary>
        public bool GetMuteState(string roomName)
        {
            try
            {
                return states[roomName]["data"]["mute"].Value<Boolean>();
            }
            catch (Exception e)
            {
                this.log?.Print("GetMuteState - ERROR: " + e.ToString());
                return false;
            }
        }
    }
}    
