/*
 * Admin window handlers for several server-side admin tabs: who is online, launcher maintenance
 * and the hero banner, the download whitelist with its game login lock and lock check, password
 * reset, and anti-cheat detections. Most tabs follow one pattern: a Refresh...Async method asks
 * ApiHandler for the current state and fills controls or a list, and the button handlers send a
 * change, show the server's message, then call that refresh again so the screen shows what the
 * server now holds. Loaded state is kept in fields (_onlineRows, _maintenanceEnabled and
 * _maintenanceMessage, _whitelistView, _gameLoginLock, _acFilter, _acSelected), and later handlers
 * read those fields rather than the controls. The refresh methods catch and log exceptions, so a
 * failing call leaves the tab as it was. The online list also has a 15-second DispatcherTimer that
 * keeps reloading while the "online" tab is current.
 */
using Quavilia.Libs;
using static Quavilia.Libs.Newton;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Quavilia.Windows
{
    public partial class AdminWindow
    {
        /// <summary>
        /// Sends a free-text message to the account on the clicked online row, taking the whole row
        /// view from the button's Tag. It returns without a request when the row has no account,
        /// the dialog is cancelled, or the trimmed text is empty, so a blank message never goes
        /// out. The online list is not reloaded afterwards.
        /// </summary>
        private async void BtnOnlineMessage_Click(object sender, RoutedEventArgs e)
        {
            var row = (sender as FrameworkElement)?.Tag as OnlineRowView;
            if (row == null || row.AccountId == null) return;

            var dlg = new SimpleEditDialog("Message " + row.Family,
                new[] { ("Message text (per line OK)", "") }) { Owner = this };
            if (dlg.ShowDialog() != true) return;
            string message = (dlg.Values[0] ?? "").Trim();
            if (string.IsNullOrEmpty(message)) return;

            // AccountId was checked for null above, so .Value is set here; the Guid is sent in its
            // string form.
            var result = await ApiHandler.SendMessageAsync(row.AccountId.Value.ToString(), message);
            // The server's own message wins; only when it is null does the dialog fall back to a
            // generic Sent or Failed.
            ThemedDialog.Show(this, result.Message ?? (result.Success ? "Sent." : "Failed."), "Message");
        }

        private async void BtnOnlineOpenUser_Click(object sender, RoutedEventArgs e)
        {
            // Here the Tag is expected to be a boxed Guid rather than a row view; any other Tag
            // makes the click do nothing.
            if (!(((sender as FrameworkElement)?.Tag) is Guid accountId)) return;
            await OpenUserAsync(accountId);
        }

        /// <summary>
        /// Everyone seen in the last 90 seconds, launcher or game. While the tab stays open the
        /// list refreshes itself every 15 seconds; StopOnlineTail ends that.
        /// </summary>
        private async Task RefreshOnlineUsersAsync()
        {
            // The timer is created only while the field is null, so the Tick handler is attached
            // once no matter how often this refresh runs.
            if (_onlineUsersTimer == null)
            {
                _onlineUsersTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
                // A tick after another tab took over stops the tail instead of loading a hidden list.
                _onlineUsersTimer.Tick += async (_, _) =>
                {
                    // The timer keeps running only while the "online" tab is current; each refresh
                    // it triggers calls Start again.
                    if (_currentTab != "online") StopOnlineTail();
                    else await RefreshOnlineUsersAsync();
                };
            }
            _onlineUsersTimer.Start();
            try
            {
                // The 90 passed here is the seen-within window, in seconds, that the summary
                // describes.
                var rows = await ApiHandler.AdminGetOnlineUsersAsync(90);
                // On a null result the rows already shown stay.
                if (rows == null) { TBOnlineCount.Text = "Couldn't load who is online."; return; }
                // _onlineRows keeps the raw server records, while the ListView gets the row views
                // built by OnlineRow.
                _onlineRows = rows;
                LVOnline.ItemsSource = rows.Select(OnlineRow).ToList();
                // Example: 7 rows, 3 of them with InGameServerNo set, show "7 online · 3 in game".
                TBOnlineCount.Text = $"{rows.Count} online · {rows.Count(r => r.InGameServerNo != null)} in game";
            }
            catch (Exception ex) { Logger.Warn("Online users refresh failed", ex); }
        }

        /// <summary>
        /// Maps one server record to a row view. Whether a user is in game is decided only by
        /// InGameServerNo; everyone else gets the neutral ONLINE status. For an in-game user the
        /// tooltip adds a note when LauncherOpen is false. A missing nickname, character, server,
        /// play time or last-seen time falls back to placeholder text rather than an empty cell.
        /// </summary>
        private OnlineRowView OnlineRow(AdminOnlineUser u)
        {
            bool inGame = u.InGameServerNo != null;
            bool discord = !string.IsNullOrWhiteSpace(u.DiscordId);
            return new OnlineRowView
            {
                AccountId = u.AccountId,
                Family = string.IsNullOrWhiteSpace(u.Nickname) ? "(no family yet)" : u.Nickname,
                AdminVisibility = u.IsAdmin ? Visibility.Visible : Visibility.Collapsed,
                Login = u.UserId,
                StatusLabel = inGame ? "IN GAME" : "ONLINE",
                StatusTone = inGame ? "green" : "neutral",
                StatusBrush = Res(inGame ? "GreenBright" : "SteelBrush"),
                StatusTip = inGame
                    ? "In game on " + GameNames.Server(u.InGameServerNo.Value) + (u.LauncherOpen ? "." : ". Their launcher isn't calling in.")
                    : "Launcher open, not in game.",
                Character = string.IsNullOrWhiteSpace(u.Character) ? "—" : u.Character,
                CharacterSub = u.CharacterClass is int c ? GameNames.Class(c) + (u.CharacterLevel is int lv ? " · level " + lv : "") : "",
                Server = inGame ? GameNames.Server(u.InGameServerNo.Value) : "—",
                For = u.CharacterMinutes is int m ? PlayedText(m) : "—",
                Discord = discord ? "linked" : "not linked",
                DiscordBrush = Res(discord ? "Text2" : "Text4"),
                LastSeen = u.LastSeenAt is DateTime t ? Ago(t) : "—",
                // A row without an account can't be messaged or opened.
                ActionsVisibility = u.AccountId != null ? Visibility.Visible : Visibility.Collapsed,
            };
        }

        private async void BtnOnlineRefresh_Click(object sender, RoutedEventArgs e) => await RefreshOnlineUsersAsync();

        /// <summary>Stops the online list refreshing itself, as the chat and kill tails stop.</summary>
        private void StopOnlineTail() => _onlineUsersTimer?.Stop();

        // ==================== MAINTENANCE ====================

        /// <summary>Launcher maintenance: while on, players can't press PLAY.</summary>
        private async Task RefreshMaintenanceAsync()
        {
            try
            {
                // On success the loaded values are copied into fields before the controls are set,
                // because the toggle and save handlers send those fields, not the controls.
                var m = await ApiHandler.GetMaintenanceAsync();
                // On a null result the toggle and message keep their previous values.
                if (m == null) { TBMaintenanceStatus.Text = "Maintenance · unknown (couldn't reach the server)"; return; }
                _maintenanceEnabled = m.Enabled;
                _maintenanceMessage = m.Message ?? "";
                TBMaintenanceMode.IsChecked = m.Enabled;
                TBMaintenanceMode.Content = m.Enabled ? "ON" : "OFF";
                TBMaintenanceStatus.Text = m.Enabled
                    ? "Maintenance ON — players can't press PLAY"
                    : "Maintenance OFF — everyone can play";
                TBMaintenanceMessage.Text = _maintenanceMessage;
            }
            catch (Exception ex) { Logger.Warn("Maintenance refresh failed", ex); }
        }

        private async void TBMaintenanceMode_Click(object sender, RoutedEventArgs e)
        {
            // IsChecked has already flipped, so this is the requested state.
            bool enabled = TBMaintenanceMode.IsChecked == true;
            // On No, the toggle goes back to the last loaded state from the field rather than to
            // the opposite of the click.
            if (ThemedDialog.Show(this,
                    enabled
                        ? "Turn maintenance ON? Players can't press PLAY until it's off again."
                        : "Turn maintenance OFF? Everyone can play again.",
                    "Maintenance", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                TBMaintenanceMode.IsChecked = _maintenanceEnabled;
                return;
            }
            // Like the whitelist toggle, this sends the last loaded message, not unsaved edits.
            Report(await ApiHandler.AdminSetMaintenanceAsync(enabled, _maintenanceMessage), "Maintenance");
            // The refresh runs even after a failed set, which brings the toggle back in line with
            // what the server holds.
            await RefreshMaintenanceAsync();
        }

        private async void BtnMaintenanceSaveMessage_Click(object sender, RoutedEventArgs e)
        {
            // The message goes through the same call, with the state last loaded.
            Report(await ApiHandler.AdminSetMaintenanceAsync(_maintenanceEnabled, TBMaintenanceMessage.Text ?? ""), "Maintenance");
            // Reloading shows the message as the server stored it, not as it was typed.
            await RefreshMaintenanceAsync();
        }

        /// <summary>The hero banner every launcher shows: its pill, title and body.</summary>
        private async Task RefreshHeroBannerAsync()
        {
            try
            {
                var h = await ApiHandler.GetHeroAsync();
                // On a null result the boxes keep what they had.
                if (h == null) return;
                TBHeroPill.Text = h.Pill ?? "";
                TBHeroTitle.Text = h.Title ?? "";
                TBHeroBody.Text = h.Body ?? "";
            }
            catch (Exception ex) { Logger.Warn("Hero banner refresh failed", ex); }
        }

        private async void BtnHeroSave_Click(object sender, RoutedEventArgs e)
        {
            // All three fields are trimmed before sending, and the refresh afterwards fills the
            // boxes with what the server returned.
            Report(await ApiHandler.AdminSetHeroAsync(TBHeroPill.Text.Trim(), TBHeroTitle.Text.Trim(), TBHeroBody.Text.Trim()), "Hero banner");
            await RefreshHeroBannerAsync();
        }

        // ==================== WHITELIST ====================

        private async Task RefreshWhitelistAsync()
        {
            try
            {
                // Game account lock rides along - it tells people why their download button said no
                _ = RefreshGameLoginLockAsync();

                var view = await ApiHandler.AdminGetWhitelistAsync();
                // A null view leaves _whitelistView and every control with their earlier values.
                if (view == null) return;
                _whitelistView = view;

                TBWhitelistMode.IsChecked = _whitelistView.Enabled;
                TBWhitelistMode.Content = _whitelistView.Enabled ? "ON" : "OFF";
                TBWhitelistModeStatus.Text = _whitelistView.Enabled
                    ? "ON — only listed accounts can download and launch"
                    : "OFF — everyone can download and launch";
                // This box is filled from the loaded view, but the mode toggle sends
                // _whitelistView.Message, so edits here go out only through the save button.
                TBWhitelistMessage.Text = _whitelistView.Message ?? "";

                // Accounts missing from the response count as an empty list, so the count reads "0
                // account(s)".
                var accounts = _whitelistView.Accounts ?? new List<WhitelistAccount>();
                TBWhitelistCount.Text = accounts.Count + " account(s)";

                // The rows are anonymous objects, so the list's bindings must use the property
                // names AccountId, UserId, Email and LastLogin. LastLogin is converted to local
                // time and shown as the abbreviated month, day and year, or "—" when unknown.
                LVWhitelist.ItemsSource = accounts.Select(a => new
                {
                    a.AccountId,
                    a.UserId,
                    Email = a.Email ?? "",
                    LastLogin = a.LastLoginAt.HasValue
                        ? a.LastLoginAt.Value.ToLocalTime().ToString("MMM d, yyyy")
                        : "—"
                }).ToList();
            }
            catch (Exception ex) { Logger.Warn("Whitelist refresh failed", ex); }
        }

        private async void BtnWhitelistRefresh_Click(object sender, RoutedEventArgs e)
        {
            await RefreshWhitelistAsync();
        }

        private async void TBWhitelistMode_Click(object sender, RoutedEventArgs e)
        {
            // As with maintenance, IsChecked has already flipped, so this is the requested state.
            bool enabled = TBWhitelistMode.IsChecked == true;
            // Content lives here (not DataTrigger) so it renders immediately and unconditionally.
            TBWhitelistMode.Content = enabled ? "ON" : "OFF";
            // The message comes from the last loaded view, not the text box, so unsaved edits are
            // not sent by the toggle.
            string message = _whitelistView?.Message ?? "";

            var confirm = ThemedDialog.Show(this,
                enabled
                    ? "Turn whitelist mode ON? Only whitelisted accounts will be able to download or launch the game."
                    : "Turn whitelist mode OFF? Everyone will be able to download and launch again.",
                "Whitelist", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes)
            {
                // Revert the visual toggle
                TBWhitelistMode.IsChecked = !enabled;
                TBWhitelistMode.Content = !enabled ? "ON" : "OFF";
                return;
            }

            var result = await ApiHandler.AdminSetWhitelistModeAsync(enabled, message);
            // The refresh below runs whether or not the set succeeded.
            ThemedDialog.Show(result.Message ?? (result.Success ? "Done." : "Failed."), "Whitelist");
            await RefreshWhitelistAsync();

            // Turning it ON successfully runs the download lock check right away.
            if (enabled && result.Success)
                await RunWhitelistCheckAsync();
        }

        private async void BtnWhitelistCheck_Click(object sender, RoutedEventArgs e)
        {
            await RunWhitelistCheckAsync();
        }

        /// <summary>The game-account half of the lock - per-account passwords, toggled here.</summary>
        private async Task RefreshGameLoginLockAsync()
        {
            try
            {
                // The result is kept in the field because BtnGameLoginLock_Click reads its Enabled
                // flag to decide which way to switch.
                _gameLoginLock = await ApiHandler.AdminGetGameLoginLockAsync();
                // The panel is cleared before the null check, so stale coverage lines disappear
                // even when the load fails.
                SPGameLoginLock.Children.Clear();

                if (_gameLoginLock == null)
                {
                    TBGameLoginLockStatus.Text =
                        "Game login lock · unknown (is the auth server updated?)";
                    // With no known state the button stays disabled, since there is no direction
                    // to switch.
                    BtnGameLoginLock.IsEnabled = false;
                    return;
                }

                TBGameLoginLockStatus.Text = _gameLoginLock.Enabled
                    ? "Game login lock · ON — a leaked game id can't log in"
                    : "Game login lock · OFF — a leaked game id logs in as that account";
                BtnGameLoginLock.Content = _gameLoginLock.Enabled ? "Turn OFF" : "Turn ON";
                // The button can always turn the lock off, but it can turn it on only when
                // HashKnown is true.
                BtnGameLoginLock.IsEnabled = _gameLoginLock.HashKnown || _gameLoginLock.Enabled;

                // Per-account coverage lines.
                foreach (var line in _gameLoginLock.Checks ?? new List<AdminDiscordCheckLine>())
                    SPGameLoginLock.Children.Add(BuildCheckLine(line));
            }
            catch (Exception ex) { Logger.Warn("Game login lock refresh failed", ex); }
        }

        private async void BtnGameLoginLock_Click(object sender, RoutedEventArgs e)
        {
            // The requested state is the opposite of the last loaded state; with nothing loaded it
            // counts as off, so a click asks to turn the lock on.
            bool enabled = !(_gameLoginLock?.Enabled ?? false);
            var confirm = ThemedDialog.Show(this,
                enabled
                    ? "Turn the game login lock ON?\n\nEvery game account that isn't in game right now "
                      + "gets a random password, and PLAY opens it for its owner for a few minutes. "
                      + "Players in game are covered from their next PLAY."
                    : "Turn the game login lock OFF?\n\nEvery game account goes back to the client's "
                      + "shared password, so a leaked game id logs in as that account again.",
                "Game login lock", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes) return;

            // The button is disabled for the duration of the call so a second click can't send
            // another request; the refresh in finally sets IsEnabled again from the newly loaded
            // state, or leaves it disabled if that load fails.
            BtnGameLoginLock.IsEnabled = false;
            try
            {
                var result = await ApiHandler.AdminSetGameLoginLockAsync(enabled);
                ThemedDialog.Show(result.Message ?? (result.Success ? "Done." : "Failed."), "Game login lock");
            }
            finally
            {
                // Running the refresh in finally means the status and button are reloaded even if
                // the set call throws.
                await RefreshGameLoginLockAsync();
            }
        }

        /// <summary>Asks the server what would stop or allow a download - nothing changes, it
        /// just reports.</summary>
        private async Task RunWhitelistCheckAsync()
        {
            // The check button stays disabled until the finally block, whatever the outcome, and
            // the "Checking…" placeholder is replaced once a reply or an error arrives.
            BtnWhitelistCheck.IsEnabled = false;
            SPWhitelistCheck.Children.Clear();
            SPWhitelistCheck.Children.Add(new TextBlock
            {
                Text = "Checking…", Foreground = (Brush)FindResource("Text4"), FontSize = 11
            });
            try
            {
                var report = await ApiHandler.AdminWhitelistCheckAsync();
                SPWhitelistCheck.Children.Clear();
                // A null report and a report without Checks are treated alike, as the server being
                // unable to run the check.
                if (report?.Checks == null)
                {
                    SPWhitelistCheck.Children.Add(new TextBlock
                    {
                        Text = "Couldn't run the check (is the auth server updated?).",
                        Foreground = (Brush)FindResource("RedBrush"), FontSize = 11
                    });
                    return;
                }

                foreach (var line in report.Checks)
                    SPWhitelistCheck.Children.Add(BuildCheckLine(line));
            }
            catch (Exception ex)
            {
                Logger.Warn("Download lock check failed", ex);
                // The panel is cleared again because the exception may have been thrown before the
                // placeholder was removed.
                SPWhitelistCheck.Children.Clear();
                SPWhitelistCheck.Children.Add(new TextBlock
                {
                    Text = "Check failed: " + ex.Message,
                    Foreground = (Brush)FindResource("RedBrush"), FontSize = 11
                });
            }
            finally
            {
                BtnWhitelistCheck.IsEnabled = true;
            }
        }

        /// <summary>
        /// One finding of a server check (Discord, download lock, game login lock): its text,
        /// marked and coloured by its state.
        /// </summary>
        private UIElement BuildCheckLine(AdminDiscordCheckLine line)
        {
            // State is compared in lower case, so "WARN" and "warn" both give "! " in AmberBright.
            // A null or unrecognised state gets a neutral "· " in Text3 rather than failing.
            var (mark, brush) = (line.State ?? "").ToLowerInvariant() switch
            {
                "ok" or "pass" or "good" => ("✓ ", "GreenBright"),
                "warn" or "warning" => ("! ", "AmberBright"),
                "fail" or "error" or "bad" => ("✗ ", "RedBrush"),
                _ => ("· ", "Text3")
            };
            // The port gate's wrapped status line, at the size of the check's other lines.
            return PgLine(mark + line.Text, brush, 11);
        }

        private async void BtnWhitelistSaveMessage_Click(object sender, RoutedEventArgs e)
        {
            // Unlike the toggle, saving sends the text box's message, along with the mode taken
            // from the toggle's current check state.
            bool enabled = TBWhitelistMode.IsChecked == true;
            string message = TBWhitelistMessage.Text ?? "";
            var result = await ApiHandler.AdminSetWhitelistModeAsync(enabled, message);
            ThemedDialog.Show(result.Message ?? (result.Success ? "Saved." : "Failed."), "Whitelist");
            await RefreshWhitelistAsync();
        }

        private async void BtnWhitelistRemove_Click(object sender, RoutedEventArgs e)
        {
            // The Tag must be the account's Guid; anything else ignores the click.
            if (!(((sender as FrameworkElement)?.Tag) is Guid accountId)) return;

            var confirm = ThemedDialog.Show(this,
                "Remove this account from the whitelist?",
                "Whitelist", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes) return;

            // Removal clears that account's whitelist flag by passing false, then the list is
            // reloaded so the row disappears.
            var result = await ApiHandler.AdminSetUserWhitelistAsync(accountId, false);
            ThemedDialog.Show(result.Message ?? (result.Success ? "Done." : "Failed."), "Whitelist");
            await RefreshWhitelistAsync();
        }

        private async Task PromptResetPasswordAsync(Guid accountId, string userId)
        {
            // Step 1 - do they want a system-generated password or to type one.
            var choice = ThemedDialog.Show(
                $"Reset password for {userId}?\n\n" +
                "Yes = generate a random temporary password (recommended)\n" +
                "No = pick one yourself\n" +
                "Cancel = do nothing\n\n" +
                "Either way, the user is signed out of the launcher and kicked out of the game.",
                "Reset password", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            // Only Cancel stops here; Yes goes to the generated password and any other result goes
            // to typing one.
            if (choice == MessageBoxResult.Cancel) return;

            if (choice == MessageBoxResult.Yes)
            {
                // With generate set, no password is passed and the server creates one.
                var result = await ApiHandler.AdminResetPasswordAsync(accountId, null, generate: true);
                if (!result.Success)
                {
                    ThemedDialog.Show(result.Message ?? "Failed.", "Reset password",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // The generated password comes back in the result's RecoveryCode field, or as an
                // empty string if it is missing.
                var pw = result.RecoveryCode ?? "";
                // A clipboard failure is swallowed, so the password is still shown in the dialog
                // below.
                try { System.Windows.Clipboard.SetText(pw); } catch { }
                ThemedDialog.Show(
                    $"Temporary password (copied to clipboard):\n\n{pw}\n\n" +
                    "Hand this to the user. They'll be signed out immediately.",
                    "Reset password", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                var dlg = new SimpleEditDialog("Set new password",
                    new[] { ("New password (min 6 chars)", "") }) { Owner = this };
                if (dlg.ShowDialog() != true) return;

                string pwd = dlg.Values[0] ?? "";
                // Only the length is checked here, counted in characters and without trimming; a
                // five-character entry is refused before any request is sent.
                if (pwd.Length < 6)
                {
                    ThemedDialog.Show("Password must be at least 6 characters.",
                        "Reset password", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                var result = await ApiHandler.AdminResetPasswordAsync(accountId, pwd, generate: false);
                ThemedDialog.Show(result.Message ?? (result.Success ? "Done." : "Failed."), "Reset password",
                    MessageBoxButton.OK, result.Success ? MessageBoxImage.Information : MessageBoxImage.Warning);
            }
        }

        // ==================== ANTI-CHEAT ====================

        private void AcFilter_Click(object sender, RoutedEventArgs e)
        {
            // Clicks that arrive before the window has loaded are ignored, so no anti-cheat
            // request goes out that early.
            if (!IsLoaded) return;
            // The button's Tag string becomes the status filter sent with every later list
            // request, and the reload runs without being awaited.
            if (!(((sender as FrameworkElement)?.Tag) is string f)) return;
            _acFilter = f;
            _ = RefreshAntiCheatAsync();
        }

        private async void TBAcUserFilter_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Only the Enter key reloads; other keys just edit the user filter.
            if (e.Key == System.Windows.Input.Key.Return) await RefreshAntiCheatAsync();
        }

        private async void BtnAcRefresh_Click(object sender, RoutedEventArgs e)
        {
            await RefreshAntiCheatAsync();
        }

        private async Task RefreshAntiCheatAsync()
        {
            TBAcStatus.Text = "Loading…";

            try
            {
                // Both filters go to the server: the status filter from _acFilter and the user
                // text, trimmed.
                var root = await ApiHandler.AdminListAntiCheatAsync(_acFilter, TBAcUserFilter.Text?.Trim());
                if (root == null)
                {
                    TBAcStatus.Text = "Request failed.";
                    LVAntiCheat.ItemsSource = null;
                    return;
                }

                // A missing "pending" count reads as 0, which hides the badge.
                int pending = (int?)root["pending"] ?? 0;
                // When "rows" is missing or is not an array, the list is shown empty rather than
                // failing.
                var rows = root["rows"] as JArray;

                var list = new List<AcRow>();
                if (rows != null)
                {
                    foreach (var token in rows)
                        list.Add(BuildAcRow(token));
                }

                LVAntiCheat.ItemsSource = list;
                TBBadgeAntiCheat.Text = BadgeText(pending);
                BadgeAntiCheat.Visibility = pending > 0 ? Visibility.Visible : Visibility.Collapsed;
                TBAcStatus.Text = $"{list.Count} shown · {pending} pending";
                // The list has been rebuilt, so the old selection is cleared and the actions bar
                // hidden until a new row is picked.
                AcActionsBar.Visibility = Visibility.Collapsed;
                _acSelected = null;
            }
            catch (Exception ex)
            {
                TBAcStatus.Text = "Error.";
                Logger.Warn("AntiCheat list refresh failed", ex);
            }
        }

        /// <summary>
        /// Builds one detection row from loosely typed JSON. Each field is read with a default, so
        /// a missing key gives a placeholder instead of an exception: kind 0, label "?", status
        /// "pending", hit count 1. IsHard alone chooses the red or amber kind colour.
        /// </summary>
        private AcRow BuildAcRow(JToken t)
        {
            int kind = (int?)t["kind"] ?? 0;
            bool isHard = (bool?)t["isHard"] ?? false;
            string status = (string)t["status"] ?? "pending";
            string kindLabel = (string)t["kindLabel"] ?? "?";

            string kindTone = isHard ? "red" : "amber";
            Brush kindBrush = isHard ? Res("RedBrush") : Res("AmberBrush");

            string statusLabel;
            string statusTone;
            Brush statusBrush;

            switch (status)
            {
                case "banned":
                    statusLabel = "BANNED";
                    statusTone = "red";
                    statusBrush = Res("RedBrush");
                    break;
                case "dismissed":
                    statusLabel = "DISMISSED";
                    statusTone = "neutral";
                    statusBrush = Res("Text4");
                    break;
                // Any status other than banned or dismissed is shown as PENDING, while Status
                // keeps the raw value.
                default:
                    statusLabel = "PENDING";
                    statusTone = "gold";
                    statusBrush = Res("GoldBrush");
                    break;
            }

            var createdAt = (DateTime?)t["createdAt"];
            // The detection time is shown in local time as month-day and hours:minutes:seconds,
            // with no year; a missing time gives an empty cell.
            string whenStr = createdAt?.ToLocalTime().ToString("MM-dd HH:mm:ss") ?? "";

            Guid? accountId = null;
            var acctStr = (string)t["accountId"];
            // An id that doesn't parse as a Guid leaves AccountId null, and the open-user button
            // then does nothing for that row.
            if (!string.IsNullOrEmpty(acctStr) && Guid.TryParse(acctStr, out var acctGuid))
                accountId = acctGuid;

            string memStr = (string)t["memIntegrity"];
            string memDisplay;
            Brush memBrush;
            // Only "on" and "off" are recognised; anything else, including a missing value, shows
            // "—".
            switch (memStr)
            {
                case "on":
                    memDisplay = "On";
                    memBrush = Res("GreenBright");
                    break;
                case "off":
                    memDisplay = "Off";
                    memBrush = Res("AmberBrush");
                    break;
                default:
                    memDisplay = "—";
                    memBrush = Res("Text5");
                    break;
            }

            int hitCount = (int?)t["hitCount"] ?? 1;
            string valueDisplay = (string)t["value"] ?? "";
            // Repeated hits are appended to the value; with a hit count of 3 the cell reads the
            // value followed by "   (×3)".
            if (hitCount > 1)
                valueDisplay += $"   (×{hitCount})";

            return new AcRow
            {
                Id = (long?)t["id"] ?? 0,
                When = whenStr,
                UserId = (string)t["userId"] ?? "(pre-login)",
                AccountId = accountId,
                Kind = kind,
                KindLabel = kindLabel,
                KindTone = kindTone,
                KindBrush = kindBrush,
                Value = valueDisplay,
                Ip = (string)t["ip"] ?? "",
                Status = status,
                StatusLabel = statusLabel,
                StatusTone = statusTone,
                StatusBrush = statusBrush,
                IsHard = isHard,
                MemIntegrity = memDisplay,
                MemIntegrityBrush = memBrush,
            };
        }

        private void LVAntiCheat_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The selected row is kept in _acSelected, which the open, promote and dismiss
            // handlers act on.
            _acSelected = LVAntiCheat.SelectedItem as AcRow;
            AcActionsBar.Visibility = _acSelected != null ? Visibility.Visible : Visibility.Collapsed;
            if (_acSelected != null)
            {
                // The Memory Integrity suffix is added only when the state is known, for example "
                // · Memory Integrity on".
                TBAcSelected.Text = $"#{_acSelected.Id}  {_acSelected.KindLabel}  {_acSelected.Value}" +
                    (_acSelected.MemIntegrity == "—" ? "" : "  · Memory Integrity " + _acSelected.MemIntegrity.ToLowerInvariant());
            }
        }

        private async void BtnAcOpenUser_Click(object sender, RoutedEventArgs e)
        {
            // Rows without a parsed account id do nothing here.
            if (!(_acSelected?.AccountId is Guid accountId)) return;
            await OpenUserAsync(accountId, _acSelected.UserId);
        }

        private async void BtnAcPromote_Click(object sender, RoutedEventArgs e)
        {
            if (_acSelected == null) return;

            // The warning text depends on IsHard: a hard signal has already banned the account,
            // while promoting a soft one asks for a permanent ban.
            string note = _acSelected.IsHard
                ? "This is a HARD signal that already banned the account. Promote does nothing new -- OK anyway?"
                : "Promote this soft signal to a permanent ban? The account and every alt on the same "
                  + "machine will be locked. The user sees only a generic Terms of Service message.";

            var confirm = ThemedDialog.Show(this, note, "Promote to ban",
                MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (confirm != MessageBoxResult.Yes) return;

            // Only the row's Id is sent, and the list reloads whether or not the ban succeeded,
            // which also clears the selection.
            bool ok = await ApiHandler.AdminAntiCheatPromoteAsync(_acSelected.Id);
            ThemedDialog.Show(ok ? "Ban applied." : "Failed. See launcher log.", "Cheats detected");
            await RefreshAntiCheatAsync();
        }

        private async void BtnAcDismiss_Click(object sender, RoutedEventArgs e)
        {
            if (_acSelected == null) return;

            var confirm = ThemedDialog.Show(this,
                "Mark this detection as reviewed with no action?", "Dismiss detection",
                MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes) return;

            // A fixed note goes with the dismissal; success shows no dialog, only failure does,
            // and the list reloads either way.
            bool ok = await ApiHandler.AdminAntiCheatDismissAsync(_acSelected.Id, "Dismissed from Cheats detected");
            if (!ok) ThemedDialog.Show("Failed. See launcher log.", "Cheats detected");
            await RefreshAntiCheatAsync();
        }

    }
}
