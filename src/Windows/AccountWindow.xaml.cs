using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Quavilia.Libs;
using ApiHandler = Quavilia.Libs.ApiHandler;
using SpotlightOverlay = Quavilia.Controls.SpotlightOverlay;

namespace Quavilia.Windows
{
    public partial class AccountWindow : Window
    {
        /// <summary>
        /// Never null: the constructor turns a null id into an empty string. It keys the recovery
        /// code and trusted-device tokens stored on this PC.
        /// </summary>
        private readonly string _userId;

        /// <summary>
        /// Created on the first link attempt and reused afterwards. Its Tick handler is attached
        /// only once, so restarting the timer does not stack handlers.
        /// </summary>
        private DispatcherTimer _discordPollTimer;
        /// <summary>
        /// Reset on every StartDiscordPoll call, so each new link attempt gets a full
        /// DiscordLink.RequestLifetime before the poll gives up.
        /// </summary>
        private DateTime _discordPollStartedAt;

        // Silver chart points kept around so the canvas can re-draw on size change
        // (the user might switch tabs and back, or resize the window).
        private List<(DateTime Date, long Silver)> _silverPoints;

        /// <summary>
        /// Last sign-in-code status from the server. ApplyTwoFactorToUi paints from it, and
        /// BtnTfaToggle_Click reads it to decide the direction; null is treated as "turn on".
        /// </summary>
        private Newton.TwoFactorStatus _tfa;
        /// <summary>
        /// Shown in the bonus line under the sign-in-code card, both while the feature is on and as
        /// an offer while it is off.
        /// </summary>
        private const string TfaBonus = "Item Drop Rate +5% in game";

        // The setup assistant is on when _assistStep is set; Link, Browser or Done.
        private AssistStep _assistStep = AssistStep.None;
        /// <summary>
        /// Chooses the wording of the Done card and the label of its Continue button (download,
        /// play or plain Done).
        /// </summary>
        private DiscordAssistPurpose _assistPurpose = DiscordAssistPurpose.Download;
        /// <summary>
        /// When true, the step labels count one extra step before linking, and the Link card skips
        /// the long explanation.
        /// </summary>
        private bool _assistAfterIntro;
        /// <summary>
        /// Watches the community-channel role after linking. It is separate from the link poll
        /// timer because it runs on a different interval and stops under different conditions.
        /// </summary>
        private DispatcherTimer _assistChannelTimer;
        /// <summary>
        /// Set when the Done card appears. The 20-second PendingGrace and the 5-minute ChannelWatch
        /// windows are both measured from this time.
        /// </summary>
        private DateTime _assistLinkedAt;
        /// <summary>
        /// Guards RecheckChannelsAsync so that a second click while a check is running does
        /// nothing.
        /// </summary>
        private bool _assistCheckingRole;

        // The community channels row inside the Done card.
        private FrameworkElement _channelsRow;
        /// <summary>
        /// The mark, text, button row and recheck button are built fresh by each ShowAssistDone
        /// call; ShowChannels and RecheckChannelsAsync only restyle them.
        /// </summary>
        private TextBlock _channelsMark;
        private TextBlock _channelsText;
        private StackPanel _channelsActions;
        private Button _channelsRecheck;

        /// <summary>True once this player has a Discord link. Drives the download gate on the home screen.</summary>
        public bool DiscordLinked { get; private set; }

        /// <summary>
        /// Latest referrals data passed to RenderReferrals (null if the fetch failed).
        /// BtnRefCopy_Click reads it to decide which name to copy.
        /// </summary>
        private Newton.Referrals _ref;

        /// <summary>
        /// Needs an active Session.Current, because the header name and balance checks read from
        /// it.
        /// </summary>
        public AccountWindow(string userId)
        {
            InitializeComponent();
            // Falls back to an empty string so later string uses and the local stores never
            // receive null.
            _userId = userId ?? string.Empty;

            // The header shows the session nickname when there is one, otherwise the raw user id.
            TBUsername.Text = string.IsNullOrEmpty(Session.Current.Nickname) ? _userId : Session.Current.Nickname;
            // The avatar takes the first character of that header text, upper-cased. "A" is used
            // only when the text is empty.
            TBAvatarInitial.Text = (TBUsername.Text.Length > 0 ? TBUsername.Text.Substring(0, 1) : "A").ToUpperInvariant();

            // Painted from the local store before any server call, so the recovery-code card is
            // filled as soon as the window opens.
            RefreshRecoveryCodeDisplay();

            Loaded += AccountWindow_Loaded;
            // Stops both polling timers and hides the spotlight when the window closes, so no tick
            // touches controls of a closed window. A failing Stop call is swallowed so it cannot
            // block closing.
            Closing += (_, __) => { try { _discordPollTimer?.Stop(); } catch { } StopAssist(); };
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Window dragging from the custom title bar goes through the shared helper.
            VisualTreeUtil.TitleBarDrag(this, e);
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void NavBtn_Click(object sender, RoutedEventArgs e)
        {
            // Only Buttons are handled. The button's Name picks the tab, and any name not in the
            // switch opens the overview tab.
            if (!(sender is Button b)) return;
            var key = b.Name switch
            {
                "NavCash" => "cash",
                "NavStats" => "stats",
                "NavAccount" => "account",
                "NavReferrals" => "referrals",
                _ => "overview"
            };
            // For example, a click on NavStats sends "stats": GridStats becomes visible, every
            // other grid is collapsed, and only the stats nav item is painted as active.
            ActivateTab(key);
        }

        /// <summary>
        /// Exactly one of the five grids stays visible for a known key. An unknown key collapses
        /// them all and paints no nav item as active.
        /// </summary>
        private void ActivateTab(string key)
        {
            GridOverview.Visibility = key == "overview" ? Visibility.Visible : Visibility.Collapsed;
            GridCash.Visibility     = key == "cash"     ? Visibility.Visible : Visibility.Collapsed;
            GridStats.Visibility    = key == "stats"    ? Visibility.Visible : Visibility.Collapsed;
            GridAccount.Visibility  = key == "account"  ? Visibility.Visible : Visibility.Collapsed;
            GridReferrals.Visibility = key == "referrals" ? Visibility.Visible : Visibility.Collapsed;

            PaintNav(NavOverview, LblOverview, key == "overview");
            PaintNav(NavCash,     LblCash,     key == "cash");
            PaintNav(NavStats,    LblStats,    key == "stats");
            PaintNav(NavAccount,  LblAccount,  key == "account");
            PaintNav(NavReferrals, LblReferrals, key == "referrals");
        }

        private static void PaintNav(Button btn, TextBlock label, bool active)
        {
            // The active state is stored on the button as the Tag value "active", or null when
            // idle. The label's colour and weight and the icon stroke are set directly below.
            btn.Tag = active ? "active" : null;
            // Brushes are looked up from application resources on each call, so a missing key
            // throws here.
            var gold = (Brush)Application.Current.FindResource("GoldBrush");
            var idle = (Brush)Application.Current.FindResource("TextMuted");
            var text = (Brush)Application.Current.FindResource("Text3");
            label.Foreground = active ? gold : text;
            label.FontWeight = active ? FontWeights.SemiBold : FontWeights.Normal;
            // The icon is recoloured only when the button content is a StackPanel whose first
            // child is a Path; other content keeps its stroke.
            if (btn.Content is StackPanel sp && sp.Children.Count > 0 && sp.Children[0] is Path path)
            {
                path.Stroke = active ? gold : idle;
            }
        }

        // ------------------------------------------------------------------
        // Loading
        // ------------------------------------------------------------------

        private async void AccountWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // The assistant is only set up here, so BeginDiscordAssist has to run before the
            // window loads to have any effect. It starts before the data loads so the spotlight
            // appears at once.
            if (InAssist) StartAssist();
            // All seven refreshes run at the same time. Each one catches and logs its own errors,
            // so one failing endpoint cannot stop the others from painting.
            await Task.WhenAll(RefreshCashTabAsync(), RefreshPurchasesTabAsync(), RefreshMyInfoAsync(), RefreshStatsTabAsync(), RefreshDiscordStatusAsync(), RefreshTwoFactorAsync(), RefreshReferralsAsync());
        }

        // ------------------------------------------------------------------
        // Discord linking
        // ------------------------------------------------------------------

        private async Task RefreshDiscordStatusAsync()
        {
            // Every exception is caught and logged, so this can be awaited from the Loaded handler
            // and from button handlers without crashing the window.
            try
            {
                var s = await ApiHandler.DiscordLinkStatusAsync();
                ApplyDiscordStatusToUi(s);
                // Covers a player who is already linked when the assistant opens, or who finishes
                // linking before the poll sees it: the tour jumps straight to Done.
                if (s != null && s.Linked && _assistStep == AssistStep.Link) ShowAssistDone(s);

                // The booster card is only shown for linked accounts. Unlinked accounts and a null
                // status hide it without asking the booster endpoint.
                if (s != null && s.Linked)
                {
                    await RefreshBoosterCardAsync();
                }
                else
                {
                    BBoosterCard.Visibility = Visibility.Collapsed;
                }
            }
            catch (Exception ex)
            {
                Logger.Debug("Discord status refresh failed: " + ex.Message);
            }
        }

        /// <summary>Refresh the home-tab booster reward card. Shown only when the player
        /// is a current Discord booster whose reward is ready to claim.</summary>
        private async Task RefreshBoosterCardAsync()
        {
            try
            {
                var s = await ApiHandler.DiscordBoosterStatusAsync();
                if (s == null || !s.Linked || !s.IsBooster)
                {
                    BBoosterCard.Visibility = Visibility.Collapsed;
                    return;
                }
                // A null NextClaimAt means no cooldown is recorded. For example, with NextClaimAt
                // one hour in the future the card stays hidden until a later refresh finds the
                // time has passed.
                bool claimable = s.NextClaimAt == null || s.NextClaimAt <= DateTime.UtcNow;
                BBoosterCard.Visibility = claimable ? Visibility.Visible : Visibility.Collapsed;
                if (claimable)
                {
                    TBBoosterHeadline.Text = "Booster weekly reward ready";
                    TBBoosterDetail.Text =
                        "Your reward is ready. Click to send it to your in-game mail.";
                    BtnClaimBooster.IsEnabled       = true;
                    BtnClaimBooster.Content         = "Send to inbox";
                }
                // The error check runs after the claimable check. It overwrites the detail text
                // and disables the button, but leaves the card's visibility unchanged.
                if (!string.IsNullOrWhiteSpace(s.Error))
                {
                    // Don't hide the card on a transient API error, just dim the button.
                    TBBoosterDetail.Text    = s.Error;
                    BtnClaimBooster.IsEnabled = false;
                }
            }
            catch (Exception ex)
            {
                Logger.Debug("Booster status refresh failed: " + ex.Message);
            }
        }

