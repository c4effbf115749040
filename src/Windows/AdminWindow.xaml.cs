/*
 * Builds and drives the admin window's per-account profile page. A user is opened from the users
 * list's right-click menu, from double-clicks in the online, anti-cheat and deliveries lists, or
 * from the "Find player" box, and every route ends in OpenProfileAsync. OpenProfileAsync resets
 * the cached profile fields and sets _profileId, then ReloadProfileAsync fetches the detail,
 * alerts, launch issues and crashes together and renders the header, the section rail and the
 * chosen section. The shared counter _userDetailRenderToken and the _profileId check let late
 * results for an older account or section be thrown away. The rest are small builders for pills,
 * notes, titles, fact cards, two-column rows, header buttons and a reusable toast.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Newtonsoft.Json.Linq;
using Quavilia.Libs;
using static Quavilia.Libs.Newton;

namespace Quavilia.Windows
{
  public partial class AdminWindow
  {
    // ---------------- user profile page ----------------

    private void LVUsers_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
      // Walks up from the clicked element so a right-click on any cell resolves to its row; a
      // click on the header or empty space finds no row and returns unhandled, leaving default
      // behaviour alone.
      var item = Ancestor<ListViewItem>(e.OriginalSource as DependencyObject);
      var row = item?.DataContext as UserRowView;
      if (row == null) return;
      // The row is selected before the menu opens so the highlighted row is the one the menu acts
      // on.
      e.Handled = true;
      LVUsers.SelectedItem = row;
      var u = row.Inner;
      // Display label passed to the actions: the nickname, or the user id when the nickname is
      // blank.
      string family = string.IsNullOrWhiteSpace(u.Nickname) ? u.UserId : u.Nickname;

      var menu = new ContextMenu { PlacementTarget = LVUsers };
      // Local builder: each item awaits its action on click, and an item built with enabled false
      // is still shown, only greyed out.
      void Item(string text, Func<System.Threading.Tasks.Task> action, bool enabled)
      {
        var mi = new MenuItem { Header = text, IsEnabled = enabled };
        mi.Click += async (_, __) => await action();
        menu.Items.Add(mi);
      }
      Item("Open profile", () => OpenUserAsync(u.AccountId, family), true);
      // Items depending on Can checks are left out entirely; Mail and Mute also stay visible but
      // disabled when the account has no linked game character, and Mute also needs a GameUserNo.
      if (Can("economy.mail"))
        Item("Send mail…", () => MailUserAsync(u, family), u.GameLinked);
      Item("Message…", () => MessageUserAsync(u, family), true);
      if (Can("chat.mute"))
        Item("Mute chat…", () => MuteUserFromGame(u.GameUserNo, family), u.GameLinked && u.GameUserNo != null);
      menu.Items.Add(new Separator());
      // Accounts with IdentityHidden get no "Copy login" item.
      if (!u.IdentityHidden) Item("Copy login", () => CopyUserLogin(u), true);
      Item("Copy account ID", () => CopyUserAccountId(u), true);
      // The separator uses the same check as Kick, so it never appears on its own at the end of
      // the menu.
      if (Can("players.kick")) menu.Items.Add(new Separator());
      if (Can("players.kick")) Item("Kick", () => KickUserFromGame(u.AccountId, u.Nickname ?? u.UserId), true);
      // The menu is rebuilt on every click and opened in code rather than attached to the list.
      menu.IsOpen = true;
    }

    /// <summary>
    /// Climbs visual or logical parents until it reaches a T; returns null when the walk runs off
    /// the root or d starts out null.
    /// </summary>
    private static T Ancestor<T>(DependencyObject d) where T : DependencyObject
    {
      while (d != null && !(d is T)) d = VisualTreeUtil.VisualOrLogicalParent(d);
      return d as T;
    }

    /// <summary>Jump to Players → user list → that user's profile page (used by deep links, e.g.
    /// an anti-cheat alert's account, from other tabs).</summary>
    internal async System.Threading.Tasks.Task OpenUserAsync(Guid accountId, string label = null)
    {
      // From another tab, the users panel is selected and loaded first, so the profile opens
      // inside it.
      if (PanelUsers.Visibility != Visibility.Visible)
      {
        RBTabUsers.IsChecked = true;
        await ShowPanelAsync("users");
      }
      await OpenProfileAsync(accountId, label);
    }

    /// <summary>Open the full page for one account: unified header, section rail on the
    /// left, the section's grid on the right. Everything for the account — alerts, money,
    /// purchases, alts, activity — lives behind the rail instead of in a drawer.</summary>
    private async System.Threading.Tasks.Task OpenProfileAsync(Guid accountId, string label = null)
    {
      // _profileId is set before any await because ReloadProfileAsync returns early unless it
      // matches, and the cached account data is cleared so nothing from the previous account can
      // render.
      _profileId = accountId;
      _profile = null;
      _profileAlerts = null;
      _profileIssues = null;
      _profileCrashes = null;
      _profileSection = "overview";
      UsersListView.Visibility = Visibility.Collapsed;
      UserProfileView.Visibility = Visibility.Visible;
      // The caller's label stands in until RenderProfileHeader replaces it with the loaded name.
      TBProfileName.Text = string.IsNullOrWhiteSpace(label) ? "Loading…" : label;
      TBProfileInitial.Text = InitialOf(label);
      TBProfileSub.Text = "";
      WPProfilePills.Children.Clear();
      WPProfileActions.Children.Clear();
      SPProfileTabs.Children.Clear();
      SPUserDetail.Children.Clear();
      SVProfileBody.ScrollToTop();
      await ReloadProfileAsync(accountId);
    }

    private void ShowUserList()
    {
      // Taking a new token makes any load or section render still in flight see a mismatch and
      // drop its results; clearing _profileId does the same for ReloadProfileAsync's account
      // check.
      Interlocked.Increment(ref _userDetailRenderToken);
      _profileId = null;
      _profile = null;
      _profileReturnTab = null;
      // Resets the back link text and the return tab to their plain list state.
      TBProfileBack.Text = "← Users";
      UserProfileView.Visibility = Visibility.Collapsed;
      UsersListView.Visibility = Visibility.Visible;
      LVUsers.Focus();
    }

    private async void BtnProfileBack_Click(object sender, RoutedEventArgs e)
    {
      await BackFromProfileAsync();
    }

    /// <summary>F5 refreshes the open thing — the profile, or the current page's
    /// listing; Esc closes the profile, returning to where it was opened from.
    /// Esc yields to a focused text box.</summary>
    private async void ProfileKeys_PreviewKeyDown(object sender, KeyEventArgs e)
    {
      // F5 reloads only the open profile when it is shown on the users tab; otherwise it reloads
      // the current panel.
      if (e.Key == Key.F5)
      {
        e.Handled = true;
        if (_currentTab == "users" && UserProfileView.Visibility == Visibility.Visible && _profileId != null)
          await ReloadProfileAsync(_profileId.Value);
        else
          await ShowPanelAsync(_currentTab);
        return;
      }
      // Launcher-wide find: Ctrl+K puts the caret in "Find player…" from any page.
      if (e.Key == Key.K && (Keyboard.Modifiers & ModifierKeys.Control) != 0)
      {
        e.Handled = true;
        TBFindPlayer.Focus();
        TBFindPlayer.SelectAll();
        return;
      }
      // Escape does nothing here unless a profile is visible inside the users panel.
      if (e.Key != Key.Escape || PanelUsers.Visibility != Visibility.Visible ||
          UserProfileView.Visibility != Visibility.Visible)
        return;
      // The key is left unhandled here so the focused box's own KeyDown handler, such as the find
      // box's clear-on-Escape, still runs.
      if (Keyboard.FocusedElement is TextBox)
        return;
      e.Handled = true;
      await BackFromProfileAsync();
    }

    // ---------------- content-area "Find player" (by account id) ----------------

    private void TBFindPlayer_TextChanged(object sender, TextChangedEventArgs e)
    {
      // The placeholder shows only while the box is empty.
      TBFindPlayerPh.Visibility = string.IsNullOrEmpty(TBFindPlayer.Text)
        ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void TBFindPlayer_KeyDown(object sender, KeyEventArgs e)
    {
      // Escape empties the query and drops keyboard focus, leaving the current page as it is.
      if (e.Key == Key.Escape)
      {
        TBFindPlayer.Clear();
        Keyboard.ClearFocus();
        e.Handled = true;
        return;
      }
      if (e.Key != Key.Return) return;
      e.Handled = true;
      // Enter is always marked handled; a blank or whitespace-only query then does nothing.
      var q = TBFindPlayer.Text?.Trim();
      if (string.IsNullOrEmpty(q)) return;
      // One hit that IS one of their characters' names → go straight to the
      // profile (the newbie path: "where's my account?" → type the character).
      var matches = await ApiHandler.AdminListUsersAsync(q, 25, 0);
      // A null result is treated as a failed search, not as zero matches.
      if (matches == null)
      {
        ThemedDialog.Show(this, "Couldn't search right now.", "Find a player");
        return;
      }
      // Example: exactly one match with a blank nickname opens that account labelled with its
      // UserId, and the box is cleared first.
      if (matches.Count == 1)
      {
        var only = matches[0];
        TBFindPlayer.Clear();
        await OpenUserAsync(only.AccountId,
          string.IsNullOrWhiteSpace(only.Nickname) ? only.UserId : only.Nickname);
        return;
      }
      // Several matches / nothing: hand the query to the user search box — the same
      // server-side search, as the list you'd get by typing there. On the users tab the
      // visible list refreshes via the search box's own handler; otherwise switch to it,
      // which loads it fresh with the query.
      TBUserSearch.Text = q;
      RBTabUsers.IsChecked = true;
      await ShowPanelAsync("users");
      // Zero matches also gets an amber toast after the list is shown; two or more just show the
      // list.
      if (matches.Count == 0)
        Toast("No player matches \"" + q + "\".", "AmberBright");
    }

    /// <summary>Transient confirmation toast for "did it go through?" feedback.
    /// Stays up 3.5s, then hides.</summary>
    private void Toast(string text, string dotBrush = "GreenBright")
    {
      ToastText.Text = text;
      ToastDot.Fill = Res(dotBrush);
      ToastHost.Visibility = Visibility.Visible;
      // One timer is created on first use and reused; its Tick stops it, so it fires once per
      // toast.
      if (_toastTimer == null)
      {
        _toastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3.5) };
        _toastTimer.Tick += (_, __) =>
        {
          _toastTimer.Stop();
          ToastHost.Visibility = Visibility.Collapsed;
        };
      }
      // Stop then Start restarts the 3.5 s countdown, so a second toast shown 3 s after the first
      // stays up its full time instead of vanishing half a second later.
      _toastTimer.Stop();
      _toastTimer.Start();
    }

    /// <summary>Status pill with a tone tag, text brush and optional tooltip.</summary>
    private Border Pill(string text, string tone, string brushKey, string tip = null)
    {
      // The tone is carried only in Tag, brushKey colours only the text, and tip may be null for
      // no tooltip.
      return new Border
      {
        Style = (Style)FindResource("QuaviliaPill"),
        Tag = tone,
        Margin = new Thickness(0, 2, 6, 2),
        ToolTip = tip,
        Child = new TextBlock
        {
          Text = text,
          Style = (Style)FindResource("QuaviliaPillText"),
          Foreground = Res(brushKey)
        }
      };
    }

    /// <summary>Header action button (Mail, Message, Kick, Ban…) — same AdmBtn chrome as
    /// the rest of the launcher, with a tooltip spelling out what it does.</summary>
    private Button HeaderButton(string text, string styleKey, string tip, Func<System.Threading.Tasks.Task> action)
    {
      var b = new Button
      {
        Content = text,
        Style = (Style)FindResource(styleKey),
        Height = 30,
        Margin = new Thickness(6, 2, 0, 2),
        ToolTip = tip
      };
      // The button stays disabled while its action runs, so repeated clicks can't start the same
      // action twice; finally re-enables it even when the action throws.
      b.Click += async (_, __) =>
      {
        b.IsEnabled = false;
        try { await action(); }
        finally { b.IsEnabled = true; }
      };
      return b;
    }

    private async void LVOnline_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
      // Online rows without an AccountId are ignored.
      if (!(LVOnline.SelectedItem is OnlineRowView r)) return;
      if (r.AccountId != null) await OpenUserAsync(r.AccountId.Value, r.Family);
    }

    private async void LVAntiCheat_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
      // Uses the tracked anti-cheat selection rather than SelectedItem; nothing happens when there
      // is no selection or it has no account.
      if (_acSelected?.AccountId != null) await OpenUserAsync(_acSelected.AccountId.Value, _acSelected.UserId);
    }

    private async void LVDeliveries_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
      if (LVDeliveries.SelectedItem == null) return;
      // Guid.Empty is the fallback passed to RowValue and means "no account", so such rows open
      // nothing.
      var accountId = RowValue<Guid>(LVDeliveries.SelectedItem, "AccountId", Guid.Empty);
      if (accountId != Guid.Empty) await OpenUserAsync(accountId, RowValue<string>(LVDeliveries.SelectedItem, "UserId", null));
    }

    private async System.Threading.Tasks.Task ReloadProfileAsync(Guid accountId)
    {
      // Reloads for an account that is no longer open are skipped.
      if (_profileId != accountId) return;
      // Each load or section switch takes a new token. A load that finishes after a newer one
      // started sees a different token on return and drops its results, so a slow response for an
      // earlier account never overwrites the page.
      var token = Interlocked.Increment(ref _userDetailRenderToken);

      // All four requests start before any await so they run concurrently.
      var detailTask = ApiHandler.AdminGetUserAsync(accountId);
      var alertsTask = ApiHandler.AdminListAntiCheatAsync("all", null, 200, accountId);
      var issuesTask = ApiHandler.AdminLaunchIssuesAsync(accountId, false, 100);
      var crashesTask = ApiHandler.AdminLaunchCrashesAsync(accountId, false, 50);
      // WhenAll throws if any request fails; the error is only logged, and each task is then
      // checked on its own, so for example a failed crash request leaves just _profileCrashes null
      // while the rest renders.
      try { await System.Threading.Tasks.Task.WhenAll(detailTask, alertsTask, issuesTask, crashesTask); }
      catch (Exception ex) { Logger.Warn("Profile load failed", ex); }
      // The account check also catches ShowUserList or a switch to another profile during the
      // awaits.
      if (token != _userDetailRenderToken || _profileId != accountId) return;

      var d = detailTask.Status == System.Threading.Tasks.TaskStatus.RanToCompletion ? detailTask.Result : null;
      // Only the detail is required; without it the page shows an error note and keeps whatever
      // header it had.
      if (d == null)
      {
        SPUserDetail.Children.Clear();
        SPUserDetail.Children.Add(Note("Couldn't load this player. Try again in a moment.", "RedBrush"));
        return;
      }
      _profile = d;
      _profileAlerts = alertsTask.Status == System.Threading.Tasks.TaskStatus.RanToCompletion
        ? alertsTask.Result?["rows"] as JArray : null;
      _profileIssues = issuesTask.Status == System.Threading.Tasks.TaskStatus.RanToCompletion
        ? issuesTask.Result : null;
      _profileCrashes = crashesTask.Status == System.Threading.Tasks.TaskStatus.RanToCompletion
        ? crashesTask.Result : null;

      // The cached fields are filled before rendering because the header's pills and the rail's
      // counts read them; the section render reuses this load's token.
      RenderProfileHeader(d);
      RenderProfileTabs();
      await RenderProfileSectionAsync(token);
    }

    private async System.Threading.Tasks.Task AfterProfileChangeAsync(Guid accountId)
    {
      // The list refresh is called without awaiting it, so this returns once the profile has
      // reloaded.
      await ReloadProfileAsync(accountId);
      RefreshUsersAsync();
    }

    private static string InitialOf(string name)
    {
      // Example: " alice " gives "A"; null, blank or the "Loading…" placeholder gives "?".
      var n = (name ?? "").Trim();
      return n.Length == 0 || n == "Loading…" ? "?" : char.ToUpperInvariant(n[0]).ToString();
    }

    /// <summary>Avatar + name + identification line + status pills + header actions.</summary>
    private void RenderProfileHeader(AdminUserDetail d)
    {
      bool hasNick = !string.IsNullOrWhiteSpace(d.Nickname);
      TBProfileName.Text = hasNick ? d.Nickname : d.UserId;
      TBProfileInitial.Text = InitialOf(TBProfileName.Text);

      // Identification line — what support actually asks for ("your nickname?") —
      // plus the dates people try to read from you.
      var facts = new List<string>();
      // The id is prefixed "login " only when the heading shows a nickname; example: nickname
      // Rook, id rook01 gives "login rook01".
      if (!d.IdentityHidden) facts.Add((hasNick ? "login " : "") + d.UserId);
      if (d.StaffLevel > 0)
        facts.Add("staff: " + (d.StaffLevelName ?? ("level " + d.StaffLevel)));
      if (!string.IsNullOrWhiteSpace(d.Email)) facts.Add(d.Email);
      facts.Add("joined " + d.CreatedAt.ToLocalTime().ToString("yyyy-MM-dd"));
      facts.Add(d.LastLoginAt != null ? "last login " + Ago(d.LastLoginAt.Value) : "never logged in");
      TBProfileSub.Text = string.Join("  ·  ", facts);

      WPProfilePills.Children.Clear();
      // The ban tooltip reads "Permanent" when LockedUntil is null, else the local end time, with
      // any reason added after ". ".
      if (d.Locked)
        WPProfilePills.Children.Add(Pill("BANNED", "red", "RedBrush",
          (d.LockedUntil == null ? "Permanent" : "Until " + d.LockedUntil.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm"))
            + (string.IsNullOrWhiteSpace(d.LockReason) ? "" : ". " + d.LockReason)));
      if (d.IsAdmin) WPProfilePills.Children.Add(Pill("ADMIN", "gold", "GoldBrush"));
      // IN GAME wins over ONLINE, so at most one presence pill appears.
      if (d.InGameServerNo != null)
        WPProfilePills.Children.Add(Pill("IN GAME", "green", "GreenBright", GameNames.Server(d.InGameServerNo.Value)));
      else if (d.LauncherOnline)
        WPProfilePills.Children.Add(Pill("ONLINE", "neutral", "SteelBrush", "Launcher open, not in game"));
      // Premium is shown only while its expiry is still ahead of the current UTC time.
      if (d.PremiumExpiresAt != null && d.PremiumExpiresAt.Value > DateTime.UtcNow)
        WPProfilePills.Children.Add(Pill("PREMIUM", "gold", "GoldBrush",
          "Until " + d.PremiumExpiresAt.Value.ToLocalTime().ToString("yyyy-MM-dd")));
      // The mute pill shows whenever ChatMutedUntil is set; no expiry check is made here.
      if (d.ChatMutedUntil != null)
        WPProfilePills.Children.Add(Pill("MUTED", "amber", "AmberBright",
          "Chat muted " + MutedUntil(d.ChatMutedUntil.Value) + (string.IsNullOrWhiteSpace(d.ChatMuteReason) ? "" : ". " + d.ChatMuteReason)));
      if (d.TradeBlocked) WPProfilePills.Children.Add(Pill("TRADE BLOCKED", "amber", "AmberBright"));
      if (d.VmApproved) WPProfilePills.Children.Add(Pill("VM / LINUX ALLOWED", "amber", "AmberBright"));
      // LeaderboardHidden is nullable, and null counts as ranked.
      if (d.LeaderboardHidden == true)
        WPProfilePills.Children.Add(Pill("NOT RANKED", "neutral", "SteelBrush",
          "Hidden from the leaderboards" + (string.IsNullOrWhiteSpace(d.LeaderboardNote) ? "" : ". " + d.LeaderboardNote)));
      if (!d.GameLinked)
        WPProfilePills.Children.Add(Pill("NO CHARACTER", "neutral", "Text4", "Hasn't launched the game yet"));
      // Example: one pending alert gives "1 ALERT", three give "3 ALERTS".
      int pendingAlerts = AlertCount("pending");
      if (pendingAlerts > 0)
        WPProfilePills.Children.Add(Pill(pendingAlerts + (pendingAlerts == 1 ? " ALERT" : " ALERTS"), "red", "RedBrush",
          "Anti-cheat alerts waiting for review"));
      // Only issues seen in the last 24 hours count, and the most recently seen one is shown.
      var latestIssue = _profileIssues?.Where(i => i.LastSeen > DateTime.UtcNow.AddDays(-1))
        .OrderByDescending(i => i.LastSeen).FirstOrDefault();
      if (latestIssue != null)
      {
        // VM and driver issues, or a refusal with code "vm", are red; every other kind is amber.
        bool hardware = latestIssue.Kind == "vm" || latestIssue.Kind == "driver"
          || (latestIssue.Kind == "refused" && latestIssue.Code == "vm");
        WPProfilePills.Children.Add(Pill("LAUNCH ISSUE", hardware ? "red" : "amber",
          hardware ? "RedBrush" : "AmberBright",
          (latestIssue.Label ?? latestIssue.Kind) + (string.IsNullOrEmpty(latestIssue.Detail) ? "" : ": " + latestIssue.Detail)));
      }

      WPProfileActions.Children.Clear();
      // The id is copied out so the kick lambda doesn't reach back into d.
      var accountId = d.AccountId;
      if (Can("economy.mail"))
        WPProfileActions.Children.Add(HeaderButton("Mail", "AdmBtnPrimarySm", "Send an in-game mail with an item", () => SendProfileMailAsync(d)));
      WPProfileActions.Children.Add(HeaderButton("Message", "AdmBtnSecondarySm", "Send a launcher message", () => SendProfileMessageAsync(d)));
      if (Can("players.kick"))
        WPProfileActions.Children.Add(HeaderButton("Kick", "AdmBtnSecondarySm", "End their session; the game closes within seconds", async () =>
        {
          if (ThemedDialog.Show(this, $"Kick {TBProfileName.Text}? Their game closes within a few seconds.",
                "Kick", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
          var kr = await ApiHandler.AdminKickAsync(accountId);
          Report(kr, "Kick");
          if (kr.Success) await AfterProfileChangeAsync(accountId);
        }));
      if (Can("chat.mute"))
        WPProfileActions.Children.Add(d.ChatMutedUntil == null
          ? HeaderButton("Mute…", "AdmBtnSecondarySm", "Stop them chatting in game, on any server", () => MuteProfileAsync(d))
          : HeaderButton("Unmute", "AdmBtnSecondarySm", "Lift their chat mute", () => UnmuteProfileAsync(d)));
      if (Can("players.ban"))
        WPProfileActions.Children.Add(d.Locked
          ? HeaderButton("Unban", "AdmBtnDangerSm", "Unlock the account", () => UnbanFlowAsync(d))
          : HeaderButton("Ban…", "AdmBtnDangerSm", "Ban this account", () => BanFlowAsync(d)));
      WPProfileActions.Children.Add(HeaderButton("Copy ID", "AdmBtnSecondarySm", d.AccountId.ToString(), () =>
      {
        // Clipboard errors are swallowed silently; the completed task satisfies HeaderButton's
        // async signature.
        try { Clipboard.SetText(d.AccountId.ToString()); Toast("Account ID copied."); } catch { }
        return System.Threading.Tasks.Task.CompletedTask;
      }));
    }

    // ---------------- profile sections (anti-cheat alerts, money, proposals) ----------------

    /// <summary>Rebuilds the section rail from the sections this admin may see — a
    /// support rep's rail simply never offers money/alts/activity. Checking a section
    /// re-renders its grid.</summary>
    private void RenderProfileTabs()
    {
      SPProfileTabs.Children.Clear();
      // A stored section this admin may not open falls back to overview before the buttons are
      // built, so one button is always checked.
      if (!ProfileSectionAllowed(_profileSection)) _profileSection = "overview";
      foreach (var (key, title) in ProfileSections)
      {
        if (!ProfileSectionAllowed(key)) continue;
        string label = title;
        if (key == "alerts")
        {
          int n = _profileAlerts?.Count ?? 0;
          // Example: the launch tab with 2 issues and 1 crash reads "title (3)"; zero adds
          // nothing.
          if (n > 0) label += $" ({n})";
        }
        if (key == "launch")
        {
          int n = (_profileIssues?.Count ?? 0) + (_profileCrashes?.Count ?? 0);
          if (n > 0) label += $" ({n})";
        }
        var rb = new RadioButton
        {
          Content = label,
          GroupName = "ProfileSections",
          Style = (Style)FindResource("AdmProfileTab"),
          Tag = key,
          IsChecked = key == _profileSection
        };
        // The alerts tab turns red while any alert is pending.
        if (key == "alerts" && AlertCount("pending") > 0) rb.Foreground = Res("RedBrush");
        // The handler is attached after IsChecked is set, so building the rail doesn't fire it. It
        // takes a new shared token, so a section switch during a reload makes that reload drop its
        // results.
        rb.Checked += async (_, __) =>
        {
          if (_profileSection == key) return;
          _profileSection = key;
          SVProfileBody.ScrollToTop();
          await RenderProfileSectionAsync(Interlocked.Increment(ref _userDetailRenderToken));
        };
        SPProfileTabs.Children.Add(rb);
      }
    }

    /// <summary>Count of the profile's alert rows with the given status.</summary>
    private int AlertCount(string status)
    {
      var rows = _profileAlerts;
      // A row whose "status" is missing reads as null and is never counted.
      return rows == null ? 0 : rows.Count(t => (string)t["status"] == status);
    }

    /// <summary>Mirrors the server's Allowed() for every sub-endpoint the sections
    /// below call; admins keep full access.</summary>
    private bool ProfileSectionAllowed(string key)
    {
      switch (key)
      {
        case "alerts":   return Can("anticheat.view");
        case "launch":   return Can("support.issues");
        // Money and purchases share one check.
        case "money":
        case "purchases": return Can("economy.cash");
        case "alts":     return Can("players.identity");
        case "activity": return Can("logs.audit");
        default:         return true; // overview/characters need only view perms
      }
    }

    private async System.Threading.Tasks.Task RenderProfileSectionAsync(int token)
    {
      var d = _profile;
      if (d == null) return;
      // The body is cleared before the switch; an unknown key falls to overview.
      SPUserDetail.Children.Clear();
      switch (_profileSection)
      {
        case "alerts": RenderAlerts(d); break;
        case "launch": RenderLaunchIssues(d); break;
        case "characters": await RenderCharactersAsync(d, () => token != _userDetailRenderToken); break;
        case "money": await RenderMoneyAsync(d, () => token != _userDetailRenderToken); break;
        case "purchases": await FillProfilePurchasesAsync(d, () => token != _userDetailRenderToken); break;
        case "alts": await RenderProfileAltsAsync(d, () => token != _userDetailRenderToken); break;
        case "activity": await RenderActivityAsync(d, () => token != _userDetailRenderToken); break;
        default: RenderOverview(d); break;
      }
    }

    /// <summary>Italic gray notice line (empty sections, errors).</summary>
    private TextBlock Note(string text, string brushKey = "Text4")
    {
      return new TextBlock
      {
        Text = text,
        Foreground = Res(brushKey),
        FontSize = 12,
        FontStyle = FontStyles.Italic,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(2, 4, 0, 10)
      };
    }

    /// <summary>Small uppercase section header inside the profile body.</summary>
    private TextBlock SectionTitle(string text, string count = null)
    {
      var tb = new TextBlock
      {
        Text = text.ToUpperInvariant(),
        Style = (Style)FindResource("AdmSectionLabel"),
        Margin = new Thickness(2, 14, 0, 8)
      };
      if (!string.IsNullOrEmpty(count))
        tb.Inlines.Add(new Run("   " + count) { Foreground = Res("Text4"), FontFamily = (FontFamily)FindResource("FontMono"), FontSize = 10 });
      return tb;
    }

    /// <summary>Card of label → value rows. `selectable` rows copy on click (login, account ID).</summary>
    private Border FactCard(string title, params (string Label, string Value, bool Selectable)[] rows)
    {
      var panel = new StackPanel();
      panel.Children.Add(new TextBlock
      {
        Text = title.ToUpperInvariant(),
        Foreground = Res("Text4"),
        FontSize = 10,
        FontWeight = FontWeights.Bold,
        Margin = new Thickness(0, 0, 0, 8)
      });
      foreach (var (label, value, selectable) in rows)
      {
        var row = new Grid { Margin = new Thickness(0, 3, 0, 3) };
        // Labels get a fixed 118-pixel column, and values take the rest and wrap.
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(118) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.Children.Add(new TextBlock { Text = label, Foreground = Res("Text4"), FontSize = 12 });
        var vtb = new TextBlock
        {
          Text = string.IsNullOrWhiteSpace(value) ? "—" : value,
          Foreground = string.IsNullOrWhiteSpace(value) ? Res("Text5") : Res("TextMain"),
          FontSize = 12,
          TextWrapping = TextWrapping.Wrap
        };
        if (selectable && !string.IsNullOrWhiteSpace(value))
        {
          vtb.Cursor = System.Windows.Input.Cursors.Hand;
          vtb.ToolTip = "Click to copy";
          // Copies the raw value, not the dash; clipboard errors are ignored.
          vtb.MouseLeftButtonUp += (_, __) => { try { Clipboard.SetText(value); } catch { } };
        }
        Grid.SetColumn(vtb, 1);
        row.Children.Add(vtb);
        panel.Children.Add(row);
      }
      return new Border
      {
        Style = (Style)FindResource("AdmCard"),
        Child = panel,
        Margin = new Thickness(0, 0, 0, 12)
      };
    }

    private Grid TwoUp(FrameworkElement left, FrameworkElement right)
    {
      // Two equal star columns with a 12-pixel gap; left stays in column 0 by default, and right
      // is placed in column 2.
      var g = new Grid
      {
        ColumnDefinitions =
        {
          new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
          new ColumnDefinition { Width = new GridLength(12) },
          new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
        },
        Children = { left }
      };
      Grid.SetColumn(right, 2);
      g.Children.Add(right);
      return g;
    }

  }
}
