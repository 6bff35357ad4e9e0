/*
 * Specialises the shared plugin data utility for SystemInfoPluginData, forwarding the agent and
 * log to the base class and supplying a fixed cache identifier.
 */
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;
using Torritix.Genoa.Agent.Plugin.Common.Utilities;

namespace Torritix.Genoa.Agent.Plugin.SystemInfo.Utilities
{
    public sealed class SystemInfoDataUtility : BasePluginDataUtility<SystemInfoPluginData>, ISystemInfoDataUtility
    {
        protected override string PluginCacheIdentifier => "System Info Plugin";
        public SystemInfoDataUtility(IAgent p_agent, ILog p_log) : base(p_agent, p_log)
        {
        }
    }
}
