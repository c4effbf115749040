/*
 * Loads publishing settings from a JSON file next to the executable and checks them before any
 * publish. LoadOrNull returns null, which disables publishing, when the file is absent or
 * unreadable or has no bucket or CDN base. When the rclone path is blank, it is filled from
 * RcloneRunner.Locate. Validate is a separate check on a loaded instance and reports the first
 * problem it finds as a message.
 */
using System;
using Newtonsoft.Json;

namespace Quavilia.Libs
{
    // publish-settings.json sits beside the executable.
    internal sealed class PublishSettings
    {
        public static string ConfigPath
            => System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "publish-settings.json");

        public static PublishSettings LoadOrNull()
        {
            try
            {
                if (!System.IO.File.Exists(ConfigPath)) return null;

                var settings = JsonConvert.DeserializeObject<PublishSettings>(
                    System.IO.File.ReadAllText(ConfigPath));
                if (settings == null) return null;

                // Bucket and cdnBase default to empty strings, so a file that omits them ends up
                // here.
                if (string.IsNullOrWhiteSpace(settings.Bucket) ||
                    string.IsNullOrWhiteSpace(settings.CdnBase))
                {
                    Logger.Warn("publish-settings.json is present but bucket/cdnBase are unset — publishing disabled.");
                    return null;
                }

                if (string.IsNullOrWhiteSpace(settings.RclonePath))
                    settings.RclonePath = RcloneRunner.Locate();

                return settings;
            }
            catch (Exception ex)
            {
                Logger.Warn("publish-settings.json could not be read — publishing disabled.", ex);
                return null;
            }
        }

        // Returns the first problem found, or null when the settings look usable.
        public string Validate()
        {
            // The checks run in a fixed order and stop at the first failure: the rclone
            // executable, whether the drop path is set, whether it exists, and then the optional
            // config file.
            if (string.IsNullOrWhiteSpace(RclonePath) || !System.IO.File.Exists(RclonePath))
                return "rclone was not found. Install it and set \"rclonePath\" in publish-settings.json.";

            if (string.IsNullOrWhiteSpace(ManifestDropPath))
                return "\"manifestDropPath\" is not set — the manifest would upload but never reach players.";

            if (!System.IO.Directory.Exists(ManifestDropPath))
                return "manifestDropPath does not exist: " + ManifestDropPath;

            // An empty rcloneConfigPath is allowed; only a path that is set but missing is an
            // error.
            if (!string.IsNullOrWhiteSpace(RcloneConfigPath) &&
                !System.IO.File.Exists(RcloneConfigPath))
                return "rcloneConfigPath is set but the file is missing: " + RcloneConfigPath +
                       " (is Dropbox finished syncing?)";

            return null;
        }

        /// <summary>
        /// Each property maps to a camelCase JSON key; remote defaults to "r2" when the file omits
        /// it.
        /// </summary>
        [JsonProperty("remote")]          public string Remote { get; set; } = "r2";
        [JsonProperty("bucket")]          public string Bucket { get; set; } = "";
        [JsonProperty("cdnBase")]         public string CdnBase { get; set; } = "";
        [JsonProperty("manifestDropPath")] public string ManifestDropPath { get; set; } = "";
        [JsonProperty("rclonePath")]      public string RclonePath { get; set; } = "";
        [JsonProperty("rcloneConfigPath")] public string RcloneConfigPath { get; set; } = "";
    }
}
