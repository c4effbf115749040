/*
 * Code-behind for the launcher's settings window. On load it copies the saved settings and session
 * state into the controls while `_loading` is set, so the change handlers do not save values back.
 * After that, each handler writes one setting and calls `SettingsManager.Save()`. Other handlers
 * act on files under the launcher's base directory: debug markers in bin64, the host disk cache,
 * User.ini and the Log folder. Repair, update checks and sign-out go through the parent `Launcher`
 * window passed to the constructor, which owns the Play and Update buttons and the download
 * status. Ping and cache-size results are computed off the UI thread and written back through the
 * Dispatcher.
 */
using Quavilia.Libs;
using Quavilia.Windows;
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.IO;

namespace Quavilia
{
    public partial class Config
    {
        /// <summary>
        /// Launcher that opened this window. Repair, update checks, sign-out and boss alerts all
        /// act on it, so it must be set before any of those handlers run.
        /// </summary>
        private readonly Launcher _parentWindow;
        /// <summary>
        /// True only while `Window_Loaded` fills the controls. Handlers return early while it is
        /// set, because setting `IsChecked`, `SelectedItem` or `Value` in code raises the same
        /// events a user click does and would re-save every setting.
        /// </summary>
        private bool _loading;

        public Config(Launcher parent)
        {
            _parentWindow = parent;
            InitializeComponent();
        }

        /// <summary>
        /// Looks up a brush in the application resources by key. `FindResource` throws when the key
        /// is missing, so every key used here must exist in the app's resource dictionaries.
        /// </summary>
        private static System.Windows.Media.Brush Res(string key) =>
            (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource(key);

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) =>
            VisualTreeUtil.TitleBarDrag(this, e);

