/*
 * Drives three parts of the admin window: the launcher issues and crashes tab, the audit log and
 * launch issue sections of a user's profile, and the server command queue tab. Each loader starts
 * its API calls together and awaits them with Task.WhenAll. It then reads each task's status on
 * its own, so one failed call leaves the others usable. Records are mapped by IssueView, CrashView
 * and ScView into flat view rows that ListViews bind to. InitServerCommands must run first: it
 * sets _scReady, which gates the command picker, and most composer events end in UpdateScComposer.
 */
namespace Quavilia.Windows
{
    public partial class AdminWindow : System.Windows.Window, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector
    {
        /// <summary>
        /// Appends the user's audit log to SPUserDetail. It runs two searches of up to 150 entries
        /// each, with the user id in different filter positions, then merges them. The stale
        /// callback is checked only after the awaits, so a profile that was replaced while loading
        /// is left untouched.
        /// </summary>
        private async System.Threading.Tasks.Task RenderActivityAsync(Quavilia.Libs.Newton.AdminUserDetail d, System.Func<bool> stale)
        {
            System.Threading.Tasks.Task<System.Collections.Generic.List<Quavilia.Libs.Newton.AdminAuditEntry>>? toTask = Quavilia.Libs.ApiHandler.AdminSearchAuditAsync(null, null, d.UserId, null, null, null, 150, 0);
            System.Threading.Tasks.Task<System.Collections.Generic.List<Quavilia.Libs.Newton.AdminAuditEntry>>? byTask = Quavilia.Libs.ApiHandler.AdminSearchAuditAsync(null, d.UserId, null, null, null, null, 150, 0);
            try
            {
                // If either search throws, WhenAll rethrows here, but the other task may still
                // have completed. That is why each status is read separately below, rather than
                // giving up on both.
                await System.Threading.Tasks.Task.WhenAll(toTask, byTask);
            }
            catch (System.Exception e)
            {
                Quavilia.Libs.Logger.Debug("Profile activity: " + e.Message);
            }
            // Bail before touching SPUserDetail. Otherwise rows could land in a different user's
            // profile.
            if (stale()) return;
            // A faulted or cancelled task counts as null, so one working search still produces a
            // table.
            System.Collections.Generic.List<Quavilia.Libs.Newton.AdminAuditEntry>? byEntries = ((byTask.Status == System.Threading.Tasks.TaskStatus.RanToCompletion) ? byTask.Result : null);
            System.Collections.Generic.List<Quavilia.Libs.Newton.AdminAuditEntry>? toEntries = ((toTask.Status == System.Threading.Tasks.TaskStatus.RanToCompletion) ? toTask.Result : null);
            // Only when both searches failed is an error shown; one null list is treated as empty
            // in the merge.
            if (toEntries == null && byEntries == null)
            {
                SPUserDetail.Children.Add(Note("Couldn't load the audit log.", "RedBrush"));
                return;
            }
            // Concatenates both lists, keeps the first entry per Id so an entry found by both
            // searches appears once, and sorts newest first. For example, 150 and 150 entries
            // sharing 10 ids give 290 rows.
            System.Collections.Generic.List<Quavilia.Libs.Newton.AdminAuditEntry> entries = System.Linq.Enumerable.ToList(System.Linq.Enumerable.OrderByDescending(System.Linq.Enumerable.Select(System.Linq.Enumerable.GroupBy(System.Linq.Enumerable.Concat(toEntries ?? new System.Collections.Generic.List<Quavilia.Libs.Newton.AdminAuditEntry>(), byEntries ?? new System.Collections.Generic.List<Quavilia.Libs.Newton.AdminAuditEntry>()), (Quavilia.Libs.Newton.AdminAuditEntry a) => a.Id), (System.Linq.IGrouping<long, Quavilia.Libs.Newton.AdminAuditEntry> g) => System.Linq.Enumerable.First(g)), (Quavilia.Libs.Newton.AdminAuditEntry a) => a.CreatedAt));
            SPUserDetail.Children.Add(SectionTitle("Audit log", entries.Count.ToString()));
            if (entries.Count == 0)
            {
                SPUserDetail.Children.Add(Note("Nothing logged for this account.", "Text4"));
                return;
            }
            // Flattens each entry into display strings for the table. A null acting user shows as
            // "system", and null target or details become empty strings.
            var source = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(entries, (Quavilia.Libs.Newton.AdminAuditEntry a) => new
            {
                When = a.CreatedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm"),
                ActionType = a.ActionType,
                By = a.ByUserId ?? "system",
                Target = a.TargetUserId ?? "",
                Details = a.Details ?? ""
            }));
            SPUserDetail.Children.Add(Framed(MakeTable(source, RowsHeight(source.Count, 38.0, 160.0, 520.0), ("When", "When", 140.0), ("Action", "ActionType", 170.0), ("By", "By", 130.0), ("Target", "Target", 130.0), ("Details", "Details", 340.0))));
        }

