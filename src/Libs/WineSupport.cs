using System;
using System.Runtime.InteropServices;

namespace Quavilia.Libs
{
    /// <summary>
    /// Wine (and Proton) exports wine_get_version from its ntdll; Windows doesn't. The answer
    /// is read once and never throws, because VmDetect asks it on every fingerprint.
    /// </summary>
    internal static class WineSupport
    {
        private static readonly Lazy<string> _version = new Lazy<string>(Probe);

        public static bool IsWine => _version.Value != null;

        public static string Version => _version.Value ?? "";

        [DllImport("kernel32", CharSet = CharSet.Ansi)] private static extern IntPtr GetModuleHandle(string name);
        [DllImport("kernel32", CharSet = CharSet.Ansi)] private static extern IntPtr GetProcAddress(IntPtr module, string name);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate IntPtr WineGetVersion();

        private static string Probe()
        {
            try
            {
                IntPtr ntdll = GetModuleHandle("ntdll.dll");
                if (ntdll == IntPtr.Zero) return null;
                IntPtr fn = GetProcAddress(ntdll, "wine_get_version");
                if (fn == IntPtr.Zero) return null;
                var call = Marshal.GetDelegateForFunctionPointer<WineGetVersion>(fn);
                return Marshal.PtrToStringAnsi(call()) ?? "unknown";
            }
            catch { return null; }
        }
    }
}
