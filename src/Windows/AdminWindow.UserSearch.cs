/*
 * Runs the admin window's player search. Pressing Return in the search box or clicking the search
 * button calls RefreshUsersAsync, which fetches user summaries for the trimmed query and turns
 * each one into a UserRowView. That view carries ready-made labels, tooltips, visibilities and
 * brushes looked up from the window's resources. Clicking a row, or pressing Return on the
 * selected row, opens that player's profile by account id. The partial class also declares the
 * window's private state fields.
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
using Newtonsoft.Json.Linq;
using Quavilia.Libs;
using static Quavilia.Libs.Newton;

namespace Quavilia.Windows {
    public partial class AdminWindow : Window {
        private Guid? _profileId;
        private AdminUserDetail _profile;
        private JArray _profileAlerts;
        private List<LaunchIssue> _profileIssues;
        private List<LaunchCrash> _profileCrashes;
        private DispatcherTimer _toastTimer;
        private bool _scReady;
        private bool _scBusy;
        private bool _scPolling;
        private long? _scOperatorUserNo;
        private string _scOperatorFamily;
        private double _scFieldHeight;
        private PatchState _patch;
        private DispatcherTimer _patchTimer;
        private int _patchTicks;
        private bool _patchLoading;
        private AdminReferralSettings _refSettings;
        private bool _refDirty;
        private bool _refShowing;
        private JObject _staff;
        private AltGroups _alts;
        private bool _altsKeepOnce;
        private string _profileReturnTab;
        private List<HwidChange> _hwidChanges;
        private bool _hwidKeepOnce;
        private Guid? _selectedGiftCodeId;
        private int _userDetailRenderToken;
        private bool _pgEnforcing;
        private bool _pgBusy;
        private int? _catalogFilterCategoryId;
        private int? _catalogFilterSubCategoryId;
        private DispatcherTimer _catalogSearchDebounce;
        private Point? _catalogDragStart;
        private object _catalogDragPayload;
        private long? _mailResolvedKey;
        private bool _suppressMailItem;
        private bool _unbanningSelected;
        private long _chatCursor;
        private DispatcherTimer _chatTimer;
        private long _killCursor;
        private DispatcherTimer _killTimer;
        private string _voteSelectedKey;
        private bool _voteFilling;
        private AdminDiscordSettings _dscSettings;
        private bool _maintenanceEnabled;
        private DispatcherTimer _catalogPollTimer;
        private long _catalogJobId;
        private DispatcherTimer _onlineUsersTimer;
        private WhitelistAdminView _whitelistView;
        private AdminGameLoginLock _gameLoginLock;
        private AcRow _acSelected;

        /// <summary>
        /// Only Return starts a search; other keys just edit the text.
        /// </summary>
        private async void TBUserSearch_KeyDown(object sender, KeyEventArgs e) {
            if (e.Key == Key.Return) {
                await RefreshUsersAsync();
            }
        }

        /// <summary>
        /// Shows the placeholder only while the box is empty. Whitespace-only text counts as typed,
        /// so it hides the placeholder.
        /// </summary>
        private void TBUserSearch_TextChanged(object sender, TextChangedEventArgs e) {
            TBUserSearchPh.Visibility = string.IsNullOrEmpty(TBUserSearch.Text) ? Visibility.Visible : Visibility.Collapsed;
        }

        private async void BtnUserSearch_Click(object sender, RoutedEventArgs e) {
            await RefreshUsersAsync();
        }

        /// <summary>
        /// Sends the trimmed query with the fixed arguments 100 and 0. A null result clears the
        /// list and shows the load-failure text. Any exception is only logged, so the previous rows
        /// and count stay on screen. Counts use N0 grouping, so 1234 users reads "1,234 players"
        /// with the current culture's separator, and exactly 1 reads "1 player".
        /// </summary>
        private async Task RefreshUsersAsync() {
            try {
                var users = await ApiHandler.AdminListUsersAsync(TBUserSearch.Text?.Trim(), 100, 0);
                LVUsers.ItemsSource = users?.Select(u => UserRow(u)).ToList();
                TBUsersCount.Text = users == null ? "Couldn't load players." : users.Count == 1 ? "1 player" : users.Count.ToString("N0") + " players";
            } catch (Exception ex) { Logger.Warn("User list refresh failed", ex); }
        }

        /// <summary>
        /// Builds one display row from a summary. A nickname is the title, with UserId as the
        /// subtitle. Without a nickname, UserId becomes the title and the subtitle reads "no family
        /// yet". A non-blank email is appended after " · ".
        /// </summary>
        private UserRowView UserRow(AdminUserSummary u) {
            var hasFamily = !string.IsNullOrWhiteSpace(u.Nickname);
            string sub = hasFamily ? u.UserId : "no family yet";
            if (!string.IsNullOrWhiteSpace(u.Email)) sub += " · " + u.Email;

            var hasDiscord = !string.IsNullOrWhiteSpace(u.DiscordId);

            var presenceLabel = "";
            var presenceTone = "neutral";
            string presenceTip = null;
            // A server number takes precedence over launcher status, so an in-game user always
            // shows IN GAME in green. If the launcher is not online as well, the tooltip adds a
            // note that it isn't calling in.
            if (u.InGameServerNo is int ig) {
                presenceLabel = "IN GAME";
                presenceTone = "green";
                presenceTip = "In game on " + GameNames.Server(ig) + (u.LauncherOnline ? "." : ". Their launcher isn't calling in.");
            } else if (u.LauncherOnline) {
                presenceLabel = "ONLINE";
                presenceTip = "Launcher open, not in game.";
            }

            var flagLabel = "";
            var flagTone = "neutral";
            // Locked is checked first, so a locked admin shows BANNED in red rather than ADMIN.
            if (u.Locked) { flagLabel = "BANNED"; flagTone = "red"; } else if (u.IsAdmin) { flagLabel = "ADMIN"; flagTone = "gold"; }
            // A missing LastLoginAt gives "never" and a null tooltip. Dates are converted to local
            // time before formatting.
            return new UserRowView {
                Inner = u,
                Title = hasFamily ? u.Nickname : u.UserId,
                Sub = sub,
                DiscordName = !hasDiscord ? "not linked" : string.IsNullOrWhiteSpace(u.DiscordHandle) ? "linked" : "@" + u.DiscordHandle,
                DiscordBrush = Res(hasDiscord ? "Text2" : "Text4"),
                DiscordIdText = u.DiscordId ?? "",
                DiscordIdVisibility = hasDiscord ? Visibility.Visible : Visibility.Collapsed,
                LastLogin = u.LastLoginAt is DateTime l ? Ago(l) : "never",
                LastLoginTip = u.LastLoginAt is DateTime lt ? lt.ToLocalTime().ToString("yyyy-MM-dd HH:mm") : null,
                Joined = u.CreatedAt.ToLocalTime().ToString("yyyy-MM-dd"),
                Cash = u.CashBalance.ToString("N0"),
                PresenceLabel = presenceLabel == "" ? null : presenceLabel,
                PresenceTone = presenceTone,
                PresenceBrush = Res(
                    presenceTone == "green" ? "GreenBright" :
                    presenceTone == "gold" ? "GoldBrush" :
                    presenceTone == "red" ? "RedBrush" : "SteelBrush"
                ),
                PresenceTip = presenceTip,
                PresenceVisibility = presenceLabel == "" ? Visibility.Collapsed : Visibility.Visible,
                FlagLabel = flagLabel,
                FlagTone = flagTone,
                FlagBrush = Res(
                    flagTone == "red" ? "RedBrush" :
                    flagTone == "green" ? "GreenBright" :
                    flagTone == "gold" ? "GoldBrush" : "Text4"
                ),
                FlagVisibility = flagLabel == "" ? Visibility.Collapsed : Visibility.Visible
            };
        }

        /// <summary>
        /// Casts the resource found under the key to Brush. FindResource throws when the key is not
        /// found, so every key passed here must exist in the window's resources.
        /// </summary>
        private Brush Res(string key) {
            return (Brush)this.FindResource(key);
        }

        #region ========== Profile ==========
        /// <summary>
        /// Walks up from the element actually clicked using Ancestor&lt;ListViewItem&gt;. Clicks
        /// that land outside a row yield no UserRowView and do nothing.
        /// </summary>
        private async void LVUsers_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
            var item = Ancestor<ListViewItem>(e.OriginalSource as DependencyObject);
            if (item?.DataContext is UserRowView row) {
                await OpenProfileAsync(row.Inner.AccountId, row.Title);
            }
        }

        /// <summary>
        /// Handled is set before the await because routing of the key event finishes once the
        /// handler yields at its first await. This stops Return from being processed further while
        /// the profile loads.
        /// </summary>
        private async void LVUsers_KeyDown(object sender, KeyEventArgs e) {
            if (e.Key == Key.Return && LVUsers.SelectedItem is UserRowView row) {
                e.Handled = true;
                await OpenProfileAsync(row.Inner.AccountId, row.Title);
            }
        }
        #endregion
    }
}
