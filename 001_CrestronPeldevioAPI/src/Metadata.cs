/*
 * Keeps the latest metadata JSON for each room in a dictionary and turns it into display strings.
 * StoreState hands incoming objects to Tools.StoreState, which fills the shared dictionary, and
 * the getters read fields from it by room name. Remove and Clear drop cached rooms. Getters return
 * an empty string instead of throwing when data is absent.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Crestron.PeldevioAPI
{
    /// <summary>
    /// Metadata handler
    /// </summary>
    public class Metadata
    {
        /// <summary>
        /// Logger
        /// </summary>
        Log log;

        /// <summary>
        /// Dictionary of room states
        /// </summary>
        IDictionary<string, JObject> states = new Dictionary<string, JObject>();

        /// <summary>
        /// Constructor
        /// </summary>
        public Metadata()
        {
        }

        /// <summary>
        /// Enable logger
        /// </summary>
        public void EnableLogging()
        {
            // Until this runs, log stays null and every log?.Print call does nothing.
            log = new Log("Metadata");
        }

        /// <summary>
        /// Update the state of the metadata
        /// Return the room name
        /// </summary>
        /// <param name="input"></param>
        /// <returns>Room name if state should be updated, Empty string if state should not be updated</returns>
        public string StoreState(JObject input)
        {
            // The dictionary is passed by reference, so Tools.StoreState writes straight into this
            // instance's cache.
            return Tools.StoreState(this.states, input, log);
        }

        public void Remove(string key)
        {
            // Removing a room that was never stored has no effect and does not throw.
            states.Remove(key);
        }

        public void Clear()
        {
            states.Clear();
        }

        public string GetLine1(string roomName)
        {
            try
            {
                // A room not yet stored makes the dictionary indexer throw; a missing "metadata"
                // or "line_1" key yields a null token, so the next index or ToString throws
                // instead.
                return states[roomName]["metadata"]["line_1"].ToString();
            }
            catch (Exception e)
            {
                log?.Print("GetLine1 - ERROR: " + e);
                // Any exception above, including either missing-data case, ends here, so callers
                // cannot tell an absent room from an empty field.
                return "";
            }
        }

        public string GetLine2(string roomName)
        {
            try
            {
                return states[roomName]["metadata"]["line_2"].ToString();
            }
            catch (Exception e)
            {
                log?.Print("GetLine2 - ERROR: " + e);
                return "";
            }
        }

        public string GetLine3(string roomName)
        {
            try
            {
                return states[roomName]["metadata"]["line_3"].ToString();
            }
            catch (Exception e)
            {
                log?.Print("GetLine3 - ERROR: " + e);
                return "";
            }
        }

        public string GetArtUri(string roomName)
        {
            try
            {
                return states[roomName]["metadata"]["art_uri"].ToString();
            }
            catch (Exception e)
            {
                log?.Print("GetArtUri - ERROR: " + e);
                return "";
            }
        }

        public string GetAudioFormat(string roomName)
        {
            try
            {
                return states[roomName]["metadata"]["audio_format"].ToString();
            }
            catch (Exception e)
            {
                log?.Print("GetAudioFormat - ERROR: " + e);
                return "";
            }
        }

        public string GetSampleRate(string roomName)
        {
            try
            {
                // Works like GetLine1, read from the "sample_rate" field.
                return states[roomName]["metadata"]["sample_rate"].ToString();
            }
            catch (Exception e)
            {
                log?.Print("GetSampleRate - ERROR: " + e);
                return "";
            }
        }

        public string GetBitDepth(string roomName)
        {
            try
            {
                return states[roomName]["metadata"]["bit_depth"].ToString();
            }
            catch (Exception e)
            {
                log?.Print("GetBitDepth - ERROR: " + e);
                return "";
            }
        }
    }
}
