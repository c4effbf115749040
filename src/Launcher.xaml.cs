using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Newtonsoft.Json;
using Quavilia.Libs;
using Quavilia.Windows;

namespace Quavilia
{
    /// <summary>
    /// The main window, which App.xaml starts. Every other window and overlay reaches it through
    /// Statics.mainWindow, so that is set before anything can call back.
    /// </summary>
    public partial class Launcher : Window, IDownloadView
    {
        public Launcher()
        {
            Statics.mainWindow = this;
            InitializeComponent();
            Loaded += async (_, _) => await StartAsync();
        }

        /// <summary>
        /// The launcher's own version comes first: an outdated launcher is updated before anything
        /// else. Then the game files.
        /// </summary>
        private async Task StartAsync()
        {
            await CheckLauncherVersionAsync();
            await CheckForGameUpdates();
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        }

        private void BtnMinimize_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

        // Community windows: vote, news (patch notes) and boss alerts.
        private void BtnVote_Click(object sender, RoutedEventArgs e) => new VoteWindow { Owner = this }.ShowDialog();

        private void BtnNews_Click(object sender, RoutedEventArgs e) => new PatchNotesWindow { Owner = this }.ShowDialog();

        private void BtnMarket_Click(object sender, RoutedEventArgs e) => MarketWindow.OpenOrFocus(this);

        private void BtnLeaderboard_Click(object sender, RoutedEventArgs e) => new LeaderboardWindow { Owner = this }.ShowDialog();

        /// <summary>Opens the friends popup, or closes it when it is open.</summary>
        private void BtnFriends_Click(object sender, RoutedEventArgs e) => FriendsPopup.Toggle(this);

        /// <summary>Boss alert subscriptions; Settings' "Configure boss alerts" closes itself and lands here.</summary>
        public void OpenBossAlerts() => new BossAlertsWindow { Owner = this }.ShowDialog();

        // ------------------------------------------------------------ launcher and game files

        /// <summary>
        /// An outdated launcher shows the update card, which only admins may dismiss (the card's
        /// own policy).
        /// </summary>
        private async Task CheckLauncherVersionAsync()
        {
            var (mustUpdate, current, target) = await ApiHandler.CompareLauncherVersionAsync();
            if (mustUpdate) _LauncherUpdate.Show(current, target);
        }

        /// <summary>
        /// Compares the manifest with the files on disk (the quick plan) and leaves UPDATE or PLAY
        /// on, with the status line saying which. Callers may have turned both buttons off, so this
        /// always turns the right one back on; a failure shows in the status line rather than
        /// being thrown. The files the quick plan only assumed current are then proven in the
        /// background, and a mismatch found there brings the check back.
        /// </summary>
        public async Task CheckForGameUpdates()
        {
            // A run in progress reports its own outcome.
            if (!Downloader.TryBeginRun()) return;
            try
            {
                var downloader = new Downloader(this);
                await downloader.BuildPlanAsync(new Progress<string>(Status));
                if (downloader.PendingFiles == 0) EnterCompletedState();
                else Idle(string.Format("Update available: {0} file(s), {1}.", downloader.PendingFiles,
                    AmountParse.FormatBytes(downloader.PendingBytes)), filesCurrent: false);
                BackgroundVerifier.Kick(() => !Statics.AnyGameRunning && Statics.CanPressRepairButton,
                    mismatched => Dispatch(() => _ = CheckForGameUpdates()));
            }
            catch (DownloadLockedException locked) { OnDownloadLocked(locked, this); }
            catch (Exception ex)
            {
                Logger.Warn("Game file check failed", ex);
                Idle(ex is ManifestUnavailableException ? ex.Message : "Couldn't check the game files. Press Update to try again.",
                    filesCurrent: false);
            }
            finally { Downloader.EndRun(); }
        }

