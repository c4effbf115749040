/*
 * Holds the admin window's lookup tables and the row classes its lists bind to, plus an inline
 * type-ahead picker. Each row class carries precomputed text, tone names, brushes and
 * visibilities, so a binding can use a value as it stands. In the picker, typing clears any
 * earlier pick and restarts a 220 ms debounce. When the timer fires, SearchAsync runs the supplied
 * search and drops any result a newer search or a pick has superseded, then Render rebuilds the
 * suggestion rows. A click or Return on a row goes through Pick, which sets Value and notifies the
 * caller through the changed callback.
 */
using Quavilia.Libs;
using static Quavilia.Libs.Newton;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace Quavilia.Windows
{
    public partial class AdminWindow
    {
        /// <summary>
        /// Each entry pairs a section key with its display label. The array order is the only
        /// ordering this table carries.
        /// </summary>
        private static readonly (string Key, string Label)[] ProfileSections =
        {
            ("overview",   "Overview"),
            ("alerts",     "Alerts"),
            ("launch",     "Launch issues"),
            ("characters", "Characters"),
            ("money",      "Money"),
            ("purchases",  "Purchases"),
            ("alts",       "Alts & devices"),
            ("activity",   "Activity"),
        };

        /// <summary>
        /// Maps a tab key to the permission names it is tied to. The comparer is ordinal, so a key
        /// must match exactly, including case. Several tabs share one permission. "servercommands"
        /// lists two permissions, and how they combine is decided wherever this table is read.
        /// </summary>
        private static readonly Dictionary<string, string[]> TabPerms =
            new Dictionary<string, string[]>(StringComparer.Ordinal)
            {
                ["users"]        = new[] { "players.view" },
                ["alts"]         = new[] { "players.identity" },
                ["online"]       = new[] { "players.online" },
                ["maintenance"]  = new[] { "server.access" },
                ["whitelist"]    = new[] { "server.access" },
                ["bans"]         = new[] { "bans.devices" },
                ["leaderboards"] = new[] { "leaderboards.hide" },
                ["staff"]        = new[] { "staff.manage" },
                ["servercommands"] = new[] { "server.notice", "server.commands" },
                ["shop"]         = new[] { "economy.shop" },
                ["servershop"]   = new[] { "economy.shop" },
                ["gifts"]        = new[] { "economy.giftcodes" },
                ["voting"]       = new[] { "votes.referrals" },
                ["referrals"]    = new[] { "votes.referrals" },
                ["trades"]       = new[] { "economy.trades" },
                ["mail"]         = new[] { "economy.mail" },
                ["patches"]      = new[] { "content.news" },
                ["discord"]      = new[] { "discord.settings" },
                ["audit"]        = new[] { "logs.audit" },
                ["chat"]         = new[] { "chat.view" },
                ["kill"]         = new[] { "logs.kills" },
                ["anticheat"]    = new[] { "anticheat.view" },
                ["hwidchanges"]  = new[] { "players.identity" },
                ["launchissues"] = new[] { "support.issues" },
                ["portgate"]     = new[] { "system.ops" },
                ["overview"]     = new[] { "stats.view" },
            };

        /// <summary>
        /// Each link kind used to group alt accounts is paired with a short label. "hardware" is
        /// shown as "Same PC" rather than as its key.
        /// </summary>
        private static readonly (string Kind, string Label)[] AltKinds =
        {
            ("hwid",     "HWID"),
            ("hardware", "Same PC"),
            ("mac",      "MAC"),
            ("ip",       "IP"),
        };

        /// <summary>
        /// Turns a hardware serial component key into a readable noun for messages. The default
        /// string comparer is case-sensitive, so the keys must arrive in lower case to match.
        /// </summary>
        private static readonly Dictionary<string, string> HwidSerialNames = new Dictionary<string, string>
        {
            ["uuid"]  = "system UUID",
            ["board"] = "motherboard",
            ["bios"]  = "BIOS",
            ["disk"]  = "disk",
            ["mac"]   = "network adapter",
        };

        /// <summary>Chat type id → display name.</summary>
        private static readonly Dictionary<int, string> _chatTypeNames = new Dictionary<int, string>
        {
            [2] = "Server", [3] = "General", [4] = "Whisper",
            [7] = "Guild", [15] = "Roleplay", [23] = "Officers",
        };

        // ── Accounts (DataGrid backing) ─────────────────
        private sealed class UserRowView
        {
            /// <summary>
            /// Keeps the source summary so a row action can reach the full account record. The
            /// null! initializer means the row builder is expected to set it.
            /// </summary>
            public AdminUserSummary Inner { get; set; } = null!;
            public string Title { get; set; }
            public string Sub { get; set; }
            public string DiscordName { get; set; }
            public Brush DiscordBrush { get; set; } = null!;
            public string DiscordIdText { get; set; }
            /// <summary>
            /// The Visibility properties are worked out when the row is built, so the view can hide
            /// a part without evaluating any logic itself.
            /// </summary>
            public Visibility DiscordIdVisibility { get; set; }
            public string PresenceLabel { get; set; }
            public string PresenceTone { get; set; }
            public Brush PresenceBrush { get; set; } = null!;
            public string PresenceTip { get; set; }
            public Visibility PresenceVisibility { get; set; }
            public string FlagLabel { get; set; }
            public string FlagTone { get; set; }
            public Brush FlagBrush { get; set; } = null!;
            public Visibility FlagVisibility { get; set; }
            public string LastLogin { get; set; }
            public string LastLoginTip { get; set; }
            public string Joined { get; set; }
            public string Cash { get; set; }
        }

        /// <summary>
        /// One alert line. Id identifies the alert for row actions, and ActionsVisibility decides
        /// whether those actions are shown for the alert's current status.
        /// </summary>
        private sealed class AlertRow
        {
            public long Id { get; set; }
            public string When { get; set; }
            public string KindLabel { get; set; }
            public string KindTone { get; set; }
            public Brush KindBrush { get; set; }
            public string Detail { get; set; }
            public string Mi { get; set; }
            public string Hits { get; set; }
            public string Status { get; set; }
            public string StatusLabel { get; set; }
            public string StatusTone { get; set; }
            public Brush StatusBrush { get; set; }
            public Visibility ActionsVisibility { get; set; }
        }

        private sealed class LaunchIssueView
        {
            /// <summary>
            /// Nullable because an issue may have no known account, and a row with no account has
            /// nothing to open.
            /// </summary>
            public Guid? AccountId { get; set; }
            public string When { get; set; }
            public string Player { get; set; }
            public string Label { get; set; }
            public string Tone { get; set; }
            public Brush ToneBrush { get; set; }
            public string Detail { get; set; }
            public string Hits { get; set; }
            public string From { get; set; }
            public string Version { get; set; }
        }

        /// <summary>
        /// Inner keeps the original crash record alongside its formatted text, so a handler can use
        /// the full data.
        /// </summary>
        private sealed class LaunchCrashView
        {
            public LaunchCrash Inner { get; set; }
            public Guid? AccountId { get; set; }
            public string When { get; set; }
            public string Player { get; set; }
            public string Error { get; set; }
            public string Message { get; set; }
            public string Version { get; set; }
        }

        /// <summary>
        /// One queued server command. No is its number, and CancelVisibility shows the cancel
        /// action only where the builder allows it for that status.
        /// </summary>
        private sealed class ServerCommandView
        {
            public long No { get; set; }
            public string Runs { get; set; }
            public string Queued { get; set; }
            public string Command { get; set; }
            public string Repeats { get; set; }
            public string Status { get; set; }
            public string Tone { get; set; }
            public Brush ToneBrush { get; set; }
            public Visibility CancelVisibility { get; set; }
        }

        // ═══════════════════════════════════════════════
        //  SHARED SEARCH PICKERS
        // ═══════════════════════════════════════════════

        /// <summary>
        /// An inline type-ahead: as the admin types, matches appear under the box, and picking one
        /// fills the real value.
        /// </summary>
        private sealed class Picker
        {
            /// <summary>
            /// The single element a caller places in its layout. It stacks the text box, the
            /// picked-value line and the suggestion list.
            /// </summary>
            public readonly StackPanel View = new StackPanel();
            private readonly System.Windows.Controls.TextBox _box;
            private readonly System.Windows.Controls.TextBlock _picked;
            private readonly Border _listHost;
            private readonly StackPanel _list = new StackPanel();
            /// <summary>
            /// The suggestions currently rendered. _hover indexes both this list and _list's
            /// children, which Render keeps in the same order.
            /// </summary>
            private List<ServerCommandHit> _hits = new List<ServerCommandHit>();
            private int _hover;
            /// <summary>
            /// Bumped by every search and by Pick. A search whose captured number no longer matches
            /// has been superseded and discards its results.
            /// </summary>
            private int _seq;
            private readonly AdminWindow _w;
            private readonly Func<string, Task<List<ServerCommandHit>>> _search;
            private readonly Action _changed;
            /// <summary>
            /// Delays searching until typing pauses, so each keystroke does not start its own
            /// request.
            /// </summary>
            private readonly DispatcherTimer _debounce;

            /// <summary>The picked value, or null when what's in the box isn't a pick yet.</summary>
            public string? Value { get; private set; }

            /// <summary>The raw text in the box.</summary>
            public string Text => _box.Text;

            /// <summary>
            /// The label of the last pick. Comparing the box text with it tells a real edit apart
            /// from the box simply showing the pick.
            /// </summary>
            private string? _pickedLabel;

            /// <summary>
            /// The changed callback fires on every text change and on every pick, so the caller can
            /// re-check its own state, such as whether a form can be submitted.
            /// </summary>
            public Picker(AdminWindow w, string placeholder, Func<string, Task<List<ServerCommandHit>>> search, Action changed)
            {
                _w = w;
                _search = search;
                _changed = changed;

                // FindResource throws if the style key cannot be found, so the window must define
                // "QuaviliaTextField".
                _box = new System.Windows.Controls.TextBox
                {
                    Style = (Style)w.FindResource("QuaviliaTextField"),
                    ToolTip = placeholder,
                };
                _picked = new System.Windows.Controls.TextBlock
                {
                    FontSize = 10.5,
                    Foreground = w.Res("GreenBright"),
                    Margin = new Thickness(0, 4, 0, 0),
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    Visibility = Visibility.Collapsed,
                };
                // The list is capped at 230 px high and scrolls past that. The scroll viewer is
                // not focusable, so it does not take keyboard focus from the box.
                _listHost = new Border
                {
                    Background = w.Res("BgPanel"),
                    BorderBrush = w.Res("StrokeSoft"),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(6),
                    Margin = new Thickness(0, 4, 0, 0),
                    Padding = new Thickness(2),
                    Visibility = Visibility.Collapsed,
                    Child = new ScrollViewer { MaxHeight = 230, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Focusable = false, Content = _list },
                };
                View.Children.Add(_box);
                View.Children.Add(_picked);
                View.Children.Add(_listHost);

                // The tick stops the timer before searching, so one pause in typing gives exactly
                // one search.
                _debounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(220) };
                _debounce.Tick += async (_, _) => { _debounce.Stop(); await SearchAsync(); };

                // During Pick, Value and _pickedLabel are set before the box text, so the text
                // change Pick causes matches the label and does not clear the new pick.
                _box.TextChanged += (_, _) =>
                {
                    // Editing the text discards any earlier pick — otherwise the box would still
                    // resolve to an item the admin is mid-way through replacing.
                    if (_box.Text != _pickedLabel && Value != null)
                    {
                        Value = null;
                        _picked.Visibility = Visibility.Collapsed;
                    }
                    _changed();

                    // Stop followed by Start restarts the full 220 ms wait. For example, keys
                    // typed 100 ms apart keep pushing the search back until 220 ms after the last
                    // one.
                    _debounce.Stop();
                    _debounce.Start();
                };
                // Focusing the box searches at once, even with empty text, so suggestions can
                // appear before anything is typed.
                _box.GotKeyboardFocus += async (_, _) => await SearchAsync();
                _box.PreviewKeyDown += Box_PreviewKeyDown;
                // When focus leaves the whole picker panel, the list hides even if Shown is set.
                // Shown only matters when Render picks the visibility.
                View.IsKeyboardFocusWithinChanged += (_, e) => { if ((bool)e.NewValue == false) _listHost.Visibility = Visibility.Collapsed; };
            }

            /// <summary>Shows the suggestion list even while the box doesn't have keyboard focus.</summary>
            public bool Shown { get; set; }

            /// <summary>
            /// Public, so a caller can refresh the suggestions directly. The number captured here
            /// is checked after the await to detect a newer search or a pick.
            /// </summary>
            public async Task SearchAsync()
            {
                int seq = ++_seq;
                var text = (_box.Text ?? "").Trim();

                // While the box still shows the picked label, no search runs and the list stays
                // closed. The trimmed text is what gets compared.
                if (Value != null && text == _pickedLabel)
                {
                    _listHost.Visibility = Visibility.Collapsed;
                    return;
                }

                List<ServerCommandHit> hits;
                // A null result and a thrown exception both become an empty list, which Render
                // turns into a collapsed list.
                try { hits = await _search(text) ?? new List<ServerCommandHit>(); }
                catch { hits = new List<ServerCommandHit>(); }

                // For example, typing "ab" starts search 1 and "abc" starts search 2. If search 1
                // finishes last, 1 != 2 and its results are ignored.
                if (seq != _seq)
                    return;

                _hits = hits;
                // The highlight goes back to the first row, so Return right after new results
                // picks the top match.
                _hover = 0;
                Render();
            }

            /// <summary>
            /// Rebuilds every row from _hits on each call. No row is reused, so handlers from an
            /// earlier list never act on new hits.
            /// </summary>
            private void Render()
            {
                _list.Children.Clear();
                for (var i = 0; i < _hits.Count; i++)
                {
                    var hit = _hits[i];
                    // Copies the loop counter, because a for loop shares a single variable across
                    // closures. Without the copy, every row's MouseEnter would see the final
                    // count.
                    var index = i;
                    var inner = new StackPanel();
                    inner.Children.Add(new TextBlock { Text = hit.Label, FontSize = 12.5, FontWeight = FontWeights.SemiBold, Foreground = _w.Res("TextMain"), TextTrimming = TextTrimming.CharacterEllipsis });
                    if (!string.IsNullOrEmpty(hit.Detail))
                        inner.Children.Add(new TextBlock { Text = hit.Detail, FontSize = 10.5, Foreground = _w.Res("Text4"), TextTrimming = TextTrimming.CharacterEllipsis });

                    var row = new Border
                    {
                        Padding = new Thickness(8, 5, 8, 5),
                        CornerRadius = new CornerRadius(4),
                        Cursor = System.Windows.Input.Cursors.Hand,
                        Background = Brushes.Transparent,
                        Child = inner,
                    };
                    row.MouseEnter += (_, _) => { _hover = index; Hover(); };
                    // The pick happens on mouse down and marks the event handled, so it completes
                    // before the focus change can collapse the list.
                    row.MouseLeftButtonDown += (_, ev) => { Pick(hit); ev.Handled = true; };
                    _list.Children.Add(row);
                }

                var wasShown = _listHost.Visibility == Visibility.Visible;
                // The list is shown only when there is at least one hit and either the box has
                // focus or Shown is set.
                _listHost.Visibility = _hits.Count > 0 && (_box.IsKeyboardFocusWithin || Shown)
                    ? Visibility.Visible
                    : Visibility.Collapsed;
                Hover();

                // Once the list opens under the box, bring it into view so the rows the admin is
                // choosing from aren't hidden.
                if (!wasShown && _listHost.Visibility == Visibility.Visible)
                    _listHost.Dispatcher.BeginInvoke(new Action(() => _listHost.BringIntoView()), DispatcherPriority.Loaded);
            }

            /// <summary>
            /// Casts every child to Border, which holds because Render adds nothing else to _list.
            /// </summary>
            private void Hover()
            {
                for (var i = 0; i < _list.Children.Count; i++)
                    ((Border)_list.Children[i]).Background = i == _hover ? _w.Res("White06") : Brushes.Transparent;
            }

            private void Box_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
            {
                // Keys pass through untouched while no list is open, so arrows and Return keep
                // their normal meaning in the box.
                if (_listHost.Visibility != Visibility.Visible || _hits.Count == 0)
                    return;
                switch (e.Key)
                {
                    // The highlight is clamped to the list. With 3 hits, Down at index 2 stays at
                    // 2 and Up at 0 stays at 0, so Return always indexes a valid hit.
                    case System.Windows.Input.Key.Down: _hover = Math.Min(_hits.Count - 1, _hover + 1); Hover(); e.Handled = true; break;
                    case System.Windows.Input.Key.Up: _hover = Math.Max(0, _hover - 1); Hover(); e.Handled = true; break;
                    case System.Windows.Input.Key.Return: Pick(_hits[_hover]); e.Handled = true; break;
                    // Escape only hides the list and keeps _hits. The next search or focus can
                    // show it again.
                    case System.Windows.Input.Key.Escape: _listHost.Visibility = Visibility.Collapsed; e.Handled = true; break;
                }
            }

            /// <summary>
            /// Public, so a caller can preselect a value the same way a click does.
            /// </summary>
            public void Pick(ServerCommandHit hit)
            {
                _seq++; // a search still in flight must not repaint the list over this
                Value = hit.Value;
                _pickedLabel = hit.Label;
                // This text change runs the TextChanged handler. That handler keeps the new pick
                // but restarts the debounce, which the Stop call below cancels again.
                _box.Text = hit.Label;
                _box.CaretIndex = _box.Text.Length;
                _debounce.Stop();

                // The confirmation line shows the hit's detail, or its raw value when the hit has
                // no detail.
                _picked.Text = "✓ " + (string.IsNullOrEmpty(hit.Detail) ? hit.Value : hit.Detail);
                _picked.Visibility = Visibility.Visible;
                _listHost.Visibility = Visibility.Collapsed;
                _changed();
            }

            /// <summary>
            /// Returns the current list itself, which the next completed search replaces.
            /// </summary>
            public IReadOnlyList<ServerCommandHit> Hits => _hits;

            /// <summary>Replaces the box text.</summary>
            public void Type(string text)
            {
                // Goes through the same TextChanged handler as typing: a differing text clears any
                // pick, the changed callback runs and a debounced search is scheduled.
                _box.Text = text;
            }
        }

        /// <summary>One typed control per item field, by the field's declared kind.</summary>
        private sealed class FieldEditor
        {
            /// <summary>
            /// View is the control placed in the form. Read returns the value to submit together
            /// with the text to show for it. Search may be null.
            /// </summary>
            public System.Windows.FrameworkElement View = null!;
            public Func<(string Value, string Display)> Read = null!;

            public Picker? Search;
        }

        /// <summary>
        /// One referral. AccountId identifies the referred player for actions, and the two
        /// Visibility properties decide whether approve and remove are offered.
        /// </summary>
        private sealed class ReferralView
        {
            public Guid AccountId { get; set; }
            public string Player { get; set; }
            public string Referrer { get; set; }
            public string Set { get; set; }
            public string Played { get; set; }
            public string Status { get; set; }
            public string Tone { get; set; }
            public Brush ToneBrush { get; set; }
            public string Detail { get; set; }
            public Visibility ApproveVisibility { get; set; }
            public Visibility RemoveVisibility { get; set; }
        }

        /// <summary>
        /// One account hidden from the leaderboards, with its note, when it was hidden and by whom.
        /// </summary>
        private sealed class HiddenView
        {
            public Guid AccountId { get; set; }
            public string Family { get; set; }
            public string Login { get; set; }
            public string Note { get; set; }
            public string Hidden { get; set; }
            public string By { get; set; }

            /// <summary>
            /// Uses the family name unless it is null, empty or whitespace, and falls back to the
            /// login otherwise.
            /// </summary>
            public string Who => !string.IsNullOrWhiteSpace(Family) ? Family : Login;
        }

        /// <summary>
        /// One group of linked accounts. Ties and its tooltip describe what links the group, and
        /// Pills holds one badge per link.
        /// </summary>
        private sealed class AltGroupView
        {
            public string Title { get; set; }
            public string Ties { get; set; }
            public string TiesTip { get; set; }
            public List<AltPill> Pills { get; set; }
        }

        /// <summary>
        /// One badge: its text, a tone name plus a brush for colour, and a tooltip.
        /// </summary>
        private sealed class AltPill
        {
            public string Text { get; set; }
            public string Tone { get; set; }
            public Brush Brush { get; set; }
            public string Tip { get; set; }
        }

        private sealed class AltRowView
        {
            /// <summary>
            /// Points back to the row's group, so rows from one group share the same group data.
            /// </summary>
            public AdminWindow.AltGroupView Group { get; set; } = null!;
            public System.Guid AccountId { get; set; }
            public string Login { get; set; }
            public string Title { get; set; }
            public string Sub { get; set; }
            public string DiscordName { get; set; }
            public System.Windows.Media.Brush DiscordBrush { get; set; } = null!;
            public string StatusLabel { get; set; }
            public string StatusTone { get; set; }
            public System.Windows.Media.Brush StatusBrush { get; set; } = null!;
            public string StatusTip { get; set; }
            public System.Windows.Visibility StatusVisibility { get; set; }
            public string Shares { get; set; }
            public string SharesTip { get; set; }
            public string Played { get; set; }
            public string LastLogin { get; set; }
            public string LastLoginTip { get; set; }
        }

        /// <summary>
        /// Inner keeps the raw hardware ID change record. The other properties are its formatted
        /// columns, each with optional sub-text, tooltip or brush.
        /// </summary>
        private sealed class HwidChangeView
        {
            public HwidChange Inner { get; set; }
            public string When { get; set; }
            public string WhenTip { get; set; }
            public Brush WhenBrush { get; set; }
            public string Title { get; set; }
            public Brush TitleBrush { get; set; }
            public FontWeight TitleWeight { get; set; }
            public string Sub { get; set; }
            public string SubTip { get; set; }
            public string Label { get; set; }
            public string Tone { get; set; }
            public Brush ToneBrush { get; set; }
            public string Detail { get; set; }
            public string DetailTip { get; set; }
            public string Address { get; set; }
            public Brush AddressBrush { get; set; }
            public string AddressSub { get; set; }
            public string AddressTip { get; set; }
            public string AddressLine { get; set; }
            public string Others { get; set; }
            public Brush OthersBrush { get; set; }
            public string OthersSub { get; set; }
            public string OthersTip { get; set; }
            public string Around { get; set; }
            public Brush AroundBrush { get; set; }
            public string AroundSub { get; set; }
            public string AroundTip { get; set; }
        }

        /// <summary>
        /// MainKey and SubKey sit beside the item, so handlers can address the catalog entry
        /// without going back to Item.
        /// </summary>
        private sealed class ShopCatalogRow
        {
            public AdminShopItem Item { get; set; }
            public int MainKey { get; set; }
            public int SubKey { get; set; }
            public string DisplayName { get; set; }
            public string VisibleToggleLabel { get; set; }
            public Brush VisibleToggleForeground { get; set; }
        }

        /// <summary>
        /// AccountId is nullable, so a row can exist without a resolved account. AdminVisibility
        /// marks staff sessions.
        /// </summary>
        private sealed class OnlineRowView
        {
            public Guid? AccountId { get; set; }
            public string Family { get; set; }
            public Visibility AdminVisibility { get; set; }
            public string Login { get; set; }
            public string StatusLabel { get; set; }
            public string StatusTone { get; set; }
            public Brush StatusBrush { get; set; }
            public string StatusTip { get; set; }
            public string Character { get; set; }
            public string CharacterSub { get; set; }
            public string Server { get; set; }
            public string For { get; set; }
            public string Discord { get; set; }
            public Brush DiscordBrush { get; set; }
            public string LastSeen { get; set; }
            public Visibility ActionsVisibility { get; set; }
        }

        /// <summary>
        /// Kind keeps the raw numeric detection kind next to its label, so handlers can branch on
        /// the number rather than the text.
        /// </summary>
        private sealed class AcRow
        {
            public long Id { get; set; }
            public string When { get; set; }
            public string UserId { get; set; }
            public Guid? AccountId { get; set; }
            public int Kind { get; set; }
            public string KindLabel { get; set; }
            public string KindTone { get; set; }
            public Brush KindBrush { get; set; }
            public string Value { get; set; }
            public string Ip { get; set; }
            public string Status { get; set; }
            public string StatusLabel { get; set; }
            public string StatusTone { get; set; }
            public Brush StatusBrush { get; set; }
            public bool IsHard { get; set; }
            public string MemIntegrity { get; set; }
            public Brush MemIntegrityBrush { get; set; }
        }
    }
}
