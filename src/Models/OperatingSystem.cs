/*
 * Serializes startup timing results under the JSON key OperatingSystem, omitting any field left
 * null. HasData reports whether at least one measurement field is set. FromStartup and Version do
 * not count, so a record with only FromStartup set reports no data.
 */
using Newtonsoft.Json;
using System;

namespace Torritix.Genoa.Agent.Plugin.SystemInfo.Models
{
    [JsonObject]
    public class OperatingSystem
    {
        [JsonProperty(PropertyName = "OperatingSystem")]
        public OperatingSystemInfo Info { get; set; } = new OperatingSystemInfo();

        public class OperatingSystemInfo
        {
            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public bool? FromStartup { get; set; }

            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public int? LastBiosBootDuration { get; set; }

            /// <summary>
            /// The three metric properties are typed as the abstract StartupMetric, so Newtonsoft
            /// writes the members of the runtime subclass, such as OsBoot's two timestamps.
            /// </summary>
            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public StartupMetric OsBootInfo { get; set; }

            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public StartupMetric LogonSessionInfo { get; set; }

            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public StartupMetric OsStartupInfo { get; set; }

            public int Version { get; set; } = 1;
        }

        public bool HasData()
        {
            if (Info != null)
            {
                return ((Info.LastBiosBootDuration != null) ||
                        (Info.OsBootInfo != null) ||
                        (Info.LogonSessionInfo != null) ||
                        (Info.OsStartupInfo != null));
            }
            return false;
        }
    }
}
