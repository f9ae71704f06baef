namespace Crestron.PeldevioAPI
{
    /// <summary>
    /// Response model for gateway discovery
    /// </summary>
    public class DiscoveryResponse
    {
        /// <summary>
        /// Property names are lowercase so they match the JSON keys of the discovery reply when
        /// deserialized.
        /// </summary>
        public string service { get; set; }
        public int port { get; set; }
        public string udn { get; set; }
        public string address { get; set; }
    }
}
