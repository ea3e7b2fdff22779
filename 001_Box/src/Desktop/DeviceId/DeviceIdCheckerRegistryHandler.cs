/*
 * Wraps string reads, writes and key deletion in HKLM and HKCU. Every operation opens the 64-bit
 * registry view, so 32-bit and 64-bit processes reach the same keys. The methods are virtual, and
 * DeviceIdChecker takes a handler in its constructor, so registry access can be replaced by a
 * subclass. Reads report expected problems as RegistryFailure; other registry exceptions pass
 * through unchanged.
 */
using System;
using Microsoft.Win32;

namespace Box.Desktop.DeviceId
{
    public class DeviceIdCheckerRegistryHandler
    {
        public virtual string ReadHKLMRegistryString(string registryKey, string valueName)
        {
            // A null key fails early with RegistryFailure rather than inside OpenSubKey.
            if (registryKey == null)
            {
                throw new RegistryFailure("Empty registry key specified");
            }

            using (var view64 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var key64 = view64.OpenSubKey(registryKey))
            {
                // OpenSubKey returns null for a missing key, so this is turned into a
                // RegistryFailure.
                if (null == key64)
                {
                    throw new RegistryFailure($"Registry key \"{registryKey}\" not found.");
                }

                // For a missing value this call throws IOException, not RegistryFailure, so
                // callers that catch only RegistryFailure do not see it.
                var valueKind = key64.GetValueKind(valueName);
                // Only REG_SZ is accepted; expandable or multi-string values are rejected.
                if (valueKind != RegistryValueKind.String)
                {
                    throw new RegistryFailure($"Registry value kind for \"{valueName}\" is {valueKind} instead of string.");
                }

                var registryValue = key64.GetValue(valueName);
                if (null == registryValue)
                {
                    throw new RegistryFailure($"Registry value \"{valueName}\" is null.");
                }

                return registryValue.ToString();
            }
        }

        /// <summary>
        /// Mirror of the HKLM read against the current user's hive.
        /// </summary>
        public virtual string ReadHKCURegistryString(string registryKey, string valueName)
        {
            if (registryKey == null)
            {
                throw new RegistryFailure("Empty registry key specified");
            }

            using (var view64 = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64))
            using (var key64 = view64.OpenSubKey(registryKey))
            {
                if (null == key64)
                {
                    throw new RegistryFailure($"Registry key \"{registryKey}\" not found.");
                }

                var valueKind = key64.GetValueKind(valueName);
                if (valueKind != RegistryValueKind.String)
                {
                    throw new RegistryFailure($"Registry value kind for \"{valueName}\" is {valueKind} instead of string.");
                }

                var registryValue = key64.GetValue(valueName);
                if (null == registryValue)
                {
                    throw new RegistryFailure($"Registry value \"{valueName}\" is null.");
                }

                return registryValue.ToString();
            }
        }

        /// <summary>
        /// CreateSubKey opens the key or creates it, including missing parents. A string value is
        /// stored as REG_SZ, so the read methods accept it back. Writing under HKLM needs
        /// sufficient rights, and a denial throws to the caller.
        /// </summary>
        public virtual void SetHKLMRegistryString(string value, string subKeyName, string valueName)
        {
            using (var view64 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var key64 = view64.CreateSubKey(subKeyName))
            {
                key64.SetValue(valueName, value);
            }
        }

        public virtual void SetHKCURegistryString(string value, string subKeyName, string valueName)
        {
            using (var view64 = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64))
            using (var key64 = view64.CreateSubKey(subKeyName))
            {
                key64.SetValue(valueName, value);
            }
        }

        /// <summary>
        /// Passing false makes a missing key a no-op instead of an exception.
        /// </summary>
        public virtual void DeleteHKCURegistry(string subKeyName)
        {
            using (var view64 = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64))
            {
                view64.DeleteSubKeyTree(subKeyName, false);
            }
        }

        /// <summary>
        /// Carries its explanation in Reason, which callers log; the base exception message is not
        /// set from it.
        /// </summary>
        public class RegistryFailure : Exception
        {
            public readonly string Reason;

            public RegistryFailure(string reason)
            {
                Reason = reason;
            }
        }
    }
}