        /// <summary>
        /// Maps a launch issue to its row. Tone is red for kind "vm" or "driver", or for "refused"
        /// with code "vm". Any other "refused" is neutral, and every other kind is amber, so
        /// "refused" with code "x" is neutral and "update" is amber.
        /// </summary>
        private AdminWindow.LaunchIssueView IssueView(Quavilia.Libs.Newton.LaunchIssue i)
        {
            string tone = ((i.Kind == "vm" || i.Kind == "driver" || (i.Kind == "refused" && i.Code == "vm")) ? "red" : ((!(i.Kind == "refused")) ? "amber" : "neutral"));
            return new AdminWindow.LaunchIssueView
            {
                AccountId = i.AccountId,
                When = i.LastSeen.ToLocalTime().ToString("MM-dd HH:mm"),
                Player = (i.UserId ?? "(not signed in)"),
                Label = (i.Label ?? i.Kind),
                Tone = tone,
                ToneBrush = Res((tone == "red") ? "RedBrush" : ((tone == "amber") ? "AmberBright" : "SteelBrush")),
                Detail = (i.Detail ?? ""),
                Hits = ((i.HitCount > 1) ? ("×" + i.HitCount) : ""),
                From = ((i.Source == "server") ? "server" : "launcher"),
                Version = (i.Version ?? "")
            };
        }

        /// <summary>
        /// Maps a crash to its row and keeps the original record in Inner, because ShowCrash needs
        /// the stack trace and OS fields the row drops.
        /// </summary>
        private static AdminWindow.LaunchCrashView CrashView(Quavilia.Libs.Newton.LaunchCrash c)
        {
            return new AdminWindow.LaunchCrashView
            {
                Inner = c,
                AccountId = c.AccountId,
                When = c.OccurredAt.ToLocalTime().ToString("MM-dd HH:mm"),
                Player = (c.UserId ?? "(not signed in)"),
                Error = ShortType(c.ExceptionType),
                Message = (c.Message ?? "").Replace('\n', ' ').Replace('\r', ' '),
                Version = (c.Version ?? "")
            };
        }

        /// <summary>
        /// Returns the part after the last dot of a type name: "System.IO.IOException" gives
        /// "IOException". A name with no dot is returned whole, and null or empty gives "".
        /// </summary>
        private static string ShortType(string? type)
        {
            if (string.IsNullOrEmpty(type)) return "";
            int dot = type.LastIndexOf('.');
            if (dot < 0) return type;
            return type.Substring(dot + 1);
        }