        private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromMinutes(2) };

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Set before any control is touched and cleared in `finally`, so an exception part-way
            // through still leaves the handlers active afterwards.
            _loading = true;
            try
            {
                // The language must be selected before `RefreshLangApplyState` reads the selection
                // to decide between Apply and Applied.
                SelectLang(GameLanguage.Adopt());
                RefreshLangApplyState();

                var cfg = SettingsManager.Current;
                RenderIdentity();

                TglStaySignedIn.IsChecked = cfg.StaySignedIn;
                TglDiscord.IsChecked      = cfg.DiscordPresence;
                DiscordPreview.Visibility = cfg.DiscordPresence ? Visibility.Visible : Visibility.Collapsed;
                RenderDiscordPreview();

                TglNotifEnabled.IsChecked = cfg.NotificationsEnabled;
                TglNotifPatch.IsChecked   = cfg.NotifyPatchAndMaintenance;
                TglNotifServer.IsChecked  = cfg.NotifyServerStatus;
                TglMuteInGame.IsChecked   = cfg.MuteInGame;
                SelectSound(cfg.NotificationSoundId);
                // Clamps the stored volume to the slider range. For example, a saved 130 shows as
                // 100 and -5 shows as 0. The stored value itself is not rewritten here.
                SldVolume.Value = Math.Max(0, Math.Min(100, cfg.NotificationVolume));
                ApplyNotifMasterDim(cfg.NotificationsEnabled);

                bool adminUser = Session.Current.IsAdmin;
                AdminOnlyBox.Visibility   = adminUser ? Visibility.Visible : Visibility.Collapsed;
                DebugMarkerBox.Visibility = adminUser ? Visibility.Visible : Visibility.Collapsed;
                if (adminUser) LoadDebugMarkers();
                // A stored skip flag only takes effect for an admin session. A non-admin sees the
                // toggle off and no warning, even if the settings file says true.
                bool skip = adminUser && cfg.AdminSkipUpdateCheck;
                TglAdminSkipUpdate.IsChecked = skip;
                ApplyAdminSkipState(skip);

                RenderServerMode();
                RenderAbout();
                RenderLastVerified();
                // Both refreshes run without being awaited so the window opens immediately. Each
                // one catches its own exceptions and checks for null controls when it writes its
                // result.
                _ = RefreshCacheSizeAsync();
                _ = RefreshPingAsync();
            }
            catch (Exception ex) { Logger.Error("Config Window_Loaded failed", ex); }
            finally { _loading = false; }
        }

        private void Nav_Checked(object sender, RoutedEventArgs e)
        {
            // The panel to show is chosen by the radio button's string Tag, compared exactly. A
            // tag that matches none of the five keys hides every panel.
            if (!(sender is RadioButton rb) || !(rb.Tag is string key)) return;
            // Checked can fire while `InitializeComponent` is still building the window, before
            // the panels exist. Returning then avoids a null reference.
            if (PanelAccount == null) return;
            PanelAccount.Visibility       = key == "account"       ? Visibility.Visible : Visibility.Collapsed;
            PanelNotifications.Visibility = key == "notifications" ? Visibility.Visible : Visibility.Collapsed;
            PanelMaintenance.Visibility   = key == "maintenance"   ? Visibility.Visible : Visibility.Collapsed;
            PanelServer.Visibility        = key == "server"        ? Visibility.Visible : Visibility.Collapsed;
            PanelAbout.Visibility         = key == "about"         ? Visibility.Visible : Visibility.Collapsed;
        }

        private void RenderIdentity()
        {
            var s = Session.Current;
            if (s.IsLoggedIn)
            {
                // Name falls back from nickname to user id, then to "Account" when both are blank.
                // The avatar shows the first character of that name, upper-cased; for example
                // "nick" gives "N".
                string display = !string.IsNullOrWhiteSpace(s.Nickname) ? s.Nickname : s.UserId;
                TBAccountName.Text     = string.IsNullOrWhiteSpace(display) ? "Account" : display;
                string glyph = TBAccountName.Text.Length > 0 ? TBAccountName.Text.Substring(0, 1) : "A";
                TBAvatarGlyph.Text = glyph.ToUpperInvariant();
                // Second line prefers the email and falls back to the user id.
                TBAccountIdentity.Text = !string.IsNullOrWhiteSpace(s.Email) ? s.Email : s.UserId;
                TBAccountLastLogin.Text = "Signed in on this device.";
            }
            else
            {
                TBAccountName.Text     = "Not signed in";
                TBAvatarGlyph.Text     = "?";
                TBAccountIdentity.Text = "";
                TBAccountLastLogin.Text = "";
            }
        }

        private void RenderDiscordPreview()
        {
            var s = Session.Current;
            // Mirrors what the presence preview shows: the nickname is prefixed only for a
            // signed-in session with a non-blank nickname.
            if (s.IsLoggedIn && !string.IsNullOrWhiteSpace(s.Nickname))
                TBDiscordPreviewSub.Text = s.Nickname + " · In the launcher";
            else
                TBDiscordPreviewSub.Text = "In the launcher";
        }

        private async void BtnSignOut_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A failed server logout is ignored so the local sign-out below still happens.
                try { await ApiHandler.LogoutAsync(); }
                catch { }

                Session.Current.SignOut();
                Statics.hasLoggedOut = true;

                // Removes the stored User.ini next to the executable. A failure to delete it is
                // logged and does not stop the sign-out.
                string userIni = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "User.ini");
                try { if (File.Exists(userIni)) File.Delete(userIni); }
                catch (Exception ex) { Logger.Warn("Failed to delete User.ini on logout", ex); }

                // Both calls are null-conditional because the parent or its user tab may be
                // absent.
                _parentWindow?._UserTab?.LogOut();
                _parentWindow?.OnUserSignedOut();

                if (SettingsManager.Current.DiscordPresence)
                    DiscordPresence.Update(null, null, null);
            }
            catch (Exception ex) { Logger.Error("Sign out failed", ex); }
            // Outside the try, so the window closes even when a step above throws.
            Close();
        }

        /// <summary>
        /// Language code stored in the selected item's Tag, or null when nothing is selected or the
        /// Tag is not a string.
        /// </summary>
        private string GetSelectedLang() =>
            (CmbLanguage.SelectedItem as ComboBoxItem)?.Tag as string;

        private void SelectLang(string code)
        {
            // A blank code or a code matching no item's Tag (compared ignoring case) falls back to
            // the first item.
            if (string.IsNullOrWhiteSpace(code)) { CmbLanguage.SelectedIndex = 0; return; }
            foreach (var it in CmbLanguage.Items)
            {
                if (it is ComboBoxItem cbi &&
                    string.Equals(cbi.Tag as string, code, StringComparison.OrdinalIgnoreCase))
                {
                    CmbLanguage.SelectedItem = cbi;
                    return;
                }
            }
            CmbLanguage.SelectedIndex = 0;
        }

        private static string LangHint(string code) => GameLanguage.NeedsCjkFont(code)
            ? "Uses the game's Chinese / Japanese / Korean font. Applies on next game launch."
            : "Applies on next game launch.";

        private void RefreshLangApplyState()
        {
            // The hint text goes into the row's Tag, and the button turns into Apply only when the
            // selection differs from the last applied language. For example, picked "de" against
            // applied "DE" counts as already applied, and a null pick always counts as applied.
            string picked = GetSelectedLang();
            RowLanguage.Tag = LangHint(picked);

            bool dirty = !string.IsNullOrEmpty(picked)
                      && !string.Equals(picked, SettingsManager.Current.LanguageApplied,
                                        StringComparison.OrdinalIgnoreCase);

            if (dirty)
            {
                BtnApplyLang.Style = (Style)FindResource("QuaviliaButton.Primary");
                BtnApplyLang.Content = "Apply";
                BtnApplyLang.IsEnabled = true;
            }
            else
            {
                BtnApplyLang.Style = (Style)FindResource("QuaviliaButton.Secondary");
                BtnApplyLang.Content = "Applied";
                BtnApplyLang.IsEnabled = false;
            }
        }

        private void CmbLanguage_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Skipped during load, because `Window_Loaded` calls `RefreshLangApplyState` itself
            // once the selection is set.
            if (_loading) return;
            RefreshLangApplyState();
        }

        private async void BtnApplyLang_Click(object sender, RoutedEventArgs e)
        {
            string code = GetSelectedLang();
            if (string.IsNullOrWhiteSpace(code)) return;
            // Disabled for the duration so repeated clicks cannot start overlapping applies. The
            // `finally` recomputes the state, which re-enables Apply if `LanguageApplied` was not
            // updated.
            BtnApplyLang.IsEnabled = false;
            try
            {
                // `LanguageApplied` is written only when `SetLanguage` reports success. A false
                // result leaves the button showing Apply so the user can retry.
                if (await SetLanguage(code))
                {
                    SettingsManager.Current.LanguageApplied = code;
                    SettingsManager.Save();
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Apply language failed", ex);
                ShowError("Couldn't change the language. Try again.");
            }
            finally { RefreshLangApplyState(); }
        }

        private async Task<bool> SetLanguage(string code)
        {
            // Unsupported codes are rejected before anything is saved.
            if (!GameLanguage.IsSupported(code))
            {
                Logger.Warn("SetLanguage: '" + code + "' is not a supported language code.", null);
                return false;
            }

            // The chosen language is saved before the font step, so it persists even when the font
            // cannot be put in place.
            SettingsManager.Current.LanguageChosen = code;
            SettingsManager.Save();

            // When the font step fails, an update check still runs, but the method returns false
            // so the caller does not mark the language as applied.
            if (!GameLanguage.ApplyFont(code))
            {
                ShowError("Language set to " + code + ", but its font couldn't be put in place. " +
                          "Close the game, update it, then click Apply again.");
                await BtnApplyCoreAsync();
                return false;
            }
            await BtnApplyCoreAsync();
            return true;
        }

        /// <summary>
        /// Folder holding the marker files, bin64 under the executable's directory. Both the
        /// toggles and the unrecognised-file scan use it.
        /// </summary>
        private static string MarkerDir() =>
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bin64");

        /// <summary>
        /// SetDebugMarker only creates or deletes names in this list. The bin64 scan reports any
        /// other ".talviro-*" file. ".talviro-portlog" and LaunchConfig's ".talviro-host" have no
        /// toggle but are listed, so they are never reported as unrecognised.
        /// </summary>
        private static readonly string[] KnownMarkers =
        {
            ".talviro-off",
            ".talviro-chartdump",
            ".talviro-allocwatch",
            ".talviro-retailread",
            ".talviro-portlog",
            ".talviro-host",
        };

        /// <summary>
        /// TCP ports tried in order by `GameServerRoundTripAsync`. The first port that answers
        /// decides the result.
        /// </summary>
        private static readonly int[] PingPorts = { 8887, 8889 };

        private void LoadDebugMarkers()
        {
            string dir = MarkerDir();
            // Each toggle's Tag has the form "marker:" followed by a file name. `Substring(7)`
            // strips that 7-character prefix, and the toggle is checked when the file exists.
            // Setting `IsChecked` here raises `Toggle_Changed`; during load `_loading` makes that
            // a no-op.
            var toggles = new[] { TglMkOff, TglMkChartdump, TglMkAllocwatch, TglMkRetailread };
            foreach (var t in toggles)
            {
                string marker = t.Tag as string ?? string.Empty;
                if (!marker.StartsWith("marker:")) continue;
                t.IsChecked = File.Exists(Path.Combine(dir, marker.Substring(7)));
            }

            try
            {
                // Reports every ".talviro-*" file in bin64 whose name is not in `KnownMarkers`. If
                // the scan throws, for example because bin64 does not exist, the notice is hidden.
                string[] unknown = Directory.GetFiles(dir, ".talviro-*")
                    .Select(Path.GetFileName)
                    .Where(n => !KnownMarkers.Contains(n))
                    .ToArray();
                if (unknown.Length > 0)
                {
                    TBMarkerUnknown.Text = "Unrecognised marker file(s) in bin64: " + string.Join(", ", unknown) +
                        ". Nothing in the current DLL reads these -- they are most likely left over from a removed feature and can be deleted.";
                    TBMarkerUnknown.Visibility = Visibility.Visible;
                }
                else TBMarkerUnknown.Visibility = Visibility.Collapsed;
            }
            catch { TBMarkerUnknown.Visibility = Visibility.Collapsed; }
        }

        private void SetDebugMarker(string marker, bool on)
        {
            // Names outside `KnownMarkers` are ignored, so a Tag cannot create or delete arbitrary
            // files in bin64.
            if (!KnownMarkers.Contains(marker)) return;
            string p = Path.Combine(MarkerDir(), marker);
            try
            {
                // A marker is only an empty file, so only its presence matters. Creating an
                // existing one or deleting a missing one does nothing.
                if (on) { if (!File.Exists(p)) File.WriteAllBytes(p, new byte[0]); }
                else { if (File.Exists(p)) File.Delete(p); }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Could not change {marker}:\n{ex.Message}", "Debug markers",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                // After a failure the toggles are reloaded from disk so their checked state
                // matches the files again.
                LoadDebugMarkers();
            }
        }

        private void Toggle_Changed(object sender, RoutedEventArgs e)
        {
            if (_loading) return;
            if (!(sender is CheckBox cb) || !(cb.Tag is string tag)) return;
            // Every toggle shares this handler, and its Tag selects what to change. The plain
            // settings fall through to the single Save below.
            bool on = cb.IsChecked == true;
            var s = SettingsManager.Current;
            switch (tag)
            {
                case "StaySignedIn":            s.StaySignedIn = on; break;
                case "NotifyPatchAndMaintenance": s.NotifyPatchAndMaintenance = on; break;
                case "NotifyServerStatus":      s.NotifyServerStatus = on; break;
                case "MuteInGame":              s.MuteInGame = on; break;
                case "AdminSkipUpdateCheck":
                    // Non-admins are refused and the toggle is forced back off without saving.
                    if (!Session.Current.IsAdmin) { cb.IsChecked = false; return; }
                    s.AdminSkipUpdateCheck = on;
                    ApplyAdminSkipState(on);
                    break;
                default:
                    if (tag.StartsWith("marker:"))
                    {
                        if (!Session.Current.IsAdmin) { cb.IsChecked = false; return; }
                        SetDebugMarker(tag.Substring(7), on);
                    }
                    // Marker toggles return before Save because they change files in bin64, not
                    // settings. Unknown tags also return here, without changing or saving
                    // anything.
                    return;
            }
            SettingsManager.Save();

            // Runs after Save so the main launcher reads the new value. Turning the skip on
            // re-applies the override, and turning it off runs a fresh update check.
            if (tag == "AdminSkipUpdateCheck" && Statics.mainWindow is Launcher lw)
            {
                if (on) lw.ReapplyAdminUpdateOverride();
                else    lw.CheckForGameUpdates();
            }
        }

        private void ApplyAdminSkipState(bool on)
        {
            // Null-checked because it can run before the warning text exists.
            if (TBAdminSkipWarn != null)
                TBAdminSkipWarn.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        }

        private void TglNotifEnabled_Changed(object sender, RoutedEventArgs e)
        {
            if (_loading) return;
            bool on = TglNotifEnabled.IsChecked == true;
            SettingsManager.Current.NotificationsEnabled = on;
            SettingsManager.Save();
            ApplyNotifMasterDim(on);
        }

        /// <summary>
        /// With the master switch off, the child notification options are dimmed to 40% opacity and
        /// cannot be clicked. Their saved values are left unchanged.
        /// </summary>
        private void ApplyNotifMasterDim(bool on)
        {
            if (NotifChildren == null) return;
            NotifChildren.Opacity = on ? 1.0 : 0.4;
            NotifChildren.IsHitTestVisible = on;
        }

        private void TglDiscord_Changed(object sender, RoutedEventArgs e)
        {
            if (_loading) return;
            bool on = TglDiscord.IsChecked == true;
            SettingsManager.Current.DiscordPresence = on;
            SettingsManager.Save();
            DiscordPreview.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            // Enabling refreshes the preview text and pushes a presence update; disabling clears
            // the presence.
            if (on)
            {
                RenderDiscordPreview();
                DiscordPresence.Update(null, null, null);
            }
            else DiscordPresence.Clear();
        }

        private void SelectSound(string id)
        {
            // Same matching as `SelectLang`: Tag compared ignoring case, with the first item as
            // the fallback.
            foreach (var it in CmbSound.Items)
            {
                if (it is ComboBoxItem cbi &&
                    string.Equals(cbi.Tag as string, id, StringComparison.OrdinalIgnoreCase))
                {
                    CmbSound.SelectedItem = cbi;
                    return;
                }
            }
            CmbSound.SelectedIndex = 0;
        }

        private void CmbSound_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_loading) return;
            string id = (CmbSound.SelectedItem as ComboBoxItem)?.Tag as string;
            // Items without a string Tag are not saved, so the stored sound id never becomes empty
            // from this handler.
            if (string.IsNullOrEmpty(id)) return;
            SettingsManager.Current.NotificationSoundId = id;
            SettingsManager.Save();
        }

        private void SldVolume_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_loading) return;
            // Stored as a whole number, rounded from the slider's double. For example, 42.6 saves
            // as 43.
            SettingsManager.Current.NotificationVolume = (int)Math.Round(e.NewValue);
            SettingsManager.Save();
        }

        private void BtnConfigureBosses_Click(object sender, RoutedEventArgs e)
        {
            // Settings close before the boss-alerts view opens on the parent.
            Close();
            _parentWindow?.OpenBossAlerts();
        }

        private async Task RefreshCacheSizeAsync()
        {
            try
            {
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                // Both directory sizes are summed on a pool thread so file enumeration does not
                // block the UI. The result is written back through the Dispatcher, and a control
                // that is already null is skipped.
                long bytes = await System.Threading.Tasks.Task.Run(() =>
                    ClientCache.EntityCacheBytes() +
                    ClientCache.DirSizeBytes(System.IO.Path.Combine(baseDir, "bin64", "host", "disk_cache")));
                Dispatcher.Invoke(() => { if (TBCacheSize != null) TBCacheSize.Text = HumanBytes(bytes); });
            }
            catch (Exception ex) { Logger.Debug("Cache size calc failed: " + ex.Message); }
        }

        private void RenderLastVerified()
        {
            var last = SettingsManager.Current.LastVerifiedUtc;
            // A default `DateTime` means no successful repair has ever stored a time, which is
            // shown as "Never".
            TBLastVerified.Text = last == default ? "Never" : RelativeTime(last);
        }

        private static string HumanBytes(long bytes) => AmountParse.FormatBytes(bytes, 1);

        private static string RelativeTime(DateTime utc) => AmountParse.RelativeTime(utc);

        private void BtnOpenLogs_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string dir = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log");
                // Creates the Log folder if it is missing so Explorer always has a folder to open.
                // If it already exists, this does nothing.
                System.IO.Directory.CreateDirectory(dir);
                Process.Start("explorer.exe", dir);
            }
            catch (Exception ex) { Logger.Warn("Open logs folder failed", ex); ShowError("Couldn't open the logs folder."); }
        }

        private async void BtnRepair_Click(object sender, RoutedEventArgs e)
        {
            // `TryBeginRun` admits a single download run at a time, and `EndRun` is in `finally`
            // so the slot is released even when `RepairAsync` throws or returns early.
            if (!Statics.CanPressRepairButton) return;
            if (!Downloader.TryBeginRun()) { ShowError("The game is already updating. Try Repair when that's done."); return; }
            try { await RepairAsync(); }
            finally { Downloader.EndRun(); }
        }

        private async Task RepairAsync()
        {
            // If the parent refuses the download, the method returns before the Play and Update
            // buttons are disabled, so they stay as they were.
            if (!await _parentWindow.EnsureMayDownloadAsync(this)) return;

            _parentWindow.BtnUpdate.IsEnabled = false;
            _parentWindow.BtnPlay.IsEnabled = false;

            var downloader = new Downloader(_parentWindow);
            // `Progress` is created on the UI thread, so each status report is posted back there
            // before it touches the parent's status text.
            var progress = new Progress<string>(status =>
                _parentWindow._DownloadStatus.DownloadPlaceholder.Text = status);

            try
            {
                // Settings close before the notice so the repair runs with only the main window
                // open.
                Close();
                ThemedDialog.Show("Repairing your game files. This can take a few minutes.", "Repair", MessageBoxButton.OK, MessageBoxImage.Information);

                await downloader.BuildPlanWithHashAsync(progress);
                // Parallelism is clamped to 1–20. For example, a stored 0 becomes 1 and 32 becomes
                // 20.
                int par = Math.Max(1, Math.Min(20, SettingsManager.Current.DownloadParallelism));
                if (await downloader.DownloadAllFastAsync(par))
                {
                    // The last-verified time is recorded only when every download succeeded.
                    SettingsManager.Current.LastVerifiedUtc = DateTime.UtcNow;
                    SettingsManager.Save();
                }
            }
            catch (DownloadLockedException locked)
            {
                // A locked download re-allows the repair button and hands the exception to the
                // parent to report.
                Statics.CanPressRepairButton = true;
                _parentWindow.OnDownloadLocked(locked, _parentWindow);
            }
            catch (Exception ex)
            {
                Logger.Error("Repair failed", ex);
                ApiHandler.ReportLaunchIssue("repair", ex.GetType().Name + ": " + ex.Message, null);
                _parentWindow.BtnUpdate.IsEnabled = true;
                // After a failure Update is re-enabled, while Play is re-enabled only if
                // maintenance is not holding it.
                _parentWindow.BtnPlay.IsEnabled = !_parentWindow.MaintenanceHoldsPlay;
                Statics.CanPressRepairButton = true;
                ThemedDialog.Show("Repair failed. Try again, or ask in #launcher-help.", "Repair", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnCache_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Clears the entity cache, then deletes the host disk_cache folder, then
                // recomputes the displayed size. A failed folder delete is only logged inside
                // `DeleteDirSafe`.
                ClientCache.ClearEntityCache(true);

                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                DeleteDirSafe(System.IO.Path.Combine(baseDir, "bin64", "host", "disk_cache"));

                _ = RefreshCacheSizeAsync();
            }
            catch (Exception ex) { Logger.Error("Cache clear failed", ex); ShowError("Couldn't clear saved data. Close the game and try again."); }
        }

        private void BtnChangeWorkers_Click(object sender, RoutedEventArgs e)
        {
            var w = new WorkerChooser { Owner = this };
            w.ShowDialog();
        }

        private static void DeleteDirSafe(string path)
        {
            // A missing folder is a no-op. A delete error is logged and not rethrown, so callers
            // carry on.
            if (!System.IO.Directory.Exists(path)) return;
            try { new System.IO.DirectoryInfo(path).Delete(recursive: true); }
            catch (Exception ex) { Logger.Warn("DeleteDirSafe failed for " + path, ex); }
        }

        private void btnSwapMode_Click(object sender, RoutedEventArgs e)
        {
            // The flag is changed in memory first because `LaunchConfig.Publish` reads it. It is
            // saved only after the publish succeeds, and a false result restores the old value
            // without saving.
            bool wasTest = SettingsManager.Current.IsTestServer;
            bool newIsTest = !wasTest;

            try
            {
                SettingsManager.Current.IsTestServer = newIsTest;
                if (!LaunchConfig.Publish())
                {
                    SettingsManager.Current.IsTestServer = wasTest;
                    ThemedDialog.Show("Couldn't switch servers. Try again.", "Swap server", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                SettingsManager.Save();
                RenderServerMode();
            }
            catch (UnauthorizedAccessException)
            {
                // Restores the old mode and republishes it, ignoring any second failure. The user
                // is then offered an elevated relaunch, and a relaunch that started returns
                // without the "not switched" notice.
                SettingsManager.Current.IsTestServer = wasTest;
                try { LaunchConfig.Publish(); } catch { }
                Logger.Warn("Server swap needs elevation — offering a self-relaunch.", null);
                var choice = ThemedDialog.Show(
                    "Switching servers needs administrator rights.\n\nRestart the launcher as administrator?",
                    "Swap server", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (choice == MessageBoxResult.Yes && Application.Current is App app && app.RelaunchElevated())
                    return;
                ThemedDialog.Show("Servers were not switched.", "Swap server", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                Logger.Error("Server swap failed", ex);
                ThemedDialog.Show("Couldn't switch servers. Try again.", "Swap server", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void RenderServerMode()
        {
            // Picks the amber or green card brushes, texts and swap-button label from the current
            // mode.
            bool isTest = SettingsManager.Current.IsTestServer;

            if (isTest)
            {
                ServerModeCard.Background   = Res("AmberSoft");
                ServerModeCard.BorderBrush  = Res("Amber40");
                ServerDot.Fill              = Res("AmberBright");
                TBServerEyebrow.Text        = "TEST SERVER";
                TBServerEyebrow.Foreground  = Res("AmberBright");
                TBServerBody.Text           = "You're on the test server. Progress here may be wiped.";
                btnSwapMode.Content         = "Switch to Normal server";
            }
            else
            {
                ServerModeCard.Background   = Res("GreenSoft");
                ServerModeCard.BorderBrush  = Res("Green40");
                ServerDot.Fill              = Res("GreenBright");
                TBServerEyebrow.Text        = "NORMAL SERVER";
                TBServerEyebrow.Foreground  = Res("GreenBright");
                TBServerBody.Text           = "You're on the live server.";
                btnSwapMode.Content         = "Switch to Test server";
            }
        }

        private static async Task<long?> GameServerRoundTripAsync()
        {
            // The host is chosen by the current mode. An IP literal is used as is; otherwise DNS
            // is queried and the first IPv4 address is taken, because the socket below is IPv4
            // only. No IPv4 address gives null.
            string host = SettingsManager.Current.IsTestServer ? MacAddressHelper.TestGameHost : MacAddressHelper.LiveGameHost;
            if (!IPAddress.TryParse(host, out var ip))
            {
                var all = await Dns.GetHostAddressesAsync(host).ConfigureAwait(false);
                ip = all.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
                if (ip == null) return null;
            }
            foreach (int port in PingPorts)
            {
                long? best = null;
                // Up to three handshakes per port keep the fastest one, and the first failure
                // stops that port's attempts. For example, times of 40, 35 and 38 ms give 35. If
                // the first attempt on port 8887 fails, 8889 is tried next.
                for (int i = 0; i < 3; i++)
                {
                    var t = await TimeHandshakeAsync(ip, port, 2000).ConfigureAwait(false);
                    if (t == null) break;
                    best = best == null ? t : Math.Min(best.Value, t.Value);
                }
                if (best != null) return best;
            }
            return null;
        }

        private static async Task<long?> TimeHandshakeAsync(IPAddress ip, int port, int timeoutMs)
        {
            using (var s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                var sw = Stopwatch.StartNew();
                Task connect = Task.Factory.FromAsync<IPEndPoint>(
                    s.BeginConnect, s.EndConnect, new IPEndPoint(ip, port), null);
                // The connect races a timer. If the timer wins or the connect faults, the result
                // is null; otherwise it is the elapsed milliseconds.
                var done = await Task.WhenAny(connect, Task.Delay(timeoutMs)).ConfigureAwait(false);
                sw.Stop();
                // Reads the exception of a connect that faults after a timeout, so it does not end
                // up as an unobserved task exception once the socket is disposed.
                connect.ContinueWith(t => { _ = t.Exception; },
                    TaskContinuationOptions.OnlyOnFaulted);
                if (done != connect || connect.IsFaulted) return null;
                return sw.ElapsedMilliseconds;
            }
        }

        private async Task RefreshPingAsync()
        {
            try
            {
                var rtt = await GameServerRoundTripAsync();
                Dispatcher.Invoke(() =>
                {
                    if (TBPing == null) return;
                    if (rtt.HasValue)
                    {
                        long ms = rtt.Value;
                        TBPing.Text = ms + " ms";
                        // Colour bands: below 150 ms is green, 150–249 ms is amber, and 250 ms or
                        // more is red. For example, 150 shows amber and 250 shows red.
                        TBPing.Foreground = ms < 150 ? Res("GreenBright")
                                          : ms < 250 ? Res("AmberBright")
                                          :            Res("RedBrush");
                    }
                    else
                    {
                        TBPing.Text = "—";
                        TBPing.Foreground = Res("Text3");
                    }
                });
            }
            catch (Exception ex)
            {
                Logger.Debug("Ping failed: " + ex.Message);
                // The fallback dash is set inside its own try so that an error while showing it,
                // for example after the window has closed, is swallowed.
                try { Dispatcher.Invoke(() => { if (TBPing != null) { TBPing.Text = "—"; TBPing.Foreground = Res("Text3"); } }); }
                catch { }
            }
        }

        private void RenderAbout()
        {
            try
            {
                var asm = Assembly.GetExecutingAssembly();

                var ver = asm.GetName().Version ?? new Version(0, 0, 0, 0);
                TBVersion.Text = ver.ToString(3);

                // Build id is the first 7 hex characters of the module's version GUID in "N"
                // format, which has no hyphens.
                TBBuild.Text = asm.ManifestModule.ModuleVersionId.ToString("N").Substring(0, 7);

                string loc = asm.Location;
                // Uses the assembly file's last write time in local time. When `Location` is
                // empty, as for an assembly loaded from bytes, or the file is missing, "—" is
                // shown instead.
                TBCompiled.Text = !string.IsNullOrEmpty(loc) && File.Exists(loc)
                    ? File.GetLastWriteTime(loc).ToString("yyyy-MM-dd")
                    : "—";

                if (TBHwDisclosure != null)
                    TBHwDisclosure.Text =
                        "To enforce bans, this launcher reads hardware identifiers from your PC and, if your device " +
                        "is banned, stores a marker on it. Neither contains personal information; both are used only " +
                        "to prevent banned devices from returning.";
            }
            catch (Exception ex) { Logger.Debug("About metadata failed: " + ex.Message); }
        }

        private void BtnLinkWebsite_Click(object sender, RoutedEventArgs e) => Links.OpenLink(1);
        private void BtnLinkDiscord_Click(object sender, RoutedEventArgs e) => Links.OpenLink(2);
        private void BtnLinkWiki_Click(object sender, RoutedEventArgs e)    => Links.OpenLink(4);
        private void BtnLinkBug_Click(object sender, RoutedEventArgs e)     => Links.OpenLink(2);

        private async void BtnCheckUpdates_Click(object sender, RoutedEventArgs e)
        {
            // Uses the same guarded update check as the language apply.
            await BtnApplyCoreAsync();
        }

        private void BtnViewTerms_Click(object sender, RoutedEventArgs e)
        {
            try { new TermsWindow { Owner = this }.ShowDialog(); }
            catch (Exception ex) { Logger.Warn("Opening terms failed", ex); }
        }

        private async Task BtnApplyCoreAsync()
        {
            // Does nothing while `CanPressRepairButton` is false. Otherwise it disables the
            // parent's Update and Play buttons before asking the parent to check for updates.
            if (!Statics.CanPressRepairButton) return;
            _parentWindow.BtnUpdate.IsEnabled = false;
            _parentWindow.BtnPlay.IsEnabled = false;
            try { await _parentWindow.CheckForGameUpdates(); }
            catch (Exception ex) { Logger.Error("Apply (check) failed", ex); ShowError("Couldn't check for updates. Try again."); }
        }

        private void ShowError(string message)
        {
            // Every settings error goes through one themed dialog titled "Settings".
            ThemedDialog.Show(message, "Settings", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e) => Close();
    }
}
