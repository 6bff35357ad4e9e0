using System;
using System.Threading;
using System.Threading.Tasks;
using Torritix.Genoa.Agent.Plugin.SystemInfo.Implementations;
using Torritix.Genoa.Agent.Plugin.SystemInfo.Models;

namespace Torritix.Genoa.Agent.Plugin.SystemInfo.Interfaces;

/// <summary>
/// Collects boot, logon and startup durations. Each async call returns a StartupMetric that may
/// carry an error code instead of a duration.
/// </summary>
public interface IStartupDataCollector
{
    /// <summary>
    /// Did we reboot since the last boot info measurement happened?
    /// </summary>
    bool DidReboot { get; }

    /// <summary>
    /// Indicates whether the data collector was started from startup
    /// </summary>
    bool DidLogon { get; }

    /// <summary>
    /// Last BIOS boot time in milliseconds
    /// </summary>
    int? LastBiosBootDuration { get; }

    /// <summary>
    /// Cache the timestamp that occurred prior to the plugin starting.
    ///
    /// This timestamp may be used as a starting point for various queries/measurements.
    /// </summary>
    void CacheTimestamp(string key, DateTime timestamp);

    /// <summary>
    /// Get the OS Boot duration
    /// </summary>
    Task<StartupMetric> GetOsBootDurationAsync(CancellationToken externalToken);

    /// <summary>
    /// Get the OS Logon duration
    /// </summary>
    Task<StartupMetric> GetOsLogonDurationAsync(CancellationToken externalToken);

    /// <summary>
    /// Get the OS Startup duration
    /// </summary>
    Task<StartupMetric> GetOsStartupDurationAsync(CancellationToken externalToken);
}
