using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Quavilia.Controls;
using Quavilia.Libs;
using static Quavilia.Libs.Newton;

namespace Quavilia.Windows
{
    /// <summary>
    /// Friends popup — borderless, draggable, opens above the launcher's bottom-right.
    /// Three tabs: Friends, Messages, Requests. Live data drives the friend list,
    /// the conversation list and the unread / pending-requests badges.
    /// </summary>
    public partial class FriendsPopup : Window
    {
        private static FriendsPopup? _instance;

        private List<FriendRow> _friends = new();

        // Popup-local cache of unread counts keyed by account id. Populated every
        // refresh from GetConversationsAsync. A friend missing from this dict has
        // unread = 0.
        private Dictionary<Guid, int> _unreadCache = new();

        // Conversations from the last refresh — re-rendered without a network hit
        // whenever the Messages tab is opened.
        private List<ConversationSummary> _conversations = new();

        // Refresh tick (ticks every 8s)
        private DispatcherTimer? _refresh;

        // chat-pane state
        private DispatcherTimer? _chatThreadTimer;
        private DispatcherTimer? _chatTypingTimer;
        private string? _chatThreadSig;     // signature for thread-refresh idempotency
        private DateTime _lastTypingPingSent = DateTime.MinValue;
        private Guid? _chatFriend;
        private string? _chatFriendUserId;
        private string? _chatFriendName;
        private bool _chatIsFriend;
        private bool _chatOnline;

        // reply-to state (cancellable banner above compose)
        private long? _replyToId;
        private string? _replyToFromName;
        private string? _replyToBody;

        private string _activeTab = "friends";
        /// <summary>
        /// Set after the first successful refresh; only later refreshes can play the chime.
        /// </summary>
        private bool _firstPollDone;            // suppress the chime on the initial load
        /// <summary>
        /// Incremented once per search so older responses can tell they are stale.
        /// </summary>
        private int _searchSeq;                 // drops out-of-order community-search results

        // Chat-expanded doubles the collapsed width, with the right half being the
        // inline chat pane.
        private const double WidthCollapsed = 380;
        private const double WidthExpanded = 760;
        private const double ChatPaneWidth = 380;

        private static readonly Brush DarkText = (Brush)new BrushConverter().ConvertFromString("#FF0E1418");

        // Conversation identity for the row-click handlers — the row's Tag holds the
        // friend's accounts id; this caches the rest (userId + display name + flags)
        // so the existing chat-pane open path can fire without another lookup.
        private sealed class ConvTarget
        {
            public Guid AccountId;
            public string UserId = "";
            public string Name = "";
            public bool Online;
            public bool IsFriend;
        }
        private readonly Dictionary<Guid, ConvTarget> _msgTargets = new();    // keyed by account id
        private readonly Dictionary<string, ConvTarget> _searchTargets =      // keyed by user_id, case-insensitive
            new(StringComparer.OrdinalIgnoreCase);

        public FriendsPopup()
        {
            InitializeComponent();
            Loaded += async (_, _) =>
            {
                await RefreshAsync();
                // The timer is only created after the first refresh completes, so the 8s cadence
                // starts from a loaded state.
                _refresh = new DispatcherTimer { Interval = TimeSpan.FromSeconds(8) };
                _refresh.Tick += async (_, _) => await RefreshAsync();
                _refresh.Start();
            };
            Closing += (_, _) => {
                try { _refresh?.Stop(); } catch { }
                try { _chatThreadTimer?.Stop(); } catch { }
                try { _chatTypingTimer?.Stop(); } catch { }
            };
            // The reference check keeps a closing stale popup from clearing a newer instance that
            // Toggle or OpenChatForUser has already stored.
            Closed += (_, _) => { if (ReferenceEquals(_instance, this)) _instance = null; };
        }

        public static void Toggle(Window owner)
        {
            // Closing also fires Closed, which clears _instance; it is nulled here too so the next
            // Toggle opens a fresh popup either way.
            if (_instance != null) { try { _instance.Close(); } catch { } _instance = null; return; }
            _instance = new FriendsPopup { Owner = owner };
            try
            {
                // The popup sits 20px in from the owner's right edge and 100px above its bottom,
                // with Top clamped to at least 20. It reads the popup's declared Width/Height,
                // because ActualWidth is 0 before Show. If the position can't be computed, the
                // window opens wherever WPF places it.
                _instance.Left = owner.Left + owner.ActualWidth - _instance.Width - 20;
                _instance.Top = Math.Max(20, owner.Top + owner.ActualHeight - _instance.Height - 100);
            }
            catch { }
            _instance.Show();
            _instance.Activate();
        }

