/*
 * Keeps the most recent JSON state for each room in a caller-supplied dictionary, replacing any
 * earlier entry for that room.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Crestron.SimplSharp;

namespace Crestron.PeldevioAPI
{
    public static class Tools
    {
        public static string StoreState(IDictionary<string, JObject> states, JObject input, Log log)
        {
            if (input["room"] == null)
            {
                log?.Print("Attempted to store state but room not found: " + input.ToString(Formatting.None));
                return null;
            }

            // A string room value gives its plain text, so {"room":"Kitchen"} is stored under
            // Kitchen. The key is returned, or null when there is no room field.
            string room = input["room"].ToString();
            
            if (states.ContainsKey(room))
                states[room] = input;
            else
                states.Add(room, input);

            return room;
        }
    }
}
