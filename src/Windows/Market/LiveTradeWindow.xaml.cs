/*
 * Runs one side of a two-party live trade against a server session and shows it in this window. On
 * load it loads item names, fetches the wallet and polls the trade state once, and only then
 * starts a 1.5 s state timer and a 15 s wallet timer; closing the window sets _closed and stops
 * both. Each state poll maps the server's A/B fields onto "mine" and "theirs" by comparing UserAId
 * with the signed-in user, derives a Stage from the lock and accept flags, and redraws the cards,
 * pills, offer lists and wallet list. Every user action (drop, silver, remove, lock, unlock,
 * accept, cancel) calls the API and then polls at once, so the screen always shows the server's
 * state rather than a local guess. _mineOffer, rebuilt on every poll, is what links the offer to
 * the wallet list's remaining counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Quavilia.Libs;
using static Quavilia.Libs.Newton;

namespace Quavilia.Windows.Market
{
    /// <summary>
    /// Live Trade window. Polls the trade state every 1.5s, drives stage transitions,
    /// lets users drag wallet items onto their offer, set silver in the offer slot, and
    /// lock in / accept. When the trade completes the window confirms and closes.
    /// </summary>
    public partial class LiveTradeWindow : Window
    {
        /// <summary>
        /// Stage is derived in PollOnce only while the status is "Active"; Connecting is set only
        /// by the constructor, and any other status keeps whatever stage was last shown.
        /// </summary>
        private enum Stage { Connecting, Editing, MineLocked, TheirsLocked, BothLocked, Accepting, Settling }

        private readonly Guid _sessionId;
        private DispatcherTimer _poll;
        private DispatcherTimer _walletPoll;
        /// <summary>
        /// Stays -1 until the first successful poll, then holds the last revision seen;
        /// BtnLockIn_Click passes it to LiveTradeLockInAsync as the revision the user was looking
        /// at.
        /// </summary>
        private long _knownRevision = -1;
        /// <summary>
        /// Recomputed from the state on every successful poll, not fixed at open.
        /// </summary>
        private bool _amSideA;
        /// <summary>
        /// Set once the "Completed" status has been handled, so the completion dialog and Close are
        /// queued only once and ApplyStage stops overwriting the footer text.
        /// </summary>
        private bool _executed;
        private Stage _stage = Stage.Connecting;
        /// <summary>
        /// Display fallback until a poll supplies a nickname or user id.
        /// </summary>
        private string _partnerName = "partner";

        // Wallet cache aligned by (Main, Sub).
        private List<WalletRow> _wallet = new List<WalletRow>();
        /// <summary>
        /// Quantity per (MainKey, SubKey) currently in your own offer, replaced wholesale on each
        /// poll; RebuildWalletView and MyOffer_Drop subtract it from wallet counts.
        /// </summary>
        private Dictionary<(int, int), long> _mineOffer = new Dictionary<(int, int), long>();

        // Drag state.
        private Point _dragStartPoint;
        /// <summary>
        /// The wallet row under the mouse at button-down; it is only turned into a drag once the
        /// pointer moves past the system drag threshold.
        /// </summary>
        private WalletRow _dragRow;
        private bool _dragArmed;

        /// <summary>
        /// Stops timer ticks and action-triggered polls from overlapping; a call made while one is
        /// running returns at once without polling.
        /// </summary>
        private bool _pollInFlight;

        // Connection health: count consecutive poll failures. After a threshold, surface
        // "Trade not found" so the user isn't waiting indefinitely on a vanished session.
        private int _pollFailures;
        /// <summary>
        /// Only null state results count toward this; exceptions are logged in PollOnce's catch
        /// without incrementing it. At 1.5 s per tick, four in a row is about 6 s.
        /// </summary>
        private const int PollFailuresBeforeGivingUp = 4;

        // Set once the window has been closed; in-flight poll results must not retouch UI.
        private bool _closed;

        public LiveTradeWindow(Guid sessionId)
        {
            // ApplyStage(Connecting) shows a disabled "CONNECTING…" button before any server data
            // exists.
            InitializeComponent();
            _sessionId = sessionId;
            ApplyStage(Stage.Connecting);

            // Wire wallet list search placeholder visibility.
            TBWalletSearch.TextChanged += (_, _) =>
                TBWalletSearchPlaceholder.Visibility = string.IsNullOrEmpty(TBWalletSearch.Text)
                    ? Visibility.Visible : Visibility.Collapsed;

            // Names load first because RefreshWalletAsync and PollOnce both call
            // MarketItemNames.Lookup; the first poll finishes before the timers exist, so no tick
            // can overlap it.
            Loaded += async (_, _) =>
            {
                await Quavilia.Libs.MarketItemNames.EnsureLoadedAsync();
                await RefreshWalletAsync();
                await PollOnce();

                // The first poll can take several seconds (slow API). If the trade
                // already completed/cancelled, the user may have closed the window — in
                // which case we must NOT start the recurring pollers, or they would leak
                // and keep the dead trade "polling forever".
                if (_closed) return;

                // The state timer's ticks pass through PollOnce's _pollInFlight guard, so a slow
                // response makes later ticks skip rather than queue.
                _poll = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1500) };
                _poll.Tick += async (_, _) => await PollOnce();
                _poll.Start();

                // Wallet refreshes are slower and independent of the state poll; PollOnce stops
                // only _poll on terminal statuses, not this timer.
                _walletPoll = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
                _walletPoll.Tick += async (_, _) => await RefreshWalletAsync();
                _walletPoll.Start();
            };
            // _closed makes PollOnce return early and makes the Loaded handler skip creating
            // timers if the window closes during the first poll; the timers may still be null
            // here, hence the null-conditional Stop.
            Closed += (_, _) =>
            {
                _closed = true;
                try { _poll?.Stop(); } catch { }
                try { _walletPoll?.Stop(); } catch { }
            };
        }

        /// <summary>
        /// The invitee's way in: accepts the invite, then opens the window on the session. False,
        /// with the server's reason shown, when the invite can't be accepted.
        /// </summary>
        public static async Task<bool> AcceptInviteAsync(Window owner, Guid sessionId)
        {
            var r = await ApiHandler.LiveTradeAcceptAsync(sessionId);
            if (r == null || !r.Success)
            {
                // A null response and a rejected one both land here; the server's message is shown
                // when there is one.
                ThemedDialog.Show(owner, r?.Message ?? "Couldn't join the trade.", "Live trade",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            // The window opens non-modally only after the server has accepted the invite.
            new LiveTradeWindow(sessionId) { Owner = owner }.Show();
            return true;
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
            => VisualTreeUtil.TitleBarDrag(this, e);

        /// <summary>
        /// Fetches the state, counts failures, maps sides, picks a stage, redraws every panel, then
        /// reacts to a terminal status; every action handler in this class calls it afterwards to
        /// show the result.
        /// </summary>
        private async Task PollOnce()
        {
            if (_pollInFlight || _closed) return;
            _pollInFlight = true;
            try
            {
                var state = await ApiHandler.LiveTradeStateAsync(_sessionId);
                // A null state leaves the last drawn offer and stage on screen; only the
                // connection pill changes.
                if (state == null)
                {
                    _pollFailures++;
                    if (_pollFailures >= PollFailuresBeforeGivingUp)
                    {
                        // On the fourth null in a row the state timer stops for good; nothing in
                        // this class restarts it.
                        SetConnPill("amber", "TRADE VANISHED");
                        _poll?.Stop();
                    }
                    else
                    {
                        SetConnPill("amber", "RECONNECTING");
                    }
                    return;
                }

                // Any successful response resets the streak, so failures must be consecutive to
                // give up.
                _pollFailures = 0;
                // The id comparison ignores case, and any user who is not side A is treated as
                // side B.
                _amSideA = string.Equals(state.UserAId, Session.Current.UserId, StringComparison.OrdinalIgnoreCase);
                long mySilver    = _amSideA ? state.SilverA : state.SilverB;
                long theirSilver = _amSideA ? state.SilverB : state.SilverA;
                var  myItems     = _amSideA ? state.ItemsA : state.ItemsB;
                var  theirItems  = _amSideA ? state.ItemsB : state.ItemsA;
                bool myLocked    = _amSideA ? state.LockedA : state.LockedB;
                bool theirLocked = _amSideA ? state.LockedB : state.LockedA;
                bool myAccepted  = _amSideA ? state.AcceptedA : state.AcceptedB;
                bool theirAccepted = _amSideA ? state.AcceptedB : state.AcceptedA;
                // The partner's nickname falls back to their user id, and then to "partner" if
                // both are empty.
                string partnerNick = _amSideA ? (state.NickB ?? state.UserBId) : (state.NickA ?? state.UserAId);
                _partnerName = string.IsNullOrEmpty(partnerNick) ? "partner" : partnerNick;

                TBTitle.Text = $"with {_partnerName}";
                TBMineHeader.Text = "Your offer";
                TBTheirHeader.Text = _partnerName;
                TBRevision.Text = $"rev {state.Revision}";

                // Unknown statuses, including "Pending", get an amber pill with the status
                // upper-cased, or an empty label when the status is null.
                if (state.Status == "Active") SetConnPill("green", "CONNECTED");
                else if (state.Status == "Cancelled" || state.Status == "Failed" || state.Status == "Expired")
                    SetConnPill("red", state.Status.ToUpperInvariant());
                else if (state.Status == "Completed") SetConnPill("green", "COMPLETED");
                else SetConnPill("amber", state.Status?.ToUpperInvariant() ?? "");

                Stage next;
                // Accepting outranks locking: myAccepted alone gives Accepting whatever the lock
                // flags say. For example, myLocked=true and theirLocked=false with no acceptances
                // gives MineLocked.
                if (state.Status == "Active")
                {
                    if (myAccepted && theirAccepted) next = Stage.Settling;
                    else if (myAccepted)             next = Stage.Accepting;
                    else if (myLocked && theirLocked) next = Stage.BothLocked;
                    else if (myLocked)               next = Stage.MineLocked;
                    else if (theirLocked)            next = Stage.TheirsLocked;
                    else                             next = Stage.Editing;
                }
                else next = _stage;

                // For non-Active statuses this re-applies the current stage, which also refreshes
                // the partner's name in the button and status text.
                ApplyStage(next);

                // Skipped while the box has keyboard focus, so a poll does not overwrite an amount
                // the user is still typing.
                if (!TBMineSilver.IsKeyboardFocused)
                    TBMineSilver.Text = mySilver.ToString("N0");
                TBTheirSilver.Text = FormatSilverPair(theirSilver);

                // Refresh offer lists.
                _mineOffer = (myItems ?? new List<LiveTradeItem>()).ToDictionary(i => (i.MainKey, i.SubKey), i => i.Quantity);
                // Per-row remove buttons show only while your own side is unlocked (Editing or
                // TheirsLocked).
                Visibility rowRemoveVisible = next == Stage.Editing || next == Stage.TheirsLocked ? Visibility.Visible : Visibility.Collapsed;
                // Tag encodes "main:sub", which BtnRemoveMineItem_Click splits back into keys.
                LVMine.ItemsSource = (myItems != null)
                    ? myItems.Select(i => new
                    {
                        MainKey = i.MainKey,
                        SubKey = i.SubKey,
                        Name = MarketItemNames.Lookup(i.MainKey),
                        QtyDisplay = "×" + i.Quantity.ToString("N0"),
                        Tag = i.MainKey.ToString() + ":" + i.SubKey.ToString(),
                        RemoveVisible = rowRemoveVisible
                    }).ToList()
                    : null;
                TBMineItemsLabel.Text = $"ITEMS IN OFFER · {myItems?.Count ?? 0}";

                // Partner rows carry no Tag or remove flag, so they are display-only.
                LVTheirs.ItemsSource = (theirItems != null)
                    ? theirItems.Select(i => new
                    {
                        MainKey = i.MainKey,
                        SubKey = i.SubKey,
                        Name = MarketItemNames.Lookup(i.MainKey),
                        QtyDisplay = "×" + i.Quantity.ToString("N0")
                    }).ToList()
                    : null;
                TBTheirItemsLabel.Text = $"ITEMS IN OFFER · {theirItems?.Count ?? 0}";

                // Refresh wallet view so the remaining counts reflect the offer.
                RebuildWalletView();

                // Stored before the terminal checks so a lock-in sends the latest revision drawn.
                _knownRevision = state.Revision;

                // Completion stops the state poll, reloads the wallet, then queues the dialog and
                // Close at Background priority so they run after this poll returns and clears
                // _pollInFlight.
                if (state.Status == "Completed" && !_executed)
                {
                    _executed = true;
                    TBOutcome.Text = "Trade complete!";
                    TBOutcome.Foreground = Res("GreenBright");
                    _poll?.Stop();
                    await RefreshWalletAsync();
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        ThemedDialog.Show(this, "Trade complete! Your items and silver have been swapped.",
                            "Trade complete", MessageBoxButton.OK, MessageBoxImage.Information);
                        Close();
                    }), DispatcherPriority.Background);
                }
                else if (state.Status == "Failed")
                {
                    // Failed, Cancelled and Expired all stop the state poll but leave the window
                    // open, showing the outcome text.
                    TBOutcome.Text = "Trade failed: " + (state.StatusReason ?? "unknown reason");
                    TBOutcome.Foreground = Res("RedBrush");
                    _poll?.Stop();
                }
                else if (state.Status == "Cancelled")
                {
                    TBOutcome.Text = "Trade cancelled: " + state.StatusReason;
                    TBOutcome.Foreground = Res("AmberBright");
                    _poll?.Stop();
                }
                else if (state.Status == "Expired")
                {
                    TBOutcome.Text = "Trade expired from inactivity.";
                    TBOutcome.Foreground = Res("AmberBright");
                    _poll?.Stop();
                }
            }
            catch (Exception ex) { Logger.Debug("LiveTrade poll failed: " + ex.Message); }
            finally { _pollInFlight = false; }
        }

        // Apply a stage's visual treatment to: lock chips, pills, status text, action button.
        private void ApplyStage(Stage stage)
        {
            // Kept so the drag handlers can re-apply the current look after a hover highlight.
            _stage = stage;
            // Bottom action button — same button, three states.
            switch (stage)
            {
                case Stage.Connecting:
                    // Tag "none" matches no branch in BtnLockIn_Click, and the button is disabled
                    // anyway.
                    SetStageButton(variant: "secondary", iconKey: null, label: $"CONNECTING…",
                                   action: "none", enabled: false);
                    break;
                case Stage.Editing:
                    SetStageButton("primary", "lock", "LOCK IN", "lock", true);
                    break;
                case Stage.MineLocked:
                    SetStageButton("secondary", "unlock", "UNLOCK", "unlock", true);
                    break;
                case Stage.TheirsLocked:
                    // TheirsLocked offers the same LOCK IN button as Editing; only the partner
                    // card and status text differ.
                    SetStageButton("primary", "lock", "LOCK IN", "lock", true);
                    break;
                case Stage.BothLocked:
                    SetStageButton("accept", "check", "ACCEPT TRADE", "accept", true);
                    break;
                case Stage.Accepting:
                    // The partner's name is read at call time, so it updates on the next
                    // ApplyStage after a poll.
                    SetStageButton("accept", null, $"WAITING FOR {_partnerName.ToUpperInvariant()}…",
                                   "none", false);
                    break;
                case Stage.Settling:
                    SetStageButton("accept", null, "FINISHING…", "none", false);
                    break;
            }

            // Your-offer card: editable until locked, becomes locked-gold afterwards.
            bool mineLocked = stage == Stage.MineLocked || stage == Stage.BothLocked ||
                              stage == Stage.Accepting   || stage == Stage.Settling;
            // These borders are also what MyOffer_DragEnter overrides and the drag handlers
            // restore by calling ApplyStage again.
            MyOfferDropTarget.Background  = mineLocked ? Res("LockedBg") : Res("White04");
            MyOfferDropTarget.BorderBrush = mineLocked ? Res("Gold55") : Res("StrokeSoft");
            if (mineLocked)
            {
                MinePill.Background = Res("GoldSoft");
                MinePill.BorderBrush = Res("Gold55");
                MinePillIcon.Stroke = Res("GoldBrush");
                // The locked path adds the final L16,11 segment that closes the shackle; the
                // unlocked geometry below omits it.
                MinePillIcon.Data = Geometry.Parse("M4,11 L20,11 L20,21 L4,21 Z M8,11 L8,7 A4,4 0 0 1 16,7 L16,11");
                TBMinePill.Text = "LOCKED";
                TBMinePill.Foreground = Res("GoldBrush");
            }
            else
            {
                MinePill.Background = Res("White04");
                MinePill.BorderBrush = Res("StrokeSoft");
                MinePillIcon.Stroke = Res("TextMuted");
                MinePillIcon.Data = Geometry.Parse("M4,11 L20,11 L20,21 L4,21 Z M8,11 L8,7 A4,4 0 0 1 16,7");
                TBMinePill.Text = "EDITABLE";
                TBMinePill.Foreground = Res("TextMuted");
            }

            // Their-offer card
            bool theirLocked = stage == Stage.TheirsLocked || stage == Stage.BothLocked ||
                               stage == Stage.Accepting    || stage == Stage.Settling;
            // Accepting and Settling show the partner card as locked even though those stages are
            // chosen from the accept flags alone.
            PartnerCard.Background  = theirLocked ? Res("LockedBg") : Res("White04");
            PartnerCard.BorderBrush = theirLocked ? Res("Gold55") : Res("StrokeSoft");
            if (theirLocked)
            {
                TheirPill.Background = Res("GoldSoft");
                TheirPill.BorderBrush = Res("Gold55");
                TheirPillIcon.Stroke = Res("GoldBrush");
                TheirPillIcon.Data = Geometry.Parse("M4,11 L20,11 L20,21 L4,21 Z M8,11 L8,7 A4,4 0 0 1 16,7 L16,11");
                TBTheirPill.Text = "LOCKED";
                TBTheirPill.Foreground = Res("GoldBrush");
            }
            else
            {
                TheirPill.Background = Res("White04");
                TheirPill.BorderBrush = Res("StrokeSoft");
                TheirPillIcon.Stroke = Res("TextMuted");
                TheirPillIcon.Data = Geometry.Parse("M4,11 L20,11 L20,21 L4,21 Z M8,11 L8,7 A4,4 0 0 1 16,7");
                TBTheirPill.Text = "EDITING";
                TBTheirPill.Foreground = Res("TextMuted");
            }

            // Their lock status text under their grid
            string partnerStatus;
            string partnerAccent;
            switch (stage)
            {
                // The partner line changes with the stage; only the gold stages use a semibold
                // weight.
                case Stage.Connecting:  partnerStatus = "Connecting to " + _partnerName + "…"; partnerAccent = "muted"; break;
                case Stage.Editing:     partnerStatus = _partnerName + " is editing…"; partnerAccent = "muted"; break;
                case Stage.MineLocked:  partnerStatus = "Waiting for " + _partnerName + " to lock in…"; partnerAccent = "muted"; break;
                case Stage.TheirsLocked:partnerStatus = _partnerName + " locked in. Lock yours to continue."; partnerAccent = "gold"; break;
                case Stage.BothLocked:  partnerStatus = _partnerName + " locked in. Click ACCEPT to finish."; partnerAccent = "gold"; break;
                case Stage.Accepting:   partnerStatus = _partnerName + " hasn't accepted yet…"; partnerAccent = "amber"; break;
                case Stage.Settling:
                // Settling shares the default branch, so any unlisted stage also reads as
                // "finishing".
                default:                partnerStatus = "Both accepted. Finishing trade…"; partnerAccent = "green"; break;
            }
            TBTheirLockStatus.Text = partnerStatus;
            TBTheirLockStatus.FontWeight = (partnerAccent == "gold") ? FontWeights.SemiBold : FontWeights.Normal;
            TBTheirLockStatus.Foreground = partnerAccent switch
            {
                "gold"  => Res("GoldBrush"),
                "amber" => Res("AmberBright"),
                "green" => Res("GreenBright"),
                _       => Res("TextMuted")
            };

            // Footer
            if (!_executed)
            {
                // Runs only before completion, so the "Trade complete!" text is kept; failure and
                // cancel texts are set in PollOnce after this call and therefore win.
                if (stage == Stage.BothLocked)
                {
                    FooterIcon.Visibility = Visibility.Visible;
                    FooterIcon.Stroke = Res("AmberBright");
                    TBOutcome.Text = "Both sides locked. Click ACCEPT to finish the trade.";
                    TBOutcome.Foreground = Res("AmberBright");
                }
                else
                {
                    FooterIcon.Visibility = Visibility.Collapsed;
                    TBOutcome.Text = "The trade completes when you both accept. Unlock to make changes.";
                    TBOutcome.Foreground = Res("TextFaint");
                }
            }
        }

        /// <summary>
        /// Builds a fresh Style on every call, based on a named base style; FindResource throws if
        /// that key is missing.
        /// </summary>
        private void SetStageButton(string variant, string iconKey, string label, string action, bool enabled)
        {
            // Re-style the action button via key lookup; the prebuilt styles are exposed as
            // named resources.
            Style s = variant switch
            {
                "accept"     => (Style)FindResource("QuaviliaButton.Accept"),
                "secondary"  => (Style)FindResource("QuaviliaButton.Secondary"),
                _            => (Style)FindResource("QuaviliaButton.Primary")
            };

            // Clone base style, override padding + content alignment to centered.
            var clone = new Style(typeof(Button), s);
            // These setters override the base style's padding, size and alignment so the label
            // centres in a full-width button.
            clone.Setters.Add(new Setter(Button.PaddingProperty, new Thickness(20, 12, 20, 12)));
            clone.Setters.Add(new Setter(Button.FontSizeProperty, 14.0));
            clone.Setters.Add(new Setter(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch));
            clone.Setters.Add(new Setter(Button.HorizontalContentAlignmentProperty, HorizontalAlignment.Center));

            BtnLockIn.Style = clone;
            // Tag carries the action string that BtnLockIn_Click reads; it is the only thing
            // linking the look of the button to what a click does.
            BtnLockIn.Tag = action;
            BtnLockIn.IsEnabled = enabled;

            if (string.IsNullOrEmpty(iconKey))
                StageBtnIcon.Visibility = Visibility.Collapsed;
            else
            {
                StageBtnIcon.Visibility = Visibility.Visible;
                // Non-secondary variants use a fixed dark brush for the icon and label, built in
                // code rather than looked up.
                StageBtnIcon.Stroke = variant == "secondary" ? Res("TextMain") : new SolidColorBrush(Color.FromRgb(14,20,24));
                // An unknown icon key keeps whatever geometry the icon already had.
                StageBtnIcon.Data = iconKey switch
                {
                    "lock"   => Geometry.Parse("M4,11 L20,11 L20,21 L4,21 Z M8,11 L8,7 A4,4 0 0 1 16,7 L16,11"),
                    "unlock" => Geometry.Parse("M4,11 L20,11 L20,21 L4,21 Z M8,11 L8,7 A4,4 0 0 1 16,7"),
                    "check"  => Geometry.Parse("M5,12 L10,17 L20,7"),
                    _        => StageBtnIcon.Data
                };
            }

            TBStageBtnLabel.Text = label;
            TBStageBtnLabel.Foreground = variant == "secondary" ? Res("TextMain") : new SolidColorBrush(Color.FromRgb(14,20,24));
        }

        /// <summary>
        /// Maps a tone name to background, border and dot brushes; any unlisted tone gets the
        /// neutral set.
        /// </summary>
        private void SetConnPill(string tone, string label)
        {
            Brush bg, border, fill;
            switch (tone)
            {
                case "green": bg = Res("GreenSoft"); border = Res("Green55"); fill = Res("GreenBright"); break;
                case "amber": bg = Res("AmberSoft"); border = Res("Amber55"); fill = Res("AmberBright"); break;
                case "red":   bg = Res("RedSoft");   border = Res("Red55");   fill = Res("RedBrush");     break;
                default:      bg = Res("White04");   border = Res("StrokeSoft"); fill = Res("TextMuted"); break;
            }
            ConnPill.Background = bg;
            ConnPill.BorderBrush = border;
            ConnDot.Fill = fill;
            TBStatus.Text = label;
            TBStatus.Foreground = fill;
        }

        // ---------- wallet ----------

        private async Task RefreshWalletAsync()
        {
            try
            {
                // The ban list RebuildWalletView filters by; loaded again once stale.
                await TradeRules.EnsureLoadedAsync();
                var w = await ApiHandler.MarketMyWalletAsync();
                // An unlinked game account or null response empties the cached wallet and rebuilds
                // the list so stale rows disappear.
                if (w == null || !w.GameLinked)
                {
                    _wallet = new List<WalletRow>();
                    TBWalletSilver.Text = "—";
                    TBWalletStatus.Text = "not linked";
                    RebuildWalletView();
                    return;
                }
                TBWalletSilver.Text = AmountParse.Format(w.Silver);
                // Icon and name are resolved once per refresh and reused by RebuildWalletView and
                // the quantity dialog.
                _wallet = (w.Items ?? new List<MyWalletItem>()).Select(i => new WalletRow
                {
                    MainKey = i.MainKey,
                    SubKey  = i.SubKey,
                    Count   = i.Count,
                    Icon    = LauncherAssets.GetIcon(i.MainKey),
                    Name    = MarketItemNames.Lookup(i.MainKey)
                }).ToList();
                TBWalletStatus.Text = _wallet.Count > 0 ? "Drag any item onto your offer →" : "wallet empty";
                RebuildWalletView();
            }
            catch (Exception ex)
            {
                // On failure the previous _wallet is kept and only the status text changes.
                Logger.Warn("LiveTrade wallet refresh failed", ex);
                TBWalletStatus.Text = "Couldn't load wallet";
            }
        }

        private async void BtnRefreshWallet_Click(object sender, RoutedEventArgs e) => await RefreshWalletAsync();

        /// <summary>
        /// Joins the wallet with _mineOffer to show what is still unplaced. For example, a stack of
        /// 10 with 3 in the offer shows "×7 / 10"; with all 10 placed the row is hidden.
        /// </summary>
        private void RebuildWalletView()
        {
            string q = (TBWalletSearch.Text ?? "").Trim();
            var rows = _wallet
                .Select(r =>
                {
                    _mineOffer.TryGetValue((r.MainKey, r.SubKey), out long inOffer);
                    long remaining = r.Count - inOffer;   // what you can still add
                    return new
                    {
                        Source     = r,
                        r.MainKey, r.SubKey, r.Name,
                        Remaining  = remaining,
                        // "×remaining / total", shown under the name.
                        RemainingDisplay = "×" + remaining.ToString("N0") + " / " + r.Count.ToString("N0")
                    };
                })
                .Where(x => x.Remaining > 0)
                .Where(x => !TradeRules.IsBanned(x.MainKey))
                .Where(x => q.Length == 0 || x.Name.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0)
                .OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
            LVWallet.ItemsSource = rows;
        }

        private void TBWalletSearch_TextChanged(object sender, TextChangedEventArgs e) => RebuildWalletView();

        // Sends the typed silver amount as your side's offer.
        private async void BtnSetMineSilver_Click(object sender, RoutedEventArgs e)
        {
            // Zero passes this check, so a zero amount is sent to the server.
            if (!AmountParse.TryParse(TBMineSilver.Text, out long amt) || amt < 0)
            {
                ThemedDialog.Show("Enter a positive silver amount (try '1b' or '500m').");
                return;
            }
            var r = await ApiHandler.LiveTradeSetSilverAsync(_sessionId, amt);
            if (!r.Success) ThemedDialog.Show(r.Message ?? "Couldn't update silver.");
            // Polls straight away so the field and the stage reflect what the server stored.
            await PollOnce();
        }

        // ---------- drag/drop ----------

        private void LVWallet_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Both this and the move handler measure with GetPosition(null), so the two points
            // share one coordinate space.
            _dragStartPoint = e.GetPosition(null);
            _dragArmed = false;
            _dragRow = null;
            if (e.OriginalSource is DependencyObject src)
            {
                // The click may hit a text block or image inside the row, so this walks up to the
                // containing ListViewItem.
                var lvi = FindAncestor<ListViewItem>(src);
                if (lvi?.DataContext != null)
                {
                    // Our DataContext is an anonymous type wrapping `Source`.
                    var ctx = lvi.DataContext;
                    try
                    {
                        // Reads Source from the anonymous row built in RebuildWalletView; if the
                        // cast or member lookup fails, the drag stays unarmed.
                        _dragRow = (WalletRow)((dynamic)ctx).Source;
                        _dragArmed = true;
                    }
                    catch { }
                }
            }
        }

        private void LVWallet_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (!_dragArmed || _dragRow == null || e.LeftButton != MouseButtonState.Pressed) return;
            var pos = e.GetPosition(null);
            // Both axes still inside the system thresholds means a click, not a drag.
            if (Math.Abs(pos.X - _dragStartPoint.X) < SystemParameters.MinimumHorizontalDragDistance
             && Math.Abs(pos.Y - _dragStartPoint.Y) < SystemParameters.MinimumVerticalDragDistance) return;

            // Disarmed before DoDragDrop, which blocks until the drop ends, so a single press
            // starts only one drag.
            _dragArmed = false;
            try
            {
                // The format name "LiveTradeWalletRow" must match the checks in the drop handlers.
                DragDrop.DoDragDrop(LVWallet, new DataObject("LiveTradeWalletRow", _dragRow), DragDropEffects.Copy);
            }
            catch (Exception ex) { Logger.Debug("DoDragDrop failed: " + ex.Message); }
        }

        private void MyOffer_DragEnter(object sender, DragEventArgs e)
        {
            // Any data without that format is refused; the gold border shows as soon as a drag
            // enters, whatever it carries.
            e.Effects = e.Data.GetDataPresent("LiveTradeWalletRow") ? DragDropEffects.Copy : DragDropEffects.None;
            MyOfferDropTarget.BorderBrush = Res("GoldBrush");
            e.Handled = true;
        }
        private void MyOffer_DragOver(object sender, DragEventArgs e)
        {
            e.Effects = e.Data.GetDataPresent("LiveTradeWalletRow") ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }
        private void MyOffer_DragLeave(object sender, DragEventArgs e)
        {
            // Re-apply the post-stage border so hover doesn't leave stale "drop here" color.
            ApplyStage(_stage);
        }
        private async void MyOffer_Drop(object sender, DragEventArgs e)
        {
            // Restores the border before the format checks, so a refused drop also clears the
            // highlight.
            ApplyStage(_stage); // restore border
            if (!e.Data.GetDataPresent("LiveTradeWalletRow")) return;
            if (e.Data.GetData("LiveTradeWalletRow") is not WalletRow row) return;

            // How many of this stack are still unplaced; ask for a quantity when more than one.
            _mineOffer.TryGetValue((row.MainKey, row.SubKey), out long inOffer);
            // For example, a stack of 5 with 2 already offered leaves 3 to place.
            long remaining = row.Count - inOffer;   // what's still in your wallet, unplaced
            if (remaining <= 0) return;  // entire stack already in the offer

            // Single item left → no prompt, just place it.
            long typed;
            if (remaining == 1) typed = 1;
            else
            {
                // The dialog's maximum is the unplaced remainder and it starts at 1, since
                // remaining is at least 2 here.
                var dlg = new QuantityDialog(row.Name, row.Icon, remaining, remaining > 1 ? 1 : remaining) { Owner = this };
                if (!dlg.ShowDialog().GetValueOrDefault()) return;
                typed = dlg.SelectedQuantity;
                if (typed < 1) return;
            }

            // Sends the total the offer should hold, not a delta, as the remove button's 0 shows;
            // for example, inOffer 3 plus typed 5 on a stack of 6 is capped to 6.
            long newQty = Math.Min(inOffer + typed, row.Count);
            var r = await ApiHandler.LiveTradeSetItemAsync(_sessionId, row.MainKey, row.SubKey, newQty);
            if (!r.Success) { ThemedDialog.Show(r.Message ?? "Failed to add item."); return; }
            await PollOnce();
        }

        private async void BtnRemoveMineItem_Click(object sender, RoutedEventArgs e)
        {
            // The Tag is the "main:sub" string set on each offer row in PollOnce; any other shape
            // is ignored.
            if ((sender as FrameworkElement)?.Tag is not string tag) return;
            var parts = tag.Split(':');
            if (parts.Length != 2 || !int.TryParse(parts[0], out int main) || !int.TryParse(parts[1], out int sub)) return;
            // A quantity of 0 takes the item out of the offer entirely.
            var r = await ApiHandler.LiveTradeSetItemAsync(_sessionId, main, sub, 0);
            if (!r.Success) ThemedDialog.Show(r.Message ?? "Failed.");
            await PollOnce();
        }

        // ---------- bottom action button: lock / unlock / accept ----------

        private async void BtnLockIn_Click(object sender, RoutedEventArgs e)
        {
            // An untagged button falls back to "lock".
            string action = BtnLockIn.Tag as string ?? "lock";
            // Re-enabled only through ApplyStage when the poll in the finally block succeeds; if
            // that poll is skipped or fails, the next timer tick does it.
            BtnLockIn.IsEnabled = false;
            try
            {
                if (action == "lock")
                {
                    // Sends the revision drawn by the last successful poll.
                    var r = await ApiHandler.LiveTradeLockInAsync(_sessionId, _knownRevision);
                    if (r == null || !r.Success)
                    {
                        ThemedDialog.Show(r?.Message ?? "Lock-in failed.");
                        return;
                    }
                }
                else if (action == "unlock")
                {
                    var r = await ApiHandler.LiveTradeUnlockAsync(_sessionId);
                    if (!r.Success)
                    {
                        ThemedDialog.Show(r.Message ?? "Unlock failed.");
                        return;
                    }
                }
                else if (action == "accept")
                {
                    await BtnAccept_Click_Inner();
                }
            }
            finally
            {
                // Runs on the early returns too, so the stage and button are redrawn after a
                // failure as well.
                await PollOnce();
            }
        }

        private async Task BtnAccept_Click_Inner()
        {
            // A null response is treated as a failure, like a rejected one.
            var r = await ApiHandler.LiveTradeConfirmAsync(_sessionId);
            if (r == null || !r.Success) ThemedDialog.Show(r?.Message ?? "Accept failed.");
        }

        private async void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // The cancel result is not checked; the following poll shows the resulting status.
            if (ThemedDialog.Show("Cancel this trade?", "Cancel", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
            await ApiHandler.LiveTradeCancelAsync(_sessionId, "User cancelled.");
            await PollOnce();
        }

        // ✕ Close — while Active/Pending (invited): ask to cancel the in-flight session. Otherwise
        // just close the window.
        private async void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            // A fresh fetch decides whether to warn; if it returns null, the window closes without
            // cancelling.
            var state = await ApiHandler.LiveTradeStateAsync(_sessionId);
            if (state != null && (state.Status == "Active" || state.Status == "Pending"))
            {
                if (ThemedDialog.Show("Closing will cancel this trade. Continue?", "Close", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
                await ApiHandler.LiveTradeCancelAsync(_sessionId, "Window closed.");
            }
            Close();
        }

        // ---------- helpers ----------

        // "150,000  (150k)" when the raw digits and our short-form display differ;
        // just "150,000" when they don't (e.g. small amounts). Lets the user verify
        // exactly what they're trading without losing the at-a-glance short form.
        private static string FormatSilverPair(long v)
        {
            // Returns the grouped digits alone when AmountParse.Format yields the same text,
            // otherwise both forms.
            string raw = v.ToString("N0");
            string shown = AmountParse.Format(v);
            return raw == shown ? raw : raw + "  (" + shown + ")";
        }

        /// <summary>
        /// Returns d itself when it is already a T, and null when the walk reaches the root without
        /// finding one.
        /// </summary>
        private static T FindAncestor<T>(DependencyObject d) where T : DependencyObject
        {
            while (d != null && !(d is T)) d = VisualTreeHelper.GetParent(d);
            return d as T;
        }

        private Brush Res(string key)
        {
            return ResourceLookup.Brush(this, key);
        }

        /// <summary>
        /// One wallet stack per (MainKey, SubKey) as the server reports it, with the icon and name
        /// resolved when the wallet is refreshed.
        /// </summary>
        private sealed class WalletRow
        {
            public int    MainKey { get; set; }
            public int    SubKey  { get; set; }
            public long   Count   { get; set; }
            public string Name    { get; set; }
            public System.Windows.Media.Imaging.BitmapSource Icon { get; set; }
        }
    }
}