        /// <summary>The same shape as Config's Repair, with the quick plan.</summary>
        private async void BtnUpdate_Click(object sender, RoutedEventArgs e)
        {
            if (!Statics.CanPressRepairButton || !Downloader.TryBeginRun())
            {
                ThemedDialog.Show(this, "The game is already updating.", "Update", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            try
            {
                if (!await EnsureMayDownloadAsync(this)) return;
                BtnUpdate.IsEnabled = false;
                BtnPlay.IsEnabled = false;

                var downloader = new Downloader(this);
                await downloader.BuildPlanAsync(new Progress<string>(Status));
                int par = Math.Max(1, Math.Min(20, SettingsManager.Current.DownloadParallelism));
                if (await downloader.DownloadAllFastAsync(par))
                {
                    SettingsManager.Current.LastVerifiedUtc = DateTime.UtcNow;
                    SettingsManager.Save();
                }
            }
            catch (DownloadLockedException locked) { OnDownloadLocked(locked, this); }
            catch (Exception ex)
            {
                Logger.Error("Update failed", ex);
                ApiHandler.ReportLaunchIssue("update", ex.GetType().Name + ": " + ex.Message, null);
                Idle(ex is ManifestUnavailableException ? ex.Message : "The update failed. Press Update to try again.", filesCurrent: false);
                ThemedDialog.Show(this, ex is ManifestUnavailableException ? ex.Message : "The update failed. Try again, or ask in #launcher-help.",
                    "Update", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally { Downloader.EndRun(); }
        }

        /// <summary>
        /// The gate before any download or repair, with its dialogs owned by owner. False means the
        /// download must not start; the buttons are then left as they are.
        /// </summary>
        internal async Task<bool> EnsureMayDownloadAsync(Window owner)
        {
            if (!Session.Current.IsLoggedIn) return Refuse(owner, "Sign in to download the game.");
            if (Statics.AnyGameRunning) return Refuse(owner, "Close the game first: its files can't be updated while it runs.");
            var access = await ApiHandler.GetWhitelistStatusAsync();
            if (access?.WhitelistBlocked == true)
                return Refuse(owner, string.IsNullOrWhiteSpace(access.Message) ? "The server is in invite-only mode." : access.Message);
            if (access?.DiscordBlocked == true) return Refuse(owner, DiscordAssistCopy.Why);
            return true;
        }

        private static bool Refuse(Window owner, string message)
        {
            ThemedDialog.Show(owner, message, "Download", MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }

        /// <summary>
        /// The server refused the gated manifest for this account: say why, in the status line
        /// too, and leave UPDATE on for when the reason is gone.
        /// </summary>
        internal void OnDownloadLocked(DownloadLockedException locked, Window owner)
        {
            Idle(locked.Message, filesCurrent: false);
            ThemedDialog.Show(owner, locked.Message, "Download", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        /// <summary>
        /// No run going: the status line says text, UPDATE is on unless the files are current, and
        /// PLAY needs current files and a signed-in player.
        /// </summary>
        private void Idle(string text, bool filesCurrent)
        {
            _DownloadStatus.progressBar.IsIndeterminate = false;
            if (filesCurrent) _DownloadStatus.progressBar.Value = 100;
            _DownloadStatus.TotalPercent.Text = "";
            Status(text);
            BtnUpdate.IsEnabled = !filesCurrent;
            BtnPlay.IsEnabled = filesCurrent && Session.Current.IsLoggedIn;
            Statics.CanPressRepairButton = true;
        }

        // ------------------------------------------------------------ play

        /// <summary>
        /// The game's executable in bin64, the one exe name the code carries: ClientPublisher keeps
        /// it off the manifest as a runtime file, beside the game module.
        /// </summary>
        private const string GameExe = "play.exe";

        /// <summary>While a game runs, an anti-cheat kick the server sent is taken here and acted on.</summary>
        private DispatcherTimer _kickWatch;

        /// <summary>
        /// PLAY: current files (or the admin skip) are what turned the button on, and any run turns
        /// it off again; the other guards are checked here. Then the game is prepared, started from
        /// bin64 and tracked, and the window steps aside until it exits.
        /// </summary>
        private async void BtnPlay_Click(object sender, RoutedEventArgs e)
        {
            BtnPlay.IsEnabled = false;
            try
            {
                string refusal = await PlayRefusalAsync();
                if (refusal != null)
                {
                    ThemedDialog.Show(this, refusal, "Play", MessageBoxButton.OK, MessageBoxImage.Information);
                    BtnPlay.IsEnabled = true;
                    return;
                }
                string failure = await StartGameAsync();
                if (failure != null) LaunchFailed(failure, failure);
            }
            catch (PlayLockedException locked)
            {
                ThemedDialog.Show(this, locked.Message, "Play", MessageBoxButton.OK, MessageBoxImage.Warning);
                BtnPlay.IsEnabled = true;
            }
            catch (Exception ex)
            {
                Logger.Error("Launch failed", ex);
                LaunchFailed(ex.GetType().Name + ": " + ex.Message, "The game couldn't start. Try again, or ask in #launcher-help.");
            }
        }

        /// <summary>Why this account may not play now, or null.</summary>
        private async Task<string> PlayRefusalAsync()
        {
            if (!Session.Current.IsLoggedIn) return "Sign in to play.";
            var maintenance = await ApiHandler.GetMaintenanceAsync();
            if (maintenance?.Enabled == true)
                return string.IsNullOrWhiteSpace(maintenance.Message) ? "The game is down for maintenance. Try again soon." : maintenance.Message;
            var access = await ApiHandler.GetWhitelistStatusAsync();
            if (access?.WhitelistBlocked == true)
                return string.IsNullOrWhiteSpace(access.Message) ? "The server is in invite-only mode." : access.Message;
            if (access?.DiscordBlocked == true) return DiscordAssistCopy.Why;
            return null;
        }

        /// <summary>
        /// Everything between PLAY and a running game. Null once the game runs; otherwise the
        /// sentence for the player. The knock credential and the seal key reach the game through
        /// its environment (TALVIRO_KNOCK as the server's JSON, TALVIRO_SEALKEY as hex).
        /// </summary>
        private async Task<string> StartGameAsync()
        {
            var gate = await ApiHandler.OpenGamePortAsync();
            if (gate == null || !gate.Success || (gate.Enforcing && !gate.UsableForGame))
                return gate?.Message ?? "Couldn't open the game's connection. " + (ApiHandler.DescribeRecentFailure() ?? "Try again in a moment.");
            byte[] sealKey = await ApiHandler.FetchSealKeyAsync();
            string moduleFailure = await GameModule.InstallForLaunchAsync(SettingsManager.Current.IsTestServer);
            if (moduleFailure != null) return moduleFailure;

            AntiCheatReports.Initialize();
            AntiCheatReports.ClearKillFlag();
            string bin64 = Path.GetDirectoryName(GameModule.InstalledPath);
            string portLog = Path.Combine(bin64, ".talviro-portlog");
            if (SettingsManager.Current.PortDiagnostics) File.WriteAllText(portLog, "");
            else File.Delete(portLog);

            var start = new ProcessStartInfo(Path.Combine(bin64, GameExe)) { WorkingDirectory = bin64, UseShellExecute = false };
            if (gate.Knock != null) start.EnvironmentVariables["TALVIRO_KNOCK"] = JsonConvert.SerializeObject(gate.Knock);
            if (sealKey != null) start.EnvironmentVariables["TALVIRO_SEALKEY"] = BitConverter.ToString(sealKey).Replace("-", "");
            var game = new Process { StartInfo = start, EnableRaisingEvents = true };
            game.Exited += (_, _) => Dispatch(() => OnGameExited(game));
            game.Start();
            PlayTicket.Issue(game.Id);
            Statics.TrackGame(game, Session.Current.AccountId);
            ApplyAffinity(game);

            WindowState = WindowState.Minimized;
            if (_kickWatch == null)
            {
                _kickWatch = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
                _kickWatch.Tick += (_, _) => TakeKick();
            }
            _kickWatch.Start();
            return null;
        }

        /// <summary>Settings.AffinityMask, hex; blank or unreadable leaves the game on every core.</summary>
        private static void ApplyAffinity(Process game)
        {
            string mask = SettingsManager.Current.AffinityMask?.Trim();
            if (string.IsNullOrEmpty(mask) || !ulong.TryParse(mask, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out ulong cores) || cores == 0) return;
            try { game.ProcessorAffinity = (IntPtr)(long)cores; }
            catch (Exception ex) { Logger.Warn("Couldn't apply the affinity mask " + mask, ex); }
        }

        private async void OnGameExited(Process game)
        {
            Statics.ForgetGame(game);
            await AntiCheatReports.DrainNowAsync();
            if (!Statics.AnyGameRunning)
            {
                PlayTicket.Revoke();
                _kickWatch?.Stop();
            }
            RestoreFromTray();
            BtnPlay.IsEnabled = Session.Current.IsLoggedIn;
        }

        /// <summary>The anti-cheat service ended this session: the game goes, and the player is told why.</summary>
        private void TakeKick()
        {
            string kick = ApiHandler.TakeKickMessage();
            if (kick == null) return;
            Statics.KillCurrentGame(kick);
            RestoreFromTray();
            ThemedDialog.Show(this, kick, "Play", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        private void LaunchFailed(string detail, string message)
        {
            ApiHandler.ReportLaunchIssue("launch", detail);
            ThemedDialog.Show(this, message, "Play", MessageBoxButton.OK, MessageBoxImage.Error);
            BtnPlay.IsEnabled = true;
        }

        /// <summary>The launcher steps aside by minimising (there is no tray icon); this brings it back.</summary>
        public void RestoreFromTray()
        {
            Show();
            WindowState = WindowState.Normal;
            Activate();
        }

        // ------------------------------------------------------------ IDownloadView, on _DownloadStatus

        public void Status(string text)
        {
            _DownloadStatus.DownloadPlaceholder.Text = text;
            _DownloadStatus.DownloadPlaceholder.Visibility = Visibility.Visible;
            _DownloadStatus.SPDownloadStrings.Visibility = Visibility.Collapsed;
        }

        public void EnterPreparingState()
        {
            Statics.CanPressRepairButton = false;
            BtnUpdate.IsEnabled = false;
            BtnPlay.IsEnabled = false;
            _DownloadStatus.progressBar.IsIndeterminate = true;
            _DownloadStatus.TotalPercent.Text = "";
            Status("Checking game files…");
        }

        public void EnterDownloadingState()
        {
            _DownloadStatus.DownloadPlaceholder.Visibility = Visibility.Collapsed;
            _DownloadStatus.SPDownloadStrings.Visibility = Visibility.Visible;
            _DownloadStatus.progressBar.IsIndeterminate = false;
            _DownloadStatus.progressBar.Value = 0;
        }

        public void UpdateProgress(double percent, string fileName, string downloaded, string total, string speed)
        {
            _DownloadStatus.progressBar.Value = percent;
            _DownloadStatus.TotalPercent.Text = percent.ToString("0") + "%";
            _DownloadStatus.FileName.Text = fileName;
            _DownloadStatus.FileDownloadedSize.Text = downloaded;
            _DownloadStatus.FileTotalSize.Text = total;
            _DownloadStatus.DownloadSpeed.Text = speed;
        }

        public void EnterCompletedState() => Idle("Your game is up to date.", filesCurrent: true);

        public void EnterFailedState(int failed, int attempted, string firstError) =>
            Idle(string.Format("{0} of {1} files failed: {2}. Press Update to try again.", failed, attempted, firstError), filesCurrent: false);

        public void Dispatch(Action action) => Dispatcher.BeginInvoke(action);
    }
}
