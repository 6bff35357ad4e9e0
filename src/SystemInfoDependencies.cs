/*
 * Holds one settable flag, WMI, on an object built without arguments.
 */
using System.Xml.Serialization;

namespace Torritix.Genoa.Agent.Plugin.SystemInfo
{
    public class SystemInfoDependencies
    {
        public SystemInfoDependencies()
        {
        }

        public bool WMI { get; set; }
    }
}
