using System;
using System.IO;
using IniParser;
using IniParser.Model;

namespace Quavilia.Libs
{
    /// <summary>
    /// The client's half of the "this device signed in fine last time" bargain. After a login
    /// the server may hand over a token that stands in for the sign-in code the next time the
    /// same device signs in as the same account. The token is one encrypted line of INI in
    /// devices.ini next to the launcher.
    /// </summary>
    internal static class TrustedDeviceStore
    {
        private const string Section = "DEVICES";
        /// <summary>
        /// Serializes read-modify-write cycles within this process only. Other processes touching
        /// devices.ini are not covered.
        /// </summary>
        private static readonly object _gate = new object();

        private static string StorePath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "devices.ini");

        /// <summary>Remember, or overwrite, the token for an account on this device.</summary>
        /// <remarks>The file write runs on the caller's thread, so it is finished before the
        /// caller sends its next request.</remarks>
        public static void Save(string username, string token)
        {
            if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(token))
                return;

            lock (_gate)
            {
                try
                {
                    var parser   = new FileIniDataParser();
                    // An existing but unreadable file is replaced by one holding only this token.
                    var existing = File.Exists(StorePath) ? TryRead(parser) : null;
                    var data     = existing ?? new IniData();

                    // One token per account. A new token overwrites the previous one.
                    data[Section][KeyFor(username)] = EncryptionHelper.Encrypt(token);
                    parser.WriteFile(StorePath, data);
                }
                catch (Exception ex)
                {
                    Logger.Warn("Couldn't remember this device", ex);
                }
            }
        }

        /// <summary>The remembered token for an account, or null when there is none.</summary>
        public static string Load(string username)
        {
            // Checked before taking the lock. If the file disappears in between, TryRead returns
            // null and Load gives null.
            if (string.IsNullOrWhiteSpace(username) || !File.Exists(StorePath))
                return null;

            lock (_gate)
            {
                try
                {
                    string cipher = TryRead(new FileIniDataParser())?[Section]?[KeyFor(username)];
                    // A value that won't decrypt is reported as no token, not as an error.
                    return !string.IsNullOrWhiteSpace(cipher) && EncryptionHelper.TryDecrypt(cipher, out string token)
                        ? token
                        : null;
                }
                catch (Exception ex)
                {
                    Logger.Warn("Couldn't read this device's sign-in token", ex);
                    return null;
                }
            }
        }

        /// <summary>Forget the token for an account.</summary>
        /// <remarks>Runs on the caller's thread, so the write is finished when this returns.</remarks>
        public static void Forget(string username)
        {
            if (string.IsNullOrWhiteSpace(username) || !File.Exists(StorePath))
                return;

            lock (_gate)
            {
                try
                {
                    var parser = new FileIniDataParser();
                    var data   = TryRead(parser);
                    if (data == null || !data.Sections.ContainsSection(Section))
                        return;

                    // RemoveKey reports whether the key existed, so the file is rewritten only
                    // when something changed.
                    if (data[Section].RemoveKey(KeyFor(username)))
                        parser.WriteFile(StorePath, data);
                }
                catch (Exception ex)
                {
                    Logger.Warn("Couldn't forget this device's sign-in token", ex);
                }
            }
        }

        private static IniData TryRead(FileIniDataParser parser)
        {
            try { return parser.ReadFile(StorePath); }
            catch { return null; }
        }

        /// <summary>
        /// Same normalization as the recovery store: usernames match trimmed and
        /// case-insensitively.
        /// </summary>
        private static string KeyFor(string username) => username.Trim().ToLowerInvariant();
    }
}
