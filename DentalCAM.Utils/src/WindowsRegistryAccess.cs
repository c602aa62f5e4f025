/*
 * Reads and writes current-user registry values through HKEY_USERS, using the SID of the account
 * that owns explorer.exe, which may differ from the account running this process. Both public
 * methods split a full key into a path and a value name. The key is located directly or by a
 * depth-first name search, and SetValue creates it when neither finds it. Other hives are ignored.
 */
using Microsoft.Win32;
using System;
using System.Linq;
using System.Management;
using System.Security.Principal;

namespace DentalCAM.Utils {
    public sealed class WindowsRegistryAccess {
        public static readonly WindowsRegistryAccess INSTANCE = new WindowsRegistryAccess();

        private WindowsRegistryAccess() { }

        private static RegistryKey GetUserKey() {
            var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_Process WHERE Name = 'explorer.exe'");
            var path = new String[2];
            searcher.Get().Cast<ManagementObject>().First().InvokeMethod("GetOwner", path);
            string sid = new NTAccount(path[1] + "\\" + path[0]).Translate(typeof(SecurityIdentifier)).ToString();
            var regKey = Registry.Users.OpenSubKey(sid, true);

            return regKey;
        }

        /// <summary>
        /// Does a depth-first, case-insensitive substring match against the full key name, which
        /// includes the HKEY_USERS\SID prefix. Subkeys that deny access are skipped, keys found
        /// below the start are opened read-only, and null means no match.
        /// </summary>
        private static RegistryKey SearchRegistryKey(RegistryKey current, string key) {
            if (current.Name.ToLower().Contains(key.ToLower())) {
                return current;
            } else
                foreach (string subkeyName in current.GetSubKeyNames()) {
                    try {
                        RegistryKey subkey = current.OpenSubKey(subkeyName);

                        if (subkey == null) {
                            continue;
                        }

                        RegistryKey ret = SearchRegistryKey(subkey, key);

                        if (ret != null) {
                            return ret;
                        }
                    } catch (System.Security.SecurityException) {

                    }
                }

            return null;
        }

        public object GetValue(RegistryHive hive, string key, bool recursiveSearch = false) {
            // For "Software\A\B" the path is "Software\A" and the value name is "B"; a key without
            // a backslash makes Substring throw.
            string registryPath = key.Substring(0, key.LastIndexOf(@"\"));
            string registryKey = key.Substring(key.LastIndexOf(@"\") + 1);

            if (hive == RegistryHive.CurrentUser) {
                RegistryKey users = GetUserKey();

                RegistryKey registry = null;

                if (recursiveSearch) {
                    registry = SearchRegistryKey(users, registryPath);
                } else {
                    registry = users.OpenSubKey(registryPath);
                }

                return registry?.GetValue(registryKey);
            }

            return null;
        }

        public void SetValue(RegistryHive hive, string key, object value) {
            string registryPath = key.Substring(0, key.LastIndexOf(@"\"));
            string registryKey = key.Substring(key.LastIndexOf(@"\") + 1);

            if (hive == RegistryHive.CurrentUser) {
                RegistryKey users = GetUserKey();

                RegistryKey registry = users.OpenSubKey(registryPath);

                if (registry == null) {
                    registry = SearchRegistryKey(users, registryPath);
                }

                if (registry == null) {
                    registry = users.CreateSubKey(registryPath);
                }

                // The found key may be read-only, so it is reopened writable by its name minus the
                // leading hive part: HKEY_USERS\<sid>\Software\A becomes <sid>\Software\A.
                Registry.Users.OpenSubKey(registry.Name.Substring(registry.Name.IndexOf(@"\") + 1), true).SetValue(registryKey, value);
            }
        }
    }
}
