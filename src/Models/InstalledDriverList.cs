/*
 * Builds a list of file-system and kernel drivers by enumerating device services, reading each
 * one's key under the Services registry path and the version info of its image file. It also
 * decides whether the fresh list differs from an earlier one. CollectInstalledDrivers clears and
 * refills DriverList and returns its count, and ShouldSendUpdates reads that list, so it belongs
 * after a collection. A driver is left out when its image path, start type or error control is
 * missing or unreadable, or when it is disabled. Missing file version info only blanks the file
 * fields.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using Microsoft.Win32;
using Torritix.Client.Framework.Common;

namespace Torritix.Genoa.Agent.Plugin.SystemInfo.Models
{
    public class InstalledDriverList
    {
        public List<InstalledDriver> DriverList { get; } = new List<InstalledDriver>();

        public int CollectInstalledDrivers(ILog log)
        {
            // Clearing first means a failed registry open returns 0 with an empty list rather than
            // leaving entries from an earlier pass.
            DriverList.Clear();

            // Collect registry key once, rather than repeatedly for each driver
            using RegistryKey regKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services");
            if (regKey == null)
            {
                return 0;
            }

            // Collect drivers
            DateTime now = DateTime.Now;
            foreach (ServiceController service in ServiceController.GetDevices())
            {
                using ServiceController device = service;   // Releases its service handle at the end of each pass
                string driverType;
                // The file-system bit is tested first, so a type with both bits set is labelled
                // File System; device services with neither bit are skipped.
                if (((int)service.ServiceType & (int)ServiceType.FileSystemDriver) != 0)
                {
                    driverType = "File System";
                }
                else if (((int)service.ServiceType & (int)ServiceType.KernelDriver) != 0)
                {
                    driverType = "Kernel";
                }
                else
                {
                    continue;
                }
                using (RegistryKey serviceKey = regKey.OpenSubKey(service.ServiceName))
                {
                    if (serviceKey == null)
                    {
                        continue;       // Just skip this
                    }
                    // A missing or empty ImagePath excludes the driver, which also keeps the path
                    // mapping below from ever receiving empty input.
                    string imagePath = serviceKey.GetValue("ImagePath")?.ToString() ?? string.Empty;
                    if (imagePath == string.Empty)
                    {
                        continue;
                    }
                    InstalledDriver.InstalledDriverInfo.StartTypeEnum startValue;
                    try
                    {
                        object start = serviceKey.GetValue("Start");
                        if (start == null)
                        {
                            log?.Warning($"Unable to obtain start type for \"{imagePath}\"");
                            continue;
                        }
                        // The unboxing cast succeeds only when the registry value is a DWORD,
                        // which GetValue returns as a boxed int. Any other value type throws
                        // InvalidCastException, and the catch below turns that into a skipped
                        // driver. Numbers outside the enum's named values still cast without
                        // error.
                        startValue = (InstalledDriver.InstalledDriverInfo.StartTypeEnum)start;
                        if (startValue == InstalledDriver.InstalledDriverInfo.StartTypeEnum.SERVICE_DISABLED)
                        {
                            log?.Trace($"Skipping disabled driver \"{imagePath}\"");
                            continue;   // Don't actually include disabled drivers
                        }
                    }
                    catch (Exception ex)
                    {
                        log?.Error($"Exception ({ex.Message}) occurred while obtaining start type for \"{imagePath}\"");
                        log?.Trace(ex.ToString());
                        continue;
                    }

                    InstalledDriver.InstalledDriverInfo.ErrorControlEnum controlValue;
                    try
                    {
                        object control = serviceKey.GetValue("ErrorControl");
                        if (control == null)
                        {
                            log?.Warning($"Unable to obtain error control for \"{imagePath}\"");
                            continue;
                        }
                        // Same unboxing rule as the start value: a non-DWORD value lands in the
                        // catch and the driver is skipped.
                        controlValue = (InstalledDriver.InstalledDriverInfo.ErrorControlEnum)control;
                    }
                    catch (Exception ex)
                    {
                        log?.Error($"Exception ({ex.Message}) occurred while obtaining error control for \"{imagePath}\"");
                        log?.Trace(ex.ToString());
                        continue;
                    }

                    FileVersionInfo fileVersionInfo = null;
                    try
                    {
                        string filePath;
                        // Maps registry image paths to file paths: "System32\drivers\a.sys" and
                        // "\SystemRoot\System32\drivers\a.sys" both become SystemDirectory +
                        // "\drivers\a.sys", "\??\C:\a.sys" becomes "C:\a.sys", and anything else
                        // is used unchanged.
                        if (imagePath.StartsWith(@"System32", StringComparison.CurrentCultureIgnoreCase))
                        {
                            filePath = Environment.SystemDirectory + imagePath.Substring((@"System32").Length);
                        }
                        else if (imagePath.StartsWith(@"\SystemRoot\System32", StringComparison.CurrentCultureIgnoreCase))
                        {
                            filePath = Environment.SystemDirectory + imagePath.Substring((@"\SystemRoot\System32").Length);
                        }
                        else if (imagePath.StartsWith(@"\??\"))
                        {
                            filePath = imagePath.Substring((@"\??\").Length);
                        }
                        else
                        {
                            filePath = imagePath;
                        }
                        // When the lookup throws, fileVersionInfo stays null, so the four file
                        // fields below become empty strings but the driver is still kept; a
                        // missing file logs at Debug, other errors at Warning.
                        fileVersionInfo = FileVersionInfo.GetVersionInfo(filePath);
                    }
                    catch (FileNotFoundException)
                    {
                        log?.Debug($"Unable to locate file info for \"{imagePath}\"");
                    }
                    catch (Exception ex)
                    {
                        log?.Warning($"Exception ({ex.Message}) occurred while obtaining file info for \"{imagePath}\"");
                        log?.Trace(ex.ToString());
                    }

                    // The nested initializer has no new, so it sets properties on the Info
                    // instance that InstalledDriver already creates in its property initializer.
                    var driver = new InstalledDriver
                    {
                        Info =
                        {
                            CollectionTime = now,
                            ModuleName = service.ServiceName,
                            ImagePath = imagePath,
                            DriverType = driverType,
                            StartType = startValue,
                            ErrorControl = controlValue,
                            Group = serviceKey.GetValue("Group")?.ToString() ?? string.Empty,
                            Description = serviceKey.GetValue("Description")?.ToString() ?? string.Empty,
                            DisplayName = service.DisplayName,
                            Status = service.Status.ToString(),
                            StartMode = StartModeOf(service),
                            FileVersion = fileVersionInfo?.FileVersion ?? string.Empty,
                            FileDescription = fileVersionInfo?.FileDescription ?? string.Empty,
                            ProductName = fileVersionInfo?.ProductName ?? string.Empty,
                            ProductVersion = fileVersionInfo?.ProductVersion ?? string.Empty
                        }
                    };
                    // Order matters: DisplayName falls back to the module name first, so when both
                    // are empty, Description ends up holding the module name too.
                    if (driver.Info.DisplayName == string.Empty)
                    {
                        driver.Info.DisplayName = driver.Info.ModuleName;
                    }
                    if (driver.Info.Description == string.Empty)
                    {
                        driver.Info.Description = driver.Info.DisplayName;
                    }
                    if (driver.Info.Validate())
                    {
                        DriverList.Add(driver);
                    }
                }
            }

            return DriverList.Count;
        }

        /// <summary>
        /// Mono's ServiceController has no StartType, and a member missing at run time fails the
        /// whole method that names it, so it is read here, apart from CollectInstalledDrivers.
        /// </summary>
        private static string StartModeOf(ServiceController service) => service.StartType.ToString();

        /// <summary>
        /// Returns true at the first current driver that has no Equals match in previousList or
        /// whose matched entry reports changed fields. If every driver matches unchanged, only a
        /// size difference remains to signal a change. previousList must not be null, and each
        /// lookup scans the whole previous list.
        /// </summary>
        public bool ShouldSendUpdates(List<InstalledDriver> previousList)
        {
            foreach (InstalledDriver driver in DriverList)
            {
                var previousDriver = previousList.Find(x => x.Equals(driver));
                if (previousDriver == null)
                {
                    return true;
                }
                if (previousDriver.IsUpdated(driver))
                {
                    return true;
                }
            }
            // For example, a previous list of A, B, C against an unchanged current list of A, B
            // gives 3 != 2 and returns true.
            return previousList.Count != DriverList.Count;  // driver is deleted
        }
    }
}
