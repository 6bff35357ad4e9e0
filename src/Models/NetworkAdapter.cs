using System;
using Newtonsoft.Json;

namespace Torritix.Genoa.Agent.Plugin.SystemInfo.Models
{
    /// <summary>
    /// Network adapter record, serialised under a "NetworkAdapter" key.
    /// </summary>
    [JsonObject]
    public class NetworkAdapter
    {
        // This tag is required for a successful JSON conversion.
        [JsonProperty(PropertyName = "NetworkAdapter")]
        public NetworkAdapterInfo Info { get; set; } = new NetworkAdapterInfo();

        public class NetworkAdapterInfo
        {
            /// <summary>
            /// Name from BIOS
            /// </summary>
            public string Name { get; set; }
            /// <summary>
            /// Reported by sysdev if using DPA, provided by WMI if not
            /// </summary>
            public string AdapterType { get; set; }

            /// <summary>
            /// This record is at schema version 3, unlike the others at 1.
            /// </summary>
            public int Version { get; set; } = 3;
        }
    }
}
