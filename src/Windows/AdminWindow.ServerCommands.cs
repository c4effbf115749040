/*
 * Builds the server command composer. Every field change calls UpdateScComposer, which redraws the
 * form from the current controls and rebuilds the preview with ComposeServerCommand and
 * ScSchedule. MakeEditor turns each field the server describes into a FieldEditor, whose Read
 * delegate returns a pair: the word to add to the command line, and a message when the input is
 * bad. BuildScFields keeps _scEditors in step with the field panel. BtnScQueue_Click composes the
 * line again, asks for any confirmation needed, queues the command through ApiHandler while
 * _scBusy is set, then resets the form and refreshes the command list.
 */
using Quavilia.Libs;
using static Quavilia.Libs.Newton;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Quavilia.Windows;

// The broadcast notice and the server command composer: a /notify line with
// its text, any other command picked from the server's own list with typed
// fields (what it needs is described by the server, not the launcher), and
// the time it runs in: now, or at a time, repeating until a time.
public partial class AdminWindow
{
    // A text field's height, measured once, so the combo boxes line up with it.
    private double ScFieldHeight()
    {
        // Zero means not measured yet; after the first call the height comes from the
        // _scFieldHeight cache.
        if (_scFieldHeight > 0) return _scFieldHeight;

        // The probe never joins the visual tree; measuring it with unlimited room gives the
        // natural height of one styled line.
        var probe = new TextBox { Style = (Style)FindResource("QuaviliaTextField"), Text = "0" };
        probe.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        return _scFieldHeight = probe.DesiredSize.Height;
    }

    // A read-only field that shows a value that isn't typed.
    private TextBox Chip(string text) => new TextBox
    {
        Style = (Style)FindResource("QuaviliaTextField"),
        Text = text,
        IsReadOnly = true,
        Focusable = false,
        IsHitTestVisible = false,
        Foreground = Res("Text2")
    };

    // The composer reads the whole form; every field change goes through here.
    private void UpdateScComposer()
    {
        // Nothing is updated until _scReady is set.
        if (!_scReady) return;

        bool notice = RBScNotice.IsChecked == true;
        GScNotice.Visibility = notice ? Visibility.Visible : Visibility.Collapsed;
        GScCommand.Visibility = notice ? Visibility.Collapsed : Visibility.Visible;

        // Scheduling: the form to type the time, and to stop repeating, only
        // shows when it applies.
        TBScAtLabel.Visibility = SPScAt.Visibility = CBScWhen.SelectedIndex == 1 ? Visibility.Visible : Visibility.Collapsed;
        // The "until" fields apply only to a repeating command, which has a repeat interval above
        // zero.
        TBScUntilLabel.Visibility = SPScUntil.Visibility = ScRepeatMinutes() > 0 ? Visibility.Visible : Visibility.Collapsed;

        var spec = CBScCommand.SelectedItem as ServerCommandInfo;
        bool typed = ScTyped(spec);

        // The typed-line toggle only shows for a command that describes its
        // fields; then either the fields or the typed line.
        CBScTyped.Visibility = spec?.Fields == null ? Visibility.Collapsed : Visibility.Visible;
        WPScFields.Visibility = typed ? Visibility.Collapsed : Visibility.Visible;
        // Typed mode shows the free-text line only once a command is picked.
        SPScTyped.Visibility = typed && spec != null ? Visibility.Visible : Visibility.Collapsed;

        // In typed mode the help line starts with the command's syntax, "/name args"; a field list
        // that exists but is empty adds "Takes nothing."
        TBScHelp.Text = spec == null
            ? (_scCatalog.Count == 0 ? "The list of commands comes from the server: Refresh." : "Pick a command.")
            : (typed ? $"/{spec.Name}{(string.IsNullOrEmpty(spec.Args) ? "" : " " + spec.Args)}   ·   " : "")
                + (spec.Fields != null && spec.Fields.Count == 0 && !typed ? "Takes nothing.   ·   " : "")
                + spec.What
                + (spec.NeedConfirm ? "   ·   It acts on a whole server, the shop or the market: you'll type its name to confirm." : "");

        string preview = ComposeServerCommand(out string previewError, out string name);
        string scheduleError = null;
        DateTime? at = null;
        DateTime? until = null;
        int minutes = 0;

        // The schedule is checked only when a line composes; otherwise scheduleError stays null
        // and the preview shows the compose error.
        bool schedulable = preview != null && ScSchedule(out at, out minutes, out until, out scheduleError);

        // A compose error is shown grey, a schedule error amber, and a valid line as "Queues
        // <line>" followed by its run summary.
        if (preview == null) { TBScPreview.Text = previewError; TBScPreview.Foreground = Res("Text4"); }
        else if (!schedulable) { TBScPreview.Text = scheduleError; TBScPreview.Foreground = Res("AmberBright"); }
        else { TBScPreview.Text = $"Queues  {preview}{Runs(at, minutes, until)}"; TBScPreview.Foreground = Res("Text3"); }

        // "Schedule" when the line will run later or repeat; otherwise "Send now" for a notice and
        // "Run now" for a command.
        TBScQueueLabel.Text = schedulable && (at != null || minutes != 0) ? "Schedule" : notice ? "Send now" : "Run now";
        // Kept disabled while a queue request is in flight.
        BtnScQueue.IsEnabled = preview != null && schedulable && !_scBusy;
    }

