using System;
using System.IO;
using System.Reflection;
using IniParser;
using IniParser.Model;

namespace Quavilia.Libs
{
    /// <summary>
    /// Client-side memory of recovery codes for the recover flow. Local only: the codes are
    /// kept in recovery.ini next to the executable, encrypted with <see cref="EncryptionHelper"/>.
    /// </summary>
    public static class RecoveryCodeStore
    {
        private const string Section = "RECOVERY";

        private static string StorePath
        {
            get
            {
                // With no entry assembly the directory is empty, and the path becomes a bare
                // "recovery.ini" in the current directory.
                string directory = Path.GetDirectoryName(Assembly.GetEntryAssembly()?.Location) ?? string.Empty;
                return Path.Combine(directory, "recovery.ini");
            }
        }

        /// <summary>Remember the recovery code just issued for an account we are logged into.</summary>
        public static void Save(string username, string recoveryCode)
        {
            if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(recoveryCode))
                return;

            try
            {
                var parser = new FileIniDataParser();
                // If the file exists but can't be read, a fresh one is written in its place,
                // holding only this entry.
                IniData data = File.Exists(StorePath) ? TryRead(parser, StorePath) ?? new IniData() : new IniData();
                data[Section][KeyFor(username)] = EncryptionHelper.Encrypt(recoveryCode);
                // The whole file is rewritten on every save.
                parser.WriteFile(StorePath, data);
            }
            catch (Exception ex)
            {
                Logger.Warn("Failed to save recovery code locally", ex);
            }
        }

        /// <summary>Look up the stored recovery code for the account the user is trying to recover into.</summary>
        public static bool TryLoad(string username, out string recoveryCode)
        {
            recoveryCode = null;
            if (string.IsNullOrWhiteSpace(username) || !File.Exists(StorePath))
                return false;

            try
            {
                IniData data = TryRead(new FileIniDataParser(), StorePath);
                if (data == null) return false;

                // The null-conditional covers a file that has no RECOVERY section.
                string encrypted = data[Section]?[KeyFor(username)];
                if (string.IsNullOrWhiteSpace(encrypted))
                    return false;

                // A value that won't decrypt counts as a miss, the same as no entry.
                if (!EncryptionHelper.TryDecrypt(encrypted, out string decrypted))
                    return false;

                recoveryCode = decrypted;
                return true;
            }
            catch (Exception ex)
            {
                // Treat an unreadable entry as a miss rather than blocking the login flow.
                Logger.Warn("Failed to read recovery code from local store", ex);
                return false;
            }
        }

        /// <summary>Remove the stored recovery code, if any.</summary>
        public static void Forget(string username)
        {
            if (string.IsNullOrWhiteSpace(username) || !File.Exists(StorePath))
                return;

            try
            {
                var parser = new FileIniDataParser();
                IniData data = TryRead(parser, StorePath);
                if (data == null) return;

                var section = data.Sections.ContainsSection(Section) ? data[Section] : null;
                // The file is rewritten only when an entry was actually removed.
                if (section != null && section.ContainsKey(KeyFor(username)))
                {
                    section.RemoveKey(KeyFor(username));
                    parser.WriteFile(StorePath, data);
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("Failed to forget recovery code", ex);
            }
        }

        /// <summary>
        /// Returns null instead of throwing, so callers treat an unreadable file like a missing
        /// one.
        /// </summary>
        private static IniData TryRead(FileIniDataParser parser, string path)
        {
            try
            {
                return parser.ReadFile(path);
            }
            catch
            {
                // Corrupt or hand-edited file: drop it rather than fail the whole operation.
                return null;
            }
        }

        /// <summary>
        /// Keys are trimmed and lowercased with the invariant culture: " Alice " and "alice" share
        /// one entry on every machine locale.
        /// </summary>
        private static string KeyFor(string username) => username.Trim().ToLowerInvariant();
    }
}
