/*
 * Runs three admin panels and the staff-permission helpers: closing the game for a patch, the
 * referrals list with its settings editor, and the accounts hidden from leaderboards. Most actions
 * confirm through ThemedDialog, send one ApiHandler request, pass the result to Report and then
 * reload their list. Referral settings live in _refSettings, are edited locally and stay marked
 * dirty until a save succeeds; _refShowing stops the window's own field filling from counting as
 * an edit. Permission checks read Session.Current, which LoadStaffLevelAsync fills before
 * ApplyStaffTabs runs.
 */
using Quavilia.Libs;
using static Quavilia.Libs.Newton;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;

namespace Quavilia.Windows
{
    public partial class AdminWindow
    {
        /// <summary>
        /// The countdown text is redrawn every second from the patch state; the state itself is
        /// re-read every 5 s, and right when the countdown hits zero.
        /// </summary>
        private void StartPatchTimer()
        {
            // The timer and its Tick handler are made only once, so calling this again never
            // stacks a second handler; later calls only restart it.
            if (_patchTimer == null)
            {
                _patchTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                _patchTimer.Tick += async (_, _) =>
                {
                    // Until _patch holds a state there is nothing to count down, and every tick
                    // does nothing.
                    if (_patch == null) return;
                    TBPatchState.Text = PatchText(_patch);
                    // ToUniversalTime makes the end-time comparison in UTC; a value already of UTC
                    // kind stays as it is.
                    bool done = _patch.EndUtc.HasValue && DateTime.UtcNow >= _patch.EndUtc.Value.ToUniversalTime();
                    // At the 1 s interval, every fifth tick re-reads the state (ticks 5, 10, 15…),
                    // and so does every tick once the end time has passed.
                    if (++_patchTicks % 5 == 0 || done)
                    {
                        // Tick is async, so the timer keeps firing while a reload is awaited; this
                        // flag drops ticks until that reload ends, and finally clears it even if
                        // the reload throws.
                        if (_patchLoading) return;
                        _patchLoading = true;
                        try { await RefreshPatchAsync(); }
                        finally { _patchLoading = false; }
                    }
                };
            }
            if (!_patchTimer.IsEnabled)
            {
                // The counter is reset so the first reload comes five ticks after a start.
                _patchTicks = 0;
                _patchTimer.Start();
            }
        }

        internal void StopPatchTimer()
        {
            // Only stops the timer; the handler stays attached, so StartPatchTimer can start it
            // again.
            _patchTimer?.Stop();
        }

        private async void BtnPatchStart_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Minutes come from the selected item's string Tag. No selection, a non-string Tag or
            // text that isn't a number all give 10; a Tag of "0" gives 0, the "closing now" case.
            int minutes = (CBPatchMinutes.SelectedItem as ComboBoxItem)?.Tag is string tag && int.TryParse(tag, out int m) ? m : 10;
            string message = OneLine(TBPatchMessage.Text);
            bool maintenance = CBPatchMaintenance.IsChecked == true;
            bool kickStaff = CBPatchKickStaff.IsChecked == true;
            bool stop = CBPatchStop.IsChecked == true;
            // Uses the in-game count from the last patch state when there is one, e.g. Count(12,
            // "player") + " in game".
            string who = _patch?.InGame is int n ? Count(n, "player") + " in game" : "Everyone in game";
            // The confirmation spells out each chosen option, so the admin sees exactly what the
            // server will be asked to do. An empty message is shown as "(the default)".
            string what = "Close the game for a patch?\n\n" + who + " "
                        + (minutes == 0 ? "get a \"closing now\" notice and are kicked in a few seconds"
                                        : "are warned now and again as the time runs out, and kicked in " + Count(minutes, "minute"))
                        + (kickStaff ? ", staff included." : ". Staff stay in game.")
                        + (maintenance ? "\n\nLauncher maintenance goes on now: players can't press PLAY until you open the game again." : "")
                        + (stop ? "\n\nA minute after the kicks, World and Marni are sent /stopServer." : "")
                        + "\n\nMessage: " + (message.Length > 0 ? message : "(the default)");
            // Any answer but Yes, including closing the dialog, ends here before a request is
            // sent.
            if (ThemedDialog.Show(this, what, "Close for a patch", System.Windows.MessageBoxButton.YesNo,
                    System.Windows.MessageBoxImage.Exclamation) != System.Windows.MessageBoxResult.Yes) return;
            // The button is off while the request runs, so a second click can't send a second
            // close; finally turns it back on even if the call throws.
            BtnPatchStart.IsEnabled = false;
            try { Report(await ApiHandler.AdminPatchStartAsync(minutes, message, kickStaff, stop, maintenance), "Close for a patch"); }
            finally { BtnPatchStart.IsEnabled = true; }
            // The server commands view is reloaded once the request has returned, whatever its
            // result.
            await RefreshServerCommandsAsync();
        }

