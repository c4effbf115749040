/*
 * Handles the admin window's startup, tab switching, port-gate section and catalog refresh. The
 * constructor attaches key and mouse handlers and stops the live tails and timers on close. On
 * load it fetches the staff level, then starts each permitted refresh at once. A tab button's
 * string Tag goes through ShowPanelAsync, which shows one panel and runs that tab's refresh. The
 * port-gate code fetches status and grants, then rebuilds its health lines and grant rows in code;
 * the _pgBusy flag lets only one revoke, kick or enforcement change run at a time.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Quavilia.Libs;
using static Quavilia.Libs.Newton;

namespace Quavilia.Windows;

public partial class AdminWindow : Window
{
    private string _profileSection = "overview";
    private List<LaunchIssue> _launchIssues = new List<LaunchIssue>();
    private List<LaunchCrash> _launchCrashes = new List<LaunchCrash>();
    private List<ServerCommandInfo> _scCatalog = new List<ServerCommandInfo>();
    private int _scWorldNo = 13;
    private readonly List<FieldEditor> _scEditors = new List<FieldEditor>();
    private List<AdminCategory> _categories = new List<AdminCategory>();
    private List<AdminSubcategory> _subcategories = new List<AdminSubcategory>();
    private List<AdminShopItem> _items = new List<AdminShopItem>();
    /// <summary>
    /// Starts as "users" and is overwritten by ShowPanelAsync only after TabAllowed accepts the new
    /// tab, so a refused tab leaves the previous value in place.
    /// </summary>
    private string _currentTab = "users";
    /// <summary>
    /// Replaced on every port-gate refresh and set to an empty list when the grants call fails or
    /// returns null; RenderPortGateGrants reads only this field.
    /// </summary>
    private List<PortGateGrant> _pgGrants = new List<PortGateGrant>();
    private string _catalogSearchQuery = "";
    private bool _catalogActiveOnly = true;
    private readonly AdminMailGuard _mailGuard = new AdminMailGuard();
    private readonly ObservableCollection<object> _chatRows = new ObservableCollection<object>();
    private readonly ObservableCollection<object> _killRows = new ObservableCollection<object>();
    private List<TradeRow> _adminTradesRaw = new List<TradeRow>();
    private List<LiveTradeState> _adminLiveTradesRaw = new List<LiveTradeState>();
    private List<AdminPatchNoteRow> _patchNotesRaw = new List<AdminPatchNoteRow>();
    private List<ServerShopItem> _serverShop = new List<ServerShopItem>();
    private List<AdminVoteSite> _voteSites = new List<AdminVoteSite>();
    private string _maintenanceMessage = "";
    private List<AdminOnlineUser> _onlineRows = new List<AdminOnlineUser>();
    private string _acFilter = "pending";

    public AdminWindow()
    {
        // Must run before the handler hookups below, because LVChat is an element that
        // InitializeComponent creates.
        InitializeComponent();
        PreviewKeyDown += ProfileKeys_PreviewKeyDown;
        LVChat.PreviewMouseRightButtonUp += LVChat_PreviewMouseRightButtonUp;
        InitServerCommands();
        // Each stop call has its own try/catch, so a throw from one still lets the later ones run
        // and never interrupts the close.
        Closing += (_, _) =>
        {
            try { StopChatTail(); } catch { }
            try { StopKillTail(); } catch { }
            try { StopOnlineTail(); } catch { }
            try { _catalogPollTimer?.Stop(); } catch { }
            try { StopPatchTimer(); } catch { }
        };
        // The staff level is awaited before the permission checks below run. The refreshes those
        // checks allow are then started together rather than one after another.
        Loaded += async (_, _) =>
        {
            await LoadStaffLevelAsync();
            // Only refreshes whose Can check passes are added, so an account with no matching
            // permissions leaves this list empty and Task.WhenAll completes at once.
            var loads = new System.Collections.Generic.List<Task>();
            if (Can("players.view")) loads.Add(RefreshUsersAsync());
            if (Can("economy.shop")) loads.Add(RefreshCatalogAsync());
            if (Can("economy.giftcodes")) loads.Add(RefreshGiftCodesAsync());
            if (Can("economy.mail")) loads.Add(RefreshDeliveriesAsync());
            if (Can("bans.devices")) loads.Add(RefreshBansAsync());
            if (Can("stats.view")) loads.Add(RefreshDashboardAsync());
            if (Can("server.access")) loads.Add(RefreshMaintenanceAsync());
            if (Can("anticheat.view")) loads.Add(RefreshAntiCheatBadgeAsync());
            if (Can("support.issues")) loads.Add(RefreshLaunchIssuesBadgeAsync());
            if (Can("players.identity")) loads.Add(RefreshHwidChangesBadgeAsync());
            await Task.WhenAll(loads);
        };
    }

    private async Task RefreshAntiCheatBadgeAsync()
    {
        try
        {
            // Any failure is swallowed by the empty catch, which leaves the badge text and
            // visibility as they were.
            var n = await ApiHandler.AdminAntiCheatPendingCountAsync();
            TBBadgeAntiCheat.Text = BadgeText(n);
            // A count of zero collapses the badge entirely instead of showing "0".
            BadgeAntiCheat.Visibility = n > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        catch { }
    }

    /// <summary>99 keeps a pill that never reflows into the label.</summary>
    private static string BadgeText(int count) => count > 99 ? "99+" : count.ToString();

    /// <summary>
    /// Lets the custom title bar drag the window.
    /// </summary>
    private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => VisualTreeUtil.TitleBarDrag(this, e);

    /// <summary>
    /// Clicks that arrive before the window has loaded, or from elements whose Tag is not a string,
    /// are ignored.
    /// </summary>
    private async void Tab_Click(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        var tag = (sender as FrameworkElement)?.Tag as string;
        if (tag == null) return;
        // The chat and kill tails always stop on any tab click, including a click on their own
        // tab, whose refresh then runs again.
        StopChatTail();
        StopKillTail();
        // The online tail and the patch timer survive only a click on their own tab. For example,
        // clicking "online" while the online tail runs keeps it, while clicking "chat" stops it.
        if (tag != "online") StopOnlineTail();
        if (tag != "servercommands") StopPatchTimer();
        await ShowPanelAsync(tag);
    }

    private async Task ShowPanelAsync(string tab)
    {
        // When TabAllowed rejects the tag, nothing changes: the panels, _currentTab and all data
        // stay as they were.
        if (!TabAllowed(tab)) return;

        _currentTab = tab;

        // Each panel compares against its own tag, so at most one is visible. A tag that matches
        // none of them collapses every panel and runs no refresh in the switch.
        PanelStaff.Visibility = tab == "staff" ? Visibility.Visible : Visibility.Collapsed;
        PanelUsers.Visibility = tab == "users" ? Visibility.Visible : Visibility.Collapsed;
        PanelAlts.Visibility = tab == "alts" ? Visibility.Visible : Visibility.Collapsed;
        PanelOnline.Visibility = tab == "online" ? Visibility.Visible : Visibility.Collapsed;
        PanelMaintenance.Visibility = tab == "maintenance" ? Visibility.Visible : Visibility.Collapsed;
        PanelWhitelist.Visibility = tab == "whitelist" ? Visibility.Visible : Visibility.Collapsed;
        PanelBans.Visibility = tab == "bans" ? Visibility.Visible : Visibility.Collapsed;
        PanelLeaderboards.Visibility = tab == "leaderboards" ? Visibility.Visible : Visibility.Collapsed;
        PanelServerCommands.Visibility = tab == "servercommands" ? Visibility.Visible : Visibility.Collapsed;
        PanelShop.Visibility = tab == "shop" ? Visibility.Visible : Visibility.Collapsed;
        PanelServerShop.Visibility = tab == "servershop" ? Visibility.Visible : Visibility.Collapsed;
        PanelGifts.Visibility = tab == "gifts" ? Visibility.Visible : Visibility.Collapsed;
        PanelTrades.Visibility = tab == "trades" ? Visibility.Visible : Visibility.Collapsed;
        PanelMail.Visibility = tab == "mail" ? Visibility.Visible : Visibility.Collapsed;
        PanelPatches.Visibility = tab == "patches" ? Visibility.Visible : Visibility.Collapsed;
        PanelDiscord.Visibility = tab == "discord" ? Visibility.Visible : Visibility.Collapsed;
        PanelVoting.Visibility = tab == "voting" ? Visibility.Visible : Visibility.Collapsed;
        PanelReferrals.Visibility = tab == "referrals" ? Visibility.Visible : Visibility.Collapsed;
        PanelAudit.Visibility = tab == "audit" ? Visibility.Visible : Visibility.Collapsed;
        PanelChat.Visibility = tab == "chat" ? Visibility.Visible : Visibility.Collapsed;
        PanelKill.Visibility = tab == "kill" ? Visibility.Visible : Visibility.Collapsed;
        PanelOverview.Visibility = tab == "overview" ? Visibility.Visible : Visibility.Collapsed;
        PanelAntiCheat.Visibility = tab == "anticheat" ? Visibility.Visible : Visibility.Collapsed;
        PanelLaunchIssues.Visibility = tab == "launchissues" ? Visibility.Visible : Visibility.Collapsed;
        PanelHwidChanges.Visibility = tab == "hwidchanges" ? Visibility.Visible : Visibility.Collapsed;
        PanelPortGate.Visibility = tab == "portgate" ? Visibility.Visible : Visibility.Collapsed;

        switch (tab)
        {
            case "staff":
                await RefreshStaffAsync();
                break;

            case "users":
                // The user list view is shown before the await, so it appears while the refresh is
                // still running.
                ShowUserList();
                await RefreshUsersAsync();
                break;

            case "alts":
                await RefreshAltsAsync();
                break;

            case "online":
                await RefreshOnlineUsersAsync();
                break;

            case "maintenance":
                // These two refreshes run in sequence, and the banner waits for the maintenance
                // state to finish.
                await RefreshMaintenanceAsync();
                await RefreshHeroBannerAsync();
                break;

            case "whitelist":
                await RefreshWhitelistAsync();
                break;

            case "bans":
                await RefreshBansAsync();
                break;

            case "leaderboards":
                await RefreshLeaderboardHiddenAsync();
                break;

            case "servercommands":
                await RefreshServerCommandsAsync();
                break;

            case "shop":
                await RefreshCatalogAsync();
                break;

            case "servershop":
                await RefreshServerShopAsync();
                break;

            case "gifts":
                await RefreshGiftCodesAsync();
                break;

            case "trades":
                // Trades are loaded first and trade bans afterward, one after the other.
                await RefreshAdminTradesAsync();
                await RefreshTradeBansAsync();
                break;

            case "mail":
                await RefreshDeliveriesAsync();
                break;

            case "patches":
                await RefreshPatchNotesAsync();
                break;

            case "discord":
                // When the form has unsaved edits, the reload is skipped so it cannot overwrite
                // them. Only the status text changes, and the operator chooses Save or Refresh.
                if (DiscordFormDirty())
                    TBDscStatus.Text = "Unsaved changes on this tab: Save them, or Refresh to drop them.";
                else
                    await RefreshDiscordSettingsAsync();
                break;

            case "voting":
                await RefreshVotingAsync();
                break;

            case "referrals":
                await RefreshReferralsAsync();
                break;

            case "audit":
                await RefreshAuditAsync();
                break;

            case "chat":
                await RefreshChatLogAsync();
                break;

            case "kill":
                await RefreshKillLogAsync();
                break;

            case "overview":
                await RefreshDashboardAsync();
                break;

            case "anticheat":
                await RefreshAntiCheatAsync();
                break;

            case "launchissues":
                await RefreshLaunchIssuesTabAsync();
                break;

            case "hwidchanges":
                await RefreshHwidChangesAsync();
                break;

            case "portgate":
                await RefreshPortGateAsync();
                break;
        }

    }

    // Port gate

    private async Task RefreshPortGateAsync()
    {
        // Always start from a clean slate so one refresh can never leave two
        // copies of the health rows behind.
        PgHealthHost.Children.Clear();
        // This placeholder stays visible while the status call is awaited and is replaced once a
        // result or failure arrives.
        PgHealthHost.Children.Add(PgLine("Loading…", "Text4", 12));
        PgGrantHost.Children.Clear();

        // status stays null whether the call throws, which is logged, or simply returns null; both
        // cases lead to the same error line below.
        PortGateStatus? status = null;
        try { status = await ApiHandler.AdminPortGateStatusAsync(); }
        catch (Exception ex) { Logger.Warn("Port gate status failed", ex); }

        // On this path the grant list host has already been cleared and stays empty, and
        // _pgEnforcing keeps its last known value.
        if (status == null)
        {
            PgHealthHost.Children.Clear();
            PgHealthHost.Children.Add(PgLine("Couldn't reach the server.", "RedBrush", 12.5));
            return;
        }

        // Stored so BtnPgEnforce_Click can send the opposite state and choose whether to ask for
        // confirmation.
        _pgEnforcing = status.Enforcing;
        RenderPortGateHealth(status);

        // At most 500 grants are requested. A failure here still leaves the health section
        // rendered, followed by the empty-list message.
        try { _pgGrants = await ApiHandler.AdminPortGateGrantsAsync(500) ?? new(); }
        catch (Exception ex) { Logger.Warn("Port gate grants failed", ex); _pgGrants = new(); }
        RenderPortGateGrants();
    }

    private void RenderPortGateHealth(PortGateStatus s)
    {
        // Clears the "Loading…" placeholder that RefreshPortGateAsync added.
        PgHealthHost.Children.Clear();

        PgHealthHost.Children.Add(PgLine(
            s.Enforcing ? "Enforcing — only granted addresses can reach the game port"
                        : "Not enforcing — the game port is open to everyone",
            s.Enforcing ? "GoldBrush" : "AmberBright", 13));

        var r = s.Reconciler;
        // The null-conditional handles a missing reconciler object and a reconciler that has never
        // run the same way, and both show the red warning.
        if (r?.LastRunUtc == null)
        {
            PgHealthHost.Children.Add(PgLine("Reconciler has never reported. Firewall rules are NOT being updated.", "RedBrush", 12));
        }
        else
        {
            // The age is rounded to whole seconds, so 12.6 shows as "13s ago". A null age shows
            // "unknown" even though a last run exists.
            string age = r.AgeSeconds != null ? $"{Math.Round(r.AgeSeconds.Value)}s ago" : "unknown";
            PgHealthHost.Children.Add(PgLine(
                r.Healthy ? $"Reconciler healthy — last pass {age}"
                          : $"Reconciler STALE — last pass {age}. Rules are not tracking this list.",
                r.Healthy ? "GreenBright" : "RedBrush", 12));
        }

        // The null-forgiving r! matches the check above: IsNullOrWhiteSpace is true for a null
        // r?.LastError, so the body runs only when r is not null.
        if (!string.IsNullOrWhiteSpace(r?.LastError))
            PgHealthHost.Children.Add(PgLine("Last error: " + r!.LastError, "AmberBright", 11));

        // The dangerous combination, said plainly.
        if (s.Enforcing && r?.Healthy != true)
            PgHealthHost.Children.Add(PgLine(
                "Enforcing with a stalled reconciler: anyone who logs in now will be refused. Turn enforcement off until it is healthy.",
                "RedBrush", 11.5));

        // Always the last health line, whichever warnings came before it.
        PgHealthHost.Children.Add(PgLine(
            $"{s.LiveAddresses} address(es) allowed · grants last {s.GrantMinutes} min", "Text4", 11));

        // The button label follows the server's reported state, not the state last requested.
        BtnPgEnforce.Content = s.Enforcing ? "Stop enforcing" : "Start enforcing";
    }

    private void RenderPortGateGrants()
    {
        PgGrantHost.Children.Clear();
        // An empty list shows a single message line instead of rows.
        if (_pgGrants.Count == 0)
        {
            PgGrantHost.Children.Add(PgLine("No addresses are currently granted.", "Text4", 12));
            return;
        }
        // Only the first row gets no top margin, so gaps appear between rows and not above the
        // list.
        bool first = true;
        foreach (var g in _pgGrants)
        {
            PgGrantHost.Children.Add(BuildPortGateRow(g, first));
            first = false;
        }
    }

    private Border BuildPortGateRow(PortGateGrant g, bool isFirst)
    {
        // The star column takes the account text, and the two auto columns size to the Revoke and
        // Kick buttons.
        var root = new Grid();
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var who = new StackPanel();
        who.Children.Add(new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(g.Username) ? "(unknown account)" : g.Username,
            Foreground = PgRes("TextMain"), FontSize = 13, FontWeight = FontWeights.SemiBold
        });
        who.Children.Add(new TextBlock
        {
            Text = $"{g.IpAddress}   ·   expires {PgLocal(g.ExpiresAt):HH:mm}   ·   seen {PgLocal(g.LastSeenAt):HH:mm}",
            Foreground = PgRes("Text4"), FontFamily = new System.Windows.Media.FontFamily("Consolas"),
            FontSize = 11, Margin = new Thickness(0, 3, 0, 0)
        });
        Grid.SetColumn(who, 0);
        root.Children.Add(who);

        var revoke = PgSmallButton("Revoke", "Text3");
        revoke.ToolTip = "Removes this address from the allow list. Does NOT disconnect them, and their launcher re-grants it within 20 minutes if it is still running.";
        // Each handler captures its own grant g, so a row always acts on the address and account
        // it displays.
        revoke.Click += async (_, _) => await PortGateRevokeAsync(g);
        Grid.SetColumn(revoke, 1);
        root.Children.Add(revoke);

        var kick = PgSmallButton("Kick", "RedBrush");
        kick.Margin = new Thickness(8, 0, 0, 0);
        kick.ToolTip = "Drops their session and their grants. Their game closes within about 5 seconds. They can sign straight back in — ban the account to stop that.";
        kick.Click += async (_, _) => await PortGateKickAsync(g);
        Grid.SetColumn(kick, 2);
        root.Children.Add(kick);

        return new Border
        {
            Background = PgRes("White04"), BorderBrush = PgRes("White06"),
            BorderThickness = new Thickness(1), CornerRadius = new System.Windows.CornerRadius(8),
            Padding = new Thickness(14, 10, 12, 10),
            Margin = new Thickness(0, isFirst ? 0 : 8, 0, 0),
            Child = root
        };
    }

    private async Task PortGateRevokeAsync(PortGateGrant g)
    {
        // A second action that starts while another is running returns at once rather than
        // queueing.
        if (_pgBusy) return;
        _pgBusy = true;
        try
        {
            var r = await ApiHandler.AdminPortGateRevokeAsync(g.IpAddress);
            if (!r.Success)
                ThemedDialog.Show(this, r.Message ?? "Revoke failed.", "Port gate",
                    MessageBoxButton.OK, MessageBoxImage.Exclamation);
            // The list is reloaded whether or not the revoke succeeded, so the rows show the
            // server's current state.
            await RefreshPortGateAsync();
        }
        finally { _pgBusy = false; }
    }

    /// <summary>
    /// Kicks the grant's account. It names the account and warns that the
    /// kick does not stop a fresh sign-in.
    /// </summary>
    private async Task PortGateKickAsync(PortGateGrant g)
    {
        // The busy check happens before the confirmation, but the flag is set only after Yes, so
        // while this dialog is open another action can still start.
        if (_pgBusy) return;
        // The prompt falls back to the IP address when the grant has no username.
        string who = string.IsNullOrWhiteSpace(g.Username) ? g.IpAddress : g.Username;
        var ask = ThemedDialog.Show(this,
            $"Kick {who}?\n\nTheir game closes within about 5 seconds and they are signed out. " +
            "They can sign back in immediately — ban the account if you need them to stay out.",
            "Kick", MessageBoxButton.YesNo, MessageBoxImage.Exclamation);
        if (ask != MessageBoxResult.Yes) return;

        _pgBusy = true;
        try
        {
            // The kick targets the account ID, not the address, so it affects the account wherever
            // it is signed in.
            var r = await ApiHandler.AdminKickAsync(g.AccountId);
            // A missing server message falls back to a fixed text chosen by success, and the icon
            // changes with the result.
            ThemedDialog.Show(this,
                r.Success ? (r.Message ?? "Kicked.") : (r.Message ?? "Kick failed."),
                "Kick", MessageBoxButton.OK,
                r.Success ? MessageBoxImage.Information : MessageBoxImage.Warning);
            await RefreshPortGateAsync();
        }
        finally { _pgBusy = false; }
    }

    private async void BtnPgEnforce_Click(object sender, RoutedEventArgs e)
    {
        // Confirmation is asked only when turning enforcement on. Turning it off goes straight to
        // the call.
        if (_pgBusy) return;

        // Turning it OFF needs no confirmation — it only reopens the port.
        if (!_pgEnforcing)
        {
            var ask = ThemedDialog.Show(this,
                "Start enforcing?\n\nOnly addresses on this list will reach the game port. " +
                "Check the reconciler is healthy first — enforcing without it refuses every new login.",
                "Port gate", MessageBoxButton.YesNo, MessageBoxImage.Exclamation);
            if (ask != MessageBoxResult.Yes) return;
        }

        _pgBusy = true;
        try
        {
            // The requested state is the opposite of the last refreshed value. For example, if the
            // panel last showed Not enforcing, this sends true even if the server has changed
            // since then.
            var r = await ApiHandler.AdminPortGateSetEnforcingAsync(!_pgEnforcing);
            if (!r.Success)
                ThemedDialog.Show(this, r.Message ?? "Couldn't change enforcement.", "Port gate",
                    MessageBoxButton.OK, MessageBoxImage.Exclamation);
            // Refreshing afterward updates _pgEnforcing and the button label from the server, not
            // from the request just sent.
            await RefreshPortGateAsync();
        }
        finally { _pgBusy = false; }
    }

    /// <summary>
    /// Reloads the whole section, status and grants.
    /// </summary>
    private async void BtnPgRefresh_Click(object sender, RoutedEventArgs e) => await RefreshPortGateAsync();

    // Times arrive in UTC; show them in the operator's own clock.
    private static DateTime PgLocal(DateTime utc)
        => utc.Kind == DateTimeKind.Utc ? utc.ToLocalTime() : DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToLocalTime();

    /// <summary>
    /// Looks the key up from the application's resources through FindResource, which throws for a
    /// missing key, and casts the result to Brush.
    /// </summary>
    private static Brush PgRes(string key) => (Brush)Application.Current.FindResource(key);

    private static TextBlock PgLine(string text, string brushKey, double size) => new()
    {
        Text = text, Foreground = PgRes(brushKey), FontSize = size,
        LineHeight = size + 7, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4)
    };

    /// <summary>
    /// Gives a compact borderless button, coloured by the brush key, for the grant rows.
    /// </summary>
    private static Button PgSmallButton(string text, string brushKey) => new()
    {
        Content = text, Cursor = Cursors.Hand, FontSize = 11, FontWeight = FontWeights.SemiBold,
        Foreground = PgRes(brushKey), Background = PgRes("White04"),
        BorderThickness = new Thickness(0), Padding = new Thickness(10, 5, 10, 5),
        VerticalAlignment = VerticalAlignment.Center
    };

    /// <summary>
    /// The right and bottom margins of 8 space buttons placed side by side or wrapped onto new
    /// lines.
    /// </summary>
    private Button MakeButton(string text, Func<Task> action, bool secondary = false)
    {
        var btn = new Button
        {
            Content = text,
            Style = (Style)FindResource(secondary ? "QuaviliaButton.Secondary" : "QuaviliaButton.Primary"),
            Margin = new Thickness(0, 0, 8, 8)
        };

        // The button is disabled while its action runs, which blocks repeat clicks, and the
        // finally block re-enables it even when the action throws.
        btn.Click += async (_, _) =>
        {
            btn.IsEnabled = false;
            try { await action(); }
            finally { btn.IsEnabled = true; }
        };

        return btn;
    }

    /// <summary>
    /// Each action is a tuple of button text, style tone and the async work to run on click.
    /// </summary>
    private Border BuildStatusRow(string tone, string label, string sub,
        params (string Text, string Tone, Func<Task> Action)[] actions)
    {
        Brush bg, border, textBrush;
        // Any tone not listed, including null, gets the neutral white and stroke colours.
        switch (tone)
        {
            case "gold":  bg = Res("GoldSoft");  border = Res("Gold55");  textBrush = Res("GoldBrush");    break;
            case "green": bg = Res("GreenSoft"); border = Res("Green55"); textBrush = Res("GreenBright");  break;
            case "red":   bg = Res("RedSoft");   border = Res("Red55");   textBrush = Res("RedBrush");     break;
            case "amber": bg = Res("AmberSoft"); border = Res("Amber55"); textBrush = Res("AmberBright");  break;
            default:      bg = Res("White025"); border = Res("StrokeSoft"); textBrush = Res("TextMain"); break;
        }

        var outer = new Border
        {
            Background = bg,
            BorderBrush = border,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(7),
            Padding = new Thickness(14, 10, 14, 10),
            Margin = new Thickness(0, 0, 0, 8),
            SnapsToDevicePixels = true
        };

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var textStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        textStack.Children.Add(new TextBlock { Text = label, Foreground = textBrush, FontSize = 12, FontWeight = FontWeights.SemiBold });
        // The secondary line is added only when it has visible text, so an empty sub leaves a
        // single-line row.
        if (!string.IsNullOrWhiteSpace(sub))
            textStack.Children.Add(new TextBlock { Text = sub, Foreground = Res("Text4"), FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 0) });
        grid.Children.Add(textStack);

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
        // An empty actions array leaves the button column empty, and the auto-width column then
        // collapses to its margin.
        foreach (var (text, buttonTone, act) in actions)
        {
            // Unrecognised button tones fall back to the secondary style.
            string styleName = buttonTone switch
            {
                "primary" => "QuaviliaButton.Primary",
                "danger" => "QuaviliaButton.Danger",
                "destructive" => "QuaviliaButton.Destructive",
                _ => "QuaviliaButton.Secondary"
            };
            var btn = new Button
            {
                Content = text,
                Style = (Style)FindResource(styleName),
                Margin = new Thickness(6, 0, 0, 0),
                Height = 28,
                Padding = new Thickness(12, 0, 12, 0),
                FontSize = 11.5
            };
            // As in MakeButton, each button disables itself until its own action finishes, and
            // other buttons in the row stay clickable.
            btn.Click += async (_, _) =>
            {
                btn.IsEnabled = false;
                try { await act(); }
                finally { btn.IsEnabled = true; }
            };
            buttons.Children.Add(btn);
        }
        Grid.SetColumn(buttons, 1);
        grid.Children.Add(buttons);

        outer.Child = grid;
        return outer;
    }

    private async void BtnRefreshCatalog_Click(object sender, RoutedEventArgs e)
    {
        // Runs the same refresh the loaded handler and the shop tab use.
        await RefreshCatalogAsync();
    }

    private async Task RefreshCatalogAsync()
    {

        try
        {
            // These two loads are started and not awaited, so the tree and list below can render
            // before they finish.
            _ = Libs.MarketItemNames.EnsureLoadedAsync();
            _ = ItemIconPaths.EnsureLoadedAsync();
            // The three lists load one after another. A null result becomes an empty list, which
            // clears that part of the catalog.
            var cats = await ApiHandler.AdminListCategoriesAsync();
            _categories = cats ?? new List<AdminCategory>();

            var subs = await ApiHandler.AdminListSubcategoriesAsync();
            _subcategories = subs ?? new List<AdminSubcategory>();

            var items = await ApiHandler.AdminListShopItemsAsync();
            _items = items ?? new List<AdminShopItem>();
            // The tree and the item list are rebuilt only after all three loads succeed. If a
            // later call throws, the fields already loaded keep their new values while the old
            // view stays on screen, and the error is only logged.
            RebuildCatalogTree();
            RenderItemList();
        }
        catch (Exception ex)
        {
            Logger.Warn("Catalog refresh failed", ex);
        }
    }
}
