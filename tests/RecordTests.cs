/*
 * Checks the JSON shape of an OperatingSystem record, and that SystemInfoPluginData saved by one
 * SystemInfoDataUtility is loaded unchanged by another. The second test uses its own temporary
 * cache folder and no event logs or registry.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torritix.Client.Framework.Interfaces;
using Torritix.Genoa.Agent.Plugin.SystemInfo.Implementations;
using Torritix.Genoa.Agent.Plugin.SystemInfo.Models;
using Torritix.Genoa.Agent.Plugin.SystemInfo.Utilities;
using Xunit;
using OperatingSystem = Torritix.Genoa.Agent.Plugin.SystemInfo.Models.OperatingSystem;

namespace Torritix.Genoa.Agent.Plugin.SystemInfo.Tests
{
    public class RecordTests
    {
        [Fact]
        public void OperatingSystemJsonLeavesOutNullMetrics()
        {
            // FromStartup alone is expected not to count as data.
            var record = new OperatingSystem { Info = { FromStartup = true } };
            Assert.False(record.HasData());

            // An OsBoot built from an error code alone is expected to carry no duration.
            record.Info.OsBootInfo = new OsBoot(StartupMetricErrorCode.Timeout);
            // The duration is the first time minus the second: 09:01:01.500 minus 09:01:00 gives
            // 1500 ms.
            record.Info.LogonSessionInfo = new Logon(new DateTime(2026, 12, 13, 9, 1, 1, 500), new DateTime(2026, 12, 13, 9, 1, 0));
            // The record's properties sit under an "OperatingSystem" key in the JSON.
            var info = JObject.Parse(JsonConvert.SerializeObject(record))["OperatingSystem"];

            Assert.True(record.HasData());
            // Unset metrics are left out entirely, so the JObject indexer gives null here. Inside
            // a metric, by contrast, a null duration is written as an explicit JSON null, while a
            // null ErrorCode is left out.
            Assert.Null(info["OsStartupInfo"]);
            Assert.Null(info["LastBiosBootDuration"]);
            Assert.Equal(JTokenType.Null, info["OsBootInfo"]["DurationInMs"].Type);
            // The Timeout error code is written as the number -3.
            Assert.Equal(-3, (int)info["OsBootInfo"]["ErrorCode"]);
            Assert.Equal(1500, (int)info["LogonSessionInfo"]["DurationInMs"]);
            Assert.Null(info["LogonSessionInfo"]["ErrorCode"]);
        }

        [Fact]
        public void SystemInfoDataUtilityLoadsWhatAnotherInstanceSaved()
        {
            // A fresh random folder, so that no earlier cache file is there to load.
            var agent = new StandInAgent(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName);
            // A null log is accepted, and loading before anything is saved gives empty lists.
            var empty = new SystemInfoDataUtility(agent, null).Load();
            Assert.Empty(empty.InstalledDrivers);
            Assert.Empty(empty.MemoryModulesInfo);

            var data = new SystemInfoPluginData { PolicyIteration = 7, LastMemoryQuery = new DateTime(2026, 12, 13, 9, 0, 0) };
            var driver = InstalledDriverListTests.Driver("disk", "1.0");
            data.InstalledDrivers.Add(driver);
            ISystemInfoDataUtility utility = new SystemInfoDataUtility(agent, null);
            utility.Save(data);
            // A new instance is used, so the data can only come from the file on disk.
            var loaded = new SystemInfoDataUtility(agent, null).Load();

            Assert.Equal(7, loaded.PolicyIteration);
            // DateTime equality compares ticks only, not Kind.
            Assert.Equal(data.LastMemoryQuery, loaded.LastMemoryQuery);
            var loadedDriver = Assert.Single(loaded.InstalledDrivers);
            Assert.True(loadedDriver.Equals(driver));
            // IsUpdated is expected to be false for a driver equal to the saved one.
            Assert.False(loadedDriver.IsUpdated(driver));
            Directory.Delete(agent.PluginCacheFolder, true);
        }
    }
}
