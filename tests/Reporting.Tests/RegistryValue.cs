/*
 * Writes or removes the value, then undoes that on Dispose. The constructor walks the key path
 * from the top, remembers the shallowest part that did not exist yet, creates the whole key, and
 * keeps the old value. Dispose deletes that created subtree if there was one, since that also
 * removes the value. Otherwise it puts the old value back, or deletes it if there was none.
 */
using System;
using Microsoft.Win32;

namespace Reporting.Tests
{
    /// <summary>
    /// Sets (or, given null, removes) a value under HKEY_LOCAL_MACHINE for one test, and leaves the
    /// registry as it was found when disposed.
    /// </summary>
    internal sealed class RegistryValue : IDisposable
    {
        private readonly string key;
        private readonly string name;
        private readonly object saved;
        private readonly string createdKey;

        public RegistryValue(string key, string name, object value)
        {
            this.key = key;
            this.name = name;
            string path = null;
            // For "A\B\C" where only A exists, the loop checks A, A\B and A\B\C, and createdKey
            // becomes "A\B", the first missing part.
            foreach (string part in key.Split('\\'))
            {
                path = path == null ? part : path + "\\" + part;
                if (createdKey == null && Registry.LocalMachine.OpenSubKey(path) == null)
                    createdKey = path;
            }
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(key))
            {
                // GetValue gives null for an absent value, so null in saved means Dispose deletes
                // the value instead of restoring it.
                saved = k.GetValue(name);
                if (value == null)
                    k.DeleteValue(name, false);
                else
                    k.SetValue(name, value);
            }
        }

        public void Dispose()
        {
            if (createdKey != null)
            {
                // Deleting the tree takes the value with it, so nothing is left to restore.
                Registry.LocalMachine.DeleteSubKeyTree(createdKey, false);
                return;
            }
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(key))
            {
                if (saved == null)
                    k.DeleteValue(name, false);
                else
                    k.SetValue(name, saved);
            }
        }
    }
}