        private async void BtnClaimBooster_Click(object sender, RoutedEventArgs e)
        {
            // Disabled while the claim is in flight so a second click cannot send a second claim.
            // The finally block turns it back on.
            BtnClaimBooster.IsEnabled = false;
            try
            {
                var result = await ApiHandler.DiscordClaimBoosterAsync();
                if (result == null)
                {
                    ThemedDialog.Show("Didn't hear back from the server. Try again.", "Booster reward", icon: MessageBoxImage.Error);
                    return;
                }
                // The server's message wins. The fallback text depends on Success, and so does the
                // dialog icon.
                ThemedDialog.Show(
                    result.Message ?? (result.Success ? "Sent to your in-game inbox." : "Failed."),
                    "Booster reward", icon: result.Success ? MessageBoxImage.Information : MessageBoxImage.Warning);
                // Refresh so the card hides once we're on cooldown.
                await RefreshBoosterCardAsync();
            }
            catch (Exception ex)
            {
                Logger.Warn("Booster claim failed", ex);
                ThemedDialog.Show("Something went wrong. Try again.", "Booster reward", icon: MessageBoxImage.Error);
            }
            finally
            {
                BtnClaimBooster.IsEnabled = true;
            }
        }

        /// <summary>
        /// Paints the Discord link card from one status reply. A null reply means the server could
        /// not be reached, and the Link button stays usable so the player can retry.
        /// </summary>
        private void ApplyDiscordStatusToUi(Newton.DiscordStatus s)
        {
            if (s == null)
            {
                TBDiscordStatusHeadline.Text = "Couldn't reach server";
                TBDiscordStatusDetail.Text   = "Try again in a moment.";
                BtnDiscordLink.IsEnabled     = true;
                BtnDiscordUnlink.Visibility  = Visibility.Collapsed;
                return;
            }

            if (s.Linked)
            {
                // The current handle is preferred. The last known handle is used only when no
                // error is recorded, so a failed relink never shows a stale handle as if it were
                // current.
                string handle = s.Handle ?? (string.IsNullOrEmpty(s.LastError) ? s.LastHandle : null);
                TBDiscordStatusHeadline.Text = string.IsNullOrWhiteSpace(handle) ? "Linked" : "Linked · " + handle;
                // Only two role states add text: "notInServer" gets a fixed invitation, and
                // "needsPlay" shows the server's role message (or nothing if that is null). Any
                // other state leaves the line empty.
                string status = s.RoleState == "notInServer" ? "Join our Discord server to unlock the community channels."
                                                             : s.RoleState == "needsPlay" ? s.RoleMessage ?? ""
                                                             : "";
                // The last error is appended only when LastUsedAt is set. For example, a role
                // status "A" plus error "B" gives "A Last attempt: B".
                if (!string.IsNullOrEmpty(s.LastError) && s.LastUsedAt != null)
                    status = status + (status.Length > 0 ? " " : "") + "Last attempt: " + s.LastError;
                TBDiscordStatusDetail.Text   = status;
                BtnDiscordLink.Content       = "Re-link";
                BtnDiscordLink.IsEnabled     = true;
                BtnDiscordUnlink.Visibility  = Visibility.Visible;
                TBDiscordWaiting.Visibility  = Visibility.Collapsed;
            }
            else
            {
                TBDiscordStatusHeadline.Text = "Not linked";
                // A recorded error takes priority. Otherwise the text depends on whether the main
                // window currently requires Discord to download and play.
                TBDiscordStatusDetail.Text   = !string.IsNullOrEmpty(s.LastError)
                    ? "Last attempt: " + s.LastError
                    : (Statics.mainWindow?.DiscordLinkRequired == true
                        ? "Required to download and play. Linking also opens the community channels in our Discord."
                        : "Link your Discord so admins can reach you about your account.");
                BtnDiscordLink.Content       = "Link Discord";
                BtnDiscordLink.IsEnabled     = true;
                BtnDiscordUnlink.Visibility  = Visibility.Collapsed;
            }
        }

        private async void BtnDiscordLink_Click(object sender, RoutedEventArgs e)
        {
            await StartDiscordLinkAsync();
        }

        /// <summary>
        /// Shared by the Account tab button and the assistant. It disables Link Discord until
        /// either an error comes back or the poll ends.
        /// </summary>
        private async Task StartDiscordLinkAsync()
        {
            BtnDiscordLink.IsEnabled = false;
            var res = await DiscordLink.StartAsync();
            // On an error the button is enabled again and no polling starts. In the assistant the
            // error goes onto the Link card; otherwise it is shown in a dialog.
            if (res.Error != null)
            {
                BtnDiscordLink.IsEnabled = true;
                if (InAssist) ShowAssistLink(res.Error);
                else ThemedDialog.Show(this, res.Error, "Link Discord", icon: MessageBoxImage.Error);
                return;
            }

            // A non-null ManualUrl means the browser could not be opened, so the player has to
            // paste the link by hand. Both paths then wait for the poll.
            if (InAssist) ShowAssistBrowser(res.ManualUrl);
            else
            {
                if (res.ManualUrl != null)
                    ThemedDialog.Show(this,
                        "Couldn't open your browser. Copy this link manually:" + Environment.NewLine + res.ManualUrl,
                        "Link Discord", icon: MessageBoxImage.Warning);
                TBDiscordWaiting.Visibility = Visibility.Visible;
            }
            StartDiscordPoll();
        }

        /// <summary>
        /// Starts, or restarts, the 3-second status poll that watches for the browser approval to
        /// reach the server.
        /// </summary>
        private void StartDiscordPoll()
        {
            _discordPollStartedAt = DateTime.UtcNow;
            if (_discordPollTimer == null)
            {
                _discordPollTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
                _discordPollTimer.Tick += async (_, __) => await DiscordPollTickAsync();
            }
            _discordPollTimer.Start();
        }

        /// <summary>
        /// Runs on every 3-second tick until the link finishes, fails or times out.
        /// </summary>
        private async Task DiscordPollTickAsync()
        {
            try
            {
                var s = await ApiHandler.DiscordLinkStatusAsync();
                // A null reply skips this tick completely, including the timeout check below, and
                // the timer keeps running.
                if (s == null) return;

                var progress = DiscordLink.Read(s);
                // Any result other than Waiting ends the attempt. The link card and the main
                // window's download gate are updated, and the assistant moves to Done or back to
                // Link with the error.
                if (progress != DiscordLink.Progress.Waiting)
                {
                    _discordPollTimer.Stop();
                    TBDiscordWaiting.Visibility = Visibility.Collapsed;
                    ApplyDiscordStatusToUi(s);
                    Statics.mainWindow?.OnDiscordLinkChanged();
                    if (InAssist)
                    {
                        if (progress == DiscordLink.Progress.Linked) ShowAssistDone(s);
                        else ShowAssistLink(s.LastError);
                    }
                    if (s.Linked) await RefreshBoosterCardAsync();
                    // Sign-in codes depend on the Discord link, so their card is repainted after
                    // every finished attempt.
                    await RefreshTwoFactorAsync();
                    return;
                }

                // For example, if RequestLifetime were five minutes, the first tick after five
                // minutes without an answer stops the timer and re-enables Link Discord. In the
                // assistant, the Link card returns with a timeout message.
                if (DateTime.UtcNow - _discordPollStartedAt > DiscordLink.RequestLifetime)
                {
                    _discordPollTimer.Stop();
                    TBDiscordWaiting.Visibility = Visibility.Collapsed;
                    BtnDiscordLink.IsEnabled    = true;
                    if (InAssist) ShowAssistLink("The link timed out. Click Link Discord to try again.");
                }
            }
            catch (Exception ex)
            {
                Logger.Debug("Discord poll tick failed: " + ex.Message);
            }
        }

        private async void BtnDiscordUnlink_Click(object sender, RoutedEventArgs e)
        {
            // The warning mentions losing download and play only when the main window currently
            // requires a Discord link.
            string body = Statics.mainWindow?.DiscordLinkRequired == true
                ? "Disconnect your Discord account?\n\nYou won't be able to download or play until you link one again."
                : "Disconnect your Discord account?";
            var confirm = ThemedDialog.Show(this, body, "Unlink", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes) return;

            var r = await ApiHandler.DiscordLinkUnlinkAsync();
            ThemedDialog.Show(r.Message ?? (r.Success ? "Disconnected." : "Failed."), "Unlink");
            // After an unlink, both the link card and the sign-in-code card are reloaded from the
            // server, because sign-in codes need a linked Discord. The main window is told only
            // when the unlink succeeded.
            await RefreshDiscordStatusAsync();
            await RefreshTwoFactorAsync();
            if (r.Success) Statics.mainWindow?.OnDiscordLinkChanged();
        }

        // ------------------------------------------------------------------
        // Stats tab
        // ------------------------------------------------------------------

