using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Quavilia.Libs
{
    /// <summary>
    /// An identity for the machine made of several hardware and Windows components instead of the
    /// MachineGuid alone, which changes with every Windows install. Each component is hashed and sent
    /// as its own entry, so a single changed part doesn't change the whole bag.
    /// </summary>
    public static class HardwareFingerprint
    {
        private const string Salt = "TalviRo::hwfp::v1";

        /// <summary>
        /// Set once, inside the lock. From then on every caller gets this same list for the life of
        /// the process, even an empty one from a failed build.
        /// </summary>
        private static List<Component> _cache;
        private static readonly object _gate = new object();

        /// <summary>
        /// Values that machines of many makes report for an unset or masked id.
        /// Matching on these would make unrelated machines look identical.
        /// </summary>
        private static readonly HashSet<string> Junk = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "", "0", "00000000", "none", "null", "default string",
            "system serial number", "to be filled by o.e.m.", "to be filled by o.e.m",
            "not applicable", "n/a", "not available", "unknown", "oem", "invalid",
            "filled by oem", "chassis serial number", "base board serial number", "empty",
            "00000000-0000-0000-0000-000000000000",
            "ffffffff-ffff-ffff-ffff-ffffffffffff"
        };

        public sealed class Component
        {
            public string Kind;
            public string Value;
        }

        /// <summary>
        /// The unlocked read skips the lock once built, and the second check stops two threads from
        /// both building. A failed build is latched too and never retried. Callers share the
        /// returned list, so changing it changes every later result.
        /// </summary>
        public static List<Component> Collect()
        {
            if (_cache != null) return _cache;
            lock (_gate)
            {
                if (_cache != null) return _cache;
                var list = new List<Component>();
                try { Build(list); }
                catch (Exception ex) { Logger.Warn("Fingerprint build failed", ex); }
                _cache = list;
                return _cache;
            }
        }

        /// <summary>
        /// Start collecting on a background thread, so the WMI queries don't have to run on the
        /// sign-in path.
        ///
        /// Collect latches its result behind a lock, so whichever of this and the real call gets
        /// there second reuses the answer instead of running it again.
        /// </summary>
        public static void Warm()
        {
            System.Threading.Tasks.Task.Run(() =>
            {
                try { Collect(); } catch { }
            });
        }

        /// <summary>
        /// The bag as an array of {k,v} pairs, compact.
        /// </summary>
        public static string ToJson()
        {
            var arr = new JArray();
            foreach (var c in Collect())
            {
                arr.Add(new JObject { ["k"] = c.Kind, ["v"] = c.Value });
            }
            return arr.ToString(Newtonsoft.Json.Formatting.None);
        }

        private static void Build(List<Component> list)
        {
            // Hashed rather than sent raw: only equality is compared, so the raw serials and MACs
            // never need to leave the machine.

            AddHashed(list, "mguid", ReadRegistry(@"SOFTWARE\Microsoft\Cryptography", "MachineGuid"));
            AddHashed(list, "prodid", ReadRegistry(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductId"));

            // The serial of the volume that holds the Windows folder.
            AddHashed(list, "vol", SystemVolumeSerial());

            AddHashed(list, "uuid", WmiFirst("SELECT UUID FROM Win32_ComputerSystemProduct", "UUID"));
            AddHashed(list, "board", WmiFirst("SELECT SerialNumber FROM Win32_BaseBoard", "SerialNumber"));
            AddHashed(list, "bios", WmiFirst("SELECT SerialNumber FROM Win32_BIOS", "SerialNumber"));
            AddHashed(list, "cpu", WmiFirst("SELECT ProcessorId FROM Win32_Processor", "ProcessorId"));

            // One component per disk and per MAC, so adding or removing a drive or adapter changes
            // only its own entry.
            foreach (var v in WmiAll("SELECT SerialNumber FROM Win32_DiskDrive", "SerialNumber"))
            {
                AddHashed(list, "disk", v);
            }

            foreach (var mac in AllPhysicalMacs())
            {
                AddHashed(list, "mac", mac);
            }

            foreach (var v in BanMark.FindPlanted())
            {
                // Not hashed: a planted mark is added as it was found.
                list.Add(new Component { Kind = "mark", Value = v });
            }

            // Dedupe exact duplicates; keep the first occurrence.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            // The separator keeps kind and value from running together. This also drops two disks
            // or adapters that report the same value.
            list.RemoveAll(c => !seen.Add(c.Kind + "\u0001" + c.Value));
        }

        private static void AddHashed(List<Component> list, string kind, string raw)
        {
            // Blank input is dropped before trimming. Junk is compared after lowercasing. Then
            // strings made only of '0' or only of 'f' are dropped at any length, e.g. MAC
            // "FFFFFFFFFFFF".
            if (string.IsNullOrWhiteSpace(raw)) return;
            var normalized = raw.Trim().ToLowerInvariant();
            if (Junk.Contains(normalized)) return;
            if (normalized.All(ch => ch == '0') || normalized.All(ch => ch == 'f')) return;
            // Domain separated, so the same string under two kinds isn't one component. Lowercased
            // first: a MAC or a uuid can show up in uppercase from one source and not the next.
            list.Add(new Component { Kind = kind, Value = Sha256Hex("TalviRo::hwfp::v1|" + kind + "|" + normalized) });
        }

        /// <summary>
        /// 32 bytes become 64 lowercase hex characters.
        /// </summary>
        private static string Sha256Hex(string s)
        {
            using (var sha = SHA256.Create())
            {
                var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(s));
                var sb = new StringBuilder(64);
                foreach (var b in bytes) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        private static string ReadRegistry(string subkey, string name)
        {
            try
            {
                using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var key = hklm.OpenSubKey(subkey))
                {
                    // A value that isn't a string, such as a DWORD, comes back null and AddHashed
                    // drops it.
                    return key?.GetValue(name) as string;
                }
            }
            catch (Exception ex)
            {
                Logger.Debug($"Registry {subkey}\\{name} read failed: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// The first non-blank value across all instances. Null when there is none or the query
        /// fails.
        /// </summary>
        private static string WmiFirst(string query, string prop)
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher(query))
                {
                    foreach (ManagementBaseObject mo in searcher.Get())
                    {
                        var v = mo[prop]?.ToString();
                        if (!string.IsNullOrWhiteSpace(v)) return v;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Debug($"WMI '{query}' failed: {ex.Message}");
            }
            return null;
        }

        private static IEnumerable<string> WmiAll(string query, string prop)
        {
            var list = new List<string>();
            try
            {
                using (var searcher = new ManagementObjectSearcher(query))
                {
                    foreach (ManagementBaseObject mo in searcher.Get())
                    {
                        var v = mo[prop]?.ToString();
                        if (!string.IsNullOrWhiteSpace(v)) list.Add(v);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Debug($"WMI '{query}' failed: {ex.Message}");
            }
            return list;
        }

        private static IEnumerable<string> AllPhysicalMacs()
        {
            try
            {
                // Only 6-byte addresses count, and loopback and tunnel adapters are skipped.
                // Adapters are included whatever their status. BitConverter gives uppercase hex,
                // which AddHashed lowercases.
                return NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                             && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel
                             && n.GetPhysicalAddress()?.GetAddressBytes().Length == 6)
                    .Select(n => BitConverter.ToString(n.GetPhysicalAddress().GetAddressBytes()).Replace("-", ""))
                    .Where(m => !string.IsNullOrWhiteSpace(m))
                    .Distinct()
                    .ToList();
            }
            catch (Exception ex)
            {
                Logger.Debug($"MAC enumeration failed: {ex.Message}");
                return Enumerable.Empty<string>();
            }
        }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool GetVolumeInformation(
            string rootPathName,
            StringBuilder volumeNameBuffer, int volumeNameSize,
            out uint volumeSerialNumber,
            out uint maximumComponentLength,
            out uint fileSystemFlags,
            StringBuilder fileSystemNameBuffer, int fileSystemNameSize);

        private static string SystemVolumeSerial()
        {
            try
            {
                // The root of the Windows folder, e.g. "C:\". The name and file-system buffers are
                // null with size 0 because only the serial is wanted.
                var root = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
                if (string.IsNullOrEmpty(root)) return null;
                uint serial;
                if (GetVolumeInformation(root, null, 0, out serial, out _, out _, null, 0))
                {
                    // X8 pads to eight digits, so serial 0x1A2B becomes "00001A2B".
                    return serial.ToString("X8");
                }
            }
            catch (Exception ex)
            {
                Logger.Debug($"Volume serial read failed: {ex.Message}");
            }
            return null;
        }
    }
}
