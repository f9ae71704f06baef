/*
 * Keeps the latest pin message per key and answers lookups into its pin list by room name and pin
 * position. Each reader walks the stored JSON from the room entry through data.pin_list to one
 * field. Any failure along that path returns an empty string, so a caller cannot tell a missing
 * room from a missing field.
 */
using System;
using System.Collections.Generic;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Crestron.PeldevioAPI
{
    public class Pins
    {
        private Log log;
        /// <summary>
        /// Readers index this by room name, so Tools.StoreState must key each message by that name
        /// or every lookup fails.
        /// </summary>
        private IDictionary<string, JObject> states = new Dictionary<string, JObject>();

        public Pins() { }

        /// <summary>
        /// Until this runs, log is null and every log?.Print below is skipped, so errors pass
        /// without any trace.
        /// </summary>
        public void EnableLogging()
        {
            this.log = new Log("Pins");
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
        /// pinNumber is a zero-based position in pin_list, not a pin id. A missing key along the
        /// path yields a null token, and indexing that throws NullReferenceException, which returns
        /// "" without logging. Other failures, such as an unknown room or a position past the list
        /// end, are logged before returning "".
        /// </summary>
        public string GetId(string roomName, int pinNumber)
        {
            try
            {
                return states[roomName]["data"]["pin_list"][pinNumber]["id"].ToString();
            }
            catch (NullReferenceException)
            {
                return "";
            }
            catch (Exception e)
            {
                this.log?.Print("GetId - ERROR: " + e.ToString());
                return "";
            }
        }

        /// <summary>
        /// Follows the same path and failure rules as GetId but reads name; GetArtUri does the same
        /// for art_uri.
        /// </summary>
        public string GetName(string roomName, int pinNumber)
        {
            try
            {
                return states[roomName]["data"]["pin_list"][pinNumber]["name"].ToString();
            }
            catch (NullReferenceException)
            {
                return "";
            }
            catch (Exception e)
            {
                this.log?.Print("GetName - ERROR: " + e.ToString());
                return "";
            }
        }

        public string GetArtUri(string roomName, int pinNumber)
        {
            try
            {
                return states[roomName]["data"]["pin_list"][pinNumber]["art_uri"].ToString();
            }
            catch (NullReferenceException)
            {
                return "";
            }
            catch (Exception e)
            {
                this.log?.Print("GetArtUri - ERROR: " + e.ToString());
                return "";
            }
        }

        /// <summary>
        /// Checks for the key instead of catching, so it never logs; a room stored without a
        /// top-level message field also gives "".
        /// </summary>
        public string GetMessage(string roomName)
        {
            if (!this.states.ContainsKey(roomName))
            {
                return "";
            }

            if (this.states[roomName]["message"] == null)
            {
                return "";
            }

            return this.states[roomName]["message"].ToString();
        }
    }
}
