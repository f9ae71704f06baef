/*
 * Records session messages by their tag field and lets callers look up the session id for a tag,
 * or walk all stored tags by position. A tag keeps the first message stored under it. Later
 * messages with the same tag are ignored until Clear empties the store.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Crestron.PeldevioAPI
{
    public class Session
    {
        private Log log;
        public void EnableLogging()
        {
            this.log = new Log("Session");
        }

        private class SessionData
        {
            public string locale { get; set; }
            public List<object> filter { get; set; }
        }

        private class SessionInfo
        {
            public string requestPath { get; set; }
            public string tag { get; set; }
            public SessionData data { get; set; }
            public string session { get; set; }
        }

        private Dictionary<string, JObject> sessionStore = new Dictionary<string, JObject>();

        public Session() { }

        /// <summary>
        /// Returns null and stores nothing when the message has no tag. Otherwise it returns the
        /// tag, whether or not the message was newly added.
        /// </summary>
        public string StoreSessionInfo(JObject input)
        {
            if (input["tag"] == null)
            {
                return null;
            }
            string tag = input["tag"].ToString();

            if (!this.sessionStore.ContainsKey(tag))
            {
                this.sessionStore.Add(tag, input);
            }

            return tag;
        }

        public void Clear()
        {
            this.sessionStore.Clear();
        }

        public bool ContainsTag(string tag)
        {
            return this.sessionStore.ContainsKey(tag);
        }

        /// <summary>
        /// Reads the session field of the stored message; an unknown tag or a missing field logs
        /// and returns "".
        /// </summary>
        public string GetId(string tag)
        {
            try
            {
                return this.sessionStore[tag]["session"].ToString();
            }
            catch (Exception e)
            {
                this.log?.Print("GetId] ERROR: " + e.ToString());
                return "";
            }
        }

        /// <summary>
        /// The index follows the dictionary's enumeration order, so use Count() as the bound. An
        /// index out of range logs and returns "".
        /// </summary>
        public string GetTagByIndex(int index)
        {
            try
            {
                return this.sessionStore.ElementAt(index).Key;
            }
            catch (Exception e)
            {
                this.log?.Print("GetTagByIndex - ERROR: " + e.ToString());
                return "";
            }
        }

        public int Count()
        {
            return this.sessionStore.Count();
        }
    }
}
