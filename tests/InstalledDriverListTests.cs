/*
 * Checks how InstalledDriverList decides that a collected driver list differs from a cached one,
 * and that collecting without a services key leaves nothing. The class joins the Machine
 * collection, so it never runs alongside tests that touch the registry. Driver builds a kernel
 * driver entry from a name and version, and RecordTests reuses it.
 */
using System.Collections.Generic;
using Torritix.Genoa.Agent.Plugin.SystemInfo.Models;
using Xunit;

namespace Torritix.Genoa.Agent.Plugin.SystemInfo.Tests
{
    [Collection(nameof(Machine))]
    public class InstalledDriverListTests
    {
        internal static InstalledDriver Driver(string name, string fileVersion) => new InstalledDriver
        {
            Info = { ModuleName = name, ImagePath = $@"\SystemRoot\System32\drivers\{name}.sys", DriverType = "Kernel", FileVersion = fileVersion }
        };

        [Fact]
        public void ShouldSendUpdatesOnlyWhenTheListChanged()
        {
            var current = new InstalledDriverList();
            current.DriverList.AddRange(new[] { Driver("disk", "1.0"), Driver("tcpip", "2.0") });

            // The same drivers in another order, with one name differing only in case, are
            // expected to count as unchanged.
            Assert.False(current.ShouldSendUpdates(new List<InstalledDriver> { Driver("tcpip", "2.0"), Driver("DISK", "1.0") }));
            // A changed file version alone counts as a change.
            Assert.True(current.ShouldSendUpdates(new List<InstalledDriver> { Driver("disk", "1.1"), Driver("tcpip", "2.0") }));
            // A shorter cached list counts as a change, and so does a longer one on the next line.
            Assert.True(current.ShouldSendUpdates(new List<InstalledDriver> { Driver("disk", "1.0") }));
            Assert.True(current.ShouldSendUpdates(new List<InstalledDriver> { Driver("disk", "1.0"), Driver("tcpip", "2.0"), Driver("ntfs", "3.0") }));
        }

        [Fact]
        public void CollectInstalledDriversWithoutServicesKeyGivesNone()
        {
            var list = new InstalledDriverList();
            list.DriverList.Add(Driver("disk", "1.0"));

            // A null log is accepted. The count is expected to be zero, and the entry added above
            // must be cleared rather than kept.
            Assert.Equal(0, list.CollectInstalledDrivers(null));
            Assert.Empty(list.DriverList);
        }
    }
}
