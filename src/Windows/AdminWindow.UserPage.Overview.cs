/*
 * Builds the admin user page into SPUserDetail from one AdminUserDetail snapshot: two fact cards,
 * then status rows for ban, chat mute, premium, whitelist and leaderboards, then a wrap panel of
 * further actions. Each button appears only when Can or Allowed grants its permission. Most
 * actions follow the same path: confirm with ThemedDialog, call one ApiHandler method with the
 * account ID, pass the result to Report, and call AfterProfileChangeAsync only on success. Toggles
 * read their direction from the snapshot when the page is drawn, not from the server when clicked.
 * MuteFlowAsync is separate: it works on a game user number and reads the live mute state before
 * asking.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Quavilia.Libs;
using static Quavilia.Libs.Newton;

namespace Quavilia.Windows
{
    public partial class AdminWindow
    {
        //  The user page overview: two fact cards, status rows with their buttons,
        //  premium, whitelist, leaderboards, then the remaining account actions.

        private void RenderOverview(AdminUserDetail d)
        {
            // The account ID is copied once so that every lambda below uses the same key for its
            // API call.
            var id = d.AccountId;
            // Three cases. A null expiry gives "no". An expiry at or before now gives "expired"
            // and the date. A later expiry gives the local date and time plus whole days left,
            // where the cast truncates: 2.6 days remaining shows "(2d left)". The comparison is
            // made in UTC and only the display uses local time.
            var premiumDays = d.PremiumExpiresAt == null ? "no"
                : d.PremiumExpiresAt.Value <= DateTime.UtcNow
                    ? "expired " + d.PremiumExpiresAt.Value.ToLocalTime().ToString("yyyy-MM-dd")
                    : "until " + d.PremiumExpiresAt.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm")
                      + string.Format(" ({0}d left)", (int)(d.PremiumExpiresAt.Value - DateTime.UtcNow).TotalDays);

            //  ---- two narrow fact cards ---------------------------------------------
            SPUserDetail.Children.Add(TwoUp(
                FactCard("Account",
                    ("Login", d.IdentityHidden ? "(hidden at your staff level)" : d.UserId, !d.IdentityHidden),
                    ("Email", d.IdentityHidden ? null : d.Email, true),
                    ("Account ID", d.AccountId.ToString(), true),
                    ("Family", d.Nickname, true),
                    ("Staff", d.StaffLevel > 0 ? d.StaffLevelName ?? "level " + d.StaffLevel : null, false),
                    //  Their cash is money, so it sits behind economy.cash.
                    ("Cash", Can("economy.cash") ? d.CashBalance.ToString("N0") + "  (lifetime " + d.TotalCashEver.ToString("N0") + ")" : null, false),
                    ("Game account", d.GameLinked ? "linked, userNo " + d.GameUserNo : "not created yet", false),
                    ("Created", d.CreatedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm"), false),
                    ("Last login", d.LastLoginAt?.ToLocalTime().ToString("yyyy-MM-dd HH:mm"), false),
                    ("Right now", d.InGameServerNo != null
                        ? "In game on " + GameNames.Server(d.InGameServerNo.Value) + (d.LauncherOnline ? "" : " (launcher not calling in)")
                        : d.LauncherOnline ? "Launcher open" : "Offline", false),
                    ("Sessions", d.ActiveSessionCount.ToString(), false)),
                FactCard("Discord & access",
                    ("Discord", string.IsNullOrWhiteSpace(d.DiscordHandle)
                        ? string.IsNullOrWhiteSpace(d.DiscordId) ? "not linked" : "linked" : "@" + d.DiscordHandle, false),
                    ("Discord ID", d.DiscordId, true),
                    ("Discord role", d.DiscordRole, false),
                    ("Sign-in codes", d.TwoFactorEnabled ? "on" : "off", false),
                    ("Discord made", d.DiscordCreatedAt == null ? null :
                        d.DiscordCreatedAt.Value.ToLocalTime().ToString("yyyy-MM-dd")
                        + (d.DiscordOldEnoughAt == null ? "" : "  (too new until " + d.DiscordOldEnoughAt.Value.ToLocalTime().ToString("yyyy-MM-dd") + ")"), false),
                    ("Discord age", d.DiscordAgeWaived ? "waived" : null, false),
                    ("Can PLAY", d.PlayBlockCode == null ? "yes" : "no: " + (d.PlayBlockMessage ?? d.PlayBlockCode), false),
                    ("Admin", d.IsAdmin ? "yes" : "no", false),
                    ("Premium", premiumDays, false),
                    ("Trading", d.TradeBlocked ? "blocked" : "allowed", false),
                    ("VM / Linux", d.VmApproved ? "allowed" : "blocked", false),
                    ("Whitelist", d.Whitelisted ? "yes" : "no", false),
                    ("Leaderboards", d.LeaderboardHidden == null ? null : d.LeaderboardHidden.Value ? "hidden" : "ranked", false))));

            //  ---- status and its one-click action -----------------------------------
            SPUserDetail.Children.Add(SectionTitle("Status"));
            // Both branches offer "Clear HWID bans…" under bans.devices, so device bans can be
            // cleared whether or not the account is locked.
            if (d.Locked)
            {
                // A locked account with no end time is shown as permanent.
                var until = d.LockedUntil?.ToLocalTime().ToString("yyyy-MM-dd HH:mm") ?? "permanent";
                // "Edit ban…" reuses BanFlowAsync, so editing opens the same dialog as a fresh
                // ban.
                SPUserDetail.Children.Add(BuildStatusRow("red", "Banned until " + until,
                    string.IsNullOrWhiteSpace(d.LockReason) ? "No reason given" : "Reason: " + d.LockReason,
                    Allowed( //  each button is shown only with its permission
                        ("players.ban", ("Edit ban…", "secondary", (Func<Task>)(() => BanFlowAsync(d)))),
                        ("players.ban", ("Unban", "destructive", (Func<Task>)(() => UnbanFlowAsync(d)))),
                        ("bans.devices", ("Clear HWID bans…", "secondary", (Func<Task>)(() => ClearDeviceBansFlowAsync(id, d.UserId)))))));
            }
            else
            {
                // An unlocked account gets only the ban and device-ban buttons.
                SPUserDetail.Children.Add(BuildStatusRow("neutral", "Not banned", null,
                    Allowed(
                        ("players.ban", ("Ban…", "danger", (Func<Task>)(() => BanFlowAsync(d)))),
                        ("bans.devices", ("Clear HWID bans…", "secondary", (Func<Task>)(() => ClearDeviceBansFlowAsync(id, d.UserId)))))));
            }
            // Only the null check picks the amber row. The mute time is not compared with now
            // here, so MutedUntil is what turns the value into text.
            if (d.ChatMutedUntil != null)
            {
                // Change and Unmute both act on the profile snapshot d through MuteProfileAsync
                // and UnmuteProfileAsync.
                SPUserDetail.Children.Add(BuildStatusRow("amber", "Chat muted " + MutedUntil(d.ChatMutedUntil.Value),
                    string.IsNullOrWhiteSpace(d.ChatMuteReason) ? null : "Reason: " + d.ChatMuteReason,
                    Allowed(
                        ("chat.mute", ("Change…", "secondary", (Func<Task>)(() => MuteProfileAsync(d)))),
                        ("chat.mute", ("Unmute", "destructive", (Func<Task>)(() => UnmuteProfileAsync(d)))))));
            }
            else
            {
                // A single Mute button, behind the same chat.mute permission.
                SPUserDetail.Children.Add(BuildStatusRow("neutral", "Chat not muted", null,
                    Allowed(
                        ("chat.mute", ("Mute…", "secondary", (Func<Task>)(() => MuteProfileAsync(d)))))));
            }

            //  ---- premium -----------------------------------------------------------
            var hasPremium = d.PremiumExpiresAt is DateTime p && p > DateTime.UtcNow;
            //  Premium is money too: the same gate as the cash line.
            if (Can("economy.cash"))
            {
            // The active test is a strict "later than now", which matches premiumDays treating "at
            // or before now" as expired. Without economy.cash none of the premium rows are drawn.
            if (hasPremium)
            {
                // Math.Max clamps to zero and the cast truncates: 0.4 days left gives "0 days
                // left", and 1.9 days gives "1 day left".
                var daysLeft = (int)Math.Max(0, (d.PremiumExpiresAt.Value - DateTime.UtcNow).TotalDays);
                // These buttons are passed straight in, not through Allowed, so anyone past the
                // economy.cash gate sees all three.
                SPUserDetail.Children.Add(BuildStatusRow("gold", "Premium until " + d.PremiumExpiresAt.Value.ToLocalTime().ToString("yyyy-MM-dd"), daysLeft + (daysLeft == 1 ? " day" : " days") + " left",
                    ("+30 days", "primary", (Func<Task>)(() => GrantPremiumDaysAsync(d, 30))),
                    ("Custom…", "secondary", (Func<Task>)(() => PromptPremiumDaysAsync(d))),
                    ("Revoke", "destructive", (Func<Task>)(async () =>
                    {
                        // Revoking is the only premium action that asks for confirmation first.
                        if (ThemedDialog.Show(this, "Revoke premium now?", "Premium", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                        {
                            return;
                        }
                        // No day count is sent and true goes in the last argument.
                        // GrantPremiumDaysAsync does the reverse: it sends days and leaves that
                        // argument null.
                        var r = await ApiHandler.AdminSetPremiumAsync(id, null, null, true);
                        Report(r, "Premium");
                        if (r.Success)
                        {
                            await AfterProfileChangeAsync(id);
                        }
                    }))));
            }
            else
            {
                // With no active premium, both buttons still go through GrantPremiumDaysAsync and
                // its day count.
                SPUserDetail.Children.Add(BuildStatusRow("neutral", "No premium", null,
                    ("Grant 30 days", "primary", (Func<Task>)(() => GrantPremiumDaysAsync(d, 30))),
                    ("Custom…", "secondary", (Func<Task>)(() => PromptPremiumDaysAsync(d)))));
            }
            }

            //  ---- whitelist -------------------------------------------------------------
            //  Whitelisting is support's job, so without that permission there is no button.
            if (Can("players.support"))
            {
                // One toggle row. The colour, label and button text all follow d.Whitelisted as it
                // was when the page was drawn.
                SPUserDetail.Children.Add(BuildStatusRow(d.Whitelisted ? "green" : "neutral",
                    d.Whitelisted ? "Whitelisted" : "Not whitelisted",
                    d.Whitelisted ? "Can play while whitelist mode is on." : null,
                    (d.Whitelisted ? "Remove" : "Whitelist", "secondary", (Func<Task>)(async () =>
                    {
                        // This sends the inverse of the drawn state, without a confirmation
                        // dialog. A second click before the page is redrawn sends the same value
                        // again.
                        var r = await ApiHandler.AdminSetUserWhitelistAsync(id, !d.Whitelisted);
                        Report(r, "Whitelist");
                        if (r.Success)
                        {
                            await AfterProfileChangeAsync(id);   //  keep the panel, refresh
                        }
                    }))));
            }

            //  Their leaderboard state, for staff who can hide players.
            var ladder = Can("leaderboards.hide") ? LeaderboardStatusRow(d) : null;
            // LeaderboardStatusRow can return null, and the row is added only when it returns
            // something.
            if (ladder != null)
            {
                SPUserDetail.Children.Add(ladder);
            }

            //  ---- more actions ------------------------------------------------------
            SPUserDetail.Children.Add(SectionTitle("More actions"));
            // Buttons collect here, and the panel is added to the page only if at least one button
            // made it in.
            var actions = new WrapPanel();
            // The session is read once, and its privilege, account ID and permission flags decide
            // the staff and admin buttons.
            var s = Libs.Session.Current;
            // All four conditions must hold. For example, a caller with privilege 3 gets no button
            // for a target at level 3, only for levels 0 to 2.
            if (s.StaffPermsKnown && Can("staff.manage") && d.StaffLevel < s.Privilege
                && id != s.AccountId)   //  not on yourself, and only below your own level
            {
                actions.Children.Add(MakeButton(
                    "Staff level…  (" + (d.StaffLevel == 0 ? "player" : StaffLevelLabel(d.StaffLevel)) + ")",
                    () =>
                    {
                        // The dialog shows the nickname, falling back to UserId when the nickname
                        // is blank. AfterProfileChangeAsync is handed over as the callback for
                        // after a level is picked. PickStaffLevel is called synchronously, so the
                        // handler returns a completed task.
                        PickStaffLevel(id, string.IsNullOrWhiteSpace(d.Nickname) ? d.UserId : d.Nickname, d.StaffLevel, () => AfterProfileChangeAsync(id));
                        return Task.CompletedTask;
                    }));
            }
            else if (!s.StaffPermsKnown && s.IsAdmin)        //  without staff permissions, admins toggle admin
            {
                // This is the fallback when staff permissions are not known: a plain admin toggle
                // for sessions marked IsAdmin.
                actions.Children.Add(MakeButton(d.IsAdmin ? "Remove admin" : "Make admin", async () =>
                {
                    if (ThemedDialog.Show(this, d.IsAdmin ? "Remove admin from " + d.UserId + "?" : "Make " + d.UserId + " an admin?",
                        "Admin", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    {
                        return;
                    }
                    // Demote or promote is chosen from the drawn IsAdmin value. The same value
                    // also picked the button label and the prompt.
                    var r = d.IsAdmin ? await ApiHandler.AdminDemoteUserAsync(id)
                                      : await ApiHandler.AdminPromoteUserAsync(id);
                    Report(r, "Admin");
                    if (r.Success)
                    {
                        await AfterProfileChangeAsync(id);
                    }
                }));
            }
            // The fine flow runs in this order: dialog, amount check, reason check, confirmation,
            // API call. Any failed step returns without sending anything.
            if (Can("players.fine"))
            {
                actions.Children.Add(MakeButton("Fine…", async () =>
                {
                    // Two empty fields, amount and reason. Values[0] and Values[1] below depend on
                    // this order.
                    var dlg = new SimpleEditDialog("Fine " + d.UserId, new List<(string, string)> { ("Amount (e.g. 1b, 500m, 250k)", ""), ("Reason", "") }) { Owner = this };
                    if (dlg.ShowDialog() != true)
                    {
                        return;
                    }
                    // AmountParse reads suffixed amounts like those in the hint. A parse failure,
                    // a zero or a negative result all give the same warning.
                    if (!AmountParse.TryParse(dlg.Values[0], out var amount) || amount <= 0)
                    {
                        ThemedDialog.Show(this, "Enter an amount like 1b, 500m or 250k.", "Fine", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    // A blank or whitespace-only reason is refused.
                    if (string.IsNullOrWhiteSpace(dlg.Values[1]))
                    {
                        ThemedDialog.Show(this, "Add a reason.", "Fine", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    // The confirmation shows the parsed amount, formatted back by
                    // AmountParse.Format rather than the text as typed, so the admin checks the
                    // value that will be sent.
                    if (ThemedDialog.Show(this, "Fine " + d.UserId + " " + AmountParse.Format(amount) + " silver?\n\nReason: " + dlg.Values[1],
                        "Fine", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    {
                        return;
                    }
                    // The reason sent is Values[1] as typed, untrimmed.
                    var r = await ApiHandler.AdminFineUserAsync(id, amount, dlg.Values[1]);
                    Report(r, "Fine");
                    if (r.Success)
                    {
                        await AfterProfileChangeAsync(id);
                    }
                }));
            }
            if (Can("players.tradeblock"))
            {
                actions.Children.Add(MakeButton(d.TradeBlocked ? "Unblock trading" : "Block trading", async () =>
                {
                    // Block is the inverse of the drawn TradeBlocked state, and it decides the
                    // prompt wording, the API argument and the button label.
                    var block = !d.TradeBlocked;
                    if (ThemedDialog.Show(this, (block ? "Block " : "Unblock ") + d.UserId + " from trading?",
                        "Trading", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    {
                        return;
                    }
                    var r = await ApiHandler.AdminSetUserTradeBlockedAsync(id, block);
                    Report(r, "Trading");
                    if (r.Success)
                    {
                        await AfterProfileChangeAsync(id);
                    }
                }));
            }
            // This one flag gates the VM/Linux, Discord unlink, Discord age waiver, sign-in code
            // and password reset buttons.
            var support = Can("players.support");

            //  VM / Linux: the prompt says out loud what it costs: both get around device bans.
            if (support)
            {
                // Allow is the inverse of the drawn VmApproved value. Only the allow prompt
                // carries the device-ban caution.
                actions.Children.Add(MakeButton(d.VmApproved ? "Block VM / Linux" : "Allow VM / Linux", async () =>
                {
                    var allow = !d.VmApproved;
                    if (ThemedDialog.Show(this, allow
                            ? "Let " + d.UserId + " play from a virtual machine or on Linux (Wine / Proton)? "
                              + "Only for a player you trust: both get around device bans."
                            : "Block " + d.UserId + " from playing in a virtual machine or on Linux again?",
                        "Virtual machines / Linux", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    {
                        return;
                    }
                    var r = await ApiHandler.AdminSetVmApprovalAsync(id, allow);
                    Report(r, "Virtual machines / Linux");
                    if (r.Success)
                    {
                        await AfterProfileChangeAsync(id);
                    }
                }));
            }

            // Unlinking is offered only when a Discord ID is present. A handle alone does not
            // count.
            if (support && !string.IsNullOrWhiteSpace(d.DiscordId))
            {
                actions.Children.Add(MakeButton("Unlink Discord", async () =>
                {
                    if (ThemedDialog.Show(this, "Unlink " + d.UserId + "'s Discord?",
                        "Discord", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    {
                        return;
                    }
                    var r = await ApiHandler.AdminUnlinkDiscordAsync(id);
                    Report(r, "Discord");
                    if (r.Success)
                    {
                        await AfterProfileChangeAsync(id);
                    }
                }));
            }

            //  Discord age waiver: the age rule keeps ban evaders from using fresh Discord accounts.
            if (support && !d.IsAdmin)
            {
                // Admins never get this button, in either direction.
                actions.Children.Add(MakeButton(d.DiscordAgeWaived ? "Remove Discord age waiver" : "Waive Discord age",
                    async () =>
                    {
                        var waive = !d.DiscordAgeWaived;
                        // The waive and remove prompts differ: waiving warns about fresh alt
                        // accounts, and removing says the player may be kept from playing.
                        if (ThemedDialog.Show(this, waive
                                ? "Let " + d.UserId + " link and play with a brand-new Discord account?\n\n"
                                  + "Only for a player you trust: ban evaders make a fresh Discord account for every alt."
                                : "Hold " + d.UserId + " to the Discord age rule again? "
                                  + "With a new Discord account they can't PLAY until it's old enough.",
                            "Discord age", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                        {
                            return;
                        }
                        var r = await ApiHandler.AdminSetDiscordAgeWaiverAsync(id, waive);
                        Report(r, "Discord age");
                        if (r.Success)
                        {
                            await AfterProfileChangeAsync(id);
                        }
                    }));
            }

            //  Turns off a player's Discord sign-in codes, e.g. when they lost their Discord.
            if (support && d.TwoFactorEnabled)
            {
                // Shown only while sign-in codes are on, so there is no button to turn them back
                // on here.
                actions.Children.Add(MakeButton("Turn off sign-in codes", async () =>
                {
                    // The prompt uses a warning icon instead of the question icon used by the
                    // other toggles.
                    if (ThemedDialog.Show(this, "Turn off this player's Discord sign-in codes?\n\n"
                            + "Make sure it's really them first: \"I lost my Discord\" is what someone "
                            + "with a stolen password would say. Their remembered PCs are forgotten too.",
                        "Sign-in codes", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                    {
                        return;
                    }
                    var r = await ApiHandler.AdminDisableTwoFactorAsync(id);
                    Report(r, "Sign-in codes");
                    if (r.Success)
                    {
                        await AfterProfileChangeAsync(id);
                    }
                }));
            }

            if (support)
            {
                // The handler is the prompt task itself, with UserId passed along for its text.
                actions.Children.Add(MakeButton("Reset password…", () => PromptResetPasswordAsync(id, d.UserId)));
            }

            // If any action button was added, the panel goes on the page.
            if (actions.Children.Count > 0)
            {
                SPUserDetail.Children.Add(actions);
            }
            else
            {
                // The last child is the "More actions" title, since nothing else is added after
                // it. Removing it avoids an empty heading, and this only works if nothing is added
                // between the title and this point.
                SPUserDetail.Children.RemoveAt(SPUserDetail.Children.Count - 1);
            }
        }

        /// <summary>
        /// On success, shows a toast with the server message or "done.". On failure, shows a
        /// warning dialog with the message or "Failed.". The title names the action in both cases.
        /// </summary>
        private void Report(ApiResult r, string title)
        {
            if (r.Success)
            {
                Toast(title + ": " + (r.Message ?? "done."));
            }
            else
            {
                ThemedDialog.Show(this, r.Message ?? "Failed.", title, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// The ban dialog is prefilled with the last known IP, MAC and HWID, and its checkboxes
        /// decide which of these are banned too.
        /// </summary>
        private async Task BanFlowAsync(AdminUserDetail d)
        {
            var dlg = new BanDialog(d.UserId, d.LastKnownIp, d.LastKnownMac, d.LastKnownHwid) { Owner = this };
            if (dlg.ShowDialog() != true)
            {
                return;
            }
            // Days become minutes, so 7 days gives 7 × 24 × 60 = 10080. A null duration stays null
            // and is sent as such, which the status row shows as permanent.
            var minutes = dlg.DurationDays == null ? (int?)null : dlg.DurationDays.Value * 24 * 60;
            // The reason, the three device choices and the wall-of-shame flag are sent exactly as
            // the dialog returned them.
            var r = await ApiHandler.AdminBanUserAsync(d.AccountId, minutes, dlg.Reason, dlg.BanIp, dlg.BanMac, dlg.BanHwid, dlg.PostToWallOfShame);
            Report(r, "Ban");
            if (r.Success)
            {
                await AfterProfileChangeAsync(d.AccountId);
            }
        }

        /// <summary>
        /// Confirms, unlocks, then stops on failure so that device bans are not offered for an
        /// account that is still locked.
        /// </summary>
        private async Task UnbanFlowAsync(AdminUserDetail d)
        {
            if (ThemedDialog.Show(this, "Unban " + d.UserId + "?", "Unban", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }
            var r = await ApiHandler.AdminUnlockUserAsync(d.AccountId);
            Report(r, "Unban");
            if (!r.Success)
            {
                return;
            }
            // The profile is refreshed before the device-ban prompt, so that prompt opens over the
            // updated page.
            await AfterProfileChangeAsync(d.AccountId);
            await ClearDeviceBansFlowAsync(d.AccountId, d.UserId, afterUnban: true);   //  offer to clear the device bans too
        }

        /// <summary>
        /// Days can be negative, coming from the custom prompt. Both the +30 buttons and the custom
        /// prompt end up here.
        /// </summary>
        private async Task GrantPremiumDaysAsync(AdminUserDetail d, int days)
        {
            var r = await ApiHandler.AdminSetPremiumAsync(d.AccountId, days, null, null);
            Report(r, "Premium");
            if (r.Success)
            {
                await AfterProfileChangeAsync(d.AccountId);   //  keep the panel open
            }
        }

        private async Task PromptPremiumDaysAsync(AdminUserDetail d)
        {
            // The hint changes with GameLinked, because an account without a character is
            // described as receiving Premium items.
            var hint = d.GameLinked
                ? "Days to add (negative takes days off)"
                : "Days to add (no character yet: a multiple of 30, sent as Premium items)";
            var dlg = new SimpleEditDialog("Premium", new List<(string, string)> { (hint, "30") }) { Owner = this };
            if (dlg.ShowDialog() != true)
            {
                return;
            }
            // Input is trimmed and parsed as a whole number, so "-7" gives -7. Only non-numbers
            // and zero are refused at this point.
            if (!int.TryParse(dlg.Values[0]?.Trim(), out var days) || days == 0)
            {
                ThemedDialog.Show(this, "Enter a number of days, like 30 or -7.", "Premium", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            await GrantPremiumDaysAsync(d, days);
        }

        //  -------------- chat mutes --------------

        //  Reads the current mute, asks for the new one and sends it.
        //  True when the server accepted the mute.
        internal async Task<bool> MuteFlowAsync(long gameUserNo, string family)
        {
            // Mutes are keyed by game user number, not account ID, and the current state is
            // fetched before the dialog opens.
            var now = await ApiHandler.AdminChatMuteStateAsync(gameUserNo);
            // A null response counts as not muted, so the dialog then opens without an end time or
            // a reason.
            var muted = now?.Muted == true;
            // When the player is muted, the dialog is prefilled with the current end time and
            // reason so they can be edited.
            var d = new MuteDialog(family, muted ? now.UntilUtc : null, muted ? now.Reason : null) { Owner = this };
            if (d.ShowDialog() != true)
            {
                return false;   //  declined: nothing sent
            }
            // Sends the minutes and reason from the dialog, reports through MuteReport, and
            // returns the server's success flag.
            var r = await ApiHandler.AdminChatMuteAsync(gameUserNo, d.Minutes, d.Reason);
            MuteReport(r, "Mute");
            return r.Success;
        }
    }
}
