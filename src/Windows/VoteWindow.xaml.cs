/*
 * Lists vote sites from the server, opens a site's vote page on click, then polls the server until
 * it reports an outcome for that click. LoadAsync builds one card per site on the first answer;
 * later polls reuse the cards and only refresh each Row's server data. A one-second timer drives
 * OnTickAsync, which redraws countdowns and decides when the next poll is due, faster while any
 * row waits. Each Row ties a site's data to its button, its status text and the waiting state set
 * by Vote. The _fetching flag keeps polls from overlapping, and RewardArrived records a confirmed
 * reward for whoever opened the window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Quavilia.Libs;
using static Quavilia.Libs.Newton;

namespace Quavilia.Windows
{
    /// <summary>
    /// The launcher's vote page: the vote sites and what each one rewards.
    /// The server owns the schedule. This just opens the vote address and asks the server what
    /// came of it, which keeps this page true for every player: whether the current wait has
    /// elapsed, and whether the cash actually arrived. It speaks of waiting only while it really
    /// is waiting, instead of promising a reward it cannot confirm.
    /// </summary>
    public partial class VoteWindow : Window
    {
        /// <summary>
        /// How long a clicked row waits for the server to report an outcome before it stops waiting
        /// and shows a no-confirmation note.
        /// </summary>
        private static readonly TimeSpan WaitLimit = TimeSpan.FromMinutes(5);
        private static readonly TimeSpan FastPoll = TimeSpan.FromSeconds(8);
        private static readonly TimeSpan SlowPoll = TimeSpan.FromSeconds(60);
        private const string DefaultFooterNote = "Rewards arrive a few minutes after you vote.";

        /// <summary>
        /// Keys that differ only in case map to the same row, both here and in the sameness check.
        /// </summary>
        private readonly Dictionary<string, Row> _rows = new Dictionary<string, Row>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The timer runs on the UI thread, so handlers can touch controls directly.
        /// </summary>
        private readonly DispatcherTimer _tick = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        /// <summary>
        /// Set while a fetch is in flight, so a tick that lands during a slow fetch returns at once
        /// instead of starting a second request.
        /// </summary>
        private bool _fetching;
        /// <summary>
        /// The time the last fetch started. Vote moves it back to bring the next poll forward.
        /// </summary>
        private DateTime _lastFetch = DateTime.MinValue;

        /// <summary>Set once during this session when a reward turns out to have been delivered.</summary>
        public bool RewardArrived { get; private set; }

        public VoteWindow()
        {
            InitializeComponent();
            // DispatcherTimer does not wait for an async handler. The _fetching guard in LoadAsync
            // is what stops ticks from stacking requests.
            _tick.Tick += async (_, __) => await OnTickAsync();
            // The timer starts only after the first load finishes, so no tick runs against an
            // empty row set. Closed stops it, so polling ends with the window.
            Loaded += async (_, __) => { await LoadAsync(initial: true); _tick.Start(); };
            Closed += (_, __) => _tick.Stop();
        }

        /// <summary>
        /// Asks the server for its list. <paramref name="initial"/> draws the rows (a placeholder
        /// until the first answer lands). Later polls keep the same rows and just refresh their
        /// timers and outcome, so a countdown doesn't lose its place on every poll.
        /// </summary>
        private async Task LoadAsync(bool initial)
        {
            if (_fetching) return;
            _fetching = true;
            // Stamped when the request goes out, not when it returns, so the poll interval counts
            // from the request.
            _lastFetch = DateTime.Now;
            try
            {
                if (initial)
                {
                    SiteHost.Children.Clear();
                    SiteHost.Children.Add(Note("Loading vote sites…"));
                    // Item names are loaded before any row is built so RewardText can name reward
                    // items. A failure here is ignored and the list still loads.
                    try { await MarketItemNames.EnsureLoadedAsync(); } catch { }
                }

                VoteSitesResponse resp;
                try { resp = await ApiHandler.VoteSitesAsync(); }
                catch (Exception ex) { Logger.Warn("Vote sites fetch threw", ex); resp = null; }

                // On a later poll, a failed fetch leaves the existing rows and countdowns as they
                // are. Only the first load swaps the placeholder for an error note.
                if (resp == null)
                {
                    if (initial)
                    {
                        SiteHost.Children.Clear();
                        SiteHost.Children.Add(Note("Couldn't reach the server to load the vote sites. Check your connection and try again."));
                    }
                    return;
                }

                if (!resp.CanVote || resp.Sites == null || resp.Sites.Count == 0)
                {
                    // Emptying _rows means the next answer that has sites fails the sameness check
                    // and rebuilds every card.
                    _rows.Clear();
                    SiteHost.Children.Clear();
                    SiteHost.Children.Add(Note(string.IsNullOrWhiteSpace(resp.Message)
                        ? "There's nothing to vote on right now."
                        : resp.Message));
                    return;
                }

                // A server message replaces the footer. Without one, the footer goes back to the
                // default text.
                TBFooterNote.Text = string.IsNullOrWhiteSpace(resp.Message) ? DefaultFooterNote : resp.Message;

                // If the site list differs from the remembered rows (or this is a blank start),
                // those rows don't belong here and we rebuild. Otherwise we reuse them.
                var same = resp.Sites.Count == _rows.Count && resp.Sites.All(s => _rows.ContainsKey(s.Key));
                // Adding or removing a site, or keeping the count with a different key, rebuilds
                // all cards. The same keys in any order keep the cards.
                if (!same)
                {
                    // A countdown already running in this session is worth more than what the
                    // last fetch said. Keep it across a rebuild rather than flashing "Vote" back.
                    var waiting = _rows.Values.Where(x => x.WaitingSince.HasValue)
                          .ToDictionary(x => x.Site.Key, x => (x.WaitingSince, x.OutcomeAtWhenClicked), StringComparer.OrdinalIgnoreCase);

                    _rows.Clear();
                    SiteHost.Children.Clear();
                    var first = true;
                    foreach (var site in resp.Sites)
                    {
                        var row = new Row();
                        // Carries over the click time and the outcome stamp, so the rebuilt row
                        // keeps waiting for the same round.
                        if (waiting.TryGetValue(site.Key, out var kept))
                        {
                            row.WaitingSince = kept.WaitingSince;
                            row.OutcomeAtWhenClicked = kept.OutcomeAtWhenClicked;
                        }
                        SiteHost.Children.Add(BuildRow(row, site, first));
                        _rows[site.Key] = row;
                        first = false;
                    }
                }

                // Feed in the fresh status and restart each row's countdown from now.
                var now = DateTime.Now;
                foreach (var site in resp.Sites)
                {
                    var row = _rows[site.Key];
                    row.Site = site;
                    // FetchedAt is the baseline that Render subtracts from WaitSeconds, so the
                    // countdown restarts from the server's latest figure.
                    row.FetchedAt = now;

                    // An outcome this page was waiting on has landed; without this the row would
                    // sit on "waiting for confirmation" even though it is already settled.
                    if (row.WaitingSince.HasValue
                        && site.LastOutcomeAt is DateTime at
                        && at != row.OutcomeAtWhenClicked)
                    {
                        // The server has recorded a new outcome when the stamp differs from the
                        // one seen at click time; any stamp counts as new when none existed then.
                        // An unchanged stamp is the old result, and the row keeps waiting.
                        row.WaitingSince = null;

                        // Only a "Rewarded" outcome sets RewardArrived and plays the sound. Any
                        // other new outcome just ends the wait, and Render shows its text.
                        if (string.Equals(site.LastOutcome, "Rewarded", StringComparison.OrdinalIgnoreCase))
                        {
                            RewardArrived = true;
                            NotificationSound.Play();
                        }
                    }

                    Render(row);
                }
            }
            finally { _fetching = false; }
        }

        /// <summary>Count down every button; poll the server when it's due.</summary>
        private async Task OnTickAsync()
        {
            var now = DateTime.Now;

            // Waiting on a reward to show up. After WaitLimit the row stops waiting and says so;
            // while any row still waits, the server is polled more often.
            var anyWaiting = false;
            foreach (var row in _rows.Values)
            {
                // A row clicked 301 seconds ago is past the five-minute limit and stops waiting on
                // this tick.
                if (row.WaitingSince is DateTime since && now - since > WaitLimit)
                {
                    row.WaitingSince = null;
                    row.Status.Text = $"No confirmation from {row.Site.Name} yet. Your reward will arrive once it confirms.";
                    row.Status.Foreground = Res("Text4");
                    continue;
                }
                anyWaiting |= row.WaitingSince.HasValue;
                // Waiting rows are not redrawn because their text doesn't change with time. Every
                // other row is redrawn so its countdown moves each second.
                if (!row.WaitingSince.HasValue) Render(row);
            }

            // With no row waiting, a poll starts once 60 seconds have passed since the last one.
            // With a row waiting, it starts after 8.
            if (now - _lastFetch >= (anyWaiting ? FastPoll : SlowPoll))
                await LoadAsync(initial: false);
        }

        /// <summary>
        /// One site: its name and reward on the left, a vote button on the right showing
        /// whether it's ready or how long until it is. Themed as a flat bordered card.
        /// </summary>
        private Border BuildRow(Row row, VoteSite s, bool isFirst)
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var left = new StackPanel();
            left.Children.Add(new TextBlock
            {
                Text = s.Name,
                Foreground = Res("TextMain"),
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
            });
            left.Children.Add(new TextBlock
            {
                Text = RewardText(s),
                Foreground = Res("GoldBrush"),
                FontFamily = new FontFamily("Consolas"),
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 3, 0, 0),
            });
            // Status and Button are stored on the Row so Render and OnTickAsync can update this
            // card later without rebuilding it.
            row.Status = new TextBlock
            {
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 5, 0, 0),
            };
            left.Children.Add(row.Status);
            Grid.SetColumn(left, 0);
            grid.Children.Add(left);

            // The handler captures the Row, not the site, so a click always uses the site data the
            // latest poll wrote into it.
            row.Button = new Button
            {
                Style = (Style)Application.Current.FindResource("QuaviliaButton.Primary"),
                MinWidth = 104,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(14, 0, 0, 0),
                Cursor = Cursors.Hand,
            }.WithClick((_, __) => Vote(row));
            Grid.SetColumn(row.Button, 1);
            grid.Children.Add(row.Button);

            return new Border
            {
                Background = Res("White04"),
                BorderBrush = Res("White06"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(14, 11, 14, 11),
                Margin = new Thickness(0, isFirst ? 0 : 8, 0, 0),
                Child = grid,
            };
        }

        /// <summary>Redraws one button and its status for "now", reading the server's numbers.</summary>
        private void Render(Row row)
        {
            var s = row.Site;
            if (s == null || row.Button == null) return;

            // Seconds left is the server's WaitSeconds minus the whole seconds since that reply,
            // floored at zero. For example, WaitSeconds 125 fetched 5 seconds ago gives 120, shown
            // as "2m 00s".
            var left = Math.Max(0, s.WaitSeconds - (int)(DateTime.Now - row.FetchedAt).TotalSeconds);

            // While waiting, the button stays enabled as "Open again" so the page can be reopened.
            // Vote keeps the first click time, so reopening does not restart the wait.
            if (row.WaitingSince.HasValue)
            {
                row.Button.IsEnabled = true;
                row.Button.Content = "Open again";
                row.Status.Text = $"Waiting for {s.Name} to confirm your vote…";
                row.Status.Foreground = Res("GoldBrush");
                return;
            }

            // A "Rewarded" outcome is shown only while its cooldown still runs. Any other outcome
            // shows for an hour after LastOutcomeAt, compared in UTC. Both need non-blank outcome
            // text.
            var rewarded = string.Equals(s.LastOutcome, "Rewarded", StringComparison.OrdinalIgnoreCase);

            // The last outcome is shown: a reward for as long as its cooldown runs, anything
            // else for an hour after it happened.
            var acknowledge = s.LastOutcomeAt.HasValue
                && !string.IsNullOrWhiteSpace(s.LastOutcomeText)
                && (rewarded
                    ? left > 0
                    : DateTime.UtcNow - s.LastOutcomeAt.Value.ToUniversalTime() < TimeSpan.FromHours(1));

            if (left > 0)
            {
                row.Button.IsEnabled = false;
                row.Button.Content = FormatWait(left);
                // A recent non-reward outcome replaces the countdown text. A recent reward is
                // followed by the countdown, as in the outcome text plus "Next reward in 2m 00s.".
                // Otherwise only the countdown shows.
                row.Status.Text = acknowledge && !rewarded
                    ? s.LastOutcomeText
                    : (rewarded && acknowledge ? s.LastOutcomeText + "  " : "") + $"Next reward in {FormatWait(left)}.";
                // Green follows a "Rewarded" last outcome even when its text isn't shown.
                row.Status.Foreground = rewarded ? Res("GreenBright") : Res("Text4");
                return;
            }

            row.Button.IsEnabled = true;
            row.Button.Content = "Vote";

            // Once the cooldown is over, a non-reward outcome from the last hour stays visible in
            // amber next to an enabled button.
            if (acknowledge && !rewarded)
            {
                row.Status.Text = s.LastOutcomeText;
                row.Status.Foreground = Res("AmberBright");
                return;
            }

            row.Status.Text = "Ready to vote.";
            row.Status.Foreground = Res("Text4");
        }

        private void Vote(Row row)
        {
            var s = row.Site;
            var url = s?.Url;
            // Only absolute http or https links are opened. Anything else, including a row with no
            // site, shows a warning and leaves the row's state as it was.
            if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out var uri)
                || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
            {
                ThemedDialog.Show("This site's vote link isn't set up correctly. Let an admin know.",
                                  "Vote", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Logger.Warn("Couldn't open the vote link", ex);
                // The copy is a fallback and its own failure is ignored. The row is marked waiting
                // below either way.
                try { Clipboard.SetText(uri.AbsoluteUri); } catch { }
                ThemedDialog.Show("Couldn't open your browser. The vote link has been copied: paste it into your browser to vote.",
                                  "Vote", MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            // We don't know yet whether it really counts. The site needs a few seconds to record
            // it, and the trip out and back may not count at all. Ask again shortly.
            if (!row.WaitingSince.HasValue)
            {
                // A repeat click while already waiting keeps the first click time and stamp, so
                // the five-minute limit is not reset.
                row.WaitingSince = DateTime.Now;
                // Remembering the outcome stamp from before the vote lets LoadAsync tell a new
                // outcome from the one already on record.
                row.OutcomeAtWhenClicked = row.Site.LastOutcomeAt;
            }
            Render(row);
            // Moves the last fetch back by SlowPoll minus FastPoll, which is 52 seconds. The row
            // now waits, so the next tick compares against FastPoll, which 52 seconds already
            // passes, and a poll starts within about a second.
            _lastFetch = DateTime.Now - SlowPoll + FastPoll;
        }

        /// <summary>
        /// RewardCash 500 with no item and CooldownHours 12 gives "500 cash  ·  every 12 h". With
        /// neither cash nor an item, it reads "Reward  ·  every 12 h".
        /// </summary>
        private static string RewardText(VoteSite s)
        {
            var parts = new List<string>();
            if (s.RewardCash > 0) parts.Add($"{s.RewardCash:N0} cash");
            // An item count below 1 is shown as ×1.
            if (s.RewardItemKey > 0) parts.Add($"{MarketItemNames.Lookup((int)s.RewardItemKey)} ×{Math.Max(1, s.RewardItemCount):N0}");
            return (parts.Count == 0 ? "Reward" : string.Join("  +  ", parts)) + $"  ·  every {s.CooldownHours} h";
        }

        private static string FormatWait(int seconds)
        {
            // Hours drop the seconds. 3725 gives "1h 02m", 125 gives "2m 05s" and 45 gives "45s".
            if (seconds >= 3600) return $"{seconds / 3600}h {seconds % 3600 / 60:00}m";
            if (seconds >= 60) return $"{seconds / 60}m {seconds % 60:00}s";
            return $"{seconds}s";
        }

        private static Brush Res(string key) => (Brush)Application.Current.FindResource(key);

        private TextBlock Note(string text) => new TextBlock
        {
            Text = text,
            Foreground = Res("Text4"),
            FontSize = 12,
            LineHeight = 19,
            TextWrapping = TextWrapping.Wrap,
        };

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
            => VisualTreeUtil.TitleBarDrag(this, e);

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

        /// <summary>A site's button, how it is drawn, and whether there is a countdown in flight.</summary>
        private sealed class Row
        {
            /// <summary>
            /// Replaced on every successful poll. Render reads all its timing and outcome data from
            /// here.
            /// </summary>
            public VoteSite Site;
            public DateTime FetchedAt;
            /// <summary>
            /// Set by a click and cleared when a new outcome arrives or WaitLimit passes. While it
            /// is set, the row shows the waiting text.
            /// </summary>
            public DateTime? WaitingSince;
            /// <summary>The outcome stamp seen when the vote was clicked, to tell this round's outcome from a stale one.</summary>
            public DateTime? OutcomeAtWhenClicked;
            public Button Button;
            public TextBlock Status;
        }
    }
}