        /// <summary>
        /// Updates the nav badge from the counts endpoint. Any exception is swallowed, so the badge
        /// keeps its previous text and visibility. A null result counts as zero and hides the
        /// badge.
        /// </summary>
        private async System.Threading.Tasks.Task RefreshLaunchIssuesBadgeAsync()
        {
            try
            {
                Quavilia.Libs.Newton.LaunchIssueCounts counts = await Quavilia.Libs.ApiHandler.AdminLaunchIssueCountsAsync();
                int total = (counts?.Issues ?? 0) + (counts?.Crashes ?? 0);
                TBBadgeLaunchIssues.Text = BadgeText(total);
                BadgeLaunchIssues.Visibility = ((total > 0) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reloads the whole tab. Issues (up to 300), crashes (up to 150) and counts are fetched in
        /// parallel, filtered to new items only when the checkbox is ticked.
        /// </summary>
        private async System.Threading.Tasks.Task RefreshLaunchIssuesTabAsync()
        {
            TBLaunchIssuesStats.Text = "Loading…";
            bool newOnly = CBLaunchIssuesNew.IsChecked == true;
            System.Threading.Tasks.Task<System.Collections.Generic.List<Quavilia.Libs.Newton.LaunchIssue>> issuesTask = Quavilia.Libs.ApiHandler.AdminLaunchIssuesAsync(null, newOnly, 300);
            System.Threading.Tasks.Task<System.Collections.Generic.List<Quavilia.Libs.Newton.LaunchCrash>> crashesTask = Quavilia.Libs.ApiHandler.AdminLaunchCrashesAsync(null, newOnly, 150);
            System.Threading.Tasks.Task<Quavilia.Libs.Newton.LaunchIssueCounts> countsTask = Quavilia.Libs.ApiHandler.AdminLaunchIssueCountsAsync();
            try
            {
                await System.Threading.Tasks.Task.WhenAll(issuesTask, crashesTask, countsTask);
            }
            catch (System.Exception e)
            {
                Quavilia.Libs.Logger.Warn("Launcher issues refresh failed", e);
            }
            System.Collections.Generic.List<Quavilia.Libs.Newton.LaunchIssue>? issues = ((issuesTask.Status == System.Threading.Tasks.TaskStatus.RanToCompletion) ? issuesTask.Result : null);
            System.Collections.Generic.List<Quavilia.Libs.Newton.LaunchCrash>? crashes = ((crashesTask.Status == System.Threading.Tasks.TaskStatus.RanToCompletion) ? crashesTask.Result : null);
            Quavilia.Libs.Newton.LaunchIssueCounts? launchIssueCounts = ((countsTask.Status == System.Threading.Tasks.TaskStatus.RanToCompletion) ? countsTask.Result : null);
            // Only when both lists failed does the tab stop and keep its old rows. One failed list
            // is shown as empty, and a failed counts call reads as zero new.
            if (issues == null && crashes == null)
            {
                TBLaunchIssuesStats.Text = "Couldn't load. Is the auth server updated, with migration 048 applied?";
                return;
            }
            // The raw lists are kept in fields beside the view rows bound to the two ListViews.
            _launchIssues = issues ?? new System.Collections.Generic.List<Quavilia.Libs.Newton.LaunchIssue>();
            _launchCrashes = crashes ?? new System.Collections.Generic.List<Quavilia.Libs.Newton.LaunchCrash>();
            LVLaunchIssues.ItemsSource = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(_launchIssues, IssueView));
            LVLaunchCrashes.ItemsSource = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(_launchCrashes, CrashView));
            int newIssues = launchIssueCounts?.Issues ?? 0;
            int newCrashes = launchIssueCounts?.Crashes ?? 0;
            // The new totals come from the counts call, not the lists. With 1 new issue, 4 new
            // crashes and 20 and 7 rows shown, it reads "1 new issue · 4 new crashes · 20 + 7
            // shown".
            TBLaunchIssuesStats.Text = $"{newIssues} new {((newIssues == 1) ? "issue" : "issues")} · {newCrashes} new {((newCrashes == 1) ? "crash" : "crashes")}" + $" · {_launchIssues.Count} + {_launchCrashes.Count} shown";
            // Sets the badge the same way RefreshLaunchIssuesBadgeAsync does, so both stay in step
            // after a tab reload.
            TBBadgeLaunchIssues.Text = BadgeText(newIssues + newCrashes);
            BadgeLaunchIssues.Visibility = ((newIssues + newCrashes > 0) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed);
        }

        private async void BtnRefreshLaunchIssues_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            await RefreshLaunchIssuesTabAsync();
        }

