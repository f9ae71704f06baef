/*
 * Holds the latest queue message per room and answers whether data.queue_length is zero.
 */
using System;
using System.Collections.Generic;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Crestron.PeldevioAPI
{
    public class Queue
    {
        private Log log;
        private IDictionary<string, JObject> states = new Dictionary<string, JObject>();

        public Queue() { }

        public void EnableLogging()
        {
            this.log = new Log("Queue");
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
        /// A queue_length of 0 returns true and 3 returns false. Any failure, such as an unknown
        /// room or a missing queue_length, also returns false, so a lookup error reads as a
        /// non-empty queue.
        /// </summary>
        public bool IsEmpty(string roomName)
        {
            try
            {
                return states[roomName]["data"]["queue_length"].Value<int>() == 0;
            }
            catch (Exception e)
            {
                this.log?.Print("IsEmpty - ERROR: " + e.ToString());
                return false;
            }
        }
    }
}   
