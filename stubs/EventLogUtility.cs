// Stand-in for the Windows event log behind the common plug-in library's EventLogUtility and
// ProcessCreationEventHandler, which are not here: reads <logName>.xml of a stand-in machine folder,
// an <Events> root holding <Event> elements as Windows writes them, without their namespace.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using System.Xml.XPath;
using Torritix.Client.Framework.Common;

namespace Torritix.Genoa.Agent.Plugin.Common.EventLog
{
    public static class EventLogUtility
    {
        /// <summary>
        /// The stand-in machine folder that holds the logs.
        /// </summary>
        public static string LogFolder { get; set; } = "";

        private const string TimeBound = @"System/TimeCreated/@SystemTime\s*>=\s*'([^']*)'";

        /// <summary>
        /// The newest event that the XPath query selects, or null. XPath 1.0 cannot compare times,
        /// so the SystemTime lower bound is taken out of the query and applied here.
        /// </summary>
        public static LoggedEvent QueryLatestEvent(string logName, string query, CancellationToken cancellationToken, ILog log)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var file = Path.Combine(LogFolder, logName + ".xml");
            if (!File.Exists(file))
            {
                log?.Trace($"{nameof(QueryLatestEvent)}: No {logName} log.");
                return null;
            }
            var bound = Regex.Match(query, TimeBound);
            var since = bound.Success ? ParseTime(bound.Groups[1].Value) : DateTime.MinValue;
            return XDocument.Load(file).Root
                .XPathSelectElements(Regex.Replace(query, TimeBound, "true()"))
                .Select(element => new LoggedEvent(ParseTime(element.Element("System").Element("TimeCreated").Attribute("SystemTime").Value)))
                .Where(loggedEvent => loggedEvent.TimeCreated >= since)
                .OrderByDescending(loggedEvent => loggedEvent.TimeCreated)
                .FirstOrDefault();
        }

        private static DateTime ParseTime(string time) =>
            DateTime.Parse(time, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
    }

    public sealed class LoggedEvent : IDisposable
    {
        internal LoggedEvent(DateTime timeCreated)
        {
            TimeCreated = timeCreated;
        }

        /// <summary>
        /// In UTC.
        /// </summary>
        internal DateTime TimeCreated { get; }

        public void Dispose()
        {
        }
    }

    public class ProcessCreationEvent
    {
        public DateTime EventTime { get; set; }
    }

    public static class ProcessCreationEventHandler
    {
        public static ProcessCreationEvent ParseEvent(LoggedEvent loggedEvent) =>
            new ProcessCreationEvent { EventTime = loggedEvent.TimeCreated.ToLocalTime() };
    }
}
