/*
 * Builds a temporary machine folder for the startup tests. When a boot or logon time is given, the
 * folder gets a wmi.xml holding it, and it always gets a Security.xml of 4688 process-creation
 * events. The constructor also points EventLogUtility.LogFolder at the folder and deletes the
 * cached timestamps from HKLM. Because that folder setting is static and the registry is
 * machine-wide, tests using Machine run in the non-parallel collection. Collector builds a
 * StartupDataCollector over this folder with a null log.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Torritix.Genoa.Agent.Plugin.Common.EventLog;
using Torritix.Genoa.Agent.Plugin.Common.Interfaces;
using Torritix.Genoa.Agent.Plugin.SystemInfo.Implementations;
using Xunit;

namespace Torritix.Genoa.Agent.Plugin.SystemInfo.Tests
{
    /// <summary>
    /// Tests that use the registry or the event-log folder run one at a time.
    /// </summary>
    [CollectionDefinition(nameof(Machine), DisableParallelization = true)]
    public class MachineCollection
    {
    }

    /// <summary>
    /// A stand-in machine folder with wmi.xml (when a time is given) and the Security log's 4688
    /// events, and no cached timestamps in the registry.
    /// </summary>
    internal sealed class Machine : IDisposable
    {
        /// <summary>
        /// Now, in whole seconds.
        /// </summary>
        public static DateTime Now
        {
            get
            {
                var now = DateTime.Now;
                // Drops the sub-second ticks, so 09:00:05.734 becomes 09:00:05. Tests can then add
                // exact milliseconds and know which second they land in.
                return now.AddTicks(-(now.Ticks % TimeSpan.TicksPerSecond));
            }
        }

        /// <summary>
        /// Each instance picks a new random name, so every test gets its own folder.
        /// </summary>
        public string Folder { get; } = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public Machine(DateTime? boot, DateTime? logon, params (DateTime Time, string Parent, string Process)[] events)
        {
            Directory.CreateDirectory(Folder);
            // The last Machine constructed decides where every collector reads events.
            EventLogUtility.LogFolder = Folder;
            // Passing false means a key that is already absent is not an error.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\TORRITIX", false);
            // With neither time given, no wmi.xml is written, so the WMI class reports itself
            // unavailable.
            if (boot != null || logon != null)
            {
                // Both elements are always written. A null time leaves out only its attribute, so
                // WMI reads a null time, and a logon session still exists with a null StartTime.
                File.WriteAllText(Path.Combine(Folder, "wmi.xml"),
                    $"<Wmi><Win32_OperatingSystem {WmiTime("LastBootUpTime", boot)}/><Win32_LogonSession {WmiTime("StartTime", logon)}/></Wmi>");
            }
            // An empty events array still writes an <Events/> root. Times are written in UTC
            // round-trip format, matching how the event-log reader parses them.
            File.WriteAllText(Path.Combine(Folder, "Security.xml"), "<Events>" + string.Concat(events.Select(e =>
                $"<Event><System><EventID>4688</EventID><TimeCreated SystemTime=\"{e.Time.ToUniversalTime():o}\"/></System><EventData>" +
                $"<Data Name=\"NewProcessName\">{e.Process}</Data><Data Name=\"ParentProcessName\">{e.Parent}</Data></EventData></Event>")) + "</Events>");
        }

        public StartupDataCollector Collector(bool? processCreationAuditingEnabled = true) =>
            new StartupDataCollector(new WMI(Folder), new RegistryWrapper(), null, processCreationAuditingEnabled);

        private static string WmiTime(string name, DateTime? time) =>
            time == null ? "" : $"{name}=\"{time.Value.ToUniversalTime():yyyyMMddHHmmss.ffffff}+000\"";

        /// <summary>
        /// Deletes the folder recursively. LogFolder and the registry are left as they are.
        /// </summary>
        public void Dispose() => Directory.Delete(Folder, true);
    }
}