    // The argument editors for a command's fields, in layout order.
    private void BuildScFields(ServerCommandInfo info)
    {
        // The editor list and the panel are cleared together, so each editor matches the view at
        // the same position.
        WPScFields.Children.Clear();
        _scEditors.Clear();

        // A null command, or a command with no field list, leaves the panel empty.
        foreach (ServerCommandField field in info?.Fields ?? new List<ServerCommandField>())
        {
            FieldEditor editor = MakeEditor(field);
            _scEditors.Add(editor);
            WPScFields.Children.Add(editor.View);
        }
    }

    // The picker when the kind has one, a plain field otherwise.
    private FieldEditor MakeEditor(ServerCommandField f)
    {
        FieldEditor editor = new();
        // Falls back to the kind, so a field without a label reads, for example, "guild".
        string label = string.IsNullOrWhiteSpace(f.Label) ? f.Kind : f.Label;
        FrameworkElement input;
        double width = 200;

        switch (f.Kind)
        {
            case "family":
            case "userId":
            case "monster":
            case "item":
            case "guild":
            case "event":
            case "familyName":
            case "character": {
                // Numeric kinds must parse as an integer inside the field's Min..Max; name kinds
                // keep the picked text.
                bool numeric = f.Kind is "family" or "guild" or "event" or "item" or "monster";
                bool name = f.Kind is "familyName" or "character";
                // Items and monsters have their own lists; every other kind here is looked up on the
                // server by its kind.
                Func<string, Task<List<ServerCommandHit>>> search = f.Kind switch
                {
                    "item" => ItemHits,
                    "monster" => MonsterHits,
                    _ => q => ScLookup(f.Kind, q)
                };
                string searching = f.Kind switch
                {
                    "character" => "Type a character name (in game ones first)",
                    "guild" => "Type a guild name",
                    "event" => "Type an event name or number",
                    "item" => "Type an item name",
                    "monster" => "Type a monster, NPC or boss name",
                    _ => "Type a family name (in game ones first)"
                };

                // The picker calls UpdateScComposer when it changes, so the preview follows each
                // pick.
                Picker picker = new(this, searching, search, UpdateScComposer);

                editor.Search = picker;
                // Text typed without a pick is an error: name kinds ask for a pick, text of 3 or
                // more characters says to select from the list, and shorter text such as "ab"
                // reads "ab matches nothing here". When nothing is typed, an optional field gives
                // an empty word, which the line skips. Otherwise a numeric kind is range-checked,
                // and a name kind needs a picked value.
                editor.Read = () => picker.Value == null && picker.Text.Trim().Length > 0
                    ? ("", name ? $"Pick a {label.ToLowerInvariant()}: " + (numeric ? "search it, or type its number." : "search the name, then pick it.")
                        : picker.Text.Trim().Length >= 3
                            ? "You didn't pick one: select the " + f.Kind + " from the list."
                            : picker.Text.Trim() + " matches nothing here: check the spelling on the board.")
                    : (f.Optional && (picker.Value ?? "").Length == 0
                        ? ("", (string)null)
                        : (numeric ? !int.TryParse((picker.Value ?? "").Trim(), out int n) || n < f.Min || n > f.Max
                                ? ("", $"{label} is a number from {f.Min:N0} to {f.Max:N0}.")
                                : (n.ToString(CultureInfo.InvariantCulture), (string)null)
                              : (picker.Value ?? "").Length == 0
                                ? ("", $"{char.ToUpper(label[0])}{label.Substring(1)} is a chosen {label.ToLowerInvariant()}: pick it.")
                                : (picker.Value.Trim(), (string)null)));
                input = picker.View;
                width = 240;
                break;
            }

            case "text":
                // A text field may be left empty only when the server gives it a default (even an
                // empty one); with no default, empty is an error.
                TextBox text = FieldBox(f.Default);

                editor.Read = () => (text.Text.Trim(), text.Text.Trim().Length == 0 && f.Default is null ? $"{char.ToUpper(label[0])}{label.Substring(1)} is what {label.ToLowerInvariant()}: type it." : null);
                input = text;
                width = 420;
                break;

            case "number":
                TextBox num = FieldBox(f.Default);

                // Text that isn't an integer and a number outside Min..Max give the same message.
                editor.Read = () => int.TryParse(num.Text.Trim(), out int n) && n >= f.Min && n <= f.Max
                    ? (n.ToString(CultureInfo.InvariantCulture), (string)null)
                    : ("", $"{char.ToUpper(label[0])}{label.Substring(1)} is a number from {f.Min:N0} to {f.Max:N0}.");
                input = num;
                width = 140;
                break;

            case "seconds": {
                TextBox amount = FieldBox(null);
                // Starts on hours, the second of the three units.
                ComboBox unit = new() { Style = (Style)FindResource("QuaviliaSelect"), Margin = new Thickness(6, 0, 0, 0), MinHeight = ScFieldHeight() };

                foreach ((string suffix, int perSecond) in new[] { ("minutes", 60), ("hours", 3600), ("days", 86400) })
                    unit.Items.Add(new ComboBoxItem { Content = suffix, Tag = perSecond });
                unit.SelectedIndex = 1;
                unit.SelectionChanged += (_, _) => UpdateScComposer();

                Grid grid = new() {
                    ColumnDefinitions = {
                        new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                        new ColumnDefinition { Width = new GridLength(110) }
                    }
                };
                Grid.SetColumn(unit, 1);
                grid.Children.Add(amount);
                grid.Children.Add(unit);

                // The amount goes to the server in seconds.
                editor.Read = () => int.TryParse(amount.Text.Trim(), out int n) && n >= f.Min
                    ? ((n * (int)((ComboBoxItem)unit.SelectedItem).Tag).ToString(CultureInfo.InvariantCulture), (string)null)
                    : ("", $"{char.ToUpper(label[0])}{label.Substring(1)} is a whole number of minutes, hours or days.");
                input = grid;
                width = 220;
                break;
            }

            case "choice":
            case "enchant": {
                // Enchant levels are fixed at 0 to 20 and labelled "0", "+1" … "+20"; other
                // choices come from the server's list.
                List<ServerCommandChoice> levels = f.Kind == "enchant"
                    ? Enumerable.Range(0, 21).Select(i => new ServerCommandChoice { Value = i.ToString(), Label = i == 0 ? "0" : "+" + i }).ToList()
                    : f.Choices ?? new();

                ComboBox box = new() { Style = (Style)FindResource("QuaviliaSelect"), MinHeight = ScFieldHeight() };
                foreach (ServerCommandChoice c in levels)
                    box.Items.Add(new ComboBoxItem { Content = c.Label, Tag = c.Value });
                // A missing or unmatched default makes FindIndex return -1, so the first entry is
                // selected.
                box.SelectedIndex = Math.Max(0, levels.FindIndex(c => c.Value == f.Default));
                box.SelectionChanged += (_, _) => UpdateScComposer();

                editor.Read = () => ((string)((ComboBoxItem)box.SelectedItem).Tag, (string)null);
                input = box;
                // Choice width is the longest label × 8 + 50, kept between 150 and 260: a
                // 12-character label gives 146, which rises to 150.
                width = f.Kind == "enchant" ? 110 : Math.Max(150, Math.Min(260, (levels.Select(c => (c.Label ?? "").Length).DefaultIfEmpty(8).Max() * 8) + 50));
                break;
            }

            case "world": {
                // The world the command centre reaches, shown, not typed.
                TextBox w = Chip("World " + _scWorldNo);

                // Gives an empty word, so this field adds nothing to the command line.
                editor.Read = () => ("", (string)null);
                input = w;
                width = 130;
                break;
            }

            case "operator":
                // The operator's own family when the account has one, a typed
                // family number otherwise.
                if (_scOperatorUserNo is long myself)
                {
                    TextBox chip = Chip("You: " + (_scOperatorFamily ?? "your family") + " · #" + myself);

                    editor.Read = () => (myself.ToString(CultureInfo.InvariantCulture), (string)null);
                    input = chip;
                }
                else
                {
                    TextBox none = FieldBox(null);
                    none.ToolTip = "Your account has no family: type a family number";

                    // Empty input, text that isn't an integer, and numbers under 1000 are each
                    // refused with their own message.
                    editor.Read = () => none.Text.Trim().Length == 0
                        ? ("", "Type the people this is for: a family number.")
                        : !int.TryParse(none.Text.Trim(), out int n) || n < 1000
                            ? ("", "Type a family number.")
                            : (n.ToString(CultureInfo.InvariantCulture), (string)null);
                    input = none;
                }
                width = 210;
                break;

            default:
                TextBox fallback = FieldBox(f.Default);

                editor.Read = () => (fallback.Text.Trim(), fallback.Text.Trim().Length == 0 ? $"{char.ToUpper(label[0])}{label.Substring(1)} is what {label.ToLowerInvariant()}: type it." : null);
                input = fallback;
                width = 180;
                break;
        }

        // The field's width from the switch above sets the width of its label, input and help
        // text.
        StackPanel panel = new() { Width = width, Margin = new Thickness(0, 8, 16, 0) };
        panel.Children.Add(new TextBlock {
            Text = label.ToUpperInvariant() + (f.Optional ? " · OPTIONAL" : ""),
            Style = (Style)FindResource("AdmFieldLabel")
        });
        panel.Children.Add(input);
        if (!string.IsNullOrWhiteSpace(f.Help))
            panel.Children.Add(new TextBlock { Text = f.Help, FontSize = 10.5, Foreground = Res("Text4"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });

        editor.View = panel;
        return editor;
    }

    // A text box whose changes recompose the command line.
    private TextBox FieldBox(string text)
    {
        // A null default starts the box empty.
        TextBox box = new() { Style = (Style)FindResource("QuaviliaTextField"), Text = text ?? "" };
        box.TextChanged += (_, _) => UpdateScComposer();
        return box;
    }

    // "/notify 0 0 0 <server> 0 <text> 0" for the broadcast, "/<name>[ <args>]"
    // otherwise, assembled from the fields; null with the reason when
    // something is missing. The command's leading slash is part of it.
    private string ComposeServerCommand(out string error, out string name)
    {
        error = null;

        if (RBScNotice.IsChecked == true)
        {
            name = "notify";
            string message = OneLine(TBScNoticeText.Text);
            if (message.Length == 0) { error = "Type the notice."; return null; }

            // With no server selected the target is "-1".
            string where = (CBScServer.SelectedItem as ComboBoxItem)?.Tag as string ?? "-1";
            // For example, target "-1" and the text "Hi all" give "/notify 0 0 0 -1 0 Hi all 0".
            return "/notify 0 0 0 " + where + " 0 " + message + " 0";
        }

        ServerCommandInfo spec = CBScCommand.SelectedItem as ServerCommandInfo;
        name = spec?.Name;
        if (spec == null)
        {
            error = _scCatalog.Count == 0 ? "Refresh to load the commands." : "Pick a command.";
            return null;
        }

        // In typed mode the free text replaces every field editor.
        if (ScTyped(spec))
        {
            string typed = OneLine(TBScArgs.Text);
            return "/" + spec.Name + (typed.Length == 0 ? "" : " " + typed);
        }

        List<string> words = new() { "/" + spec.Name };
        // Editors are read in layout order, and the first problem stops the compose and becomes
        // the error.
        foreach (FieldEditor editor in _scEditors)
        {
            (string value, string problem) = editor.Read();
            if (problem != null) { error = problem; return null; }
            // Empty words, as from optional or world fields, are left out rather than added as
            // blanks.
            if (!string.IsNullOrEmpty(value)) words.Add(value);
        }

        return string.Join(" ", words);
    }

    // The textbox wraps, so it can hold paragraphs; a notice is one line.
    private static string OneLine(string s) => Regex.Replace(s ?? "", @"\s+", " ").Trim();

    // The minutes between repeats (0: it runs once).
    private int ScRepeatMinutes() => (CBScRepeat.SelectedItem as ComboBoxItem)?.Tag is string r && int.TryParse(r, out int minutes) ? minutes : 0;

    // When it starts (null: now) and when it stops repeating (null: it runs
    // once), both in UTC for the server; false with the reason otherwise.
    private bool ScSchedule(out DateTime? atUtc, out int repeat, out DateTime? untilUtc, out string error)
    {
        atUtc = null;
        untilUtc = null;
        error = null;
        repeat = ScRepeatMinutes();

        // Index 1 of the "when" box means "at a time"; any other choice starts now and leaves
        // atUtc null.
        if (CBScWhen.SelectedIndex == 1)
        {
            if (!LocalTime(DPScAt, TBScAtTime, out DateTime at)) { error = "Pick the day and a time like 21:30."; return false; }
            // A start up to 30 seconds in the past is still accepted.
            if (at < DateTime.Now.AddSeconds(-30)) { error = "That time has passed."; return false; }

            atUtc = at.ToUniversalTime();
        }

        if (repeat > 0)
        {
            if (!LocalTime(DPScUntil, TBScUntilTime, out DateTime until)) { error = "Pick when it stops: the day and a time like 23:00."; return false; }
            // The stop time is compared in local time against the start, or against now when the
            // command runs now; an equal time is refused.
            if (until <= (atUtc?.ToLocalTime() ?? DateTime.Now)) { error = "It stops before it starts."; return false; }

            untilUtc = until.ToUniversalTime();
        }

        return true;
    }

    // A date with a time typed as h:mm or hh:mm (24h).
    private static bool LocalTime(DatePicker day, TextBox time, out DateTime local)
    {
        local = default;
        if (day.SelectedDate is not DateTime date) return false;
        // Accepts 24-hour h:mm or hh:mm; a time of a full day or more is refused.
        if (!TimeSpan.TryParseExact((time.Text ?? "").Trim(), new[] { "h\\:mm", "hh\\:mm" }, CultureInfo.InvariantCulture, out TimeSpan t) || t >= TimeSpan.FromDays(1)) return false;

        // The day and time are marked Local so the ToUniversalTime calls above convert them from
        // this machine's time zone.
        local = DateTime.SpecifyKind(date.Date + t, DateTimeKind.Local);
        return true;
    }

    // How many times it will run and when each one starts.
    private static string Runs(DateTime? atUtc, int repeat, DateTime? untilUtc)
    {
        // A null start means now.
        DateTime at = (atUtc ?? DateTime.UtcNow).ToLocalTime();

        if (repeat > 0)
        {
            // Runs are counted by rounding up: start 21:00, every 30 minutes until 23:00 gives 120
            // / 30 = 4 runs, from 21:00 to 22:30; until 23:10 gives 4.33, so 5 runs, ending 23:00.
            long started = (long)Math.Ceiling((untilUtc!.Value.ToLocalTime() - at).TotalMinutes / repeat);
            return $"   ·   {started:N0} {(started == 1 ? "time" : "times")}, {Clock(at)} to {Clock(at.AddMinutes((started - 1) * repeat))}";
        }

        // A single run now adds nothing to the preview.
        return atUtc is not null ? "   ·   at " + Clock(at) : "";
    }

    // Today's time as 21:30, another day's as 06-01 21:30.
    private static string Clock(DateTime local) => local.Date == DateTime.Today ? local.ToString("HH:mm") : local.ToString("MM-dd HH:mm");

    // A command that needs it is confirmed by typing its name, a notice sent
    // right now by a yes or no.
    private async void BtnScQueue_Click(object sender, RoutedEventArgs e)
    {
        // The line and schedule are composed again from the controls at click time rather than
        // taken from the preview.
        string line = ComposeServerCommand(out string error, out string name);
        if (line is null || !ScSchedule(out DateTime? atUtc, out int repeat, out DateTime? untilUtc, out error))
        {
            ThemedDialog.Show(this, error ?? "Nothing to queue.", "Server commands", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        bool notice = RBScNotice.IsChecked == true;
        ServerCommandInfo spec = _scCatalog.FirstOrDefault(c => c.Name == name);
        bool confirm = false;

        // Every destructive command confirms by typing its name; the name is
        // what /known lists and what's queued, so the dialog asks for it.
        if (spec?.NeedConfirm == true)
        {
            // The dialog shows the command's description and the full line, and asks for the name
            // to be typed.
            SimpleEditDialog dialog = new("Confirm /" + name, new[] { ("Type " + name + " to queue it (required)", "") },
                spec.What + "\n\n" + line, "Queue it", "ban", "red") { Owner = this };
            if (dialog.ShowDialog() != true) return;

            // The match ignores case, surrounding spaces and a leading slash, so "/Kick" confirms
            // "kick".
            if (!string.Equals((dialog.Values[0] ?? "").Trim().TrimStart('/'), name, StringComparison.OrdinalIgnoreCase))
            {
                ThemedDialog.Show(this, "That isn't the command's name, so nothing was queued.", "Server commands", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            confirm = true;
        }
        else if (notice && atUtc is null && repeat == 0)
        {
            // Names the target: "every server" for "-1", otherwise the selected item's text.
            string where = (CBScServer.SelectedItem as ComboBoxItem)?.Tag as string == "-1" ? "every server" : (CBScServer.SelectedItem as ComboBoxItem)?.Content as string;

            MessageBoxResult answer = ThemedDialog.Show(this, "Send this notice to " + where + " now?\n\n" + OneLine(TBScNoticeText.Text),
                "Send a notice", MessageBoxButton.YesNo, MessageBoxImage.Question);

            if (answer != MessageBoxResult.Yes) return;
        }

        // While busy, the button stays disabled and the UpdateScComposer pass keeps it that way.
        _scBusy = true;
        BtnScQueue.IsEnabled = false;

        ServerCommandQueued result;
        // The finally block clears the busy flag whether the call returns or throws.
        try { result = await ApiHandler.AdminQueueServerCommandAsync(line, atUtc, repeat, untilUtc, confirm); }
        finally { _scBusy = false; }

        if (!result.Success)
        {
            // Redrawing re-enables the button now that _scBusy is clear, so the same line can be
            // tried again.
            UpdateScComposer();
            ThemedDialog.Show(this, result.Message ?? "Failed.", "Server commands", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Green when the server manager is polling its queue, amber otherwise.
        Toast(result.Message ?? "Queued.", _scPolling ? "GreenBright" : "AmberBright");

        if (notice) TBScNoticeText.Clear();
        else
        {
            TBScArgs.Clear();
            // Rebuilding the editors puts every field back to its default.
            BuildScFields(CBScCommand.SelectedItem as ServerCommandInfo);
        }

        await RefreshServerCommandsAsync();
        // A scheduled command gets only the refresh above; a run-now command gets a second one
        // after 6 seconds, if this tab is still open.
        if (atUtc is null)
        {
            // Run now: refreshed once more when it's had time to land.
            await Task.Delay(6000);
            if (_currentTab == "servercommands")
                await RefreshServerCommandsAsync();
        }
    }
}
