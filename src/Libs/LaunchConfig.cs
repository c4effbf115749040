using System;
using System.IO;

namespace Quavilia.Libs
{
    /// <summary>
    /// Points the game at the server Settings has chosen (live or test). The target is written to
    /// bin64\.talviro-host, beside the game module that reads the launcher's .talviro- files; like
    /// them it is never published or downloaded, so an update doesn't overwrite it.
    /// </summary>
    internal static class LaunchConfig
    {
        internal static string TargetPath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bin64", ".talviro-host");

        /// <summary>
        /// Writes the game host for SettingsManager.Current.IsTestServer. False when it couldn't be
        /// written; an UnauthorizedAccessException (an install folder that needs administrator
        /// rights) reaches the caller, which offers an elevated restart.
        /// </summary>
        public static bool Publish()
        {
            string host = SettingsManager.Current.IsTestServer ? MacAddressHelper.TestGameHost : MacAddressHelper.LiveGameHost;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(TargetPath));
                File.WriteAllText(TargetPath, host);
                return true;
            }
            catch (UnauthorizedAccessException) { throw; }
            catch (Exception ex)
            {
                Logger.Warn("Couldn't write the game's server", ex);
                return false;
            }
        }
    }
}
