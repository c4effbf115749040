/*
 * Builds the network section of the user profile in SPUserDetail: last-seen identifiers, then
 * possible alt accounts, then device bans. The alt and ban lists are fetched concurrently. After
 * every await, stale() is checked so that a profile the admin has already left never gets more
 * sections appended. When RenderAltView returns false, the exact-match alt list is fetched and
 * rendered in its place. Each list shows a red note when loading failed, a "None" style note when
 * it is empty, and otherwise a framed table.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Quavilia.Libs;
using static Quavilia.Libs.Newton;

namespace Quavilia.Windows;

public partial class AdminWindow
{
    // Network section of the profile: the account's last-seen IP / MAC / HWID, then the server's alt view
    // (falling back to the exact-match alt list), then the account's device bans.
    private async Task RenderProfileAltsAsync(AdminUserDetail d, Func<bool> stale)
    {
        var banner = FactCard("Last seen on", ("IP", d.LastKnownIp, true), ("MAC", d.LastKnownMac, true), ("HWID", d.LastKnownHwid, true));
        SPUserDetail.Children.Add(banner);

        var tAlts = ApiHandler.AdminAltsForAccountAsync(d.AccountId);
        var tBans = ApiHandler.AdminListAccountDeviceBansAsync(d.AccountId);
        // WhenAll throws if either fetch fails. The exception is only logged, and each task's
        // status is read separately, so one failed fetch doesn't hide the other's result.
        try { await Task.WhenAll(tAlts, tBans); } catch (Exception ex) { Logger.Debug($"Profile alts: {ex.Message}"); }
        if (stale()) return;

        // A faulted or cancelled alt fetch is passed on as null.
        var altView = tAlts.Status == TaskStatus.RanToCompletion ? tAlts.Result : null;
        if (!RenderAltView(altView))
        {
            // The fallback adds its own section, so stale() is checked again before the bans are
            // appended.
            await RenderExactAltsAsync(d, stale);
            if (stale()) return;
        }

        // Null here means the load failed, which is shown differently from an empty list.
        var bans = tBans.Status == TaskStatus.RanToCompletion ? tBans.Result : null;
        SPUserDetail.Children.Add(SectionTitle("Device bans", bans?.Count.ToString()));
        if (bans == null) SPUserDetail.Children.Add(Note("Couldn't load device bans.", "RedBrush"));
        else if (bans.Count == 0) SPUserDetail.Children.Add(Note("None.", "Text4"));
        else
        {
            // No account-id column: the profile already loaded one.
            var rows = bans.Select(b => new
            {
                Kind    = b.Kind?.ToUpperInvariant(),
                Value   = b.Value,
                Reason  = b.Reason ?? "",
                Added   = b.CreatedAt.ToLocalTime().ToString("yyyy-MM-dd"),
                Expires = b.ExpiresAt.HasValue ? b.ExpiresAt.Value.ToLocalTime().ToString("yyyy-MM-dd") : "never",
                Shared  = b.Shared ? $"{b.OtherAccounts} other" : ""
            }).ToList();
            SPUserDetail.Children.Add(Framed(MakeTable(rows, RowsHeight(rows.Count), ("Kind", "Kind", 80), ("Value", "Value", 300), ("Reason", "Reason", 240), ("Added", "Added", 100), ("Expires", "Expires", 100), ("Shared", "Shared", 90))));
            var clearHwid = new Button
            {
                Content = "Clear HWID bans…",
                Style = (Style)FindResource("DialogSecondaryButton"),
                HorizontalAlignment = HorizontalAlignment.Right
            };
            // The handler captures this profile's detail, so the button acts on the account that
            // was rendered.
            clearHwid.Click += (_, _) => ShowProfileHwids(d);
            SPUserDetail.Children.Add(clearHwid);
        }
    }

    /// <summary>
    /// Accounts that share this account's IP, MAC or HWID.
    /// </summary>
    private async Task RenderExactAltsAsync(AdminUserDetail d, Func<bool> stale)
    {
        // Stays null if the call throws, which makes the section show "Couldn't load alts."
        List<AdminAltAccount>? alts = null;
        try { alts = await ApiHandler.AdminListAltsAsync(d.AccountId); }
        catch (Exception ex) { Logger.Debug($"Profile alts: {ex.Message}"); }
        if (stale()) return;

        SPUserDetail.Children.Add(SectionTitle("Possible alts", alts?.Count.ToString()));
        if (alts == null) SPUserDetail.Children.Add(Note("Couldn't load alts.", "RedBrush"));
        else if (alts.Count == 0) SPUserDetail.Children.Add(Note("No other account shares their IP, MAC or HWID.", "Text4"));
        else
        {
            var rows = alts.Select(a => new
            {
                a.AccountId,
                UserId     = a.UserId,
                Kind       = a.MatchKind?.ToUpperInvariant(),
                Value      = a.MatchValue,
                Created    = a.CreatedAt.ToLocalTime().ToString("yyyy-MM-dd"),
                LastLogin  = a.LastLoginAt.HasValue ? a.LastLoginAt.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm") : "never"
            }).ToList();
            var lv = MakeTable(rows, RowsHeight(rows.Count), ("Account", "UserId", 200), ("Match", "Kind", 80), ("Value", "Value", 330), ("Created", "Created", 120), ("Last login", "LastLogin", 170));
            lv.ToolTip = "Double-click to open that account";
            lv.MouseDoubleClick += (_, _) =>
            {
                // Finding SelectedItem in rows by reference recovers the anonymous row's AccountId
                // and UserId. With no selection nothing matches and nothing opens, and the profile
                // open is not awaited.
                if (rows.FirstOrDefault(r => ReferenceEquals(r, lv.SelectedItem)) is { } sel)
                    _ = OpenProfileAsync(sel.AccountId, sel.UserId);
            };
            SPUserDetail.Children.Add(Framed(lv));
        }
    }
}
