/*
 * Models a startup duration result that carries either two timestamps or an error code, and
 * serializes it to JSON. Each sealed subclass computes DurationInMs as the absolute millisecond
 * gap between its own pair of timestamps, and yields null when either one is missing. The
 * error-code constructors leave both timestamps unset, so such a metric serializes a null duration
 * next to its negative ErrorCode. The other constructors leave ErrorCode null.
 */
using System;
using Torritix.Genoa.Agent.Plugin.SystemInfo.Implementations;
using Newtonsoft.Json;

namespace Torritix.Genoa.Agent.Plugin.SystemInfo.Implementations
{
    /// <summary>
    /// Every value is negative; the base constructor stores the cast value, so Timeout is written
    /// as ErrorCode -3.
    /// </summary>
    public enum StartupMetricErrorCode
    {
        Unknown = -1,
        AuditPolicyDisabled = -2,
        Timeout = -3,
        ServiceShutdown = -4
    };
}

namespace Torritix.Genoa.Agent.Plugin.SystemInfo.Models
{
    public abstract class StartupMetric
    {
        protected StartupMetric() { }

        protected StartupMetric(StartupMetricErrorCode error)
        {
            ErrorCode = (int)error;
        }

        /// <summary>
        /// The duration is written even when null, whereas ErrorCode below is dropped when null, so
        /// a successful metric carries no ErrorCode key.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Include)]
        public abstract int? DurationInMs { get; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int? ErrorCode { get; protected set; }
    }

    /// <summary>
    /// Duration metric for OS Logon
    /// </summary>
    public sealed class Logon: StartupMetric
    {
        /// <summary>
        /// Delegates with two nulls, so a default Logon has a null duration and no error code.
        /// </summary>
        public Logon() : this(null, null) { }

        public Logon(DateTime? explorerStarted, DateTime? logonSessionStartTime)
        {
            ExplorerStarted = explorerStarted;
            LogonSessionStartTime = logonSessionStartTime;
        }

        public Logon(StartupMetricErrorCode error) : base(error) { }

        [JsonProperty(NullValueHandling = NullValueHandling.Include)]
        public override int? DurationInMs
        {
            get
            {
                if (ExplorerStarted == null || LogonSessionStartTime == null) return null;

                // Math.Abs makes the order of the two timestamps irrelevant, so stamps 3.5 seconds
                // apart give 3500 either way. Convert.ToInt32 rounds the fractional milliseconds
                // and throws OverflowException for gaps above int.MaxValue milliseconds, about
                // 24.8 days. Subtraction uses raw ticks, so both values need the same
                // DateTimeKind.
                return Math.Abs(Convert.ToInt32((ExplorerStarted.Value - LogonSessionStartTime.Value).TotalMilliseconds));
            }
        }

        [JsonProperty(NullValueHandling = NullValueHandling.Include)]
        public DateTime? ExplorerStarted { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Include)]
        public DateTime? LogonSessionStartTime { get; set; }
    }

    /// <summary>
    /// Duration metric for OS Boot
    /// </summary>
    public sealed class OsBoot: StartupMetric
    {
        public OsBoot() : this(null, null) { }

        public OsBoot(DateTime? logon, DateTime? lastBootTime)
        {
            LogonTimestamp = logon;
            LastBootTimestamp = lastBootTime;
        }

        public OsBoot(StartupMetricErrorCode error) : base(error) { }

        /// <summary>
        /// Difference between logon and last boot timestamps
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Include)]
        public override int? DurationInMs
        {
            get
            {
                if (LogonTimestamp == null || LastBootTimestamp == null) return null;

                // Same calculation as Logon: a boot 90 seconds before logon gives 90000.
                return Math.Abs(Convert.ToInt32((LogonTimestamp.Value - LastBootTimestamp.Value).TotalMilliseconds));
            }
        }

        [JsonProperty(NullValueHandling = NullValueHandling.Include)]
        public DateTime? LogonTimestamp { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Include)]
        public DateTime? LastBootTimestamp { get; set; }
    }

    public sealed class OsStartup: StartupMetric
    {
        public OsStartup() : this(null, null) { }

        public OsStartup(DateTime? idleTimestamp, DateTime? explorerStarted)
        {
            IdleTimestamp = idleTimestamp;
            ExplorerStarted = explorerStarted;
        }

        public OsStartup(StartupMetricErrorCode error) : base(error) { }

        /// <summary>
        /// Difference between Explorer Process start time and Idle Timestamp
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Include)]
        public override int? DurationInMs
        {
            get
            {
                if (ExplorerStarted == null || IdleTimestamp == null) return null;

                // Abs keeps the result positive even when the idle moment comes after Explorer
                // started.
                return Math.Abs(Convert.ToInt32((ExplorerStarted.Value - IdleTimestamp.Value).TotalMilliseconds));
            }
        }

        [JsonProperty(NullValueHandling = NullValueHandling.Include)]
        public DateTime? IdleTimestamp { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Include)]
        public DateTime? ExplorerStarted { get; set; }
    }
}
