/*
 * Holds the latest product message per room and reports its data.standby flag. It returns false
 * both when the room is unknown and when the flag is absent or unreadable.
 */
using System;
using System.Collections.Generic;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Crestron.PeldevioAPI
{
    public class Product
    {
        private Log log;
        private IDictionary<string, JObject> states = new Dictionary<string, JObject>();

        public Product() { }

        public void EnableLogging()
        {
            this.log = new Log("Product");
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
        /// The false fallback looks the same as a real non-standby state; failures show only in the
        /// log, once EnableLogging has run.
        /// </summary>
        public bool GetStandbyState(string roomName)
        {
            try
            {
                return states[roomName]["data"]["standby"].Value<Boolean>();
            }
            catch (Exception e)
            {
                this.log?.Print("GetStandbyState - ERROR: " + e.ToString());
                return false;
            }
        }
    }
}    
