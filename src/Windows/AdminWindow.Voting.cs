/*
 * Staff editors for server-side settings: turning server shop rows on or off, vote sites with
 * their reward log, and the Discord bot's channels, rewards and setup check. Each section loads
 * from ApiHandler into WPF controls, lets the user edit them, then saves and reloads so the form
 * shows what the server holds. The vote editor is driven by _voteSelectedKey, which outlives
 * reloads so the same site stays selected, and by _voteFilling, which stops selection events from
 * refilling the editor while the list is set from code. The Discord form keeps the last loaded
 * settings in _dscSettings, which the anti-cheat hint and the dirty check compare against. Status
 * text is written after any reload, because filling the editor or form clears or overwrites it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Quavilia.Libs;
using static Quavilia.Libs.Newton;
using Clipboard = System.Windows.Clipboard;

namespace Quavilia.Windows
{
    /// <summary>
    /// Server stuff for staff: the server shop, the chat/kills log tails, the vote
    /// sites and the Discord bot's channels and rewards.
    /// </summary>
    public partial class AdminWindow : System.Windows.Window
    {
        /// <summary>Turns the clicked shop row on or off.</summary>
        private async void BtnToggleServerShopItem_Click(object sender, RoutedEventArgs e)
        {
            // The row's id comes from the button's Tag. Anything other than an int, including a
            // missing sender, ends the click with nothing done.
            if (!((sender as FrameworkElement)?.Tag is int id))
            {
                return;
            }

            // The current IsActive value is read from the cached list so the request can send its
            // opposite. An id no longer in the cache does nothing.
            var item = _serverShop.FirstOrDefault(r => r.Id == id);
            if (item == null)
            {
                return;
            }

            // Sends the flipped state: an active row is sent false, an inactive row true.
            var result = await ApiHandler.AdminServerShopSetActiveAsync(id, !item.IsActive);
            if (!result.Success)
            {
                ThemedDialog.Show(this, result.Message, "Server shop");
            }

            // Reloads on failure as well as success, so the list shows whatever the server now
            // holds.
            await RefreshServerShopAsync();
        }

        /// <summary>Permanent removal after confirming; turning the row off keeps it instead.</summary>
        private async void BtnDeleteServerShopItem_Click(object sender, RoutedEventArgs e)
        {
            if (!((sender as FrameworkElement)?.Tag is int id))
            {
                return;
            }

            var item = _serverShop.FirstOrDefault(r => r.Id == id);
            if (item == null)
            {
                return;
            }

            // Only an explicit Yes continues. No, or closing the dialog, leaves the row untouched.
            if (ThemedDialog.Show(this,
                    $"Delete {ShopRowName(item)} (#{id}) from the server shop? Turning it off keeps it instead.",
                    "Server shop",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Exclamation) != MessageBoxResult.Yes)
            {
                return;
            }

            var result = await ApiHandler.AdminServerShopDeleteAsync(id);
            if (!result.Success)
            {
                ThemedDialog.Show(this, result.Message, "Server shop");
            }

            // As with the toggle, the list is reloaded whether or not the delete succeeded.
            await RefreshServerShopAsync();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            // Both log tails are stopped before the window closes.
            StopChatTail();
            StopKillTail();
            Close();
        }

        // ---- voting ----------------------------------------------------------------

        /// <summary>
        /// Loads the vote sites, each with what a vote there is worth and when its
        /// callback was last called. Keeps whatever was selected across the reload.
        /// </summary>
        private async Task RefreshVotingAsync()
        {
            try
            {
                // Item names are loaded first so UpdateVoteItemName, reached through
                // FillVoteEditor below, can turn reward item keys into names.
                await MarketItemNames.EnsureLoadedAsync();
                var sites = await ApiHandler.AdminVoteSitesAsync();
                // A null list means the load failed. The list is emptied, FillVoteEditor(null)
                // shows the empty-note box and clears the selected key, and the note is then
                // replaced by the load error.
                if (sites == null)
                {
                    LVVoteSites.ItemsSource = null;
                    FillVoteEditor(null);
                    TBVoteEmpty.Text = "Couldn't load the vote sites. Is the auth server updated, and Migrations/038_vote_rewards.sql applied?";
                    return;
                }

                // The raw list is kept for BtnVoteRevert_Click. The ListView gets anonymous rows
                // that wrap each site as Inner, which LVVoteSites_SelectionChanged reads back by
                // reflection.
                _voteSites = sites;
                // State colours: a turned-off site is neutral with Text3, a turned-on and live
                // site is green, and a turned-on site that isn't live is amber.
                LVVoteSites.ItemsSource = sites.Select(s => new
                {
                    Inner = s,
                    s.Name,
                    s.RewardDisplay,
                    s.CooldownDisplay,
                    s.Rewarded24h,
                    s.LastCallbackDisplay,
                    StateDisplay = s.StateDisplay.ToUpperInvariant(),
                    StateTone = !s.Enabled ? "neutral" : s.Live ? "green" : "amber",
                    StateBrush = !s.Enabled ? Res("Text3") : s.Live ? Res("GreenBright") : Res("AmberBright")
                }).ToList();

                // The key selected before the reload wins, otherwise the first site is used. If
                // the remembered key has gone from the server, for example after a delete,
                // FindIndex gives -1: nothing is selected, the editor is cleared and the key is
                // reset to null.
                var selectKey = _voteSelectedKey ?? sites.FirstOrDefault()?.Key;
                var index = sites.FindIndex(s => string.Equals(s.Key, selectKey, StringComparison.OrdinalIgnoreCase));
                // _voteFilling is raised around the assignment so the SelectionChanged handler
                // ignores it. The editor is filled once, on the next line, with the site object
                // itself.
                _voteFilling = true; LVVoteSites.SelectedIndex = index; _voteFilling = false;
                FillVoteEditor(index >= 0 ? sites[index] : null);
            }
            catch (Exception ex) { Logger.Warn("Vote sites load failed", ex); }

            // This sits outside the try, so the log still reloads after a failed site load.
            await RefreshVoteLogAsync();
        }

        /// <summary>Reloads the log: every vote, or just the selected site's.</summary>
        private async Task RefreshVoteLogAsync()
        {
            try
            {
                // With "this site" ticked the selected key filters the log. A null key, when
                // nothing is selected, asks for the same unfiltered log as an unticked box.
                var rows = await ApiHandler.AdminVoteLogAsync(
                    CBVoteLogThisSite.IsChecked == true ? _voteSelectedKey : null, 200);
                // A null result sets ItemsSource to null and empties the list. Each outcome is
                // mapped to a tone, and the tone to a brush key: for example "BadSecret" maps to
                // red, which maps to RedBrush.
                LVVoteLog.ItemsSource = rows?.Select(r => new
                {
                    r.When,
                    r.Site,
                    r.Outcome,
                    OutcomeTone = VoteOutcomeTone(r.Outcome),
                    OutcomeBrush = Res(VoteOutcomeTone(r.Outcome) switch { "green" => "GreenBright", "amber" => "AmberBright", "red" => "RedBrush", _ => "Text3" }),
                    r.Player,
                    r.Paid,
                    r.Addresses,
                    Detail = r.Detail ?? ""
                }).ToList();
            }
            catch (Exception ex) { Logger.Warn("Vote log load failed", ex); }
        }

        /// <summary>
        /// Groups vote outcomes by tone: green when paid, amber when refused for a player-side
        /// reason, red for site or configuration errors. Any outcome not listed, including null, is
        /// neutral.
        /// </summary>
        private static string VoteOutcomeTone(string outcome) => outcome switch
        {
            "Rewarded" => "green",
            "Cooldown" or "AddressCooldown" or "DeviceCooldown" or "NotCounted" or "NoCharacter" or "Banned" => "amber",
            "Disabled" or "WrongCaller" or "BadSecret" or "UnknownToken" => "red",
            _ => "neutral"
        };

        private void LVVoteSites_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores selection changes made by RefreshVotingAsync, which fills the editor itself.
            if (_voteFilling) return;
            // Rows are anonymous objects, so the wrapped AdminVoteSite is pulled out of the Inner
            // property by reflection. A null selection or a row without Inner ends here.
            var row = LVVoteSites.SelectedItem?.GetType().GetProperty("Inner")?.GetValue(LVVoteSites.SelectedItem);
            if (!(row is AdminVoteSite s)) return;
            FillVoteEditor(s);
            // The log reload is started without awaiting, so the editor updates at once.
            if (CBVoteLogThisSite.IsChecked == true) _ = RefreshVoteLogAsync();
        }

        /// <summary>Fills the editor from a site; null clears it to the "pick a site" note.</summary>
        private void FillVoteEditor(AdminVoteSite s)
        {
            // A null site hides the form and shows the empty note. It also clears
            // _voteSelectedKey, so Save, Rotate and the filtered log have no site to act on.
            SPVoteForm.Visibility = s == null ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            TBVoteEmpty.Visibility = s == null ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            if (s == null) { _voteSelectedKey = null; return; }

            // This key is what Save, Rotate, Revert and the filtered log use, so it has to match
            // the site whose values fill the fields.
            _voteSelectedKey = s.Key;
            TBVoteTitle.Text = s.Name;
            TBVoteKey.Text = s.Key;
            TBVoteNotes.Text = s.Notes ?? "";
            // The notes box is hidden when the site has no notes or only whitespace.
            TBVoteNotes.Visibility = string.IsNullOrWhiteSpace(s.Notes) ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            CBVoteEnabled.IsChecked = s.Enabled;
            TBVoteUrl.Text = s.VoteUrl ?? "";
            TBVoteCallback.Text = s.CallbackUrl ?? "";
            TBVoteSecret.Text = s.SiteSecret ?? "";
            TBVoteAllowed.Text = s.AllowedIps ?? "";
            // Numbers are shown with ToString. BtnVoteSave_Click parses them back from these same
            // boxes.
            TBVoteCash.Text = s.RewardCash.ToString();
            TBVoteItemKey.Text = s.RewardItemKey.ToString();
            TBVoteItemCount.Text = s.RewardItemCount.ToString();
            TBVoteCooldown.Text = s.CooldownHours.ToString();
            TBVoteMessage.Text = s.RewardMessage ?? "";
            TBVoteName.Text = s.Name ?? "";
            TBVoteSort.Text = s.SortOrder.ToString();
            TBVoteTokenParam.Text = s.TokenParam ?? "";
            TBVoteIpParam.Text = s.VoterIpParam ?? "";
            TBVoteSuccessParam.Text = s.SuccessParam ?? "";
            TBVoteSuccessValues.Text = s.SuccessValues ?? "";
            TBVoteSecretParam.Text = s.SecretParam ?? "";
            TBVoteReasonParam.Text = s.ReasonParam ?? "";
            TBVoteResponse.Text = s.ResponseBody ?? "";
            TBVoteSuffix.Text = s.CallbackSuffix ?? "";

            // What stops a player being paid from this site, listed only while the
            // site is turned on.
            SPVoteProblems.Children.Clear();
            // The problem list is cleared for every site but refilled only when the site is turned
            // on. A null Problems list counts as empty.
            if (s.Enabled)
            {
                foreach (var problem in s.Problems ?? new List<string>())
                {
                    SPVoteProblems.Children.Add(new System.Windows.Controls.TextBlock
                    {
                        Text = "• " + problem, Foreground = Res("AmberBright"), FontSize = 11, TextWrapping = System.Windows.TextWrapping.Wrap
                    });
                }
            }

            // Clears any earlier status. This is why callers that reload and then report something
            // set TBVoteStatus after the reload.
            TBVoteStatus.Text = "";
            // Called explicitly because setting TBVoteItemKey.Text raises TextChanged only when
            // the text actually changes.
            UpdateVoteItemName();
        }

        private void TBVoteItemKey_TextChanged(object sender, TextChangedEventArgs e) => UpdateVoteItemName();

        private void UpdateVoteItemName()
        {
            // The label may not exist yet when TextChanged fires while the window's XAML is still
            // being loaded.
            if (TBVoteItemName == null) return;
            // A key that parses and is above 0 shows the item's name. For example "0", "abc" or an
            // empty box all show the cash-only note.
            TBVoteItemName.Text = long.TryParse(TBVoteItemKey.Text?.Trim(), out var key) && key > 0
                ? "Item: " + MarketItemNames.Lookup((int)key)
                : "No item, cash only.";
        }

        /// <summary>Re-fetches the sites from the server, discarding unsaved edits.</summary>
        private async void BtnVoteRefresh_Click(object sender, RoutedEventArgs e) =>
            await RefreshVotingAsync();

        /// <summary>Flips the log between every site and just the one open in the editor.</summary>
        private async void CBVoteLogThisSite_Click(object sender, RoutedEventArgs e) =>
            await RefreshVoteLogAsync();

        /// <summary>Throws away the unsaved edits, back to what the server has.</summary>
        private void BtnVoteRevert_Click(object sender, RoutedEventArgs e) =>
            FillVoteEditor(_voteSites.FirstOrDefault(s =>
                string.Equals(s.Key, _voteSelectedKey, StringComparison.OrdinalIgnoreCase)));

        /// <summary>Saves the editor, validating the numbers first so a bad field never reaches the server.</summary>
        private async void BtnVoteSave_Click(object sender, RoutedEventArgs e)
        {
            // No site is open in the editor, so there is nothing to save.
            if (_voteSelectedKey == null) return;

            string problem = null;
            int cash = 0, hours = 0, sort = 0;
            long itemKey = 0, itemCount = 0;
            // Checks stop at the first failure, in field order. For example, cash "10" with
            // cooldown "200" fails only on the hours range, 1 to 168. Item count must be at least
            // 1 even when the item key is 0.
            if (!int.TryParse(TBVoteCash.Text.Trim(), out cash) || cash < 0) problem = "Cash is a whole number, 0 or more.";
            else if (!long.TryParse(TBVoteItemKey.Text.Trim(), out itemKey) || itemKey < 0) problem = "Item key is a number (0 = no item).";
            else if (!long.TryParse(TBVoteItemCount.Text.Trim(), out itemCount) || itemCount < 1) problem = "Item count is 1 or more.";
            else if (!int.TryParse(TBVoteCooldown.Text.Trim(), out hours) || hours < 1 || hours > 168) problem = "Every (hours) is 1 to 168.";
            else if (!int.TryParse(TBVoteSort.Text.Trim(), out sort)) problem = "Order is a whole number.";

            // A validation failure shows in red beside the form and sends nothing.
            if (problem != null)
            {
                TBVoteStatus.Text = problem;
                TBVoteStatus.Foreground = Res("RedBrush");
                return;
            }

            // Field names here are the ones sent to the server for this site. Text fields are
            // trimmed.
            var fields = new
            {
                displayName = TBVoteName.Text.Trim(), enabled = CBVoteEnabled.IsChecked == true, sortOrder = sort,
                voteUrl = TBVoteUrl.Text.Trim(), siteSecret = TBVoteSecret.Text.Trim(), allowedIps = TBVoteAllowed.Text.Trim(),
                cooldownHours = hours, rewardCash = cash, rewardItemKey = itemKey, rewardItemCount = itemCount, rewardMessage = TBVoteMessage.Text.Trim(),
                tokenParam = TBVoteTokenParam.Text.Trim(), voterIpParam = TBVoteIpParam.Text.Trim(), successParam = TBVoteSuccessParam.Text.Trim(), successValues = TBVoteSuccessValues.Text.Trim(),
                secretParam = TBVoteSecretParam.Text.Trim(), reasonParam = TBVoteReasonParam.Text.Trim(), responseBody = TBVoteResponse.Text.Trim(),
                callbackSuffix = TBVoteSuffix.Text.Trim()
            };

            // The button stays off until the request finishes, so a second click can't send a
            // second save. The finally turns it back on even if the request throws.
            BtnVoteSave.IsEnabled = false;
            try
            {
                // Passes false as the third argument. BtnVoteAddSite_Click passes true for a new
                // site.
                var result = await ApiHandler.AdminSaveVoteSiteAsync(_voteSelectedKey, fields, false);
                // Reloading first means the save message survives, because FillVoteEditor clears
                // the status during the reload. On success the message is shown in Text4, on
                // failure in RedBrush.
                if (result.Success) await RefreshVotingAsync();
                TBVoteStatus.Text = result.Message;
                TBVoteStatus.Foreground = result.Success ? Res("Text4") : Res("RedBrush");
            }
            finally { BtnVoteSave.IsEnabled = true; }
        }

        /// <summary>Adds a site, in the turned-off state, for its parameters to be filled in.</summary>
        private async void BtnVoteAddSite_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new SimpleEditDialog("Add a vote site",
                new List<(string Label, string Value)> { ("Site id (lowercase, e.g. gtop100)", ""), ("Display name", "") })
            { Owner = this };
            if (dialog.ShowDialog() != true) return;

            // The id is trimmed and lowercased: " GTop100 " becomes "gtop100". An empty or blank
            // id ends the add without telling the user.
            var key = dialog.Values[0]?.Trim().ToLowerInvariant();
            var name = dialog.Values[1]?.Trim();
            if (string.IsNullOrWhiteSpace(key)) return;

            // Only the display name is sent, falling back to the id when no name was entered.
            var result = await ApiHandler.AdminSaveVoteSiteAsync(key, new { displayName = string.IsNullOrWhiteSpace(name) ? key : name }, true);
            if (!result.Success)
            {
                ThemedDialog.Show(result.Message, "Add a vote site", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Setting the key before the reload makes RefreshVotingAsync select the new site
            // instead of the first one.
            _voteSelectedKey = key;
            await RefreshVotingAsync();
            // Written after the reload, which would otherwise clear it.
            TBVoteStatus.Text = "Added. Fill in the vote link, the callback fields from the site's docs and a reward, then turn it on.";
            TBVoteStatus.Foreground = Res("Text4");
        }

        /// <summary>Puts the callback URL on the clipboard, ready to paste into the site's pingback setting.</summary>
        private void BtnVoteCopyCallback_Click(object sender, RoutedEventArgs e)
        {
            // With no callback URL there is nothing to copy, and the status is left as it was.
            if (string.IsNullOrWhiteSpace(TBVoteCallback.Text)) return;
            try
            {
                // Clipboard.SetText can throw when another process holds the clipboard. The catch
                // then tells the user to copy by hand.
                Clipboard.SetText(TBVoteCallback.Text);
                TBVoteStatus.Text = "Callback URL copied. Paste it into the site's pingback / postback setting.";
            }
            catch { TBVoteStatus.Text = "Couldn't copy: select the URL and press Ctrl+C."; }
            TBVoteStatus.Foreground = Res("Text4");
        }

        /// <summary>
        /// Replaces the secret callback URL the site calls, after confirming. The old one
        /// stops working at once, so votes on that site pay nothing until the new one is
        /// pasted into its settings.
        /// </summary>
        private async void BtnVoteRotate_Click(object sender, RoutedEventArgs e)
        {
            // With no site open the click does nothing.
            if (_voteSelectedKey == null) return;
            if (ThemedDialog.Show(
                    "Make a new callback URL for this site?\n\nThe current one stops working immediately: votes on this site earn nothing until the new URL is pasted into the site's settings.",
                    "New callback URL", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return;
            }

            var result = await ApiHandler.AdminRotateVoteKeyAsync(_voteSelectedKey);
            // A null result is treated as the server being out of reach. Either way the message
            // shows in red and nothing is reloaded.
            if (result == null || !result.Success)
            {
                TBVoteStatus.Text = result?.Message ?? "Couldn't reach the server.";
                TBVoteStatus.Foreground = Res("RedBrush");
                return;
            }

            // Reloads so the editor shows the new callback URL, then shows the server's message in
            // amber. The message is set after the reload because the reload clears the status.
            await RefreshVotingAsync();
            TBVoteStatus.Text = result.Message;
            TBVoteStatus.Foreground = Res("AmberBright");
        }

        // ---- Discord ---------------------------------------------------------------

        /// <summary>Loads the bot's channel and role ids and its rewards into the form.</summary>
        private async Task RefreshDiscordSettingsAsync()
        {
            try
            {
                var s = await ApiHandler.AdminGetDiscordSettingsAsync();
                if (s == null)
                {
                    TBDscStatus.Text = "Couldn't load settings.";
                    return;
                }

                // Runs first because it stores the loaded settings in _dscSettings, which
                // UpdateAntiCheatHint and DiscordFormDirty compare against.
                ApplyRequireLink(s);
                TBDscGuildId.Text = s.GuildId ?? "";
                TBDscMemberRoleId.Text = s.MemberRoleId ?? "";
                TBDscLinkBonusCash.Text = s.LinkBonusCash.ToString();
                TBDscLinkBonusItemKey.Text = s.LinkBonusItemKey.ToString();
                TBDscLinkBonusItemCount.Text = s.LinkBonusItemCount.ToString();
                TBDscLinkBonusMessage.Text = s.LinkBonusMessage ?? "";
                TBDscBoosterRewardItemKey.Text = s.BoosterRewardItemKey.ToString();
                TBDscBoosterRewardItemCount.Text = s.BoosterRewardItemCount.ToString();
                TBDscBoosterRewardMessage.Text = s.BoosterRewardMessage ?? "";
                TBDscBoosterCooldownDays.Text = s.BoosterCooldownDays.ToString();
                TBDscWallOfShameChannelId.Text = s.WallOfShameChannelId ?? "";
                TBDscKillFeedChannelId.Text = s.KillFeedChannelId ?? "";
                TBDscWorldChatChannelId.Text = s.WorldChatChannelId ?? "";
                TBDscStaffChatChannelId.Text = s.StaffChatChannelId ?? "";
                TBDscLeaderboardChannelId.Text = s.LeaderboardChannelId ?? "";
                TBDscStatusChannelId.Text = s.StatusChannelId ?? "";
                TBDscAntiCheatChannelId.Text = s.AntiCheatChannelId ?? "";
                TBDscChatFilterWords.Text = s.ChatFilterWords ?? "";
                // Formatted with the invariant culture and up to two decimals, matching the
                // invariant parse in ReadDiscordForm. For example 2.5 shows as "2.5" and 1.234 as
                // "1.23".
                TBDscMemberMinPlayHours.Text = s.MemberMinPlayHours.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
                TBDscMemberActiveDays.Text = s.MemberActiveDays.ToString();

                // Runs again once every box holds its loaded value, so the hint matches the full
                // form rather than a partly filled one.
                UpdateAntiCheatHint();
                TBDscStatus.Text = "Loaded.";
            }
            catch (Exception ex) { Logger.Warn("Discord settings load failed", ex); TBDscStatus.Text = "Load failed."; }
        }

        /// <summary>Reloads the Discord settings from the server, discarding unsaved edits.</summary>
        private async void BtnDscRefresh_Click(object sender, RoutedEventArgs e) =>
            await RefreshDiscordSettingsAsync();

        /// <summary>Keeps the anti-cheat note beside its box working out where the next alert would go.</summary>
        private void TBDscAlertsChannel_TextChanged(object sender, TextChangedEventArgs e) =>
            UpdateAntiCheatHint();

        /// <summary>
        /// Where an anti-cheat alert goes right now: its own channel, the auth server's
        /// default channel, the staff chat log channel, or nowhere.
        /// </summary>
        private void UpdateAntiCheatHint()
        {
            // The hint label may not exist yet while the window's XAML is loading and text boxes
            // already raise TextChanged.
            if (TBDscAntiCheatHint == null) return;

            var own = TBDscAntiCheatChannelId.Text?.Trim() ?? "";
            var staff = TBDscStaffChatChannelId.Text?.Trim() ?? "";
            // The channel the server reports as actually in use, read from the last loaded
            // settings, not from the form.
            var fallback = (_dscSettings?.AntiCheatChannelEffective ?? "").Trim();

            // The server default is named only when the box is blank, no anti-cheat channel was
            // loaded, and the server reports one. Example: box blank, loaded id blank, effective
            // "A", loaded staff channel "B": the hint names "A". If the effective channel equals
            // the loaded staff channel, the staff-log wording below is used instead.
            if (own.Length == 0 && string.IsNullOrEmpty(_dscSettings?.AntiCheatChannelId) && fallback.Length > 0)
            {
                // Nothing set here, so the auth server's default applies.
                if (fallback != (_dscSettings?.StaffChatChannelId ?? "").Trim())
                {
                    TBDscAntiCheatHint.Text = "Blank: alerts post to " + fallback + ", the auth server's default.";
                    return;
                }
            }

            // Otherwise the form decides. A filled box equal to the typed staff channel warns
            // about mixing. A filled box that differs posts on its own. A blank box falls to the
            // staff channel, or to nowhere when that box is blank too.
            TBDscAntiCheatHint.Text = own.Length > 0
                ? (own == staff
                    ? "That's the staff chat log channel: alerts are mixed in with every logged chat line."
                    : "Alerts post here, on their own.")
                : (staff.Length > 0 ? "Blank: alerts post to the staff chat log channel." : "Blank, and the staff chat log is off too: alerts aren't posted anywhere.");
        }

        /// <summary>
        /// Fills in the require-Discord controls from the settings, and explains what
        /// is needed before it can be used: linking has to be set up on the server first.
        /// </summary>
        private void ApplyRequireLink(AdminDiscordSettings s)
        {
            _dscSettings = s;
            TBDscRequireLink.IsChecked = s.RequireLink;
            TBDscRequireLink.Content = s.RequireLink ? "ON" : "OFF";
            // The switch can be used when linking is set up. It also stays usable while the
            // setting is on, so it can still be turned off without that setup.
            TBDscRequireLink.IsEnabled = s.LinkingConfigured || s.RequireLink;
            TBDscRequireLinkStatus.Text = "Require a linked Discord to download and play · " + (s.RequireLink ? "ON" : "OFF");

            // Without linking set up, the stats line becomes an amber explanation in place of the
            // counts.
            if (!s.LinkingConfigured)
            {
                TBDscRequireLinkStats.Text =
                    "Discord linking isn't set up on the auth server (Discord:ClientId, ClientSecret and RedirectUri in its appsettings.json), so this can't be turned on.";
                TBDscRequireLinkStats.Foreground = Res("AmberBright");
                return;
            }

            TBDscRequireLinkStats.Foreground = Res("Text3");
            // No count from the server leaves the line blank. Example with 1200 linked, 35
            // unlinked, 10 recent: "1,200 account(s) linked. 35 player account(s) aren't yet, 10
            // of them active in the last two weeks." The digit grouping follows the current
            // culture. With 0 unlinked the sentence ends after "aren't yet".
            TBDscRequireLinkStats.Text = s.LinkedAccounts == null ? "" :
                $"{s.LinkedAccounts:N0} account(s) linked. {s.UnlinkedPlayers:N0} player account(s) aren't yet" +
                (s.UnlinkedPlayers > 0 ? $", {s.UnlinkedRecentPlayers:N0} of them active in the last two weeks." : ".");
        }

        private async void BtnDscSave_Click(object sender, RoutedEventArgs e)
        {
            // A successful save runs the setup check straight after.
            var result = await ApiHandler.AdminSetDiscordSettingsAsync(ReadDiscordForm());
            // The reload writes "Loaded." to the status, so the save message is set after it and
            // replaces it.
            if (result.Success) await RefreshDiscordSettingsAsync();
            TBDscStatus.Text = result.Message ?? (result.Success ? "Saved." : "Failed.");
            if (result.Success) await RunDiscordCheckAsync();
        }

        /// <summary>Whether the form differs from what was loaded.</summary>
        private bool DiscordFormDirty()
        {
            // Null and surrounding spaces are ignored, so a null loaded value and a blank box
            // count as equal.
            string N(string v) => (v ?? "").Trim();
            var loaded = _dscSettings;
            if (loaded == null)
            {
                // With nothing loaded there is no baseline, so the form counts as unchanged.
                return false;
            }

            // The form is read through ReadDiscordForm, so its defaults apply. A blank booster
            // cooldown reads as 7 and is not dirty against a loaded 7.
            var form = ReadDiscordForm();
            return N(form.GuildId) != N(loaded.GuildId)
                   || N(form.MemberRoleId) != N(loaded.MemberRoleId)
                   || form.LinkBonusCash != loaded.LinkBonusCash
                   || form.LinkBonusItemKey != loaded.LinkBonusItemKey
                   || form.LinkBonusItemCount != loaded.LinkBonusItemCount
                   || N(form.LinkBonusMessage) != N(loaded.LinkBonusMessage)
                   || form.BoosterRewardItemKey != loaded.BoosterRewardItemKey
                   || form.BoosterRewardItemCount != loaded.BoosterRewardItemCount
                   || N(form.BoosterRewardMessage) != N(loaded.BoosterRewardMessage)
                   || form.BoosterCooldownDays != loaded.BoosterCooldownDays
                   || N(form.WallOfShameChannelId) != N(loaded.WallOfShameChannelId)
                   || N(form.KillFeedChannelId) != N(loaded.KillFeedChannelId)
                   || N(form.WorldChatChannelId) != N(loaded.WorldChatChannelId)
                   || N(form.StaffChatChannelId) != N(loaded.StaffChatChannelId)
                   || N(form.LeaderboardChannelId) != N(loaded.LeaderboardChannelId)
                   || N(form.StatusChannelId) != N(loaded.StatusChannelId)
                   || N(form.AntiCheatChannelId) != N(loaded.AntiCheatChannelId)
                   || N(form.ChatFilterWords) != N(loaded.ChatFilterWords)
                   || form.MemberMinPlayHours != loaded.MemberMinPlayHours
                   || form.MemberActiveDays != loaded.MemberActiveDays;
        }

        /// <summary>Reads the Discord form. Numbers that don't parse count as 0, and the booster cooldown then falls back to 7 days.</summary>
        private AdminDiscordSettings ReadDiscordForm()
        {
            // A failed TryParse leaves 0 in the out variable. Apart from the clamps below, the
            // values go out as parsed, negatives included.
            int.TryParse(TBDscLinkBonusCash.Text, out var linkCash);
            long.TryParse(TBDscLinkBonusItemKey.Text, out var linkItemKey);
            long.TryParse(TBDscLinkBonusItemCount.Text, out var linkItemCount);
            long.TryParse(TBDscBoosterRewardItemKey.Text, out var boosterItemKey);
            long.TryParse(TBDscBoosterRewardItemCount.Text, out var boosterItemCount);
            int.TryParse(TBDscBoosterCooldownDays.Text, out var boosterCooldown);
            // The invariant culture matches how RefreshDiscordSettingsAsync formats this box, so
            // "2.5" is read the same way on any system locale.
            double.TryParse(TBDscMemberMinPlayHours.Text?.Trim(), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var memberHours);
            int.TryParse(TBDscMemberActiveDays.Text?.Trim(), out var memberDays);

            return new AdminDiscordSettings
            {
                MemberMinPlayHours = memberHours > 0 ? memberHours : 0,
                MemberActiveDays = memberDays > 0 ? memberDays : 0,
                GuildId = TBDscGuildId.Text?.Trim() ?? "",
                MemberRoleId = TBDscMemberRoleId.Text?.Trim() ?? "",
                LinkBonusCash = linkCash,
                LinkBonusItemKey = linkItemKey,
                LinkBonusItemCount = linkItemCount,
                LinkBonusMessage = TBDscLinkBonusMessage.Text?.Trim() ?? "",
                BoosterRewardItemKey = boosterItemKey,
                BoosterRewardItemCount = boosterItemCount,
                BoosterRewardMessage = TBDscBoosterRewardMessage.Text?.Trim() ?? "",
                BoosterCooldownDays = boosterCooldown > 0 ? boosterCooldown : 7,
                WallOfShameChannelId = TBDscWallOfShameChannelId.Text?.Trim() ?? "",
                KillFeedChannelId = TBDscKillFeedChannelId.Text?.Trim() ?? "",
                WorldChatChannelId = TBDscWorldChatChannelId.Text?.Trim() ?? "",
                StaffChatChannelId = TBDscStaffChatChannelId.Text?.Trim() ?? "",
                LeaderboardChannelId = TBDscLeaderboardChannelId.Text?.Trim() ?? "",
                StatusChannelId = TBDscStatusChannelId.Text?.Trim() ?? "",
                AntiCheatChannelId = TBDscAntiCheatChannelId.Text?.Trim() ?? "",
                ChatFilterWords = TBDscChatFilterWords.Text?.Trim() ?? ""
            };
        }

        /// <summary>Asks the server to run the setup check, and lists what it finds.</summary>
        private async void BtnDscCheck_Click(object sender, RoutedEventArgs e) =>
            await RunDiscordCheckAsync();

        /// <summary>
        /// Asks the auth server to check the bot's setup and lists each finding, followed
        /// by the role sync counts when the server reports them.
        /// </summary>
        private async Task RunDiscordCheckAsync()
        {
            // The button stays off while the check runs. The finally turns it back on, including
            // after the early return.
            BtnDscCheck.IsEnabled = false;
            SPDscCheck.Children.Clear();
            // A placeholder line shows until the server answers, and is cleared once it does.
            SPDscCheck.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "Asking Discord…",
                Foreground = (System.Windows.Media.Brush)FindResource("Text4"),
                FontSize = 11
            });

            try
            {
                var result = await ApiHandler.AdminDiscordCheckAsync();
                SPDscCheck.Children.Clear();

                // A null result, or a result with no Checks list, shows a single red line in place
                // of the findings.
                if (result?.Checks == null)
                {
                    SPDscCheck.Children.Add(new System.Windows.Controls.TextBlock
                    {
                        Text = "Couldn't run the check (is the auth server updated?).",
                        Foreground = (System.Windows.Media.Brush)FindResource("RedBrush"),
                        FontSize = 11
                    });
                    return;
                }

                foreach (var line in result.Checks)
                {
                    SPDscCheck.Children.Add(BuildCheckLine(line));
                }

                // The summary appears only when the server sends a linked count. Zero counts for
                // the optional parts are left out. Example: 40 linked, 35 holding, 3 short of play
                // time, others 0 gives "Role sync: 40 linked, 35 have the role, 3 short of the
                // play time."
                if (result.Linked != null)
                {
                    var summary = $"Role sync: {result.Linked} linked, {result.Holding} have the role";
                    if (result.WaitingOnPlay > 0)
                    {
                        summary += $", {result.WaitingOnPlay} short of the play time";
                    }

                    if (result.NotInServer > 0)
                    {
                        summary += $", {result.NotInServer} not in the Discord server yet";
                    }

                    if (result.Pending > 0)
                    {
                        // The top error is added in brackets only when the server sends one.
                        summary += $", {result.Pending} waiting to retry" + (string.IsNullOrEmpty(result.TopError) ? "" : $" ({result.TopError})");
                    }

                    SPDscCheck.Children.Add(new System.Windows.Controls.TextBlock
                    {
                        Text = summary + ".",
                        Foreground = (System.Windows.Media.Brush)FindResource("Text3"),
                        FontSize = 11,
                        TextWrapping = System.Windows.TextWrapping.Wrap,
                        Margin = new System.Windows.Thickness(0, 6, 0, 0)
                    });
                }
            }
            catch (Exception ex)
            {
                // The exception is logged, and its message replaces whatever partial list was
                // built.
                Logger.Warn("Discord setup check failed", ex);
                SPDscCheck.Children.Clear();
                SPDscCheck.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = "Check failed: " + ex.Message,
                    Foreground = (System.Windows.Media.Brush)FindResource("RedBrush"),
                    FontSize = 11
                });
            }
            finally
            {
                BtnDscCheck.IsEnabled = true;
            }
        }
    }
}
