/*
 * Checks the launcher's local state: saved settings and how they reload, the game language file
 * swap, cache sizes and clearing, and the host file written for the chosen server. SettingsManager
 * caches its settings in a private static field, so Reload clears that field by reflection to
 * force a fresh read. Each test undoes what it changes in finally blocks or at the end, because
 * the settings, the working folder and the cache folders are shared by the whole test run.
 */
using System;
using System.IO;
using System.Reflection;
using Quavilia.Libs;
using Xunit;

namespace Quavilia.Tests
{
    /// <summary>What the Settings window rests on: saved settings, saved data, and the server swap.</summary>
    public class ConfigTests
    {
        /// <summary>Drops the loaded settings, so the next read is a fresh start's.</summary>
        private static void Reload() =>
            typeof(SettingsManager).GetField("_cached", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);

        [Fact]
        public void ChosenLanguagePlaysInPlaceOfEnglishUntilTheGameEnds()
        {
            // The language files live in an "ads" folder beside the test binaries, and the English
            // file is the one the game reads.
            string ads = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ads"), en = Path.Combine(ads, "languagedata_en.loc");
            Directory.CreateDirectory(ads);
            File.WriteAllText(en, "english");
            File.WriteAllText(Path.Combine(ads, "languagedata_de.loc"), "deutsch");
            try
            {
                SettingsManager.Current.LanguageChosen = "DE";
                // The chosen uppercase "DE" still picks languagedata_de.loc, and its text is
                // copied over the English file while the swap lasts.
                GameLanguage.SwapIn();
                Assert.Equal("deutsch", File.ReadAllText(en));
                // Checks and English-name readers see the kept original while the swap lasts.
                Assert.Equal("english", File.ReadAllText(GameLanguage.ResolveForCheck(en)));

                GameLanguage.Restore();
                Assert.Equal("english", File.ReadAllText(en));
                // With nothing swapped in, ResolveForCheck hands back the path it was given
                // unchanged.
                Assert.Equal(en, GameLanguage.ResolveForCheck(en));

                // A language whose file isn't installed plays English.
                SettingsManager.Current.LanguageChosen = "ko";
                GameLanguage.SwapIn();
                Assert.Equal("english", File.ReadAllText(en));
            }
            finally { Directory.Delete(ads, true); Reload(); }
        }

        [Fact]
        public void SettingsAreSavedAndReadBack()
        {
            var verified = new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc);
            SettingsManager.Current.DownloadParallelism = 11;
            SettingsManager.Current.StaySignedIn = false;
            SettingsManager.Current.NotificationSoundId = "bell";
            SettingsManager.Current.LastVerifiedUtc = verified;
            // Save writes the settings to disk, and Reload makes the next read come from that
            // file, not from memory.
            SettingsManager.Save();
            Reload();
            Assert.Equal(11, SettingsManager.Current.DownloadParallelism);
            Assert.False(SettingsManager.Current.StaySignedIn);
            Assert.Equal("bell", SettingsManager.Current.NotificationSoundId);
            Assert.Equal(verified, SettingsManager.Current.LastVerifiedUtc);

            // camelCase keys load too; a malformed value falls back on its own.
            File.WriteAllText("launcherSettings.json", "{\"isTestServer\":true,\"downloadParallelism\":\"six\",\"muteInGame\":\"False\"}");
            Reload();
            Assert.True(SettingsManager.Current.IsTestServer);
            // The unreadable "six" comes back as 6.
            Assert.Equal(6, SettingsManager.Current.DownloadParallelism);
            Assert.False(SettingsManager.Current.MuteInGame);

            // Removes the written file and reloads, so later tests start from the settings a
            // missing file gives.
            File.Delete("launcherSettings.json");
            Reload();
        }

        [Fact]
        public void SavedDataIsMeasuredAndCleared()
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "a", "b"));
            File.WriteAllBytes(Path.Combine(dir, "one"), new byte[100]);
            File.WriteAllBytes(Path.Combine(dir, "a", "b", "two"), new byte[23]);
            // The size is summed through subfolders: 100 bytes at the top plus 23 two levels down
            // gives 123.
            Assert.Equal(123, ClientCache.DirSizeBytes(dir));
            Directory.Delete(dir, true);
            // A folder that no longer exists measures 0 rather than throwing.
            Assert.Equal(0, ClientCache.DirSizeBytes(dir));

            string icons = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalviRo", "icons", "test");
            Directory.CreateDirectory(icons);
            File.WriteAllBytes(Path.Combine(icons, "icon.png"), new byte[64]);
            // At least the 64 bytes written here, since other icons may already be cached.
            Assert.True(ClientCache.EntityCacheBytes() >= 64);
            // Clearing with true empties the whole entity cache, this icon included, so it then
            // measures 0.
            ClientCache.ClearEntityCache(true);
            Assert.Equal(0, ClientCache.EntityCacheBytes());
        }

        [Fact]
        public void PublishPointsTheGameAtTheChosenServer()
        {
            // The two hosts must differ, or the checks below could not tell which server was
            // written.
            Assert.NotEqual(MacAddressHelper.LiveGameHost, MacAddressHelper.TestGameHost);
            try
            {
                SettingsManager.Current.IsTestServer = true;
                Assert.True(LaunchConfig.Publish());
                // Publish writes the chosen server's host as the whole text of the target file.
                Assert.Equal(MacAddressHelper.TestGameHost, File.ReadAllText(LaunchConfig.TargetPath));

                SettingsManager.Current.IsTestServer = false;
                Assert.True(LaunchConfig.Publish());
                Assert.Equal(MacAddressHelper.LiveGameHost, File.ReadAllText(LaunchConfig.TargetPath));
            }
            finally { SettingsManager.Current.IsTestServer = false; }
        }
    }
}
