/*
 * Measures startup timings: firmware POST time and the last boot time from the registry and WMI,
 * logon and explorer.exe start times from process-creation events (4688) in the Security event
 * log, and the moment the processor first reaches an idle threshold. The last boot time and the
 * logon session start are cached as strings under one registry key. DidReboot and DidLogon compare
 * the current WMI values against that cache. Each of the three duration methods checks the audit
 * setting and arms a one-shot timer that cancels a token linked with the caller's token. It then
 * polls its sources until data appears and maps timeout, shutdown or any other failure to a
 * StartupMetricErrorCode. Process-creation lookups all go through the delegate assigned in the
 * constructor.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Torritix.Genoa.Agent.Plugin.Common.EventLog;
using Torritix.Genoa.Agent.Plugin.Common.Interfaces;
using Torritix.Genoa.Agent.Plugin.Common.Utilities;
using Torritix.Genoa.Agent.Plugin.SystemInfo.Interfaces;
using Torritix.Genoa.Agent.Plugin.SystemInfo.Models;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;

namespace Torritix.Genoa.Agent.Plugin.SystemInfo.Implementations
{
    /// <summary>
    /// Computes reboot, logon, and other startup-related metrics.
    /// </summary>
    public sealed class StartupDataCollector : IStartupDataCollector
    {
        /// <summary>
        /// Supplies the last boot time and the logon session start time. Its IsAvailable check
        /// gates LastBiosBootDuration and GetOsBootDurationAsync.
        /// </summary>
        private readonly IWMI _wmi;
        /// <summary>
        /// Used to read the firmware POST time, and to read and write the cached timestamps under
        /// the Torritix Insights key.
        /// </summary>
        private readonly IRegistryWrapper _registry;
        private readonly ILog? _log;
        /// <summary>
        /// Percentage the processor _Total "% Idle Time" must reach, averaged over one poll
        /// interval, before GetIdleTimestampAsync stops sampling.
        /// </summary>
        private readonly int _processorPctIdleThreshold = StartupCollectionDefinitions.PROCESSOR_PCT_IDLE_THRESHOLD;
        /// <summary>
        /// Converted to milliseconds, it serves both as the cancel timer's due time and as the
        /// upper bound on a reported OS startup duration.
        /// </summary>
        private readonly int _OSStartupDurationTimeoutMinutes = StartupCollectionDefinitions.OS_STARTUP_DURATION_TIMEOUT_MINUTES;
        /// <summary>
        /// Three states: null gives Unknown, false gives AuditPolicyDisabled, and true lets the
        /// three duration methods go on to query process-creation events.
        /// </summary>
        private readonly bool? _processCreationAuditingEnabled;

        /// <summary>
        /// Takes the parent process path, the new process path and a token, and returns the time of
        /// the newest matching creation event, or null. Both GetLogonEventAsync and
        /// GetExplorerStartedAsync poll through it.
        /// </summary>
        private Func<string, string, CancellationToken, DateTime?> GetLatestProcessCreationEvent { get; set; }

        /// <summary>
        /// If the most recently cached last reboot time occurred before the actually
        /// reported last reboot time, then it is clear that a reboot occurred.  We
        /// cache the obtained reboot time.  If the obtained time from WMI is later than
        /// the cached time, then we report that a reboot is detected.
        /// </summary>
        public bool DidReboot
        {
            get
            {
                // Only reads the cache and never writes it. A mismatch therefore keeps being
                // reported until the new boot time is cached, for example by
                // GetLastBootupTimeAsync.
                var compareResult = CompareAgainstRegistry(
                    "LastOsBoot",
                    _wmi?.GetOperatingSystem()?.LastBootUpTime
                );
                // Null means the cache was unreadable or WMI gave no time. The int.MinValue
                // sentinel is negative, so it counts as a reboot below.
                int result = compareResult ?? int.MinValue;
   
                if (result == int.MinValue)
                {
                    _log?.Trace("DidReboot: Missing information on the last bootup. Continuing as if a reboot occurred.");
                }

                // Any nonzero result means the whole seconds differ. Example: cached "08:00:05"
                // and WMI 08:00:05.9 both truncate to 08:00:05, giving 0, so no reboot.
                var didReboot = result > 0 || result < 0;
                if (didReboot)
                {
                    _log?.Trace("DidReboot: Detected reboot.");
                }
                return didReboot;
            }
        }

        /// <summary>
        /// Reports whether a logon is detected. 
        /// </summary>
        public bool DidLogon
        {
            get
            {
                var compareResult = CompareAgainstRegistry(
                    "LastLogon",
                    _wmi?.GetLogonSession()?.StartTime
                );

                // Same sentinel as DidReboot: int.MinValue is below zero, so missing data reports
                // a logon.
                int result = compareResult ?? int.MinValue;
                if (result == int.MinValue)
                {
                    _log?.Trace("DidLogon: Missing information on the last logon. Continuing as if a logon occurred.");
                }

                if (result < 0)
                {
                    _log?.Trace("DidLogon: Detected log-on.");
                }

                // Only a negative result counts, meaning the cached session start is earlier than
                // WMI's. A cached time later than WMI's gives a positive result and reports no
                // logon, unlike DidReboot.
                return result < 0;
            }
        }

        /// <summary>
        /// Returns the BIOS boot duration, in milliseconds.
        /// </summary>
        /// <remarks>
        /// A <c>null</c> is returned if not available.
        /// </remarks>
        public int? LastBiosBootDuration
        {
            get
            {
                // Stays 0 if the registry read throws, which turns into null below.
                var bootDuration = 0;
                try
                {
                    // An absent value reads as the default 0, which is treated as unavailable.
                    bootDuration = (int) _registry.GetRegKeyInt("SYSTEM\\CurrentControlSet\\Control\\Session Manager\\Power", "FwPOSTTime", 0);
                }
                catch (Exception ex)
                {
                    _log?.Error($"{nameof(LastBiosBootDuration)}: Error getting FwPOSTTime from registry, ex: {ex.Message}");
                    _log?.Trace($"{nameof(LastBiosBootDuration)}: {ex}");
                }

                // Returns null whenever WMI is unavailable, even if the registry held a nonzero
                // POST time.
                if (!_wmi.IsAvailable() || bootDuration == 0)
                {
                    return null;
                }

                return bootDuration;
            }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="wmi">WMI wrapper</param>
        /// <param name="registry">Registry wrapper</param>
        /// <param name="log">Log</param>
        public StartupDataCollector(IWMI wmi, IRegistryWrapper registry, ILog? log, bool? processCreationAuditingEnabled = null)
        {
            _wmi = wmi;
            _registry = registry;
            _log = log;
            _processCreationAuditingEnabled = processCreationAuditingEnabled;

            /*  Defaults to querying the event log. */
            GetLatestProcessCreationEvent = (parentProcess, process, cancellationToken) =>
            {
                // Returns the newest Security log event 4688 whose NewProcessName and
                // ParentProcessName equal the given full paths exactly and which was created
                // within the last hour. Callers must therefore pass complete paths.
                try
                {
                    // Generating a query that is filtered by timespan to exclude events generated
                    // explrorer.exe that most likely weren't related to userinit.exe
                    var generationTime = DateTime.UtcNow.AddHours(-1);
                    using (var latestProcessCreationEvent = EventLogUtility.QueryLatestEvent(
                        "Security",
                        $"*[EventData[Data[@Name='NewProcessName']='{process}'] and " +
                        $"EventData[Data[@Name='ParentProcessName']='{parentProcess}'] and " +
                        $"System[(EventID='4688')] and " +
                        $"System/TimeCreated/@SystemTime >= '" + $"{generationTime.ToString("yyyy-MM-ddTHH:mm:ss.fffffffZ")}']",
                        cancellationToken,
                        log
                    ))
                    {
                        // With no match it returns null so the pollers try again. A match is
                        // parsed, and only its event time is returned.
                        if (latestProcessCreationEvent != null)
                        {
                            var processCreationEvent = ProcessCreationEventHandler.ParseEvent(latestProcessCreationEvent);
                            return processCreationEvent.EventTime;
                        }
                    }
                    return null;
                }
                catch (OperationCanceledException ex) when (ex.CancellationToken == cancellationToken)
                {
                    _log?.Trace($"StartupDataCollector: Canceled querying for '{process}' creation event.");
                    throw;
                }
            };
        }

        /// <summary>
        /// Caches a timestamp to registry
        /// </summary>
        /// <param name="key"></param>
        /// <param name="timestamp"></param>
        public void CacheTimestamp(string key, DateTime timestamp)
        {
            // Writes DateTime.ToString(), whose default format uses the current culture and has no
            // fractional seconds. CompareAgainstRegistry parses it back with culture-sensitive
            // DateTime.TryParse and truncates the other side to whole seconds, so the two line up.
            // Write failures are logged and swallowed.
            try
            {
                _registry.SetRegKeyString("SOFTWARE\\TORRITIX\\Torritix Insights", key, timestamp.ToString());
                _log?.Trace($"{nameof(CacheTimestamp)}: Storing '{key}': '{timestamp}' in registry.");
            }
            catch (Exception ex)
            {
                _log?.Error($"{nameof(CacheTimestamp)}: Error saving {key} to registry, ex: {ex.Message}");
                _log?.Trace($"{nameof(CacheTimestamp)}: {ex}");
            }
        }

        #region OS Boot Duration

        /// <summary>
        /// 
        /// Get how much time it took from from OS Boot to OS Logon
        /// 
        /// </summary>
        /// <returns>Task <StartupMetric></returns>
        public async Task<StartupMetric> GetOsBootDurationAsync(CancellationToken cancellationToken)
        {
            // Only this duration method checks WMI, because its boot time comes from WMI.
            if (!_wmi.IsAvailable())
            {               
                _log?.Warning($"{nameof(GetOsBootDurationAsync)}: WMI is not available. Setting {nameof(StartupMetric.ErrorCode)}: {StartupMetricErrorCode.Unknown}");
                return new OsBoot(StartupMetricErrorCode.Unknown);
            }

            // Process-creation auditing must be known to be on; the logon event below is a 4688
            // event.
            if (_processCreationAuditingEnabled is null)
            {
                _log?.Warning($"{nameof(GetOsBootDurationAsync)}: Unable to determine current process audit settings. Setting {nameof(StartupMetric.ErrorCode)}: {StartupMetricErrorCode.Unknown}");
                return new OsBoot(StartupMetricErrorCode.Unknown);
            }

            if (_processCreationAuditingEnabled == false)
            {
                _log?.Warning($"{nameof(GetOsBootDurationAsync)}: Auditing is disabled. Setting {nameof(StartupMetric.ErrorCode)}: {StartupMetricErrorCode.AuditPolicyDisabled}");
                return new OsBoot(StartupMetricErrorCode.AuditPolicyDisabled);
            }

            // The same millisecond value is the timer's due time and the upper bound checked
            // against the result's duration.
            var timeout = StartupCollectionDefinitions.MinutesToMilliseconds(StartupCollectionDefinitions.OS_BOOT_DURATION_TIMEOUT_MINUTES);
            _log?.Info($"{nameof(GetOsBootDurationAsync)}: Setting timeout to {StartupCollectionDefinitions.OS_BOOT_DURATION_TIMEOUT_MINUTES} minutes...");

            // The timer cancels timeoutTokenSource. The linked token fires on either that source
            // or the caller's token, and it is the token handed to every collector below.
            using var timeoutTokenSource = new CancellationTokenSource();
            using var linkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(timeoutTokenSource.Token, cancellationToken);
            try
            {
                // One-shot timer: it fires once after the timeout, with period Infinite. It is
                // disposed when the try block is left, which stops it from firing later.
                using var timer = new Timer(_ => timeoutTokenSource.Cancel(), null, timeout, Timeout.Infinite);
                {
                    // Both callbacks write into this one OsBoot under a lock on it, because the
                    // logon poller can resume on a thread-pool thread.
                    var result = new OsBoot();
                    // GetLastBootupTimeAsync is not async, so its WMI read and cache write finish
                    // during the call, before WhenAll awaits. WhenAll then completes when the
                    // logon event is found, or faults or cancels if either task does.
                    await Task.WhenAll(
                        GetLogonEventAsync(logon => { lock (result) result.LogonTimestamp = logon; }, linkedTokenSource.Token),
                        GetLastBootupTimeAsync(bootup => { lock (result) result.LastBootTimestamp = bootup; }, linkedTokenSource.Token)
                    );

                    // A missing boot time gives Unknown even if the logon was found. The logon
                    // time needs no check, because its poller only returns normally with a value.
                    if (result.LastBootTimestamp == null)
                    {
                        _log?.Warning($"{nameof(GetOsBootDurationAsync)}: Unable to determine last boot time " +
                            $"from WMI. Setting {nameof(StartupMetric.ErrorCode)}: {StartupMetricErrorCode.Unknown}");
                        return new OsBoot(StartupMetricErrorCode.Unknown);
                    }

                    // A duration longer than the timeout window is reported as Timeout instead of
                    // a value. Example: a 600000 ms window and a computed 700000 ms give Timeout.
                    if (result.DurationInMs > timeout)
                    {
                        _log?.Warning($"{nameof(GetOsBootDurationAsync)}: Duration calculated ({result.DurationInMs} ms) is greater than timeout; timing out.");
                        return new OsBoot(StartupMetricErrorCode.Timeout);
                    }

                    _log?.Info($"{nameof(GetOsBootDurationAsync)}: OS Boot Metrics:\n\t" +
                        $"Logon Event: {result.LogonTimestamp}\n\t" +
                        $"Last Bootup: {result.LastBootTimestamp}\n\t" +
                        $"Os Boot Duration: {result.DurationInMs} ms");

                    return result;
                }
            }
            catch (OperationCanceledException ex)
            {
                // The timeout is checked first, so Timeout wins when both tokens are cancelled.
                // The caller's token alone gives ServiceShutdown, and a cancellation from anywhere
                // else gives Unknown.
                if (timeoutTokenSource.IsCancellationRequested)
                {
                    _log?.Warning($"{nameof(GetOsBootDurationAsync)}: The timer expired while collecting the necessary startup metrics.");
                    return new OsBoot(StartupMetricErrorCode.Timeout);
                }

                if (cancellationToken.IsCancellationRequested)
                {
                    _log?.Info($"{nameof(GetOsBootDurationAsync)}: Canceling due to service shutdown...");
                    return new OsBoot(StartupMetricErrorCode.ServiceShutdown);
                }

                _log?.Error($"{nameof(GetOsBootDurationAsync)}: Received unexpected cancellation signal: " + ex.Message);
                _log?.Trace($"{nameof(GetOsBootDurationAsync)}: {ex}");

                return new OsBoot(StartupMetricErrorCode.Unknown);
            }
            catch (Exception ex)
            {
                // Any other failure, such as an exception from the event-log query or WMI, gives
                // Unknown.
                _log?.Error($"{nameof(GetOsBootDurationAsync)}: Exception occurred while retrieving necessary metrics. Exception: " + ex.Message);
                _log?.Trace($"{nameof(GetOsBootDurationAsync)}: Stack Trace: " + ex.StackTrace);
                return new OsBoot(StartupMetricErrorCode.Unknown);
            }
        }


        /// <summary>
        /// Get logon event timestamp by calling GetLatestProcessCreationEvent with sepcified conditions,
        /// this functions call this in a loop (1 sec interval between each loop iteration), until a result is found.
        /// </summary>
        /// <param name="onLogonEventFound">Action to do when found Login event timestamp.</param>
        /// <param name="cancellationToken">Token to cancel execution.</param>
        private async Task GetLogonEventAsync(Action<DateTime?> onLogonEventFound, CancellationToken cancellationToken)
        {
            // Looks for LogonUI.exe created by winlogon.exe, both in the system directory. The
            // loop ends only on a found time, cancellation or an exception. The delay follows
            // every query, including the one that succeeds, so the callback runs one poll interval
            // after the event is found.
            try
            {
                DateTime? logon = null;
                var logonUiPath = Path.Combine(Environment.SystemDirectory, "LogonUI.exe");
                var winLogonPath = Path.Combine(Environment.SystemDirectory, "winlogon.exe");

                while (!logon.HasValue)
                {
                    logon = GetLatestProcessCreationEvent(winLogonPath, logonUiPath, cancellationToken);
                    await Task.Delay(StartupCollectionDefinitions.SecondsToMilliseconds(StartupCollectionDefinitions.EXPLORER_POLL_INTERVAL_SEC), cancellationToken);
                }

                onLogonEventFound(logon);
            }
            catch (OperationCanceledException ex) when (ex.CancellationToken == cancellationToken)
            {
                // The filter only matches cancellation of the linked token passed in. It is
                // rethrown so GetOsBootDurationAsync can tell timeout from shutdown.
                _log?.Trace($"{nameof(GetLogonEventAsync)}: Unable to determine logon event timestamp before cancellation.");
                throw;
            }
        }

        /// <summary>
        /// Get the bootup timestamp by querying the WMI object, the timestamp is cached in the Registry,
        /// then the timestamp is returned (to calling method) to be used as parameter to the callback function.
        /// </summary>
        /// <param name="onLastBootupTimeFound">Action to do when found bootup time.</param>
        /// <param name="cancellationToken">Token to cancel execution.</param>
        private Task GetLastBootupTimeAsync(Action<DateTime?> onLastBootupTimeFound, CancellationToken cancellationToken)
        {
            try
            {
                // The method is not async, so this throws straight out of the call inside the
                // WhenAll argument list. That is still inside the caller's try block.
                cancellationToken.ThrowIfCancellationRequested();
                DateTime? bootupTime = _wmi?.GetOperatingSystem()?.LastBootUpTime;
                if (bootupTime != null)
                {
                    // SpecifyKind relabels the value as Local without shifting the clock reading.
                    bootupTime = DateTime.SpecifyKind((DateTime)bootupTime, DateTimeKind.Local);
                    // Caching the boot time makes a later DidReboot compare equal for this same
                    // boot.
                    CacheTimestamp("LastOsBoot", (DateTime)bootupTime);
                }

                // Invoked even with null, so the caller sees a null LastBootTimestamp and returns
                // Unknown.
                onLastBootupTimeFound(bootupTime);
                return Task.CompletedTask;
            }
            catch (OperationCanceledException ex) when (ex.CancellationToken == cancellationToken)
            {
                _log?.Trace($"{nameof(GetLastBootupTimeAsync)}: Unable to determine last bootup timestamp before cancellation.");
                throw;
            }
        }
        #endregion
        /// <summary>
        /// Get OS startup and OS login events timestamps (idle and explorer started).
        /// </summary>
        /// <param name="cancellationToken">Token to cancel execution.</param>
        public async Task<StartupMetric> GetOsStartupDurationAsync(CancellationToken cancellationToken)
        {
            // There is no WMI check here, because this metric uses only the event log and
            // performance counters.
            if (_processCreationAuditingEnabled is null)
            {
                _log?.Warning($"{nameof(GetOsStartupDurationAsync)}: Unable to determine current process audit settings. Setting {nameof(StartupMetric.ErrorCode)}: {StartupMetricErrorCode.Unknown}");
                return new OsStartup(StartupMetricErrorCode.Unknown);
            }

            if (_processCreationAuditingEnabled == false)
            {
                _log?.Warning($"{nameof(GetOsStartupDurationAsync)}: Auditing is disabled. Setting {nameof(StartupMetric.ErrorCode)}: {StartupMetricErrorCode.AuditPolicyDisabled}");
                return new OsStartup(StartupMetricErrorCode.AuditPolicyDisabled);
            }

            var timeout = StartupCollectionDefinitions.MinutesToMilliseconds(_OSStartupDurationTimeoutMinutes);
            _log?.Info($"{nameof(GetOsStartupDurationAsync)}: Setting timeout to {_OSStartupDurationTimeoutMinutes} minutes...");

            using var timeoutTokenSource = new CancellationTokenSource();
            using var linkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(timeoutTokenSource.Token, cancellationToken);
            try
            {
                using var timer = new Timer(_ => timeoutTokenSource.Cancel(), null, timeout, Timeout.Infinite);
                {
			        // The awaits run in order. Idle sampling starts only after the explorer.exe
			        // creation event is found, so the idle timestamp marks the first idle interval
			        // after the shell started. Both steps share one deadline.
			        var result = new OsStartup {
				        ExplorerStarted = await GetExplorerStartedAsync(linkedTokenSource.Token),
				        IdleTimestamp = await GetIdleTimestampAsync(linkedTokenSource.Token)
			        };

			        // As in the other duration methods, a duration above the timeout window is
			        // reported as Timeout.
			        if (result.DurationInMs > timeout)
			        {
				        _log?.Warning($"{nameof(GetOsStartupDurationAsync)}: Duration calculated ({result.DurationInMs} ms) is greater than timeout; timing out.");
				        return new OsStartup(StartupMetricErrorCode.Timeout);
			        }

			        _log?.Info($"OS Startup Metrics:\n\t" +
			                    $"Processor Idle Timestamp: {result.IdleTimestamp}\n\t" +
			                    $"Explorer Started: {result.ExplorerStarted}\n\t" +
			                    $"OS Startup Duration: {result.DurationInMs} ms");

			        return result;
		        }
	        }
	        catch (OperationCanceledException ex)
	        {
		        // Same order as in GetOsBootDurationAsync: timeout first, then shutdown, otherwise
		        // Unknown.
		        if (timeoutTokenSource.IsCancellationRequested)
		        {
			        _log?.Warning($"{nameof(GetOsStartupDurationAsync)}: The timer expired while collecting the necessary startup metrics.");
			        return new OsStartup(StartupMetricErrorCode.Timeout);
		        }

		        if (cancellationToken.IsCancellationRequested)
		        {
			        _log?.Info($"{nameof(GetOsStartupDurationAsync)}: Canceling due to service shutdown...");
			        return new OsStartup(StartupMetricErrorCode.ServiceShutdown);
		        }

		        _log?.Error($"{nameof(GetOsStartupDurationAsync)}: Received unexpected cancellation signal: " + ex.Message);
		        _log?.Trace($"{nameof(GetOsStartupDurationAsync)}: {ex}");

		        return new OsStartup(StartupMetricErrorCode.Unknown);
	        }
	        catch (Exception ex)
	        {
		        _log?.Error($"{nameof(GetOsStartupDurationAsync)}: Exception occurred while retrieving necessary metrics. Exception: " + ex.Message);
		        _log?.Trace($"{nameof(GetOsStartupDurationAsync)}: Stack Trace: " + ex.StackTrace);
		        return new OsStartup(StartupMetricErrorCode.Unknown);
	        }
		}

        /// <summary>
        /// Get timestamp where system idle goes above the idle threshold.
        /// </summary>
        /// <param name="cancellationToken">Token to cancel execution.</param>
        private async Task<DateTime?> GetIdleTimestampAsync(CancellationToken cancellationToken)
        {
            try
            {
                // Stays null when the counter can't be found. The caller then builds an OsStartup
                // with no idle timestamp.
                DateTime? idleTimestamp = null;

                _log?.Trace($"{nameof(GetIdleTimestampAsync)}: Locating necessary counter data...");
                // Walks the Processor category, the _Total instance and the "% Idle Time" counter.
                // Any missing step yields null through ?. and FirstOrDefault.
                var countersForOperatingSystem = PerformanceCounterCategory.GetCategories()
                    ?.FirstOrDefault(cat => cat?.CategoryName == "Processor")
                    ?.GetCounters("_Total")?.FirstOrDefault(ctr => ctr?.CounterName == "% Idle Time");

                if (countersForOperatingSystem != null)
                {
                    using PerformanceCounter percentageIdleTimeCounter = countersForOperatingSystem;
                    _log?.Info($"{nameof(GetIdleTimestampAsync)}: Waiting for processor to hit {_processorPctIdleThreshold}% idle " +
                        $"over sample duration...");
                    // Baseline sample. CounterSample.Calculate needs two raw samples to produce a
                    // percentage over the interval between them.
                    var previousSample = percentageIdleTimeCounter.NextSample();
                    var percentageIdle = 0f;

                    // Each pass waits one poll interval, takes a sample and computes the average
                    // idle time since the previous one. The loop stops at or above the threshold.
                    // Example: with a threshold of 80 and intervals of 42%, 71% and 86%, it stops
                    // after the third pass.
                    do
                    {
                        await Task.Delay(StartupCollectionDefinitions.SecondsToMilliseconds(StartupCollectionDefinitions.PERF_CTR_POLL_SEC), cancellationToken);
                        var currentSample = percentageIdleTimeCounter.NextSample();
                        percentageIdle = CounterSample.Calculate(previousSample, currentSample);
                        _log?.Trace($"{nameof(GetIdleTimestampAsync)}: Processor hit idle: {percentageIdle}");
                        // After the last pass, previousSample holds the sample that closed the
                        // qualifying interval, and its timestamp is used below.
                        previousSample = currentSample;
                        currentSample = percentageIdleTimeCounter.NextSample();
                    }
                    while (percentageIdle < _processorPctIdleThreshold);

                    // The sample timestamp is treated as a file time in 100 ns units. It is read
                    // as UTC and converted to local time, to match the local explorer.exe time it
                    // is paired with.
                    idleTimestamp = TimeZoneInfo.ConvertTimeFromUtc(
                        dateTime: DateTime.FromFileTimeUtc(previousSample.TimeStamp100nSec),
                        destinationTimeZone: TimeZoneInfo.Local);

                    _log?.Info($"{nameof(GetIdleTimestampAsync)}: Processor hit {_processorPctIdleThreshold}% idle: {idleTimestamp}");
                }

                return idleTimestamp;
            }
            catch (OperationCanceledException ex) when (ex.CancellationToken == cancellationToken)
            {
                _log?.Trace($"{nameof(GetIdleTimestampAsync)}: Unable to determine system idle timestamp before cancellation.");
                throw;
            }
            catch (Exception ex)
            {
                // Non-cancellation errors are logged and rethrown, and GetOsStartupDurationAsync
                // maps them to Unknown.
                _log?.Error($"{nameof(GetIdleTimestampAsync)}: Exception occurred while gathering required data: {ex.Message}");
                _log?.Trace($"{nameof(GetIdleTimestampAsync)}: Stack Trace: {ex.StackTrace}");
                throw;
            }
        }

        #region OS Logon Duration
        /// <summary>
        /// Determine how long it took for OS logon.  That is, calculate the delay between user logon
        /// session start and shell is up (explorer started).
        /// </summary>
        /// <param name="cancellationToken">Token to cancel execution.</param>
        public async Task<StartupMetric> GetOsLogonDurationAsync(CancellationToken cancellationToken)
        {
            // Same audit-setting gate as the other two duration methods, because the explorer.exe
            // lookup relies on 4688 events.
            if (_processCreationAuditingEnabled is null)
            {
                _log?.Warning($"{nameof(GetOsLogonDurationAsync)}: Unable to determine current process audit settings. Setting {nameof(StartupMetric.ErrorCode)}: {StartupMetricErrorCode.Unknown}");
                return new Logon(StartupMetricErrorCode.Unknown);
            }

            if (_processCreationAuditingEnabled == false)
            {
                _log?.Warning($"{nameof(GetOsLogonDurationAsync)}: Auditing is disabled, setting {nameof(StartupMetric.ErrorCode)}: {StartupMetricErrorCode.AuditPolicyDisabled}");
                return new Logon(StartupMetricErrorCode.AuditPolicyDisabled);
            }

            var timeout = StartupCollectionDefinitions.MinutesToMilliseconds(StartupCollectionDefinitions.OS_LOGON_DURATION_TIMEOUT_MINUTES);
            _log?.Info($"{nameof(GetOsLogonDurationAsync)}: Setting timeout to {StartupCollectionDefinitions.OS_LOGON_DURATION_TIMEOUT_MINUTES} minutes...");

            using var timeoutTokenSource = new CancellationTokenSource();
            using var linkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(timeoutTokenSource.Token, cancellationToken);
            try
            {
                using var timer = new Timer(_ => timeoutTokenSource.Cancel(), null, timeout, Timeout.Infinite);
                {
                    // Explorer is awaited first. The WMI logon-session wait starts only after it,
                    // and both share one deadline.
                    var explorerStarted = await GetExplorerStartedAsync(linkedTokenSource.Token);

	                var logonSessionStartTime = await GetLogonStartTimestampAsync(linkedTokenSource.Token);

	                // Logon derives DurationInMs from these two timestamps.
	                var result = new Logon()
			        {
				        ExplorerStarted = explorerStarted,
				        LogonSessionStartTime = logonSessionStartTime
			        };

			        if (result.DurationInMs > timeout)
			        {
				        _log?.Warning($"{nameof(GetOsLogonDurationAsync)}: Duration calculated ({result.DurationInMs} ms) is greater than timeout; timing out.");
				        return new Logon(StartupMetricErrorCode.Timeout);
			        }

			        _log?.Info($"OS Logon Metrics:\n\t" +
				        $"Explorer Started: {result.ExplorerStarted}\n\t" +
				        $"Session Started: {result.LogonSessionStartTime}\n\t" +
				        $"Logon Duration: {result.DurationInMs} ms");

			        return result;
		        }
	        }
	        catch (OperationCanceledException ex)
	        {
		        // Timeout is tested first, then shutdown; any other cancellation gives Unknown.
		        if (timeoutTokenSource.IsCancellationRequested)
		        {
			        _log?.Warning($"{nameof(GetOsLogonDurationAsync)}: The timer expired while collecting the necessary startup metrics.");
			        return new Logon(StartupMetricErrorCode.Timeout);
		        }

		        if (cancellationToken.IsCancellationRequested)
		        {
			        _log?.Info($"{nameof(GetOsLogonDurationAsync)}: Canceling due to service shutdown...");
			        return new Logon(StartupMetricErrorCode.ServiceShutdown);
		        }

		        _log?.Error($"{nameof(GetOsLogonDurationAsync)}: Received unexpected cancellation signal: " + ex.Message);
		        _log?.Trace($"{nameof(GetOsLogonDurationAsync)}: {ex}");

		        return new Logon(StartupMetricErrorCode.Unknown);
	        }
	        catch (Exception ex)
	        {
		        _log?.Error($"{nameof(GetOsLogonDurationAsync)}: Exception occurred while retrieving necessary metrics. Exception: " + ex.Message);
		        _log?.Trace($"{nameof(GetOsLogonDurationAsync)}: Stack Trace: " + ex.StackTrace);
		        return new Logon(StartupMetricErrorCode.Unknown);
	        }
		}
        /// <summary>
        /// Determine the start time of the logon session of the current user by querying
        /// the WMI object repeadly until start timestap data is found.
        /// </summary>
        private async Task<DateTime?> GetLogonStartTimestampAsync(CancellationToken cancellationToken)
        {
            try
            {
                DateTime? startTime = null;

                // The delay comes before each WMI read, so even an available start time arrives
                // only after the wait. Polling repeats until WMI returns a value.
                while (startTime == null)
                {
                    _log?.Info($"{nameof(GetLogonStartTimestampAsync)}: Waiting {StartupCollectionDefinitions.WMI_WAIT_LOGON_SESSION_SEC} seconds prior to collecting " +
                        $"last logon session from WMI.");

                    await Task.Delay(StartupCollectionDefinitions.SecondsToMilliseconds(StartupCollectionDefinitions.WMI_WAIT_LOGON_SESSION_SEC), cancellationToken);
                    startTime = _wmi?.GetLogonSession()?.StartTime;

                    if (startTime != null)
                    {
                        // Relabels the value as Local without shifting it, then caches it so a
                        // later DidLogon compares equal for this session.
                        startTime = DateTime.SpecifyKind((DateTime)startTime, DateTimeKind.Local);
                        CacheTimestamp("LastLogon", (DateTime)startTime);
                    }
                }

                return startTime;
            }
            catch (OperationCanceledException ex) when (ex.CancellationToken == cancellationToken)
            {
                _log?.Trace($"{nameof(GetLogonStartTimestampAsync)}: Unable to determine last logon session start timestamp before cancellation.");
                throw;
            } 
        }

        /// <summary>
        /// Determine when explorer.exe was started.
        /// </summary>
        /// <param name="cancellationToken">Token to cancel execution.</param>
        private async Task<DateTime?> GetExplorerStartedAsync(CancellationToken cancellationToken)
        {
            try
            {
                // Polls until a creation event is found. A found start older than the maximum age
                // is stale: the generic exception thrown for it passes the cancellation-only
                // filter, and the caller returns Unknown. Example: with a 10-minute limit, a start
                // 12 minutes ago gives 720000 ms, above 600000, and throws.
                DateTime? explorerStarted = null;

                _log?.Info($"{nameof(GetExplorerStartedAsync)}: Waiting for most recent explorer.exe startup timestamp...");
                while (explorerStarted == null)
                {
                    explorerStarted = getExplorerStartedTimestamp();
                    if (explorerStarted != null)
                    {
                        // Age is measured against local now, so it assumes the event time is local
                        // too.
                        TimeSpan timeSinceExplorerStart = DateTime.Now - (DateTime)explorerStarted;
                        if (timeSinceExplorerStart.TotalMilliseconds <= StartupCollectionDefinitions.MinutesToMilliseconds(StartupCollectionDefinitions.MAX_AGE_EXPLORER_MINUTES))
                        {
                            _log?.Info($"{nameof(GetExplorerStartedAsync)}: Found explorer.exe process that started {timeSinceExplorerStart.TotalMilliseconds} ms ago.");
                        }
                        else
                        {
                            _log?.Warning($"{nameof(GetExplorerStartedAsync)}: Found explorer.exe process but ignoring it as time difference is {timeSinceExplorerStart.TotalMilliseconds} ms, which is greated than max age {StartupCollectionDefinitions.MAX_AGE_EXPLORER_MINUTES} minutes.");
                            throw new Exception("The max age, in minutes, of a found explorer.exe start timestamp exceeds required limit.");
                        }
                    }

                    // The delay also follows the successful query, as in GetLogonEventAsync.
                    await Task.Delay(StartupCollectionDefinitions.SecondsToMilliseconds(StartupCollectionDefinitions.EXPLORER_POLL_INTERVAL_SEC), cancellationToken);
                }

                return explorerStarted;
            }
            catch (OperationCanceledException ex) when (ex.CancellationToken == cancellationToken)
            {
                _log?.Trace($"{nameof(GetExplorerStartedAsync)}: Unable to determine explorer.exe startup timestamp before cancellation.");
                throw;
            }

            DateTime? getExplorerStartedTimestamp()
            {
                // explorer.exe is expected in the Windows folder and its parent userinit.exe in
                // the system directory. The event data must match these full paths exactly.
                var process = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe");
                var parentProcess = Path.Combine(Environment.SystemDirectory, "userinit.exe");

                var explorerExeStartTime = GetLatestProcessCreationEvent(parentProcess, process, cancellationToken);
                if (explorerExeStartTime != null)
                {
                    _log?.Info($"{nameof(getExplorerStartedTimestamp)}: Found explorer.exe process that started at {explorerExeStartTime}.");
                    return explorerExeStartTime;
                }
                return null;
            }
        }
        #endregion

        /// <summary>
        /// This comparison is needed because we could either miss the windows event or receive the events
        /// for the same bootup cycle by mistake.  We assume the timestamp from WMI is more reliable than
        /// what we receive through the event log.  It should be noted that because we are comparing
        /// timestamps in the range of tens of seconds and new reboots would be years apart, we are ignoring
        /// the portions of the timestamps below whole seconds.  It should be sufficient with
        /// the resulting comparison, if the seconds don't match, we can assume a new event has occurred.
        /// </summary>
        private int? CompareAgainstRegistry(string key, DateTime? time)
        {
            try
            {
                // A missing value is read as the null default, which TryParse rejects, so canParse
                // becomes false.
                var canParse = DateTime.TryParse(_registry.GetRegKeyString("SOFTWARE\\TORRITIX\\Torritix Insights", key, null), out DateTime cachedDate);
                if (!canParse)
                {
                    _log?.Warning($"{nameof(CompareAgainstRegistry)}: The cached date for key '{key}' was invalid... Returning null.");
                }

                // Both checks are logged independently, so both warnings can appear for one call.
                var validTime = time != null;
                if (!validTime)
                {
                    _log?.Warning($"{nameof(CompareAgainstRegistry)}: The 'time' argument was null while comparing against cached date for key '{key}'... Returning null.");
                }

                if (canParse && validTime)
                {
                    _log?.Trace($"{nameof(CompareAgainstRegistry)}: The dates are valid. Cached date for key '{key}': {cachedDate} | Time argument: {(DateTime)time}");
                    // Truncates to whole seconds by subtracting the remainder ticks. Example:
                    // 08:00:05.7 has 7,000,000 remainder ticks and becomes 08:00:05.
                    // DateTime.Compare looks only at ticks and ignores Kind. The result is
                    // negative if the cached time is earlier, 0 for the same second, and positive
                    // if it is later.
                    DateTime truncatedDateTime = cachedDate.AddTicks(-(cachedDate.Ticks % TimeSpan.TicksPerSecond));
                    DateTime truncatedDateTimeWMI = ((DateTime)time).AddTicks(-(((DateTime)time).Ticks % TimeSpan.TicksPerSecond));
                    return DateTime.Compare(truncatedDateTime, truncatedDateTimeWMI);
                }
            }
            catch (Exception ex)
            {
                // A registry exception is logged and falls through to the null result.
                _log?.Error($"{nameof(CompareAgainstRegistry)}: Unable to get {key} from registry, ex: {ex.Message}");
                _log?.Trace($"{nameof(CompareAgainstRegistry)}: {ex}");
            }

            // Null covers an unparsable cache, a null time or a registry failure. DidReboot and
            // DidLogon map it to int.MinValue.
            return null;
        }
    }
}
