/*
 * Keeps a device identifier in the registry, tied to the hardware UUID that WMI reports.
 * CheckDeviceId holds a machine-wide mutex and calls PerformChecking. That method builds the
 * current DeviceData and compares it with the global (HKLM) data and, when not running as root,
 * the local (HKCU) data. The result is a list of Steps to run, then a check that a non-blank ID is
 * readable. Errors, restored and new IDs and a newer-version flag pile up in fields, so
 * RecordDelayedMetrics must be called after checking to report them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Management;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using Microsoft.Win32;

namespace Box.Desktop.DeviceId
{
    /// <summary>
    /// One instance holds the state of a check, and none of its fields is ever reset: a second
    /// check on the same instance appends to the same error list and keeps earlier IDs unless they
    /// are overwritten.
    /// </summary>
    [SuppressMessage(
        "ReSharper",
        "RedundantArgumentDefaultValue"
        , Justification = "We need values for all arguments, because that also prevents loading Box assembly when the default values are loaded.")]
    public class DeviceIdChecker
    {
        private const string DeviceIdRegistryKeyName = @"SOFTWARE\Box\DeviceId";
        private const string DeviceDataValueName = "DeviceData";
        private const string DeviceIdValueName = "DeviceId";
        private readonly DeviceIdCheckerLogger logger;
        private readonly DeviceIdCheckerRegistryHandler registryHandler;
        /// <summary>
        /// When true, writes go to HKLM and local data is never consulted. When false, writes go to
        /// HKCU, and the HKCU key tree is deleted whenever usable global data is found.
        /// </summary>
        private readonly bool runAsRoot;
        private DeviceData restoredDeviceData;
        /// <summary>
        /// Set as soon as a non-blank ID is read, even if the stored data then fails to match, so a
        /// later regeneration is reported as a change from this value.
        /// </summary>
        private string restoredDeviceId;
        /// <summary>
        /// Null unless a GUID was generated and written without error; RecordDelayedMetrics reads
        /// null as nothing new created.
        /// </summary>
        private string newDeviceId;

        /// <summary>
        /// Short tags naming each failed operation, reported one by one by RecordDelayedMetrics.
        /// </summary>
        private readonly List<string> errors = new List<string>();
        /// <summary>
        /// Set when the stored global data carries a higher Version than this code builds; it
        /// suppresses the ID metrics.
        /// </summary>
        private bool newerVersionFound;

        /// <summary>
        /// Actions chosen by RestoreAndValidate and executed in list order by PerformChecking.
        /// </summary>
        private enum Steps
        {
            REGENERATE_DEVICEDATA,
            GENERATE_DEVICEID_AND_DEVICEDATA,
            CLEAR_LOCAL_DATA
        }

        public DeviceIdChecker(DeviceIdCheckerLogger loggerImpl, DeviceIdCheckerRegistryHandler handler, bool runAsRoot = true)
        {
            logger = loggerImpl;
            registryHandler = handler;
            this.runAsRoot = runAsRoot;
        }

        /// <summary>
        /// Uses a fresh DeviceIdCheckerRegistryHandler, so reads and writes go to the real
        /// registry.
        /// </summary>
        public DeviceIdChecker(DeviceIdCheckerLogger loggerImpl, bool runAsRoot = true) : this(loggerImpl, new DeviceIdCheckerRegistryHandler(), runAsRoot)
        {
        }

        /// <summary>
        /// The Device Data is read from registry all version independent operations all wrapped into try/catch
        /// </summary>
        private DeviceData RestoreGlobalDeviceData()
        {
            try
            {
                // Global data is always read from HKLM, whatever runAsRoot is.
                var deviceDataString = registryHandler.ReadHKLMRegistryString(DeviceIdRegistryKeyName, DeviceDataValueName);
                return DeviceData.FromJsonString(deviceDataString);
            }
            catch (DeviceIdCheckerRegistryHandler.RegistryFailure rex)
            {
                // A missing key or a non-string value is logged only at Info level. Every failure
                // path returns null, which callers treat as no stored data.
                logger.Info($"Failed reading global DeviceData from registry: {rex.Reason}");
            }
            catch (DeviceDataParsingException pex)
            {
                logger.LogException(pex, $"Failed parsing global DeviceData from registry: {pex.Reason}");
            }
            catch (Exception ex)
            {
                logger.LogException(ex, "Exception while reading global DeviceData from registry.");
            }

            return null;
        }

        /// <summary>
        /// The Device Data is read from registry all version independent operations all wrapped into try/catch
        /// </summary>
        private DeviceData RestoreLocalDeviceData()
        {
            try
            {
                // Same flow as the global read, but against HKCU.
                var deviceDataString = registryHandler.ReadHKCURegistryString(DeviceIdRegistryKeyName, DeviceDataValueName);
                return DeviceData.FromJsonString(deviceDataString);
            }
            catch (DeviceIdCheckerRegistryHandler.RegistryFailure rex)
            {
                logger.Info($"Failed reading local DeviceData from registry: {rex.Reason}");
            }
            catch (DeviceDataParsingException pex)
            {
                logger.LogException(pex, $"Failed parsing local DeviceData from registry: {pex.Reason}");
            }
            catch (Exception ex)
            {
                logger.LogException(ex, "Exception while reading local DeviceData from registry.");
            }

            return null;
        }

        private void SaveDeviceDataInRegistry(DeviceData deviceData)
        {
            // Null is skipped with a warning only and adds no error tag.
            if (deviceData == null)
            {
                logger.Warning("DeviceData not provided. Will not be stored in registry.");
                return;
            }

            try
            {
                var minifiedJson = deviceData.SerializeToJson();
                // The target hive follows runAsRoot, matching where GenerateAndStoreNewDeviceId
                // writes the ID.
                if (runAsRoot)
                {
                    registryHandler.SetHKLMRegistryString(minifiedJson, DeviceIdRegistryKeyName, DeviceDataValueName);
                }
                else
                {
                    registryHandler.SetHKCURegistryString(minifiedJson, DeviceIdRegistryKeyName, DeviceDataValueName);
                }

                logger.Info($"DeviceData successfully stored in registry: {minifiedJson}");
            }
            catch (Exception e)
            {
                logger.LogException(e, "Saving DeviceData in registry failed.");
                // A serialization or write failure is recorded as SaveDeviceData and does not stop
                // the caller.
                errors.Add("SaveDeviceData");
            }
        }

        private void GenerateAndStoreNewDeviceId()
        {
            logger.Info("Generating new DeviceId.");
            try
            {
                var guid = Guid.NewGuid();
                // Produces the hyphenated 36-character lowercase form, in the pattern
                // xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx.
                newDeviceId = guid.ToString().ToLower();
                if (runAsRoot)
                {
                    registryHandler.SetHKLMRegistryString(newDeviceId, DeviceIdRegistryKeyName, DeviceIdValueName);
                }
                else
                {
                    registryHandler.SetHKCURegistryString(newDeviceId, DeviceIdRegistryKeyName, DeviceIdValueName);
                }

                logger.Info($"New DeviceId generated: \"{newDeviceId}\"");
            }
            catch (Exception ex)
            {
                logger.LogException(ex, "Failed to generate new DeviceId.");
                errors.Add("SaveDeviceId");
                // Reset so that a GUID whose write failed is not reported as a created ID.
                newDeviceId = null;
            }
        }

        /// <summary>
        /// Virtual, so it can be overridden. It queries the local WMI namespace for the product
        /// UUID; on any exception it logs, tags BuildDeviceData and returns null, which makes
        /// PerformChecking abort.
        /// </summary>
        public virtual DeviceData BuildDeviceData()
        {
            try
            {
                var deviceDataInstance = new DeviceData();
                const string query = "SELECT UUID FROM Win32_ComputerSystemProduct";

                const string wmipathstr = @"\\{0}\root\CIMV2";
                // Yields \\localhost\root\CIMV2.
                var wmiPath = string.Format(CultureInfo.InvariantCulture, wmipathstr, "localhost");

                var scope = new ManagementScope(wmiPath, null);

                scope.Connect();
                var objectQuery = new ObjectQuery(query);

                using (var searcher = new ManagementObjectSearcher(scope, objectQuery))
                {
                    foreach (ManagementObject instance in searcher.Get())
                    {
                        // Each returned instance's UUID is appended to the property, so several
                        // instances give one concatenated string.
                        deviceDataInstance.ComputerSystemProductUUID += instance["UUID"].ToString();
                    }
                }

                return deviceDataInstance;
            }
            catch (Exception ex)
            {
                logger.LogException(ex, "Failed to build DeviceData object");
                errors.Add("BuildDeviceData");
                return null;
            }
        }

        /// <summary>
        /// Static helper with its own handler. Any failure, including a missing key or value,
        /// yields null; unlike RestoreGlobalDeviceId, a blank stored value is returned as it is.
        /// </summary>
        public static string GetGlobalDeviceId()
        {
            try
            {
                return new DeviceIdCheckerRegistryHandler().ReadHKLMRegistryString(DeviceIdRegistryKeyName, DeviceIdValueName);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// A blank or unreadable HKCU value falls back to the HKLM value.
        /// </summary>
        public static string GetLocalThenGlobalDeviceId()
        {
            try
            {
                var localDeviceId = new DeviceIdCheckerRegistryHandler().ReadHKCURegistryString(DeviceIdRegistryKeyName, DeviceIdValueName);
                if (!String.IsNullOrWhiteSpace(localDeviceId))
                {
                    return localDeviceId;
                }
            }
            catch (Exception)
            {
                // Fall through to reading the global deviceid. 
            }

            return GetGlobalDeviceId();
        }

       
        /// <summary>
        /// Returns null for both read failures and blank values, so callers need only a null check.
        /// </summary>
        private string RestoreGlobalDeviceId()
        {
            try
            {
                var deviceIdString = registryHandler.ReadHKLMRegistryString(DeviceIdRegistryKeyName, DeviceIdValueName);
                if (string.IsNullOrWhiteSpace(deviceIdString))
                {
                    //invalid deviceId will triger for new deviceId generation
                    return null;
                }

                return deviceIdString;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private string RestoreLocalDeviceId()
        {
            try
            {
                var deviceIdString = registryHandler.ReadHKCURegistryString(DeviceIdRegistryKeyName, DeviceIdValueName);
                if (string.IsNullOrWhiteSpace(deviceIdString))
                {
                    //invalid deviceId will triger for new deviceId generation
                    return null;
                }

                return deviceIdString;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Passes if HKLM holds a non-blank ID. In non-root mode, a non-blank HKCU ID is also
        /// accepted when the global one is missing.
        /// </summary>
        private bool VerifyDeviceId()
        {
            try
            {
                var globalDeviceIdPresent = !string.IsNullOrWhiteSpace(RestoreGlobalDeviceId());
                // In the unlikely event that local DeviceId was stored when running in root mode
                // we will also consider the DeviceId correct as long as there is some value which is not
                // null or empty. Nothing is guaranteed as local DeviceId can be edited locally by anyone.
                if (!globalDeviceIdPresent && !runAsRoot)
                {
                    return !string.IsNullOrWhiteSpace(RestoreLocalDeviceId());
                }
                return globalDeviceIdPresent;
            }
            catch (DeviceIdCheckerRegistryHandler.RegistryFailure rex)
            {
                logger.Error($"DeviceId verification failed: {rex.Reason}");
            }
            catch (Exception ex)
            {
                // Returns false, so PerformChecking generates a new ID.
                logger.LogException(ex, "Exception while verifing DeviceId");
                return false;
            }

            return false;
        }

        /// <summary>
        /// A null result means the global data cannot be used and the caller must look further. A
        /// list, possibly empty, is the final set of steps.
        /// </summary>
        private List<Steps> RestoreAndValidateGlobalProperites(DeviceData currentDeviceData)
        {
            var deviceIdString = RestoreGlobalDeviceId();
            var deviceData = RestoreGlobalDeviceData();
            var stepsList = new List<Steps>();

            // A blank ID counts as missing, because RestoreGlobalDeviceId turns it into null.
            if (null == deviceIdString)
            {
                return null; // No data found so above steps does not apply
            }

            restoredDeviceId = deviceIdString;
            logger.Info("Restored global DeviceId");

            if (null == deviceData)
            {
                return null; // No data found so above steps does not apply
            }

            // Same version and equal data: the stored values are adopted as they are. Same version
            // but unequal data falls past the else-if chain to the final null.
            if (currentDeviceData.Version == deviceData.Version)
            {
                if (deviceData == currentDeviceData)
                {
                    restoredDeviceData = deviceData;
                    logger.Info("Restored global DeviceData");

                    if (!runAsRoot)
                    {
                        // Clear potentially stale local DeviceId field in registry
                        stepsList.Add(Steps.CLEAR_LOCAL_DATA);
                    }

                    return stepsList;
                }
            }
            else if (currentDeviceData.Version < deviceData.Version)
            {
                logger.Info("Restored data is in newer version");
                newerVersionFound = true;

                if (!runAsRoot)
                {
                    // Clear potentially stale local DeviceId field in registry
                    stepsList.Add(Steps.CLEAR_LOCAL_DATA);
                }

                return stepsList;
            }
            else if (deviceData == currentDeviceData)
            {
                logger.Info("Restored data match but is in older version");

                if (!runAsRoot)
                {
                    // Clear potentially stale local DeviceId field in registry
                    stepsList.Add(Steps.CLEAR_LOCAL_DATA);
                }

                stepsList.Add(Steps.REGENERATE_DEVICEDATA);

                return stepsList;
            }

            return null; // No data match at all so no above steps may be taken
        }

        /// <summary>
        /// Consulted only in non-root mode after the global data failed. An empty list means the
        /// stored local ID and data fully match and nothing needs writing; null means regenerate.
        /// </summary>
        private List<Steps> RestoreAndValidateLocalProperites(DeviceData currentDeviceData)
        {
            var deviceIdString = RestoreLocalDeviceId();
            var deviceData = RestoreLocalDeviceData();

            if (null != deviceIdString)
            {
                restoredDeviceId = deviceIdString;
                logger.Info("Restored local DeviceId");

                if (deviceData == currentDeviceData && deviceData.Version == currentDeviceData.Version)
                {
                    restoredDeviceData = deviceData;
                    logger.Info("Restored local DeviceData");
                    return new List<Steps>();
                }
            }

            return null; // No data match at all so no above steps may be taken
        }

        private List<Steps> RestoreAndValidate(DeviceData currentDeviceData)
        {
            var steps = RestoreAndValidateGlobalProperites(currentDeviceData);

            if (steps != null)
            {
                return steps;
            }

            // In root mode local data is never consulted: an unusable global set always leads to a
            // fresh ID and fresh data.
            if (runAsRoot)
            {
                logger.Info("Restored global data do not match");
                return new List<Steps> { Steps.GENERATE_DEVICEID_AND_DEVICEDATA };
            }

            var res = RestoreAndValidateLocalProperites(currentDeviceData);
            if (res != null)
            {
                return res;
            }

            logger.Info("Restored data do not match");
            // Example: in non-root mode with no HKLM ID and no matching HKCU data, the single step
            // saves DeviceData to HKCU and generates a new GUID there.
            return new List<Steps> { Steps.GENERATE_DEVICEID_AND_DEVICEDATA };
        }

        /// <summary>
        /// Deletes the whole HKCU key tree, DeviceId and DeviceData included; a missing key raises
        /// no error.
        /// </summary>
        private void ClearLocalProperites()
        {
            logger.Info("Clearing local properties");
            registryHandler.DeleteHKCURegistry(DeviceIdRegistryKeyName);
        }

        /// <summary>
        /// The method for DeviceId generation is wrapped into try/catch this is the security concern as any uncaught exception might cause the process will be terminated
        /// </summary>
        public void PerformChecking()
        {
            // Without current DeviceData no comparison is possible, so no step runs and no
            // verification is done.
            var deviceData = BuildDeviceData();
            if (deviceData == null)
            {
                logger.Error("DeviceData not generated. Aborting DeviceId checking.");
                return;
            }

            // Example: non-root mode with an HKLM ID and equal same-version data gives
            // [CLEAR_LOCAL_DATA], so only the HKCU copy is removed.
            var stepsList = RestoreAndValidate(deviceData);

            // Follow all stored steps
            logger.Info("Checking DeviceData.");
            logger.Info($"DeviceData read from registry: {restoredDeviceData?.SerializeToJson() ?? "empty"}");
            logger.Info($"Generated DeviceData: {deviceData?.SerializeToJson() ?? "empty"}");
            foreach (var step in stepsList)
            {
                switch (step)
                {
                    case Steps.CLEAR_LOCAL_DATA:
                    {
                        ClearLocalProperites();
                    }
                        break;
                    case Steps.GENERATE_DEVICEID_AND_DEVICEDATA:
                    {
                        // Each of these two calls catches its own failures, so a failed data write
                        // still lets the ID be generated.
                        SaveDeviceDataInRegistry(deviceData);
                        GenerateAndStoreNewDeviceId();
                    }
                        break;
                    case Steps.REGENERATE_DEVICEDATA:
                    {
                        SaveDeviceDataInRegistry(deviceData);
                    }
                        break;
                }
            }

            // Check that the steps performed above resulted in a valid state
            if (!VerifyDeviceId())
            {
                // Reached when no non-blank ID is readable after the steps, for example because
                // the ID write just failed. One more generation is attempted, with its failure
                // tagged again.
                logger.Error("DeviceId verification failed. Generating new one.");
                GenerateAndStoreNewDeviceId();
            }
        }

        /// <summary>
        /// Entry point that serializes checks across processes and catches every exception from
        /// PerformChecking, so the caller never sees one; failures appear only in the error list
        /// and the log.
        /// </summary>
        public void CheckDeviceId()
        {
            logger.Info("Starting DeviceId generator.");

            bool createdNew;
            // The World SID with full control lets processes running under any account open and
            // wait on the same mutex.
            var mutexAccessRule = new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                MutexRights.FullControl, AccessControlType.Allow);
            var mutexSec = new MutexSecurity();
            mutexSec.AddAccessRule(mutexAccessRule);            

            // The Global\ prefix puts the mutex in the machine-wide namespace, so checks in
            // different sessions also exclude each other.
            using (var globalMutex = new Mutex(false, "Global\\{com.box.deviceId}", out createdNew, mutexSec))
            {
                var mutexObtained = false;
                try
                {
                    try
                    {
                        // Waits without a timeout; with an infinite wait a false result is not
                        // expected, but it is still tagged GlobalMutexError.
                        mutexObtained = globalMutex.WaitOne(Timeout.Infinite, false);

                        if (!mutexObtained)
                        {
                            logger.Error("Failed to get global mutex handle.");
                            errors.Add("GlobalMutexError");
                            return;
                        }
                    }
                    catch (AbandonedMutexException)
                    {
                        // An abandoned mutex is still acquired by this thread, so it must be
                        // marked obtained and released in the finally block.
                        mutexObtained = true;
                    }

                    logger.Info("Global mutex obtained. Start checking.");
                    PerformChecking();
                }
                catch (Exception ex)
                {
                    logger.Error("Exception during DeviceId checking.");
                    logger.LogException(ex);
                    // Any exception escaping PerformChecking, such as a failed HKCU delete, is
                    // recorded as UnknownError.
                    errors.Add("UnknownError");
                }
                finally
                {
                    // ReleaseMutex may be called only by the owner, hence the guard.
                    if (mutexObtained)
                    {
                        globalMutex.ReleaseMutex();
                    }
                }
            }
        }

        /// <summary>
        /// Reports all error tags first, then at most one ID event. A newer stored version
        /// suppresses the ID events; no new ID means nothing more; no restored ID means a creation;
        /// a differing restored ID means a change, passing the old value.
        /// </summary>
        public void RecordDelayedMetrics(DeviceIdCheckerMetrics metricsCollector)
        {
            foreach (var errorInfo in errors)
            {
                metricsCollector.RecordDeviceIdGeneratorError(errorInfo);
            }

            if (newerVersionFound)
            {
                metricsCollector.RecordCheckSkippedNewerVersionFound();
                return;
            }

            if (null == newDeviceId)
            {
                return;
            }

            // Example: the restored global ID was set, but the data mismatched and a new GUID was
            // written. restoredDeviceId is non-null and differs, so RecordDeviceIdChanged receives
            // the old ID.
            if (null == restoredDeviceId)
            {
                metricsCollector.RecordNewDeviceIdCreated();
                return;
            }

            if (restoredDeviceId != newDeviceId)
            {
                metricsCollector.RecordDeviceIdChanged(restoredDeviceId);
            }
        }
    }
}
