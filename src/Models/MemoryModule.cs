using System;
using Newtonsoft.Json;

namespace Torritix.Genoa.Agent.Plugin.SystemInfo.Models
{
    /// <summary>
    /// Memory module record, serialised under a "MemoryModule" key.
    /// </summary>
    [JsonObject]
    public class MemoryModule
    {
        // This tag is required for a successful JSON conversion.
        [JsonProperty(PropertyName = "MemoryModule")]
        public MemoryModuleInfo Info { get; set; } = new MemoryModuleInfo();

        public class MemoryModuleInfo
        {
            /// <summary>
            /// Capacity is in bytes and Speed in MHz; the other numeric fields hold raw codes as
            /// reported.
            /// </summary>
            public DateTime CollectionTime { get; set; }

            /// <summary>
            /// Capacity in bytes
            /// </summary>
            public ulong Capacity { get; set; }

            /// <summary>
            /// Device locator reported to SMBIOS, i.e. DIMM2A
            /// </summary>
            public string DeviceLocator { get; set; }

            /// <summary>
            /// Form factor numeric value
            /// </summary>
            public ushort FormFactor { get; set; }

            /// <summary>
            /// Memory Type code, i.e. 22 (DDR2)
            /// </summary>
            public ushort MemoryType { get; set; }

            /// <summary>
            /// Manufacturer, i.e. INFINEON
            /// </summary>
            public string Manufacturer { get; set; }

            /// <summary>
            /// Model
            /// </summary>
            public string Model { get; set; }

            /// <summary>
            /// Manufacturer Part Number, i.e. HYS72T128220HP-3S-C
            /// </summary>
            public string PartNumber { get; set; }

            /// <summary>
            /// Serial number, i.e. 20299333
            /// </summary>
            public string SerialNumber { get; set; }

            /// <summary>
            /// Speed in MHz
            /// </summary>
            public uint Speed { get; set; }

            /// <summary>
            /// Tag, based on DeviceLocator, i.e. DIMM2A
            /// </summary>
            public string Tag { get; set; }

            /// <summary>
            /// Schema version for this record format.
            /// </summary>
            public int Version { get; set; } = 1;
        }
    }
}
