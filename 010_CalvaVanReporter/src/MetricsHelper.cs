/*
 * Reads identity and environment values from the registry for metrics. GetDeviceId prefers the
 * global device id and falls back to the installation id, which in turn falls back to a new random
 * GUID. GetEnvironment falls back to Prod, and the framework lookup logs and returns whatever it
 * got.
 */
namespace CalvaVan.Reporter
{
    using System;
    using Box.GlobalLibrary;
    using Microsoft.Win32;

    internal class MetricsHelper
    {
        internal static string GetInstallationId()
        {
            string installationId;

            // Reads the 32-bit registry view under HKLM.
            if (new RegistryUtilities().GetValue(
                Tuple.Create(
                        RegistryHive.LocalMachine,
                        RegistryView.Registry32,
                        MetricsConfig.BoxForOfficeRegistryLocation,
                        MetricsConfig.InstallationIdRegistryKey),
                out installationId))
            {
                return installationId;
            }

            Logging.Log("Could not get InstallationId", Logging.LogLevel.Error);

            // A new GUID on every failed call, so while the value is missing, two metrics from the
            // same machine can carry different ids.
            return Guid.NewGuid().ToString();
        }

        /// <summary>
        /// Gets the global device id. If it can't get the global device id it will return the installation id.
        /// </summary>
        /// <returns>Global device ID.</returns>
        public static string GetDeviceId()
        {
            string globalDeviceId = Box.Desktop.DeviceId.DeviceIdChecker.GetGlobalDeviceId();

            if (globalDeviceId != null)
            {
                return globalDeviceId;
            }

            Logging.Log("Could not get DeviceId, using InstallationId instead", Logging.LogLevel.Error);
            return GetInstallationId();
        }

        internal static string GetEnvironment()
        {
            string environment;
            if (new RegistryUtilities().GetValue(
                Tuple.Create(
                        RegistryHive.LocalMachine,
                        RegistryView.Registry32,
                        MetricsConfig.BoxForOfficeRegistryLocation,
                        MetricsConfig.EnvironmentRegistryKey),
                out environment))
            {
                Logging.LogInfo("There was an Environment set up: " + environment);
                return environment;
            }

            // With no registry value set, the environment is Prod.
            return MetricsConfig.DefaultEnvironment;
        }

        internal static string GetDotNetFwkVersion()
        {
            // Read from the default registry view, unlike the 32-bit view used above.
            string registryKey = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full";
            const string valueName = "Release";
            string result = "Unsupported";
            var regInfo = new RegistryUtilities();
            try
            {
                // The out argument overwrites result whenever GetValue returns, so Unsupported
                // remains only if the call throws before writing it.
                var found = regInfo.GetValue(Tuple.Create(RegistryHive.LocalMachine, RegistryView.Default, registryKey, valueName), out result);

                if (found)
                {
                    Logging.LogDebug($".Net Fwk version: {result}");
                }
                else
                {
                    Logging.LogDebug($"Can't get .Net Fwk version: {result}");
                }
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, "Can't get .Net Fwk version");
            }

            return result;
        }
    }
}
