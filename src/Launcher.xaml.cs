using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Newtonsoft.Json;
using Quavilia.Controls;
using Quavilia.Libs;
using Quavilia.Windows;
using Quavilia.Windows.Market;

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
            // Raised on any thread, once per sign-in.
            ApiHandler.SessionExpired += () => Dispatcher.BeginInvoke(new Action(OnSessionExpired));
            Spotlight.Dismissed += (_, _) => EndDiscordAssist();
            Loaded += async (_, _) => await StartAsync();
        }

        /// <summary>
        /// The cached hero banner paints at once, and the polls that need no sign-in start. The
        /// launcher's own version comes next: an outdated launcher is updated before anything
        /// else. Then sign-in (start-up never signs in by itself), the download workers while
        /// their prompt is on, and the game files.
        /// </summary>
        private async Task StartAsync()
        {
            ShowHero(HeroBannerCache.LoadOrNull());
            StartPublicPolls();
            _ = RefreshHeroAsync();
            await CheckLauncherVersionAsync();
            // The form draws above the update card, so an admin can sign in and dismiss it.
            if (!Session.Current.IsLoggedIn) _LoginForm.Show();
            if (SettingsManager.Current.ShowWorkerPrompt) new WorkerChooser { Owner = this }.ShowDialog();
            await CheckGameFilesOrSkipAsync();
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

        // ------------------------------------------------------------ signed-in shell

        /// <summary>
        /// The account the shell was last set up for. OnUserSignedIn runs again to refresh (after
        /// a purchase, say); only a new account repeats the sign-in work.
        /// </summary>
        private Guid _shellAccount;
        private bool _discordBlocked;
        /// <summary>Set while the Discord assist's welcome step waits for the Account button.</summary>
        private DiscordAssistPurpose? _assistPurpose;

        /// <summary>True while the server's maintenance holds PLAY.</summary>
        public bool MaintenanceHoldsPlay => _maintenanceSeen == true;

        /// <summary>True when the server requires a linked Discord to download and play.</summary>
        public bool DiscordLinkRequired { get; private set; }

        private static bool AdminSkipsUpdateCheck => Session.Current.IsAdmin && SettingsManager.Current.AdminSkipUpdateCheck;

        /// <summary>
        /// The session files are the sign-in files, User.ini and saved-accounts.json: they go at
        /// exit unless Stay signed in is on. Static, as it runs after the window has closed; it
        /// never throws.
        /// </summary>
        public static void RemoveSessionFilesOnExit()
        {
            try
            {
                if (SettingsManager.Current.StaySignedIn) return;
                foreach (var name in new[] { "User.ini", "saved-accounts.json" })
                {
                    string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);
                    if (File.Exists(path)) File.Delete(path);
                }
            }
            catch (Exception ex) { Logger.Warn("Couldn't remove the sign-in files at exit", ex); }
        }

        /// <summary>The launcher has no tray icon: "the tray" is the minimised or hidden window.</summary>
        public void RestoreFromTray()
        {
            Show();
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            Activate();
        }

        /// <summary>Admin only: the update check is skipped and PLAY is on unless maintenance holds it.</summary>
        public void ReapplyAdminUpdateOverride()
        {
            if (!AdminSkipsUpdateCheck) return;
            _DownloadStatus.progressBar.IsIndeterminate = false;
            Status("Update check skipped (admin setting).");
            BtnUpdate.IsEnabled = true;
            BtnPlay.IsEnabled = !MaintenanceHoldsPlay;
            Statics.CanPressRepairButton = true;
        }

        private Task CheckGameFilesOrSkipAsync()
        {
            if (!AdminSkipsUpdateCheck) return CheckForGameUpdates();
            ReapplyAdminUpdateOverride();
            return Task.CompletedTask;
        }

        /// <summary>
        /// LoginForm (or an account switch) has signed in; ShopWindow calls it again after a
        /// purchase to refresh the header.
        /// </summary>
        public void OnUserSignedIn()
        {
            _UserTab.RefreshCashBalance(Session.Current.CashBalance);
            _LauncherUpdate.ApplyDismissPolicy();
            if (_shellAccount == Session.Current.AccountId) return;
            _shellAccount = Session.Current.AccountId;
            StartSignedInPolls();
            _ = AfterSignInAsync();
        }

        /// <summary>
        /// The gated manifest needs the new bearer, so the files are checked again; a player the
        /// server wants linked to Discord gets the welcome step. The hero banner needs the bearer
        /// too, so it is fetched again.
        /// </summary>
        private async Task AfterSignInAsync()
        {
            try
            {
                await RefreshDiscordGateAsync();
                await CheckGameFilesOrSkipAsync();
                if (_discordBlocked) BeginDiscordAssist(DiscordAssistPurpose.Download);
                await RefreshHeroAsync();
                if (SettingsManager.Current.DiscordPresence) DiscordPresence.Update(null, null, null);
            }
            catch (Exception ex) { Logger.Warn("After sign-in steps failed", ex); }
        }

        /// <summary>
        /// UserTab and Settings have already ended the session and cleared the header; this puts
        /// the window in its signed-out state and shows the sign-in form.
        /// </summary>
        public void OnUserSignedOut()
        {
            SignedOutState();
            _LoginForm.Show();
        }

        private void SignedOutState()
        {
            _shellAccount = Guid.Empty;
            StopSignedInPolls();
            DiscordLinkRequired = _discordBlocked = false;
            EndDiscordAssist();
            BtnPlay.IsEnabled = false;
            _LauncherUpdate.ApplyDismissPolicy();
        }

        /// <summary>The server no longer takes this session: sign out here too, name prefilled.</summary>
        private void OnSessionExpired()
        {
            if (!Session.Current.IsLoggedIn) return;
            string userId = Session.Current.UserId;
            Session.Current.SignOut();
            _UserTab.LogOut();
            SignedOutState();
            _LoginForm.Show(userId);
            ThemedDialog.Show(this, "You were signed out. Sign in again to carry on.", "Signed out", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// A saved account with its password signs straight in (with its code, if it asks for
        /// one); otherwise the sign-in form opens with its name filled in.
        /// </summary>
        public async Task SwitchAccountAsync(string userId)
        {
            string user = null;
            try
            {
                bool quick = SavedAccounts.TryGetCredentials(userId, out user, out string pass);
                if (!quick) SavedAccounts.TryGetUsername(userId, out user);

                // The outgoing session's last refusals are not an expiry.
                ApiHandler.LoggingOutForSwitch = true;
                try { await ApiHandler.LogoutAsync(); }
                catch { }
                Session.Current.SignOut();
                ApiHandler.LoggingOutForSwitch = false;
                _UserTab.LogOut();
                SignedOutState();

                if (quick)
                {
                    var result = await TwoFactorFlow.CompleteAsync(this, user, await ApiHandler.LoginAsync(user, pass));
                    if (result?.Outcome == LoginOutcome.Success) { SignInSwitched(result, user, pass); return; }
                }
            }
            catch (Exception ex) { Logger.Error("Account switch failed", ex); }
            finally { ApiHandler.LoggingOutForSwitch = false; }
            _LoginForm.Show(user);
        }

        /// <summary>What LoginForm does on a successful sign-in, for a saved account.</summary>
        private void SignInSwitched(LoginResult result, string user, string pass)
        {
            var u = result.User;
            Session.Current.SignIn(u.AccountId, u.UserId, u.Nickname, u.Email, u.CashBalance, u.Privilege, u.GameLinked, u.GameUserNo, u.DiscordLinked, result.Token, result.TokenExpiresAt, u.VmApproved);
            _UserTab.LogIn(string.IsNullOrEmpty(u.Nickname) ? u.UserId : u.Nickname);
            SavedAccounts.Remember(u.UserId, u.Nickname, user, pass, true);
            if (!string.IsNullOrWhiteSpace(result.GeneratedRecoveryCode))
            {
                RecoveryCodeStore.Save(u.UserId, result.GeneratedRecoveryCode);
                new RecoveryCodeDialog(result.GeneratedRecoveryCode, "Save your new recovery code",
                    "Keep this code somewhere safe. You'll need it to reset your password.") { Owner = this }.ShowDialog();
            }
            OnUserSignedIn();
        }

        /// <summary>The sign-in form with empty fields; a successful sign-in replaces the session.</summary>
        public void BeginAddAccount()
        {
            Statics.hasLoggedOut = true;
            _LoginForm.Show();
        }

        private void BtnShop_Click(object sender, RoutedEventArgs e)
        {
            if (!Session.Current.IsLoggedIn) { _LoginForm.Show(); return; }
            new ShopWindow { Owner = this }.ShowDialog();
        }

        /// <summary>
        /// A server swap in Settings leaves PLAY and UPDATE on the other channel's verdict, so the
        /// files are checked for the new one, and its manifest is no "change" for the poll.
        /// </summary>
        private async void BtnSettings_Click(object sender, RoutedEventArgs e)
        {
            bool wasTest = SettingsManager.Current.IsTestServer;
            new Config(this) { Owner = this }.ShowDialog();
            if (SettingsManager.Current.IsTestServer == wasTest || Statics.AnyGameRunning) return;
            _manifestSeen = null;
            await CheckGameFilesOrSkipAsync();
        }

        // Hero banner: the last one seen paints at once, then the server's replaces it.
        private async Task RefreshHeroAsync()
        {
            try
            {
                var hero = await ApiHandler.GetHeroAsync();
                if (hero == null) return;
                HeroBannerCache.Save(hero);
                ShowHero(hero);
            }
            catch (Exception ex) { Logger.Debug("Hero banner fetch failed: " + ex.Message); }
        }

        private void ShowHero(Newton.HeroBanner hero)
        {
            if (hero == null) return;
            TBHeroPill.Text = hero.Pill;
            HeroPill.Visibility = string.IsNullOrWhiteSpace(hero.Pill) ? Visibility.Collapsed : Visibility.Visible;
            TBHeroTitle.Text = hero.Title;
            TBHeroBody.Text = hero.Body;
            SPHero.Visibility = Visibility.Visible;
        }

        // ------------------------------------------------------------ Discord assist

        /// <summary>
        /// Re-reads whether the server wants a Discord link and whether this account lacks one.
        /// True when the link was all that blocked downloading and playing and it no longer does.
        /// </summary>
        private async Task<bool> RefreshDiscordGateAsync()
        {
            var access = await ApiHandler.GetWhitelistStatusAsync();
            if (access == null) return false;
            bool wasBlocked = _discordBlocked;
            DiscordLinkRequired = access.DiscordRequired;
            _discordBlocked = access.DiscordBlocked;
            return wasBlocked && !_discordBlocked;
        }

        /// <summary>AccountWindow saw the link made or removed.</summary>
        public async void OnDiscordLinkChanged()
        {
            try { if (await RefreshDiscordGateAsync()) await CheckGameFilesOrSkipAsync(); }
            catch (Exception ex) { Logger.Warn("Discord gate refresh failed", ex); }
        }

        /// <summary>
        /// The welcome step (step 1 of 4): the spotlight on the Account button, which continues in
        /// AccountWindow. Purpose says where the player goes once linked.
        /// </summary>
        internal void BeginDiscordAssist(DiscordAssistPurpose purpose)
        {
            _assistPurpose = purpose;
            var content = new StackPanel();
            content.Children.Add(SpotlightOverlay.Eyebrow("STEP 1 OF 4 · WELCOME"));
            content.Children.Add(SpotlightOverlay.Heading("Link your Discord to play"));
            content.Children.Add(SpotlightOverlay.Text(DiscordAssistCopy.Why));
            content.Children.Add(SpotlightOverlay.Text(DiscordAssistCopy.Channels));
            content.Children.Add(SpotlightOverlay.Instruction("Click Account to start."));
            content.Children.Add(SpotlightOverlay.Row(14, SpotlightOverlay.QuietLink("Not now", (_, _) => EndDiscordAssist())));
            Spotlight.Show(_UserTab.BtnAccount, content, true);
        }

        private void EndDiscordAssist()
        {
            _assistPurpose = null;
            Spotlight.Hide();
        }

        /// <summary>
        /// Mid-assist, the Account button opens AccountWindow on its Discord steps; once linked,
        /// the player carries on to the download or PLAY the assist was for. False when no assist
        /// is running.
        /// </summary>
        public bool ContinueDiscordAssist()
        {
            if (_assistPurpose is not DiscordAssistPurpose purpose) return false;
            EndDiscordAssist();
            var win = new AccountWindow(Session.Current.UserId) { Owner = this };
            win.BeginDiscordAssist(purpose, afterIntro: true);
            win.ShowDialog();
            if (win.DiscordLinked) _ = ContinueAfterLinkAsync(purpose);
            return true;
        }

        private async Task ContinueAfterLinkAsync(DiscordAssistPurpose purpose)
        {
            try
            {
                await RefreshDiscordGateAsync();
                await CheckGameFilesOrSkipAsync();
                var next = purpose == DiscordAssistPurpose.Download ? BtnUpdate : purpose == DiscordAssistPurpose.Play ? BtnPlay : null;
                if (next?.IsEnabled == true) next.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            }
            catch (Exception ex) { Logger.Warn("Continuing after the Discord link failed", ex); }
        }

        // ------------------------------------------------------------ live data and notifications

        private DispatcherTimer _liveTimer, _bossTimer;
        /// <summary>Null until the first answer, so a launcher opened during maintenance gets no "entered" popup.</summary>
        private bool? _maintenanceSeen;
        private string _manifestSeen;
        /// <summary>The servers up at the last status; null until the first one.</summary>
        private HashSet<int> _serversUp;
        /// <summary>The server answered 404 for the live bundle: the separate calls from then on.</summary>
        private bool _liveBundleMissing;
        private readonly HashSet<Guid> _invitesAsked = new HashSet<Guid>();
        private readonly HashSet<(int, DateTime)> _spawnsAlerted = new HashSet<(int, DateTime)>();
        private readonly List<Window> _toasts = new List<Window>();

        /// <summary>Maintenance and the manifest need no bearer, so they are watched from the start.</summary>
        private void StartPublicPolls()
        {
            Poll(TimeSpan.FromSeconds(60), PollMaintenanceAsync);
            Poll(TimeSpan.FromMinutes(5), PollManifestAsync);
        }

        /// <summary>The polls that need a bearer, started once per sign-in.</summary>
        private void StartSignedInPolls()
        {
            if (_liveTimer != null) return;
            _liveTimer = Poll(TimeSpan.FromSeconds(30), PollLiveAsync);
            _bossTimer = Poll(TimeSpan.FromMinutes(1), PollBossesAsync);
        }

        /// <summary>Signed out: the bearer polls stop and what they showed goes with them.</summary>
        private void StopSignedInPolls()
        {
            _liveTimer?.Stop();
            _bossTimer?.Stop();
            _liveTimer = _bossTimer = null;
            _serversUp = null;
            _liveBundleMissing = false;
            _invitesAsked.Clear();
            TBServerStatus.Text = "";
            FriendsBadge.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// A DispatcherTimer that runs poll now and then every interval, never two at once (a
        /// prompt may hold one open), its failures logged.
        /// </summary>
        private DispatcherTimer Poll(TimeSpan every, Func<Task> poll)
        {
            bool busy = false;
            async void Run()
            {
                if (busy) return;
                busy = true;
                try { await poll(); }
                catch (Exception ex) { Logger.Warn("Live poll failed", ex); }
                finally { busy = false; }
            }
            var timer = new DispatcherTimer { Interval = every };
            timer.Tick += (_, _) => Run();
            timer.Start();
            Run();
            return timer;
        }

        /// <summary>Maintenance holds PLAY and shows its banner; entering and leaving it is a popup.</summary>
        private async Task PollMaintenanceAsync()
        {
            var m = await ApiHandler.GetMaintenanceAsync();
            if (m == null) return;
            bool changed = _maintenanceSeen.HasValue && _maintenanceSeen != m.Enabled;
            _maintenanceSeen = m.Enabled;
            TBMaintenance.Text = string.IsNullOrWhiteSpace(m.Message) ? "The server is down for maintenance." : m.Message;
            MaintenanceBanner.Visibility = m.Enabled ? Visibility.Visible : Visibility.Collapsed;
            if (m.Enabled) BtnPlay.IsEnabled = false;
            if (!changed) return;
            if (SettingsManager.Current.NotifyPatchAndMaintenance)
                Notify("Maintenance", m.Enabled ? TBMaintenance.Text : "Maintenance is over: the game is open again.");
            // PLAY comes back through the check, which knows whether the files are current (or
            // when a running game exits).
            if (!m.Enabled && !Statics.AnyGameRunning) await CheckGameFilesOrSkipAsync();
        }

        /// <summary>A change in the manifest is a popup, and the files are checked against it.</summary>
        private async Task PollManifestAsync()
        {
            List<Newton.GameFile> files;
            try { files = await ApiHandler.GetGameFilesAsync(); }
            catch (DownloadLockedException) { return; }
            if (files == null) return;
            string seen = string.Join("\n", files.Select(f => f.Name + " " + f.Hash));
            bool changed = _manifestSeen != null && _manifestSeen != seen;
            _manifestSeen = seen;
            if (!changed) return;
            if (SettingsManager.Current.NotifyPatchAndMaintenance)
                Notify("Game update", "The game's patch files changed.");
            if (!Statics.AnyGameRunning) await CheckGameFilesOrSkipAsync();
        }

        /// <summary>
        /// The live bundle, or on a server without it the separate calls; a part the bundle leaves
        /// out comes from its own call too. There is no chat or kill panel, so none of either is asked for.
        /// </summary>
        private async Task PollLiveAsync()
        {
            Newton.LiveBundle bundle = null;
            if (!_liveBundleMissing)
            {
                var (b, notSupported) = await ApiHandler.GetLiveBundleAsync(0, 0, 0);
                if (b == null && !notSupported) return;
                (bundle, _liveBundleMissing) = (b, notSupported);
            }
            var status = bundle?.Status ?? await ApiHandler.GetServerStatusAsync();
            int? unread = bundle?.Unread ?? (await ApiHandler.GetUnreadCountAsync())?.Unread;
            var requests = bundle?.FriendRequests ?? await ApiHandler.GetFriendRequestsAsync();
            var invites = bundle?.TradeInvites ?? await ApiHandler.LiveTradeInvitesAsync();
            if (!Session.Current.IsLoggedIn) return;

            ShowServerStatus(status);
            if (unread != null || requests != null)
            {
                int count = (unread ?? 0) + (requests?.Count ?? 0);
                TBFriendsBadge.Text = count > 99 ? "99+" : count.ToString();
                FriendsBadge.Visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed;
            }
            if (invites != null) await AnswerInvitesAsync(invites);
        }

        /// <summary>The servers on the home; one coming up or going down is a popup.</summary>
        private void ShowServerStatus(List<Newton.ServerStatus> status)
        {
            if (status == null) return;
            TBServerStatus.Text = status.Count == 0 ? "No game server is up."
                : string.Join("   ", status.Select(s => GameNames.Server(s.ServerNo) + ": " + s.Playing + " playing"));
            var up = new HashSet<int>(status.Select(s => s.ServerNo));
            if (_serversUp != null && SettingsManager.Current.NotifyServerStatus)
            {
                foreach (int no in up.Except(_serversUp)) Notify("Server status", GameNames.Server(no) + " is up.");
                foreach (int no in _serversUp.Except(up)) Notify("Server status", GameNames.Server(no) + " is down.");
            }
            _serversUp = up;
        }

        /// <summary>Each incoming live-trade invite is asked about once: join it (the trade window opens) or decline it.</summary>
        private async Task AnswerInvitesAsync(List<Newton.LiveTradeState> invites)
        {
            foreach (var invite in invites.Where(i => _invitesAsked.Add(i.Id)).ToList())
            {
                string who = PlayerNames.Display(invite.NickA, invite.UserAId);
                Notify("Trade invite", who + " invites you to a live trade.");
                var answer = ThemedDialog.Show(this, who + " invites you to a live trade. Join it?", "Trade invite",
                    MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (!Session.Current.IsLoggedIn) return;
                if (answer != MessageBoxResult.Yes) { await ApiHandler.LiveTradeCancelAsync(invite.Id, "Declined."); continue; }
                await LiveTradeWindow.AcceptInviteAsync(this, invite.Id);
            }
        }

        /// <summary>
        /// A subscribed boss whose spawn is within its lead time is a desktop notification, once
        /// per spawn (what BossAlertsWindow offers).
        /// </summary>
        private async Task PollBossesAsync()
        {
            if (!SettingsManager.Current.NotificationsEnabled) return;
            var subs = await ApiHandler.GetBossAlertsAsync();
            if (subs == null || subs.Count == 0) return;
            var upcoming = await ApiHandler.GetBossUpcomingAsync((int)Math.Ceiling(subs.Max(s => s.LeadTimeMinutes) / 60.0) + 1);
            if (upcoming == null) return;
            await BossNames.EnsureLoadedAsync();
            var now = DateTime.UtcNow;
            foreach (var spawn in upcoming)
            {
                var sub = subs.FirstOrDefault(s => s.BossCharacterKey == spawn.BossCharacterKey);
                if (sub == null || spawn.NextSpawnUtc <= now || now < spawn.NextSpawnUtc.AddMinutes(-sub.LeadTimeMinutes)) continue;
                if (!_spawnsAlerted.Add((spawn.BossCharacterKey, spawn.NextSpawnUtc))) continue;
                int minutes = (int)Math.Ceiling((spawn.NextSpawnUtc - now).TotalMinutes);
                Notify("Boss alert", BossNames.LookupFull(spawn.BossCharacterKey) + " spawns in " + minutes + " min"
                    + (string.IsNullOrWhiteSpace(spawn.EventName) ? "." : " at " + spawn.EventName + "."));
            }
        }

        /// <summary>
        /// A desktop notification: a small toast at the bottom right of the screen that takes no
        /// focus (the game may be in front), with the notification sound; a click brings the
        /// launcher back. Nothing shows while notifications are off.
        /// </summary>
        private void Notify(string title, string text)
        {
            if (!SettingsManager.Current.NotificationsEnabled) return;
            NotificationSound.Play();
            int slot = 0;
            while (_toasts.Any(t => (int)t.Tag == slot)) slot++;
            var body = new StackPanel();
            body.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.Bold, Foreground = (Brush)FindResource("GoldBrush") });
            body.Children.Add(new TextBlock { Text = text, Margin = new Thickness(0, 4, 0, 0), TextWrapping = TextWrapping.Wrap, Foreground = (Brush)FindResource("TextMain") });
            var area = SystemParameters.WorkArea;
            var toast = new Window
            {
                Tag = slot, Width = 320, Height = 84, Left = area.Right - 336, Top = area.Bottom - 100 - slot * 92,
                WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false, Topmost = true,
                ShowActivated = false, Background = (Brush)FindResource("BgPanel"),
                Content = new Border { BorderBrush = (Brush)FindResource("StrokeBrush"), BorderThickness = new Thickness(1), Padding = new Thickness(14, 10, 14, 10), Child = body },
            };
            var life = new DispatcherTimer { Interval = TimeSpan.FromSeconds(8) };
            life.Tick += (_, _) => toast.Close();
            toast.MouseLeftButtonUp += (_, _) => { toast.Close(); RestoreFromTray(); };
            toast.Closed += (_, _) => { life.Stop(); _toasts.Remove(toast); };
            _toasts.Add(toast);
            toast.Show();
            life.Start();
        }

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
            if (!Session.Current.IsLoggedIn) return Refuse(owner, "Download", "Sign in to download the game.");
            if (Statics.AnyGameRunning) return Refuse(owner, "Download", "Close the game first: its files can't be updated while it runs.");
            return await AccessAllowsAsync(owner, "Download", DiscordAssistPurpose.Download);
        }

        /// <summary>
        /// The server's access gate, the same for a download and PLAY: invite-only mode is refused
        /// with its message, a missing Discord link starts the assist for purpose.
        /// </summary>
        private async Task<bool> AccessAllowsAsync(Window owner, string title, DiscordAssistPurpose purpose)
        {
            var access = await ApiHandler.GetWhitelistStatusAsync();
            if (access?.WhitelistBlocked == true)
                return Refuse(owner, title, string.IsNullOrWhiteSpace(access.Message) ? "The server is in invite-only mode." : access.Message);
            if (access?.DiscordBlocked == true) { BeginDiscordAssist(purpose); return false; }
            return true;
        }

        private static bool Refuse(Window owner, string title, string message)
        {
            ThemedDialog.Show(owner, message, title, MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }

        /// <summary>
        /// The server refused the gated manifest for this account: say why, in the status line
        /// too, and leave UPDATE on for when the reason is gone.
        /// </summary>
        internal void OnDownloadLocked(DownloadLockedException locked, Window owner)
        {
            Idle(locked.Message, filesCurrent: false);
            if (locked.Code == AccessCodes.Discord) BeginDiscordAssist(DiscordAssistPurpose.Download);
            else ThemedDialog.Show(owner, locked.Message, "Download", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        /// <summary>
        /// No run going: the status line says text, UPDATE is on unless the files are current, and
        /// PLAY needs current files, a signed-in player and no maintenance.
        /// </summary>
        private void Idle(string text, bool filesCurrent)
        {
            _DownloadStatus.progressBar.IsIndeterminate = false;
            if (filesCurrent) _DownloadStatus.progressBar.Value = 100;
            _DownloadStatus.TotalPercent.Text = "";
            Status(text);
            BtnUpdate.IsEnabled = !filesCurrent;
            BtnPlay.IsEnabled = filesCurrent && Session.Current.IsLoggedIn && !MaintenanceHoldsPlay;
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
                if (!await MayPlayAsync())
                {
                    BtnPlay.IsEnabled = true;
                    return;
                }
                string failure = await StartGameAsync();
                if (failure != null) LaunchFailed(failure, failure);
            }
            catch (PlayLockedException locked)
            {
                if (locked.Code == AccessCodes.Discord) BeginDiscordAssist(DiscordAssistPurpose.Play);
                else ThemedDialog.Show(this, locked.Message, "Play", MessageBoxButton.OK, MessageBoxImage.Warning);
                BtnPlay.IsEnabled = true;
            }
            catch (Exception ex)
            {
                Logger.Error("Launch failed", ex);
                LaunchFailed(ex.GetType().Name + ": " + ex.Message, "The game couldn't start. Try again, or ask in #launcher-help.");
            }
        }

        /// <summary>
        /// The guards before a launch, with their own dialogs; a missing Discord link starts the
        /// assist, which comes back to PLAY once linked. False means the game mustn't start.
        /// </summary>
        private async Task<bool> MayPlayAsync()
        {
            if (!Session.Current.IsLoggedIn) return Refuse(this, "Play", "Sign in to play.");
            var maintenance = await ApiHandler.GetMaintenanceAsync();
            if (maintenance?.Enabled == true)
                return Refuse(this, "Play", string.IsNullOrWhiteSpace(maintenance.Message) ? "The game is down for maintenance. Try again soon." : maintenance.Message);
            return await AccessAllowsAsync(this, "Play", DiscordAssistPurpose.Play);
        }

        /// <summary>
        /// Everything between PLAY and a running game. Null once the game runs; otherwise the
        /// sentence for the player. The knock credential and the seal key reach the game through
        /// its environment (TALVIRO_KNOCK as the server's JSON, TALVIRO_SEALKEY as hex).
        /// </summary>
        private async Task<string> StartGameAsync()
        {
            if (!LaunchConfig.Publish()) return "Couldn't point the game at its server. Try again.";
            var gate = await ApiHandler.OpenGamePortAsync();
            if (gate == null || !gate.Success || (gate.Enforcing && !gate.UsableForGame))
                return gate?.Message ?? "Couldn't open the game's connection. " + (ApiHandler.DescribeRecentFailure() ?? "Try again in a moment.");
            byte[] sealKey = await ApiHandler.FetchSealKeyAsync();
            string moduleFailure = await GameModule.InstallForLaunchAsync(SettingsManager.Current.IsTestServer);
            if (moduleFailure != null) return moduleFailure;
            GameLanguage.SwapIn();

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

        /// <summary>
        /// PLAY comes back through the file check, as everywhere else: the manifest and
        /// maintenance polls leave their check to this while a game runs.
        /// </summary>
        private async void OnGameExited(Process game)
        {
            Statics.ForgetGame(game);
            await AntiCheatReports.DrainNowAsync();
            if (!Statics.AnyGameRunning)
            {
                PlayTicket.Revoke();
                _kickWatch?.Stop();
                GameLanguage.Restore();
            }
            RestoreFromTray();
            await CheckGameFilesOrSkipAsync();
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

        /// <summary>A start that failed puts English back, as the game's exit does, once no game runs.</summary>
        private void LaunchFailed(string detail, string message)
        {
            if (!Statics.AnyGameRunning) GameLanguage.Restore();
            ApiHandler.ReportLaunchIssue("launch", detail);
            ThemedDialog.Show(this, message, "Play", MessageBoxButton.OK, MessageBoxImage.Error);
            BtnPlay.IsEnabled = true;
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