        /// <summary>
        /// Toggling the new-only filter refetches from the server rather than filtering the rows
        /// already loaded.
        /// </summary>
        private async void CBLaunchIssuesNew_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            await RefreshLaunchIssuesTabAsync();
        }

        /// <summary>
        /// Marks everything as seen on the server. The tab reloads only on success; a failure goes
        /// to Report and the rows stay as they were.
        /// </summary>
        private async void BtnLaunchIssuesSeen_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            Quavilia.Libs.ApiResult apiResult = await Quavilia.Libs.ApiHandler.AdminMarkLaunchIssuesSeenAsync();
            if (!apiResult.Success)
            {
                Report(apiResult, "Launcher issues");
            }
            else
            {
                Toast("Marked as seen.", "GreenBright");
                await RefreshLaunchIssuesTabAsync();
            }
        }

        /// <summary>
        /// Rows with no AccountId, such as issues from before sign-in, ignore the double-click.
        /// </summary>
        private async void LVLaunchIssues_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (LVLaunchIssues.SelectedItem is AdminWindow.LaunchIssueView launchIssueView && launchIssueView.AccountId.HasValue)
            {
                await OpenUserAsync(launchIssueView.AccountId.Value, launchIssueView.Player);
            }
        }

        private void LVLaunchCrashes_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (LVLaunchCrashes.SelectedItem is AdminWindow.LaunchCrashView launchCrashView)
            {
                ShowCrash(launchCrashView.Inner);
            }
        }

        /// <summary>
        /// Shows one crash in a dialog. It has a header, the exception line, and at most 18
        /// non-empty stack lines, each cut to 150 characters plus "…".
        /// </summary>
        private void ShowCrash(Quavilia.Libs.Newton.LaunchCrash c)
        {
            System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
            stringBuilder.AppendLine(c.OccurredAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") + "   " + (c.UserId ?? "(not signed in)"));
            stringBuilder.AppendLine("Launcher " + (c.Version ?? "?") + "   ·   " + (c.OsVersion ?? "?") + ((!string.IsNullOrEmpty(c.Source)) ? ("   ·   " + c.Source) : ""));
            stringBuilder.AppendLine();
            stringBuilder.AppendLine((c.ExceptionType ?? "Error") + ": " + c.Message);
            // The clipboard text is captured before any stack lines are appended. It later gets
            // the full, untrimmed stack instead of the shortened one.
            string clipboard = stringBuilder.ToString();
            // Splits on '\n' and trims a trailing '\r', so both line ending styles work. Blank
            // lines are dropped before counting.
            System.Collections.Generic.List<string> stackLines = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(System.Linq.Enumerable.Select((c.StackTrace ?? "").Split('\n'), (string l) => l.TrimEnd('\r')), (string l) => l.Length > 0));
            System.Collections.Generic.List<string> shownLines = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Take(stackLines, 18));
            if (shownLines.Count > 0)
            {
                stringBuilder.AppendLine();
            }
            foreach (string item in shownLines)
            {
                stringBuilder.AppendLine((item.Length <= 150) ? item : (item.Substring(0, 150) + "…"));
            }
            // The clipboard is written only when lines were hidden. With 30 stack lines, 18 are
            // shown and the dialog says "… 12 more lines".
            if (stackLines.Count > shownLines.Count)
            {
                try
                {
                    System.Windows.Clipboard.SetText(clipboard + System.Environment.NewLine + string.Join(System.Environment.NewLine, stackLines));
                    stringBuilder.AppendLine($"… {stackLines.Count - shownLines.Count} more lines. The full report is on the clipboard.");
                }
                catch
                {
                    stringBuilder.AppendLine($"… {stackLines.Count - shownLines.Count} more lines.");
                }
            }
            ThemedDialog.Show(this, stringBuilder.ToString().TrimEnd(), "Launcher crash", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk);
        }

        /// <summary>
        /// Adds the launch issue and crash sections to a user profile from _profileIssues and
        /// _profileCrashes. If both are null, one error note replaces both sections. Otherwise each
        /// section shows its own error, "None." note or table.
        /// </summary>
        private void RenderLaunchIssues(Quavilia.Libs.Newton.AdminUserDetail d)
        {
            System.Collections.Generic.List<Quavilia.Libs.Newton.LaunchIssue> profileIssues = _profileIssues;
            System.Collections.Generic.List<Quavilia.Libs.Newton.LaunchCrash> profileCrashes = _profileCrashes;
            if (profileIssues == null && profileCrashes == null)
            {
                SPUserDetail.Children.Add(Note("Couldn't load launch issues. Is the auth server updated, with migration 048 applied?", "RedBrush"));
                return;
            }
            // The count passed to SectionTitle is null when the list failed to load.
            SPUserDetail.Children.Add(SectionTitle("Kept from playing, or a launch that failed", profileIssues?.Count.ToString()));
            if (profileIssues == null)
            {
                SPUserDetail.Children.Add(Note("Couldn't load them.", "RedBrush"));
            }
            else if (profileIssues.Count == 0)
            {
                SPUserDetail.Children.Add(Note("None.", "Text4"));
            }
            else
            {
                // The GridView is built by hand rather than through MakeTable because the What
                // column needs PillCell, bound to Label, Tone and ToneBrush.
                System.Windows.Controls.GridView view = new System.Windows.Controls.GridView
                {
                    AllowsColumnReorder = false,
                    ColumnHeaderContainerStyle = (System.Windows.Style)FindResource("QuaviliaDataGridHeader")
                };
                view.Columns.Add(new System.Windows.Controls.GridViewColumn
                {
                    Header = "When",
                    Width = 120.0,
                    DisplayMemberBinding = new System.Windows.Data.Binding("When")
                });
                view.Columns.Add(new System.Windows.Controls.GridViewColumn
                {
                    Header = "What",
                    Width = 210.0,
                    CellTemplate = PillCell("Label", "Tone", "ToneBrush")
                });
                view.Columns.Add(new System.Windows.Controls.GridViewColumn
                {
                    Header = "Detail",
                    Width = 370.0,
                    DisplayMemberBinding = new System.Windows.Data.Binding("Detail")
                });
                view.Columns.Add(new System.Windows.Controls.GridViewColumn
                {
                    Header = "Hits",
                    Width = 60.0,
                    DisplayMemberBinding = new System.Windows.Data.Binding("Hits")
                });
                view.Columns.Add(new System.Windows.Controls.GridViewColumn
                {
                    Header = "From",
                    Width = 80.0,
                    DisplayMemberBinding = new System.Windows.Data.Binding("From")
                });
                view.Columns.Add(new System.Windows.Controls.GridViewColumn
                {
                    Header = "Launcher",
                    Width = 80.0,
                    DisplayMemberBinding = new System.Windows.Data.Binding("Version")
                });
                System.Collections.Generic.List<AdminWindow.LaunchIssueView> issueRows = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(profileIssues, IssueView));
                System.Windows.Controls.ListView content = new System.Windows.Controls.ListView
                {
                    View = view,
                    Style = (System.Windows.Style)FindResource("QuaviliaDataGridListViewSm"),
                    Height = RowsHeight(issueRows.Count, 40.0, 120.0, 400.0),
                    ItemsSource = issueRows
                };
                Quavilia.Libs.WheelBubble.Attach(content);
                SPUserDetail.Children.Add(Framed(content));
            }
            SPUserDetail.Children.Add(SectionTitle("Launcher crashes", profileCrashes?.Count.ToString()));
            if (profileCrashes == null)
            {
                SPUserDetail.Children.Add(Note("Couldn't load them.", "RedBrush"));
            }
            else if (profileCrashes.Count == 0)
            {
                SPUserDetail.Children.Add(Note("None tied to this account. Crashes before sign-in, or from launchers older than this one, carry no account.", "Text4"));
            }
            else
            {
                System.Collections.Generic.List<AdminWindow.LaunchCrashView> source = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(profileCrashes, CrashView));
                // Each tuple gives a column header, the row property it binds to, and a width.
                System.Windows.Controls.ListView lv = MakeTable(source, RowsHeight(source.Count, 38.0, 92.0, 340.0), ("When", "When", 120.0), ("Error", "Error", 200.0), ("Message", "Message", 480.0), ("Launcher", "Version", 100.0));
                lv.ToolTip = "Double-click for the full error";
                // The handler captures this ListView, so each profile table opens the crash
                // selected in it and not the one in the tab's list.
                lv.MouseDoubleClick += delegate
                {
                    if (lv.SelectedItem is AdminWindow.LaunchCrashView launchCrashView)
                    {
                        ShowCrash(launchCrashView.Inner);
                    }
                };
                SPUserDetail.Children.Add(Framed(lv));
            }
        }
        /// <summary>
        /// Fills in the scheduling defaults. The start is ten minutes from now, rounded down to a
        /// five-minute mark, and the end is an hour later: at 14:07 that gives 14:15 to 15:15. A
        /// start that passes midnight moves both dates forward.
        /// </summary>
        private void InitServerCommands()
        {
            System.DateTime start = System.DateTime.Now.AddMinutes(10.0);
            start = new System.DateTime(start.Year, start.Month, start.Day, start.Hour, start.Minute / 5 * 5, 0, System.DateTimeKind.Local);
            System.DateTime until = start.AddHours(1.0);
            // Neither date picker shows days before today.
            DPScAt.DisplayDateStart = (DPScUntil.DisplayDateStart = System.DateTime.Today);
            DPScAt.SelectedDate = start.Date;
            TBScAtTime.Text = start.ToString("HH:mm");
            DPScUntil.SelectedDate = until.Date;
            TBScUntilTime.Text = until.ToString("HH:mm");
            // Set before UpdateScComposer. CBScCommand_SelectionChanged does nothing until this
            // flag is set.
            _scReady = true;
            UpdateScComposer();
        }

        /// <summary>
        /// Loads the queue, turning any exception into null, then waits for the market item and
        /// boss name tables before rendering. Failures there are ignored, and RefreshPatchAsync
        /// runs last.
        /// </summary>
        private async System.Threading.Tasks.Task RefreshServerCommandsAsync()
        {
            TBScManager.Text = "Loading…";
            Quavilia.Libs.Newton.ServerCommands? commands;
            try
            {
                commands = await Quavilia.Libs.ApiHandler.AdminServerCommandsAsync(100);
            }
            catch (System.Exception e)
            {
                Quavilia.Libs.Logger.Warn("Server commands refresh failed", e);
                commands = null;
            }
            try
            {
                await System.Threading.Tasks.Task.WhenAll(Quavilia.Libs.MarketItemNames.EnsureLoadedAsync(), Quavilia.Libs.BossNames.EnsureLoadedAsync());
            }
            catch
            {
            }
            RenderServerCommands(commands);
            await RefreshPatchAsync();
        }

        /// <summary>
        /// Renders the server manager status, the command catalog and the queue. A null result
        /// shows an unknown status, clears the list and leaves the catalog and world fields
        /// unchanged.
        /// </summary>
        private void RenderServerCommands(Quavilia.Libs.Newton.ServerCommands? q)
        {
            if (q == null)
            {
                ScManager("amber", "AmberBright", "UNKNOWN", "Couldn't load the queue.", "Is the auth server updated? This tab needs the one from 2026-10-27 or later.");
                LVServerCommands.ItemsSource = null;
                TBScCount.Text = "";
                return;
            }
            _scPolling = q.ManagerPolling;
            if (q.ManagerPolling)
            {
                // The polling message reads LastPollUtc.Value directly, while the not-polling
                // message below checks HasValue first.
                ScManager("green", "GreenBright", "READING", "The server manager is reading its queue", $"Last read {Ago(q.LastPollUtc.Value)}. Each command runs once, within a few seconds of its time.");
            }
            else
            {
                ScManager("red", "RedBrush", "NOT READING", "The server manager isn't reading its queue", ((q.LastPollUtc.HasValue ? $"Last read {Ago(q.LastPollUtc.Value)}. " : "No read since SQL Server started. ") + "Commands wait here until it's back (ServerManager.exe, with the Login servers). A mute still lands, but starts at the player's next login."));
            }
            // A WorldNo of zero or less falls back to 13.
            _scWorldNo = ((q.WorldNo > 0) ? q.WorldNo : 13);
            _scOperatorUserNo = q.OperatorUserNo;
            _scOperatorFamily = q.OperatorFamily;
            // The catalog is filled only once, from the first non-empty one received. Later
            // refreshes don't reset the picker or the user's selection.
            if ((q.Catalog?.Count ?? 0) > 0 && _scCatalog.Count == 0)
            {
                _scCatalog = System.Linq.Enumerable.ToList(System.Linq.Enumerable.OrderBy(q.Catalog, (Quavilia.Libs.Newton.ServerCommandInfo c) => c.Name, System.StringComparer.OrdinalIgnoreCase));
                CBScCommand.ItemsSource = _scCatalog;
                // Selects "kickByUserNo" when the catalog has it, otherwise the first name in
                // case-insensitive order. The ComboBox's SelectionChanged handler builds fields
                // only once _scReady is set.
                CBScCommand.SelectedItem = (System.Linq.Enumerable.FirstOrDefault(_scCatalog, (Quavilia.Libs.Newton.ServerCommandInfo c) => c.Name == "kickByUserNo") ?? _scCatalog[0]);
            }
            System.Collections.Generic.List<AdminWindow.ServerCommandView> rows = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(q.Rows ?? new System.Collections.Generic.List<Quavilia.Libs.Newton.ServerCommandRow>(), ScView));
            LVServerCommands.ItemsSource = rows;
            // A row's cancel button is visible exactly when its status is 0, so this counts the
            // commands still waiting.
            int waiting = System.Linq.Enumerable.Count(rows, (AdminWindow.ServerCommandView v) => v.CancelVisibility == System.Windows.Visibility.Visible);
            TBScCount.Text = rows.Count + " shown · " + waiting + " waiting";
            UpdateScComposer();
        }

        /// <summary>
        /// Sets the status pill's Tag, text and brush and the two description lines, in one place
        /// for all three manager states.
        /// </summary>
        private void ScManager(string tone, string brush, string pill, string title, string detail)
        {
            BScManagerPill.Tag = tone;
            TBScManagerPill.Text = pill;
            TBScManagerPill.Foreground = Res(brush);
            TBScManager.Text = title;
            TBScManagerDetail.Text = detail;
        }

        /// <summary>
        /// Maps a queue row to its view. Status 0 is waiting: gold "REPEATING" if IntervalMinutes
        /// is positive, otherwise amber "WAITING". Any other status is green "SENT" with no cancel
        /// button.
        /// </summary>
        private AdminWindow.ServerCommandView ScView(Quavilia.Libs.Newton.ServerCommandRow r)
        {
            bool waiting = r.Status == 0;
            bool repeats = r.IntervalMinutes > 0;
            string tone = (waiting ? (repeats ? "gold" : "amber") : "green");
            return new AdminWindow.ServerCommandView
            {
                No = r.CommandNo,
                Runs = (r.ReserveUtc.HasValue ? r.ReserveUtc.Value.ToLocalTime().ToString("MM-dd HH:mm:ss") : ""),
                Queued = ((!r.RegisteredUtc.HasValue) ? null : ("Queued " + r.RegisteredUtc.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"))),
                Command = (r.Command ?? ""),
                Repeats = (repeats ? ("every " + Every(r.IntervalMinutes) + ((!r.EndUtc.HasValue) ? "" : (" to " + Clock(r.EndUtc.Value.ToLocalTime())))) : ""),
                Status = (waiting ? (repeats ? "REPEATING" : "WAITING") : "SENT"),
                Tone = tone,
                ToneBrush = Res((tone == "green") ? "GreenBright" : ((tone == "gold") ? "GoldBrush" : "AmberBright")),
                CancelVisibility = (waiting ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed)
            };
        }

        /// <summary>
        /// Formats an interval in the largest whole unit: 1440 gives "day", 2880 "2 days", 60
        /// "hour", 180 "3 hours" and 90 "90 min".
        /// </summary>
        private static string Every(long minutes)
        {
            if (minutes % 1440 == 0L)
            {
                if (minutes != 1440)
                {
                    return (minutes / 1440).ToString() + " days";
                }
                return "day";
            }
            if (minutes % 60 == 0L)
            {
                if (minutes != 60)
                {
                    return (minutes / 60).ToString() + " hours";
                }
                return "hour";
            }
            return minutes.ToString() + " min";
        }

        private async void BtnScRefresh_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            await RefreshServerCommandsAsync();
        }

        /// <summary>
        /// The Cancel button's Tag must hold the command number as a boxed long; anything else is
        /// ignored. The command text comes from the rows now bound, so it is blank if the row is
        /// gone.
        /// </summary>
        private async void BtnScCancel_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            object tag = (sender as System.Windows.FrameworkElement)?.Tag;
            if (!(tag is long))
            {
                return;
            }
            long no = (long)tag;
            AdminWindow.ServerCommandView? row = (LVServerCommands.ItemsSource is System.Collections.Generic.IEnumerable<AdminWindow.ServerCommandView> views) ? System.Linq.Enumerable.FirstOrDefault(views, (AdminWindow.ServerCommandView v) => v.No == no) : null;
            if (ThemedDialog.Show(this, $"Cancel #{no}?\n\n{row?.Command}", "Cancel command", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) == System.Windows.MessageBoxResult.Yes)
            {
                // The queue is reloaded after any cancel attempt, successful or not, and Report is
                // handed the result.
                Quavilia.Libs.ApiResult result = await Quavilia.Libs.ApiHandler.AdminCancelServerCommandAsync(no);
                Report(result, "Cancel");
                await RefreshServerCommandsAsync();
            }
        }

        private void ScMode_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            UpdateScComposer();
        }

        private void ScText_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            UpdateScComposer();
        }

        private void ScSelection_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            UpdateScComposer();
        }

        private void ScDate_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            UpdateScComposer();
        }

        /// <summary>
        /// Changing the command rebuilds its input fields before the composer updates, and only
        /// once InitServerCommands has set _scReady.
        /// </summary>
        private void CBScCommand_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (_scReady)
            {
                BuildScFields(CBScCommand.SelectedItem as Quavilia.Libs.Newton.ServerCommandInfo);
                UpdateScComposer();
            }
        }

        private void CBScTyped_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            UpdateScComposer();
        }

        /// <summary>
        /// With the typed checkbox ticked, this always returns true. Unticked, it returns true only
        /// when the command is null or has no Fields list, so commands without fields are always
        /// composed as typed text.
        /// </summary>
        private bool ScTyped(Quavilia.Libs.Newton.ServerCommandInfo? info)
        {
            if (CBScTyped.IsChecked != true)
            {
                return info?.Fields == null;
            }
            return true;
        }
    }
}