        private async Task RefreshStatsTabAsync()
        {
            // One stats reply fills the Stats tab, and its K/D and silver values are also copied
            // onto the Overview tab. The silver chart is fetched separately at the end.
            try
            {
                var s = await ApiHandler.GetMyStatsAsync();
                if (s == null)
                {
                    TBStatsEmpty.Visibility = Visibility.Visible;
                    TBStatsEmpty.Text       = "Couldn't load your stats. Try again in a moment.";
                    return;
                }

                // Hero: family name or a placeholder when unlinked.
                TBStatsNick.Text = s.Nickname ?? "Unlinked character";

                // Creation + last login line under the name
                int daysOld = (int)Math.Max(0, (DateTime.UtcNow - s.AccountCreatedAt).TotalDays);
                // daysOld is clamped at zero and truncated by the int cast. For example, an
                // account created 1.9 days ago reads "Joined yesterday", and 400 days reads
                // "Joined 400 days ago".
                string created = daysOld == 0 ? "Joined today" : daysOld == 1 ? "Joined yesterday" : $"Joined {daysOld:N0} days ago";
                string lastLogin = s.LastLoginAt == null ? "" : " · last login " + RelativeTime(s.LastLoginAt.Value);
                TBStatsSubtitle.Text = created + lastLogin;

                // Avatar initial mirrors what we did for the user card in the header.
                TBAvatarInitial.Text = (s.Nickname ?? _userId).Trim().FirstOrDefault().ToString().ToUpperInvariant();
                if (string.IsNullOrEmpty(TBAvatarInitial.Text)) TBAvatarInitial.Text = "A";

                int charCount = s.Characters?.Count ?? 0;
                // The character count treats a null list as zero, which gives "No characters
                // linked yet".
                TBIdentityLine.Text = charCount == 1 ? "1 character" : charCount > 0 ? $"{charCount:N0} characters" : "No characters linked yet";

                // Premium badge: gold when active, muted "free tier" otherwise.
                if (s.IsPremium)
                {
                    string until = s.PremiumExpiresAt?.ToLocalTime().ToString("MMM d, yyyy") ?? "—";
                    TBStatsPremium.Text = "PREMIUM · " + until.ToUpperInvariant();
                    TBStatsPremium.Foreground    = Res("GoldBrush");
                    BStatsPremium.Background     = Res("GoldSoft");
                    BStatsPremium.BorderBrush    = Res("Gold55");
                }
                else
                {
                    TBStatsPremium.Text = "FREE TIER";
                    TBStatsPremium.Foreground    = Res("TextMuted");
                    BStatsPremium.Background     = Res("White04");
                    BStatsPremium.BorderBrush    = Res("StrokeSoft");
                }

                TBStatsKills.Text   = s.TotalKills.ToString("N0");
                TBStatsDeaths.Text  = s.TotalDeaths.ToString("N0");
                // Mini duel strip beside the headline K/D card.
                RunKills.Text       = s.TotalKills.ToString("N0");
                RunDeaths.Text      = s.TotalDeaths.ToString("N0");
                // Zero deaths gives "∞" when there are kills and "—" when there are none. For
                // example, 7 kills and 2 deaths gives "3.50".
                string kd = s.TotalDeaths == 0 ? (s.TotalKills > 0 ? "∞" : "—") : ((double)s.TotalKills / s.TotalDeaths).ToString("0.00");
                TBStatsKd.Text = kd;
                // Mirror the same value onto the Overview tab's three-up stat strip.
                TBOverviewKD.Text    = kd;
                TBOverviewKDSub.Text = $"{s.TotalKills:N0} K · {s.TotalDeaths:N0} D";
                TBStatsStreak.Text  = s.BestStreak.ToString("N0");
                // The bar's width = kills/(kills+deaths) of the card's width, so it has to
                // be measured once the card's laid out.
                Dispatcher.BeginInvoke(new Action(() => RescaleKdBar(s.TotalKills, s.TotalDeaths)), DispatcherPriority.Loaded);

                string cashFormatted = FormatSilver(s.Silver);
                TBStatsSilver.Text   = cashFormatted;
                // Mirror to the Overview tab's money tile so the user sees balance up front.
                TBOverviewSilver.Text = cashFormatted;
                TBStatsListings.Text = $"{s.ActiveListings:N0} active";
                // Async and live trades are added together into one completed-trades figure.
                TBStatsTrades.Text   = $"{s.AsyncTradesCompleted + s.LiveTradesCompleted:N0}";
                TBStatsPlayTime.Text = LeaderboardWindow.FormatPlayTime(s.TotalPlayTimeMinutes);

                // Each character is projected into an anonymous row of display strings. A null
                // Characters list leaves ItemsSource null, so the list shows no rows.
                LVStatsChars.ItemsSource = s.Characters?.Select(c => new
                {
                    c.Name,
                    ClassName  = GameNames.Class(c.ClassType),
                    Level      = $"{c.Level:N0}",
                    ServerName = GameNames.Server(c.LastServerNo),
                    LastSeen   = c.LastLogoutTime == null ? "—" : RelativeTime(c.LastLogoutTime.Value),
                }).ToList();
                TBStatsCharCount.Text = charCount == 1 ? "(1 on this account)" : charCount > 0 ? $"({charCount:N0} on this account)" : "";

                // The kills and deaths lists share one row shape. The opponent's guild is appended
                // in brackets only when it is present.
                LVStatsRecentKills.ItemsSource = s.RecentKills?.Select(k => new
                {
                    Nickname  = k.Opponent ?? "",
                    Opponent  = string.IsNullOrEmpty(k.OpponentGuild) ? (k.Opponent ?? "—") : $"{k.Opponent}  [{k.OpponentGuild}]",
                    WhenLocal = RelativeTime(k.When),
                }).ToList();
                LVStatsRecentDeaths.ItemsSource = s.RecentDeaths?.Select(k => new
                {
                    Nickname  = k.Opponent ?? "",
                    Opponent  = string.IsNullOrEmpty(k.OpponentGuild) ? (k.Opponent ?? "—") : $"{k.Opponent}  [{k.OpponentGuild}]",
                    WhenLocal = RelativeTime(k.When),
                }).ToList();
                LVStatsTopVictims.ItemsSource = s.TopVictims?.Select(v => new { Nickname = v.Nickname ?? "—", Count = v.Count.ToString("N0") }).ToList();
                LVStatsTopKillers.ItemsSource = s.TopKillers?.Select(v => new { Nickname = v.Nickname ?? "—", Count = v.Count.ToString("N0") }).ToList();

                // The empty-state notice stays visible whenever no game character is linked, even
                // if the other fields were filled.
                TBStatsEmpty.Visibility = s.GameLinked ? Visibility.Collapsed : Visibility.Visible;

                // Async: chart fetch is separate so it doesn't block the main stats paint.
                _ = RefreshSilverChartAsync();
            }
            catch (Exception ex)
            {
                Logger.Warn("Stats fetch failed", ex);
            }
        }

        /// <summary>Gives the first column of a top-list whatever width the other columns leave free.</summary>
        private void StatsTopList_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Only a layout pass redistributes width (viewport 0 <-> N). A content-only change
            // (list filled with rows) leaves both handles unchanged and would bounce the column
            // back to its static default on every refresh.
            if (e.ViewportWidthChange == 0 || !(sender is ListView lv) || !(lv.View is GridView gv) || gv.Columns.Count < 2) return;
            // Only react to the list's own scroll role, not nested scrollers bubbling up.
            if ((e.OriginalSource as FrameworkElement)?.TemplatedParent != lv) return;
            // Adds up every column except the first. For example, with a 300-pixel viewport and
            // columns of 80 and 60, the first column gets 160. Nothing changes when the other
            // columns already take all the width.
            double fixedW = 0;
            for (int i = 1; i < gv.Columns.Count; i++) fixedW += gv.Columns[i].Width;
            double free = e.ViewportWidth - fixedW;
            if (free > 0) gv.Columns[0].Width = Math.Floor(free);
        }

        /// <summary>
        /// Width of the kills fill in the tile's kills/deaths bar: its share of the bar is
        /// kills/(kills+deaths); with no fights at all the fill doesn't show.
        /// </summary>
        private void RescaleKdBar(long kills, long deaths)
        {
            // Only works when the fill sits directly inside a Border; otherwise the method returns
            // without changing anything.
            if (!(KdBarFill?.Parent is Border bar)) return;
            long fights = kills + deaths;
            // For example, 30 kills and 10 deaths on a 200-pixel bar give 0.75 × 200 = 150. With
            // no fights the fill width is set to 0.
            if (fights <= 0) { KdBarFill.Width = 0; return; }
            double frac = (double)kills / fights;
            double w = bar.ActualWidth;
            // Before layout the bar's width is 0, so the fill is left as it was; that is why the
            // call is dispatched at Loaded priority.
            if (w <= 0) return;
            KdBarFill.Width = Math.Max(0, Math.Min(w, w * frac));
        }

        private async Task RefreshSilverChartAsync()
        {
            try
            {
                // Asks for 30 days of history; the "(30d)" label on the trend text matches this.
                var hist = await ApiHandler.GetSilverHistoryAsync(30);
                // A null reply, or a reply without points, becomes an empty list, so the drawing
                // code never sees null after a fetch.
                _silverPoints = hist?.Points?.Select(p => (p.Date, p.Silver)).ToList() ?? new List<(DateTime, long)>();
                // Fewer than seven points counts as too little history. The empty notice is shown,
                // and the old drawing and labels are cleared.
                if (_silverPoints.Count < 7)
                {
                    TBSilverChartEmpty.Visibility = Visibility.Visible;
                    SilverChart.Children.Clear();
                    TBSilverChartRange.Text = "";
                    TBSilverTrend.Text      = "";
                    return;
                }
                TBSilverChartEmpty.Visibility = Visibility.Collapsed;
                // Removing the handler before adding it keeps exactly one SizeChanged
                // subscription, no matter how many times the stats refresh.
                SilverChart.SizeChanged -= SilverChart_SizeChanged;
                SilverChart.SizeChanged += SilverChart_SizeChanged;
                DrawSilverChart();
            }
            catch (Exception ex)
            {
                Logger.Debug("Silver chart failed: " + ex.Message);
            }
        }

        private void SilverChart_SizeChanged(object sender, SizeChangedEventArgs e) { DrawSilverChart(); }

        /// <summary>
        /// Draws the saved points from scratch on every call, so resizing redraws the chart instead
        /// of stretching the old shapes.
        /// </summary>
        private void DrawSilverChart()
        {
            SilverChart.Children.Clear();
            if (_silverPoints == null || _silverPoints.Count < 2) return;

            double w = SilverChart.ActualWidth, h = SilverChart.ActualHeight;
            // Before layout the canvas has no size, so nothing is drawn; the SizeChanged handler
            // draws once a size exists.
            if (w <= 0 || h <= 0) return;

            // The Y axis runs from the lowest to the highest balance in the series, not from zero.
            long minS = _silverPoints.Min(p => p.Silver);
            long maxS = _silverPoints.Max(p => p.Silver);
            if (minS == maxS) maxS = minS + 1; // flat chart; add headroom so range isn't zero

            var line = new PointCollection(_silverPoints.Count);
            for (int i = 0; i < _silverPoints.Count; i++)
            {
                // Keeps a 4-pixel margin on every side. For example, with w = 208, five points and
                // i = 2, x = 4 + 200 × 0.5 = 104. With h = 108, min 100, max 300 and a value of
                // 200, y = 104 − 100 × 0.5 = 54.
                double x = 4 + (w - 8) * ((double)i / (_silverPoints.Count - 1));
                double y = h - 4 - (h - 8) * ((double)(_silverPoints[i].Silver - minS) / (maxS - minS));
                line.Add(new Point(x, y));
            }

            // Faint area fill under the line; close the polygon at the bottom.
            var fill = new PointCollection(line);
            // Two points along the bottom margin, under the last and the first X, close the line
            // into the filled area.
            fill.Add(new Point(line[line.Count - 1].X, h - 4));
            fill.Add(new Point(line[0].X, h - 4));
            var area = new Polygon
            {
                Points = fill,
                Fill = new LinearGradientBrush(
                    Color.FromArgb(102, 0xD5, 0x9E, 0x50),
                    Color.FromArgb(0,   0xD5, 0x9E, 0x50),
                    new Point(0, 0), new Point(0, 1)),
                Stroke = null,
            };
            SilverChart.Children.Add(area);

            var lineShape = new Polyline
            {
                Points = line,
                Stroke = Res("GoldBrush"),
                StrokeThickness = 1.5,
                StrokeLineJoin = PenLineJoin.Round,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
            };
            SilverChart.Children.Add(lineShape);

            TBSilverChartRange.Text = _silverPoints[0].Date.ToString("MMM d") + " → " + _silverPoints[_silverPoints.Count - 1].Date.ToString("MMM d");
            long startS = _silverPoints[0].Silver;
            long endS   = _silverPoints[_silverPoints.Count - 1].Silver;
            // The percentage is relative to the first day's balance, so it is skipped when that
            // balance is zero. For example, 200 → 250 shows "+25% (30d)" and 200 → 150 shows "-25%
            // (30d)".
            if (startS > 0)
            {
                double deltaPct = (double)(endS - startS) / startS * 100.0;
                string sign = deltaPct >= 0 ? "+" : "";
                TBSilverTrend.Text       = sign + deltaPct.ToString("0") + "% (30d)";
                TBSilverTrend.Foreground = deltaPct >= 0 ? Res("GreenBright") : Res("RedBrush");
            }
            else
            {
                TBSilverTrend.Text = "";
            }
        }

        /// <summary>Human-friendly "X minutes/hours/days ago" for the stats lists.</summary>
        private static string RelativeTime(DateTime when)
        {
            return AmountParse.RelativeTime(when);
        }