        // Pops the popup open (if it isn't already) and opens the chat pane with userId.
        public static void OpenChatForUser(Window owner, string userId, string displayName, bool online)
        {
            // Empty userId → silently no-op rather than fire deep into the
            // chat-pane open path with garbage state.
            if (string.IsNullOrWhiteSpace(userId)) return;

            var popup = _instance;
            bool freshlyOpened = false;
            if (popup == null)
            {
                popup = new FriendsPopup { Owner = owner };
                _instance = popup;
                try
                {
                    popup.Left = owner.Left + owner.ActualWidth - popup.Width - 20;
                    popup.Top = Math.Max(20, owner.Top + owner.ActualHeight - popup.Height - 100);
                }
                catch { }
                popup.Show();
                freshlyOpened = true;
            }

            popup.Activate();

            // Give the refresh-driven caches (_friends + _unreadCache) a head start
            // before opening the chat so the trade button gating and unread badge
            // colour both reflect the real state. Only a freshly shown popup waits
            // ~150ms; calls on an already-open popup skip the delay.
            popup.Dispatcher.BeginInvoke(new Action(async () =>
            {
                if (freshlyOpened)
                    await System.Threading.Tasks.Task.Delay(150);

                // Look up the friend in the cached _friends list. If present,
                // open with their cached AccountId + nickname so the header + trade
                // button + chat all line up correctly. If absent (someone who isn't
                // currently a friend), fall back to OpenDmAsync, which returns the
                // other party's account id server-side.
                var cachedFriend = popup._friends?.FirstOrDefault(
                    f => string.Equals(f.UserId, userId, StringComparison.OrdinalIgnoreCase));
                if (cachedFriend != null)
                {
                    popup.OpenChatPane(
                        cachedFriend.AccountId,
                        cachedFriend.UserId,
                        popup.DisplayName(cachedFriend),
                        cachedFriend.Online,
                        isFriend: true);
                }
                else
                {
                    var dmOpen = await ApiHandler.OpenDmAsync(userId);
                    if (dmOpen == null || !dmOpen.Success)
                    {
                        ThemedDialog.Show(popup, dmOpen?.Message ?? "Couldn't open a chat with that player.", "Message");
                        return;
                    }
                    popup.OpenChatPane(
                        dmOpen.AccountId ?? Guid.Empty,
                        userId,
                        PlayerNames.Display(displayName, userId),
                        online,
                        isFriend: false);
                }
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        // ── chrome ──
        private static Brush Res(string key) => (Brush)Application.Current.FindResource(key);

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
            => VisualTreeUtil.TitleBarDrag(this, e);

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

        private void Tab_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.Tag is string tab) SetTab(tab);
        }

        private void SetTab(string tab)
        {
            _activeTab = tab;
            // Named elements are null until InitializeComponent has wired them. The tab is still
            // recorded, so a later refresh renders the right one.
            if (GridFriends == null) return;
            GridFriends.Visibility = tab == "friends" ? Visibility.Visible : Visibility.Collapsed;
            GridMessages.Visibility = tab == "messages" ? Visibility.Visible : Visibility.Collapsed;
            GridRequests.Visibility = tab == "requests" ? Visibility.Visible : Visibility.Collapsed;
            // Search bar lives only on Friends tab
            SearchBarPanel.Visibility = tab == "friends" ? Visibility.Visible : Visibility.Collapsed;
            if (tab == "messages") RenderMessages();
        }

        // ── search (Friends tab) ──
        private void BtnAddToggle_Click(object sender, RoutedEventArgs e)
        {
            bool willShow = AddInlinePanel.Visibility != Visibility.Visible;
            AddInlinePanel.Visibility = willShow ? Visibility.Visible : Visibility.Collapsed;
            if (willShow) TBAddFriend.Focus();
        }

        private void BtnAddCancel_Click(object sender, RoutedEventArgs e)
        {
            TBAddFriend.Text = string.Empty;
            AddInlinePanel.Visibility = Visibility.Collapsed;
        }

        private async void TBSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            string q = TBSearch.Text ?? string.Empty;
            TBSearchPlaceholder.Visibility = string.IsNullOrEmpty(q) ? Visibility.Visible : Visibility.Collapsed;
            BtnSearchClear.Visibility = string.IsNullOrEmpty(q) ? Visibility.Collapsed : Visibility.Visible;

            if (string.IsNullOrWhiteSpace(q))
            {
                // empty → restore default friend list rendering
                SecFriendsDefault.Visibility = Visibility.Visible;
                SecFriendsSearch.Visibility = Visibility.Collapsed;
                return;
            }

            SecFriendsDefault.Visibility = Visibility.Collapsed;
            SecFriendsSearch.Visibility = Visibility.Visible;
            // The trimmed query is what gets searched, but the text box keeps the user's raw text.
            await RenderSearchAsync(q.Trim());
        }

        private void BtnSearchClear_Click(object sender, RoutedEventArgs e)
            => TBSearch.Text = string.Empty;

        private async System.Threading.Tasks.Task RenderSearchAsync(string query)
        {
            // Sequence guard: drop any stale response that came back out of order.
            int seq = ++_searchSeq;
            // The query is lowercased once here and the names per row, giving a
            // culture-independent case-insensitive match.
            var ql = query.ToLowerInvariant();

            // ── PRIMARY: client-side filter over the in-memory friend list ──
            // Case-insensitive substring match on the display name.
            var matchFriends = _friends
                .Where(f => DisplayName(f).ToLowerInvariant().Contains(ql))
                .Select(FriendVm)
                .ToList();

            // Friends are populated synchronously, before the community lookup.
            ICSearchFriends.ItemsSource = matchFriends;
            HdrSearchFriends.Count = matchFriends.Count.ToString();
            HdrSearchFriends.Visibility = matchFriends.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            ICSearchFriends.Visibility = matchFriends.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

            // ── SECONDARY: community accounts ──
            List<AccountSearchRow>? community = null;
            try { community = await ApiHandler.SearchAccountsAsync(query); }
            catch (Exception ex) { Logger.Debug("Account search failed: " + ex.Message); }
            // Each call takes a new sequence number. Once the await returns, only the newest call
            // renders community results. The friend matches above were already drawn synchronously
            // for every call.
            if (seq != _searchSeq) return;

            // Filter out accounts already in the friend list.
            _searchTargets.Clear();
            // Accounts already on the friend list are dropped, so a person never shows in both
            // groups.
            var friendIds = new HashSet<Guid>(_friends.Select(f => f.AccountId));
            var community_vms = (community ?? new List<AccountSearchRow>())
                .Where(r => !friendIds.Contains(r.AccountId))
                .Select(r =>
                {
                    var display = PlayerNames.Display(r.Nickname, r.UserId);

                    // _searchTargets is filled inside Select, so entries only appear when ToList
                    // runs below. Because it is keyed case-insensitively by user id, a duplicate
                    // row overwrites the earlier one.
                    _searchTargets[r.UserId] = new ConvTarget
                    {
                        AccountId = r.AccountId,
                        UserId = r.UserId,
                        Name = display,
                        Online = r.Online,
                        IsFriend = false
                    };
                    return new {
                        UserId = r.UserId,
                        DisplayName = display,
                        StatusDot = r.Online ? Res("GreenBright") : Res("TextFaint"),
                        ActivityText = r.Online ? "Online" : "Offline"
                    };
                }).ToList();
            ICSearchCommunity.ItemsSource = community_vms;
            HdrSearchOther.Count = community_vms.Count.ToString();
            HdrSearchOther.Visibility = community_vms.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            ICSearchCommunity.Visibility = community_vms.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

            // ── NO MATCH only when both lists are empty ──
            bool noMatch = matchFriends.Count == 0 && community_vms.Count == 0;
            NoMatchPanel.Visibility = noMatch ? Visibility.Visible : Visibility.Collapsed;
            if (noMatch)
            {
                TBNoMatch.Inlines.Clear();
                // Inlines are cleared first so earlier inline runs don't survive the plain-text
                // assignment.
                TBNoMatch.Text = "No one named \"" + query + "\" found.";
            }
        }

        private async void BtnSendRequestAnyway_Click(object sender, RoutedEventArgs e)
        {
            string q = TBSearch.Text?.Trim();
            // The raw search text is sent as the user id of the request.
            if (string.IsNullOrEmpty(q)) return;
            await SendRequest(q);
        }

        private async System.Threading.Tasks.Task RefreshAsync()
        {
            try
            {
                var friends = await ApiHandler.GetFriendsAsync();
                _friends = friends ?? new List<FriendRow>();

                // Unread counts per conversation drive the row badges, the
                // Messages tab badge and the new-message chime.
                int prevTotalUnread = _unreadCache.Values.Sum();
                // The cache is emptied before the conversations call is awaited. Anything that
                // renders rows during that await shows no unread badges.
                _unreadCache.Clear();       // rebuilt from the conversations result below
                var convos = await ApiHandler.GetConversationsAsync();
                _conversations = convos ?? new List<ConversationSummary>();

                foreach (var c in _conversations)
                    _unreadCache[c.OtherAccountId] = c.UnreadCount;

                int totalUnread = _unreadCache.Values.Sum();

                // New unread arrived since the last refresh tick → chime. Gated on
                // _firstPollDone so opening the launcher with pre-existing unread
                // doesn't make a noise; only fresh arrivals do.
                if (_firstPollDone && totalUnread > prevTotalUnread)
                    NotificationSound.Play();
                _firstPollDone = true;

                RenderFriendList();

                // Messages tab is rendered from the cache only — re-render to match.
                if (_activeTab == "messages") RenderMessages();

                int convUnread = _conversations.Sum(c => c.UnreadCount);
                TBMessagesBadge.Text = convUnread.ToString();
                TBMessagesBadgeBorder.Visibility = convUnread > 0 ? Visibility.Visible : Visibility.Collapsed;

                // Request rows get a pre-formatted sub-line with the local send time.
                var reqs = await ApiHandler.GetFriendRequestsAsync("incoming");
                // A null result leaves ItemsSource null. The stale badge text is then hidden by
                // collapsing its border rather than reset.
                ICRequests.ItemsSource = reqs?.Select(r => new
                {
                    r.Id,
                    FromName = PlayerNames.Display(r.FromNickname, r.FromUserId),
                    Sub = "sent a friend request · " + r.CreatedAt.ToLocalTime().ToString("MMM dd, HH:mm")
                }).ToList();
                bool empty = reqs == null || reqs.Count == 0;
                TBReqsEmpty.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
                TBReqBadgeBorder.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;
                // The `!` holds because empty is false only when reqs is non-null.
                if (!empty) TBReqBadge.Text = reqs!.Count.ToString();
            }
            catch (Exception e) { Logger.Debug("FriendsPopup refresh failed: " + e.Message); }
        }

        private string DisplayName(FriendRow f) => PlayerNames.Display(f.Nickname, f.UserId);

        // Shapes the VM the friend-row DataTemplate binds against. Top-level property
        // names drive Tag + Text bindings without pulling FriendRow in. The row of the
        // friend whose chat pane is open is highlighted.
        private object FriendVm(FriendRow f)
        {
            int unread = _unreadCache.TryGetValue(f.AccountId, out var u) ? u : 0;
            // This highlight reads _chatFriend at render time, so every open or collapse
            // re-renders the list to move it.
            var isActiveChat = _chatFriend.HasValue && _chatFriend.Value == f.AccountId;
            return new
            {
                AccountId = f.AccountId,
                UserId = f.UserId,
                DisplayName = DisplayName(f),
                StatusDot = f.Online ? Res("GreenBright") : Res("TextFaint"),
                ActivityText = f.Online ? "Online" : "Offline",
                ActivityBrush = Res("TextMuted"),
                Where = "",
                UnreadCount = unread.ToString(),
                UnreadVisible = unread > 0 ? Visibility.Visible : Visibility.Collapsed,
                ChatBg = unread > 0 ? Res("GoldSoft") : Brushes.Transparent,
                ChatIcon = unread > 0 ? Res("GoldBrush") : Res("Text3"),
                RowBg = isActiveChat ? Res("GoldSoft") : Brushes.Transparent,
                RowBorder = isActiveChat ? Res("GoldBrush") : Brushes.Transparent,
                RowPad = isActiveChat ? new Thickness(10, 8, 12, 8) : new Thickness(12, 8, 12, 8)
            };
        }

        private void RenderFriendList()
        {
            // Online and Offline friends go into separate lists, each under a
            // collapsible FriendsGroupHeader showing its count.
            var online = _friends.Where(f => f.Online).ToList();
            var offline = _friends.Where(f => !f.Online).ToList();

            // Rows are rebuilt from FriendVm, which picks up the current unread cache and active
            // chat.
            ICFriends.ItemsSource = online.Select(FriendVm).ToList();
            ICFriendsOffline.ItemsSource = offline.Select(FriendVm).ToList();
            HdrOnline.Count = online.Count.ToString();
            HdrOffline.Count = offline.Count.ToString();
            TBOnlineCount.Text = $"{online.Count} online";
            TBFriendsEmpty.Visibility = _friends.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        // One shared collapse handler for both group headers — the sender picks
        // which list to show/hide.
        private void Group_Toggled(object sender, RoutedEventArgs e)
        {
            // The sender is compared by reference against the two header controls; any other
            // sender is ignored.
            if (sender == HdrOnline)
            {
                HdrOnline.IsOpen = !HdrOnline.IsOpen;
                ICFriends.Visibility = HdrOnline.IsOpen ? Visibility.Visible : Visibility.Collapsed;
            }
            else if (sender == HdrOffline)
            {
                HdrOffline.IsOpen = !HdrOffline.IsOpen;
                ICFriendsOffline.Visibility = HdrOffline.IsOpen ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        // ── Messages tab ──
        // Rendered from the cached _conversations list (populated in RefreshAsync) —
        // switching to the tab doesn't cost a network round-trip. A live friend gets
        // their presence from _friends; a conversation with someone not on the list
        // still renders, just shown offline. Unread rows bold the name and stamp a
        // count badge.
        private void RenderMessages()
        {
            // Targets are rebuilt on every render so a row click resolves against the rows
            // currently shown.
            _msgTargets.Clear();
            var friendIds = new HashSet<Guid>(_friends.Select(f => f.AccountId));

            // Build a row VM and record its click target (with the isFriend flag) so
            // OpenChatPane resolves it by id without a second round-trip.
            object ToConvRow(ConversationSummary c, bool isFriend)
            {
                // Presence comes only from _friends, so a conversation with a non-friend always
                // shows the offline dot.
                var friend = _friends.FirstOrDefault(f => f.AccountId == c.OtherAccountId);
                bool online = friend?.Online ?? false;
                var name = PlayerNames.Display(c.OtherNickname, c.OtherUserId);

                _msgTargets[c.OtherAccountId] = new ConvTarget
                {
                    AccountId = c.OtherAccountId,
                    UserId = c.OtherUserId,
                    Name = name,
                    Online = online,
                    IsFriend = isFriend
                };

                bool active = _chatFriend.HasValue && _chatFriend.Value == c.OtherAccountId;
                bool unread = c.UnreadCount > 0;
                return new {
                    AccountId = c.OtherAccountId,
                    DisplayName = name,
                    Preview = (c.LastFromMe ? "You: " : "") + PreviewReplyBody(c.LastBody),
                    When = RelTime(c.LastAt),
                    UnreadCount = c.UnreadCount.ToString(),
                    UnreadVisible = unread ? Visibility.Visible : Visibility.Collapsed,
                    NameWeight = unread ? FontWeights.Bold : FontWeights.SemiBold,
                    PreviewBrush = unread ? Res("Text2") : Res("TextMuted"),
                    WhenBrush = unread ? Res("GoldBrush") : Res("TextFaint"),
                    StatusDot = online ? Res("GreenBright") : Res("TextFaint"),
                    RowBg = active ? Res("GoldSoft") : Brushes.Transparent,
                    RowBorder = active ? Res("GoldBrush") : Brushes.Transparent,
                    RowPad = active ? new Thickness(10, 10, 12, 10) : new Thickness(12, 10, 12, 10)
                };
            }

            var friendsList = _conversations.Where(c => friendIds.Contains(c.OtherAccountId)).ToList();
            var othersList  = _conversations.Where(c => !friendIds.Contains(c.OtherAccountId)).ToList();

            ICMessages.ItemsSource = friendsList.Select(c => ToConvRow(c, true)).ToList();
            ICMessagesOther.ItemsSource = othersList.Select(c => ToConvRow(c, false)).ToList();

            // Friends group header — only shown when it has rows.
            HdrMsgFriends.Count = friendsList.Count.ToString();
            HdrMsgFriends.Visibility = friendsList.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            ICMessages.Visibility = friendsList.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

            // Others group header — hidden when empty (the empty-state text kicks in
            // only when BOTH groups are empty).
            bool othersVisible = othersList.Count > 0;
            HdrMsgOther.Count = othersList.Count.ToString();
            HdrMsgOther.Visibility = othersVisible ? Visibility.Visible : Visibility.Collapsed;
            ICMessagesOther.Visibility = othersVisible ? Visibility.Visible : Visibility.Collapsed;

            // Hairline divider between populated groups. Only drawn when BOTH
            // groups have rows.
            MsgHairline.Visibility = (friendsList.Count > 0 && othersVisible) ? Visibility.Visible : Visibility.Collapsed;

            // The empty-state text keys off the conversation count alone, which is zero exactly
            // when both groups are empty.
            TBMessagesEmpty.Visibility = _conversations.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void MessageRow_Click(object sender, MouseButtonEventArgs e)
        {
            Guid friendAccountId;
            if (sender is FrameworkElement fe && fe.Tag is Guid id) friendAccountId = id;
            else return;

            // A row whose target isn't in the map (for example after a re-render without it) does
            // nothing.
            if (!_msgTargets.TryGetValue(friendAccountId, out var target)) return;

            OpenChatPane(target.AccountId, target.UserId, target.Name, target.Online, target.IsFriend);
        }

        // ── add friend ──
        private async System.Threading.Tasks.Task DoAdd()
        {
            var uid = TBAddFriend.Text?.Trim();
            if (string.IsNullOrEmpty(uid)) return;
            await SendRequest(uid);
            // The input is cleared and hidden whatever the request returned; the dialog already
            // reported the outcome.
            TBAddFriend.Text = string.Empty;
            AddInlinePanel.Visibility = Visibility.Collapsed;
        }

        private async System.Threading.Tasks.Task SendRequest(string userId)
        {
            if (string.IsNullOrWhiteSpace(userId)) return;
            var r = await ApiHandler.SendFriendRequestAsync(userId);
            ThemedDialog.Show(this, r.Message ?? (r.Success ? "Sent." : "Failed."), "Friend request");
            if (r.Success) await RefreshAsync();
        }

        private async void BtnAdd_Click(object sender, RoutedEventArgs e) => await DoAdd();

        private async void TBAddFriend_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return) await DoAdd();
        }

        private async void BtnAccept_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.Tag is long id)
            {
                var r = await ApiHandler.AcceptFriendRequestAsync(id);
                if (!r.Success) ThemedDialog.Show(this, r.Message ?? "Failed.", "Friend request");
                // The list is refreshed even after a failure, so the requests list reflects the
                // server.
                await RefreshAsync();
            }
        }

        private async void BtnReject_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.Tag is long id)
            {
                await ApiHandler.RejectFriendRequestAsync(id);
                await RefreshAsync();
            }
        }

