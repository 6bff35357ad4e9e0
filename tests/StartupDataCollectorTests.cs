/*
 * Runs StartupDataCollector against Machine folders. The reboot and logon flags come from
 * comparing cached registry timestamps with WMI, and the BIOS duration comes from the FwPOSTTime
 * registry value. The three async metrics come from 4688 events, and the tests also check their
 * error codes. The asserts expect the following behaviour. The boot duration runs from the WMI
 * boot time to LogonUI.exe started by winlogon.exe. The logon duration runs from the WMI session
 * start to explorer.exe started by userinit.exe. Getting a metric leaves the matching flag false
 * afterwards.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Torritix.Genoa.Agent.Plugin.SystemInfo.Implementations;
using Xunit;

namespace Torritix.Genoa.Agent.Plugin.SystemInfo.Tests
{
    [Collection(nameof(Machine))]
    public class StartupDataCollectorTests
    {
        [Fact]
        public void DidRebootComparesTheCachedBootWithWmiToTheSecond()
        {
            // Machine.Now is a whole second, so the WMI boot time sits 300 ms past that second.
            var boot = Machine.Now.AddMinutes(-10).AddMilliseconds(300);
            using var machine = new Machine(boot, null);
            var collector = machine.Collector();

            // Machine cleared the registry, so there is no cached boot and a reboot is reported.
            Assert.True(collector.DidReboot);
            // The cache becomes 800 ms past the same second as WMI's 300 ms, which is expected to
            // count as the same boot.
            collector.CacheTimestamp("LastOsBoot", boot.AddMilliseconds(500));
            Assert.False(collector.DidReboot);
            // Five seconds off is a different second, so a reboot is reported again.
            collector.CacheTimestamp("LastOsBoot", boot.AddSeconds(-5));
            Assert.True(collector.DidReboot);
        }

        [Fact]
        public void DidLogonOnlyWhenTheCachedLogonIsEarlier()
        {
            var logon = Machine.Now.AddMinutes(-5);
            // The boot is set one minute before the logon.
            using var machine = new Machine(logon.AddMinutes(-1), logon);
            var collector = machine.Collector();

            // A cached logon earlier than WMI's session start means a new logon.
            collector.CacheTimestamp("LastLogon", logon.AddMinutes(-1));
            Assert.True(collector.DidLogon);
            // A cached logon later than WMI's session start is not treated as a new logon.
            collector.CacheTimestamp("LastLogon", logon.AddMinutes(1));
            Assert.False(collector.DidLogon);
            // Without a Win32_LogonSession element, GetLogonSession gives null. The same collector
            // is then expected to report a logon, so each get reads WMI again.
            File.WriteAllText(Path.Combine(machine.Folder, "wmi.xml"), "<Wmi/>");
            Assert.True(collector.DidLogon);
        }

        [Fact]
        public void LastBiosBootDurationComesFromFwPostTime()
        {
            using var machine = new Machine(Machine.Now, null);
            using var power = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager\Power");

            // Passing false means an absent value is not an error. Without the value, the duration
            // is null.
            power.DeleteValue("FwPOSTTime", false);
            Assert.Null(machine.Collector().LastBiosBootDuration);
            // An int is stored as a DWORD. A new collector is made for each assertion.
            power.SetValue("FwPOSTTime", 4321);
            Assert.Equal(4321, machine.Collector().LastBiosBootDuration);
        }

        [Fact]
        public async Task OsBootDurationRunsFromBootToLogonUi()
        {
            var boot = Machine.Now.AddMinutes(-10);
            // LogonUI starts 45 s after boot and explorer 90 s after boot. Only LogonUI ends the
            // span, so 45000 ms is expected.
            using var machine = new Machine(boot, null,
                (boot.AddSeconds(45), "winlogon.exe", "LogonUI.exe"),
                (boot.AddSeconds(90), "userinit.exe", "explorer.exe"));
            var collector = machine.Collector();

            var metric = await collector.GetOsBootDurationAsync(CancellationToken.None);

            Assert.Equal(45000, metric.DurationInMs);
            Assert.Null(metric.ErrorCode);
            // After the metric is taken, the boot is expected to be cached.
            Assert.False(collector.DidReboot);
        }

        [Fact]
        public async Task OsBootDurationErrorCodes()
        {
            var boot = Machine.Now.AddMinutes(-20);
            // A LogonUI event six minutes after boot is expected to give -3, the Timeout code.
            using var machine = new Machine(boot, null, (boot.AddMinutes(6), "winlogon.exe", "LogonUI.exe"));

            Assert.Equal(-3, (await machine.Collector().GetOsBootDurationAsync(CancellationToken.None)).ErrorCode);
            // With auditing off the code is -2, and when auditing is unknown it is -1.
            Assert.Equal(-2, (await machine.Collector(false).GetOsBootDurationAsync(CancellationToken.None)).ErrorCode);
            Assert.Equal(-1, (await machine.Collector(null).GetOsBootDurationAsync(CancellationToken.None)).ErrorCode);
            // new CancellationToken(true) is already cancelled, which gives -4 even with auditing
            // on.
            Assert.Equal(-4, (await machine.Collector().GetOsBootDurationAsync(new CancellationToken(true))).ErrorCode);
            // Without wmi.xml the boot time is unknown, and -1 is expected as well.
            File.Delete(Path.Combine(machine.Folder, "wmi.xml"));
            Assert.Equal(-1, (await machine.Collector().GetOsBootDurationAsync(CancellationToken.None)).ErrorCode);
        }

        [Fact]
        public async Task OsLogonDurationRunsFromLogonSessionToExplorer()
        {
            var logon = Machine.Now.AddMinutes(-3);
            // LogonUI starts 30 s before the session and explorer 20 s after it. The span starts
            // at the session, so 20000 ms is expected and the LogonUI event plays no part.
            using var machine = new Machine(logon.AddMinutes(-1), logon,
                (logon.AddSeconds(-30), "winlogon.exe", "LogonUI.exe"),
                (logon.AddSeconds(20), "userinit.exe", "explorer.exe"));
            var collector = machine.Collector();

            var metric = await collector.GetOsLogonDurationAsync(CancellationToken.None);

            Assert.Equal(20000, metric.DurationInMs);
            Assert.Null(metric.ErrorCode);
            // After the metric is taken, the logon is expected to be cached.
            Assert.False(collector.DidLogon);
        }

        [Fact]
        public async Task OsStartupDurationErrorCodes()
        {
            // Here wmi.xml has no logon time and there is no LogonUI event, only explorer.
            using var machine = new Machine(Machine.Now.AddMinutes(-30), null, (Machine.Now.AddMinutes(-20), "userinit.exe", "explorer.exe"));

            // -1 is expected even with auditing on, while turning auditing off still gives -2.
            Assert.Equal(-1, (await machine.Collector().GetOsStartupDurationAsync(CancellationToken.None)).ErrorCode);
            Assert.Equal(-2, (await machine.Collector(false).GetOsStartupDurationAsync(CancellationToken.None)).ErrorCode);
        }
    }
}
