using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using Microsoft.Win32;

namespace Quavilia.Libs
{
    /// <summary>
    /// Best-effort virtual-machine detection: WMI strings plus a few guest-only services.
    /// Wine is reported the same way, under its own reason.
    /// </summary>
    public static class VmDetect
    {
        private static readonly object _gate = new object();

        /// <summary>
        /// Each token is a substring match against the lowercased value, so a token anywhere in the
        /// string counts.
        /// </summary>
        private static readonly string[] Tokens =
        {
            "vmware", "virtualbox", "innotek", "vbox", "qemu", "parallels", "xen",
            "bhyve", "bochs", "virtual machine", "google compute engine", "kvm",
            "standard pc (i440fx", "standard pc (q35"  // QEMU/KVM BIOS fingerprints
        };

        private static readonly string[] GuestServices =
        {
            "VBoxGuest", "VBoxMouse", "VBoxService", "VBoxSF", "VBoxVideo",
            "prl_tg", "prl_fs", "prl_eth", "prl_memdev", "prl_pv",
            "vioscsi", "viostor", "netkvm", "vioser", "balloon", "qemu-ga", "vioinput", "viofs", "viogpudo",
            "xenevtchn", "xennet", "xenvbd", "xenbus"
        };

        /// <summary>
        /// Nullable so a cached "not a VM" is told apart from "not yet run".
        /// </summary>
        private static VmDetect.Result? _cache;

        public struct Result
        {
            public bool IsVirtualMachine;
            public string Reason;
        }

        public static VmDetect.Result Detect()
        {
            // Same latch as the fingerprint. A thrown build latches a negative result with no
            // reason, and it is never retried.
            if (_cache.HasValue) return _cache.Value;
            lock (_gate)
            {
                if (_cache.HasValue) return _cache.Value;
                VmDetect.Result r;
                try { r = Build(); }
                catch (Exception ex)
                {
                    Logger.Debug($"VmDetect failed: {ex.Message}");
                    r = new VmDetect.Result { IsVirtualMachine = false };
                }
                _cache = r;
                return r;
            }
        }

        public static void Warm()
        {
            System.Threading.Tasks.Task.Run(() => { try { Detect(); } catch { } });
        }

        private static VmDetect.Result Hit(string reason)
        {
            Logger.Info($"VmDetect: virtual machine detected ({reason}).");
            return new VmDetect.Result { IsVirtualMachine = true, Reason = reason };
        }

        /// <summary>Whether a reason came from the Wine check rather than a hypervisor.</summary>
        public static bool IsWineReason(string reason)
        {
            return reason != null && reason.StartsWith("wine:", StringComparison.Ordinal);
        }

        /// <summary>
        /// The order decides which reason is reported. Wine comes first, then model, manufacturer,
        /// BIOS, video, disk, and guest services last. The first hit returns.
        /// </summary>
        private static VmDetect.Result Build()
        {
            if (WineSupport.IsWine)
            {
                // Own reason prefix so Wine can be told apart from a virtual machine.
                var reason = "wine:" + WineSupport.Version;
                // Capped at 40 characters, like the reasons from TokenMatch.
                if (reason.Length > 40) reason = reason.Substring(0, 40);
                Logger.Info($"VmDetect: Linux (Wine {WineSupport.Version}), needs the same approval as a VM.");
                return new VmDetect.Result { IsVirtualMachine = true, Reason = reason };
            }

            // A bare Microsoft vendor doesn't count on its own.
            var man = WmiFirst("SELECT Manufacturer FROM Win32_ComputerSystem", "Manufacturer");
            if (TokenMatch(WmiFirst("SELECT Model FROM Win32_ComputerSystem", "Model"), out var model))
            {
                return Hit("model:" + model);
            }
            if (TokenMatch(man, out var vendor) && !IsBareMicrosoft(man))
            {
                return Hit("mfr:" + vendor);
            }

            foreach (var v in new[]
            {
                WmiFirst("SELECT Manufacturer FROM Win32_BIOS", "Manufacturer"),
                WmiFirst("SELECT SerialNumber FROM Win32_BIOS", "SerialNumber"),
                WmiFirst("SELECT Version FROM Win32_BIOS", "Version"),
                WmiFirst("SELECT SMBIOSBIOSVersion FROM Win32_BIOS", "SMBIOSBIOSVersion")
            })
            {
                if (TokenMatch(v, out var which)) return Hit("bios:" + which);
            }

            foreach (var vid in WmiAll("SELECT Name FROM Win32_VideoController", "Name"))
            {
                // The Hyper-V adapter name holds none of the tokens, so it is checked by its own
                // string.
                if ((vid ?? "").ToLowerInvariant().Contains("hyper-v video")) return Hit("video:hyper-v");
                if (TokenMatch(vid, out var which)) return Hit("video:" + which);
            }
            foreach (var dsk in WmiAll("SELECT Model FROM Win32_DiskDrive", "Model"))
            {
                if (TokenMatch(dsk, out var which)) return Hit("disk:" + which);
            }

            var svc = GuestService();
            if (svc != null) return Hit("svc:" + svc);

            return new VmDetect.Result { IsVirtualMachine = false };
        }