        private async void BtnRemove_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement fe || fe.Tag is not Guid aid) return;
            if (ThemedDialog.Show(this, "Remove this friend?", "Remove", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
            await ApiHandler.RemoveFriendAsync(aid);
            // If the chat pane was open with them, collapse it — the row is gone
            // so any subsequent send would error.
            if (_chatFriend.HasValue && _chatFriend.Value == aid) CollapseChatPane();
            await RefreshAsync();
        }

        // Trade invite on an online friend opens a kind dialog — Propose vs Live trade.
        // Offline friends always get the propose flow.
        private async void BtnTrade_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement fe || fe.Tag is not Guid accountId) return;
            var friend = _friends.FirstOrDefault(f => f.AccountId == accountId);
            if (friend == null) return;
            // Offline friends skip the kind dialog and go straight to a proposal.
            if (!friend.Online) { OpenPropose(friend.UserId, friend.Nickname); return; }

            // The dialog is owned by the launcher when there is one, so it isn't tied to this
            // popup's lifetime.
            var dlg = new Quavilia.Windows.Market.TradeKindDialog(DisplayName(friend), friend.Online) { Owner = Owner ?? this };
            dlg.ShowDialog();
            switch (dlg.Result)
            {
                case Quavilia.Windows.Market.TradeKindDialog.Choice.Live:
                    var inv = await ApiHandler.LiveTradeInviteAsync(friend.UserId);
                    if (inv == null || !inv.Success)
                        ThemedDialog.Show(this, inv?.Message ?? "Failed.", "Live trade");
                    else
                        new Quavilia.Windows.Market.LiveTradeWindow(inv.SessionId!.Value) { Owner = Owner ?? this }.Show();
                    break;
                case Quavilia.Windows.Market.TradeKindDialog.Choice.Propose:
                    OpenPropose(friend.UserId, friend.Nickname);
                    break;
            }
        }

        private void OpenPropose(string userId, string nickname)
        {
            new Quavilia.Windows.Market.ProposeTradeWindow(userId, nickname) { Owner = Owner ?? this }.Show();
        }

        // Message button on a friend row → opens the inline chat pane for that friend.
        // The button's Tag carries the friend's account id.
        private void BtnMessage_Click(object sender, RoutedEventArgs e)
        {
            OpenFriendChatFromTag(sender);
        }

        // Click anywhere on a friend row body opens the inline chat.
        private void FriendRow_Click(object sender, MouseButtonEventArgs e)
        {
            OpenFriendChatFromTag(sender);
        }

        private void OpenFriendChatFromTag(object sender)
        {
            Guid aid;
            if (sender is FrameworkElement fe && fe.Tag is Guid id) aid = id;
            else return;

            // Look up the FriendRow so OpenChatPane has the full picture (display
            // name, online flag) without an extra round-trip.
            var fr = _friends.FirstOrDefault(f => f.AccountId == aid);
            if (fr == null) return;
            OpenChatPane(aid, fr.UserId, DisplayName(fr), fr.Online, isFriend: true);
        }

        // Message ↗ on a community (non-friend) search row. Opens the DM rather
        // than sending a friend request — chatting with a non-friend doesn't need
        // a friend-request round trip.
        private void BtnCommunityMessage_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement fe || fe.Tag is not string userId) return;
            if (!_searchTargets.TryGetValue(userId, out var target)) return;

            // Fire-and-forget /dm/open — OpenChatPane opens immediately, and if this
            // fails the pane just shows no thread.
            _ = ApiHandler.OpenDmAsync(userId);
            OpenChatPane(target.AccountId, target.UserId, target.Name, target.Online, isFriend: false);
        }

        private async void BtnCommunityAdd_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement fe || fe.Tag is not string userId) return;
            await SendRequest(userId);
        }

        // ── chat pane (inline in the right half of the popup) ──
        private async void BtnAddFromChat_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(_chatFriendUserId)) return;
            await SendRequest(_chatFriendUserId);
        }

        private void OpenChatPane(Guid accountId, string userId, string name, bool online, bool isFriend)
        {
            _chatFriend = accountId;
            _chatFriendUserId = userId;
            // Always run through PlayerNames.Display so the header matches the
            // name shown on the rows.
            _chatFriendName = PlayerNames.Display(name, userId);
            _chatIsFriend = isFriend;
            _chatOnline = online;

            // _chatFriendName is set just above, so the header shows the same formatted name as
            // the rows.
            TBChatHeaderName.Text = _chatFriendName;
            TBChatHeaderStatus.Text = online ? "Online" : "Offline";
            ChatHeaderDot.Fill = online ? Res("GreenBright") : Res("TextFaint");
            ChatNotFriendPill.Visibility = isFriend ? Visibility.Collapsed : Visibility.Visible;
            ChatNonFriendBanner.Visibility = isFriend ? Visibility.Collapsed : Visibility.Visible;
            TBChatNonFriendText.Text = "You're not friends with " + _chatFriendName + ".";
            // Tag carries the friend's account id so BtnTrade_Click resolves the
            // FriendRow and routes through the Propose / Live-trade dialog flow.
            // Hidden in the non-friend state.
            BtnChatTrade.Tag = accountId;
            BtnChatTrade.Visibility = isFriend ? Visibility.Visible : Visibility.Collapsed;
            TBChatTyping.Visibility = Visibility.Collapsed;
            TBChatCompose.Text = string.Empty;
            ClearReplyState();

            // Open the chat column and widen the window.
            ColChat.Width = new GridLength(ChatPaneWidth);
            AnimateWidth(WidthExpanded);

            // Re-render the friend list with this friend marked active so the
            // highlight follows the open chat.
            RenderFriendList();
            if (_activeTab == "messages") RenderMessages();

            // Both chat timers are created once per popup and then only stopped and restarted.
            // Building a new one per open would stack extra Tick handlers.
            if (_chatThreadTimer == null)
            {
                _chatThreadTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(2500) };
                // The tick reads _chatFriend when it fires, not when the timer was built.
                // Switching friends therefore needs no new timer, and a collapsed pane (null)
                // makes the tick do nothing.
                _chatThreadTimer.Tick += async (_, _) => { if (_chatFriend.HasValue) await RefreshChatThreadAsync(_chatFriend.Value); };
            }
            _chatThreadTimer.Start();
            if (_chatTypingTimer == null)
            {
                _chatTypingTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(2000) };
                _chatTypingTimer.Tick += async (_, _) => await PollChatTypingAsync();
            }
            _chatTypingTimer.Start();

            TBChatCompose.Focus();
            // The signature is reset so the first fetch for this pane always rebinds. A reopened
            // chat whose thread is unchanged would otherwise keep an empty ItemsSource until a new
            // message arrives.
            _chatThreadSig = null;
            // The first thread fetch is fire-and-forget so the pane fills right away. The timer's
            // first tick only comes 2.5s after Start.
            _ = RefreshChatThreadAsync(accountId);
        }

        private void CollapseChatPane()
        {
            _chatFriend = null;
            _chatFriendUserId = null;
            _chatFriendName = null;
            _chatThreadSig = null;
            try { _chatThreadTimer?.Stop(); } catch { }
            try { _chatTypingTimer?.Stop(); } catch { }
            AnimateWidth(WidthCollapsed, () => ColChat.Width = new GridLength(0));
            // Clear the bubbles so a re-open doesn't flash the previous friend's
            // thread for one frame before the new fetch lands.
            ICChatThread.ItemsSource = null;
            TBChatTyping.Visibility = Visibility.Collapsed;
            // Active-row highlights only apply while the pane is open — re-render
            // both lists now the pane's gone so the leftover highlight clears.
            RenderFriendList();
            if (_activeTab == "messages") RenderMessages();
        }

        private void BtnChatClose_Click(object sender, RoutedEventArgs e) => CollapseChatPane();

        private void AnimateWidth(double to, Action? onCompleted = null)
        {
            // The animation starts from the current effective Width. A collapse fired mid-expand
            // therefore continues from wherever the window is, rather than jumping to the last
            // settled width.
            var anim = new DoubleAnimation(Width, to, new Duration(TimeSpan.FromMilliseconds(220)))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseInOut }
            };
            anim.Completed += (_, _) =>
            {
                // Release the animation's hold on Width, then pin the final value.
                BeginAnimation(WidthProperty, null);
                Width = to;
                onCompleted?.Invoke();
            };
            BeginAnimation(WidthProperty, anim);
        }

        private async System.Threading.Tasks.Task RefreshChatThreadAsync(Guid friendAccountId, bool forceScroll = false)
        {
            try
            {
                // Stick to the bottom across refreshes — if the user has scrolled up
                // to read history, keep them there; if they're already near the bottom,
                // pull them down to the newest message after every refresh tick.
                bool wasAtBottom = forceScroll || (SVChatThread != null && SVChatThread.ScrollableHeight > 0
                    ? SVChatThread.VerticalOffset >= SVChatThread.ScrollableHeight - 48
                    : true);

                var thread = await ApiHandler.GetThreadAsync(friendAccountId, 200);
                if (thread == null) return;

                // Signature-based idempotency. The chat thread polls every 2.5s while
                // the pane is open; comparing a cheap signature (count | last-msg-id)
                // skips the ItemsSource rebind when nothing's changed, so the bubbles
                // don't blink on every tick.
                string sig = thread.Count + "|" + (thread.LastOrDefault()?.Id.ToString() ?? "");
                // The signature joins the message count and last id, e.g. "37|1042". A tick with
                // the same count and last id skips the rebind. forceScroll always rebinds, even
                // when the signature matches.
                if (!forceScroll && sig == _chatThreadSig) return;
                _chatThreadSig = sig;

                ICChatThread.ItemsSource = thread.Select(m => new {
                    m.Id,
                    Body = m.Body,
                    When = m.SentAt.ToLocalTime().ToString("HH:mm"),
                    m.FromMe,
                    BubbleAlign = m.FromMe ? HorizontalAlignment.Right : HorizontalAlignment.Left,
                    BubbleBg = m.FromMe ? Res("GoldSoft") : Res("White04"),
                    BubbleBorder = m.FromMe ? Res("Gold33") : Res("StrokeBrush"),
                    HasReply = m.ReplyToId.HasValue && !string.IsNullOrEmpty(m.ReplyToBody),
                    ReplyFrom = m.ReplyToId.HasValue
                        ? (m.ReplyToFromMe ? "You" : PlayerNames.Display(m.ReplyToFromNickname, m.ReplyToFromUserId))
                        : "",
                    ReplyPreview = PreviewReplyBody(m.ReplyToBody)
                }).ToList();

                // Only yank the viewport down when the user was already at the
                // bottom before this refresh. If they'd scrolled up to read history,
                // new bubbles arriving off-screen below stay off-screen — the user's
                // reading position is theirs to keep.
                if (wasAtBottom)
                    Dispatcher.BeginInvoke(new Action(() => SVChatThread?.ScrollToEnd()),
                        System.Windows.Threading.DispatcherPriority.Background);

                // Only existing keys are zeroed here. The next RefreshAsync rebuilds the whole
                // cache from the server's counts.
                if (_unreadCache.ContainsKey(friendAccountId)) _unreadCache[friendAccountId] = 0;

                RenderFriendList();
                if (_activeTab == "messages") RenderMessages();
            }
            catch (Exception e) { Logger.Debug("FriendsPopup chat thread refresh failed: " + e.Message); }
        }

        private async System.Threading.Tasks.Task PollChatTypingAsync()
        {
            if (!_chatFriend.HasValue)
            {
                TBChatTyping.Visibility = Visibility.Collapsed;
                return;
            }
            try
            {
                var resp = await ApiHandler.IsTypingAsync(_chatFriend.Value);
                if (resp != null && resp.Typing)
                {
                    // The fallback covers a poll that fires after the name was cleared.
                    TBChatTyping.Text = (_chatFriendName ?? "Friend") + " is typing…";
                    TBChatTyping.Visibility = Visibility.Visible;
                }
                else
                {
                    TBChatTyping.Visibility = Visibility.Collapsed;
                }
            }
            catch { TBChatTyping.Visibility = Visibility.Collapsed; }
        }

        // Wired up via XAML — rebinds the Send-button fill + arrow-glyph stroke every
        // keystroke, and throttles a local "I'm typing" ping at most once per second.
        private void TBChatCompose_TextChanged(object sender, TextChangedEventArgs e)
        {
            bool hasText = !string.IsNullOrWhiteSpace(TBChatCompose.Text);
            if (BtnChatSend != null)
            {
                BtnChatSend.Background = hasText ? Res("GoldBrush") : Brushes.Transparent;
                SendIcon.Stroke = hasText ? DarkText : Res("Text3");
            }
            if (!_chatFriend.HasValue || !hasText) return;
            var now = DateTime.UtcNow;
            // The ping is sent at most once per 1000ms. Keystrokes at 0ms, 400ms and 1100ms send
            // pings at 0 and 1100 only.
            if ((now - _lastTypingPingSent).TotalMilliseconds < 1000) return;
            _lastTypingPingSent = now;
            _ = ApiHandler.SendTypingPingAsync(_chatFriend.Value);
        }

        // Enter sends; Shift+Enter falls through to the compose box.
        private async void TBChatCompose_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return && !Keyboard.IsKeyDown(Key.LeftShift) && !Keyboard.IsKeyDown(Key.RightShift))
            {
                e.Handled = true;
                await SendChatAsync();
            }
        }

        private async void BtnChatSend_Click(object sender, RoutedEventArgs e) => await SendChatAsync();

        // Item picker inserts an [item:KEY] token at the caret. Both pickers delegate
        // to InsertAtCursor(text), which keeps the caret on the far side of the
        // inserted token so the player can keep typing naturally.
        private void BtnInsertItem_Click(object sender, RoutedEventArgs e)
        {
            var picker = new Quavilia.Windows.Market.ItemPickerDialog { Owner = this };
            // Both a cancelled dialog and a dialog without a picked key leave the text unchanged.
            if (picker.ShowDialog() != true || !picker.PickedMainKey.HasValue) return;
            InsertAtCursor("[item:" + picker.PickedMainKey.Value + "]");
        }

        // Inserts with surrounding spaces so "word[gif:url]word" lands cleanly — InsertAtCursor
        // is text-blind, so the padding has to be in the literal.
        private void BtnInsertGif_Click(object sender, RoutedEventArgs e)
        {
            var gpick = new Quavilia.Windows.Market.GifPickerDialog { Owner = this };
            if (gpick.ShowDialog() != true || string.IsNullOrEmpty(gpick.PickedUrl)) return;
            InsertAtCursor(" [gif:" + gpick.PickedUrl + "] ");
        }

        private void InsertAtCursor(string text)
        {
            var box = TBChatCompose;
            // The caret ends just past the insert. For example, "hi there" with the caret at 3
            // plus "[item:5]" (8 chars) leaves the caret at 11.
            int idx = box.CaretIndex;
            box.Text = box.Text.Insert(idx, text);
            box.CaretIndex = idx + text.Length;
            box.Focus();
        }

        // ── Reply ↳ flow ──
        // MenuItem.Tag and FrameworkElement.Tag both carry the bubble's VM (long id,
        // string body, bool fromMe). A single handler covers the right-click context
        // menu *and* the reply icon button.
        private void MenuReply_Click(object sender, RoutedEventArgs e)
            => StartReply((sender as FrameworkElement)?.Tag);

        private void BtnReplyIcon_Click(object sender, RoutedEventArgs e)
            => StartReply((sender as FrameworkElement)?.Tag);

        private void StartReply(object? item)
        {
            if (item == null) return;
            var t = item.GetType();
            // Read through reflection so the same handler works across the bubble VM
            // shape and any future row that picks up the same Id/Body/FromMe trio.
            long? id = t.GetProperty("Id")?.GetValue(item) as long?;
            string? body = t.GetProperty("Body")?.GetValue(item) as string;
            bool fromMe = (t.GetProperty("FromMe")?.GetValue(item) as bool?) ?? false;
            // Without an id there is nothing to reply to, so the banner state is left untouched.
            if (!id.HasValue) return;

            _replyToId = id.Value;
            // This is banner text ("yourself" or the chat partner's display name). Nothing sends it
            // to the server; only _replyToId goes out with the message.
            _replyToFromName = fromMe ? "yourself" : (_chatFriendName ?? "(no family name yet)");
            _replyToBody = body ?? "";

            TBReplyTo.Text = "Replying to " + (string.IsNullOrEmpty(_replyToFromName) ? "—" : _replyToFromName);
            TBReplyPreview.Text = PreviewReplyBody(_replyToBody);
            ReplyBanner.Visibility = Visibility.Visible;
            TBChatCompose.Focus();
        }

        private void BtnCancelReply_Click(object sender, RoutedEventArgs e) => ClearReplyState();

        private void ClearReplyState()
        {
            _replyToId = null;
            _replyToFromName = null;
            _replyToBody = null;
            if (ReplyBanner != null) ReplyBanner.Visibility = Visibility.Collapsed;
        }

        // Collapse markup tokens so a [gif:url] / [item:KEY] body doesn't flood the
        // banner or strip, and cap the length.
        private static string PreviewReplyBody(string? body)
        {
            if (string.IsNullOrEmpty(body)) return "";
            // Line breaks become spaces first so the preview stays on one line. The token regexes
            // then only need to match within a single line.
            string s = body.Replace("\r", " ").Replace("\n", " ");
            s = System.Text.RegularExpressions.Regex.Replace(s, @"\[gif:[^\]]+\]", "[GIF]");
            s = System.Text.RegularExpressions.Regex.Replace(s, @"\[item:[^\]]+\]", "[item]");
            // The cap keeps the result at 118 chars at most. A 200-char body becomes its first 117
            // chars plus "…".
            if (s.Length > 120) s = s.Substring(0, 117) + "…";
            return s;
        }

        // Relative formatter for conversation rows: "now" / "5m" / "2h" / "yest." /
        // "3d" / "MMM dd".
        private static string RelTime(DateTime utc)
        {
            // ToUniversalTime leaves a Utc value unchanged and treats an Unspecified value as
            // local. Whole units are truncated: 90 minutes gives "1h", 30 hours gives "yest.", 50
            // hours gives "2d", and 8 days falls through to the date.
            var d = DateTime.UtcNow - utc.ToUniversalTime();
            if (d.TotalMinutes < 1) return "now";
            if (d.TotalMinutes < 60) return ((int)d.TotalMinutes) + "m";
            if (d.TotalHours < 24) return ((int)d.TotalHours) + "h";
            if (d.TotalDays < 2) return "yest.";
            if (d.TotalDays < 7) return ((int)d.TotalDays) + "d";
            return utc.ToLocalTime().ToString("MMM dd");
        }

        private async System.Threading.Tasks.Task SendChatAsync()
        {
            // The account id and user id are both required, because the send goes by user id and
            // the refresh goes by account id.
            if (!_chatFriend.HasValue || string.IsNullOrEmpty(_chatFriendUserId)) return;
            var body = TBChatCompose.Text?.Trim();
            if (string.IsNullOrEmpty(body)) return;

            // Disabling the box stops a second Enter from starting another send while the first is
            // in flight. finally re-enables it on every path, including a failed send.
            TBChatCompose.IsEnabled = false;
            try
            {
                // The reply id goes with the message and is cleared only on success, so a failed
                // send keeps both the text and the reply target.
                var r = await ApiHandler.SendMessageAsync(_chatFriendUserId, body, _replyToId);
                if (!r.Success)
                {
                    // Show the error and keep the text in the box so the user can fix + resend.
                    ThemedDialog.Show(this, r.Message ?? "Send failed.");
                    return;
                }
                TBChatCompose.Text = string.Empty;
                ClearReplyState();
                // forceScroll bypasses the signature check and pins the view to the newest
                // message, the one just sent.
                if (_chatFriend.HasValue) await RefreshChatThreadAsync(_chatFriend.Value, forceScroll: true);
            }
            finally
            {
                TBChatCompose.IsEnabled = true;
                TBChatCompose.Focus();
            }
        }
    }
}
