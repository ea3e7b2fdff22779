/*
 * Compares the product version built into the running assembly with two installed-version sources
 * and reports each disagreement as a metric. CheckInstallationAndSendMetrics reads one version
 * from a product registry value and a list of DisplayVersion entries from the 32-bit Uninstall
 * registry view. It then sends a MultipleInstallations metric when that list has more than one
 * entry, one mismatch metric for each differing entry, and one more metric when the registry value
 * differs. The readers and SendMetric log and swallow their exceptions, so registry or send
 * failures end up in the log rather than reaching the caller.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;

using Microsoft.Win32;

using CalvaVan.Reporter;
using CalvaVan.Reporter.Metrics;

namespace UpgradeService
{
    /// <summary>
    /// Before AU is started, it checks version of the inner product and compares it with the installed version.
    /// If some versions differ, the software may be installed with elevated rights (MSI installer always installs the software in elevated mode). 
    /// </summary>
    internal class InstalledVersionChecker
    {
        private const string InstalledSoftwareRegistryKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        private const string ProductName = "Box for Office";
        private const string DisplayNameKey = "DisplayName";
        private const string DisplayVersionKey = "DisplayVersion";

        private const string BoxForOfficeRegistryKey = @"Software\Box\Box for Office";
        private const string VersionKey = "Version";

        public static void CheckInstallationAndSendMetrics(MetricsService metricsService, string versionFromAssembly)
        {
            string versionFromRegistry = GetVersionFromRegistry();
            var versionsFromInstaller = GetVersionFromInstallerDatabase();

            if (versionsFromInstaller.Count > 1)
            {
                Logging.Log($"Found multiple ({versionsFromInstaller.Count}) Box for Office installations", Logging.LogLevel.Err);
                var installationInfoMetric = new InstallationInfoMetric(EventType.MultipleInstallations)
                {
                    Details = versionsFromInstaller.Count.ToString()
                };
                SendMetric(metricsService, installationInfoMetric);
            }

            foreach (string installedVersion in versionsFromInstaller)
            {
                if (versionFromAssembly != installedVersion)
                {
                    Logging.Log($"Installed version {installedVersion} != assembly version {versionFromAssembly}", Logging.LogLevel.Err);
                    var installationInfoMetric = new InstallationInfoMetric(EventType.VersionMismatchInstallerDatabase)
                    {
                        Details = installedVersion
                    };
                    SendMetric(metricsService, installationInfoMetric);
                }
            }

            // When the product key or its Version value is missing, versionFromRegistry is empty,
            // so any non-empty assembly version produces a registry mismatch metric with empty
            // Details.
            if (versionFromAssembly != versionFromRegistry)
            {
                Logging.Log($"Registry version {versionFromRegistry} != assembly version {versionFromAssembly}", Logging.LogLevel.Err);
                var installationInfoMetric = new InstallationInfoMetric(EventType.VersionMismatchRegistry)
                {
                    Details = versionFromRegistry
                };
                SendMetric(metricsService, installationInfoMetric);
            }
        }

        private static string GetVersionFromRegistry()
        {
            try
            {
                // Registry.LocalMachine opens the registry view that matches the process bitness,
                // unlike the installer lookup below, which asks for the 32-bit view.
                var registryKey = Registry.LocalMachine.OpenSubKey(BoxForOfficeRegistryKey);
                if (registryKey != null)
                {
                    // A Version value stored as a non-string type fails the as-cast and is treated
                    // the same as a missing value.
                    return registryKey.GetValue(VersionKey) as string ?? string.Empty;
                }
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, Logging.GetModuleAndMethodName());
            }

            return string.Empty;
        }

        private static List<string> GetVersionFromInstallerDatabase()
        {
            var result = new List<string>();
            try
            {
                // Registry32 selects the 32-bit view, so on 64-bit Windows the Uninstall entries
                // are read from the WOW6432Node branch.
                using (RegistryKey localMachineSoftware = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                using (RegistryKey uninstallSoftware = localMachineSoftware.OpenSubKey(InstalledSoftwareRegistryKey))
                {
                    foreach (string productOwnerCode in uninstallSoftware.GetSubKeyNames())
                    {
                        if (productOwnerCode.StartsWith(ProductName))
                        {
                            continue;
                        }
                        
                        using (RegistryKey productInformation = uninstallSoftware.OpenSubKey(productOwnerCode))
                        {
                            try
                            {
                                // GetValue returns null when DisplayName or DisplayVersion is
                                // missing, so ToString throws and the inner catch skips only that
                                // entry while the scan goes on.
                                if (productInformation.GetValue(DisplayNameKey).ToString().Equals(ProductName))
                                {
                                    string installedVersion = productInformation.GetValue(DisplayVersionKey).ToString();
                                    result.Add(installedVersion);
                                    Logging.Log($"Found Box for Office installation with version {installedVersion}", Logging.LogLevel.Info);
                                }
                            }
                            catch
                            {
                                // Ignore the exception
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure opening or enumerating the Uninstall key lands here, and the versions
                // found before the failure are still returned.
                Logging.LogException(ex, Logging.GetModuleAndMethodName());
            }

            return result;
        }

        /// <summary>
        /// Each metric is sent on its own, and a send exception is only logged, so one failed
        /// metric does not stop the remaining checks.
        /// </summary>
        private static void SendMetric(MetricsService metricsService, Metric metric)
        {
            try
            {
                metricsService.SendSingleMetricAsync(metric);
                Logging.Log("Recorded AU metric", Logging.LogLevel.Info);
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, Logging.GetModuleAndMethodName());
            }
        }
    }
}
