/*
 * Uses the machine folder given as the first argument in three ways: as the WMI source, as the
 * event-log folder and as the plug-in cache folder. It prints the reboot and logon flags and the
 * BIOS boot duration. It then awaits the boot, logon and startup metrics together and prints them
 * as indented JSON in an OperatingSystem record when that record has data. Finally it collects the
 * installed drivers, compares them with the cached list and saves the new list for the next run.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;
using Torritix.Genoa.Agent.Plugin.Common.EventLog;
using Torritix.Genoa.Agent.Plugin.Common.Interfaces;
using Torritix.Genoa.Agent.Plugin.SystemInfo.Implementations;
using Torritix.Genoa.Agent.Plugin.SystemInfo.Models;
using Torritix.Genoa.Agent.Plugin.SystemInfo.Utilities;
using OperatingSystem = Torritix.Genoa.Agent.Plugin.SystemInfo.Models.OperatingSystem;

namespace Torritix.Genoa.Agent.Plugin.SystemInfo.Example
{
    /// <summary>
    /// The caller's part of the agent's plug-in code, run over the stand-in machine folder given as
    /// the argument.
    /// </summary>
    public static class Program
    {
        public static async Task Main(string[] args)
        {
            var machineFolder = args[0];
            var log = new ConsoleLog();
            // This is static and shared by every event-log query, so it has to be set before any
            // metric is requested.
            EventLogUtility.LogFolder = machineFolder;
            // The tests show false giving error code -2 and null giving -1 for the boot metric.
            // Cached timestamps go to the local-machine registry.
            var collector = new StartupDataCollector(new WMI(machineFolder), new RegistryWrapper(), log, processCreationAuditingEnabled: true);

            Console.WriteLine($"DidReboot: {collector.DidReboot}");
            Console.WriteLine($"DidLogon: {collector.DidLogon}");
            // Read once, so that the printed value and the one put in the record come from the
            // same read.
            var lastBiosBootDuration = collector.LastBiosBootDuration;
            Console.WriteLine($"LastBiosBootDuration: {lastBiosBootDuration}");

            // Task.WhenAll keeps argument order in its result, so index 0 is boot, 1 is logon and
            // 2 is startup.
            var metrics = await Task.WhenAll(
                collector.GetOsBootDurationAsync(CancellationToken.None),
                collector.GetOsLogonDurationAsync(CancellationToken.None),
                collector.GetOsStartupDurationAsync(CancellationToken.None));
            // Info = { ... } sets properties on the Info object the record already holds instead
            // of assigning a new one.
            var record = new OperatingSystem
            {
                Info =
                {
                    LastBiosBootDuration = lastBiosBootDuration,
                    OsBootInfo = metrics[0],
                    LogonSessionInfo = metrics[1],
                    OsStartupInfo = metrics[2]
                }
            };
            if (record.HasData())
            {
                Console.WriteLine(JsonConvert.SerializeObject(record, Formatting.Indented));
            }

            var drivers = new InstalledDriverList();
            ISystemInfoDataUtility dataUtility = new SystemInfoDataUtility(new StandInAgent(machineFolder), log);
            // With no saved cache, Load gives new data whose lists are empty.
            var data = dataUtility.Load();
            // Fills DriverList and returns its count, so it must run before the comparison and the
            // copy below.
            Console.WriteLine($"Drivers: {drivers.CollectInstalledDrivers(log)}");
            Console.WriteLine($"ShouldSendUpdates: {drivers.ShouldSendUpdates(data.InstalledDrivers)}");
            // Replacing the cached list with the current one makes the next run compare against
            // this run.
            data.InstalledDrivers.Clear();
            data.InstalledDrivers.AddRange(drivers.DriverList);
            dataUtility.Save(data);
        }
    }
}
