using System;
using System.Security.Cryptography;
using System.Text;

namespace Quavilia.Libs
{
    /// <summary>
    /// DPAPI for the Windows user, as Base64 text, because the results are stored in INI values
    /// and JSON strings (User.ini, saved-accounts.json, recovery.ini, devices.ini). The entropy
    /// stays fixed, or files written by earlier versions could no longer be read.
    /// </summary>
    internal static class EncryptionHelper
    {
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Quavilia.Launcher");

        public static string Encrypt(string plain)
        {
            var bytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(plain ?? ""), Entropy, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(bytes);
        }

        /// <summary>Null, empty or undecryptable input gives false, never an exception.</summary>
        public static bool TryDecrypt(string cipher, out string plain)
        {
            plain = null;
            if (string.IsNullOrEmpty(cipher)) return false;
            try
            {
                var bytes = ProtectedData.Unprotect(Convert.FromBase64String(cipher), Entropy, DataProtectionScope.CurrentUser);
                plain = Encoding.UTF8.GetString(bytes);
                return true;
            }
            catch { return false; }
        }
    }
}
