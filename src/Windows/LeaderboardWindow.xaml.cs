/*
 * Drives a leaderboard window that fetches a ranked page for one category and period from the API
 * and draws it in this window's panels. The `Cats` table fixes the sidebar order, the group
 * headers and each category's formatting. `BuildNav` turns that table into buttons, and
 * `ApplyCategory` restyles them and locks the period switch. `RefreshAsync` stores the newest
 * payload in `_payload`, and `Render` draws from that field plus the local search text, so
 * searching never refetches. A sequence counter drops replies that a newer request has superseded,
 * and a 20-second timer keeps the "updated … ago" status current.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Net.Http;
using Newtonsoft.Json.Linq;

using Quavilia.Libs;
using static Quavilia.Libs.Newton;

namespace Quavilia.Windows
{
    public partial class LeaderboardWindow : Window
    {
        // Per-category presentation. Order = sidebar order. Group + Icon +
        // MetricLabel + MetricBrush drive the header/cells; Format says how
        // to render the raw value.
        private sealed class CatCfg
        {
            /// <summary>
            /// Defaults describe a plain Combat category; table entries set only the fields that
            /// differ from these.
            /// </summary>
            public string Group = "Combat", Icon = "M12,4 A8,8 0 1 1 12,20 A8,8 0 1 1 12,4 Z", Title = "", MetricLabel = "";
            /// <summary>
            /// Resource key looked up through `Res` for the metric column and value text, not a
            /// brush object, so theme resources supply the colour.
            /// </summary>
            public string MetricBrushKey = "GoldBrush";
            /// <summary>
            /// When false, `ApplyCategory` disables the today, week and month segments and forces
            /// the period back to "alltime".
            /// </summary>
            public bool PeriodsAllowed = true;
            /// <summary>
            /// Read by `FormatValue` and `SetMetric`; any string not listed falls through to the
            /// plain "N0" integer format.
            /// </summary>
            public string FormatKind = "int"; // int | kd | playtime | silver
        }
        /// <summary>
        /// Categories sharing a Group must stay next to each other, because `BuildNav` writes a
        /// header each time the group differs from the previous entry's.
        /// </summary>
        private static readonly (string Key, CatCfg Cfg)[] Cats = new[]
        {
            ("kills", new CatCfg { Icon = "M14,4 L20,10 L11,19 L8,18 L7,15 L16,6 Z M5,19 L9,23", Title = "Kills", MetricLabel = "KILLS" }),
            ("streaks", new CatCfg { Icon = "M12,2 C12,6 8,7 8,11 C8,13 9,15 12,15 C15,15 16,13 16,11 C16,9 14,7 14,5 M9,14 C9,17 12,21 12,21 C12,21 15,17 15,14", Title = "Kill Streaks", MetricLabel = "STREAK", MetricBrushKey = "RedBrush" }),
            ("kd", new CatCfg { Icon = "M8,4 L16,4 L16,8 C16,11 14,13 12,13 C10,13 8,11 8,8 Z M9,13 L9,16 L15,16 L15,13 M7,19 L17,19 L17,21 L7,21 Z", Title = "K/D", MetricLabel = "K/D",
                PeriodsAllowed = false, FormatKind = "kd" }),
            ("deaths", new CatCfg { Icon = "M12,4 A6,6 0 0 1 12,16 A6,6 0 0 1 12,4 Z M9,9 L9.5,9.5 M14.5,9 L15,9.5 M8,14 L16,14 M10,17 L10,21 M14,17 L14,21", Title = "Deaths", MetricLabel = "DEATHS", MetricBrushKey = "RedBrush" }),
            ("gearscore", new CatCfg { Icon = "M12,2 L20,5 L20,12 C20,17 16,21 12,22 C8,21 4,17 4,12 L4,5 Z", Title = "Gear Score", MetricLabel = "GEAR SCORE",
                PeriodsAllowed = false }),
            ("monsters", new CatCfg { Icon = "M12,4 A8,8 0 1 1 12,20 A8,8 0 1 1 12,4 Z M12,8 A4,4 0 1 1 12,16 A4,4 0 1 1 12,8 Z M12,11.5 L12,12.5", Title = "Monsters Killed", MetricLabel = "MONSTERS", MetricBrushKey = "RedBrush" }),
            ("bosses", new CatCfg { Icon = "M4,18 L6,8 L10,12 L12,6 L14,12 L18,8 L20,18 Z", Title = "World Bosses", MetricLabel = "BOSSES", MetricBrushKey = "RedBrush" }),
            ("level", new CatCfg { Group = "Progress", Icon = "M12,20 L12,5 M6,11 L12,5 L18,11", Title = "Level", MetricLabel = "LEVEL", MetricBrushKey = "TextMain",
                PeriodsAllowed = false }),
            ("playtime", new CatCfg { Group = "Progress", Icon = "M12,4 A8,8 0 1 1 12,20 A8,8 0 1 1 12,4 Z M12,8 L12,12 L15,14", Title = "Playtime", MetricLabel = "HOURS", MetricBrushKey = "SteelBrush",
                PeriodsAllowed = false, FormatKind = "playtime" }),
            ("silver", new CatCfg { Group = "Progress", Icon = "res:CoinPath", Title = "Silver", MetricLabel = "SILVER",
                PeriodsAllowed = false, FormatKind = "silver" }),
            ("lifeskills", new CatCfg { Group = "Life skills", Icon = "M12,3 L14.6,9 L21,9.5 L16,13.6 L17.6,20 L12,16.5 L6.4,20 L8,13.6 L3,9.5 L9.4,9 Z", Title = "All Life Skills", MetricLabel = "LEVELS", MetricBrushKey = "GreenBright",
                PeriodsAllowed = false }),
            ("gathering", Life("Gathering", "M5,19 C5,10 11,4 20,4 C20,13 14,19 5,19 Z M5,19 L13,11")),
            ("fishing", Life("Fishing", "M3,12 C6,7 12,6 16,9 L21,6 L21,18 L16,15 C12,18 6,17 3,12 Z")),
            ("hunting", Life("Hunting", "M12,3 L12,7 M12,17 L12,21 M3,12 L7,12 M17,12 L21,12 M12,7 A5,5 0 1 1 12,17 A5,5 0 1 1 12,7 Z")),
            ("cooking", Life("Cooking", "M4,11 L20,11 L18,19 L6,19 Z M2,11 L22,11 M9,7 C9,5 10,5 10,3 M14,7 C14,5 15,5 15,3")),
            ("alchemy", Life("Alchemy", "M9,3 L15,3 M10,3 L10,9 L5,19 L19,19 L14,9 L14,3")),
            ("processing", Life("Processing", "M4,20 L13,11 M11,5 L17,11 L19,9 L13,3 Z")),
            ("training", Life("Training", "M7,4 L7,12 A5,5 0 0 0 17,12 L17,4")),
            ("trading", Life("Trading", "M3,8 L16,8 L13,5 M21,16 L8,16 L11,19")),
            ("farming", Life("Farming", "M12,21 L12,11 M12,11 C12,7 9,5 5,5 C5,9 8,11 12,11 Z M12,13 C12,9 15,7 19,7 C19,11 16,13 12,13 Z")),
            ("sailing", Life("Sailing", "M12,4 A2,2 0 1 1 12,8 A2,2 0 1 1 12,4 Z M12,8 L12,20 M8,11 L16,11 M5,14 C5,18 9,20 12,20 C15,20 19,18 19,14")),
            ("bartering", Life("Bartering", "M4,8 L12,4 L20,8 L20,16 L12,20 L4,16 Z M4,8 L12,12 L20,8 M12,12 L12,20")),
            ("fishcaught", new CatCfg { Group = "Life skills", Icon = "M3,12 C6,7 12,6 16,9 L21,6 L21,18 L16,15 C12,18 6,17 3,12 Z M8,11 L8.5,11.5", Title = "Fish Caught", MetricLabel = "FISH", MetricBrushKey = "SteelBrush" }),
            ("gathered", new CatCfg { Group = "Life skills", Icon = "M5,19 C5,10 11,4 20,4 C20,13 14,19 5,19 Z", Title = "Items Gathered", MetricLabel = "ITEMS", MetricBrushKey = "GreenBright" }),
        };
        /// <summary>
        /// If `_cat` matches no key, `FirstOrDefault` returns a default tuple whose Cfg is null, so
        /// the first entry ("kills") is used instead.
        /// </summary>
        private CatCfg Cfg => Cats.FirstOrDefault(c => c.Key == _cat).Cfg ?? Cats[0].Cfg;

        /// <summary>
        /// Both are sent to the API as given; `_period` is one of "today", "week", "month" or
        /// "alltime" as mapped in `Period_Checked`.
        /// </summary>
        private string _cat = "kills", _period = "alltime";
        /// <summary>
        /// Latest accepted reply; null before the first fetch completes or after the API returned
        /// nothing.
        /// </summary>
        private LeaderboardPayload _payload;
        /// <summary>
        /// True while the newest request is in flight; the status timer skips its tick then so it
        /// does not overwrite "Loading…".
        /// </summary>
        private bool _loading;
        /// <summary>
        /// Incremented per request; a reply is applied only if its captured number still equals
        /// this, so a slow older fetch cannot replace a newer category's rows.
        /// </summary>
        private int _fetchSeq;
        /// <summary>
        /// Trimmed search text; filtering happens locally in `Render` against the rows already
        /// fetched.
        /// </summary>
        private string _query = "";
        /// <summary>
        /// Shown only when the query is empty and the server is not warming up.
        /// </summary>
        internal const string EmptyCopy = "No rankings yet.";
        // Periodically update the status line so the "updated … ago" text
        // stays true while the window sits open.
        private readonly System.Windows.Threading.DispatcherTimer _statusTimer =
            new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };

        /// <summary>
        /// The nav is built and the default category styled before the window is shown, so the
        /// first fetch in `Loaded` uses a consistent category and period.
        /// </summary>
        public LeaderboardWindow()
        {
            InitializeComponent();
            BuildNav();
            ApplyCategory(_cat);
            // While a payload is still warming up each tick refetches; otherwise it only
            // recomputes the relative time locally.
            _statusTimer.Tick += async (_, __) =>
            {
                if (_loading) return;
                if ((_payload?.WarmingUp ?? false)) { await RefreshAsync(); } // flip off "loading" the instant it's warm
                else ShowStatus();                                     // pure local clock — no network
            };
            // Starting the timer on `Loaded` and stopping it on `Closed` ties its ticks to the
            // window's visible lifetime.
            Loaded += async (_, __) =>
            {
                _statusTimer.Start();
                await RefreshAsync();
            };
            Closed += (_, __) => _statusTimer.Stop();
        }

        // ── chrome ────────────────────────────────────────────────
        private void TitleBar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        { VisualTreeUtil.TitleBarDrag(this, e); }
        private void BtnClose_Click(object sender, RoutedEventArgs e)
        { Close(); }
        /// <summary>
        /// The manual refresh uses the same sequence check, so repeated clicks leave only the last
        /// reply on screen.
        /// </summary>
        private async void BtnRefresh_Click(object sender, RoutedEventArgs e)
        { await RefreshAsync(); }

        // ── nav ───────────────────────────────────────────────────
        private readonly Dictionary<Button, string> _nav = new Dictionary<Button, string>();
        /// <summary>
        /// Reverse of `_nav`, keyed by category, so `ApplyCategory` can restyle each button's label
        /// and icon without walking the visual tree.
        /// </summary>
        private readonly Dictionary<string, (Button Btn, TextBlock Label, Path Icon)> _navByKey =
            new Dictionary<string, (Button, TextBlock, Path)>();

        private void NavBtn_Click(object sender, RoutedEventArgs e)
        {
            // Clicking the already-active category does nothing, which avoids a redundant fetch.
            if (!(sender is Button b) || !_nav.TryGetValue(b, out var key) || key == _cat) return;
            ApplyCategory(key);
            // Fire-and-forget: errors are caught and logged inside `RefreshAsync`, so the
            // discarded task does not lose exceptions.
            _ = RefreshAsync();
            // Scrolling is wrapped in try/catch and any failure is swallowed, because resetting
            // the scroll position is cosmetic.
            try { SVBody.ScrollToTop(); } catch { /* best-effort */ }
        }

        private void BuildNav()
        {
            // Clears first, so calling this again rebuilds the sidebar rather than appending a
            // second copy.
            SPNav.Children.Clear();
            string group = null;
            foreach (var (key, cfg) in Cats)
            {
                // Starts as null so the first entry always emits a header; e.g. "kills" emits
                // COMBAT, and "level" later emits PROGRESS.
                if (cfg.Group != group)
                {
                    group = cfg.Group;
                    // The first header gets 4 units of top padding and later ones 14, which
                    // separates groups visually without a gap at the top.
                    SPNav.Children.Add(new TextBlock
                    {
                        Text = group.ToUpperInvariant(),
                        FontFamily = TBCategoryTitle.FontFamily,
                        FontSize = 11,
                        FontWeight = FontWeights.Bold,
                        Foreground = Res("TextFaint"),
                        Padding = new Thickness(4, SPNav.Children.Count == 0 ? 4 : 14, 12, 8),
                    });
                }
                var icon = new Path
                {
                    // "res:Key" pulls a shared icon geometry out of XAML
                    // resources instead of duplicating its data string here.
                    Data = cfg.Icon.StartsWith("res:")
                        ? (System.Windows.Media.Geometry)FindResource(cfg.Icon.Substring(4))
                        : System.Windows.Media.Geometry.Parse(cfg.Icon),
                    Stroke = Res("TextMuted"), StrokeThickness = 1.5,
                    StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                    StrokeLineJoin = PenLineJoin.Round,
                    Width = 14, Height = 14, Stretch = Stretch.Uniform,
                    VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0)
                };
                var label = new TextBlock
                {
                    Text = cfg.Title, FontSize = 12.5, Foreground = Res("Text3"),
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                var sp = new StackPanel { Orientation = Orientation.Horizontal };
                sp.Children.Add(icon);
                sp.Children.Add(label);

                // Each button maps back to its key through `_nav`, and `_navByKey` keeps the label
                // and icon parts for restyling.
                var btn = new Button { Style = (Style)FindResource("LBSidebarBtn"), Content = sp };
                btn.Click += NavBtn_Click;
                SPNav.Children.Add(btn);
                _nav[btn] = key;
                _navByKey[key] = (btn, label, icon);

            }
        }

        /// <summary>
        /// All period radio buttons share this handler, which works out the period from the
        /// sender's control name.
        /// </summary>
        private void Period_Checked(object sender, RoutedEventArgs e)
        {
            if (!(sender is RadioButton rb)) return;
            // Any radio other than the three named segments maps to "alltime", which covers
            // `SegAlltime`.
            string p = rb.Name == nameof(SegToday) ? "today"
                     : rb.Name == nameof(SegWeek)  ? "week"
                     : rb.Name == nameof(SegMonth) ? "month" : "alltime";
            // Returning early matters because `ApplyCategory` checks `SegAlltime` in code after
            // already setting `_period`; without this the reset would start a second fetch.
            if (p == _period) return;
            _period = p;
            _ = RefreshAsync();
            try { SVBody.ScrollToTop(); } catch { /* best-effort */ }
        }

        /// <summary>
        /// Builds every per-skill entry the same way: Life skills group, LEVEL metric, green value,
        /// no periods.
        /// </summary>
        private static CatCfg Life(string skill, string icon) => new CatCfg
        {
            Group = "Life skills", Icon = icon, Title = skill, MetricLabel = "LEVEL", MetricBrushKey = "GreenBright",
            PeriodsAllowed = false
        };

        // ── category styling ──────────────────────────────────────
        private void ApplyCategory(string cat)
        {
            // Must be set before the loop and the `Cfg` reads below, since `Cfg` resolves from
            // `_cat`.
            _cat = cat;
            foreach (var kv in _navByKey)
            {
                var (btn, label, icon) = kv.Value;
                bool sel = kv.Key == _cat;
                // Tag "active" is a marker presumably read by the `LBSidebarBtn` style; the code
                // here only sets it and clears it.
                btn.Tag = sel ? "active" : null;
                label.Foreground = sel ? Res("GoldBrush") : Res("Text3");
                label.FontWeight = sel ? FontWeights.SemiBold : FontWeights.Normal;
                icon.Stroke = sel ? Res("GoldBrush") : Res("TextMuted");
                // Selection survives switching between 20+ items, so keep it visible.
                if (sel) btn.BringIntoView();
            }

            TBCategoryTitle.Text = Cfg.Title;
            TBHeaderMetric.Text = Cfg.MetricLabel;

            bool periodsAllowed = Cfg.PeriodsAllowed;
            // The all-time segment is never disabled, so there is always a valid choice.
            SegToday.IsEnabled = SegWeek.IsEnabled = SegMonth.IsEnabled = periodsAllowed;
            SegToday.Opacity = SegWeek.Opacity = SegMonth.Opacity = periodsAllowed ? 1.0 : 0.4;
            // `_period` is set before `IsChecked` so the resulting `Period_Checked` sees no change
            // and returns without fetching.
            if (!periodsAllowed && _period != "alltime") { _period = "alltime"; SegAlltime.IsChecked = true; }
        }

        // ── search ────────────────────────────────────────────────
        private void TBSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Trimmed so a query of only spaces behaves like an empty one and shows the
            // placeholder.
            _query = (TBSearch.Text ?? "").Trim();
            TBSearchPlaceholder.Visibility = _query.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            BtnSearchClear.Visibility = _query.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            // Redraws from the cached payload with no network call.
            Render();
        }

        private void BtnSearchClear_Click(object sender, RoutedEventArgs e)
        {
            // Setting Text fires `TBSearch_TextChanged`, which resets `_query`, the placeholder,
            // the clear button and the rows.
            TBSearch.Text = string.Empty;
            TBSearch.Focus();
        }

        // ── data ──────────────────────────────────────────────────
        private async System.Threading.Tasks.Task RefreshAsync()
        {
            // Status is set before the await so the user sees feedback at once; the 20 is passed
            // to the API call with the category and period.
            TBStatus.Text = "Loading…";
            _loading = true;
            int seq = ++_fetchSeq;
            try
            {
                var payload = await ApiHandler.GetLeaderboardAsync(_cat, _period, 20);
                // A newer request started while this one awaited; dropping this result keeps the
                // screen matched to the current selection.
                if (seq != _fetchSeq) return;
                _payload = payload;
                // A null reply stores null and shows an error without calling `Render`.
                if (_payload == null) { TBStatus.Text = "Couldn't load leaderboard."; return; }
                ShowStatus();
                Render();
            }
            catch (Exception ex)
            {
                Logger.Warn("Leaderboard fetch failed", ex);
                // Failures of superseded requests are only logged, so they do not replace the
                // status of the request now pending.
                if (seq == _fetchSeq) TBStatus.Text = "Couldn't reach the server.";
            }
            finally { if (seq == _fetchSeq) _loading = false; }
        }

        /// <summary>
        /// A no-op until a payload exists, so the timer leaves "Loading…" in place during the first
        /// fetch.
        /// </summary>
        private void ShowStatus()
        {
            if (_payload == null) return;
            // Example: a warm payload built 5 minutes ago for period "week" reads "updated 5 min
            // ago · this week".
            TBStatus.Text = _payload.WarmingUp
                ? "Loading…"
                : UpdatedAgo(_payload.UpdatedAt) + " · " + PeriodLabel(_period);
            TBStatus.ToolTip = null;
        }

        /// <summary>
        /// Header status text: how long ago the payload was built.
        /// </summary>
        internal static string UpdatedAgo(DateTime builtAt)
        {
            // A build time in the future gives a negative age and reads as "updated just now".
            var age = DateTime.UtcNow - ToUtc(builtAt);
            if (age < TimeSpan.FromMinutes(1)) return "updated just now";
            // Minutes and hours are truncated, not rounded: 3 min 40 s gives "updated 3 min ago",
            // and 119 minutes gives "updated 1 h ago".
            if (age < TimeSpan.FromHours(1))   return $"updated {(int)age.TotalMinutes} min ago";
            if (age < TimeSpan.FromDays(1))    return $"updated {(int)age.TotalHours} h ago";
            // From one day on, the absolute build time is shown in local time, e.g. "updated Mar
            // 4, 18:05".
            return "updated " + ToUtc(builtAt).ToLocalTime().ToString("MMM d, HH:mm");
        }

        /// <summary>
        /// An Unspecified kind is taken to already be UTC rather than local time.
        /// </summary>
        private static DateTime ToUtc(DateTime t)
            => t.Kind == DateTimeKind.Local ? t.ToUniversalTime() : DateTime.SpecifyKind(t, DateTimeKind.Utc);

        private void Render()
        {
            // With no payload this draws an empty list, so search and category changes before the
            // first reply do not throw.
            var raw = _payload?.Rows ?? new List<LeaderboardEntry>();
            // Matches a case-insensitive substring of either the player name or the guild, so
            // "ord" finds guild "Order" too.
            var rows = string.IsNullOrEmpty(_query)
                ? raw
                : raw.Where(r => (!string.IsNullOrEmpty(r.Name) && r.Name.IndexOf(_query, StringComparison.OrdinalIgnoreCase) >= 0)
                              || (!string.IsNullOrEmpty(r.Guild) && r.Guild.IndexOf(_query, StringComparison.OrdinalIgnoreCase) >= 0))
                     .ToList();

            // `Total` is the full ranked population from the server, not the count of rows
            // received.
            int total = _payload?.Total ?? 0;
            // Say "20 of 3,294 ranked players" so the sample is obviously a sample.
            TBCategorySub.Text = total == 0
                ? PeriodLabel(_period)
                : $"{rows.Count:N0} of {total:N0} ranked players · {PeriodLabel(_period)}";
            // Wrapping lets the longer "x of y ranked players" line break instead of running off.
            TBCategorySub.TextWrapping = TextWrapping.Wrap;

            // Your-rank bar — only when you're actually ranked, and not mid-search,
            // with a "top X%" read-off of rank/total.
            if (_payload?.MyRank != null && string.IsNullOrEmpty(_query))
            {
                MyRankBar.Visibility = Visibility.Visible;
                TBMyRank.Text = "#" + _payload.MyRank.Rank.ToString("N0");
                TBMyRankOf.Text = "of " + total.ToString("N0")
                                  + (string.IsNullOrWhiteSpace(_payload.MyRank.Character) ? "" : "  ·  " + _payload.MyRank.Character);
                // Rank over total as a percentage rounded up, at least 1: rank 7 of 3,294 is 0.21,
                // giving "top 1%"; rank 500 of 3,294 is 15.2, giving "top 16%".
                int pct = total > 0 ? Math.Max(1, (int)Math.Ceiling((double)_payload.MyRank.Rank / total * 100.0)) : 0;
                TBMyRankPct.Text = total > 0 ? "top " + pct + "%" : "";
                TBMyRankMetricLabel.Text = Cfg.MetricLabel;
                // A server-supplied Label takes priority over the locally formatted Value.
                TBMyRankMetric.Text = _payload.MyRank.Label ?? FormatValue(_payload.MyRank.Value);
                TBMyRankMetric.ToolTip = _payload.MyRank.Detail;
            }
            else MyRankBar.Visibility = Visibility.Collapsed;

            // Podium: the current top 3, read straight off the payload; a
            // missing place collapses its card.
            bool podium = string.IsNullOrEmpty(_query) && raw.Count >= 1;
            // The podium reads `raw`, not the filtered rows, and hides during a search so it never
            // shows a partial top three.
            PodiumRow.Visibility = podium ? Visibility.Visible : Visibility.Collapsed;
            if (podium)
            {
                // `ElementAtOrDefault` yields null past the end, so with two rows the bronze card
                // is collapsed by `FillPodium`.
                FillPodium(raw.ElementAtOrDefault(0), PodGoldHost, TBPodGoldName, TBPodGoldGuild, TBPodGoldLabel, TBPodGoldValue);
                FillPodium(raw.ElementAtOrDefault(1), PodSilver, TBPodSilverName, TBPodSilverGuild, TBPodSilverLabel, TBPodSilverValue);
                FillPodium(raw.ElementAtOrDefault(2), PodBronze, TBPodBronzeName, TBPodBronzeGuild, TBPodBronzeLabel, TBPodBronzeValue);
            }

            // Rows are rebuilt from scratch on every render; none of the visuals are reused.
            ICRows.Items.Clear();
            foreach (var r in rows) ICRows.Items.Add(BuildRow(r));

            if (rows.Count == 0)
            {
                TBEmpty.Visibility = Visibility.Visible;
                // Empty because of a search reads as a no-match message naming the query, not as
                // an empty leaderboard.
                TBEmpty.Text = string.IsNullOrEmpty(_query)
                    ? (_payload?.WarmingUp ?? false
                        ? "Loading…"   // server's first pull of this category; empty isn't informative yet
                        : EmptyCopy)   // warm + nobody ranked in this period → genuinely empty
                    : $"No players match \"{_query}\".";
            }
            else TBEmpty.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// The podium's TextBlocks are reused across renders, so every property set here must also
        /// be reset when the case does not apply.
        /// </summary>
        private void FillPodium(LeaderboardEntry r, FrameworkElement card, TextBlock nameTB, TextBlock guildTB, TextBlock labelTB, TextBlock valueTB)
        {
            if (r == null) { card.Visibility = Visibility.Collapsed; return; }
            card.Visibility = Visibility.Visible;
            // `IsMe` marks your own entry with a " · YOU" suffix and gold text.
            bool me = IsMe(r.Name);
            nameTB.Text = (r.Name ?? "?") + (me ? " · YOU" : "");
            nameTB.Foreground = me ? Res("GoldBrush") : Res("TextMain");
            // Drop any segment that's missing rather than emitting a stray
            // bracket or separator on its own.
            var bits = new List<string>();
            if (!string.IsNullOrWhiteSpace(r.Guild)) bits.Add("⟨" + r.Guild + "⟩");
            if (!string.IsNullOrWhiteSpace(r.Character)) bits.Add(r.Character);
            // With both parts present this gives "⟨Guild⟩  ·  Character"; with neither the line is
            // blank.
            guildTB.Text = string.Join("  ·  ", bits);
            labelTB.Text = Cfg.MetricLabel;
            // `SetMetric` also clears any blur left by a previous silver render on these reused
            // blocks.
            SetMetric(valueTB, r.Value, r.Label, me);
            valueTB.ToolTip = r.Detail;
        }

        // ── rows ──────────────────────────────────────────────────
        /// <summary>Character (with class), then the row's detail text.</summary>
        private static string CharacterLine(LeaderboardEntry r)
        {
            // Example: character "Ayla" with a ClassType and detail "Season 3" gives "Ayla ·
            // <class name>   Season 3", three spaces between parts.
            var bits = new List<string>();
            // The class is appended only when a character name exists; a class with no character
            // is dropped.
            if (!string.IsNullOrWhiteSpace(r.Character))
                bits.Add(r.Character + (r.ClassType.HasValue ? " · " + GameNames.Class(r.ClassType.Value) : ""));
            if (!string.IsNullOrWhiteSpace(r.Detail))
                bits.Add(r.Detail);
            return string.Join("   ", bits);
        }

        private FrameworkElement BuildRow(LeaderboardEntry r)
        {
            // The same `IsMe` test drives the gold background, bold name and YOU chip below.
            bool me = IsMe(r.Name);
            // The 3-unit left border acts as a rail; it is only visible when `BorderBrush` turns
            // gold for your own row.
            var border = new Border
            {
                BorderBrush = Res("StrokeSoft"), BorderThickness = new Thickness(3, 0, 0, 1), MinHeight = 44,
                Padding = new Thickness(0), Background = null
            };
            if (me)
            {
                // A gold wash + gold left rail singles out your own row.
                border.Background = new LinearGradientBrush(
                    Color.FromArgb(0x24, 0xD5, 0x9E, 0x50), Color.FromArgb(0x06, 0xD5, 0x9E, 0x50),
                    new System.Windows.Point(0, 0), new System.Windows.Point(1, 0));
                border.BorderBrush = Res("GoldBrush");
            }

            var grid = new Grid();
            // Columns are rank, name (takes the remaining width), guild, trend, value and profile
            // link; the header layout must match these widths.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(64) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(180) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(62) });

            // rank
            var rank = new TextBlock
            {
                Text = r.Rank <= 3 ? "★ #" + r.Rank : "# " + r.Rank,
                FontFamily = (System.Windows.Media.FontFamily)FindResource("Mono"),
                FontSize = 13, FontWeight = FontWeights.Bold,
                Foreground = r.Rank == 1 ? Res("GoldBrush") : r.Rank == 2 ? Res("SilverBrush") : r.Rank == 3 ? Res("BronzeBrush") : Res("TextFaint"),
                VerticalAlignment = VerticalAlignment.Center, Padding = new Thickness(14, 0, 0, 0)
            };
            Grid.SetColumn(rank, 0);
            grid.Children.Add(rank);

            // name + online dot + YOU badge
            var nameTB = new TextBlock
            {
                FontSize = 13, Foreground = Res("TextMain"),
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Padding = new Thickness(6, 0, 0, 0)
            };
            // The name travels in Tag so `Nick_Click` can open the profile without holding the
            // entry itself.
            var link = new Hyperlink(new Run(r.Name ?? "?"))
            {
                TextDecorations = null,
                Foreground = me ? Res("GoldBrush") : Res("TextMain"),
                FontWeight = me ? FontWeights.Bold : FontWeights.SemiBold,
                Tag = r.Name ?? ""
            };
            link.Click += Nick_Click;
            nameTB.Inlines.Add(link);
            // The online dot and YOU chip are inline containers, so they flow and trim with the
            // name text.
            if (r.Online)
            {
                nameTB.Inlines.Add(new Run("  "));
                var dot = new System.Windows.Shapes.Ellipse { Width = 6, Height = 6, Fill = Res("GreenBright"), VerticalAlignment = VerticalAlignment.Center };
                nameTB.Inlines.Add(new InlineUIContainer(dot) { BaselineAlignment = BaselineAlignment.Center });
            }
            if (me)
            {
                nameTB.Inlines.Add(new Run("  "));
                var chip = new Border
                {
                    Background = Res("GoldSoft"), BorderBrush = Res("Gold55"), BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(8), Padding = new Thickness(7, 1, 7, 1),
                    Child = new TextBlock { Text = "YOU", FontSize = 9, FontWeight = FontWeights.Bold, Foreground = Res("GoldBrush") }
                };
                nameTB.Inlines.Add(new InlineUIContainer(chip) { BaselineAlignment = BaselineAlignment.Center });
            }

            string detail = CharacterLine(r);
            // With no detail the name sits alone in the column; otherwise it is stacked above a
            // smaller muted detail line.
            if (detail.Length > 0)
            {
                // Bottom alignment inside the stack keeps the name on top of the detail line.
                nameTB.VerticalAlignment = VerticalAlignment.Bottom; // nick floats above
                var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 4, 0, 4) };
                stack.Children.Add(nameTB);
                stack.Children.Add(new TextBlock
                {
                    Text = detail, FontSize = 11, Foreground = Res("TextMuted"),
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    // Full detail line stays reachable despite trimming.
                    Padding = new Thickness(6, 1, 0, 0), ToolTip = detail
                });
                Grid.SetColumn(stack, 1);
                grid.Children.Add(stack);
            }
            else
            {
                Grid.SetColumn(nameTB, 1);
                grid.Children.Add(nameTB);
            }

            // guild
            var guildTB = new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(r.Guild) ? "—" : "⟨" + r.Guild + "⟩",
                FontSize = 12,
                Foreground = string.IsNullOrWhiteSpace(r.Guild) ? Res("TextFaint") : Res("Text3"),
                VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(guildTB, 2);
            grid.Children.Add(guildTB);

            // trend (vs the previous period)
            var trend = new TextBlock
            {
                FontFamily = (System.Windows.Media.FontFamily)FindResource("Mono"), FontSize = 11,
                Foreground = r.Trend > 0 ? Res("GreenBright") : r.Trend < 0 ? Res("RedBrush") : Res("TextFaint"),
                VerticalAlignment = VerticalAlignment.Center,
                Text = r.Trend == 0 ? "—" : r.Trend > 0 ? "↑ " + r.Trend : "↓ " + Math.Abs(r.Trend)
            };
            Grid.SetColumn(trend, 3);
            grid.Children.Add(trend);

            // value (+ detail tooltip)
            var val = new TextBlock
            {
                FontFamily = (System.Windows.Media.FontFamily)FindResource("Mono"), FontSize = 14, FontWeight = FontWeights.Bold,
                Foreground = Res(Cfg.MetricBrushKey),
                VerticalAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Right,
                HorizontalAlignment = HorizontalAlignment.Right, Padding = new Thickness(0, 0, 14, 0)
            };
            // Applies the silver blur for other players and the Label override, the same as on the
            // podium.
            SetMetric(val, r.Value, r.Label, me);
            val.ToolTip = r.Detail;
            Grid.SetColumn(val, 4);
            grid.Children.Add(val);

            // profile link — same target as the nick.
            var viewTB = new TextBlock { FontSize = 11, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
            // A second hyperlink with the same Tag and handler, so both open the same profile.
            var viewLink = new Hyperlink(new Run("View →"))
            {
                TextDecorations = null, Foreground = Res("GoldBrush"), Tag = r.Name ?? ""
            };
            viewLink.Click += Nick_Click;
            viewTB.Inlines.Add(viewLink);
            Grid.SetColumn(viewTB, 5);
            grid.Children.Add(viewTB);

            border.Child = grid;
            return border;
        }

        // ── helpers ───────────────────────────────────────────────
        private static bool IsMe(string name)
        {
            // Empty or null names never match, even if the session's nickname or id is empty.
            if (string.IsNullOrEmpty(name)) return false;
            // Matches either the session nickname or the user id, ignoring case.
            return string.Equals(name, Session.Current.Nickname, StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, Session.Current.UserId, StringComparison.OrdinalIgnoreCase);
        }

        private string FormatValue(long v)
        {
            switch (Cfg.FormatKind)
            {
                // K/D values arrive as hundredths: 235 gives "2.35", 100 gives "1.00".
                case "kd": return (v / 100.0).ToString("0.00");
                // Playtime values are minutes, formatted by `FormatPlayTime`.
                case "playtime": return FormatPlayTime(v);
                case "silver": return FormatSilver(v);
                // e.g. 12345 gives "12,345" with the current culture's group separator.
                default: return v.ToString("N0");
            }
        }

        // Compact silver amount via the shared AmountParse formatter.
        private static string FormatSilver(long v) => AmountParse.FormatCompact(v);

        private void SetMetric(TextBlock tb, long value, string label, bool isMe)
        {
            // Silver amounts of other players are masked; only your own is readable.
            if (Cfg.FormatKind == "silver" && !isMe)
            {
                // Others' silver shows fixed placeholder text under a Gaussian blur, so neither
                // the amount nor its length is visible.
                tb.Text = "0,000,000,000";
                tb.Effect = new System.Windows.Media.Effects.BlurEffect { Radius = 7, KernelType = System.Windows.Media.Effects.KernelType.Gaussian };
                return;
            }
            // A non-empty label from the server is shown as given, bypassing `FormatValue`.
            tb.Text = string.IsNullOrEmpty(label) ? FormatValue(value) : label;
            // Clearing the effect matters for reused podium blocks that were blurred by an earlier
            // silver render.
            tb.Effect = null;
        }

        private static string PeriodLabel(string p)
        {
            // Unknown keys, including "alltime", read "all time".
            switch (p) { case "today": return "today"; case "week": return "this week"; case "month": return "this month"; default: return "all time"; }
        }

        private void Nick_Click(object sender, RoutedEventArgs e)
        {
            // Tag holds the player name set in `BuildRow`; any other sender type is ignored.
            string nick = (sender as Hyperlink)?.Tag as string;
            // Profiles opened from here always pass `Relationship.Stranger`, whoever the player
            // is.
            if (nick != null)
                PlayerProfileWindow.Open(this, nick, PlayerProfileWindow.Relationship.Stranger);
        }

        /// <summary>Formats minutes as "Xm", "Xh Ym" or "Xd Yh".</summary>
        public static string FormatPlayTime(long minutes)
        {
            // Zero and negative minutes both read "0m".
            if (minutes <= 0) return "0m";
            if (minutes < 60) return minutes + "m";
            // Example: 125 minutes gives h=2, m=5, so "2h 5m".
            long h = minutes / 60, m = minutes % 60;
            if (h < 24) return h + "h " + m + "m";
            // From a day upward minutes are dropped: 1505 minutes gives h=25, so d=1, rh=1, "1d
            // 1h".
            long d = h / 24, rh = h % 24;
            return d + "d " + rh + "h";
        }

        // ── shared utility ──
        private Brush Res(string key) => ResourceLookup.Brush(this, key, null);
    }
}
