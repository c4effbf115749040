using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Quavilia.Libs
{
    /// <summary>
    /// Launcher-wide preferences, persisted in <c>launcherSettings.json</c>.
    /// Consumers read <see cref="SettingsManager.Current"/>. The loader accepts both camelCase and PascalCase keys —
    /// see <see cref="SettingsManager"/>.
    /// </summary>
    public sealed class Settings
    {
        public bool IsTestServer       { get; set; } = false;

        public bool PortDiagnostics { get; set; }

        public string LanguageChosen { get; set; } = "EN";

        public string DllType  { get; set; } = "1";

        /// <summary>CPU core affinity mask for the game process, stored as a hex string.</summary>
        public string AffinityMask { get; set; } = "";

        /// <summary>Number of parallel file downloads.</summary>
        public int DownloadParallelism { get; set; } = 6;

        /// <summary>Whether the startup worker prompt is shown.</summary>
        public bool ShowWorkerPrompt { get; set; } = true;

        /// <summary>Play a sound when a launcher notification popup appears.</summary>
        public bool NotificationSoundEnabled { get; set; } = true;

        /// <summary>Keep stored accounts across launcher restarts.</summary>
        public bool StaySignedIn { get; set; } = true;

        /// <summary>Publish the logged-in character via Discord Rich Presence.</summary>
        public bool DiscordPresence { get; set; } = true;

        /// <summary>Language the installed game data was last built for.</summary>
        public string LanguageApplied { get; set; } = "EN";

        /// <summary>Master switch for popup notifications.</summary>
        public bool NotificationsEnabled { get; set; } = true;

        /// <summary>Popup when patch files change or the server enters/exits maintenance.</summary>
        public bool NotifyPatchAndMaintenance { get; set; } = true;

        /// <summary>Popup when the server status changes.</summary>
        public bool NotifyServerStatus { get; set; } = true;

        /// <summary>Identifier of the notification sound.</summary>
        public string NotificationSoundId { get; set; } = "chime";

        /// <summary>Notification volume, 0–100.</summary>
        public int NotificationVolume { get; set; } = 60;

        /// <summary>Skip notification sounds while the game is running.</summary>
        public bool MuteInGame { get; set; } = true;

        /// <summary>UTC timestamp of the last successful version verification. 0001-01-01 = none yet.</summary>
        public DateTime LastVerifiedUtc { get; set; } = default;

        /// <summary>Admin-only opt-out of the launch-time update check. False by default.</summary>
        public bool AdminSkipUpdateCheck { get; set; } = false;
    }

    /// <summary>
    /// Reads / writes <c>launcherSettings.json</c>. Provides:
    /// <list type="bullet">
    /// <item>A single cached <see cref="Current"/> instance.</item>
    /// <item>Tolerant key matching, so both camelCase and PascalCase keys load.</item>
    /// <item>A thread-safe save path for background callers.</item>
    /// </list>
    /// </summary>
    public static class SettingsManager
    {
        /// <summary>
        /// Relative path, resolved against the process's current directory on each read or write,
        /// which need not be the executable's folder.
        /// </summary>
        private const string SettingsFilePath = "launcherSettings.json";
        private static readonly object _gate = new object();
        private static Settings _cached;

        /// <summary>In-memory snapshot of the on-disk settings. Lazy-loaded on first access.</summary>
        public static Settings Current
        {
            // Double-checked locking. After the first load the unlocked read is the fast path; the
            // locked re-check stops two threads from both loading.
            get
            {
                // <see cref="Load"/> always produces a non-null value (defaults if the file is missing or unreadable).
                if (_cached != null) { return _cached; }
                lock (_gate)
                {
                    if (_cached == null) { _cached = Load(); }
                    return _cached;
                }
            }
        }

        /// <summary>Persists the in-memory snapshot. Safe to call from any thread.</summary>
        public static void Save()
        {
            // Shares the lock with the first load, so a save can't run while Current is being
            // loaded.
            lock (_gate)
            {
                try
                {
                    string json = JsonConvert.SerializeObject(_cached ?? new Settings(), Formatting.Indented);
                    File.WriteAllText(SettingsFilePath, json);
                }
                catch (Exception ex)
                {
                    // Write failures are logged and swallowed. The caller isn't told, and the
                    // in-memory values are kept.
                    Logger.Warn("Failed to write settings file", ex);
                }
            }
        }

        private static Settings Load()
        {
            try
            {
                // First run writes a defaults file. If that write throws, the catch below still
                // returns defaults.
                if (!File.Exists(SettingsFilePath))
                {
                    var fresh = new Settings();
                    File.WriteAllText(SettingsFilePath, JsonConvert.SerializeObject(fresh, Formatting.Indented));
                    return fresh;
                }

                string raw = File.ReadAllText(SettingsFilePath);
                // An empty or whitespace-only file yields defaults and is left unchanged on disk.
                if (string.IsNullOrWhiteSpace(raw))
                {
                    return new Settings();
                }

                // A literal null document becomes an empty object, so every field takes its
                // fallback. A document that isn't an object throws and lands in the catch.
                JObject root = JsonConvert.DeserializeObject<JObject>(raw) ?? new JObject();
                // Each key falls back on its own, so one missing or malformed key resets only that
                // field. The fallbacks here must match the property initializers, which the
                // missing-file and error paths use.
                return new Settings
                {
                    IsTestServer       = ReadBool(root, "isTestServer",       "IsTestServer",       false),
                    PortDiagnostics    = ReadBool(root, "portDiagnostics",    "PortDiagnostics",    false),
                    LanguageChosen     = ReadString(root, "languageChosen",   "LanguageChosen",     "EN"),
                    DllType            = ReadString(root, "dllType",          "DllType",            "1"),
                    AffinityMask       = ReadString(root, "affinityMask",     "AffinityMask",       ""),
                    DownloadParallelism = ReadInt(root,   "downloadParallelism", "DownloadParallelism",      6),
                    ShowWorkerPrompt   = ReadBool(root, "showWorkerPrompt",   "ShowWorkerPrompt",   true),
                    NotificationSoundEnabled = ReadBool(root, "notificationSoundEnabled", "NotificationSoundEnabled", true),
                    StaySignedIn        = ReadBool(root, "staySignedIn",        "StaySignedIn",        true),
                    LastVerifiedUtc = ReadDateTime(root, "lastVerifiedUtc", "LastVerifiedUtc", default),
                    DiscordPresence     = ReadBool(root, "discordPresence",     "DiscordPresence",     true),
                    LanguageApplied     = ReadString(root, "languageApplied",  "LanguageApplied",     "EN"),
                    NotificationsEnabled        = ReadBool(root, "notificationsEnabled",        "NotificationsEnabled",        true),
                    NotifyPatchAndMaintenance   = ReadBool(root, "notifyPatchAndMaintenance",   "NotifyPatchAndMaintenance",   true),
                    NotifyServerStatus          = ReadBool(root, "notifyServerStatus",          "NotifyServerStatus",          true),
                    NotificationSoundId         = ReadString(root, "notificationSoundId",       "NotificationSoundId",         "chime"),
                    NotificationVolume          = ReadInt(root, "notificationVolume",           "NotificationVolume",          60),
                    MuteInGame                  = ReadBool(root, "muteInGame",                  "MuteInGame",                  true),
                    AdminSkipUpdateCheck = ReadBool(root, "adminSkipUpdateCheck", "AdminSkipUpdateCheck", false),
                };
            }
            catch (Exception ex)
            {
                Logger.Warn("Settings file unreadable; using defaults", ex);
                return new Settings();
            }
        }

        // Keys may be camelCase (e.g. "isTestServer") or PascalCase (e.g. "IsTestServer"); read whichever is present.
        private static string ReadString(JObject o, string keyA, string keyB, string fallback)
        {
            // The JObject indexer is case-sensitive; when both spellings exist, the camelCase key
            // wins.
            JToken token = o[keyA] ?? o[keyB];
            return (token != null && token.Type != JTokenType.Null) ? token.ToString() : fallback;
        }

        private static int ReadInt(JObject o, string keyA, string keyB, int fallback)
        {
            string raw = ReadString(o, keyA, keyB, null);
            // No range check is applied: a stored 0 or -3 loads unchanged. Non-integers such as
            // 6.5 or "six" give the fallback.
            return int.TryParse(raw, out int parsed) ? parsed : fallback;
        }

        private static bool ReadBool(JObject o, string keyA, string keyB, bool fallback)
        {
            JToken token = o[keyA] ?? o[keyB];
            if (token == null || token.Type == JTokenType.Null) { return fallback; }
            if (token.Type == JTokenType.Boolean) { return token.Value<bool>(); }
            // Accepts JSON true/false or the strings "true"/"False" in any case. Numbers such as 1
            // or 0 give the fallback.
            return bool.TryParse(token.ToString(), out bool parsed) ? parsed : fallback;
        }

        private static DateTime ReadDateTime(JObject o, string keyA, string keyB, DateTime fallback)
        {
            string raw = ReadString(o, keyA, keyB, null);
            if (string.IsNullOrEmpty(raw)) { return fallback; }
            // Anything unparsable gives the fallback, default(DateTime), which Settings treats as
            // never verified.
            return DateTime.TryParse(raw, null, System.Globalization.DateTimeStyles.RoundtripKind, out DateTime parsed)
                ? parsed : fallback;
        }
    }
}
