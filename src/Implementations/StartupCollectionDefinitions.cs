/*
 * Holds the fixed timeouts, poll intervals and thresholds used when measuring startup durations,
 * along with helpers that turn minutes or seconds into milliseconds. Every member is static, so
 * callers read the values without creating an instance.
 */
namespace Torritix.Genoa.Agent.Plugin.SystemInfo.Implementations
{
    public class StartupCollectionDefinitions
    {
        // time conversion constants
        private const int MS_PER_SEC = 1000;
        private const int SEC_PER_MIN = 60;

        // time conversion functions
        internal static int MinutesToMilliseconds(int minutes) => minutes * SEC_PER_MIN * MS_PER_SEC;
        internal static int SecondsToMilliseconds(int seconds) => seconds * MS_PER_SEC;

        // task timeout definitions
        public static readonly int OS_LOGON_DURATION_TIMEOUT_MINUTES = 15;
        public static readonly int OS_BOOT_DURATION_TIMEOUT_MINUTES = 5;
        public static readonly int OS_STARTUP_DURATION_TIMEOUT_MINUTES = 15;

        // duration collection parameters
        public static readonly int PERF_CTR_POLL_SEC = 1;
        public static readonly int PROCESSOR_PCT_IDLE_THRESHOLD = 80;
        public static readonly int EXPLORER_POLL_INTERVAL_SEC = 1;
        public static readonly int WMI_WAIT_LOGON_SESSION_SEC = 30;

        // starttime acquisition
        public static readonly int MAX_AGE_EXPLORER_MINUTES = 8;
    }
}
