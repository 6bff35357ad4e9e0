using System;
using Newtonsoft.Json;

namespace Torritix.Genoa.Agent.Plugin.SystemInfo.Models
{
    /// <summary>
    /// Mainboard memory-support record, serialised under a "MemorySupport" key.
    /// </summary>
    [JsonObject]
    public class MemorySupport
    {
        // This tag is required for a successful JSON conversion.
        [JsonProperty(PropertyName = "MemorySupport")]
        public MemorySupportInfo Info { get; set; } = new MemorySupportInfo();

        public class MemorySupportInfo
        {
            public DateTime CollectionTime { get; set; }

            /// <summary>
            /// Max capacity in bytes.
            /// Note, we're summing this, since some systems report as two different values pulled from SMBIOS.
            /// </summary>
            public ulong MaxCapacity { get; set; }

            /// <summary>
            /// Maximum number of individually-installable memory modules supported by the mainboard
            /// </summary>
            public int MemoryDevices { get; set; }

            /// <summary>
            /// Describes error-correction capability of the memory subsystem
            /// As defined in the Type 16 section of the SMBIOS specification:
            /// 3h : No ECC
            /// 4h : Single Bit ECC (Parity)
            /// 5h : Multi-Bit ECC (ECC)
            /// </summary>
            public int MemoryErrorCorrection { get; set; }

            /// <summary>
            /// Schema version for this record format.
            /// </summary>
            public int Version { get; set; } = 1;
        }
    }
}
