using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;

namespace Quavilia.Libs
{
    /// <summary>
    /// The launcher's own files beside its exe, for App's start. Repair restores a missing or
    /// damaged one from the bundle the last self-update verified and kept, but only while that
    /// bundle's exe is the running one, so a launcher installed some other way is never rolled
    /// back. It runs before the libraries it may restore are loaded, so it touches none of them.
    /// </summary>
    internal static class LauncherFiles
    {
        /// <summary>
        /// Public key tokens of the .NET Framework's own assemblies: a failure to load one of
        /// those is not a launcher file's.
        /// </summary>
        private static readonly string[] FrameworkTokens = { "b77a5c561934e089", "b03f5f7f11d50a3a", "31bf3856ad364e35", "cc7b13ffcd2ddd51" };

        private static readonly List<string> _repaired = new List<string>();

        /// <summary>Names of the files restored this run, for App's file-repair reports.</summary>
        public static IEnumerable<string> Repaired => _repaired;

        public static void Repair()
        {
            try
            {
                string bundle = SelfUpdater.KeptBundlePath, exe = SelfUpdater.RunningExe;
                if (exe == null || !File.Exists(bundle)) return;
                using (ZipArchive zip = ZipFile.OpenRead(bundle))
                {
                    ZipArchiveEntry exeEntry = zip.Entries.FirstOrDefault(e => SelfUpdater.TargetFor(e.Name, exe) == exe);
                    if (exeEntry == null || !Same(exeEntry, exe)) return;
                    foreach (ZipArchiveEntry entry in zip.Entries)
                    {
                        if (entry == exeEntry || entry.Name.Length == 0) continue;
                        string target = SelfUpdater.TargetFor(entry.Name, exe);
                        if (File.Exists(target) && Same(entry, target)) continue;
                        entry.ExtractToFile(target, true);
                        _repaired.Add(entry.Name);
                        Logger.Warn("Launcher file restored from the kept bundle: " + entry.Name);
                    }
                }
            }
            catch (Exception ex) { Logger.Warn("Launcher file repair failed", ex); }
        }

        private static bool Same(ZipArchiveEntry entry, string path)
        {
            if (entry.Length != new FileInfo(path).Length) return false;
            using (Stream a = entry.Open())
            using (Stream b = File.OpenRead(path))
                return Sha256(a).SequenceEqual(Sha256(b));
        }

        private static byte[] Sha256(Stream s)
        {
            using (var sha = SHA256.Create()) return sha.ComputeHash(s);
        }

        /// <summary>
        /// The launcher library, as "Name.dll", that failed to load somewhere in ex's chain of
        /// wrappers (XAML, type initializer, invocation); null when the failure is no such load.
        /// </summary>
        public static string UnloadableLibrary(Exception ex)
        {
            for (Exception e = ex; e != null; e = e.InnerException)
            {
                string file = (e as FileNotFoundException)?.FileName ?? (e as FileLoadException)?.FileName ?? (e as BadImageFormatException)?.FileName;
                string name = LibraryName(file);
                if (name != null) return name + ".dll";
            }
            return null;
        }

        /// <summary>
        /// A .dll path, or an assembly identity that is not the framework's; anything else (a data
        /// file that wasn't found) is null.
        /// </summary>
        private static string LibraryName(string file)
        {
            if (string.IsNullOrEmpty(file)) return null;
            if (file.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)) return Path.GetFileNameWithoutExtension(file);
            if (file.IndexOf("Version=", StringComparison.OrdinalIgnoreCase) < 0) return null;
            try
            {
                var identity = new AssemblyName(file);
                byte[] token = identity.GetPublicKeyToken();
                string hex = token == null ? "" : BitConverter.ToString(token).Replace("-", "").ToLowerInvariant();
                return FrameworkTokens.Contains(hex) ? null : identity.Name;
            }
            catch { return null; }
        }
    }
}
