/*
 * Shows one player's profile. The constructor records the lookup key and relationship, puts the
 * raw key in the header and sets the action chrome. LoadAsync then runs on Loaded, fetches the
 * profile and fills in the status, class line, stats, K/D bar, top lists and recent encounters.
 * LoadAsync also stores the resolved userId, display name and online flag in fields that the
 * friend, message and trade buttons read. Until a load succeeds, those buttons only report "Player
 * not loaded yet.". Nicknames in the top lists are hyperlinks that open further profile windows
 * through Open, and failures appear in the error strip instead of closing the window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Quavilia.Libs;
using static Quavilia.Libs.Newton;
using Quavilia.Windows.Market;

namespace Quavilia.Windows
{
    // Player profile: status, stats, top lists, recent encounters and
    // relationship actions. Self-view shows the read-only pill instead of
    // action buttons.
    public partial class PlayerProfileWindow : Window
    {
        public enum Relationship { Stranger, Friend, Self }

        /// <summary>
        /// Raw key from the caller, nickname or userId, or empty when null. It is used for the API
        /// lookup, as the initial header text and as the fallback userId.
        /// </summary>
        private readonly string _key;
        private readonly Relationship _relationship;

        // userId for the live/propose trade dialog. Falls back to the lookup
        // key when the profile carries no userId.
        private string _profileUserId;
        /// <summary>
        /// Display name built by PlayerNames.Display during LoadAsync and null before that. Its
        /// uses fall back with ?? to "?" or the userId.
        /// </summary>
        private string _profileNick;
        /// <summary>
        /// Online flag from the last successful load. When it is false, Trade skips the kind dialog
        /// and opens a proposal directly.
        /// </summary>
        private bool _profileOnline;

        public PlayerProfileWindow(string nicknameOrUserId, Relationship relationship = Relationship.Stranger)
        {
            // The header shows the raw key until LoadAsync replaces it with the display name.
            // LoadAsync is started from Loaded, so the first fetch happens after the window has
            // been shown.
            InitializeComponent();
            _key = nicknameOrUserId ?? "";
            _relationship = relationship;

            TBHeaderName.Text = _key;
            TBNick.Text = _key;
            ApplyRelationshipChrome();

            Loaded += async (_, _) => await LoadAsync();
        }

        // Nickname OR userId. A Stranger key that matches Session.Current
        // opens as Self.
        public static void Open(Window? owner, string nicknameOrUserId, Relationship relationship = Relationship.Stranger)
        {
            // Blank or whitespace keys open no window at all.
            if (string.IsNullOrWhiteSpace(nicknameOrUserId)) return;
            // Only Stranger is promoted to Self; a caller passing Friend for their own key keeps
            // Friend. The match is case-insensitive against both the session nickname and userId,
            // so "NICK" matches a session nickname of "nick".
            if (relationship == Relationship.Stranger)
            {
                var s = Session.Current;
                if (s != null &&
                    (string.Equals(nicknameOrUserId, s.Nickname, StringComparison.OrdinalIgnoreCase)
                  || string.Equals(nicknameOrUserId, s.UserId, StringComparison.OrdinalIgnoreCase)))
                    relationship = Relationship.Self;
            }
            var w = new PlayerProfileWindow(nicknameOrUserId, relationship) { Owner = owner };
            // Show rather than ShowDialog, so Open returns at once. Each call creates a new
            // window, so clicking the same nick twice opens two profiles.
            w.Show();
        }

        // ─── chrome ───
        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => VisualTreeUtil.TitleBarDrag(this, e);
        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

        // Relationship chrome flip. Friend → hide ADD (already a friend). Self
        // → swap action buttons for the read-only "This is your nickname"
        // pill.
        private void ApplyRelationshipChrome()
        {
            // Friend and the default case both set BtnAddFriend explicitly. Self leaves it
            // untouched because its whole row is collapsed.
            switch (_relationship)
            {
                case Relationship.Friend:
                    ActionsBtnRow.Visibility = Visibility.Visible;
                    ActionsSelfPill.Visibility = Visibility.Collapsed;
                    BtnAddFriend.Visibility = Visibility.Collapsed;
                    break;
                case Relationship.Self:
                    ActionsBtnRow.Visibility = Visibility.Collapsed;
                    ActionsSelfPill.Visibility = Visibility.Visible;
                    break;
                default:
                    ActionsBtnRow.Visibility = Visibility.Visible;
                    ActionsSelfPill.Visibility = Visibility.Collapsed;
                    BtnAddFriend.Visibility = Visibility.Visible;
                    break;
            }
        }

        // ─── load ───
        private async Task LoadAsync()
        {
            try
            {
                // Backend resolves nickname OR userId.
                var p = await ApiHandler.GetPlayerProfileAsync(_key).ConfigureAwait(true);
                // A null result shows the error and leaves the header, stats and lists as they
                // were.
                if (p == null) { ShowError("Player not found, or the server didn't respond."); return; }

                // If the profile carries no UserId, the friend, message and trade calls receive
                // the caller's key, which may be a nickname.
                _profileUserId = p.UserId ?? _key;
                _profileNick = PlayerNames.Display(p.Nickname, _profileUserId);
                _profileOnline = p.Online;

                TBHeaderName.Text = _profileNick;
                TBNick.Text = _profileNick;
                DotOnline.Fill = p.Online ? Res("GreenBright") : Res("TextFaint");

                if (p.Online)
                {
                    StatusPill.Background = Res("GreenSoft");
                    StatusPill.BorderBrush = Res("Green55");
                    StatusDot.Fill = Res("GreenBright");
                    TBStatusPill.Text = "ONLINE";
                    TBStatusPill.Foreground = Res("GreenBright");
                }
                else
                {
                    StatusPill.Background = Res("White04");
                    StatusPill.BorderBrush = Res("StrokeSoft");
                    StatusDot.Fill = Res("TextFaint");
                    // A missing LastSeenAt yields "LAST SEEN NEVER".
                    var ago = p.LastSeenAt.HasValue ? RelativeTime(p.LastSeenAt.Value) : "never";
                    TBStatusPill.Text = "LAST SEEN " + ago.ToUpperInvariant();
                    TBStatusPill.Foreground = Res("TextMuted");
                }

                // "Mage · Lv 82 · ⟨Quavilia⟩" — class, level and guild composed
                // into one inline-coloured line. Hide entirely if every term
                // is missing.
                RenderClassLine(p);

                // Only the month and year are shown, after converting to local time. A missing
                // creation date blanks the line.
                TBMemberSince.Text = p.AccountCreatedAt.HasValue
                    ? "Member since " + p.AccountCreatedAt.Value.ToLocalTime().ToString("MMM yyyy")
                    : "";

                // "N0" adds culture-specific group separators, for example 12345 becomes "12,345"
                // under an English culture.
                TBKills.Text = p.Kills.ToString("N0");
                TBDeaths.Text = p.Deaths.ToString("N0");

                // Zero kills and zero deaths are handled separately to avoid dividing by zero: the
                // K/D shows muted "0.00" and the bar is emptied directly.
                if (p.Kills + p.Deaths == 0)
                {
                    TBKd.Text = "0.00";
                    TBKd.Foreground = Res("TextMuted");
                    KdBarFill.Width = 0;
                }
                else
                {
                    // When deaths == 0 show "∞" (bar at full width).
                    var kd = p.Deaths == 0
                        ? "∞"
                        : ((double)p.Kills / p.Deaths).ToString("0.00");
                    TBKd.Text = kd;
                    TBKd.Foreground = Res("GoldBrush");
                    // Defer width calc until Border has laid out.
                    Dispatcher.BeginInvoke(new Action(() => RescaleKdBar(p.Kills, p.Deaths)),
                        System.Windows.Threading.DispatcherPriority.Loaded);
                }

                TBStreak.Text = p.BestStreak.ToString("N0");
                TBStreakDate.Text = p.BestStreakDate.HasValue
                    ? p.BestStreakDate.Value.ToLocalTime().ToString("MMM d, yyyy")
                    : "—";

                TBPlayTime.Text = LeaderboardWindow.FormatPlayTime(p.TotalPlayTimeMin);

                // Victims get gold pills and killers red ones. Each list keeps the server's order,
                // ranked from 1.
                RenderTopList(ICTopVictims, p.TopVictims, gold: true);
                RenderTopList(ICTopKillers, p.TopKillers, gold: false);
                // The empty-state text shows when a list is null or empty; RenderTopList has
                // already cleared the items either way.
                TBVictimsEmpty.Visibility = (p.TopVictims == null || p.TopVictims.Count == 0) ? Visibility.Visible : Visibility.Collapsed;
                TBKillersEmpty.Visibility = (p.TopKillers == null || p.TopKillers.Count == 0) ? Visibility.Visible : Visibility.Collapsed;

                // RenderEncounters renders at most five rows, and the card is hidden when there
                // are none.
                if (p.RecentEncounters != null && p.RecentEncounters.Count > 0)
                {
                    RenderEncounters(p.RecentEncounters);
                    EncountersCard.Visibility = Visibility.Visible;
                }
                else EncountersCard.Visibility = Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                // Any exception lands here, including one thrown while filling controls after a
                // successful fetch. In that case the controls already set stay filled and the
                // error strip is shown as well.
                Logger.Warn("Player profile load failed", ex);
                ShowError("Couldn't load this profile. Try again.");
            }
        }

        // ─── details ───
        // Build the inline class line. Class > level > guild, joined
        // with " · ". Inline runs let the guild render with its own colour.
        private void RenderClassLine(PlayerProfile p)
        {
            // Clearing first means a repeated render replaces the line instead of appending to it.
            TBClassLine.Inlines.Clear();
            // first stays true until some term is added. It decides whether the next term needs a
            // separator and whether the line is shown at all.
            bool first = true;

            // Class name, falling back to the name of the class enum.
            var className = !string.IsNullOrWhiteSpace(p.ClassName)
                ? p.ClassName
                : (p.ClassType.HasValue ? GameNames.Class(p.ClassType.Value) : null);
            if (!string.IsNullOrWhiteSpace(className))
            {
                TBClassLine.Inlines.Add(new Run(className) { Foreground = Res("Text2") });
                first = false;
            }

            // Level — surfaced only when non-null and positive.
            if (p.Level.HasValue && p.Level.Value > 0)
            {
                if (!first) TBClassLine.Inlines.Add(new Run("  ·  ") { Foreground = Res("TextFaint") });
                TBClassLine.Inlines.Add(new Run("Lv " + p.Level.Value.ToString("N0"))
                {
                    Foreground = Res("Text2"),
                    FontFamily = (System.Windows.Media.FontFamily)FindResource("Mono")
                });
                first = false;
            }

            // Guild — gold ⟨chevron⟩
            if (!string.IsNullOrWhiteSpace(p.Guild))
            {
                if (!first) TBClassLine.Inlines.Add(new Run("  ·  ") { Foreground = Res("TextFaint") });
                // Example: class "Mage", no level and guild "Ash" render as "Mage  ·  ⟨Ash⟩", with
                // the guild in gold.
                TBClassLine.Inlines.Add(new Run("⟨" + p.Guild + "⟩") { Foreground = Res("GoldBrush") });
                first = false;
            }

            // When no term was added, the whole line collapses so no empty row takes space.
            TBClassLine.Visibility = first ? Visibility.Collapsed : Visibility.Visible;
        }

        // Set KdBarFill.Width = K/(K+D) × inner track width. Width=0 when
        // both counters are 0.
        private void RescaleKdBar(int kills, int deaths)
        {
            // Returns without change if KdBarFill is null or its parent is not a Border.
            if (KdBarFill?.Parent is not Border host) return;
            double trackWidth = host.ActualWidth;
            // An unmeasured track leaves the current width as it is.
            if (trackWidth <= 0) return;
            int total = kills + deaths;
            if (total <= 0) { KdBarFill.Width = 0; return; }
            double ratio = (double)kills / total;
            // 2px of border already inside ActualWidth — leave a hairline margin.
            double inner = Math.Max(0, trackWidth - 2);
            // Example: a track 202 wide with 30 kills and 10 deaths gives ratio 0.75 and inner
            // 200, so the width is 150. Min and Max keep it between 0 and inner.
            KdBarFill.Width = Math.Max(0, Math.Min(inner, inner * ratio));
        }

        private void RenderTopList(ItemsControl host, List<MyStatsAgg> rows, bool gold)
        {
            host.Items.Clear();
            // A null list leaves the control empty.
            if (rows == null) return;
            int rank = 1;
            foreach (var r in rows)
                host.Items.Add(BuildTopRow(rank++, r.Nickname ?? "?", r.Count, gold));
        }

        private Grid BuildTopRow(int rank, string nick, int count, bool gold)
        {
            // The three columns are a fixed 22 px rank, the star-sized name and an auto-sized
            // count pill.
            var g = new Grid { Margin = new Thickness(0, 0, 0, 6) };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(22) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var tbRank = new TextBlock
            {
                Text = rank.ToString(),
                FontFamily = (System.Windows.Media.FontFamily)FindResource("Mono"),
                FontSize = 10,
                Foreground = Res("TextFaint"),
                TextAlignment = TextAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            };
            Grid.SetColumn(tbRank, 0); g.Children.Add(tbRank);

            // Clickable — opens the profile of the given player.
            var name = new TextBlock
            {
                FontSize = 12.5,
                Foreground = Res("TextMain"),
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // The nick is kept in Tag so Nick_Click knows which profile to open. Setting
            // TextDecorations to null removes the hyperlink underline.
            var link = new Hyperlink(new Run(nick))
            {
                TextDecorations = null,
                Foreground = Res("TextMain"),
                Tag = nick
            };
            link.Click += Nick_Click;
            name.Inlines.Add(link);
            Grid.SetColumn(name, 1); g.Children.Add(name);

            var pill = new Border
            {
                Background = gold ? Res("GoldSoft") : Res("RedSoft"),
                BorderBrush = gold ? Res("Gold55") : Res("Red55"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(8, 1, 8, 1),
                Child = new TextBlock
                {
                    Text = count.ToString("N0"),
                    FontFamily = (System.Windows.Media.FontFamily)FindResource("Mono"),
                    FontSize = 11,
                    FontWeight = FontWeights.Bold,
                    Foreground = gold ? Res("GoldBrush") : Res("RedBrush")
                }
            };
            Grid.SetColumn(pill, 2); g.Children.Add(pill);
            return g;
        }

        private void Nick_Click(object sender, RoutedEventArgs e)
        {
            // Going through Open re-applies the Self promotion, so clicking your own nickname
            // opens the self view. The new window is owned by this one.
            if ((sender as Hyperlink)?.Tag is not string key) return;
            // Drill into the clicked nick.
            Open(this, key, Relationship.Stranger);
        }

        private void RenderEncounters(List<PlayerEncounter> rows)
        {
            ICEncounters.Items.Clear();
            int i = 0;
            // Take(5) caps the list. i++ > 0 is false only for the first row, so every later row
            // gets a 1 px top separator.
            foreach (var ev in rows.Take(5))
                ICEncounters.Items.Add(BuildEncounterRow(ev, addTopBorder: i++ > 0));
        }

        private Border BuildEncounterRow(PlayerEncounter ev, bool addTopBorder)
        {
            // Kind is compared to "kill" case-insensitively. Any other value, null included,
            // renders as a death with the second icon and a red stroke.
            bool isKill = string.Equals(ev.Kind, "kill", StringComparison.OrdinalIgnoreCase);
            var row = new Border
            {
                Padding = new Thickness(0, 6, 0, 6),
                BorderBrush = Res("StrokeSoft"),
                BorderThickness = addTopBorder ? new Thickness(0, 1, 0, 0) : new Thickness(0)
            };
            var g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var icon = new System.Windows.Shapes.Path
            {
                Data = isKill
                    ? Geometry.Parse("M14,4 L20,10 L11,19 L8,18 L7,15 L16,6 Z M5,19 L9,23")
                    : Geometry.Parse("M12,4 A6,6 0 0 1 12,16 A6,6 0 0 1 12,4 Z M9,9 L9.5,9.5 M14.5,9 L15,9.5 M8,14 L16,14"),
                Stroke = isKill ? Res("GreenBright") : Res("RedBrush"),
                StrokeThickness = 1.4,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
                Width = 13, Height = 13,
                Stretch = Stretch.Uniform,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            };
            Grid.SetColumn(icon, 0); g.Children.Add(icon);

            // "Nick killed X" / "X killed Nick" inline narrative.
            var narrative = new TextBlock
            {
                FontSize = 12.5,
                Foreground = Res("Text2"),
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center
            };
            var muted = Res("TextMuted");
            var faint = Res("TextFaint");
            // In a kill the profiled player is the subject, and in a death the other player is.
            // Either way the other name is semi-bold.
            if (isKill)
            {
                narrative.Inlines.Add(new Run(_profileNick ?? "?") { Foreground = Res("TextMain") });
                narrative.Inlines.Add(new Run(" killed ") { Foreground = muted });
                narrative.Inlines.Add(new Run(ev.Other ?? "?") { Foreground = Res("TextMain"), FontWeight = FontWeights.SemiBold });
            }
            else
            {
                narrative.Inlines.Add(new Run(ev.Other ?? "?") { Foreground = Res("TextMain"), FontWeight = FontWeights.SemiBold });
                narrative.Inlines.Add(new Run(" killed ") { Foreground = muted });
                narrative.Inlines.Add(new Run(_profileNick ?? "?") { Foreground = Res("TextMain") });
            }
            // The location is appended after a faint separator only when present.
            if (!string.IsNullOrWhiteSpace(ev.Where))
                narrative.Inlines.Add(new Run("  ·  " + ev.Where) { Foreground = faint });
            Grid.SetColumn(narrative, 1); g.Children.Add(narrative);

            var when = new TextBlock
            {
                Text = RelativeTime(ev.When),
                FontFamily = (System.Windows.Media.FontFamily)FindResource("Mono"),
                FontSize = 10,
                Foreground = faint,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0)
            };
            Grid.SetColumn(when, 2); g.Children.Add(when);

            row.Child = g;
            return row;
        }

        // ─── relationship actions ───
        private async void BtnAddFriend_Click(object sender, RoutedEventArgs e)
        {
            // _profileUserId is set only by a successful LoadAsync, so the guard blocks actions
            // before that.
            if (string.IsNullOrEmpty(_profileUserId)) { ShowError("Player not loaded yet."); return; }
            // The button is disabled so the request can't be sent twice while in flight. finally
            // re-enables it even if the call throws.
            BtnAddFriend.IsEnabled = false;
            try
            {
                var r = await ApiHandler.SendFriendRequestAsync(_profileUserId).ConfigureAwait(true);
                // The server's message is preferred; without one, the text falls back to "Sent."
                // or "Failed." based on Success.
                ThemedDialog.Show(this, r.Message ?? (r.Success ? "Sent." : "Failed."),
                    "Friend request", MessageBoxButton.OK,
                    r.Success ? MessageBoxImage.Information : MessageBoxImage.Warning);
            }
            finally { BtnAddFriend.IsEnabled = true; }
        }

        private void BtnMessage_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(_profileUserId)) { ShowError("Player not loaded yet."); return; }
            // The chat is opened against this window's Owner when there is one, otherwise against
            // this window.
            FriendsPopup.OpenChatForUser(Owner ?? this, _profileUserId, _profileNick, _profileOnline);
        }

        private async void BtnTrade_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(_profileUserId)) { ShowError("Player not loaded yet."); return; }

            // Offline target → only the async path is meaningful.
            if (!_profileOnline)
            {
                new ProposeTradeWindow(_profileUserId, _profileNick) { Owner = Owner ?? this }.Show();
                return;
            }

            var dlg = new TradeKindDialog(_profileNick ?? _profileUserId, _profileOnline) { Owner = Owner ?? this };
            // ShowDialog blocks until the choice is made. A Result other than Live or Propose
            // matches no case and does nothing.
            dlg.ShowDialog();
            switch (dlg.Result)
            {
                case TradeKindDialog.Choice.Live:
                    var inv = await ApiHandler.LiveTradeInviteAsync(_profileUserId).ConfigureAwait(true);
                    // A null invite or one without success shows the server message, or "Failed.",
                    // and opens no trade window.
                    if (inv == null || !inv.Success)
                    {
                        ThemedDialog.Show(this, inv?.Message ?? "Failed.", "Live trade",
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    // The SessionId from a successful invite is passed to the new LiveTradeWindow.
                    new LiveTradeWindow(inv.SessionId!.Value) { Owner = Owner ?? this }.Show();
                    break;
                case TradeKindDialog.Choice.Propose:
                    new ProposeTradeWindow(_profileUserId, _profileNick) { Owner = Owner ?? this }.Show();
                    break;
            }
        }

        // ─── helpers ───
        private void ShowError(string text)
        {
            TBError.Text = text;
            // The strip is made visible here, and nothing in this class hides it again.
            ErrorStrip.Visibility = Visibility.Visible;
        }

        private static string RelativeTime(DateTime when) => AmountParse.RelativeTime(when);
        /// <summary>
        /// Brushes are looked up by key through ResourceLookup.Brush, resolved relative to this
        /// window.
        /// </summary>
        private Brush Res(string key) => ResourceLookup.Brush(this, key);
    }
}