        private async void BtnPatchKickNow_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The staff wording follows KickStaff in the current patch state, not the checkbox.
            string who = _patch?.InGame is int n ? Count(n, "player") + " in game" : "Everyone in game";
            if (ThemedDialog.Show(this,
                    "Kick everyone now, without waiting?\n\n" + who
                    + (_patch?.KickStaff == true ? ", staff included." : ". Staff stay."),
                    "Close for a patch", System.Windows.MessageBoxButton.YesNo,
                    System.Windows.MessageBoxImage.Exclamation) != System.Windows.MessageBoxResult.Yes) return;
            await PatchStepAsync("kick-now");
        }

        private async void BtnPatchCancel_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (ThemedDialog.Show(this,
                    "Call off the patch close?\n\nPlayers are told it's off, the waiting notices are taken back, and launcher maintenance goes off if the close turned it on.",
                    "Close for a patch", System.Windows.MessageBoxButton.YesNo,
                    System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes) return;
            await PatchStepAsync("cancel");
        }

        private async void BtnPatchOpen_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (ThemedDialog.Show(this,
                    "Patch done?\n\nThis turns launcher maintenance off (if the close turned it on), so players can press PLAY again. Start the game servers first if they were stopped.",
                    "Open the game", System.Windows.MessageBoxButton.YesNo,
                    System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes) return;
            await PatchStepAsync("open");
        }

        /// <summary>
        /// Shared by the kick-now, cancel and open buttons: sends the step name, reports the
        /// result, then reloads the server commands.
        /// </summary>
        private async Task PatchStepAsync(string step)
        {
            Report(await ApiHandler.AdminPatchStepAsync(step), "Close for a patch");
            await RefreshServerCommandsAsync();
        }

        private async Task RefreshReferralsAsync()
        {
            // A failed request is logged and leaves r null, so RenderReferrals shows the load
            // error.
            TBRefStatus.Text = "Loading…";
            AdminReferrals r = null;
            try { r = await ApiHandler.AdminReferralsAsync(); }
            catch (Exception ex) { Logger.Warn("Referrals refresh failed", ex); }
            // Market item names are loaded before rendering; any failure is ignored so the
            // referrals still show.
            try { await MarketItemNames.EnsureLoadedAsync(); } catch { }
            RenderReferrals(r);
        }

        private void RenderReferrals(AdminReferrals r)
        {
            if (r == null)
            {
                TBRefStatus.Text = "Couldn't load. Is the auth server updated, with migration 049 applied?";
                LVReferrals.ItemsSource = null;
                TBRefCount.Text = "";
                return;
            }
            // Server settings replace the local copy only when there are no unsaved edits or none
            // were loaded yet, so a reload keeps an admin's pending changes.
            if (!_refDirty || _refSettings == null) _refSettings = r.Settings;
            ShowReferralSettings();

            // Rows use the server's Hours, not the unsaved local value, so progress matches what
            // the server counts. Missing Rows gives an empty list.
            var rows = (r.Rows ?? new List<AdminReferralRow>()).Select(x => RefView(x, r.Settings.Hours)).ToList();
            LVReferrals.ItemsSource = rows;

            var c = r.Counts ?? new AdminReferralCounts();
            TBRefCount.Text = $"{c.Total} · {c.Counting} playing · {c.Review} held · {c.Due} due · {c.Rewarded} rewarded";
            TBRefStatus.Text = _refDirty ? "Changes not saved yet: press Save."
                                         : RefSummary(_refSettings);
            // Amber while edits are unsaved, muted otherwise.
            TBRefStatus.Foreground = Res(_refDirty ? "AmberBright" : "Text3");
        }

        private void ShowReferralSettings()
        {
            var s = _refSettings;
            // While this flag is set, TextChanged and other handlers fired by these assignments
            // don't mark the settings dirty; finally clears it even on an exception.
            _refShowing = true;
            try
            {
                CBRefEnabled.IsChecked = s.Enabled;
                TBRefEnabledLabel.Text = s.Enabled ? "Referrals · ON" : "Referrals · OFF";
                TBRefHours.Text = s.Hours.ToString();
                TBRefCap.Text = s.MaxPerReferrer.ToString();
                // A reward that isn't set is shown as "Nothing".
                TBRefRewardNew.Text = s.ForNew?.Describe() ?? "Nothing";
                TBRefRewardReferrer.Text = s.ForReferrer?.Describe() ?? "Nothing";
            }
            finally { _refShowing = false; }
        }

        private static string RefSummary(AdminReferralSettings s)
        {
            // Checks in order: off, then both rewards empty (null counts as empty), then the paid
            // rule. E.g. Hours 10 and MaxPerReferrer 3 give "Paid when an invited player has
            // played 10 hours in total; a referrer is paid for at most 3 invited players."; Hours
            // 1 and cap 0 end with "1 hour in total.".
            if (!s.Enabled) return "Off: nobody can name a referrer, and nothing is paid.";
            if ((s.ForNew?.IsEmpty ?? true) && (s.ForReferrer?.IsEmpty ?? true))
                return "No rewards set yet: referrals that reach the hours wait until there are.";
            return $"Paid when an invited player has played {s.Hours} {(s.Hours == 1 ? "hour" : "hours")} in total"
                   + (s.MaxPerReferrer > 0 ? $"; a referrer is paid for at most {s.MaxPerReferrer} invited players." : ".");
        }

        private ReferralView RefView(AdminReferralRow x, int hours)
        {
            // A blank family becomes "(no family)", and the login is added with " · " only when
            // present: family "" and login "abc" give "(no family) · abc".
            string Who(string family, string login) =>
                (string.IsNullOrWhiteSpace(family) ? "(no family)" : family)
                + (string.IsNullOrWhiteSpace(login) ? "" : " · " + login);
            // Any status other than the three known ones is shown as PLAYING, in the neutral tone.
            var (label, tone) = x.Status switch
            {
                "rewarded" => ("REWARDED", "green"),
                "review" => ("HELD", "red"),
                "due" => ("DUE", "amber"),
                _ => ("PLAYING", "neutral")
            };
            return new ReferralView
            {
                AccountId = x.AccountId,
                Player = Who(x.Family, x.Login),
                Referrer = Who(x.ReferrerFamily, x.ReferrerLogin),
                Set = x.CreatedAt.ToLocalTime().ToString("MM-dd HH:mm") + (x.Source == "signup" ? " · sign-up" : " · account"),
                Played = x.Status == "rewarded" ? "done" : $"{x.PlayedMinutes / 60.0:0.#} / {hours} h",
                Status = label,
                Tone = tone,
                ToneBrush = Res(tone == "green" ? "GreenBright" : tone == "red" ? "RedBrush" : tone == "amber" ? "AmberBright" : "SteelBrush"),
                Detail = x.Status == "review" ? "Held: " + x.ReviewReason
                       : x.Status == "rewarded"
                           ? $"Paid {x.RewardedAt?.ToLocalTime():yyyy-MM-dd HH:mm}" + (x.ReferrerPaid ? "" : " (the referrer's side wasn't: limit reached)")
                             + "\n" + x.RewardDetail
                       : x.Status == "due" ? "Past the hours: paid at the next check, once rewards are set and neither account is banned."
                       : null,
                ApproveVisibility = x.Status == "review" ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed,
                // A paid referral is the record of a handed-out reward, so it can't be taken back.
                RemoveVisibility = x.Status == "rewarded" ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible
            };
        }

        private void MarkReferralsDirty()
        {
            // Ignored while the fields are being filled or before any settings were loaded.
            if (_refShowing || _refSettings == null) return;
            _refDirty = true;
            TBRefStatus.Text = "Changes not saved yet: press Save.";
            TBRefStatus.Foreground = Res("AmberBright");
        }

        private void CBRefEnabled_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (_refSettings == null) return;
            // The change goes only into the local copy; the server sees it when Save succeeds.
            _refSettings.Enabled = CBRefEnabled.IsChecked == true;
            TBRefEnabledLabel.Text = _refSettings.Enabled ? "Referrals · ON" : "Referrals · OFF";
            MarkReferralsDirty();
        }

        /// <summary>
        /// Text fields are not read here; Save parses them.
        /// </summary>
        private void TBRefField_TextChanged(object sender, TextChangedEventArgs e) => MarkReferralsDirty();

        private void BtnRefEditNew_Click(object sender, System.Windows.RoutedEventArgs e) => EditReferralReward(true);

        private void BtnRefEditReferrer_Click(object sender, System.Windows.RoutedEventArgs e) => EditReferralReward(false);

        private void EditReferralReward(bool newPlayer)
        {
            if (_refSettings == null) return;
            // A reward that isn't set opens the dialog as a new, empty reward, and missing Items
            // as an empty list.
            var r = newPlayer ? _refSettings.ForNew : _refSettings.ForReferrer;
            if (r == null) r = new ReferralReward();
            var dlg = new CreateGiftCodeDialog(
                newPlayer ? "Reward for the invited player" : "Reward for the referrer",
                "Use these rewards",
                r.Cash, r.Items ?? new List<AdminGiftCodeItem>())
            {
                Owner = this,
            };
            // Cancelling the dialog leaves the stored reward as it was.
            if (dlg.ShowDialog() != true) return;
            // A new reward object replaces the old one instead of changing it.
            var nr = new ReferralReward { Cash = dlg.Cash, Items = dlg.Items };
            if (newPlayer) { _refSettings.ForNew = nr; TBRefRewardNew.Text = nr.Describe(); }
            else { _refSettings.ForReferrer = nr; TBRefRewardReferrer.Text = nr.Describe(); }
            MarkReferralsDirty();
        }

        private async void BtnRefSave_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (_refSettings == null) return;
            // Hours must parse as 1 to 1000; blank or non-numeric text is rejected. Both checks
            // run before anything is written, so bad input never reaches _refSettings.
            if (!int.TryParse(TBRefHours.Text?.Trim(), out int hours) || hours < 1 || hours > 1000)
            { ThemedDialog.Show(this, "Hours to play: a number from 1 to 1000.", "Referrals", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning); return; }
            // A cap of 0 means no limit, as RefSummary also reads it.
            if (!int.TryParse(TBRefCap.Text?.Trim(), out int cap) || cap < 0 || cap > 1000)
            { ThemedDialog.Show(this, "Paid invites: 0 (no limit) to 1000.", "Referrals", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning); return; }
            _refSettings.Hours = hours;
            _refSettings.MaxPerReferrer = cap;
            BtnRefSave.IsEnabled = false;
            try
            {
                var res = await ApiHandler.AdminSaveReferralSettingsAsync(_refSettings);
                Report(res, "Referrals");
                // On failure the edits stay dirty and no reload runs, so they remain on screen to
                // correct; finally still turns the button back on.
                if (!res.Success) return;
                _refDirty = false;
            }
            finally { BtnRefSave.IsEnabled = true; }
            // With _refDirty now false, this reload replaces the local copy with the saved
            // settings.
            await RefreshReferralsAsync();
        }

        private async void BtnRefRefresh_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Clearing the flag throws away unsaved edits: the reload then overwrites
            // _refSettings.
            _refDirty = false;
            await RefreshReferralsAsync();
        }

        /// <summary>
        /// Row buttons carry the AccountId as a Guid in Tag; the matching row is looked up in the
        /// current list, and null comes back when the Tag isn't a Guid or the row is gone.
        /// </summary>
        private ReferralView RefRow(object sender) =>
            (sender as System.Windows.FrameworkElement)?.Tag is Guid id
                ? (LVReferrals.ItemsSource as IEnumerable<ReferralView>)?.FirstOrDefault(v => v.AccountId == id)
                : null;

        private async void BtnRefApprove_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var v = RefRow(sender);
            if (v == null) return;
            if (ThemedDialog.Show(this,
                    $"Approve {v.Player}, invited by {v.Referrer}?\n\n{v.Detail}\n\nThey're paid once the invited player has played the hours.",
                    "Approve referral", System.Windows.MessageBoxButton.YesNo,
                    System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes) return;
            Report(await ApiHandler.AdminApproveReferralAsync(v.AccountId), "Approve");
            await RefreshReferralsAsync();
        }

        private async void BtnRefRemove_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var v = RefRow(sender);
            if (v == null) return;
            if (ThemedDialog.Show(this,
                    $"Remove the referral of {v.Player} (invited by {v.Referrer})?\n\nNothing has been paid for it. They can then name who invited them again.",
                    "Remove referral", System.Windows.MessageBoxButton.YesNo,
                    System.Windows.MessageBoxImage.Warning) != System.Windows.MessageBoxResult.Yes) return;
            Report(await ApiHandler.AdminRemoveReferralAsync(v.AccountId), "Remove");
            await RefreshReferralsAsync();
        }

        private async void LVReferrals_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Double-clicking a row opens that invited player's account.
            if (LVReferrals.SelectedItem is ReferralView v) await OpenUserAsync(v.AccountId, v.Player);
        }

        private async Task RefreshLeaderboardHiddenAsync()
        {
            // Resets the colour, since the previous render may have left it red or amber.
            TBLbxStatus.Text = "Loading…";
            TBLbxStatus.Foreground = Res("Text3");
            AdminLeaderboardHidden r = null;
            try { r = await ApiHandler.AdminLeaderboardHiddenAsync(); }
            catch (Exception ex) { Logger.Warn("Hidden accounts refresh failed", ex); }
            RenderLeaderboardHidden(r);
        }

        private void RenderLeaderboardHidden(AdminLeaderboardHidden r)
        {
            // Null means the request failed or threw.
            if (r == null)
            {
                TBLbxStatus.Text = "Couldn't load the list. Is the auth server updated?";
                TBLbxStatus.Foreground = Res("RedBrush");
                LVLbx.ItemsSource = null;
                TBLbxCount.Text = "";
                return;
            }
            // When the server isn't ready, the list is empty and the Hide button is turned off.
            if (!r.Ready)
            {
                TBLbxStatus.Text = "Migration 052 isn't applied yet, so nobody can be hidden: everyone is on the leaderboards.";
                TBLbxStatus.Foreground = Res("AmberBright");
                LVLbx.ItemsSource = new List<HiddenView>();
                TBLbxCount.Text = "";
                BtnLbxHide.IsEnabled = false;
                return;
            }
            var rows = r.Rows ?? new List<AdminLeaderboardHiddenRow>();
            LVLbx.ItemsSource = rows.Select(x => new HiddenView
            {
                AccountId = x.AccountId,
                Family = string.IsNullOrWhiteSpace(x.Family) ? "(no family yet)" : x.Family,
                Login = x.Login,
                Note = string.IsNullOrWhiteSpace(x.Note) ? "—" : x.Note,
                Hidden = x.AddedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm"),
                By = string.IsNullOrWhiteSpace(x.AddedBy) ? "—" : x.AddedBy
            }).ToList();
            // E.g. 1 row gives "1 account", 3 rows give "3 accounts".
            TBLbxCount.Text = rows.Count == 1 ? "1 account" : rows.Count + " accounts";
            // Three cases: none hidden, at or over r.Max, or room left. With r.Max of 50 and 50
            // rows, the status says the limit is reached.
            TBLbxStatus.Text = rows.Count == 0
                ? "Nobody is hidden: everyone is on the leaderboards."
                : rows.Count >= r.Max
                    ? $"{rows.Count} hidden, the most there can be. Show one again to hide another."
                    : "Double-click a row to open that player.";
            TBLbxStatus.Foreground = Res(rows.Count >= r.Max ? "AmberBright" : "Text3");
            // This line is what turns Hide back on once there is room, including after the
            // not-ready branch turned it off.
            BtnLbxHide.IsEnabled = rows.Count < r.Max;
        }

        private async void BtnLbxRefresh_Click(object sender, System.Windows.RoutedEventArgs e) => await RefreshLeaderboardHiddenAsync();

        private async void BtnLbxHide_Click(object sender, System.Windows.RoutedEventArgs e) => await HideFromBoardsAsync();

        private async void TBLbxAccount_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Enter in the account box hides, the same as the button; Handled keeps the key from
            // going further.
            if (e.Key != System.Windows.Input.Key.Return) return;
            e.Handled = true;
            await HideFromBoardsAsync();
        }

        private async Task HideFromBoardsAsync()
        {
            string account = TBLbxAccount.Text?.Trim();
            // Empty input only prompts and refocuses; no request is sent.
            if (string.IsNullOrEmpty(account))
            {
                ThemedDialog.Show(this, "Type a login, family name or account ID.", "Leaderboards", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                TBLbxAccount.Focus();
                return;
            }
            BtnLbxHide.IsEnabled = false;
            try
            {
                var res = await ApiHandler.AdminHideFromLeaderboardsAsync(account, TBLbxNote.Text?.Trim());
                Report(res, "Leaderboards");
                // Inputs are cleared only on success, so a failed attempt can be corrected and
                // sent again.
                if (res.Success) { TBLbxAccount.Clear(); TBLbxNote.Clear(); }
            }
            finally { await RefreshLeaderboardHiddenAsync(); }
        }

        private async void BtnLbxShow_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if ((sender as System.Windows.FrameworkElement)?.Tag is not Guid id) return;
            // The row may no longer be listed; the prompt then says "this account", and the
            // request still uses the id.
            var v = (LVLbx.ItemsSource as IEnumerable<HiddenView>)?.FirstOrDefault(x => x.AccountId == id);
            if (ThemedDialog.Show(this,
                    $"Put {v?.Who ?? "this account"} back on the leaderboards?",
                    "Leaderboards", System.Windows.MessageBoxButton.YesNo,
                    System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes) return;
            Report(await ApiHandler.AdminShowOnLeaderboardsAsync(id), "Leaderboards");
            await RefreshLeaderboardHiddenAsync();
        }

        private async void LVLbx_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (LVLbx.SelectedItem is HiddenView h) await OpenUserAsync(h.AccountId, h.Who);
        }

        /// <summary>
        /// The leaderboard status on a profile: hidden or visible, with the on/off action. Null
        /// when the hidden state isn't known, so the row isn't shown at all.
        /// </summary>
        private System.Windows.Controls.Border LeaderboardStatusRow(AdminUserDetail d)
        {
            // LeaderboardHidden has three states: null gives no row, false a visible row with
            // Hide, true a hidden row with Show again.
            if (d.LeaderboardHidden == null) return null;
            if (d.LeaderboardHidden == false)
                return BuildStatusRow("neutral", "On the leaderboards", null, ("Hide…", "secondary", () => HideProfileFromBoardsAsync(d)));
            return BuildStatusRow("amber", "Hidden from the leaderboards",
                "On no leaderboard, and no rank counts them."
                + (string.IsNullOrWhiteSpace(d.LeaderboardNote) ? "" : " Note: " + d.LeaderboardNote),
                ("Show again", "secondary", () => ShowProfileOnBoardsAsync(d)));
        }

        private async Task HideProfileFromBoardsAsync(AdminUserDetail d)
        {
            // Falls back to UserId when there is no nickname.
            string who = string.IsNullOrWhiteSpace(d.Nickname) ? d.UserId : d.Nickname;
            var ed = new SimpleEditDialog("Hide " + who + " from the leaderboards",
                new List<(string, string)> { ("Note (optional): why", "") }) { Owner = this };
            if (ed.ShowDialog() != true) return;
            // The account is sent as its ID text, through the same call the hide box uses with
            // typed text.
            var res = await ApiHandler.AdminHideFromLeaderboardsAsync(d.AccountId.ToString(), ed.Values[0]?.Trim());
            Report(res, "Leaderboards");
            // The profile is reloaded only after a successful change.
            if (res.Success) await AfterProfileChangeAsync(d.AccountId);
        }

        private async Task ShowProfileOnBoardsAsync(AdminUserDetail d)
        {
            var res = await ApiHandler.AdminShowOnLeaderboardsAsync(d.AccountId);
            Report(res, "Leaderboards");
            if (res.Success) await AfterProfileChangeAsync(d.AccountId);
        }

        /// <summary>
        /// All permission checks go through the current session.
        /// </summary>
        private bool Can(string perm) => Session.Current.Can(perm);

        /// <summary>Buttons for a strip, minus the ones this staff level can't use.</summary>
        private (string label, string tone, Func<Task> act)[] Allowed(params (string perm, (string, string, Func<Task>) b)[] buttons)
            => buttons.Where(b => Can(b.perm)).Select(b => b.b).ToArray();

        /// <summary>
        /// Whether a tab can be used: any one of its permissions opens it. A tab with no entry in
        /// TabPerms is for admins only.
        /// </summary>
        private bool TabAllowed(string tab)
            => TabPerms.TryGetValue(tab, out string[] need) ? need.Any(Can) : Session.Current.IsAdmin;

        private async Task LoadStaffLevelAsync()
        {
            JObject me = null;
            // On failure the session keeps the staff level it already had.
            try { me = await ApiHandler.AdminStaffMeAsync(); }
            catch (Exception ex) { Logger.Warn("Staff level unavailable", ex); }
            // A missing level falls back to the session's Privilege, cast to byte; missing perms
            // give an empty set.
            if (me != null)
                Session.Current.SetStaff(
                    (byte)(me.Value<int?>("level") ?? Session.Current.Privilege),
                    me.Value<string>("levelName"),
                    me["perms"]?.Values<string>() ?? Enumerable.Empty<string>());
            // The pill shows the level name in capitals, or ADMIN or STAFF when there is no name.
            TBStaffLevelPill.Text = string.IsNullOrWhiteSpace(Session.Current.StaffLevelName)
                ? (Session.Current.IsAdmin ? "ADMIN" : "STAFF")
                : Session.Current.StaffLevelName.ToUpperInvariant();
            // Tabs are applied after the session is updated, and also when the staff call failed.
            ApplyStaffTabs();
        }
    }
}
