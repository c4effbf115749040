/*
 * Reads MachineGuid from the local machine's 64-bit registry view and returns it trimmed and
 * lowercased. Returns an empty string when the key or value is missing, blank, or can't be read.
 */
using Microsoft.Win32;

namespace Quavilia.Libs
{
    public static class HardwareId
    {
        public static string Get()
        {
            try
            {
                using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    var value = key?.GetValue("MachineGuid") as string;
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        // Lowercasing lets the same GUID compare equal whatever case it was stored
                        // in.
                        return value.Trim().ToLowerInvariant();
                    }
                }
            }
            catch (System.Exception ex)
            {
                Logger.Warn("HWID lookup failed", ex);
            }
            return string.Empty;
        }
    }
}
