/*
 * Holds the system info plugin's state: network adapters, memory support and module details,
 * installed drivers, the last memory query time and a policy iteration value.
 */
using Torritix.Genoa.Agent.Plugin.SystemInfo.Models;
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Torritix.Genoa.Agent.Plugin.SystemInfo.Utilities
{
    /// <summary>
    /// Registers NetworkAdapter as a known type for XmlSerializer.
    /// </summary>
    [XmlInclude(typeof(NetworkAdapter))]
    public sealed class SystemInfoPluginData : Common.Utilities.IPolicyReceiverPluginData
    {
        /// <summary>
        /// The list properties are get-only, so callers fill or clear the constructor-created lists
        /// rather than replacing them.
        /// </summary>
        public List<NetworkAdapter> NetworkAdaptersCache { get; }
        public List<MemorySupport> MemorySupportInfoList { get; }
        public List<MemoryModule> MemoryModulesInfo { get; }
        /// <summary>
        /// Null means no memory query has been recorded yet.
        /// </summary>
        public DateTime? LastMemoryQuery { get; set; }
        public List<InstalledDriver> InstalledDrivers { get; }
        public SystemInfoPluginData() : base()
        {
            NetworkAdaptersCache = new List<NetworkAdapter>();
            MemoryModulesInfo = new List<MemoryModule>();
            MemorySupportInfoList = new List<MemorySupport>();
            LastMemoryQuery = null;
            InstalledDrivers = new List<InstalledDriver>();
        }
        public long PolicyIteration { get; set; }
    }
}
