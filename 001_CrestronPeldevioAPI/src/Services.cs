/*
 * Holds the latest services message per room and exposes its data.children array: how many entries
 * it has, and the class and id of one entry by zero-based index. Count gives the bound for the
 * index that GetClass and GetId take. All readers swallow failures and log them when logging is
 * on.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Crestron.PeldevioAPI
{
    public class Services
    {
        private Log log;
        private IDictionary<string, JObject> states = new Dictionary<string, JObject>();

        public Services() { }

        public void EnableLogging()
        {
            this.log = new Log("Services");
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
        /// Returns 0 when the room or the children array is missing, the same as for an empty
        /// array, so 0 means either.
        /// </summary>
        public int Count(string roomName)
        {
            try
            {
                return states[roomName]["data"]["children"].Count();
            }
            catch (Exception e)
            {
                this.log?.Print("Count - ERROR: " + e.ToString());
                return 0;
            }
        }

        /// <summary>
        /// There are two empty results: null when the indexed child token is null, and "" when any
        /// step throws, such as an unknown room or an index outside the array.
        /// </summary>
        public string GetClass(string roomName, int serviceIndex)
        {
            try
            {
                if (states[roomName]["data"]["children"][serviceIndex] == null)
                {
                    return null;
                }
                else
                {
                    return states[roomName]["data"]["children"][serviceIndex]["class"].ToString();
                }
            }
            catch (Exception e)
            {
                this.log?.Print("GetClass - ERROR: " + e.ToString());
                return "";
            }
        }

        /// <summary>
        /// Same lookup as GetClass but reading id, with the same split between null and "".
        /// </summary>
        public string GetId(string roomName, int serviceIndex)
        {
            try
            {
                if (states[roomName]["data"]["children"][serviceIndex] == null)
                {
                    return null;
                }
                else
                {
                    return states[roomName]["data"]["children"][serviceIndex]["id"].ToString();
                }
            }
            catch (Exception e)
            {
                this.log?.Print("GetId - ERROR: " + e.ToString());
                return "";
            }
        }
    }
}  
