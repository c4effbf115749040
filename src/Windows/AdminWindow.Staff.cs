/*
 * Builds the staff part of the admin window. It hides admin tabs the signed-in account may not
 * use, fetches the staff list from the auth server, and draws the staff rows, level names,
 * launcher permission table and hidden-account manager from it. RefreshStaffAsync stores the reply
 * in _staff and calls RenderStaff; StaffLevels, StaffLevelLabel, PermTable and PickStaffLevel all
 * read that shared object. RenderStaff only appends to SPStaff, so it relies on RefreshStaffAsync
 * having cleared the panel and set _staff first. Each successful change of a level, the ladder or
 * a hidden pair reloads its section from the server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Quavilia.Libs;
using Newtonsoft.Json.Linq;

namespace Quavilia.Windows
{
    public partial class AdminWindow
    {
        // A TAB group header shows only when some tab under it is visible.
        private void ApplyStaffTabs()
        {
            // The market button appears only for accounts that hold the economy.market permission.
            BtnOpenMarket.Visibility = Can("economy.market") ? Visibility.Visible : Visibility.Collapsed;
            // Without players.identity the search placeholder is replaced. Otherwise it keeps
            // whatever text it already had.
            if (!Can("players.identity"))
                TBUserSearchPh.Text = "Family or character name, Discord, or game account number";

            // Group labels and tabs must be siblings in the panel that holds RBTabUsers. If that
            // parent is not a Panel, no tab or header visibility is changed.
            if (!(RBTabUsers.Parent is Panel group))
                return;
            // One pass over the children. A header's visibility is settled when the next header is
            // met, or after the loop for the last one. Example: header A, hidden tab, shown tab,
            // header B, hidden tab gives A visible and B collapsed.
            TextBlock pendingHeader = null;
            bool anyShown = false;
            RadioButton firstShown = null;
            foreach (UIElement child in group.Children)
            {
                // A child counts as a group header only when its Style is the very AdmGroupLabel
                // resource instance, compared by reference.
                if (child is TextBlock label
                    && label.Style == (Style)FindResource("AdmGroupLabel"))
                {
                    if (pendingHeader is not null)
                        pendingHeader.Visibility = anyShown ? Visibility.Visible : Visibility.Collapsed;
                    pendingHeader = label;
                    anyShown = false;
                }
                else if (child is RadioButton tab && tab.GroupName == "AdmTabs")
                {
                    // A tab without a string Tag is left as it is and does not make its header
                    // visible.
                    string panel = tab.Tag as string;
                    if (panel is null)
                        continue;
                    bool show = TabAllowed(panel);
                    tab.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
                    if (show)
                    {
                        anyShown = true;
                        // Keeps the first visible tab in panel order, used as the fallback if the
                        // open tab is no longer allowed.
                        firstShown ??= tab;
                    }
                }
            }
            // Settles the last group, which no later header closes.
            if (pendingHeader is not null)
                pendingHeader.Visibility = anyShown ? Visibility.Visible : Visibility.Collapsed;

            // Whichever tab is open falls through to the first that is shown.
            if (!TabAllowed(_currentTab) && firstShown is not null)
            {
                // Checks the radio button and then loads its panel without awaiting the load.
                firstShown.IsChecked = true;
                _ = ShowPanelAsync((string)firstShown.Tag);
            }
        }

        /// <summary>The market's own admin window, for staff with economy.market.</summary>
        private void BtnOpenMarket_Click(object sender, RoutedEventArgs e) => new Market.MarketAdminWindow { Owner = this }.Show();

        // ================================================================ STAFF

        private async Task RefreshStaffAsync()
        {
            SPStaff.Children.Clear();
            // This placeholder is removed again once the request returns, whether it succeeded or
            // failed.
            SPStaff.Children.Add(Note("Loading…", "Text4"));
            JObject data = null;
            // A thrown exception is logged and leaves data null, so it ends in the same error note
            // as a null reply.
            try { data = await ApiHandler.AdminStaffListAsync(); }
            catch (Exception ex) { Logger.Warn("Staff list failed", ex); }
            SPStaff.Children.Clear();
            if (data is null)
            {
                SPStaff.Children.Add(Note("Couldn't load the staff list. Is the auth server up to date?", "RedBrush"));
                return;
            }
            // _staff is replaced only on a successful load, so a failed refresh leaves the
            // previous data for the helpers that read it.
            _staff = data;
            RenderStaff();
        }

        // The ladder's level names, sorted. A dry server with no levels yet
        // has none, so the picker falls back to the built-in five.
        private List<(int Level, string Name)> StaffLevels()
        {
            // A missing or non-array "levels" gives an empty list. Entries are sorted by level
            // ascending, whatever order the server sent.
            var jl = _staff?["levels"] as JArray ?? new JArray();
            return jl.Select(t => (t.Value<int>("level"), t.Value<string>("name")))
                     .OrderBy(x => x.Item1).ToList();
        }

        /// <summary>
        /// Level 0 is always "Player". A level with no entry gets the default tuple, whose Name is
        /// null, so level 7 with no entry shows "Level 7".
        /// </summary>
        private string StaffLevelLabel(int level)
            => level == 0 ? "Player"
             : StaffLevels().FirstOrDefault(l => l.Level == level).Name ?? $"Level {level}";

        private void RenderStaff()
        {
            JToken me = _staff["me"];
            // With no "me" object, the session's privilege stands in for the viewer's level and
            // ladder editing is off.
            int mine = me?.Value<int>("level") ?? Session.Current.Privilege;
            bool canEdit = me?.Value<bool>("canEditLadder") ?? false;

            SPStaff.Children.Add(new TextBlock
            {
                Text = "One level per account. It opens launcher tabs and buttons at once. In game, only Admin and Owner hold the GM role; the CM levels moderate from here (mutes and kicks reach every server). Set a level from here or from a player's profile (Overview › Staff level…).",
                Foreground = Res("Text4"), FontSize = 11.5, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(4, 0, 0, 12)
            });

            // Who holds a level, and who can take the seat back.
            var staff = _staff["staff"] as JArray ?? new JArray();
            // The section title carries the number of staff entries.
            SPStaff.Children.Add(SectionTitle("Staff", staff.Count.ToString()));
            var stack = new StackPanel();
            foreach (JToken s in staff)
            {
                // Each staff entry needs a GUID accountId; Guid.Parse throws on anything else.
                Guid id = Guid.Parse(s.Value<string>("accountId"));
                int level = s.Value<int>("level");
                string family = s.Value<string>("family");
                string login = s.Value<string>("login");
                // Display name is the family name, else the login, else a placeholder when both
                // are missing.
                string name = string.IsNullOrWhiteSpace(family) ? login ?? "(no family name yet)" : family;
                // Both flags require the key to exist and to hold something other than JSON null.
                bool hasGame = s["gameUserNo"] != null && s["gameUserNo"].Type != JTokenType.Null;
                bool hasGm = s["gameRoleGroup"] != null && s["gameRoleGroup"].Type != JTokenType.Null;
                // From level 5 the GM role is expected, so the text reports whether it is there
                // yet. Below 5 a GM role is reported as leftover. Example: level 3 with
                // gameRoleGroup set gives "still has an in-game GM role".
                string gameState = level >= 5
                    ? !hasGame ? "no game account yet: the GM role comes at their first PLAY"
                      : hasGm ? "in-game GM role"
                      : "no in-game GM role yet"
                    : hasGm ? "still has an in-game GM role (ends at their next login)"
                    : "launcher only, no in-game GM role";
                // "in game" needs inGameServerNo to be an integer token. Otherwise the
                // launcherOnline flag decides between "launcher open" and "offline".
                string online = s[("inGameServerNo")]?.Type == JTokenType.Integer ? "in game"
                    : s.Value<bool>("launcherOnline") ? "launcher open"
                    : "offline";

                var row = new Grid { Margin = new Thickness(0, 0, 0, 6) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var who = new StackPanel();
                // The login is shown in brackets only when the family name is the display name, so
                // it is never repeated.
                who.Children.Add(new TextBlock
                {
                    Text = name + (login != null && !string.IsNullOrWhiteSpace(family) ? $"   (login {login})" : ""),
                    Foreground = Res("TextMain"), FontSize = 13, FontWeight = FontWeights.SemiBold
                });
                // When hiddenAltOf is set, the second line notes which account this one's staff
                // actions are shown as.
                string hiddenAs = s.Value<string>("hiddenAltOf");
                who.Children.Add(new TextBlock
                {
                    Text = $"{s.Value<string>("levelName")} ({level})  ·  {online}  ·  {gameState}"
                         + (string.IsNullOrWhiteSpace(hiddenAs) ? "" : $"  ·  hidden: an ordinary player below admin, its staff actions shown as {hiddenAs}"),
                    Foreground = Res("Text4"), FontSize = 11.5, TextWrapping = TextWrapping.Wrap
                });
                row.Children.Add(who);
                // The button appears only for accounts strictly below the viewer's level, and only
                // with staff.manage. A viewer at 4 gets none on another level-4 row.
                if (level < mine && Can("staff.manage"))
                {
                    // Per-row copies passed to the picker. The null callback makes a successful
                    // change reload the whole staff list.
                    Guid capturedId = id;
                    string capturedName = name;
                    int capturedLevel = level;
                    Button changeBtn = MakeButton("Set level…", () =>
                    {
                        PickStaffLevel(capturedId, capturedName, capturedLevel, null);
                        return Task.CompletedTask;
                    }, true);
                    changeBtn.Margin = new Thickness(8, 0, 0, 0);
                    changeBtn.VerticalAlignment = VerticalAlignment.Center;
                    Grid.SetColumn(changeBtn, 1);
                    row.Children.Add(changeBtn);
                }
                // Each staff row is wrapped in its own AdmCard card.
                stack.Children.Add(new Border { Style = (Style)FindResource("AdmCard"), Child = row, Margin = new Thickness(0, 0, 0, 8) });
            }
            SPStaff.Children.Add(stack);

            // Hidden staff accounts render in place.
            if (Can("staff.hidden"))
            {
                var hiddenHost = new StackPanel();
                // The host is added before the async fill starts, so the hidden section keeps its
                // place between the staff list and the levels.
                SPStaff.Children.Add(hiddenHost);
                _ = RenderHiddenAsync(hiddenHost);
            }

            // The ladder's level names, levels 1 to 5 editable by whoever may edit the ladder.
            var levels = StaffLevels();
            // edits is keyed by permission key and filled by PermTable. nameEdits is keyed by
            // level. The save handler reads both.
            var edits = new Dictionary<string, ComboBox>(StringComparer.Ordinal);
            var nameEdits = new Dictionary<int, TextBox>();
            SPStaff.Children.Add(SectionTitle("Levels", null));
            var levelStack = new StackPanel();
            foreach ((int lv, string nm) in levels)
            {
                var row = new Grid { Margin = new Thickness(0, 2, 0, 2) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(60) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.Children.Add(new TextBlock
                {
                    Text = $"Level {lv}", Foreground = Res("Text4"), FontSize = 12,
                    VerticalAlignment = VerticalAlignment.Center
                });
                FrameworkElement nameCell;
                // Only levels 1 to 5 get a text box, and only when the server allows ladder
                // editing. Other levels stay read-only.
                if (canEdit && lv >= 1 && lv <= 5)
                {
                    var tb = new TextBox
                    {
                        Text = nm, Style = (Style)FindResource("QuaviliaTextField"),
                        MaxLength = 40, Width = 260, HorizontalAlignment = HorizontalAlignment.Left
                    };
                    nameEdits[lv] = tb;
                    nameCell = tb;
                }
                else
                {
                    nameCell = new TextBlock
                    {
                        Text = nm, Foreground = Res("TextMain"), FontSize = 12,
                        VerticalAlignment = VerticalAlignment.Center
                    };
                }
                Grid.SetColumn(nameCell, 1);
                row.Children.Add(nameCell);
                levelStack.Children.Add(row);
            }
            SPStaff.Children.Add(new Border { Style = (Style)FindResource("AdmCard"), Child = levelStack, Margin = new Thickness(0, 0, 0, 8) });

            SPStaff.Children.Add(SectionTitle("Launcher: lowest level that can", null));
            // Fills edits with one picker per editable launcher permission row, for the save
            // handler to compare.
            SPStaff.Children.Add(PermTable(_staff["launcher"] as JArray, levels, canEdit, edits));

            // Read-only viewers get no save button, so the edit dictionaries go unused.
            if (!canEdit)
            {
                SPStaff.Children.Add(Note("Only the owner changes what each level can do.", "Text4"));
                return;
            }

            var save = MakeButton("Save the ladder", async () =>
            {
                var minLevels = new Dictionary<string, int>(StringComparer.Ordinal);
                foreach (var kv in edits)
                {
                    // A permission is sent only when its picked level differs from the original,
                    // which PermTable stored in the ComboBox Tag.
                    if (kv.Value.SelectedItem is ComboBoxItem item && item.Tag is int lv
                        && !Equals(kv.Value.Tag, lv))
                        minLevels[kv.Key] = lv;
                }
                var names = new Dictionary<int, string>();
                foreach (var kv in nameEdits)
                {
                    // Names are compared after trimming. A cleared box is sent as an empty string,
                    // not skipped.
                    string old = levels.FirstOrDefault(l => l.Item1 == kv.Key).Name;
                    string now = (kv.Value.Text ?? "").Trim();
                    if (now != old)
                        names[kv.Key] = now;
                }
                // An empty save makes no request.
                if (minLevels.Count == 0 && names.Count == 0)
                {
                    Toast("Nothing changed.", "GreenBright");
                    return;
                }
                var res = await ApiHandler.AdminSaveStaffLadderAsync(minLevels, names);
                Report(res, "Staff ladder");
                if (res.Success)
                {
                    // Reloads the viewer's own level before rebuilding, since the ladder change
                    // may alter what this account can see.
                    await LoadStaffLevelAsync();
                    await RefreshStaffAsync();
                }
            }, false);
            // The save button sits left-aligned below the permission table.
            save.Margin = new Thickness(0, 12, 0, 20);
            save.HorizontalAlignment = HorizontalAlignment.Left;
            SPStaff.Children.Add(save);
        }

        // The permission table: one block per area, rows in the server's
        // order. canEdit swaps the typed value for a level picker; locked
        // rows stay admin-only.
        private FrameworkElement PermTable(JArray rows, List<(int Level, string Name)> levels,
                                           bool canEdit, Dictionary<string, ComboBox> edits, bool game = false)
        {
            var stack = new StackPanel();
            // GroupBy keeps areas in order of first appearance and rows in server order within
            // each area. A null rows array draws nothing.
            foreach (var area in (rows ?? new JArray()).GroupBy(t => t.Value<string>("area")))
            {
                var host = new StackPanel();
                host.Children.Add(new TextBlock
                {
                    Text = (area.Key ?? "").ToUpperInvariant(), Foreground = Res("Text4"),
                    FontSize = 10, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 8)
                });
                foreach (JToken p in area)
                {
                    string key = p.Value<string>("key");
                    int min = p.Value<int>("minLevel");
                    int def = p.Value<int>("default");
                    // A missing or null "locked" counts as unlocked.
                    bool locked = p.Value<bool?>("locked") == true;
                    // Game rows take their title from "name" and a tooltip from "what". Launcher
                    // rows use "title" and get no tooltip.
                    string title = game ? p.Value<string>("name") : p.Value<string>("title");
                    string desc = game ? p.Value<string>("what") : null;
                    var row = new Grid { Margin = new Thickness(0, 2, 0, 2) };
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(170) });
                    var label = new TextBlock
                    {
                        Text = title, Foreground = Res("TextMain"), FontSize = 12, TextWrapping = TextWrapping.Wrap,
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    if (!string.IsNullOrWhiteSpace(desc))
                        label.ToolTip = desc;
                    row.Children.Add(label);
                    FrameworkElement value;
                    // A picker is offered only when editing is allowed and the row is not locked.
                    // Locked rows are never placed in edits.
                    if (canEdit && !locked)
                    {
                        var box = new ComboBox
                        {
                            Style = (Style)FindResource("QuaviliaSelect"), Tag = min, Height = 28
                        };
                        foreach ((int lv, string nm) in levels)
                        {
                            // The server default is marked, so a row whose default is 3 lists "3
                            // Senior CM  (default)".
                            var item = new ComboBoxItem { Content = $"{lv}  {nm}{(lv == def ? "  (default)" : "")}", Tag = lv };
                            box.Items.Add(item);
                            // If the current minimum is not among the ladder levels, nothing is
                            // selected and the save handler skips this row.
                            if (lv == min)
                                box.SelectedItem = item;
                        }
                        // A repeated key replaces the earlier picker in edits.
                        edits[key] = box;
                        value = box;
                    }
                    else
                    {
                        value = new TextBlock
                        {
                            Text = locked ? "admin" : $"{min}  {StaffLevelLabel(min)}",
                            Foreground = Res(min <= Session.Current.Privilege ? "GreenBright" : "Text4"),
                            FontSize = 12, VerticalAlignment = VerticalAlignment.Center
                        };
                    }
                    Grid.SetColumn(value, 1);
                    row.Children.Add(value);
                    host.Children.Add(row);
                }
                stack.Children.Add(new Border { Style = (Style)FindResource("AdmCard"), Child = host, Margin = new Thickness(0, 0, 0, 8) });
            }
            return stack;
        }

        // Set an account's staff level from a menu of the ladder's levels,
        // up to the caller's own.
        private void PickStaffLevel(Guid accountId, string name, int current, Func<Task> after)
        {
            int authLevel = Session.Current.Privilege;
            var choices = new List<(int Level, string Name)> { (0, "Player (not staff)") };
            // Uses the server's levels when there are any, else the built-in names. Either way
            // only levels 1 to 5 are offered, after "Player" as 0.
            choices.AddRange((StaffLevels().Count > 0 ? StaffLevels() : DefaultLevelNames())
                .Where(l => l.Level is >= 1 and <= 5));
            var menu = new ContextMenu();
            foreach ((int lv, string nm) in choices)
            {
                var item = new MenuItem
                {
                    Header = (lv == 0 ? nm : $"{lv}  {nm}") + (lv == current ? "   (now)" : ""),
                    IsEnabled = lv != current && lv <= authLevel
                };
                item.Click += async (_, _) =>
                {
                    // The confirmation text depends on the target: removal, full admin with GM
                    // role from level 5, or launcher-only below that.
                    string warn = lv == 0
                        ? $"Take {name} off the staff? Their launcher admin panel closes at once; an in-game GM role, if they have one, ends at their next login."
                        : lv >= 5
                        ? $"Make {name} {nm} (level {lv})?\n\nThat is full admin: every launcher tab, and the in-game GM role from their next login."
                        : $"Make {name} {nm} (level {lv})?\n\nTheir launcher admin panel shows this level's tabs at once. "
                          + "Launcher only: no in-game GM role.";
                    // Anything but Yes cancels without a request.
                    if (ThemedDialog.Show(this, warn, "Staff level", System.Windows.MessageBoxButton.YesNo,
                            System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes)
                        return;
                    var res = await ApiHandler.AdminSetStaffLevelAsync(accountId, lv);
                    Report(res, "Staff level");
                    if (!res.Success)
                        return;
                    // A caller-supplied callback replaces the staff-list reload, so other views
                    // can refresh themselves instead.
                    if (after is not null)
                        await after();
                    else
                        await RefreshStaffAsync();
                };
                menu.Items.Add(item);
            }
            // The menu is built fresh on each call and opened at once.
            menu.IsOpen = true;
        }

        // The hidden-staff-account manager: lists the pairs, and whoever
        // may edit adds or removes them.
        private async Task RenderHiddenAsync(StackPanel host)
        {
            host.Children.Clear();
            JObject data = null;
            try { data = await ApiHandler.AdminStaffHiddenAsync(); }
            catch (Exception ex) { Logger.Warn("Hidden staff list failed", ex); }
            // Cleared again after the await, then rebuilt, so repeated calls don't stack sections.
            host.Children.Clear();
            host.Children.Add(SectionTitle("Hidden staff accounts", null));
            if (data is null)
            {
                host.Children.Add(Note("Couldn't load the hidden accounts.", "RedBrush"));
                return;
            }
            // Editing rights for hidden pairs come from this reply, separate from the ladder's
            // canEditLadder flag.
            bool canEdit = data.Value<bool>("canEdit");
            var list = new StackPanel();
            list.Children.Add(new TextBlock
            {
                Text = "Below admin these show as ordinary players everywhere in the launcher, and whatever they do as staff (audit log, notices, server commands) shows as their main account. Admins see them for what they are.",
                Foreground = Res("Text4"), FontSize = 11.5, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 8)
            });
            var pairs = data["hidden"] as JArray ?? new JArray();
            if (pairs.Count == 0)
                list.Children.Add(Note("None.", "Text4"));
            foreach (JToken pair in pairs)
            {
                // Falls back to account ids when a family name is missing.
                string hiddenName = pair.Value<string>("hiddenFamily") ?? pair.Value<string>("hiddenAccountId");
                string mainName = pair.Value<string>("mainFamily") ?? pair.Value<string>("mainAccountId");
                var row = new Grid { Margin = new Thickness(0, 2, 0, 2) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.Children.Add(new TextBlock
                {
                    Text = $"{hiddenName}   shown as   {mainName}",
                    Foreground = Res("TextMain"), FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center
                });
                if (canEdit)
                {
                    string hiddenId = pair.Value<string>("hiddenAccountId");
                    var rm = MakeButton("Remove", async () =>
                    {
                        if (ThemedDialog.Show(this, $"Take {hiddenName} off the hidden list? Below admin it then shows as what it is (staff level, admin badge), and its staff actions as its own.",
                                "Hidden staff accounts", System.Windows.MessageBoxButton.YesNo,
                                System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes)
                            return;
                        // Removal sends only the hidden account id, with both names null.
                        var res = await ApiHandler.AdminSaveStaffHiddenAsync(null, null, hiddenId);
                        Report(res, "Hidden staff accounts");
                        // On success the section reloads itself into the same host.
                        if (res.Success)
                            await RenderHiddenAsync(host);
                    }, true);
                    rm.Margin = new Thickness(8, 0, 0, 0);
                    Grid.SetColumn(rm, 1);
                    row.Children.Add(rm);
                }
                list.Children.Add(row);
            }
            if (canEdit)
            {
                var add = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
                var tbHidden = new TextBox { Style = (Style)FindResource("QuaviliaTextField"), Width = 200, MaxLength = 64, ToolTip = "The hidden account: family name or game account number" };
                var tbMain = new TextBox { Style = (Style)FindResource("QuaviliaTextField"), Width = 200, MaxLength = 64, ToolTip = "Its main account: family name or game account number" };
                add.Children.Add(new TextBlock
                {
                    Text = "Hide", Foreground = Res("Text4"), FontSize = 12,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 8, 0)
                });
                add.Children.Add(tbHidden);
                add.Children.Add(new TextBlock
                {
                    Text = "as", Foreground = Res("Text4"), FontSize = 12,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(8, 0, 8, 0)
                });
                add.Children.Add(tbMain);
                var addBtn = MakeButton("Add", async () =>
                {
                    string hidden = (tbHidden.Text ?? "").Trim();
                    string main = (tbMain.Text ?? "").Trim();
                    // Both fields must be non-blank after trimming before any request is made.
                    if (hidden.Length == 0 || main.Length == 0)
                    {
                        Toast("Type both family names.", "GreenBright");
                        return;
                    }
                    // Adding sends the two typed names and no id. The tooltips allow a game
                    // account number in either field.
                    var res = await ApiHandler.AdminSaveStaffHiddenAsync(hidden, main, null);
                    Report(res, "Hidden staff accounts");
                    if (res.Success)
                        await RenderHiddenAsync(host);
                }, false);
                addBtn.Margin = new Thickness(8, 0, 0, 0);
                add.Children.Add(addBtn);
                list.Children.Add(add);
            }
            host.Children.Add(new Border { Style = (Style)FindResource("AdmCard"), Child = list, Margin = new Thickness(0, 0, 0, 8) });
        }

        // The built-in ladder names, so the picker works before the server
        // has any levels.
        private static List<(int Level, string Name)> DefaultLevelNames() => new()
        {
            (1, "Trainee CM"), (2, "CM"), (3, "Senior CM"), (4, "GM"), (5, "Admin")
        };

        // ================================================================ ALTS

        private static string AltKindLabel(string kind)
            => AltKinds.Where(k => k.Item1 == kind).Select(k => k.Item2).FirstOrDefault() ?? kind;

        /// <summary>
        /// Returns the ticked alt kinds in the fixed order hwid, hardware, mac, ip, or an empty
        /// list when none is ticked.
        /// </summary>
        private List<string> AltsTicked()
        {
            var kinds = new List<string>();
            if (CBAltsHwid.IsChecked == true) kinds.Add("hwid");
            if (CBAltsHardware.IsChecked == true) kinds.Add("hardware");
            if (CBAltsMac.IsChecked == true) kinds.Add("mac");
            if (CBAltsIp.IsChecked == true) kinds.Add("ip");
            return kinds;
        }
    }
}
