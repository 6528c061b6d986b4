/*
 * Keeps per-user secret strings as DPAPI-encrypted binary registry values under one key in the
 * current user's hive, with one subkey per context. Put encrypts the UTF-8 bytes with CurrentUser
 * scope and writes them, and Get reads and reverses that. Remove deletes one value or a whole
 * context subkey, and Wipe deletes the entire tree. All calls share the ROOT_KEY handle opened at
 * construction, or at the first Get or Put after a Wipe.
 */
using Amazon.MCP.Common.Contracts;
using Microsoft.Win32;
using System;
using System.Security.Cryptography;
using System.Text;

namespace Amazon.MCP.Plugin.SecureStorage
{
    public class RegistryStorage : ISecureStoragePlugin
    {
        /// <summary>
        /// CreateSubKey opens each level for writing and creates it when missing, so constructing
        /// the class already leaves the key in place. After a Wipe it is null until the next Get or
        /// Put opens it again the same way.
        /// </summary>
        public RegistryKey ROOT_KEY = Registry.CurrentUser
            .CreateSubKey(KEY_SOFTWARE).CreateSubKey(KEY_COMPANY);
        private const string KEY_SOFTWARE = "SOFTWARE";
        private const string KEY_COMPANY = "Twitch";

        /// <summary>
        /// Opens or creates the context subkey, so even a Get for an unknown context leaves an
        /// empty subkey behind.
        /// </summary>
        private RegistryKey RegistryKey(string context)
        {
            ROOT_KEY = ROOT_KEY ?? Registry.CurrentUser.CreateSubKey(KEY_SOFTWARE).CreateSubKey(KEY_COMPANY);
            return ROOT_KEY.CreateSubKey(context);
        }

        public string Get(string context, string key)
        {
            if (context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }
            if (key == null)
            {
                throw new ArgumentNullException(nameof(key));
            }
            // The as cast makes a missing value and a value of any non-binary kind both yield
            // null.
            byte[] data;
            using (var contextKey = RegistryKey(context))
            {
                data = contextKey.GetValue(key) as byte[];
            }
            if (data == null)
            {
                return null;
            }
            // Only the same Windows user can decrypt, and damaged or foreign bytes make Unprotect
            // throw.
            byte[] decrypted = ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(decrypted);
        }

        public void Wipe()
        {
            try
            {
                // DeleteSubKeyTree throws ArgumentException when the tree is already gone, which
                // the catch turns into a no-op.
                using (var software = Registry.CurrentUser.CreateSubKey(KEY_SOFTWARE))
                {
                    software.DeleteSubKeyTree(KEY_COMPANY);
                }
            }
            catch (ArgumentException)
            {
                // Ignored.
            }
            // The old handle names the deleted key, so later calls open a fresh one.
            ROOT_KEY?.Dispose();
            ROOT_KEY = null;
        }

        public void Put(string context, string key, string value)
        {
            if (context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }
            if (key == null)
            {
                throw new ArgumentNullException(nameof(key));
            }
            // A null value means deletion, so Put(c, k, null) acts like Remove(c, k).
            if (value == null)
            {
                Remove(context, key);
                return;
            }
            byte[] encrypted = ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser);
            using (var contextKey = RegistryKey(context))
            {
                contextKey.SetValue(key, encrypted, RegistryValueKind.Binary);
            }
        }

        public bool Remove(string context, string key = null)
        {
            if (context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }
            if (key == null)
            {
                // With no key the whole context subkey goes, and false suppresses the error when
                // it does not exist.
                ROOT_KEY?.DeleteSubKey(context, false);
            }
            else
            {
                using (var contextKey = RegistryKey(context))
                {
                    contextKey.DeleteValue(key, false);
                }
            }
            // True is returned whether or not anything existed to delete.
            return true;
        }
    }
}
