/*
 * Reads typed values from registry subkeys under the current user or the 64-bit local machine
 * view, and writes a DWORD under the current user only when no value of that name exists yet. Both
 * readers go through one private helper that opens the subkey, reads the raw value, closes the
 * subkey and then converts the value to the requested type.
 */
using Microsoft.Win32;
using System;
using System.Linq;

namespace Box.Backstage.Utils
{
    internal static class RegistryUtils
    {
        internal static bool GetCurrentUserSubKeyValue<T>(string subKeyName, string name, out T value)
        {
            return GetSubKeyValue(Registry.CurrentUser, subKeyName, name, out value);
        }
        internal static bool GetLocalMachineSubKeyValue<T>(string subKeyName, string name, out T value)
        {
            // The 64-bit view is opened explicitly rather than the process's default view, and the
            // helper disposes this base key when it finishes.
            return GetSubKeyValue(RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64), subKeyName, name, out value);
        }

        private static bool GetSubKeyValue<T>(RegistryKey registryKey, string subKeyName, string name, out T value)
        {
            value = default(T);
            object regvalue = null;

            // The base key passed in is disposed when this block ends, so each reader hands its
            // key over to the helper.
            using (registryKey)
            {
                RegistryKey subkey = registryKey.OpenSubKey(subKeyName);
                if (subkey != null)
                {
                    regvalue = subkey.GetValue(name);
                    subkey.Close();
                }
            }

            if (regvalue != null)
            {
                // Convert.ChangeType throws if the raw value cannot become T, for example a string
                // "abc" read as int; a DWORD read as int converts directly.
                value = (T)Convert.ChangeType(regvalue, typeof(T));
            }

            // False when the subkey or the value is missing, and value then stays default(T).
            return (regvalue != null);
        }

        internal static void SetCurrentUserSubKeyValue(string subKeyName, string name, int value)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(subKeyName))
            {
                if (key != null)
                {
                    // Registry value names are compared case-insensitively, so an existing value
                    // of any kind is left untouched and only a missing one gets the new DWORD.
                    if (!key.GetValueNames().Contains(name, StringComparer.OrdinalIgnoreCase))
                    {
                        key.SetValue(name, value, RegistryValueKind.DWord);
                    }
                    key.Close();
                }
            }
        }

    }
}
