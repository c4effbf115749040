using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace Quavilia.Libs
{
    /// <summary>
    /// Account list stored as JSON beside the executable. Username and password are kept only as
    /// EncryptionHelper output.
    /// </summary>
    internal static class SavedAccounts
    {
        private const string FileName = "saved-accounts.json";

        private static string PathOnDisk
            => System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, FileName);

        /// <summary>
        /// Remember and Forget hold _gate and then call List(), which locks again. Monitor locks
        /// are reentrant, so this does not deadlock.
        /// </summary>
        private static readonly object _gate = new object();

        // === DATA ============================================================

        internal sealed class Entry
        {
            [JsonProperty("userId")]    public string UserId { get; set; }
            [JsonProperty("nickname")]  public string Nickname { get; set; }

            // Kept apart: the username can be stored on its own, the password
            // only when asked to.
            [JsonProperty("u")]         public string EncUser { get; set; }
            [JsonProperty("p")]         public string EncPass { get; set; }
            [JsonProperty("last")]      public DateTime LastUsedUtc { get; set; }

            // True only when a password is stored.
            [JsonIgnore] public bool CanQuickSwitch => !string.IsNullOrEmpty(EncPass);

            // The nickname if set, else the user id.
            [JsonIgnore] public string Display => !string.IsNullOrWhiteSpace(Nickname) ? Nickname : UserId ?? "?";
        }

        /// <summary>
        /// A missing file gives an empty list. Entries without a user id are dropped, and the rest
        /// are ordered newest-used first.
        /// </summary>
        public static List<Entry> List()
        {
            lock (_gate)
            {
                try
                {
                    var path = PathOnDisk;
                    if (!File.Exists(path)) return new List<Entry>();

                    var parsed = JsonConvert.DeserializeObject<List<Entry>>(File.ReadAllText(path))
                                 ?? new List<Entry>();
                    return parsed.Where(e => !string.IsNullOrWhiteSpace(e?.UserId))
                                 .OrderByDescending(e => e.LastUsedUtc)
                                 .ToList();
                }
                catch (Exception ex)
                {
                    // A broken list must never stop sign-in, and it must not be
                    // mistaken for an empty one silently.
                    Logger.Warn("Saved accounts unreadable; starting empty", ex);
                    return new List<Entry>();
                }
            }
        }

        private static void Write(List<Entry> list)
        {
            try
            {
                var path = PathOnDisk;
                // Written to a temp file first: a crash mid-write must not leave
                // a truncated list behind.
                var tmp = path + ".tmp";
                File.WriteAllText(tmp, JsonConvert.SerializeObject(list, Formatting.Indented));
                // File.Move cannot overwrite here, hence the delete. A crash between the two
                // leaves only the .tmp file, which List never reads.
                if (File.Exists(path)) File.Delete(path);
                File.Move(tmp, path);
            }
            catch (Exception ex)
            {
                // Failures are only logged, so callers are not told the list was not saved.
                Logger.Warn("Couldn't save the account list", ex);
            }
        }

        // === MUTATIONS =======================================================

        // Called on a confirmed successful login and only then: a bad attempt
        // must never displace a good remembered credential. storePassword false
        // still remembers the account and refreshes the username, and clears a
        // previously stored password rather than leaving a stale one behind.
        public static void Remember(string userId, string nickname, string username,
                                    string password, bool storePassword)
        {
            if (string.IsNullOrWhiteSpace(userId)) return;
            lock (_gate)
            {
                var list = List();
                // User ids match case-insensitively, so "Abc" and "abc" are one account.
                var entry = list.FirstOrDefault(e => string.Equals(e.UserId, userId, StringComparison.OrdinalIgnoreCase));
                if (entry == null) list.Add(entry = new Entry { UserId = userId });

                entry.Nickname = nickname;

                entry.LastUsedUtc = DateTime.UtcNow;
                try
                {
                    // An empty username keeps the one stored before.
                    if (!string.IsNullOrEmpty(username)) entry.EncUser = EncryptionHelper.Encrypt(username);
                    entry.EncPass = storePassword && !string.IsNullOrEmpty(password)
                        ? EncryptionHelper.Encrypt(password)
                        : null;
                }
                catch (Exception ex)
                {
                    // Never let the account keep a secret it failed to store
                    // properly — a half-protected credential is the bad outcome.
                    Logger.Warn("Couldn't protect saved credentials; storing none", ex);
                    entry.EncUser = null;
                    entry.EncPass = null;
                }
                Write(list);
            }
        }

        public static void Forget(string userId)
        {
            if (string.IsNullOrWhiteSpace(userId)) return;
            lock (_gate)
            {
                var list = List();
                list.RemoveAll(e => string.Equals(e.UserId, userId, StringComparison.OrdinalIgnoreCase));
                Write(list);
            }
        }

        /// <summary>
        /// Succeeds only when both values decrypt and a password is stored. On false, username may
        /// still hold a decrypted name, so check the return value, not the outs.
        /// </summary>
        public static bool TryGetCredentials(string userId, out string username, out string password)
        {
            username = null; password = null;
            var entry = List().FirstOrDefault(e => string.Equals(e.UserId, userId, StringComparison.OrdinalIgnoreCase));
            if (entry == null) return false;
            if (!EncryptionHelper.TryDecrypt(entry.EncUser, out username)) return false;
            if (string.IsNullOrEmpty(entry.EncPass)) return false;
            return EncryptionHelper.TryDecrypt(entry.EncPass, out password);
        }

        // For switching an account in without making the player retype the
        // username.
        public static bool TryGetUsername(string userId, out string username)
        {
            username = null;
            var entry = List().FirstOrDefault(e => string.Equals(e.UserId, userId, StringComparison.OrdinalIgnoreCase));
            return entry != null && EncryptionHelper.TryDecrypt(entry.EncUser, out username);
        }
    }
}