        /// <summary>Opens the profile of the player whose nickname link was clicked; the
        /// Hyperlink's Tag holds the nickname.</summary>
        private void Nick_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as Hyperlink)?.Tag is string nick)
                PlayerProfileWindow.Open(this, nick, PlayerProfileWindow.Relationship.Stranger);
        }

        /// <summary>Compact silver display.</summary>
        private static string FormatSilver(long v)
        {
            return AmountParse.FormatCompact(v);
        }

        // ------------------------------------------------------------------
        // My info (Overview tab)
        // ------------------------------------------------------------------

        private async Task RefreshMyInfoAsync()
        {
            // The panel is cleared first, so calling this again (for example after a transfer)
            // does not duplicate rows. If an exception occurs the panel stays empty.
            SPMyInfo.Children.Clear();
            try
            {
                var info = await ApiHandler.GetMyInfoAsync();
                if (info == null)
                {
                    SPMyInfo.Children.Add(new TextBlock { Text = "Couldn't load account info.", Foreground = Res("TextMuted"), FontSize = 12 });
                    return;
                }

                AddRow("Username", info.UserId);
                AddRow("Email",     info.Email ?? "—");
                AddRow("Family",    info.GameLinked ? (info.Nickname ?? "linked") : "not linked");
                AddRow("Created",   info.CreatedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm"), mono: true);
                AddRow("Last login", info.LastLoginAt?.ToLocalTime().ToString("yyyy-MM-dd HH:mm") ?? "—", mono: true);
                AddRow("Last IP",   info.LastKnownIp ?? "—", mono: true);
                // The Admin row is added only for admin accounts.
                if (info.IsAdmin) AddRow("Admin", "yes");
            }
            catch (Exception ex)
            {
                Logger.Warn("My info fetch failed", ex);
            }
        }

        /// <summary>
        /// Builds one label/value row: a 160-pixel label column, and a value column that takes the
        /// rest of the width and wraps. The mono option switches the value to the monospace font
        /// and a dimmer brush.
        /// </summary>
        private Grid MakeInfoRow(string label, string value, bool mono = false)
        {
            var grid = new Grid { Margin = new Thickness(0, 4, 0, 4) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(160) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var l = new TextBlock
            {
                Text = label.ToUpperInvariant(),
                FontSize = 10,
                FontWeight = FontWeights.Bold,
                Foreground = Res("TextMuted"),
                VerticalAlignment = VerticalAlignment.Center,
            };
            var v = new TextBlock
            {
                Text = value,
                FontSize = 12,
                Foreground = Res("TextMain"),
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
            };
            if (mono)
            {
                v.FontFamily = (FontFamily)FindResource("Mono");
                v.Foreground = Res("Text3");
            }
            Grid.SetColumn(v, 1);

            grid.Children.Add(l);
            grid.Children.Add(v);
            return grid;
        }

        // ------------------------------------------------------------------
        // Cash tab
        // ------------------------------------------------------------------

        private async Task RefreshCashTabAsync()
        {
            try
            {
                // The balance and the ledger are fetched one after the other. A null balance skips
                // the balance labels but still loads the ledger.
                var bal = await ApiHandler.GetBalanceAsync();
                if (bal != null)
                {
                    TBCashBalance.Text = bal.CashBalance.ToString("N0");
                    TBOverviewCash.Text = bal.CashBalance.ToString("N0");
                    // "Spent" is calculated as total bought minus current balance, clamped at
                    // zero. For example, 10,000 bought with 2,500 left shows "spent 7,500".
                    TBCashTotals.Text  = $"↑ bought {bal.TotalCashEver:N0}  ·  ↓ spent {Math.Max(0, bal.TotalCashEver - bal.CashBalance):N0}";
                    // Updates the session balance, which BtnTransfer_Click checks before sending.
                    Session.Current.UpdateBalance(bal.CashBalance);
                }

                var ledger = await ApiHandler.GetLedgerAsync(50);
                if (ledger != null)
                {
                    // Each ledger entry becomes display strings plus a brush. The
                    // "+#,##0;-#,##0;0" format turns 1500 into "+1,500", -200 into "-200" and 0
                    // into "0". Zero and gains use the green brush.
                    var rows = ledger.Select(le =>
                    {
                        string friendly = CashReasons.Friendly(le.Reason);
                        string note = (le.Note ?? string.Empty).Trim();
                        return new
                        {
                            CreatedAtLocal = le.CreatedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm"),
                            Reason = friendly,
                            Detail = note,
                            // In the (narrow) source menu: category first, then the wrapped note.
                            ReasonWithDetail = note.Length == 0 ? friendly : friendly + " — " + note,
                            DeltaSigned = le.DeltaSigned.ToString("+#,##0;-#,##0;0"),
                            BalanceAfter = le.BalanceAfter.ToString("N0"),
                            DeltaBrush = le.DeltaSigned >= 0 ? Res("GreenBright") : Res("RedBrush"),
                        };
                    }).ToList();
                    LVLedger.ItemsSource = rows;
                    // Mini ledger on the Overview tab: just the first few entries.
                    LVRecentActivity.ItemsSource = rows.Take(5).ToList();
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("Cash tab refresh failed", ex);
            }
        }

        private void SegLedger_Checked(object sender, RoutedEventArgs e)
        {
            // Checked can fire while the XAML is still loading, before the named grids are
            // assigned; the null check skips that early call.
            if (GridLedgerWrap == null) return;
            GridLedgerWrap.Visibility     = Visibility.Visible;
            GridPurchasesWrap.Visibility  = Visibility.Collapsed;
        }

        private void SegPurchases_Checked(object sender, RoutedEventArgs e)
        {
            if (GridPurchasesWrap == null) return;
            GridLedgerWrap.Visibility     = Visibility.Collapsed;
            GridPurchasesWrap.Visibility  = Visibility.Visible;
        }

        /// <summary>Overview's "Send from balance" just hops to the Cash tab and focuses the
        /// recipient field, since the actual transfer form lives there.</summary>
        private void BtnOverviewSend_Click(object sender, RoutedEventArgs e)
        {
            ActivateTab("cash");
            TBTransferRecipient.Focus();
        }

        /// <summary>
        /// Checks run in this order: recipient, amount, balance, confirmation, size cap. Only then
        /// is the request sent, and any failure is shown inline in TBTransferMessage.
        /// </summary>
        private async void BtnTransfer_Click(object sender, RoutedEventArgs e)
        {
            TBTransferMessage.Visibility = Visibility.Collapsed;
            var to = TBTransferRecipient.Text?.Trim() ?? string.Empty;
            if (string.IsNullOrEmpty(to)) { ShowTransferError("Enter the recipient's family name."); return; }

            // AmountParse accepts shorthand such as "1k" or "5m" (the error text shows examples).
            // Zero and negative results are rejected.
            if (!AmountParse.TryParse(TBTransferAmount.Text, out long amt) || amt <= 0)
                { ShowTransferError("Amount must be positive. Try '1k' for 1,000 or '5m' for 5,000,000."); return; }

            // The check uses the session balance, which the last cash refresh or redeem set.
            if (amt > Session.Current.CashBalance)
                { ShowTransferError($"You only have {Session.Current.CashBalance:N0} cash."); return; }

            var confirm = ThemedDialog.Show(this,
                $"Send {amt:N0} cash to {to}?\nThis can't be undone.",
                "Confirm transfer",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes) return;

            // Server takes int; guard the cast.
            if (amt > int.MaxValue) { ShowTransferError("Amount too large."); return; }

            // Disabled for the length of the request; the finally block always re-enables it.
            BtnTransfer.IsEnabled = false;
            try
            {
                var res = await ApiHandler.TransferCashAsync(to, amt, TBTransferNote.Text);
                if (res.Success)
                {
                    ShowTransferSuccess(res.Message ?? "Sent.");
                    // Clears all three fields only after a successful transfer, then reloads the
                    // cash tab and the overview info.
                    TBTransferRecipient.Text = TBTransferAmount.Text = TBTransferNote.Text = string.Empty;
                    await RefreshCashTabAsync();
                    await RefreshMyInfoAsync();
                }
                else
                {
                    ShowTransferError(res.Message ?? "Transfer failed.");
                }
            }
            finally
            {
                BtnTransfer.IsEnabled = true;
            }
        }

        private void ShowTransferError(string msg)
        {
            TBTransferMessage.Visibility = Visibility.Visible;
            TBTransferMessage.Foreground = ErrorBrush;
            TBTransferMessage.Text = msg;
        }

        private void ShowTransferSuccess(string msg)
        {
            TBTransferMessage.Visibility = Visibility.Visible;
            TBTransferMessage.Foreground = SuccessBrush;
            TBTransferMessage.Text = msg;
        }

        /// <summary>
        /// Redeems a gift code. On success it shows what was granted, updates the session balance
        /// and reloads the cash tab.
        /// </summary>
        private async void BtnRedeem_Click(object sender, RoutedEventArgs e)
        {
            HideMessage(TBRedeemMessage);

            var code = TBRedeemCode.Text?.Trim();
            if (string.IsNullOrWhiteSpace(code))
            {
                ShowMessage(TBRedeemMessage, "Enter a code.", success: false);
                return;
            }

            BtnRedeem.IsEnabled = false;
            BtnRedeem.Content   = "Redeeming…";

            try
            {
                var result = await ApiHandler.RedeemGiftCodeAsync(code);
                if (!result.Success)
                {
                    ShowMessage(TBRedeemMessage, result.Message, success: false);
                    return;
                }

                // For example, with no server message, CashAwarded 500 and NewBalance 3000, the
                // line reads "Redeemed. +500 cash. New balance: 3,000". With no cash award the "+…
                // cash." part is left out.
                var cashPart = result.CashAwarded > 0 ? $" +{result.CashAwarded:N0} cash." : string.Empty;
                ShowMessage(TBRedeemMessage,
                    $"{(string.IsNullOrWhiteSpace(result.Message) ? "Redeemed." : result.Message.Trim())}{cashPart} New balance: {result.NewBalance:N0}",
                    success: true);

                // Update the UI balance.
                Session.Current.UpdateBalance((int)Math.Min(result.NewBalance, int.MaxValue));
                // The code box is cleared only on success; after a failure the player can correct
                // the typed code.
                TBRedeemCode.Text = string.Empty;
                await RefreshCashTabAsync();
            }
            catch (Exception ex)
            {
                Logger.Error("Redeem click failed", ex);
                ShowMessage(TBRedeemMessage, "Unexpected error.", success: false);
            }
            finally
            {
                BtnRedeem.IsEnabled = true;
                BtnRedeem.Content   = "Redeem";
            }
        }

        // ------------------------------------------------------------------
        // Purchases tab
        // ------------------------------------------------------------------

        private async Task RefreshPurchasesTabAsync()
        {
            try
            {
                // Fan out the two fetches so a slow in-game-purchase endpoint doesn't
                // block the web-purchase rows from appearing.
                var webTask = ApiHandler.GetPurchaseHistoryAsync(100);
                var gameTask = ApiHandler.GetInGamePurchasesAsync(100);

                // Both requests were started above before either is awaited, so they run at the
                // same time. Only the in-game one has its own catch, which leaves game null and
                // lets the web rows show alone.
                var web = await webTask;
                List<Newton.InGamePurchaseEntry> game = null;
                try { game = await gameTask; }
                catch (Exception gx) { Logger.Debug("In-game purchase history unavailable: " + gx.Message); }

                // Two row sources merged into one list for a unified timeline.
                // SortKey lets us sort before re-projecting so newest still tops.
                var successBg     = Res("GreenSoft");
                var successBorder = Res("Green55");
                var successFg     = Res("GreenBright");
                var pendingBg     = Res("AmberSoft");
                var pendingBorder = Res("Amber55");
                var pendingFg     = Res("AmberBright");

                // Web and in-game purchases are merged into one list and then sorted newest first
                // by SortKey.
                var combined = new List<PurchaseRow>();

                if (web != null)
                {
                    combined.AddRange(web.Select(p =>
                    {
                        // The status is trimmed and upper-cased, and a null status becomes "—".
                        // Only DELIVERED, DONE and SENT get the green badge; every other value,
                        // including PENDING, gets amber.
                        var stat = (p.DeliveryStatus ?? "—").Trim().ToUpperInvariant();
                        bool delivered = stat == "DELIVERED" || stat == "DONE" || stat == "SENT";
                        return new PurchaseRow
                        {
                            SortKey           = p.CreatedAt,
                            CreatedAtLocal    = p.CreatedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm"),
                            ItemName          = p.ItemName,
                            SubText           = stat == "PENDING" && !Session.Current.GameLinked
                                ? "Mailed once you make a character"
                                : string.Empty,
                            Quantity          = "×" + p.Quantity.ToString("N0"),
                            PricePaid         = p.PricePaid.ToString("N0"),
                            DeliveryStatus    = stat,
                            StatusBg          = delivered ? successBg     : pendingBg,
                            StatusBorder      = delivered ? successBorder : pendingBorder,
                            StatusFg          = delivered ? successFg     : pendingFg,
                        };
                    }));
                }

                if (game != null)
                {
                    combined.AddRange(game.Select(g =>
                    {
                        return new PurchaseRow
                        {
                            SortKey        = g.CreatedAt,
                            CreatedAtLocal = g.CreatedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm"),
                            ItemName       = string.IsNullOrWhiteSpace(g.ProductName)
                                ? "Pearl Shop item #" + g.CashProductNo
                                : g.ProductName,
                            SubText        = DescribeInGame(g),
                            Quantity       = "×" + g.Quantity.ToString("N0"),
                            PricePaid      = g.TotalPrice.ToString("N0"),
                            // Both the self-buy and gift sides are already delivered at the
                            // moment of purchase (cash debited, mail queued), so the badge
                            // is always green.
                            DeliveryStatus = g.IsGift ? "GIFTED" : "IN-GAME",
                            StatusBg       = successBg,
                            StatusBorder   = successBorder,
                            StatusFg       = successFg,
                        };
                    }));
                }

                // Sorts by the raw CreatedAt values; the displayed times were converted to local
                // time separately.
                LVPurchases.ItemsSource = combined
                    .OrderByDescending(r => r.SortKey)
                    .ToList();
            }
            catch (Exception ex)
            {
                Logger.Warn("Purchase history refresh failed", ex);
            }
        }

        /// <summary>
        /// Builds the secondary line of an in-game purchase row from the trimmed buyer and
        /// recipient names.
        /// </summary>
        private static string DescribeInGame(Newton.InGamePurchaseEntry g)
        {
            // UI-only string composition: "on <buyer>", "gift to <recipient>",
            // "gift to <recipient>, from <buyer>".
            var buyer = (g.CharacterName ?? string.Empty).Trim();
            var recipient = (g.ToCharacterName ?? string.Empty).Trim();

            // A gift counts only when it has a recipient name. For example, a gift to "Ana" from
            // "Bo" reads "gift to Ana, from Bo", a gift with no buyer reads "gift to Ana", and a
            // self-buy by "Bo" reads "on Bo". No names gives an empty string.
            if (g.IsGift && recipient.Length > 0)
                return buyer.Length > 0 ? $"gift to {recipient}, from {buyer}" : $"gift to {recipient}";
            return buyer.Length > 0 ? $"on {buyer}" : string.Empty;
        }

        // ------------------------------------------------------------------
        // Change password
        // ------------------------------------------------------------------

        private async void BtnChangePassword_Click(object sender, RoutedEventArgs e)
        {
            HideMessage(TBPwdMessage);

            var current = PBCurrent.Password ?? string.Empty;
            var nw      = PBNew.Password ?? string.Empty;
            var conf    = PBConfirm.Password ?? string.Empty;

            // Checks run in order and stop at the first failure: current password present, new
            // password at least 6 characters, confirmation equal to the new password.
            if (current.Length == 0)
                { ShowMessage(TBPwdMessage, "Enter your current password.", success: false); return; }
            if (nw.Length < 6)
                { ShowMessage(TBPwdMessage, "New password must be at least 6 characters.", success: false); return; }
            if (nw != conf)
                { ShowMessage(TBPwdMessage, "New passwords don't match.", success: false); return; }

            BtnChangePassword.IsEnabled = false;
            BtnChangePassword.Content   = "Updating…";

            try
            {
                var res = await ApiHandler.ChangePasswordAsync(current, nw);
                ShowMessage(TBPwdMessage, res.Message, success: res.Success);
                // The password boxes are cleared only on success, so after a rejection the player
                // can fix just the wrong field.
                if (res.Success)
                {
                    PBCurrent.Password = string.Empty;
                    PBNew.Password     = string.Empty;
                    PBConfirm.Password = string.Empty;
                }
            }
            catch (Exception ex)
            {
                Logger.Error("ChangePassword click failed", ex);
                ShowMessage(TBPwdMessage, "Unexpected error.", success: false);
            }
            finally
            {
                BtnChangePassword.IsEnabled = true;
                BtnChangePassword.Content   = "Update password";
            }
        }

        // ------------------------------------------------------------------
        // Recovery code
        // ------------------------------------------------------------------

        private async void BtnRegenerate_Click(object sender, RoutedEventArgs e)
        {
            HideMessage(TBCodeMessage);

            // Two-step confirm: this is irreversible (the old code stops working)
            // and the new code is shown once. Don't auto-fill.
            var warn = ThemedDialog.Show(this,
                "Regenerating replaces your current recovery code. The old one stops working immediately.\n\nContinue?",
                "Regenerate recovery code",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            if (warn != MessageBoxResult.Yes) return;

            var prompt = new PasswordPromptDialog(
                "Regenerate recovery code",
                "Enter your current password to confirm.") { Owner = this };
            // A cancelled prompt, or one closed with an empty password, ends quietly with no
            // message.
            if (prompt.ShowDialog() != true) return;
            if (string.IsNullOrEmpty(prompt.EnteredPassword)) return;

            var password = prompt.EnteredPassword;

            BtnRegenerate.IsEnabled = false;
            BtnRegenerate.Content   = "Regenerating…";

            try
            {
                var res = await ApiHandler.RegenerateRecoveryCodeAsync(password);
                if (!res.Success)
                {
                    ShowMessage(TBCodeMessage, res.Message, success: false);
                    return;
                }

                // Cache locally so the user can re-read later without hitting server.
                if (!string.IsNullOrWhiteSpace(res.RecoveryCode))
                {
                    // Saves the new code to this PC's store before showing it.
                    // RefreshRecoveryCodeDisplay and BtnCopyCode_Click read it back from there.
                    RecoveryCodeStore.Save(_userId, res.RecoveryCode);
                    RefreshRecoveryCodeDisplay();
                    var dlg = new RecoveryCodeDialog(
                        res.RecoveryCode,
                        "New recovery code issued",
                        "Your previous recovery code no longer works. Save this one.")
                    {
                        Owner = this,
                    };
                    dlg.ShowDialog();
                }

                // The success message appears after the code dialog closes. If the server sent no
                // code, the dialog is skipped and only the message shows.
                ShowMessage(TBCodeMessage, res.Message, success: true);
            }
            catch (Exception ex)
            {
                Logger.Error("Regenerate recovery code failed", ex);
                ShowMessage(TBCodeMessage, "Unexpected error.", success: false);
            }
            finally
            {
                BtnRegenerate.IsEnabled = true;
                BtnRegenerate.Content   = "Regenerate";
            }
        }

        private void BtnCopyCode_Click(object sender, RoutedEventArgs e)
        {
            // Copies nothing if no code is stored. The clipboard gets the formatted code, the same
            // text the card shows.
            if (!RecoveryCodeStore.TryLoad(_userId, out var raw)) return;
            try
            {
                Clipboard.SetText(RecoveryCode.Format(raw));
                BtnCopyCode.Content = "Copied!";
            }
            catch
            {
                BtnCopyCode.Content = "Copy failed";
            }
            // After 1.4 seconds the button goes back to "Copy", whether the copy worked or not.
            // The delay runs inside a dispatcher callback, so the click handler returns at once.
            _ = Dispatcher.BeginInvoke(new Action(async () =>
            {
                await Task.Delay(1400);
                BtnCopyCode.Content = "Copy";
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Reads only the local store, never the server. A missing or blank saved code disables
        /// Copy and points the player to Regenerate.
        /// </summary>
        private void RefreshRecoveryCodeDisplay()
        {
            if (RecoveryCodeStore.TryLoad(_userId, out var raw) && !string.IsNullOrWhiteSpace(raw))
            {
                TBCachedCode.Text     = RecoveryCode.Format(raw);
                TBCacheStatus.Text    = "Saved on this PC. Keep a copy somewhere safe too.";
                BtnCopyCode.IsEnabled = true;
                return;
            }
            TBCachedCode.Text     = "Not saved on this PC";
            TBCacheStatus.Text    = "Your code isn't saved on this PC. Click Regenerate to get a new one.";
            BtnCopyCode.IsEnabled = false;
        }

        // ------------------------------------------------------------------
        // Discord sign-in approval
        // ------------------------------------------------------------------

        private async Task RefreshTwoFactorAsync()
        {
            try
            {
                // Stores the reply in _tfa before painting, so the toggle handler always works
                // from the latest status. A null reply is painted as "Couldn't load".
                _tfa = await ApiHandler.GetTwoFactorStatusAsync();
                ApplyTwoFactorToUi();
            }
            catch (Exception ex)
            {
                Logger.Warn("Sign-in code status failed", ex);
                TBTfaState.Text = "Couldn't load";
                BtnTfaToggle.IsEnabled = false;
            }
        }

        /// <summary>
        /// Checks the states in this order: no data, on, server says unavailable, no Discord link,
        /// ready to turn on. The first match decides the text and whether the toggle is enabled.
        /// </summary>
        private void ApplyTwoFactorToUi()
        {
            var s = _tfa;
            // Hides the Forget button and the bonus line first; only the branches that need them
            // show them again.
            BtnTfaForget.Visibility = Visibility.Collapsed;
            TBTfaBonus.Visibility = Visibility.Collapsed;
            if (s == null)
            {
                TBTfaState.Text = "Couldn't load";
                PathTfaShield.Stroke = Res("TextMuted");
                BtnTfaToggle.IsEnabled = false;
                return;
            }

            if (s.Enabled)
            {
                TBTfaState.Text = "On";
                PathTfaShield.Stroke = SuccessBrush;
                TBTfaDetail.Text = "New PCs need a code from your Discord to sign in. "
                    + (s.TrustedDevices == 1 ? "1 PC remembered." : $"{s.TrustedDevices} PCs remembered.");
                BtnTfaToggle.Content = "Turn off";
                BtnTfaToggle.Style = (Style)FindResource("QuaviliaButton.Secondary");
                BtnTfaToggle.IsEnabled = true;
                // "Forget remembered PCs" is offered only while codes are on and at least one PC
                // is remembered.
                BtnTfaForget.Visibility = s.TrustedDevices > 0 ? Visibility.Visible : Visibility.Collapsed;
                TBTfaBonus.Text = $"Bonus active: {TfaBonus}. Starts at your next login.";
                TBTfaBonus.Visibility = Visibility.Visible;
                return;
            }

            TBTfaState.Text = "Off";
            PathTfaShield.Stroke = Res("TextMuted");
            BtnTfaToggle.Content = "Turn on";
            BtnTfaToggle.Style = (Style)FindResource("QuaviliaButton.Primary");
            // When the feature is off, an unavailable server outranks a missing Discord link, and
            // a missing link outranks the offer to turn it on.
            if (!s.Available)
            {
                TBTfaDetail.Text = s.Note ?? "Sign-in codes aren't available right now.";
                BtnTfaToggle.IsEnabled = false;
                return;
            }
            if (!s.DiscordLinked)
            {
                TBTfaDetail.Text = "Link your Discord account above to use sign-in codes.";
                BtnTfaToggle.IsEnabled = false;
                return;
            }
            TBTfaDetail.Text = "Optional. New PCs will need a 6-digit code from your Discord to sign in.";
            BtnTfaToggle.IsEnabled = true;
            TBTfaBonus.Text = $"Bonus: {TfaBonus} while sign-in codes are on.";
            TBTfaBonus.Visibility = Visibility.Visible;
        }

        private async void BtnTfaToggle_Click(object sender, RoutedEventArgs e)
        {
            HideMessage(TBTfaMessage);
            // The direction comes from the cached status. A missing status counts as turning on,
            // and only turning on asks for an extra confirmation.
            bool turningOn = _tfa == null || !_tfa.Enabled;

            if (turningOn)
            {
                var confirm = ThemedDialog.Show(this,
                    "Turn on Discord sign-in codes?\n\nNew PCs will need a code from the TalviRo bot to sign in. Make sure you can get DMs from our Discord server.",
                    "Sign-in codes",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);
                if (confirm != MessageBoxResult.Yes) return;
            }

            var prompt = new PasswordPromptDialog(
                turningOn ? "Turn on sign-in codes" : "Turn off sign-in codes",
                "Enter your current password to confirm.") { Owner = this };
            if (prompt.ShowDialog() != true || string.IsNullOrEmpty(prompt.EnteredPassword)) return;
            string password = prompt.EnteredPassword;

            BtnTfaToggle.IsEnabled = false;
            try
            {
                // The start call checks the password and returns a challenge. The code the player
                // types is then confirmed against that challenge inside the dialog.
                var start = turningOn
                    ? await ApiHandler.TwoFactorEnableStartAsync(password)
                    : await ApiHandler.TwoFactorDisableStartAsync(password);
                if (start == null) { ShowMessage(TBTfaMessage, "Couldn't reach the server.", false); return; }
                if (!start.Success) { ShowMessage(TBTfaMessage, start.Message, false); return; }

                string challenge = start.Challenge;
                string doneMessage = null;
                string deviceToken = null;

                // The dialog calls the first callback for each code entered and the second for a
                // resend. Both run while this handler waits on ShowDialog.
                var dialog = new TwoFactorCodeDialog(
                    turningOn ? "Turn on sign-in codes" : "Turn off sign-in codes",
                    start.Message ?? "We sent a code to your Discord DMs.",
                    false,
                    async (code, _) =>
                    {
                        var done = turningOn
                            ? await ApiHandler.TwoFactorEnableConfirmAsync(challenge, code)
                            : await ApiHandler.TwoFactorDisableConfirmAsync(challenge, code);
                        if (done == null) return new TwoFactorCodeDialog.Outcome { Message = "Couldn't reach the server. Try again." };
                        if (done.Success)
                        {
                            doneMessage = done.Message;
                            deviceToken = done.DeviceToken;
                            // On success the server's message and any device token are saved for
                            // use after the dialog closes, and Done tells the dialog to close.
                            return new TwoFactorCodeDialog.Outcome { Done = true };
                        }
                        // A wrong code keeps the dialog open with the server's message. When the
                        // server says no retry is possible, Dead is set.
                        return new TwoFactorCodeDialog.Outcome { Message = done.Message, Dead = !done.CanRetry };
                    },
                    async () =>
                    {
                        var r = await ApiHandler.TwoFactorResendAsync(challenge);
                        if (r == null) return (false, "Couldn't reach the server. Try again in a moment.");
                        // A resend can issue a new challenge; the captured variable is replaced,
                        // so later confirm calls use it.
                        if (!string.IsNullOrEmpty(r.Challenge)) challenge = r.Challenge;
                        return (r.Success, r.Message);
                    })
                { Owner = this };
                if (dialog.ShowDialog() == true)
                {
                    // Turning codes on successfully saves the returned token, so this PC is
                    // remembered. Turning them off removes the saved token.
                    if (turningOn && !string.IsNullOrEmpty(deviceToken))
                        TrustedDeviceStore.Save(_userId, deviceToken);
                    if (!turningOn) TrustedDeviceStore.Forget(_userId);
                    ShowMessage(TBTfaMessage, doneMessage, true);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Sign-in code toggle failed", ex);
                ShowMessage(TBTfaMessage, "Unexpected error.", false);
            }
            finally
            {
                // Refresh from the server either way: a failed turn-on leaves it off,
                // and the control should reflect that.
                await RefreshTwoFactorAsync();
            }
        }

        private async void BtnTfaForget_Click(object sender, RoutedEventArgs e)
        {
            HideMessage(TBTfaMessage);
            var confirm = ThemedDialog.Show(this,
                "Forget all remembered PCs?\n\nEvery PC, including this one, will need a new code to sign in.",
                "Forget remembered PCs",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes) return;

            var prompt = new PasswordPromptDialog(
                "Forget remembered PCs",
                "Enter your current password to confirm.") { Owner = this };
            if (prompt.ShowDialog() != true || string.IsNullOrEmpty(prompt.EnteredPassword)) return;

            BtnTfaForget.IsEnabled = false;
            try
            {
                var result = await ApiHandler.TwoFactorForgetDevicesAsync(prompt.EnteredPassword);
                // The local token is removed only when the server confirms. The finally block
                // reloads the card either way, which updates the remembered-PC count.
                if (result.Success) TrustedDeviceStore.Forget(_userId);
                ShowMessage(TBTfaMessage, result.Message, result.Success);
            }
            finally
            {
                BtnTfaForget.IsEnabled = true;
                await RefreshTwoFactorAsync();
            }
        }

        /// <summary>
        /// Asks the server to end every other session. The reply's message is shown, with a fixed
        /// fallback when the message is null and a separate error for no reply.
        /// </summary>
        private async void BtnForceLogout_Click(object sender, RoutedEventArgs e)
        {
            var confirm = ThemedDialog.Show(this,
                "Sign out all other devices? You'll stay signed in on this PC.",
                "Force logout",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            if (confirm != MessageBoxResult.Yes) return;

            try
            {
                var result = await ApiHandler.ForceLogoutOtherSessionsAsync();
                if (result == null)
                {
                    ThemedDialog.Show(this, "No reply from the server. Try again in a moment.", "Force logout",
                        icon: MessageBoxImage.Error);
                    return;
                }
                ThemedDialog.Show(this, result.Message ?? (result.Success ? "Done." : "Failed."), "Force logout",
                    icon: result.Success ? MessageBoxImage.Information : MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                Logger.Warn("Force logout failed", ex);
                ThemedDialog.Show(this, "Something went wrong. Try again.", "Force logout", icon: MessageBoxImage.Error);
            }
        }

        // ------------------------------------------------------------------
        // Small UI helpers
        // ------------------------------------------------------------------

        private static readonly Brush ErrorBrush   = (Brush)new BrushConverter().ConvertFromString("#FFFF5C5C");
        private static readonly Brush SuccessBrush = (Brush)new BrushConverter().ConvertFromString("#FF6BD08C");

        /// <summary>
        /// Shared by the inline message lines. A null message becomes empty text, and the success
        /// flag picks the colour.
        /// </summary>
        private static void ShowMessage(TextBlock target, string message, bool success)
        {
            target.Text       = message ?? string.Empty;
            target.Foreground = success ? SuccessBrush : ErrorBrush;
            target.Visibility = Visibility.Visible;
        }

        private static void HideMessage(TextBlock target)
        {
            target.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Resolves a brush by key through ResourceLookup with this window as the starting point.
        /// </summary>
        private Brush Res(string key) { return ResourceLookup.Brush(this, key); }

        // Adds one label/value row to the Overview info list.
        private void AddRow(string k, string v, bool mono = false)
        {
            SPMyInfo.Children.Add(MakeInfoRow(k, v, mono));
        }

        // Row shape shared by web purchases and in-game purchases so both
        // fit one timeline list.
        private sealed class PurchaseRow
        {
            /// <summary>
            /// Used only for sorting; the list shows CreatedAtLocal.
            /// </summary>
            public DateTime    SortKey        { get; set; }
            public string      CreatedAtLocal { get; set; }
            public string      ItemName       { get; set; }
            public string      SubText        { get; set; }
            public string      Quantity       { get; set; }
            public string      PricePaid      { get; set; }
            public string      DeliveryStatus { get; set; }
            public Brush       StatusBg       { get; set; }
            public Brush       StatusBorder   { get; set; }
            public Brush       StatusFg       { get; set; }
        }

        // ------------------------------------------------------------------
        // Referrals (invites): invite friends and get rewarded when they play
        // ------------------------------------------------------------------

        private async Task RefreshReferralsAsync()
        {
            Newton.Referrals r = null;
            // A failed referrals fetch leaves r null, and RenderReferrals then shows the "couldn't
            // load" notice.
            try { r = await ApiHandler.ReferralsAsync(); } catch (Exception ex) { Logger.Debug("Referrals refresh failed: " + ex.Message); }
            // Rewards can include things that are sold in the market (a pet egg), and those need their real names loaded.
            try { await MarketItemNames.EnsureLoadedAsync(); } catch { }
            // Runs after the item names are loaded (or after that load failed quietly), so reward
            // descriptions can use real item names when they are available.
            RenderReferrals(r);
        }

        // Paints the whole referrals section from the given data.
        private void RenderReferrals(Newton.Referrals r)
        {
            // Saves the data for the copy button before anything else, including a null when
            // loading failed.
            _ref = r;
            if (r == null)
            {
                TBRefOff.Text = "Couldn't load your referrals. Close this window and open it again.";
                TBRefOff.Visibility = Visibility.Visible;
                return;
            }

            TBRefOff.Text = "Referrals are switched off right now.";
            TBRefOff.Visibility = r.Enabled ? Visibility.Collapsed : Visibility.Visible;
            // The required hours are at least 1, which also keeps the progress division below away
            // from zero.
            int need = Math.Max(1, r.Hours);

            var by = r.InvitedBy;
            // The "name who invited you" form is shown only when no inviter is recorded and the
            // server still allows setting one. The inviter panel is shown whenever an inviter
            // exists.
            SPRefSet.Visibility = by == null && r.CanSet ? Visibility.Visible : Visibility.Collapsed;
            SPRefBy.Visibility  = by != null ? Visibility.Visible : Visibility.Collapsed;
            // An empty string hides the message line, so this call also clears any message left
            // from an earlier action.
            ShowRefMessage(by == null && !r.CanSet ? "Referrals are off, so nobody can be named right now." : "", "TextMuted");

            if (by != null)
            {
                TBRefByName.Text = by.Name + " invited you";
                double hours = by.PlayedMinutes / 60.0;
                // Known statuses are "rewarded", "review" and "due"; any other status shows hours
                // played. For example, 150 minutes toward 10 hours reads "2.5 of 10 hours played."
                TBRefByDetail.Text =
                    by.Status == "rewarded"
                        ? "Rewards sent " + (by.RewardedAt?.ToLocalTime().ToString("yyyy-MM-dd") ?? "")
                          + ". Cash went to your launcher wallet; items are in your in-game mail."
                    : by.Status == "review"
                        ? "Staff are checking it before any rewards go out, because you play from the same PC or network as " + by.Name + "."
                    : by.Status == "due"
                        ? "You've played the " + Hours(need) + ". The rewards go out shortly."
                        : $"{hours:0.#} of {Hours(need)} played. Then you both get the rewards below.";
                // Progress is played time divided by the required time, clamped to 0–1, and
                // "rewarded" is always full. For example, 300 minutes toward 10 hours gives 0.5,
                // so both columns get half of the bar.
                double f = by.Status == "rewarded" ? 1
                    : Math.Max(0, Math.Min(1, by.PlayedMinutes / (need * 60.0)));
                GRefBar.ColumnDefinitions[0].Width = new GridLength(f, GridUnitType.Star);
                GRefBar.ColumnDefinitions[1].Width = new GridLength(1 - f, GridUnitType.Star);
            }

            // What to tell the people who should invite them: a family name if they have one,
            // otherwise their launcher username.
            var shared = ShareName(r);
            TBRefMyName.Text = !string.IsNullOrWhiteSpace(r.MyFamily)
                ? "Friends name you by your family name: " + r.MyFamily
                : shared != null
                    ? "No family name yet, so friends type your launcher username: " + shared + ". It's also your sign-in name, so give it only to friends."
                    : "Play once to get a family name. Friends type it to name you as the one who invited them.";
            // The copy button is hidden when there is no family name and no session user id.
            BtnRefCopy.Visibility = shared == null ? Visibility.Collapsed : Visibility.Visible;

            SPRefInvited.Children.Clear();
            // A null list is treated as empty, and then the "Nobody has named you yet" line is
            // shown.
            var invited = r.Invited ?? new List<Newton.ReferralLink>();
            if (invited.Count == 0)
                SPRefInvited.Children.Add(RefLine("Nobody has named you yet.", "TextMuted"));
            foreach (var link in invited)
                SPRefInvited.Children.Add(InvitedRow(link, need));

            // Rewards count as unset only when both reward sets are null or empty. In that case
            // the two detail lines are hidden and the header explains that payment comes later.
            bool none = (r.RewardForInvited?.IsEmpty ?? true) && (r.RewardForReferrer?.IsEmpty ?? true);
            TBRefRewardsHead.Text = none
                ? "Rewards haven't been set yet. Referrals that reach the hours are paid once they are."
                : "When an invited player has played " + Hours(need) + " in total:";
            TBRefRewardInvited.Text  = "The invited player gets: "  + (r.RewardForInvited?.Describe()  ?? "Nothing");
            TBRefRewardReferrer.Text = "Who invited them gets: " + (r.RewardForReferrer?.Describe() ?? "Nothing");
            TBRefRewardInvited.Visibility = TBRefRewardReferrer.Visibility = none ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// For example, 1 gives "1 hour" and 12 gives "12 hours".
        /// </summary>
        private static string Hours(int h) { return h == 1 ? "1 hour" : h + " hours"; }

        /// <summary>The name that goes to someone who should be invited: the family name
        /// if there is one, else the launcher username, else nothing.</summary>
        private static string ShareName(Newton.Referrals r)
        {
            if (!string.IsNullOrWhiteSpace(r?.MyFamily)) return r.MyFamily;
            // Falls back to the session user id, or null when that is blank too; r may itself be
            // null.
            return string.IsNullOrWhiteSpace(Session.Current.UserId) ? null : Session.Current.UserId;
        }

        /// <summary>
        /// One line of the invited list: the name on the left, shortened with an ellipsis when too
        /// long, and the status on the right.
        /// </summary>
        private FrameworkElement InvitedRow(Newton.ReferralLink link, int need)
        {
            var row = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var name = new TextBlock { Text = link.Name, FontSize = 12.5, FontWeight = FontWeights.SemiBold,
                Foreground = Res("TextMain"), TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center };
            row.Children.Add(name);

            string label;
            string colorKey;
            // For a rewarded link, YouWerePaid tells apart links where this player was paid from
            // links that passed the limit. Any unknown status shows progress, for example 90
            // minutes of 5 hours reads "1.5 / 5 h played".
            switch (link.Status)
            {
                case "rewarded":
                    label = link.YouWerePaid ? "Rewards sent" : "Rewarded (you'd reached the limit)";
                    colorKey = "GreenBright";
                    break;
                case "review":
                    label = "Staff are checking";
                    colorKey = "AmberBright";
                    break;
                case "due":
                    label = "Done: rewards go out shortly";
                    colorKey = "GoldBrush";
                    break;
                default:
                    label = $"{link.PlayedMinutes / 60.0:0.#} / {need} h played";
                    colorKey = "TextMuted";
                    break;
            }
            var status = new TextBlock { Text = label, FontSize = 11.5,
                Foreground = Res(colorKey), VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(status, 1);
            row.Children.Add(status);
            return row;
        }

        private TextBlock RefLine(string text, string brush)
        {
            return new TextBlock { Text = text, FontSize = 11.5, Foreground = Res(brush), TextWrapping = TextWrapping.Wrap };
        }

        /// <summary>
        /// Both text and brush are set on every call; an empty text hides the line.
        /// </summary>
        private void ShowRefMessage(string text, string brush)
        {
            TBRefMessage.Text = text;
            TBRefMessage.Foreground = Res(brush);
            TBRefMessage.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
        }

        private void TBRefName_KeyDown(object sender, KeyEventArgs e)
        {
            // Pressing Enter in the name box runs the same path as clicking the Save button.
            if (e.Key == Key.Return) BtnRefSet_Click(sender, e);
        }

        /// <summary>
        /// Names the inviter once, after a confirmation. The server decides whether the name is
        /// accepted and whether it goes to staff review.
        /// </summary>
        private async void BtnRefSet_Click(object sender, RoutedEventArgs e)
        {
            string name = (TBRefName.Text ?? "").Trim();
            if (name.Length == 0)
            {
                ShowRefMessage("Type the family name or launcher username of the player who invited you.", "AmberBright");
                return;
            }
            var sure = ThemedDialog.Show(this,
                "Name " + name + " as the player who invited you?\n\nYou can only do this once.",
                "Who invited you", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (sure != MessageBoxResult.Yes) return;

            BtnRefSet.IsEnabled = false;
            try
            {
                var res = await ApiHandler.SetReferrerAsync(name);
                // Red for failure, amber when the server sent it for review, green otherwise.
                ShowRefMessage(res.Message ?? (res.Success ? "Saved." : "Couldn't save it."),
                    !res.Success ? "RedBrush" : res.Review ? "AmberBright" : "GreenBright");
                if (res.Success)
                {
                    TBRefName.Text = "";
                    await RefreshReferralsAsync();
                    // RefreshReferralsAsync repaints the whole section and clears this line, so
                    // the confirmation (and a review notice) goes back on top of the fresh view.
                    ShowRefMessage(res.Message, res.Review ? "AmberBright" : "GreenBright");
                }
            }
            finally
            {
                BtnRefSet.IsEnabled = true;
            }
        }

        /// <summary>
        /// Copies the same name that ShareName chose for the card. The confirmation text depends on
        /// whether it is the family name or the launcher username.
        /// </summary>
        private void BtnRefCopy_Click(object sender, RoutedEventArgs e)
        {
            var shared = ShareName(_ref);
            if (shared == null) return;
            try
            {
                Clipboard.SetText(shared);
                ShowRefMessage(!string.IsNullOrWhiteSpace(_ref?.MyFamily)
                    ? "Copied your family name: send it to the friends you invite."
                    : "Copied your launcher username: send it only to the friends you invite.",
                    "GreenBright");
            }
            catch { /* ignore */ }
        }

        // ------------------------------------------------------------------
        // First-run setup assistant
        //
        // This lays a spotlight over the Account tab and walks a new player
        // through Discord linking. _assistAfterIntro says whether this tour
        // came straight after the welcome page.
        // ------------------------------------------------------------------

        /// <summary>True while the first-run setup assistant owns this window.</summary>
        private bool InAssist => _assistStep != AssistStep.None;

        /// <summary>How long to keep watching for a newly linked player's channels before
        /// giving up on polling.</summary>
        private static readonly TimeSpan ChannelWatch = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Interval used while the role is still missing after the first 20 seconds, and for states
        /// other than pending.
        /// </summary>
        private static readonly TimeSpan ChannelPoll = TimeSpan.FromSeconds(10);

        /// <summary>How long a pending role still counts as just linked: polled faster, and
        /// shown as "opening" instead of the slow-Discord message.</summary>
        private static readonly TimeSpan PendingGrace = TimeSpan.FromSeconds(20);

        /// <summary>
        /// The assistant's stage. Screens that can be reached from more than one place check it
        /// before moving on.
        /// </summary>
        private enum AssistStep
        {
            None,     // not a first-run tour
            Link,     // Discord link
            Browser,  // waiting for the browser to come back
            Done,     // linked
        }

        /// <summary>
        /// Only sets the state. StartAssist runs later from the Loaded handler when the step is not
        /// None.
        /// </summary>
        internal void BeginDiscordAssist(DiscordAssistPurpose purpose, bool afterIntro)
        {
            _assistPurpose = purpose;
            _assistAfterIntro = afterIntro;
            _assistStep = AssistStep.Link;
        }

        /// <summary>
        /// Opens the Account tab, points the spotlight at the Discord section inside the scrollable
        /// grid, and shows the first card.
        /// </summary>
        private void StartAssist()
        {
            ActivateTab("account");
            Spotlight.ScrollHost = GridAccount;
            Spotlight.ScrollAnchor = TBDiscordSection;
            Spotlight.AnchorTop = 66;
            // Dismissing the spotlight closes the whole window.
            Spotlight.Dismissed += (_, __) => Close();
            ShowAssistLink(null);
        }

        /// <summary>
        /// Called when the window closes: stops the channel timer (a failing Stop is ignored) and
        /// hides the spotlight.
        /// </summary>
        private void StopAssist()
        {
            try { _assistChannelTimer?.Stop(); } catch { }
            Spotlight.Hide();
        }

        /// <summary>
        /// For example, StepLabel(2, "IN YOUR BROWSER") gives "STEP 2 OF 3 · IN YOUR BROWSER", or
        /// "STEP 3 OF 4 · IN YOUR BROWSER" when the tour came after the welcome page.
        /// </summary>
        private string StepLabel(int n, string what)
        {
            return "STEP " + (_assistAfterIntro ? n + 1 : n) + " OF " + (_assistAfterIntro ? 4 : 3) + " · " + what;
        }

        /// <summary>
        /// Returns the tour to the Link step. A non-null problem shows the retry version; otherwise
        /// the text is short or long depending on _assistAfterIntro.
        /// </summary>
        private void ShowAssistLink(string problem)
        {
            _assistStep = AssistStep.Link;

            var content = new StackPanel();
            content.Children.Add(SpotlightOverlay.Eyebrow(StepLabel(1, "LINK DISCORD")));
            if (problem != null)
            {
                // Discord refused or timed out: the status line under the card already ought
                // to say, but repeating it where their eyes are beats hoping they read it.
                content.Children.Add(SpotlightOverlay.Heading("That didn't go through"));
                content.Children.Add(SpotlightOverlay.Text(problem));
                content.Children.Add(SpotlightOverlay.Instruction("Click Link Discord to try again."));
            }
            else if (_assistAfterIntro)
            {
                // The player arrived from the welcome page knowing what Discord is for, so
                // don't make them sit through the pitch a second time.
                content.Children.Add(SpotlightOverlay.Heading("Click Link Discord"));
                content.Children.Add(SpotlightOverlay.Text("Link Discord opens Discord in your browser so you can approve it."));
                content.Children.Add(SpotlightOverlay.Instruction("Click Link Discord to continue."));
            }
            else
            {
                content.Children.Add(SpotlightOverlay.Heading("Link your Discord to play"));
                content.Children.Add(SpotlightOverlay.Text("Link your Discord account to download and play. It helps keep cheaters out."));
                content.Children.Add(SpotlightOverlay.Text("Once you're linked, the community channels in our Discord unlock automatically."));
                content.Children.Add(SpotlightOverlay.Instruction("Click Link Discord to start."));
            }
            // The way out: nobody is forced through this on a first run.
            content.Children.Add(SpotlightOverlay.Row(14, NotNow()));

            Spotlight.Show(BtnDiscordLink, content, true, 6);
        }

        /// <summary>
        /// Entered once the browser has been asked to open the link. A null manualUrl means the
        /// browser opened; otherwise the link is shown in a read-only box for the player to copy.
        /// </summary>
        private void ShowAssistBrowser(string manualUrl)
        {
            _assistStep = AssistStep.Browser;

            var content = new StackPanel();
            content.Children.Add(SpotlightOverlay.Eyebrow(StepLabel(2, "IN YOUR BROWSER")));
            content.Children.Add(SpotlightOverlay.Heading("Finish in your browser"));
            if (manualUrl == null)
            {
                content.Children.Add(SpotlightOverlay.Text("In your browser, click Authorize, then click Yes, link them."));
            }
            else
            {
                // The browser refused to open: without this the entire assistant dead-ends.
                content.Children.Add(SpotlightOverlay.Text(
                    "Your browser didn't open. Paste this link into it, then click Authorize and Yes, link them."));
                content.Children.Add(new TextBox
                {
                    Text = manualUrl,
                    IsReadOnly = true,
                    Style = (Style)FindResource("QuaviliaTextField"),
                    FontFamily = (FontFamily)FindResource("Mono"),
                    FontSize = 11,
                    Margin = new Thickness(0, 8, 0, 0),
                });
            }
            var waiting = new TextBlock
            {
                Text = "Waiting for Discord…",
                Foreground = (Brush)FindResource("Text3"),
                FontSize = 11.5,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0),
            };
            content.Children.Add(SpotlightOverlay.Row(10, SpotlightOverlay.Spinner(14), waiting));

            content.Children.Add(SpotlightOverlay.Text("No Discord account? You can make one for free on Discord's page.", "Text4"));
            // Restarts the whole link flow, which asks for a new link and restarts the poll
            // timeout.
            var openLogin = SpotlightOverlay.Button("Open Discord's page again", "QuaviliaButton.Secondary", async (_, __) => await StartDiscordLinkAsync());
            var notNow = NotNow();
            notNow.Margin = new Thickness(16, 0, 0, 0);
            content.Children.Add(SpotlightOverlay.Row(14, openLogin, notNow));

            Spotlight.Show(BDiscordCard, content, false, 4);
        }

        /// <summary>
        /// Can be reached from both the status refresh and the poll tick; the guard makes sure the
        /// Done card is built only once.
        /// </summary>
        private void ShowAssistDone(Newton.DiscordStatus s)
        {
            if (_assistStep == AssistStep.Done) return;

            _assistStep = AssistStep.Done;
            // Tells the window's owner that a link now exists. The link poll is stopped here
            // because the channel timer takes over from this point.
            DiscordLinked = true;
            _assistLinkedAt = DateTime.UtcNow;
            try { _discordPollTimer?.Stop(); } catch { }

            // The display handle falls back to the last known handle, and leading "@" signs are
            // removed because the text adds its own.
            var handle = (s.Handle ?? s.LastHandle ?? "").Trim().TrimStart('@');

            var content = new StackPanel();
            content.Children.Add(SpotlightOverlay.Eyebrow(StepLabel(3, "DONE")));
            content.Children.Add(SpotlightOverlay.Heading("You're linked"));
            content.Children.Add(SpotlightOverlay.Text((handle.Length > 0 ? "Linked as @" + handle + ". " : "")
                + (_assistPurpose == DiscordAssistPurpose.Play ? "You're verified, and PLAY is unlocked." : "You're verified, and downloading and PLAY are unlocked.")));

            // The role that unlocks the community channels can arrive after the link itself,
            // so show its current state here and keep watching it.
            _channelsMark = new TextBlock { FontSize = 12, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 7, 0) };
            _channelsText = new TextBlock { FontSize = 11.5, TextWrapping = TextWrapping.Wrap, Foreground = (Brush)FindResource("Text2") };
            _channelsRecheck = SpotlightOverlay.Button("I've joined", "QuaviliaButton.Secondary", async (_, __) => await RecheckChannelsAsync());
            _channelsRecheck.ToolTip = "Check again now";
            _channelsActions = SpotlightOverlay.Row(8,
                SpotlightOverlay.Button("Join our Discord", "QuaviliaButton.Discord", (_, __) => Links.OpenLink(Links.Discord)),
                _channelsRecheck);
            var channelText = new StackPanel();
            channelText.Children.Add(_channelsText);
            channelText.Children.Add(_channelsActions);
            var channelsRow = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
            DockPanel.SetDock(_channelsMark, System.Windows.Controls.Dock.Left);
            channelsRow.Children.Add(_channelsMark);
            channelsRow.Children.Add(channelText);
            _channelsRow = channelsRow;
            content.Children.Add(_channelsRow);

            // The button label follows the purpose: download, play, or a plain "Done" for any
            // other purpose. Every version just closes the window.
            var go = SpotlightOverlay.Button(
                _assistPurpose == DiscordAssistPurpose.Download ? "Continue to download" : _assistPurpose == DiscordAssistPurpose.Play ? "Continue to play" : "Done",
                "QuaviliaButton.Primary",
                (_, __) => Close());
            go.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
            go.Margin = new Thickness(0, 16, 0, 0);
            content.Children.Add(go);

            Spotlight.Show(BDiscordCard, content, false, 4);
            // Focus is set at Loaded priority, so the button is in the visual tree before it is
            // focused.
            Dispatcher.BeginInvoke(new Action(() => go.Focus()), DispatcherPriority.Loaded);
            // Paints the channel row from the role state in the link reply and starts watching
            // when the role is still on its way.
            FollowChannels(s.RoleState, s.RoleMessage);
        }

        private Button NotNow()
        {
            return SpotlightOverlay.QuietLink("Not now", (_, __) => Close());
        }

        // ------------------------------------------------------------------
        // Community channels hand-off (the part after "You're linked")
        // ------------------------------------------------------------------

        private void FollowChannels(string roleState, string message = null)
        {
            // The server's message is passed through only for "needsPlay"; the other states use
            // the built-in wording in ShowChannels.
            ShowChannels(roleState, roleState == "needsPlay" ? message : null);

            // Watching stops for the final states, for no state at all, and once five minutes have
            // passed since the link.
            if (roleState == "unlocked"
                || roleState == "needsPlay"
                || roleState == null
                || DateTime.UtcNow - _assistLinkedAt > ChannelWatch)
            {
                _assistChannelTimer?.Stop();
                return;
            }
            // Created once; later calls only change its interval and start it again.
            if (_assistChannelTimer == null)
            {
                _assistChannelTimer = new DispatcherTimer();
                _assistChannelTimer.Tick += async (_, __) => await ChannelTickAsync();
            }
            // For example, "pending" 12 seconds after linking polls every 3 seconds, while
            // "pending" at 40 seconds, or "notInServer" at any time, polls every 10 seconds.
            _assistChannelTimer.Interval = roleState == "pending" && DateTime.UtcNow - _assistLinkedAt < PendingGrace
                ? TimeSpan.FromSeconds(3)
                : ChannelPoll;
            _assistChannelTimer.Start();
        }

        /// <summary>
        /// One channel poll. Each reply goes back through FollowChannels, which decides whether to
        /// keep going.
        /// </summary>
        private async Task ChannelTickAsync()
        {
            try
            {
                var s = await ApiHandler.DiscordLinkStatusAsync();
                // Skipped once the assistant has left the Done step, so a late reply cannot
                // repaint a card that is no longer shown.
                if (s == null || _assistStep != AssistStep.Done) return;
                FollowChannels(s.RoleState, s.RoleMessage);
            }
            catch (Exception ex)
            {
                Logger.Debug("Discord channel poll failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Does nothing until ShowAssistDone has built the row. The action buttons are shown only
        /// for "notInServer".
        /// </summary>
        private void ShowChannels(string state, string message)
        {
            if (_channelsRow == null) return;
            _channelsActions.Visibility = Visibility.Collapsed;
            _channelsRow.Visibility = Visibility.Visible;
            switch (state)
            {
                case "unlocked":
                    SetChannels("✓", "GreenBright", message ?? "The community channels in our Discord are open to you.");
                    break;
                case "notInServer":
                    SetChannels("!", "AmberBright", message ?? "Join our Discord server to unlock the community channels.");
                    _channelsActions.Visibility = Visibility.Visible;
                    break;
                case "needsPlay":
                    SetChannels("…", "Text3", message ?? "Community channels open again when you play.");
                    break;
                case "pending":
                    SetChannels("…", "Text3", message ?? (DateTime.UtcNow - _assistLinkedAt < PendingGrace
                        ? "Opening your community channels…"
                        : "Discord is slow right now. Your channels will open in a few minutes."));
                    break;
                // A null or unknown state hides the channel row completely.
                default:
                    _channelsRow.Visibility = Visibility.Collapsed;
                    break;
            }
        }

        /// <summary>
        /// The brush key is looked up with FindResource, so an unknown key throws here.
        /// </summary>
        private void SetChannels(string mark, string brushKey, string text)
        {
            _channelsMark.Text = mark;
            _channelsMark.Foreground = (Brush)FindResource(brushKey);
            _channelsText.Text = text;
        }

        private async Task RecheckChannelsAsync()
        {
            // A click while a check is already running returns at once, even though the button is
            // disabled.
            if (_assistCheckingRole) return;
            _assistCheckingRole = true;
            _channelsRecheck.IsEnabled = false;
            _channelsRecheck.Content = "Checking…";
            try
            {
                var r = await ApiHandler.DiscordRoleCheckAsync();
                if (_assistStep != AssistStep.Done) return;
                if (r == null) { _channelsText.Text = "Couldn't check right now. Your channels will open shortly after you join."; return; }
                // The state "off" becomes null, so the channel row is hidden. A blank server
                // message leaves ShowChannels to use its own wording.
                ShowChannels(r.State == "off" ? null : r.State, string.IsNullOrWhiteSpace(r.Message) ? null : r.Message);
                // A final state stops the channel timer. Other states leave it running as
                // FollowChannels set it.
                if (r.State == "unlocked" || r.State == "needsPlay") _assistChannelTimer?.Stop();
            }
            catch (Exception ex)
            {
                Logger.Debug("Discord role check failed: " + ex.Message);
            }
            finally
            {
                _assistCheckingRole = false;
                _channelsRecheck.IsEnabled = true;
                _channelsRecheck.Content = "I've joined";
            }
        }
    }
}
