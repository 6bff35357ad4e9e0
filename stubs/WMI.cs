// Stand-in for Windows' WMI behind the common plug-in library's IWMI, which is not here: reads
// wmi.xml of a stand-in machine folder, e.g.
// <Wmi><Win32_OperatingSystem LastBootUpTime="20261213090000.000000+000"/>
// <Win32_LogonSession StartTime="20261213090130.000000+000"/></Wmi>
// With no Win32_LogonSession element, WMI found no logon session: GetLogonSession gives null.
using System;
using System.Globalization;
using System.IO;
using System.Xml.Linq;

namespace Torritix.Genoa.Agent.Plugin.Common.Interfaces
{
    public interface IWMI
    {
        bool IsAvailable();
        WmiOperatingSystem GetOperatingSystem();
        WmiLogonSession GetLogonSession();
    }

    public class WmiOperatingSystem
    {
        public DateTime? LastBootUpTime { get; set; }
    }

    public class WmiLogonSession
    {
        public DateTime? StartTime { get; set; }
    }

    public class WMI : IWMI
    {
        private readonly string _file;

        public WMI(string machineFolder)
        {
            _file = Path.Combine(machineFolder, "wmi.xml");
        }

        public bool IsAvailable() => File.Exists(_file);

        public WmiOperatingSystem GetOperatingSystem() =>
            new WmiOperatingSystem { LastBootUpTime = Read(Element("Win32_OperatingSystem"), "LastBootUpTime") };

        public WmiLogonSession GetLogonSession() =>
            Element("Win32_LogonSession") is XElement session ? new WmiLogonSession { StartTime = Read(session, "StartTime") } : null;

        private XElement Element(string className) => IsAvailable() ? XDocument.Load(_file).Root.Element(className) : null;

        /// <summary>
        /// A WMI datetime is yyyyMMddHHmmss.ffffff, a sign and the UTC offset in minutes; it is
        /// given back in local time. A missing element or value gives null.
        /// </summary>
        private static DateTime? Read(XElement element, string property)
        {
            var value = element?.Attribute(property)?.Value;
            if (value == null)
            {
                return null;
            }
            var time = DateTime.ParseExact(value.Substring(0, 21), "yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture);
            var offset = TimeSpan.FromMinutes(int.Parse(value.Substring(21), CultureInfo.InvariantCulture));
            return new DateTimeOffset(time, offset).LocalDateTime;
        }
    }
}
