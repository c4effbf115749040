using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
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