        private static bool IsBareMicrosoft(string man)
        {
            var m = (man ?? "").Trim().ToLowerInvariant();
            return m == "microsoft corporation" || m == "microsoft";
        }

        private static bool TokenMatch(string value, out string which)
        {
            which = null;
            if (string.IsNullOrWhiteSpace(value)) return false;
            var v = value.ToLowerInvariant();
            foreach (var t in Tokens)
            {
                if (v.Contains(t))
                {
                    // The reason carries the original value, trimmed and cut to 40 characters, not
                    // the token that matched.
                    which = value.Trim();
                    if (which.Length > 40) which = which.Substring(0, 40);
                    return true;
                }
            }
            return false;
        }

        private static string GuestService()
        {
            foreach (var name in GuestServices)
            {
                try
                {
                    // Each name has its own try, so one unreadable key doesn't stop the rest. The
                    // 64-bit view shows a 32-bit process the real Services keys.
                    using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                    using (var sub = hklm.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + name))
                    {
                        if (sub != null && ServiceCounts(sub)) return name;
                    }
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Whether this guest service counts towards the verdict. A service whose file is
        /// gone, or whose registration has been disabled, isn't something anything runs and
        /// shouldn't be able to turn that machine away; that's what a stale key looks like.
        /// </summary>
        private static bool ServiceCounts(RegistryKey sub)
        {
            // Start is a DWORD. A missing value or any other type leaves the service counting.
            var start = sub.GetValue("Start");
            // 4 is Disabled in the service-install sense: the file stays on disk but Windows
            // won't start it, so it's no evidence of a hypervisor.
            if (start is int && (int)start == 4) return false;

            var image = sub.GetValue("ImagePath") as string;
            // Without an ImagePath there is no file to run, so the service doesn't count.
            if (string.IsNullOrWhiteSpace(image)) return false;
            return !ImageDefinitelyMissing(image);
        }

        /// <summary>
        /// Did <paramref name="imagePath"/> point at a file that isn't there any more.
        /// 
        /// Unparseable counts as present: a path we can't read isn't evidence the file's
        /// <em>gone</em>.
        /// </summary>
        private static bool ImageDefinitelyMissing(string imagePath)
        {
            try
            {
                var p = imagePath.Trim();
                // Quoted path, possibly followed by arguments.
                if (p.StartsWith("\""))
                {
                    // Kept up to the closing quote, which drops any arguments. An unclosed quote
                    // keeps the rest of the string.
                    p = p.Substring(1);
                    var q = p.IndexOf('"');
                    if (q >= 0) p = p.Substring(0, q);
                }
                if (p.StartsWith("\\??\\", StringComparison.OrdinalIgnoreCase))
                {
                    // The "\??\" prefix is dropped, leaving a drive path such as "C:\...".
                    p = p.Substring(4);
                }
                // \SystemRoot\ is the kernel's name for the Windows folder; read literally it
                // would never be found.
                string literal;
                if (p.StartsWith(@"\SystemRoot\", StringComparison.OrdinalIgnoreCase))
                {
                    // 12 is the length of "\SystemRoot\", so "\SystemRoot\System32\drivers\x.sys"
                    // becomes "%SystemRoot%\System32\drivers\x.sys" expanded.
                    literal = Environment.ExpandEnvironmentVariables(@"%SystemRoot%\" + p.Substring(12));
                }
                else if (p.Length > 1 && p[1] == ':')
                {
                    literal = Environment.ExpandEnvironmentVariables(p);
                }
                else if (p.StartsWith(@"\"))
                {
                    // Other rooted kernel paths aren't mapped, so they are treated as present.
                    return false;
                }
                else
                {
                    // A relative path such as "System32\drivers\x.sys" is taken as being under the
                    // Windows folder.
                    literal = Environment.ExpandEnvironmentVariables(@"%SystemRoot%\" + p);
                }

                if (File.Exists(literal)) return false;

                // Only a missing file in a folder that does exist counts as missing; a missing
                // folder says more about the path than about the file.
                var dir = Path.GetDirectoryName(literal);
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return false;
                return true;
            }
            catch { return false; }
        }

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
            catch (Exception ex) { Logger.Debug($"VmDetect WMI '{query}' failed: {ex.Message}"); }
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
            catch (Exception ex) { Logger.Debug($"VmDetect WMI '{query}' failed: {ex.Message}"); }
            return list;
        }
    }
}
