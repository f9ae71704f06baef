/*
 * Holds the latest seek message per room and reads three playback fields from its data object:
 * whether seeking is allowed, the elapsed time and the duration. Each reader falls back to false
 * or 0 on failure and logs the error when logging is on.
 */
using System;
using System.Collections.Generic;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Crestron.PeldevioAPI
{
    public class Seek
    {
        private Log log;
        private IDictionary<string, JObject> states = new Dictionary<string, JObject>();

        public Seek() { }

        public void EnableLogging()
        {
            this.log = new Log("Seek");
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

        public bool IsSeekable(string roomName)
        {
            try
            {
                return states[roomName]["data"]["seekable"].Value<Boolean>();
            }
            catch (Exception e)
            {
                this.log?.Print("IsSeekable - ERROR: " + e.ToString());
                return false;
            }
        }

        /// <summary>
        /// The value comes back as stored, with no unit conversion; an unknown room gives 0, which
        /// looks the same as a real zero.
        /// </summary>
        public int GetElapsed(string roomName)
        {
            try
            {
                return states[roomName]["data"]["elapsed"].Value<int>();
            }
            catch (Exception e)
            {
                this.log?.Print("GetElapsed - ERROR: " + e.ToString());
                return 0;
            }
        }

        /// <summary>
        /// Unlike GetElapsed, an ArgumentNullException returns 0 without a log line; other
        /// failures, such as an unknown room, are still logged.
        /// </summary>
        public int GetDuration(string roomName)
        {
            try
            {
                return states[roomName]["data"]["duration"].Value<int>();
            }
            catch (ArgumentNullException)
            {
                return 0;
            }
            catch (Exception e)
            {
                this.log?.Print("GetDuration - ERROR: " + e.ToString());
                return 0;
            }
        }
    }
}  
