/*
 * Wraps a driver record under the JSON key InstalledDriver and defines how two records are matched
 * and compared. Identity is the case-insensitive triple of module name, image path and driver
 * type, while IsUpdated compares the descriptive fields, so two records can be equal yet updated.
 * The outer methods delegate to the nested info object. CollectionTime and Version take part in
 * neither check.
 */
using Newtonsoft.Json;
using System;

namespace Torritix.Genoa.Agent.Plugin.SystemInfo.Models
{
    [JsonObject]
    public class InstalledDriver
    {
        [JsonProperty(PropertyName = "InstalledDriver")]
        public InstalledDriverInfo Info { get; set; } = new InstalledDriverInfo();

        public bool Validate()
        {
            return Info.Validate();
        }

        public override bool Equals(object obj)
        {
            // A null or differently typed object gives false; otherwise the typed overload
            // decides.
            return obj is InstalledDriver && Equals((InstalledDriver)obj);
        }

        public override int GetHashCode()
        {
            return Info.GetHashCode();
        }

        /// <summary>
        /// Needs a non-null argument, since driver.Info is read directly.
        /// </summary>
        public bool Equals(InstalledDriver driver)
        {
            return Info.Equals(driver.Info);
        }

        /// <summary>
        /// InstalledDriverList.ShouldSendUpdates calls this only on a pair that Equals has already
        /// matched.
        /// </summary>
        public bool IsUpdated(InstalledDriver driver)
        {
            return Info.IsUpdated(driver.Info);
        }

        public class InstalledDriverInfo
        {
            // Basic driver info
            public DateTime CollectionTime { get; set; }
            public string ModuleName { get; set; }
            public string ImagePath { get; set; }
            public string DriverType { get; set; }
            /// <summary>
            /// The numeric values match the registry Start and ErrorControl DWORDs, which
            /// InstalledDriverList casts straight into these enums.
            /// </summary>
            public enum ErrorControlEnum
            {
                SERVICE_ERROR_IGNORE = 0x00000000,
                SERVICE_ERROR_NORMAL = 0x00000001,
                SERVICE_ERROR_SEVERE = 0x00000002,
                SERVICE_ERROR_CRITICAL = 0x00000003
            }
            public enum StartTypeEnum
            {
                SERVICE_BOOT_START = 0x00000000,
                SERVICE_SYSTEM_START = 0x00000001,
                SERVICE_AUTO_START = 0x00000002,
                SERVICE_DEMAND_START = 0x00000003,
                SERVICE_DISABLED = 0x00000004
            }
            public StartTypeEnum StartType { get; set; }
            public ErrorControlEnum ErrorControl { get; set; }
            public string Group { get; set; }

            // Better names and descriptions
            public string Description { get; set; }
            public string DisplayName { get; set; }
            public string Status { get; set; }
            public string StartMode { get; set; }

            // File details
            public string FileVersion { get; set; }
            public string FileDescription { get; set; }
            public string ProductName { get; set; }
            public string ProductVersion { get; set; }

            /// <summary>
            /// Serialized with the record but ignored by Equals, GetHashCode and IsUpdated.
            /// </summary>
            public int Version { get; set; } = 1;

            public bool Validate()
            {
                // A record fails only when all three identity fields are null, empty or
                // whitespace; one non-blank field is enough to pass.
                if (string.IsNullOrWhiteSpace(ModuleName) && string.IsNullOrWhiteSpace(ImagePath) && string.IsNullOrWhiteSpace(DriverType))
                {
                    return false;
                }
                return true;
            }

            public override bool Equals(object obj)
            {
                return obj is InstalledDriverInfo && Equals((InstalledDriverInfo)obj);
            }

            public override int GetHashCode()
            {
                // Null parts concatenate as empty text; different splits such as "ab"+"c" and
                // "a"+"bc" share a hash, leaving Equals to tell them apart.
                return (ModuleName + ImagePath + DriverType).GetHashCode();
            }

            public bool Equals(InstalledDriverInfo driver)
            {
                if (driver == null)
                {
                    return false;
                }
                // Ordinal case-insensitive compare, so "ACPI" matches "acpi"; string.Compare ranks
                // null below any string, so a null field matches only another null.
                return ((string.Compare(ModuleName, driver.ModuleName, StringComparison.OrdinalIgnoreCase) == 0) &&
                        (string.Compare(ImagePath, driver.ImagePath, StringComparison.OrdinalIgnoreCase) == 0) &&
                        (string.Compare(DriverType, driver.DriverType, StringComparison.OrdinalIgnoreCase) == 0));
            }

            public bool IsUpdated(InstalledDriverInfo driver)
            {
                // Any difference in start type, error control or one of the nine text fields
                // counts as an update; text compares ignore case, and a null argument throws.
                return ((this.StartType != driver.StartType) ||
                        (this.ErrorControl != driver.ErrorControl) ||
                        (string.Compare(this.Group, driver.Group, StringComparison.OrdinalIgnoreCase) != 0) ||
                        (string.Compare(this.Description, driver.Description, StringComparison.OrdinalIgnoreCase) != 0) ||
                        (string.Compare(this.DisplayName, driver.DisplayName, StringComparison.OrdinalIgnoreCase) != 0) ||
                        (string.Compare(this.Status, driver.Status, StringComparison.OrdinalIgnoreCase) != 0) ||
                        (string.Compare(this.StartMode, driver.StartMode, StringComparison.OrdinalIgnoreCase) != 0) ||
                        (string.Compare(this.FileVersion, driver.FileVersion, StringComparison.OrdinalIgnoreCase) != 0) ||
                        (string.Compare(this.FileDescription, driver.FileDescription, StringComparison.OrdinalIgnoreCase) != 0) ||
                        (string.Compare(this.ProductName, driver.ProductName, StringComparison.OrdinalIgnoreCase) != 0) ||
                        (string.Compare(this.ProductVersion, driver.ProductVersion, StringComparison.OrdinalIgnoreCase) != 0));
            }
        }
    }
}
