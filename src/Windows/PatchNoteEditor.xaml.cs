/*
 * Lets an admin edit one patch note in a window and, when publish settings exist, push client
 * files, the running launcher build and a game DLL. The note body lives in _blocks as typed block
 * models. Every structural change rebuilds the WPF editor from that list, and Save writes it back
 * out as a JSON array through SerializeBlocks. Field edits call UpdatePreview to redraw the card
 * on the left. Markdown pasted through PasteNote replaces the block list. When the client push is
 * ticked, Save awaits PushClientAsync and posts the note only if it returns true. SetPublishBusy
 * is the shared flag that each publish action checks before it starts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Quavilia.Libs;
using static Quavilia.Libs.Newton;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Path = System.Windows.Shapes.Path;

namespace Quavilia.Windows
{
    /// <summary>
    /// Patch note authoring window. Renders a card preview on the left and a
    /// structured body editor on the right — paragraphs, sections, images,
    /// and galleries. The body is stored as a JSON array; old rows where
    /// body was a plain string are auto-upgraded to a single paragraph block
    /// on load.
    /// </summary>
    public partial class PatchNoteEditor : Window
    {
        // Prototype/[modal-patchnoteedit]: preset tag pills, rendered with the
        // tone class matching their PatchCategory.
        private static readonly (string Name, string Tone)[] _presetTags = new[]
        {
            ("Server", "steel"), ("PvE", "steel"),
            ("Hotfix", "red"), ("Bug Fix", "red"), ("PvP", "red"),
            ("Content", "gold"), ("Market", "gold"),
            ("Combat", "amber"), ("Class", "amber"),
            ("QoL", "green"), ("Lifeskill", "green"),
            ("Event", "purple"),
        };

        /// <summary>
        /// Null for a new note. It is sent as the id to AdminUpsertPatchNoteAsync. AutoPlanAsync
        /// also reads it: it turns the client push on by itself only when this has no value.
        /// </summary>
        private readonly Guid? _existingId;
        /// <summary>
        /// Drives the header text, the visibility of the published pill and the save-button
        /// wording.
        /// </summary>
        private readonly bool _isNew;
        /// <summary>
        /// Holds the preset chips first, in _presetTags order, then custom chips from the stored
        /// note or typed by the admin. Each chip's Selected flag is what Save joins into the tags
        /// string and what the preview pills read.
        /// </summary>
        private readonly List<TagChipModel> _tags = new List<TagChipModel>();
        /// <summary>
        /// The ordered note body. Position i here is block i in SPBlocks, between the insert bars,
        /// and SerializeBlocks writes the array in this order.
        /// </summary>
        private readonly List<BlockModel> _blocks = new List<BlockModel>();

        // --- Publishing the client alongside the note (admins only) ---
        private PublishSettings _publishCfg;
        /// <summary>
        /// Each publish action replaces this with a fresh source, so BtnPublishCancel_Click cancels
        /// whichever action started last.
        /// </summary>
        private CancellationTokenSource _publishCts;
        /// <summary>
        /// Written only through SetPublishBusy, which also greys out the buttons that would start a
        /// second publish action.
        /// </summary>
        private bool _publishBusy;
        /// <summary>
        /// Set by BuildClientPlanAsync only when a snapshot diff was possible. Save uses it to word
        /// the confirmation with the changed-file count.
        /// </summary>
        private ClientPlan _lastPlan;

        /// <summary>
        /// Written as the first line of the generated summary paragraph.
        /// </summary>
        private const string SummaryGreeting = "Greetings Adventurers,";
        /// <summary>
        /// ApplyPatchSummary finds the summary paragraph by searching for this text. If the wording
        /// changes, paragraphs written with the old wording are no longer matched, and a second
        /// summary gets inserted at the top.
        /// </summary>
        private const string SummaryPrefix = "Here are the latest update details for TalviRo on ";
        /// <summary>
        /// Lets PublishProgress reset the bar to zero whenever the reported stage name changes, so
        /// each stage fills from the start.
        /// </summary>
        private string _lastPublishStage;

        /// <summary>
        /// Opens the editor for a brand-new note by passing no existing row.
        /// </summary>
        internal PatchNoteEditor()
            : this(null)
        {
        }

        /// <summary>
        /// Every field is seeded from the row before the Update* calls below run, because those
        /// methods read the controls' final state.
        /// </summary>
        internal PatchNoteEditor(AdminPatchNoteRow existing)
        {
            // Must run first: every named control used below is created by the XAML load.
            InitializeComponent();

            // The designed height has to fit the work area — otherwise the
            // header and the save footer fall below the fold on a small panel.
            var designed = Height;
            // Example: a designed height of 900 on a 768-pixel-high work area gives a window 768
            // high. A taller work area keeps the designed 900.
            var wa = SystemParameters.WorkArea;
            Height = Math.Min(designed, wa.Height);

            // Both are read-only after this, so the window's new-versus-edit mode never changes
            // while it is open.
            _existingId = existing?.Id;
            _isNew = existing == null;

            // The subtitle gives paste instructions only to new notes, because an edited note
            // already has content.
            TBTitleHeader.Text = _isNew ? "New patch note" : "Edit patch note";
            TBSubtitleHeader.Text = _isNew
                ? "Paste your Discord notes (Ctrl+V), or compose blocks: paragraphs, sections, images, galleries."
                : "Renders identically to what players see in PatchNotes.";

            // Ctrl+V into the title box: note-shaped clipboard text is imported
            // into the form instead of being pasted as raw text.
            DataObject.AddPastingHandler(TBTitle, TBTitle_Pasting);

            // Seed tag chips: preset rows, then any custom ones the note already has.
            var current = SplitTags(existing?.Tags);
            // A preset is pre-selected when the stored tags contain its name, ignoring case.
            // Example: stored "hotfix, Balance" selects the Hotfix preset and adds "Balance" as a
            // selected custom chip by the loop below.
            foreach (var preset in _presetTags)
                _tags.Add(new TagChipModel { Name = preset.Name, Tone = preset.Tone, IsCustom = false, Selected = current.Contains(preset.Name, StringComparer.OrdinalIgnoreCase) });
            // A stored tag matching no preset becomes a neutral custom chip. Preset matches are
            // skipped here so they do not appear twice.
            foreach (var t in current)
                if (!_presetTags.Any(p => string.Equals(p.Name, t, StringComparison.OrdinalIgnoreCase)))
                    _tags.Add(new TagChipModel { Name = t, Tone = "neutral", IsCustom = true, Selected = true });
            // Builds the toggle buttons from _tags, so it must come after both seeding loops.
            RebuildTagStrip();

            // Seed the fields from the existing row, if any.
            if (existing == null)
            {
                // A new note starts as an unpublished, unpinned draft dated today in UTC.
                DPDate.SelectedDate = DateTime.UtcNow.Date;
                CBPublished.IsChecked = false;     // the checkbox IS the published flag, nothing else
                CBPinned.IsChecked = false;
            }
            else
            {
                TBTitle.Text = existing.Title ?? string.Empty;
                TBSummary.Text = existing.Summary ?? string.Empty;
                // The stored timestamp is shown as a local calendar date. Save does the reverse:
                // it treats the picked date as local midnight and converts that to UTC.
                DPDate.SelectedDate = existing.PublishedAt.ToLocalTime().Date;
                CBPublished.IsChecked = existing.IsPublished;
                CBPinned.IsChecked = existing.Pinned;
                // Handles block JSON, a JSON string and legacy plain text alike. It fills _blocks
                // but builds no UI.
                SeedBlocksFromBodyString(existing.Body);
            }

            // These refresh calls run after seeding so every label, pill and preview reflects the
            // loaded values. RebuildBlockList turns _blocks into editors.
            UpdatePublishedRow();
            UpdatePinnedRow();
            UpdateSummaryCounter();
            UpdatePlaceholders();
            UpdateHeaderPills();
            UpdateSaveLabel();
            RebuildBlockList();
            UpdatePreview();

            // Runs last, because AutoPlanAsync may insert a summary paragraph into _blocks and
            // rebuild the list. That must happen after the body has been seeded.
            InitPublishPanel();

            // Focus and select-all wait for Loaded, since a control can only take focus once it is
            // in the visual tree. Selecting an existing title lets typing replace it.
            Loaded += (_, __) =>
            {
                TBTitle.Focus();
                if (!string.IsNullOrEmpty(TBTitle.Text)) TBTitle.SelectAll();
            };
        }

        /// <summary>
        /// Lets the custom header area move the window.
        /// </summary>
        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
            => VisualTreeUtil.TitleBarDrag(this, e);

        // ===== Keyboard =====
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // Escape closes with DialogResult false, the same as the Cancel button.
            if (e.Key == Key.Escape) { DialogResult = false; Close(); e.Handled = true; return; }
            // Ctrl+Enter goes through BtnSave_Click, so its IsEnabled guard also stops a keyboard
            // save while a publish is running.
            if (e.Key == Key.Return && (Keyboard.Modifiers & ModifierKeys.Control) != 0)
            {
                BtnSave_Click(this, new RoutedEventArgs());
                e.Handled = true;
                return;
            }
            // Ctrl+V anywhere outside a TextBox: if clipboard is note-shaped
            // (markdown), import it into title+body.
            if (e.Key == Key.V && (Keyboard.Modifiers & ModifierKeys.Control) != 0
                && !(Keyboard.FocusedElement is System.Windows.Controls.Primitives.TextBoxBase))
            {
                // Only reached when focus is outside any text box. Text boxes keep their normal
                // Ctrl+V, and the title box is covered by TBTitle_Pasting. If the clipboard is not
                // note-shaped the key is left unhandled.
                var clip = ClipboardText();
                if (PatchNoteText.LooksLikeNote(clip))
                {
                    PasteNote(clip);
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Attached in the constructor with DataObject.AddPastingHandler. It sees the data before
        /// the title box inserts it.
        /// </summary>
        private void TBTitle_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            // If pasted text is a markdown patch note, import it into the form
            // instead of dumping the raw text into the title.
            var text = e.DataObject.GetData(DataFormats.UnicodeText) as string;
            // Ordinary text, or a non-text clipboard that yields null, falls through to the normal
            // paste into the title.
            if (!PatchNoteText.LooksLikeNote(text)) return;

            // Cancel the default paste — our import does an explicit insert.
            e.CancelCommand();
            // The import is queued on the dispatcher so it runs after the pasting event returns.
            // It then overwrites TBTitle.Text outside the paste operation.
            Dispatcher.BeginInvoke(new Action(() => PasteNote(text)));
        }

        /// <summary>
        /// Same import as Ctrl+V. An empty or non-note clipboard ends in the footer hint shown by
        /// PasteNote.
        /// </summary>
        private void BtnPasteNote_Click(object sender, RoutedEventArgs e)
            => PasteNote(ClipboardText());

        private static string ClipboardText()
        {
            // Clipboard calls can throw while another process holds the clipboard. Any failure is
            // reported as null, which callers treat as "nothing to paste".
            try { return Clipboard.ContainsText() ? Clipboard.GetText() : null; }
            catch { return null; }
        }

        /// <summary>Fills title/date/summary and the block list from pasted
        /// markdown notes. Replaces the title and date only when the imported
        /// values are non-empty, and the summary only when it is still empty;
        /// the block list is always replaced.</summary>
        private void PasteNote(string text)
        {
            // A null or unrecognised clipboard shows guidance and changes nothing.
            if (!PatchNoteText.LooksLikeNote(text))
            {
                ShowFooterError("Copy the patch notes first (# title, ## sections, - bullets), then Paste notes.");
                return;
            }

            // Confirm before wiping out in-progress blocks. Empty doc → no prompt.
            if (_blocks.Count > 0)
            {
                // Example: one block reads "Replace the 1 block…", three read "Replace the 3
                // blocks…". Any answer but Yes leaves the form untouched.
                var msg = $"Replace the {_blocks.Count} block{(_blocks.Count == 1 ? "" : "s")} already in this note?";
                if (ThemedDialog.Show(this, msg, "Paste notes",
                        MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            }

            // The import gives title, date, summary, a block-JSON body and the section and bullet
            // counts shown in the footer.
            var imp = PatchNoteText.FromMarkdown(text);
            if (!string.IsNullOrEmpty(imp.Title)) TBTitle.Text = imp.Title;
            if (imp.Date != null) DPDate.SelectedDate = imp.Date;
            // An existing summary is kept. Only an empty or whitespace summary takes the imported
            // one.
            if (string.IsNullOrWhiteSpace(TBSummary.Text)) TBSummary.Text = imp.Summary;
            // The imported body goes through the same loader as a stored body, so it takes the
            // same JSON-to-block path.
            SeedBlocksFromBodyString(imp.BodyJson);
            RebuildBlockList();
            UpdatePreview();
            // Example: 3 sections and 1 bullet read "Pasted 3 sections, 1 bullet."
            TBFooterStatus.Text = $"Pasted {imp.Sections} section{(imp.Sections == 1 ? "" : "s")}, "
                                + $"{imp.Bullets} bullet{(imp.Bullets == 1 ? "" : "s")}.";
            TBFooterStatus.Foreground = (Brush)FindResource("Text4");
        }

        /// <summary>
        /// Title edits toggle the placeholder and refresh the preview title on each keystroke.
        /// </summary>
        private void TBTitle_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdatePlaceholders();
            UpdatePreview();
        }

        /// <summary>
        /// Summary edits refresh the length counter and the preview text on each keystroke.
        /// </summary>
        private void TBSummary_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateSummaryCounter();
            UpdatePreview();
        }

        /// <summary>
        /// The preview shows the picked date, or today's UTC date when none is picked.
        /// </summary>
        private void DPDate_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
            => UpdatePreview();

        /// <summary>
        /// Each placeholder shows only while its box is empty. It is recalculated here because a
        /// TextBlock over a TextBox does not track the text by itself.
        /// </summary>
        private void UpdatePlaceholders()
        {
            TBTitlePlaceholder.Visibility = string.IsNullOrEmpty(TBTitle.Text) ? Visibility.Visible : Visibility.Collapsed;
            TBCustomTagPlaceholder.Visibility = string.IsNullOrEmpty(TBCustomTag.Text) ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// The 150-character limit is only signalled by colour; longer text is still saved.
        /// Example: 130 characters shows "130/150" in amber, 151 shows red, 120 or fewer stays
        /// neutral.
        /// </summary>
        private void UpdateSummaryCounter()
        {
            int n = (TBSummary.Text ?? string.Empty).Length;
            TBSummaryCounter.Text = n + "/150";
            if (n > 150)
                TBSummaryCounter.Foreground = (Brush)FindResource("RedBrush");
            else if (n > 120)
                TBSummaryCounter.Foreground = (Brush)FindResource("AmberBright");
            else
                TBSummaryCounter.Foreground = (Brush)FindResource("Text5");
        }

        // ===== Publish / pin toggles =====
        // The row handlers exist so the hit target matches the row perimeter —
        // a click on the row toggles the inner checkbox. A click on the
        // checkbox itself is skipped so it doesn't double-fire.
        private void CBPublished_Click(object sender, RoutedEventArgs e)
        {
            // Refreshes the row, the header pill, the save label and the preview card, all of
            // which depend on the published flag.
            UpdatePublishedRow();
            UpdateHeaderPills();
            UpdateSaveLabel();
            UpdatePreview();
        }

        /// <summary>
        /// Pinning changes no save wording, so the save label is not refreshed here.
        /// </summary>
        private void CBPinned_Click(object sender, RoutedEventArgs e)
        {
            UpdatePinnedRow();
            UpdateHeaderPills();
            UpdatePreview();
        }

        /// <summary>
        /// A click whose source is the checkbox returns early: the checkbox has already toggled
        /// itself and raised its own Click.
        /// </summary>
        private void BRowPublished_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.OriginalSource is CheckBox) return; // checkbox handles its own click
            // Setting IsChecked in code raises no Click, so the handler is called by hand right
            // after. This keeps row clicks and checkbox clicks on the same refresh path.
            CBPublished.IsChecked = !CBPublished.IsChecked;
            CBPublished_Click(sender, e);
            e.Handled = true;
        }

        /// <summary>
        /// Same row-to-checkbox relay as the published row, for the pin flag.
        /// </summary>
        private void BRowPinned_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.OriginalSource is CheckBox) return;
            CBPinned.IsChecked = !CBPinned.IsChecked;
            CBPinned_Click(sender, e);
            e.Handled = true;
        }

        private void UpdatePublishedRow()
        {
            // An indeterminate (null) checkbox counts as off, the same as false.
            bool on = CBPublished.IsChecked == true;
            TBPublishedTitle.Text = on ? "Published" : "Draft";
            TBPublishedSub.Text = on
                ? "Visible on every launcher home feed now."
                : "Hidden from players; visible only to admins.";
            // The brushes come from FindResource, so they are fixed at this call and refreshed
            // only by the next UpdatePublishedRow.
            if (on)
            {
                BRowPublished.Background = (Brush)FindResource("PnGreen0D");
                BRowPublished.BorderBrush = (Brush)FindResource("PnGreen33");
                PPublishedIconRight.Stroke = (Brush)FindResource("GreenBright");
            }
            else
            {
                BRowPublished.Background = (Brush)FindResource("Panel2");
                BRowPublished.BorderBrush = (Brush)FindResource("StrokeBrush");
                PPublishedIconRight.Stroke = (Brush)FindResource("Text5");
            }
        }

        /// <summary>
        /// Mirrors UpdatePublishedRow in gold for the pin flag.
        /// </summary>
        private void UpdatePinnedRow()
        {
            bool on = CBPinned.IsChecked == true;
            TBPinnedTitle.Text = on ? "Pinned to top" : "Not pinned";
            TBPinnedSub.Text = on
                ? "Sorts above date-ordered notes on the home feed."
                : "Sorts by publish date.";
            if (on)
            {
                BRowPinned.Background = (Brush)FindResource("GoldSoft");
                BRowPinned.BorderBrush = (Brush)FindResource("Gold55");
                PPinnedIconRight.Stroke = (Brush)FindResource("GoldBrush");
            }
            else
            {
                BRowPinned.Background = (Brush)FindResource("Panel2");
                BRowPinned.BorderBrush = (Brush)FindResource("StrokeBrush");
                PPinnedIconRight.Stroke = (Brush)FindResource("Text5");
            }
        }

        /// <summary>
        /// Called whenever the published or pinned flag changes.
        /// </summary>
        private void UpdateHeaderPills()
        {
            // Prototype/[modal-patchnoteedit]: the published pill only shows on
            // EDIT (a brand-new note has no status worth advertising).
            if (_isNew)
            {
                PillPublished.Visibility = Visibility.Collapsed;
            }
            else
            {
                PillPublished.Visibility = Visibility.Visible;
                bool on = CBPublished.IsChecked == true;
                // The pill's Tag is set to "green" or cleared on each call. SetResourceReference
                // keeps the background and border tied to the resource keys; the other brushes are
                // looked up once per call.
                PillPublished.Tag = on ? "green" : null;
                PillPublished.SetResourceReference(Border.BackgroundProperty, on ? "GreenSoft" : "White04");
                PillPublished.SetResourceReference(Border.BorderBrushProperty, on ? "Green55" : "StrokeSoft");
                TBPillPublished.Text = on ? "Published" : "Draft";
                TBPillPublished.Foreground = on ? (Brush)FindResource("GreenBright") : (Brush)FindResource("Text4");
                PPublishedIcon.Stroke = on ? (Brush)FindResource("GreenBright") : (Brush)FindResource("Text4");
                PPublishedIcon.Data = on ? (Geometry)FindResource("PnCheckPath") : (Geometry)FindResource("PnBanGlyph");
            }

            // The pinned header pill appears for new and existing notes alike, unlike the
            // published pill.
            PillPinnedHeader.Visibility = CBPinned.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        }

        // ===== Tag chips =====
        // Prototype/[modal-patchnoteedit]: rendered as toggle chips, not a
        // ComboBox. Preset tags carry a tone class; custom tags show a `*`
        // suffix. Chips use the launcher's PnTagChip style.
        private void UpdateSaveLabel()
        {
            // CBPushClient_Click also writes this label, so whichever of the two ran last decides
            // the wording.
            if (_isNew)
                TBSaveLabel.Text = CBPublished.IsChecked == true ? "Publish" : "Save draft";
            else
                TBSaveLabel.Text = "Save changes";
        }

        /// <summary>
        /// Clears and recreates every chip from _tags. Callers run it after adding a tag so the new
        /// chip appears in list order.
        /// </summary>
        private void RebuildTagStrip()
        {
            WPTags.Children.Clear();
            foreach (var t in _tags)
            {
                var chip = new System.Windows.Controls.Primitives.ToggleButton
                {
                    Style = (Style)FindResource("PnTagChip"),
                    Content = t.IsCustom ? t.Name + " *" : t.Name,
                    Tag = t.Tone,
                    IsChecked = t.Selected,
                    Margin = new Thickness(0, 0, 4, 4),
                    ToolTip = t.IsCustom ? "Custom tag (not in preset list)" : null,
                };
                // Each chip keeps its own model reference, so a click updates only that tag's
                // Selected flag.
                var captured = t;
                // A chip click updates the preview but does not rebuild the strip; the toggle
                // button already shows its new state.
                chip.Click += (_, __) => { captured.Selected = chip.IsChecked == true; UpdatePreview(); };
                WPTags.Children.Add(chip);
            }
        }

        /// <summary>Enter in the custom-tag box adds it as a selected chip.</summary>
        private void TBCustomTag_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Only Enter acts. It is marked handled even when the box is empty, so the key never
            // reaches other handlers.
            if (e.Key != Key.Return) return;
            e.Handled = true;

            string raw = (TBCustomTag.Text ?? string.Empty).Trim();
            if (raw.Length == 0) return;

            // The match ignores case. Example: typing "hotfix" selects the existing Hotfix preset
            // instead of adding a duplicate custom chip.
            var existing = _tags.FirstOrDefault(t => string.Equals(t.Name, raw, StringComparison.OrdinalIgnoreCase));
            if (existing != null) existing.Selected = true;
            else _tags.Add(new TagChipModel { Name = raw, Tone = "neutral", IsCustom = true, Selected = true });

            TBCustomTag.Clear();
            UpdatePlaceholders();
            RebuildTagStrip();
            UpdatePreview();
        }

        /// <summary>
        /// Lazy query over _tags. Each enumeration reads the current Selected flags, so callers see
        /// live state.
        /// </summary>
        private IEnumerable<TagChipModel> SelectedTags() => _tags.Where(t => t.Selected);

        // ===== Live preview =====
        private void UpdatePreview()
        {
            // An empty or whitespace title shows an italic placeholder in the preview. Save
            // rejects such a title.
            string title = (TBTitle.Text ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(title))
            {
                TBPreviewTitle.Text = "Untitled patch note";
                TBPreviewTitle.Foreground = (Brush)FindResource("Text5");
                TBPreviewTitle.FontStyle = FontStyles.Italic;
            }
            else
            {
                TBPreviewTitle.Text = title;
                TBPreviewTitle.Foreground = (Brush)FindResource("TextMain");
                TBPreviewTitle.FontStyle = FontStyles.Normal;
            }

            // Falls back to today's UTC date when the picker is cleared, the same fallback Save
            // uses.
            DateTime d = DPDate.SelectedDate ?? DateTime.UtcNow.Date;
            // This format uses the current culture's month names, so the preview may differ from
            // the invariant-culture summary date.
            TBPreviewDate.Text = d.ToString("MMM dd, yyyy");

            WPPreviewTags.Children.Clear();
            // At most four tag pills are shown. Example: six selected tags give four pills and a
            // "+2 more" pill.
            foreach (var t in SelectedTags().Take(4).ToList())
                WPPreviewTags.Children.Add(BuildPreviewPill(t.Name, t.Tone));
            int selectedCount = SelectedTags().Count();
            if (selectedCount > 4)
            {
                var more = new Border
                {
                    Background = (Brush)FindResource("White04"),
                    BorderBrush = (Brush)FindResource("StrokeSoft"),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(3),
                    Padding = new Thickness(5, 1, 5, 1),
                    Margin = new Thickness(0, 0, 4, 4),
                    Child = new TextBlock
                    {
                        Text = "+" + (selectedCount - 4) + " more",
                        Foreground = (Brush)FindResource("Text5"),
                        FontSize = 9, FontWeight = FontWeights.Bold,
                    },
                };
                WPPreviewTags.Children.Add(more);
            }

            // The summary line is hidden when it is blank after trimming.
            string summary = (TBSummary.Text ?? string.Empty).Trim();
            TBPreviewSummary.Text = summary;
            TBPreviewSummary.Visibility = string.IsNullOrEmpty(summary) ? Visibility.Collapsed : Visibility.Visible;

            // Status-aware card preview — a Draft fades out, a Pinned post
            // takes the gold ribbon.
            bool isDraft = CBPublished.IsChecked != true;
            // A draft gets a Draft pill and slight transparency so it reads differently from a
            // published card.
            BPreviewDraftPill.Visibility = isDraft ? Visibility.Visible : Visibility.Collapsed;
            BPreview.Opacity = isDraft ? 0.85 : 1.0;

            bool isPinned = CBPinned.IsChecked == true;
            // Pinned notes get the ribbon and a gold border; others get the standard stroke.
            BPreviewPinnedRibbon.Visibility = isPinned ? Visibility.Visible : Visibility.Collapsed;
            BPreview.BorderBrush = isPinned
                ? (Brush)FindResource("Gold55")
                : (Brush)FindResource("StrokeBrush");
        }

        /// <summary>
        /// The tone picks three resource keys. Tones outside the switch, such as "neutral" for
        /// custom tags, keep the white, soft-stroke defaults.
        /// </summary>
        private FrameworkElement BuildPreviewPill(string name, string tone)
        {
            string bgKey = "White04", borderKey = "StrokeSoft", fgKey = "Text3";
            switch (tone)
            {
                case "gold":  bgKey = "GoldSoft";   borderKey = "Gold55";   fgKey = "GoldBrush";   break;
                case "red":   bgKey = "RedSoft";    borderKey = "Red55";    fgKey = "RedBrush";    break;
                case "amber": bgKey = "AmberSoft";  borderKey = "Amber55";  fgKey = "AmberBright"; break;
                case "green": bgKey = "GreenSoft";  borderKey = "Green55";  fgKey = "GreenBright"; break;
                case "steel": bgKey = "SteelSoft";  borderKey = "Silver55"; fgKey = "SteelBrush";  break;
                case "purple":bgKey = "PnPurpleSoft"; borderKey = "PnPurple55"; fgKey = "PnPurpleBrush"; break;
                default: break;
            }
            return new Border
            {
                Background = (Brush)FindResource(bgKey),
                BorderBrush = (Brush)FindResource(borderKey),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(5, 1, 5, 1),
                Margin = new Thickness(0, 0, 4, 4),
                Child = new TextBlock
                {
                    Text = name,
                    Foreground = (Brush)FindResource(fgKey),
                    FontSize = 9,
                    FontWeight = FontWeights.Bold,
                },
            };
        }

        // ===== Block list =====
        private void SeedBlocksFromBodyString(string body)
        {
            // The list is cleared first, so a null or empty body leaves a note with no blocks.
            _blocks.Clear();
            if (string.IsNullOrEmpty(body)) return;

            JToken parsed;
            // Text that is not valid JSON is old plain prose. It becomes one paragraph holding the
            // whole text.
            try { parsed = JToken.Parse(body); }
            catch
            {
                // Legacy plain text — single paragraph block
                _blocks.Add(new ParaBlockModel { Text = body });
                return;
            }

            // A body that is a JSON string becomes one paragraph of the decoded text, unless the
            // decoded text is empty.
            if (parsed.Type == JTokenType.String)
            {
                string s = parsed.Value<string>() ?? string.Empty;
                if (s.Length > 0) _blocks.Add(new ParaBlockModel { Text = s });
                return;
            }
            // Any other JSON shape, such as a number or an object, keeps the raw body text as one
            // paragraph so nothing is lost.
            if (parsed.Type != JTokenType.Array)
            {
                _blocks.Add(new ParaBlockModel { Text = body });
                return;
            }

            foreach (var el in (JArray)parsed)
            {
                // Array entries that are not objects are skipped. Objects whose kind matches no
                // case also add nothing, so such entries are not written back by the next save.
                if (el.Type != JTokenType.Object) continue;
                var obj = (JObject)el;
                // Kind matching ignores case, so "Para" and "PARAGRAPH" both load as paragraphs.
                string kind = ((string)obj["kind"] ?? string.Empty).ToLowerInvariant();
                switch (kind)
                {
                    case "para":
                    case "paragraph":
                        _blocks.Add(new ParaBlockModel { Text = (string)obj["text"] ?? string.Empty });
                        break;

                    case "section":
                        var s = new SectionBlockModel
                        {
                            Title = (string)obj["title"] ?? string.Empty,
                            Text = (string)obj["text"] ?? string.Empty,
                            Items = new List<string>(),
                        };
                        // Items that are not an array are ignored, leaving the section with no
                        // bullets. Each item is taken as its JSON text.
                        if (obj["items"] is JArray arr)
                            foreach (var it in arr) s.Items.Add(it?.ToString() ?? string.Empty);
                        _blocks.Add(s);
                        break;

                    case "image":
                        _blocks.Add(new ImageBlockModel
                        {
                            Source = (string)obj["src"] ?? (string)obj["source"] ?? string.Empty,
                            Alt = (string)obj["alt"] ?? string.Empty,
                            Caption = (string)obj["caption"] ?? string.Empty,
                            AspectRatio = (string)obj["aspectRatio"] ?? "16/9",
                        });
                        break;

                    case "gallery":
                        var g = new GalleryBlockModel
                        {
                            Cols = (int?)obj["cols"] ?? 2,
                        };
                        if (g.Cols < 2) g.Cols = 2;
                        if (g.Cols > 4) g.Cols = 4;
                        if (obj["images"] is JArray imgs)
                            foreach (var ie in imgs)
                            {
                                if (ie.Type != JTokenType.Object) continue;
                                var io = (JObject)ie;
                                g.Images.Add(new ImageBlockModel
                                {
                                    Source = (string)io["src"] ?? (string)io["source"] ?? string.Empty,
                                    Alt = (string)io["alt"] ?? string.Empty,
                                    Caption = (string)io["caption"] ?? string.Empty,
                                    AspectRatio = (string)io["aspectRatio"] ?? "4/3",
                                });
                            }
                        _blocks.Add(g);
                        break;
                }
            }
        }

        /// <summary>
        /// With n blocks the panel gets 2n+1 children: an insert bar before each block plus one
        /// trailing bar. Bar i inserts before block i, and bar n appends.
        /// </summary>
        private void RebuildBlockList()
        {
            SPBlocks.Children.Clear();
            TBBlockCount.Text = _blocks.Count + " block" + (_blocks.Count == 1 ? "" : "s");

            // An empty note gets the drop-zone card instead of bars. That card is the only place
            // the body-level file drop is wired.
            if (_blocks.Count == 0)
            {
                SPBlocks.Children.Add(BuildEmptyState());
                return;
            }

            for (int i = 0; i < _blocks.Count; i++)
            {
                SPBlocks.Children.Add(BuildInsertBar(i));
                SPBlocks.Children.Add(BuildBlockShell(_blocks[i], i));
            }
            SPBlocks.Children.Add(BuildInsertBar(_blocks.Count));
        }

        /// <summary>
        /// Every action here inserts at index 0, which is the end of an empty list.
        /// </summary>
        private FrameworkElement BuildEmptyState()
        {
            // Prototype/[modal-patchnoteedit]: drop zone with paste /
            // ¶ Paragraph / § Section / ✦ Image / ▦ Gallery actions side by side.
            var card = new Border
            {
                Background = (Brush)FindResource("White02"),
                BorderBrush = (Brush)FindResource("StrokeBrush"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(20, 34, 20, 34),
                Margin = new Thickness(0, 4, 0, 0),
                AllowDrop = true,
            };
            // File drops on this card go to Body_Drop, which appends one image block per dropped
            // image file.
            card.DragEnter += Body_DragEnter;
            card.DragOver += Body_DragOver;
            card.DragLeave += Body_DragLeave;
            card.Drop += Body_Drop;

            var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
            stack.Children.Add(new Path
            {
                Data = (Geometry)FindResource("PnSectionGlyph"),
                Stroke = (Brush)FindResource("Text5"),
                StrokeThickness = 1.6,
                StrokeStartLineCap = PenLineCap.Round,
                Width = 22, Height = 22,
                Stretch = Stretch.Uniform,
                HorizontalAlignment = HorizontalAlignment.Center,
            });
            stack.Children.Add(new TextBlock
            {
                Text = "This note has no body yet.",
                Foreground = (Brush)FindResource("Text4"),
                FontSize = 12,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 8, 0, 6),
            });
            stack.Children.Add(new TextBlock
            {
                Text = "Paste your notes, drop image files here, or pick a block kind below.",
                Foreground = (Brush)FindResource("Text5"),
                FontSize = 11,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 12),
            });

            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            // Runs the same import as the Paste notes button, including its confirmation.
            row.Children.Add(BuildAddKindButton("Paste notes", () => PasteNote(ClipboardText())));
            row.Children.Add(BuildAddKindButton("¶ Paragraph", () => InsertBlock(0, new ParaBlockModel())));
            row.Children.Add(BuildAddKindButton("§ Section", () => InsertBlock(0, new SectionBlockModel())));
            row.Children.Add(BuildAddKindButton("✦ Image", () => InsertBlock(0, new ImageBlockModel())));
            row.Children.Add(BuildAddKindButton("▦ Gallery", () => InsertBlock(0, new GalleryBlockModel())));
            stack.Children.Add(row);

            card.Child = stack;
            return card;
        }

        /// <summary>
        /// The click handler only invokes the supplied action, so each caller decides what a click
        /// does.
        /// </summary>
        private Button BuildAddKindButton(string label, Action onClick)
        {
            var btn = new Button
            {
                Style = (Style)FindResource("PnDashedAddBtn"),
                Content = label,
                Height = 30,
                Padding = new Thickness(12, 5, 12, 5),
                Margin = new Thickness(4, 0, 4, 0),
            };
            btn.Click += (_, __) => onClick();
            return btn;
        }

        /// <summary>
        /// Index is fixed when the bar is built. This holds because every insert, move and delete
        /// rebuilds all bars through RebuildBlockList.
        /// </summary>
        private FrameworkElement BuildInsertBar(int index)
        {
            var grid = new Grid { Margin = new Thickness(0, 6, 0, 6) };
            var collapsed = new Button
            {
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand,
                Padding = new Thickness(0),
                Height = 22,
                Focusable = false,
                Opacity = 0.45,
            };
            // The template draws a thin rule with the label centred on it. The label's
            // card-coloured background hides the rule behind the text.
            var btnTpl = new ControlTemplate(typeof(Button));
            var bd = new FrameworkElementFactory(typeof(Border));
            bd.SetValue(Border.BackgroundProperty, Brushes.Transparent);
            var innerGrid = new FrameworkElementFactory(typeof(Grid));
            var line = new FrameworkElementFactory(typeof(Rectangle));
            line.SetValue(Rectangle.HeightProperty, 1.0);
            line.SetValue(Shape.FillProperty, (Brush)FindResource("StrokeSoft"));
            line.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            innerGrid.AppendChild(line);
            var label = new FrameworkElementFactory(typeof(TextBlock));
            label.SetValue(TextBlock.TextProperty, "+ Insert block");
            label.SetValue(TextBlock.ForegroundProperty, (Brush)FindResource("Text5"));
            label.SetValue(TextBlock.FontFamilyProperty, FindResource("FontMono"));
            label.SetValue(TextBlock.FontSizeProperty, 10.0);
            label.SetValue(TextBlock.FontWeightProperty, FontWeights.Bold);
            label.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
            label.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            // This background must match the card colour; otherwise the rule would show through
            // the label.
            label.SetValue(TextBlock.BackgroundProperty, (Brush)FindResource("CardBgBrush"));
            label.SetValue(TextBlock.PaddingProperty, new Thickness(10, 0, 10, 0));
            innerGrid.AppendChild(label);
            bd.AppendChild(innerGrid);
            btnTpl.VisualTree = bd;
            collapsed.Template = btnTpl;

            // Expanded: row of inline kind buttons + cancel
            var expanded = new Border
            {
                Background = (Brush)FindResource("White02"),
                BorderBrush = (Brush)FindResource("StrokeBrush"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(8, 6, 8, 6),
                Visibility = Visibility.Collapsed,
            };
            var expRow = new StackPanel { Orientation = Orientation.Horizontal };
            expRow.Children.Add(new TextBlock
            {
                Text = "ADD",
                Foreground = (Brush)FindResource("Text4"),
                FontSize = 10, FontWeight = FontWeights.Bold,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(2, 0, 10, 0),
            });
            // Each picker inserts at this bar's position. The new block's editor appears because
            // InsertBlock rebuilds the list.
            expRow.Children.Add(BuildKindPickerButton("¶ Paragraph", "Plain prose", () => InsertBlock(index, new ParaBlockModel())));
            expRow.Children.Add(BuildKindPickerButton("§ Section",   "Heading + bullet list", () => InsertBlock(index, new SectionBlockModel())));
            expRow.Children.Add(BuildKindPickerButton("✦ Image",     "Single screenshot", () => InsertBlock(index, new ImageBlockModel())));
            // A gallery from the picker starts with two empty cells, matching its two-column
            // default. The empty-state button starts it with none.
            expRow.Children.Add(BuildKindPickerButton("▦ Gallery",   "Grid of screenshots", () => InsertBlock(index,
                new GalleryBlockModel { Images = new List<ImageBlockModel> { new ImageBlockModel(), new ImageBlockModel() } })));
            var cancel = new Button
            {
                Content = "×",
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Foreground = (Brush)FindResource("Text5"),
                Cursor = Cursors.Hand,
                FontSize = 14,
                Width = 22, Height = 22,
                Margin = new Thickness(8, 0, 0, 0),
                Focusable = false,
            };
            // Cancel only swaps visibility back. Nothing is inserted.
            cancel.Click += (_, __) => { expanded.Visibility = Visibility.Collapsed; collapsed.Visibility = Visibility.Visible; };
            expRow.Children.Add(cancel);
            expanded.Child = expRow;

            // The collapsed bar turns into the picker row in place. Both live in the same grid
            // cell and only one is visible.
            collapsed.Click += (_, __) =>
            {
                collapsed.Visibility = Visibility.Collapsed;
                expanded.Visibility = Visibility.Visible;
            };

            // Added to a single-cell grid, so the two states overlap in the same slot.
            grid.Children.Add(collapsed);
            grid.Children.Add(expanded);
            return grid;
        }

        /// <summary>
        /// A smaller dashed button with a tooltip, used in the insert-bar picker row.
        /// </summary>
        private Button BuildKindPickerButton(string label, string tooltip, Action onClick)
        {
            var btn = new Button
            {
                Style = (Style)FindResource("PnDashedAddBtn"),
                Content = label,
                ToolTip = tooltip,
                Margin = new Thickness(0, 0, 6, 0),
                Padding = new Thickness(10, 4, 10, 4),
                Height = 26,
            };
            btn.Click += (_, __) => onClick();
            return btn;
        }

        /// <summary>
        /// The shell references are stored on the block model, and each rebuild replaces them with
        /// the new elements.
        /// </summary>
        private FrameworkElement BuildBlockShell(BlockModel block, int index)
        {
            var shell = new Border
            {
                BorderBrush = (Brush)FindResource("StrokeSoft"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(14, 14, 14, 14),
                Margin = new Thickness(0, 0, 0, 0),
                Background = Brushes.Transparent,
            };
            // Hover-state via event handlers — a XAML style on every shell
            // would need a full Style/ControlTemplate for what is just a
            // background+border change on mouseover.
            block.Shell = shell;
            // Hover only recolours this shell's background and border. Leaving restores the
            // transparent resting state.
            shell.MouseEnter += (_, __) =>
            {
                shell.Background = (Brush)FindResource("White02");
                shell.BorderBrush = (Brush)FindResource("StrokeBrush");
            };
            shell.MouseLeave += (_, __) =>
            {
                shell.Background = Brushes.Transparent;
                shell.BorderBrush = (Brush)FindResource("StrokeSoft");
            };

            var outer = new Grid();
            outer.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // header
            outer.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // body

            // Header row: kind-chip (left) + ctl buttons (right).
            var hdr = new Grid();
            hdr.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            hdr.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            hdr.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            string kindLabel;
            Geometry kindGlyph;
            switch (block)
            {
                case ParaBlockModel _:
                    kindLabel = "¶ PARAGRAPH"; kindGlyph = (Geometry)FindResource("PnParagraphGlyph"); break;
                case SectionBlockModel _:
                    kindLabel = "§ SECTION"; kindGlyph = (Geometry)FindResource("PnSectionGlyph"); break;
                case ImageBlockModel _:
                    kindLabel = "✦ IMAGE"; kindGlyph = (Geometry)FindResource("PnImageGlyph"); break;
                case GalleryBlockModel _:
                    kindLabel = "▦ GALLERY"; kindGlyph = (Geometry)FindResource("PnGalleryGlyph"); break;
                default:
                    kindLabel = "BLOCK"; kindGlyph = (Geometry)FindResource("PnParagraphGlyph"); break;
            }

            var kindChip = new Border { Style = (Style)FindResource("PnKindChip") };
            var chipInner = new TextBlock
            {
                Text = kindLabel,
                Foreground = (Brush)FindResource("Text4"),
                FontFamily = (FontFamily)FindResource("FontMono"),
                FontSize = 9.5, FontWeight = FontWeights.Bold,
            };
            kindChip.Child = chipInner;
            Grid.SetColumn(kindChip, 0);
            hdr.Children.Add(kindChip);

            var ctlRow = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            // The move and delete actions capture the block, not the index. MoveBlock looks up the
            // current position, so a stale index can never move the wrong block.
            var upBtn = BuildBlockCtlButton((Geometry)FindResource("PnChevronU"), "Move up", () => MoveBlock(block, -1));
            var downBtn = BuildBlockCtlButton((Geometry)FindResource("PnChevronD"), "Move down", () => MoveBlock(block, +1));
            var trashBtn = BuildBlockCtlButton((Geometry)FindResource("PnTrashPath"), "Delete", () => DeleteBlock(block), danger: true);
            // First block cannot move up and last cannot move down. Example: with 3 blocks, block
            // 0 has only down enabled and block 2 only up.
            upBtn.IsEnabled = index > 0;
            downBtn.IsEnabled = index < _blocks.Count - 1;
            ctlRow.Children.Add(upBtn);
            ctlRow.Children.Add(downBtn);
            ctlRow.Children.Add(trashBtn);
            // The button references are kept on the model, replaced by the next rebuild.
            block.MoveUpBtn = upBtn;
            block.MoveDownBtn = downBtn;
            Grid.SetColumn(ctlRow, 2);
            hdr.Children.Add(ctlRow);

            Grid.SetRow(hdr, 0);
            outer.Children.Add(hdr);

            // Body: per-kind editor
            FrameworkElement editor;
            // Each kind gets its own editor. A block type outside these four shows a plain notice
            // and cannot be edited.
            switch (block)
            {
                case ParaBlockModel p:
                    editor = BuildParaEditor(p);
                    break;
                case SectionBlockModel s:
                    editor = BuildSectionEditor(s);
                    break;
                case ImageBlockModel im:
                    editor = BuildImageEditor(im, false);
                    break;
                case GalleryBlockModel g:
                    editor = BuildGalleryEditor(g);
                    break;
                default:
                    editor = new TextBlock { Text = "Unsupported block." };
                    break;
            }
            editor.Margin = new Thickness(0, 10, 0, 0);
            Grid.SetRow(editor, 1);
            outer.Children.Add(editor);

            shell.Child = outer;
            // This margin gives the gap between the shell and its neighbouring insert bars.
            shell.Margin = new Thickness(0, 6, 0, 6);
            return shell;
        }

        /// <summary>26×24 control button rendered against a ControlTemplate so
        /// hover/foreground state is handled by the template's Triggers instead
        /// of inline MouseEnter/Leave mutation.</summary>
        private Button BuildBlockCtlButton(Geometry data, string tip, Action onClick, bool danger = false)
        {
            // Returns a small square icon button; danger swaps the gold hover for red.
            var btn = new Button
            {
                Width = 26, Height = 24,
                Background = (Brush)FindResource("Panel2"),
                BorderBrush = (Brush)FindResource("StrokeBrush"),
                BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand,
                Margin = new Thickness(4, 0, 0, 0),
                Padding = new Thickness(0),
                Focusable = false,
                ToolTip = tip,
            };

            var tpl = new ControlTemplate(typeof(Button));
            var border = new FrameworkElementFactory(typeof(Border));
            border.Name = "bd";
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
            // The border binds to the button's own Background, BorderBrush and thickness, so the
            // values set on the button above are what it draws.
            border.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            border.SetBinding(Border.BorderBrushProperty, new System.Windows.Data.Binding("BorderBrush") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            border.SetBinding(Border.BorderThicknessProperty, new System.Windows.Data.Binding("BorderThickness") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            content.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
            border.AppendChild(content);
            tpl.VisualTree = border;

            // Setters that name "bd" change the template border. The Foreground setter changes the
            // button, and the glyph follows it through the stroke binding below.
            var trigger = new System.Windows.Trigger { Property = System.Windows.UIElement.IsMouseOverProperty, Value = true };
            if (danger)
            {
                trigger.Setters.Add(new Setter(Border.BackgroundProperty, (Brush)FindResource("RedSoft"), "bd"));
                trigger.Setters.Add(new Setter(Border.BorderBrushProperty, (Brush)FindResource("Red55"), "bd"));
                trigger.Setters.Add(new Setter(Control.ForegroundProperty, (Brush)FindResource("RedBrush")));
            }
            else
            {
                trigger.Setters.Add(new Setter(Border.BorderBrushProperty, (Brush)FindResource("Gold55"), "bd"));
                trigger.Setters.Add(new Setter(Control.ForegroundProperty, (Brush)FindResource("GoldBrush")));
            }
            tpl.Triggers.Add(trigger);

            // Disabled buttons, such as move-up on the first block, fade to 40% opacity.
            var disabledTrigger = new System.Windows.Trigger { Property = System.Windows.UIElement.IsEnabledProperty, Value = false };
            disabledTrigger.Setters.Add(new Setter(System.Windows.UIElement.OpacityProperty, 0.4));
            tpl.Triggers.Add(disabledTrigger);

            btn.Template = tpl;
            btn.Foreground = (Brush)FindResource("Text4");

            var path = new Path
            {
                Data = data,
                Stroke = (Brush)FindResource("Text4"),
                StrokeThickness = 1.7,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
                Width = 12, Height = 12,
                Stretch = Stretch.Uniform,
            };
            // The glyph's stroke is bound to the enclosing button's Foreground, so hover triggers
            // recolour it. The binding replaces the Stroke set in the initialiser.
            path.SetBinding(Shape.StrokeProperty, new System.Windows.Data.Binding("Foreground") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.FindAncestor, typeof(Button), 1) });
            btn.Content = path;

            btn.Click += (_, __) => onClick();
            return btn;
        }

        // ===== Block ops =====
        private void InsertBlock(int index, BlockModel block)
        {
            // Out-of-range indexes are clamped. Example: inserting at 7 into 3 blocks appends at
            // 3, and -1 inserts at 0.
            if (index < 0) index = 0;
            if (index > _blocks.Count) index = _blocks.Count;
            _blocks.Insert(index, block);
            RebuildBlockList();
            // Clears any footer error and restores the keyboard-hint text.
            UpdateFooterError(null);
        }

        /// <summary>
        /// Swaps the block with its neighbour. Example: [A, B, C] moving B by -1 gives [B, A, C]. A
        /// block not found, or a move past either end, changes nothing.
        /// </summary>
        private void MoveBlock(BlockModel block, int delta)
        {
            int idx = _blocks.IndexOf(block);
            int target = idx + delta;
            if (idx < 0 || target < 0 || target >= _blocks.Count) return;
            (_blocks[idx], _blocks[target]) = (_blocks[target], _blocks[idx]);
            RebuildBlockList();
        }

        /// <summary>
        /// Removes by reference with no confirmation, then redraws the list.
        /// </summary>
        private void DeleteBlock(BlockModel block)
        {
            _blocks.Remove(block);
            RebuildBlockList();
        }

        // ===== Editors per block kind =====
        private FrameworkElement BuildParaEditor(ParaBlockModel p)
        {
            // Every keystroke writes straight into the model, so SerializeBlocks never reads the
            // text box.
            var tb = new TextBox
            {
                Style = (Style)FindResource("PnTextarea"),
                Text = p.Text,
                MinHeight = 80,
                MaxHeight = 220,
            };
            tb.TextChanged += (_, __) => p.Text = tb.Text ?? string.Empty;

            var ph = new TextBlock
            {
                Text = "Plain prose — wraps as a paragraph in the launcher viewer.",
                IsHitTestVisible = false,
                Foreground = (Brush)FindResource("Text5"),
                FontSize = 12.5,
                FontStyle = FontStyles.Italic,
                Margin = new Thickness(14, 10, 14, 0),
                Visibility = string.IsNullOrEmpty(p.Text) ? Visibility.Visible : Visibility.Collapsed,
            };
            // The italic hint lies over the text box without catching clicks and hides once text
            // exists.
            tb.TextChanged += (_, __) => ph.Visibility = string.IsNullOrEmpty(tb.Text) ? Visibility.Visible : Visibility.Collapsed;

            // Box and hint share one grid cell, so the hint sits inside the text area.
            return new Grid { Children = { tb, ph } };
        }

        /// <summary>
        /// Heading, optional intro and bullets each write straight into the section model as they
        /// change.
        /// </summary>
        private FrameworkElement BuildSectionEditor(SectionBlockModel s)
        {
            var stack = new StackPanel();

            // Heading row
            var heading = new TextBox
            {
                Style = (Style)FindResource("PnField"),
                FontSize = 14, FontWeight = FontWeights.SemiBold,
                Text = s.Title,
            };
            heading.TextChanged += (_, __) => s.Title = heading.Text ?? string.Empty;
            stack.Children.Add(WithPlaceholder(heading, "Section heading"));

            // Intro line — hidden when empty; "+ Add intro" shows it.
            var intro = new TextBox
            {
                Style = (Style)FindResource("PnTextarea"),
                Text = s.Text, MinHeight = 44, MaxHeight = 160,
            };
            intro.TextChanged += (_, __) => s.Text = intro.Text ?? string.Empty;
            var introHost = WithPlaceholder(intro, "Intro line under the heading");
            introHost.Margin = new Thickness(0, 8, 0, 0);
            // An empty intro starts hidden, and the "+ Add intro" button is shown in its place. A
            // section with intro text shows the box and hides the button.
            introHost.Visibility = string.IsNullOrEmpty(s.Text) ? Visibility.Collapsed : Visibility.Visible;
            stack.Children.Add(introHost);

            // Bullets
            var bullets = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
            // Kept on the model so bullet rows can find their live position in the panel when
            // edited or deleted.
            s.BulletsPanel = bullets;
            for (int i = 0; i < s.Items.Count; i++)
                bullets.Children.Add(BuildBulletRow(s, i));
            stack.Children.Add(bullets);

            // Add bullet + Add intro buttons row
            var controlsRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
            var addBullet = new Button
            {
                Style = (Style)FindResource("PnDashedAddBtn"),
                Content = "+ Add bullet",
            };
            // Adding a bullet appends one row without rebuilding the whole list, so other editors
            // keep their focus and state.
            addBullet.Click += (_, __) =>
            {
                s.Items.Add(string.Empty);
                bullets.Children.Add(BuildBulletRow(s, s.Items.Count - 1));
            };
            controlsRow.Children.Add(addBullet);

            var addIntroBtn = new Button
            {
                Style = (Style)FindResource("PnDashedAddBtn"),
                Content = "+ Add intro",
                Margin = new Thickness(6, 0, 0, 0),
                Visibility = introHost.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible,
            };
            addIntroBtn.Click += (_, __) =>
            {
                introHost.Visibility = Visibility.Visible;
                addIntroBtn.Visibility = Visibility.Collapsed;
                intro.Focus();
            };
            controlsRow.Children.Add(addIntroBtn);

            stack.Children.Add(controlsRow);
            return stack;
        }

        /// <summary>
        /// Rows and Items stay index-aligned: each is only ever added at the end or removed at the
        /// same index together.
        /// </summary>
        private FrameworkElement BuildBulletRow(SectionBlockModel s, int index)
        {
            var row = new Grid { Margin = new Thickness(0, 4, 0, 0) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Gold dot bullet
            row.Children.Add(new System.Windows.Shapes.Ellipse
            {
                Width = 4, Height = 4,
                Fill = (Brush)FindResource("GoldBrush"),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 0),
            });

            var tb = new TextBox
            {
                Style = (Style)FindResource("PnField"),
                Height = 28,
                FontSize = 12,
                Text = s.Items[index],
            };
            tb.TextChanged += (_, __) =>
            {
                // The model index comes from the row's current place in the panel, not from the
                // build-time index. Example: after row 0 of 3 is deleted, the former row 2 sits at
                // 1 and writes Items[1].
                int cur = s.BulletsPanel.Children.IndexOf(row);
                if (cur >= 0 && cur < s.Items.Count)
                    s.Items[cur] = tb.Text ?? string.Empty;
            };
            Grid.SetColumn(tb, 1);
            row.Children.Add(tb);

            var del = new Button
            {
                Style = (Style)FindResource("PnDashedAddBtn"),
                Content = "×",
                Width = 28, Height = 28,
                Margin = new Thickness(4, 0, 0, 0),
                Padding = new Thickness(0),
            };
            // Deleting takes the row out of the panel and the item out of the model at the same
            // position.
            del.Click += (_, __) =>
            {
                int cur = s.BulletsPanel.Children.IndexOf(row);
                if (cur < 0) return;
                s.BulletsPanel.Children.RemoveAt(cur);
                // The count check guards against a row with no matching item, so RemoveAt is never
                // called past the end.
                if (cur < s.Items.Count) s.Items.RemoveAt(cur);
            };
            Grid.SetColumn(del, 2);
            row.Children.Add(del);

            return row;
        }

        /// <summary>
        /// compact is true for gallery cells. It leaves out the caption box; any caption already
        /// loaded is still saved.
        /// </summary>
        private FrameworkElement BuildImageEditor(ImageBlockModel im, bool compact)
        {
            var stack = new StackPanel();

            // Preview surface — click to browse, drop to upload.
            var preview = BuildImagePreview(im);
            stack.Children.Add(preview);

            var srcGrid = new Grid { Margin = new Thickness(0, 8, 0, 0) };
            srcGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            srcGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Monospaced and padded on the left; the spark glyph and placeholder below sit in that
            // padding.
            var srcTb = new TextBox
            {
                Style = (Style)FindResource("PnField"),
                Text = im.Source ?? string.Empty,
                // Left padding accommodates the inset spark glyph;
                // the placeholder text is offset to match below.
                Padding = new Thickness(30, 6, 10, 6),
                Height = 30,
                FontFamily = (FontFamily)FindResource("FontMono"),
                FontSize = 11.5,
            };
            // Each edit stores the source and retries the preview. A partial URL that is not
            // absolute yet leaves the preview as it was.
            srcTb.TextChanged += (_, __) =>
            {
                im.Source = srcTb.Text ?? string.Empty;
                LoadImageIntoPreview(im);
            };
            // Upload uses this reference to lock the box while bytes are sending and to write back
            // the returned URL.
            im.SourceTextBox = srcTb;

            var srcWithGlyph = new Grid();
            srcWithGlyph.Children.Add(srcTb);
            var spark = new Path
            {
                Data = (Geometry)FindResource("PnSparkPath"),
                Stroke = (Brush)FindResource("Text5"),
                StrokeThickness = 1.4,
                Width = 12, Height = 12,
                Stretch = Stretch.Uniform,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10, 0, 0, 0),
                IsHitTestVisible = false,
            };
            srcWithGlyph.Children.Add(spark);
            var srcPh = new TextBlock
            {
                Text = "https://… or click + UPLOAD",
                IsHitTestVisible = false,
                Foreground = (Brush)FindResource("Text5"),
                FontFamily = (FontFamily)FindResource("FontMono"),
                FontSize = 11.5, FontStyle = FontStyles.Italic,
                Margin = new Thickness(32, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Visibility = string.IsNullOrEmpty(im.Source) ? Visibility.Visible : Visibility.Collapsed,
            };
            // The URL placeholder follows the text box the same way as the other placeholders.
            srcTb.TextChanged += (_, __) => srcPh.Visibility = string.IsNullOrEmpty(srcTb.Text)
                ? Visibility.Visible : Visibility.Collapsed;
            srcWithGlyph.Children.Add(srcPh);

            Grid.SetColumn(srcWithGlyph, 0);
            srcGrid.Children.Add(srcWithGlyph);

            var upload = new Button
            {
                Style = (Style)FindResource("PnDashedAddBtn"),
                Content = "+ Upload",
                Margin = new Thickness(6, 0, 0, 0),
                Height = 30,
                Padding = new Thickness(10, 0, 10, 0),
            };
            // Opens a file picker and uploads the pick into this image. Cancelling the picker does
            // nothing.
            upload.Click += async (_, __) => await BrowseAndUploadAsync(im);
            Grid.SetColumn(upload, 1);
            srcGrid.Children.Add(upload);
            stack.Children.Add(srcGrid);

            // Alt text
            var altTb = new TextBox
            {
                Style = (Style)FindResource("PnField"),
                Height = 28,
                Margin = new Thickness(0, 6, 0, 0),
                Text = im.Alt ?? string.Empty,
            };
            // Alt text is saved as typed. An upload fills it from the file name only while it is
            // empty.
            altTb.TextChanged += (_, __) => im.Alt = altTb.Text ?? string.Empty;
            stack.Children.Add(WithPlaceholder(altTb, "Alt text — describe the image for accessibility"));

            // Caption — left out of the compact gallery cells.
            if (!compact)
            {
                var capTb = new TextBox
                {
                    Style = (Style)FindResource("PnField"),
                    Height = 28,
                    Margin = new Thickness(0, 6, 0, 0),
                    Text = im.Caption ?? string.Empty,
                };
                capTb.TextChanged += (_, __) => im.Caption = capTb.Text ?? string.Empty;
                stack.Children.Add(WithPlaceholder(capTb, "Caption (optional)"));
            }

            // Aspect ratio picker — five common chips.
            var aspectRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 8, 0, 0),
            };
            aspectRow.Children.Add(new TextBlock
            {
                Text = "ASPECT",
                Foreground = (Brush)FindResource("Text4"),
                FontSize = 10, FontWeight = FontWeights.Bold,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0),
            });
            var aspectButtons = new List<System.Windows.Controls.Primitives.ToggleButton>();
            // Five ratio chips. A stored ratio outside this list, such as "2/1", checks no chip
            // but is kept and saved unchanged.
            foreach (var ratio in new[] { "16/9", "4/3", "1/1", "3/2", "21/9" })
            {
                var chip = new System.Windows.Controls.Primitives.ToggleButton
                {
                    Style = (Style)FindResource("PnTagChip"),
                    Content = ratio,
                    FontFamily = (FontFamily)FindResource("FontMono"),
                    IsChecked = ratio == (im.AspectRatio ?? "16/9"),
                    Margin = new Thickness(0, 0, 4, 0),
                };
                aspectButtons.Add(chip);
                // The toggle buttons do not exclude each other, so the click clears the others by
                // hand. Clicking the active chip would toggle it off, so it is re-checked.
                chip.Click += (_, __) =>
                {
                    im.AspectRatio = ratio;
                    foreach (var b in aspectButtons) if (b != chip) b.IsChecked = false;
                    chip.IsChecked = true;
                    // Resizes the preview to the new ratio straight away.
                    UpdatePreviewHeight(im);
                };
                aspectRow.Children.Add(chip);
            }
            stack.Children.Add(aspectRow);

            // Load the initial image — falls through silently for empty /
            // unparseable URIs so re-opening a note with broken image URLs
            // doesn't crash the editor.
            LoadImageIntoPreview(im);

            return stack;
        }

        /// <summary>
        /// Builds the preview area for one image. It becomes the block's PreviewSurface, which
        /// upload and image loading draw into.
        /// </summary>
        private FrameworkElement BuildImagePreview(ImageBlockModel im)
        {
            var preview = new Border
            {
                Background = (Brush)FindResource("Panel2"),
                BorderBrush = (Brush)FindResource("StrokeBrush"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Cursor = Cursors.Hand,
                AllowDrop = true,
                ClipToBounds = true,
            };
            // Set before UpdatePreviewHeight, which returns early while the model has no surface.
            im.PreviewSurface = preview;
            UpdatePreviewHeight(im);

            var inner = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            inner.Children.Add(new Border
            {
                Width = 36, Height = 36,
                CornerRadius = new CornerRadius(6),
                Background = (Brush)FindResource("Panel2"),
                BorderBrush = (Brush)FindResource("StrokeBrush"),
                BorderThickness = new Thickness(1),
                HorizontalAlignment = HorizontalAlignment.Center,
                Child = new Path
                {
                    Data = (Geometry)FindResource("PnPlusPath"),
                    Stroke = (Brush)FindResource("Text4"),
                    StrokeThickness = 2.0,
                    StrokeStartLineCap = PenLineCap.Round,
                    Width = 14, Height = 14,
                    Stretch = Stretch.Uniform,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            });
            inner.Children.Add(new TextBlock
            {
                Text = "Drop image · or click to browse",
                Foreground = (Brush)FindResource("Text4"),
                FontSize = 11.5,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 6, 0, 2),
            });
            inner.Children.Add(new TextBlock
            {
                Text = "PNG · JPG · WebP · up to 8 MB",
                Foreground = (Brush)FindResource("Text5"),
                FontSize = 10.5,
                HorizontalAlignment = HorizontalAlignment.Center,
            });
            preview.Child = inner;

            preview.DragEnter += (_, e) =>
            {
                // Only file drops light the surface up and show the copy cursor. Other drag data
                // gets no highlight here.
                if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
                preview.Background = (Brush)FindResource("GoldSoft");
                preview.BorderBrush = (Brush)FindResource("GoldBrush");
                e.Effects = DragDropEffects.Copy;
                e.Handled = true;
            };
            preview.DragLeave += (_, __) =>
            {
                preview.Background = (Brush)FindResource("Panel2");
                preview.BorderBrush = (Brush)FindResource("StrokeBrush");
            };
            // Only the first image file among the dropped files is uploaded and the rest are
            // ignored. If none is an image, the error names the first file.
            preview.Drop += async (_, e) =>
            {
                preview.Background = (Brush)FindResource("Panel2");
                preview.BorderBrush = (Brush)FindResource("StrokeBrush");
                e.Handled = true;
                if (!(e.Data.GetData(DataFormats.FileDrop) is string[] files) || files.Length == 0) return;
                var first = files.FirstOrDefault(IsImageFile);
                if (first == null)
                {
                    ShowFooterError(System.IO.Path.GetFileName(files[0]) + " is not an image.");
                    return;
                }
                await UploadFileIntoBlockAsync(im, first);
            };
            // Clicks are ignored while an upload is running, so a second upload cannot start on
            // the same image.
            preview.MouseLeftButtonDown += async (_, e) =>
            {
                if (im.IsUploading) return;
                e.Handled = true;
                await BrowseAndUploadAsync(im);
            };

            return preview;
        }

        /// <summary>
        /// Height = width × h / w. Example: 16/9 at 800 px wide gives 450. Before layout, width
        /// reads 0, so 600 is used and gives 337.5.
        /// </summary>
        private void UpdatePreviewHeight(ImageBlockModel im)
        {
            if (im?.PreviewSurface == null) return;
            var (w, h) = ParseRatio(im.AspectRatio ?? "16/9");
            // Height tied to actual width → keeps aspect-ratio chips working
            // against a flexible-width parent instead of a Viewbox.
            im.PreviewSurface.Loaded += (_, __) => { Update(); };
            im.PreviewSurface.SizeChanged += (_, __) => { Update(); };
            Update();

            void Update()
            {
                double width = im.PreviewSurface.ActualWidth > 0 ? im.PreviewSurface.ActualWidth : 600;
                im.PreviewSurface.Height = width * h / w;
            }
        }

        /// <summary>
        /// Anything that is not two parts split by "/" gives 16/9. A bad or non-positive half falls
        /// back on its own. Examples: "4/3" gives (4, 3), "abc" gives (16, 9), "0/5" gives (16, 5).
        /// </summary>
        private static (double w, double h) ParseRatio(string r)
        {
            var parts = (r ?? "16/9").Split('/');
            if (parts.Length != 2) return (16, 9);
            if (!double.TryParse(parts[0], out var w)) w = 16;
            if (!double.TryParse(parts[1], out var h)) h = 9;
            if (w <= 0) w = 16;
            if (h <= 0) h = 9;
            return (w, h);
        }

        /// <summary>Loads im.Source into a WPF Image element. Local file paths
        /// and absolute URIs are handed to BitmapImage. Bad URIs leave the
        /// placeholder in place — never throws into the UI thread.</summary>
        private void LoadImageIntoPreview(ImageBlockModel im)
        {
            // A missing surface or a blank source leaves the current preview content as it is.
            if (im?.PreviewSurface == null) return;
            string src = im.Source;
            if (string.IsNullOrWhiteSpace(src)) return;
            try
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                // OnLoad reads the whole image when loading ends, so the picture does not depend
                // on the file or stream staying open.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                // An existing local path becomes a file URI. Otherwise only absolute URIs are
                // tried, and a relative string leaves the preview unchanged.
                if (File.Exists(src))
                    bmp.UriSource = new Uri(src, UriKind.Absolute);
                else if (Uri.TryCreate(src, UriKind.Absolute, out var uri))
                    bmp.UriSource = uri;
                else
                    return;
                bmp.EndInit();
                // Frozen, the bitmap is read-only and can be shared across threads. A bitmap
                // still downloading cannot be frozen and is used as it is.
                if (bmp.CanFreeze) bmp.Freeze();
                // The new Image replaces whatever the surface held before, including the
                // placeholder and any overlay grid built by ShowUploadOverlay.
                im.PreviewSurface.Child = new Image
                {
                    Source = bmp,
                    Stretch = Stretch.UniformToFill,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    VerticalAlignment = VerticalAlignment.Stretch,
                };
            }
            catch { /* leave placeholder */ }
        }

        /// <summary>
        /// The column chips, the add and upload buttons, and the cell grid all write to the same
        /// gallery model. BuildGalleryCells redraws the cells after each change.
        /// </summary>
        private FrameworkElement BuildGalleryEditor(GalleryBlockModel g)
        {
            var stack = new StackPanel();

            // Header row: COLS picker + Add image count
            var controls = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 0, 8),
            };
            // Kept on the model with the grid and count label so later redraws can reach them.
            g.ColumnsToolbar = controls;
            controls.Children.Add(new TextBlock
            {
                Text = "COLS",
                Foreground = (Brush)FindResource("Text4"),
                FontSize = 10, FontWeight = FontWeights.Bold,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0),
            });
            var colsButtons = new List<System.Windows.Controls.Primitives.ToggleButton>();
            // Offers only 2, 3 and 4, the same range the loader enforces.
            foreach (var c in new[] { 2, 3, 4 })
            {
                var chip = new System.Windows.Controls.Primitives.ToggleButton
                {
                    Style = (Style)FindResource("PnTagChip"),
                    Content = c.ToString(),
                    FontFamily = (FontFamily)FindResource("FontMono"),
                    IsChecked = c == g.Cols,
                    Margin = new Thickness(0, 0, 4, 0),
                };
                colsButtons.Add(chip);
                chip.Click += (_, __) =>
                {
                    g.Cols = c;
                    foreach (var b in colsButtons) if (b != chip) b.IsChecked = false;
                    chip.IsChecked = true;
                    // Changing columns redraws every cell, because cell positions depend on the
                    // column count.
                    BuildGalleryCells(g);
                };
                controls.Children.Add(chip);
            }

            var addCell = new Button
            {
                Style = (Style)FindResource("PnDashedAddBtn"),
                Content = "+ Add image",
                Margin = new Thickness(12, 0, 0, 0),
            };
            // Appends one empty cell and redraws the grid.
            addCell.Click += (_, __) =>
            {
                g.Images.Add(new ImageBlockModel());
                BuildGalleryCells(g);
            };
            controls.Children.Add(addCell);

            var multi = new Button
            {
                Style = (Style)FindResource("PnDashedAddBtn"),
                Content = "+ Upload many",
                Margin = new Thickness(6, 0, 0, 0),
            };
            // Picks several files; they fill empty cells first and then add new cells.
            multi.Click += async (_, __) => await BrowseManyIntoGalleryAsync(g);
            controls.Children.Add(multi);

            // Shows the cell count. BuildGalleryCells updates it on every redraw.
            g.ImagesCountText = new TextBlock
            {
                Foreground = (Brush)FindResource("Text5"),
                FontFamily = (FontFamily)FindResource("FontMono"),
                FontSize = 10.5,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 0, 0),
            };
            controls.Children.Add(g.ImagesCountText);

            stack.Children.Add(controls);

            // Cell grid — populated by BuildGalleryCells.
            var cellHost = new Border
            {
                AllowDrop = true,
                Background = Brushes.Transparent,
            };
            // Files dropped anywhere on the cell area go to the gallery rather than to a single
            // cell. A drop on a cell's own preview is handled by that cell first.
            cellHost.DragEnter += (_, e) =>
            {
                if (e.Data.GetDataPresent(DataFormats.FileDrop)) { e.Effects = DragDropEffects.Copy; e.Handled = true; }
            };
            cellHost.Drop += async (_, e) =>
            {
                e.Handled = true;
                // A drop carrying no file list is ignored.
                if (!(e.Data.GetData(DataFormats.FileDrop) is string[] files)) return;
                await DropMultiIntoGalleryAsync(g, files);
            };
            // The grid is created here, and BuildGalleryCells fills it.
            cellHost.Child = g.CellGrid = new Grid();
            stack.Children.Add(cellHost);

            BuildGalleryCells(g);
            return stack;
        }

        /// <summary>
        /// The grid shows at most 3 columns even when 4 are saved. Example: 5 images with cols 4
        /// give 3 columns and 2 rows, and image index 4 lands at row 1, column 1.
        /// </summary>
        private void BuildGalleryCells(GalleryBlockModel g)
        {
            g.CellGrid.Children.Clear();
            g.CellGrid.ColumnDefinitions.Clear();
            g.CellGrid.RowDefinitions.Clear();

            int cols = Math.Min(g.Cols, 3); // visible width caps at 3 columns
            if (cols < 1) cols = 1;
            for (int i = 0; i < cols; i++)
                g.CellGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // Rows round up, so a partly filled last row still gets a row. An empty gallery gets
            // no rows.
            int rows = (int)Math.Ceiling(g.Images.Count / (double)cols);
            for (int r = 0; r < rows; r++)
                g.CellGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            for (int i = 0; i < g.Images.Count; i++)
            {
                var cell = BuildGalleryCell(g, g.Images[i]);
                int r = i / cols;
                int c = i % cols;
                Grid.SetRow(cell, r);
                Grid.SetColumn(cell, c);
                // Margins are added only on the left and top of cells that are not in the first
                // column or row, so gaps appear only between cells.
                cell.Margin = new Thickness(c == 0 ? 0 : 6, r == 0 ? 0 : 6, 0, 0);
                g.CellGrid.Children.Add(cell);
            }
            // Example: one image reads "1 image", zero reads "0 images".
            g.ImagesCountText.Text = g.Images.Count.ToString() + " image" + (g.Images.Count == 1 ? "" : "s");
        }

        /// <summary>
        /// Wraps the compact image editor with a delete button in a bordered cell.
        /// </summary>
        private FrameworkElement BuildGalleryCell(GalleryBlockModel g, ImageBlockModel im)
        {
            var border = new Border
            {
                Background = (Brush)FindResource("White02"),
                BorderBrush = (Brush)FindResource("StrokeBrush"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(8),
            };

            var stack = new StackPanel();

            // Cell toolbar: delete-cell button on the right.
            var headerRow = new Grid();
            headerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            headerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var del = new Button
            {
                Style = (Style)FindResource("PnDashedAddBtn"),
                Content = "×",
                Width = 24, Height = 22,
                Padding = new Thickness(0),
                HorizontalAlignment = HorizontalAlignment.Right,
            };
            // Removes the image by reference, then redraws so the remaining cells close up.
            del.Click += (_, __) => { g.Images.Remove(im); BuildGalleryCells(g); };
            Grid.SetColumn(del, 1);
            headerRow.Children.Add(del);
            stack.Children.Add(headerRow);

            // Per-cell image editor (compact form).
            stack.Children.Add(BuildImageEditor(im, compact: true));

            border.Child = stack;
            return border;
        }

        // ===== Block-level drag/drop =====
        // Image files dropped on the body each become a new trailing image
        // block and are uploaded into it. Existing image previews handle
        // their own drop on the preview surface.
        private void Body_DragEnter(object sender, DragEventArgs e)
        {
            // Takes only file drops and shows the copy cursor.
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            { e.Effects = DragDropEffects.Copy; e.Handled = true; }
        }
        /// <summary>
        /// DragOver fires repeatedly and WPF resets Effects between events, so the effect is set
        /// again on each move. Non-file data shows the no-drop cursor.
        /// </summary>
        private void Body_DragOver(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            { e.Effects = DragDropEffects.Copy; e.Handled = true; }
            else e.Effects = DragDropEffects.None;
        }
        /// <summary>
        /// Kept as an empty handler; the drop zone shows no hover state.
        /// </summary>
        private void Body_DragLeave(object sender, DragEventArgs e) { }
        /// <summary>
        /// Each image file becomes a new block at the end. The list is rebuilt before each upload,
        /// because the upload draws into the PreviewSurface that the rebuild creates. Uploads run
        /// one after another.
        /// </summary>
        private async void Body_Drop(object sender, DragEventArgs e)
        {
            e.Handled = true;
            if (!(e.Data.GetData(DataFormats.FileDrop) is string[] files)) return;
            var images = files.Where(IsImageFile).ToList();
            if (images.Count == 0)
            {
                ShowFooterError(System.IO.Path.GetFileName(files.FirstOrDefault() ?? "") + " is not an image.");
                return;
            }
            foreach (var f in images)
            {
                var b = new ImageBlockModel();
                _blocks.Add(b);
                RebuildBlockList();
                await UploadFileIntoBlockAsync(b, f);
            }
        }

        // ===== Upload helpers =====
        private async System.Threading.Tasks.Task BrowseAndUploadAsync(ImageBlockModel im)
        {
            // Single-file picker limited to the five extensions IsImageFile accepts.
            var dlg = new OpenFileDialog
            {
                Filter = "Images|*.png;*.jpg;*.jpeg;*.webp;*.gif",
                Multiselect = false,
                Title = "Pick an image for this block",
            };
            // A cancelled dialog returns without touching the block.
            if (dlg.ShowDialog() != true) return;
            await UploadFileIntoBlockAsync(im, dlg.FileName);
        }

        private async System.Threading.Tasks.Task BrowseManyIntoGalleryAsync(GalleryBlockModel g)
        {
            var dlg = new OpenFileDialog
            {
                Filter = "Images|*.png;*.jpg;*.jpeg;*.webp;*.gif",
                Multiselect = true,
                Title = "Pick images for this gallery",
            };
            if (dlg.ShowDialog() != true) return;
            // Passes the picked files through the same path as a gallery drop.
            await DropMultiIntoGalleryAsync(g, dlg.FileNames);
        }

        private async System.Threading.Tasks.Task DropMultiIntoGalleryAsync(GalleryBlockModel g, string[] files)
        {
            // Example: a gallery with two empty cells and one filled cell, given four images,
            // fills the two empty cells and appends two new cells for the rest.
            var images = files.Where(IsImageFile).ToList();
            if (images.Count == 0) { ShowFooterError("No image files in the drop."); return; }
            var toFill = new List<ImageBlockModel>();
            // A cell counts as empty when its source is blank or whitespace. Filled cells are
            // never overwritten.
            foreach (var im in g.Images)
                if (string.IsNullOrWhiteSpace(im.Source)) toFill.Add(im);

            // Pour into empty cells first
            int idx = 0;
            while (idx < images.Count && idx < toFill.Count)
            { await UploadFileIntoBlockAsync(toFill[idx], images[idx]); idx++; }
            // Append new cells for the rest
            while (idx < images.Count)
            {
                var b = new ImageBlockModel();
                g.Images.Add(b);
                // Redrawn before the upload so the new cell has a PreviewSurface for the progress
                // overlay.
                BuildGalleryCells(g);
                await UploadFileIntoBlockAsync(b, images[idx]);
                idx++;
            }
            // A final redraw puts all cells in place and refreshes the image count.
            BuildGalleryCells(g);
        }

        private async System.Threading.Tasks.Task UploadFileIntoBlockAsync(ImageBlockModel im, string filePath)
        {
            // The limit is 8 × 1024 × 1024 = 8,388,608 bytes. Example: a 9,000,000-byte file is
            // refused before any network call.
            if (!File.Exists(filePath)) { ShowFooterError("File not found: " + filePath); return; }
            FileInfo fi = new FileInfo(filePath);
            const long maxBytes = 8L * 1024L * 1024L;
            if (fi.Length > maxBytes) { ShowFooterError(fi.Name + " is over the 8 MB cap."); return; }

            // The flag stops click-to-browse on the preview. The read-only box stops edits to the
            // URL while bytes are sending.
            im.IsUploading = true;
            if (im.SourceTextBox != null) im.SourceTextBox.IsReadOnly = true;
            ShowUploadOverlay(im, 0);

            // A Progress created on the UI thread posts its reports back to that thread, so the
            // overlay can be updated from upload callbacks.
            var progress = new Progress<int>(p => ShowUploadOverlay(im, p));
            var resp = await ApiHandler.AdminUploadPatchImageAsync(filePath, progress);

            // Unlocked before the result is checked, so a failed upload also frees the box and
            // clears the overlay.
            im.IsUploading = false;
            if (im.SourceTextBox != null) im.SourceTextBox.IsReadOnly = false;
            HideUploadOverlay(im);

            if (resp == null || !resp.Success)
            {
                ShowFooterError(resp?.Error ?? "Upload failed.");
                return;
            }
            // Example: an upload of "boss_room.png" with empty alt text gets the alt "boss_room".
            im.Source = resp.Url;
            if (string.IsNullOrWhiteSpace(im.Alt))
                im.Alt = System.IO.Path.GetFileNameWithoutExtension(filePath);
            // Setting the text raises TextChanged, which writes the same URL back into the model.
            // The explicit load below then shows the image.
            if (im.SourceTextBox != null) im.SourceTextBox.Text = im.Source;
            LoadImageIntoPreview(im);
        }

        /// <summary>
        /// The overlay is built once per image model. The surface's current child is moved into a
        /// grid under the overlay, and later calls only update the percentage and bar.
        /// </summary>
        private void ShowUploadOverlay(ImageBlockModel im, int percent)
        {
            if (im?.PreviewSurface == null) return;
            if (im.UploadOverlay == null)
            {
                var overlay = new Border
                {
                    // Dark scrim over the preview while the upload runs.
                    Background = new SolidColorBrush(Color.FromArgb(0xCC, 0x06, 0x09, 0x0B)),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    VerticalAlignment = VerticalAlignment.Stretch,
                };
                var inner = new StackPanel
                {
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                inner.Children.Add(new Border
                {
                    Width = 36, Height = 36,
                    CornerRadius = new CornerRadius(6),
                    Background = (Brush)FindResource("GoldSoft"),
                    BorderBrush = (Brush)FindResource("Gold55"),
                    BorderThickness = new Thickness(1),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Child = new Path
                    {
                        Data = (Geometry)FindResource("PnUploadGlyph"),
                        Stroke = (Brush)FindResource("GoldBrush"),
                        StrokeThickness = 2.0,
                        StrokeStartLineCap = PenLineCap.Round,
                        Width = 16, Height = 16,
                        Stretch = Stretch.Uniform,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                });
                im.UploadOverlayText = new TextBlock
                {
                    Text = "UPLOADING · 0%",
                    Foreground = (Brush)FindResource("GoldBrush"),
                    FontFamily = (FontFamily)FindResource("FontMono"),
                    FontSize = 11, FontWeight = FontWeights.Bold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 8, 0, 6),
                };
                inner.Children.Add(im.UploadOverlayText);
                var pbBorder = new Border
                {
                    Width = 180, Height = 3,
                    CornerRadius = new CornerRadius(2),
                    Background = (Brush)FindResource("White08"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                };
                im.UploadProgressBar = new Rectangle
                {
                    Width = 0, Height = 3,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Fill = (Brush)FindResource("GoldBrush"),
                    RadiusX = 2, RadiusY = 2,
                };
                pbBorder.Child = im.UploadProgressBar;
                inner.Children.Add(pbBorder);
                overlay.Child = inner;
                im.UploadOverlay = overlay;

                // The old child is detached first, because a WPF element can have only one parent
                // before it goes into the new grid.
                var imgChild = im.PreviewSurface.Child;
                im.PreviewSurface.Child = null;
                var grid = new Grid();
                if (imgChild != null) grid.Children.Add(imgChild);
                grid.Children.Add(overlay);
                im.PreviewSurface.Child = grid;
            }
            im.UploadOverlay.Visibility = Visibility.Visible;
            // The bar is 180 px at full width. Example: 40% draws 72 px.
            im.UploadOverlayText.Text = "UPLOADING · " + percent + "%";
            if (im.UploadProgressBar != null)
                im.UploadProgressBar.Width = 180 * (percent / 100.0);
        }

        /// <summary>
        /// Only hides the overlay. It stays in the tree for the next upload.
        /// </summary>
        private void HideUploadOverlay(ImageBlockModel im)
        {
            if (im?.UploadOverlay != null) im.UploadOverlay.Visibility = Visibility.Collapsed;
        }

        // =====================================================================
        // Publish: the note is the player-facing half of a client patch — it
        // tells launcher users an update exists.
        //
        // When the push toggle is on, Save pushes first and only posts on
        // success. A failed push leaves the note unposted.
        // =====================================================================

        /// <summary>Reveals the publish panel for admins with usable publish
        /// settings. For anyone else the panel stays collapsed.</summary>
        private void InitPublishPanel()
        {
            // Non-admins never see the publish panel, and no plan is built for them.
            if (!Session.Current.IsAdmin) return;

            // No loadable settings leaves the panel collapsed and _publishCfg null. The publish
            // handlers then refuse to run.
            _publishCfg = PublishSettings.LoadOrNull();
            if (_publishCfg == null) return;            // no config → panel stays hidden

            PublishPanel.Visibility = Visibility.Visible;

            // Validate returns null when the settings work, or a message. With a message, only the
            // client-push box is disabled and the message replaces the hint.
            var problem = _publishCfg.Validate();
            if (problem != null)
            {
                CBPushClient.IsEnabled = false;
                TBPublishHint.Text = problem;
                TBPublishHint.Foreground = (Brush)FindResource("AmberBright");
            }

            // Launcher update hint: the version of this running launcher.
            try
            {
                // The assembly version comes from the running launcher, which is the build the
                // launcher push sends.
                var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString();
                TBLauncherPushHint.Text =
                    $"Publishes this running launcher (v{v}) as the update every player receives.";
            }
            catch { /* hint is cosmetic */ }

            // Not awaited. The method catches its own errors and fills in the hint whenever the
            // server answers.
            RefreshGameDllHintAsync();

            // The automatic check runs only when the settings validate. The discard lets the
            // constructor continue while it runs.
            if (problem == null) _ = AutoPlanAsync();
        }

        /// <summary>One read-only pass: scan and hash the client, then diff it
        /// against the last published snapshot. Nothing uploads.</summary>
        private async Task<ClientPlan> BuildClientPlanAsync(ClientPublisher pub, CancellationToken ct)
        {
            // Scanning runs on the thread pool. ConfigureAwait(true) brings each continuation back
            // to the UI thread so progress and controls can be touched.
            var files = await Task.Run(() => pub.Scan(), ct).ConfigureAwait(true);
            // An empty scan returns null. Every caller reports this as no client files next to the
            // launcher.
            if (files.Count == 0) return null;

            await pub.HashAsync(files, PublishProgress(), ct).ConfigureAwait(true);

            // With no published snapshot, only the file list is returned. Changed and Removed stay
            // null and _lastPlan is not updated.
            var published = await Task.Run(() => pub.LoadPublished(), ct).ConfigureAwait(true);
            if (published == null)
                // No snapshot to diff against: only the file list is known.
                return new ClientPlan { Files = files };

            var (changed, removed) = ClientPublisher.Diff(files, published);
            // Stores the plan for Save's confirmation text and returns it in one expression.
            return _lastPlan = new ClientPlan { Files = files, Changed = changed, Removed = removed };
        }

        /// <summary>
        /// Callers pass only plans with a snapshot diff. Example: 3 changed and 2 removed read "3
        /// changed files (size), 2 removed to publish."
        /// </summary>
        private static string PlanLine(ClientPlan plan)
        {
            if (!plan.HasWork)
                return $"The client is up to date ({plan.Files.Count:N0} files).";

            var parts = new List<string>();
            if (plan.Changed.Count > 0)
                parts.Add($"{plan.Changed.Count:N0} changed file{(plan.Changed.Count == 1 ? "" : "s")} " +
                          $"({FormatBytes(plan.Bytes)})");
            if (plan.Removed.Count > 0)
                parts.Add($"{plan.Removed.Count:N0} removed");
            return string.Join(", ", parts) + " to publish.";
        }

        /// <summary>Checks the client for changes when the window opens. On a
        /// new note over an outdated client it turns the push on and writes
        /// the patch summary. Failing to build the plan leaves the checkbox
        /// as-is.</summary>
        private async Task AutoPlanAsync()
        {
            // Skipped while another publish action holds the busy flag.
            if (_publishBusy) return;
            SetPublishBusy(true);
            // Uses its own cancellation source, so the Cancel button can stop the opening check.
            _publishCts = new CancellationTokenSource();
            try
            {
                SetPublishStatus("Checking the client for changes…", "Text3");
                var plan = await BuildClientPlanAsync(new ClientPublisher(_publishCfg), _publishCts.Token).ConfigureAwait(true);
                if (plan == null)
                {
                    SetPublishStatus("No client files found next to the launcher.", "AmberBright");
                    return;
                }
                // A null Changed list means no snapshot. The check stops here and does not touch
                // the push toggle.
                if (plan.Changed == null)
                {
                    // No snapshot to diff against, so a publish will have to
                    // compare every file with R2. Say so now.
                    SetPublishStatus("Couldn't read the published file list, so a publish will compare " +
                                     "every file with R2 (slow).", "AmberBright");
                    return;
                }

                SetPublishStatus(PlanLine(plan),
                    plan.HasWork ? "AmberBright" : "GreenBright");

                // Only a new note over a client with changes turns the push on and writes the
                // summary. An existing note is never changed by this check.
                if (plan.HasWork && !_existingId.HasValue)
                {
                    // New note over an outdated client: lead with the push.
                    CBPushClient.IsChecked = true;
                    // Setting IsChecked from code raises no Click, so the handler is called
                    // directly to enable Preview and relabel Save.
                    CBPushClient_Click(CBPushClient, new RoutedEventArgs());
                    ApplyPatchSummary(plan.Changed.Count, plan.Bytes, plan.Removed.Count);
                }
            }
            catch (OperationCanceledException) { SetPublishStatus("Check cancelled.", "Text4"); }
            catch (Exception e)
            {
                // Any failure other than cancellation is logged and shown in amber, and the push
                // checkbox is left as it was.
                Logger.Warn("Client change check failed", e);
                SetPublishStatus("Couldn't check the client: " + e.Message, "AmberBright");
            }
            finally { SetPublishBusy(false); }
        }

        /// <summary>'LIVE server' or 'TEST server', for the game DLL push panel's
        /// strings. The push goes to whichever server is currently selected.</summary>
        private static string GameDllChannelName =>
            SettingsManager.Current.IsTestServer ? "TEST server" : "LIVE server";

        // --- version.dll rollout ----------------------------------------------

        /// <summary>What players of the selected server are getting right now.
        /// Quiet on failure: the hint just stays as it was.</summary>
        private async Task RefreshGameDllHintAsync()
        {
            // The hash is shortened to its first 12 characters for display. A null view leaves the
            // hint as it was.
            try
            {
                var view = await ApiHandler.AdminGameModuleInfoAsync(SettingsManager.Current.IsTestServer).ConfigureAwait(true);
                if (view == null) return;
                TBGameDllPushHint.Text = view.Active == null
                    ? $"{GameDllChannelName} players get nothing yet: nobody can play until a build is pushed."
                    : $"{GameDllChannelName} players get " +
                      $"{FormatBytes(view.Active.SizeBytes)}, " +
                      $"{view.Active.Sha256.Substring(0, 12)}, pushed {view.Active.UploadedAt.ToLocalTime():g}.";
            }
            catch (Exception e) { Logger.Debug("Game DLL hint: " + e.Message); }
        }

        /// <summary>Pick a build, compare it with what is live, and push it to
        /// the selected server after confirmation.</summary>
        private async void BtnPushGameDll_Click(object sender, RoutedEventArgs e)
        {
            // Refused while another publish action is running.
            if (_publishBusy) return;

            // The server choice is read once here, so the live-build query and the push both
            // target the same server.
            bool test = SettingsManager.Current.IsTestServer;
            string channel = GameDllChannelName;
            var pick = new OpenFileDialog
            {
                Title = "Choose the version.dll to push",
                Filter = "version.dll|version.dll|DLL files (*.dll)|*.dll",
                CheckFileExists = true,
            };
            // Open in the dev build's folder when it exists.
            string dir = System.IO.Path.GetDirectoryName(GameModule.DevPath);
            // The picker opens in that folder only when it exists; otherwise it opens in its
            // default location.
            if (Directory.Exists(dir)) pick.InitialDirectory = dir;
            if (pick.ShowDialog(this) != true) return;

            byte[] dll;
            DateTime built;
            // The whole file is read into memory for hashing and upload. Its last-write time is
            // shown and sent as the build time.
            try { dll = File.ReadAllBytes(pick.FileName); built = File.GetLastWriteTime(pick.FileName); }
            catch (Exception ex)
            {
                ThemedDialog.Show(this, "Couldn't read that file: " + ex.Message,
                    "Push game DLL", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // This hash is compared with the live build's hash below.
            string sha = GameModule.Sha256Hex(dll);

            // Ask what's already live so the confirmation can show both sides.
            // Failure to ask doesn't block.
            SetPublishBusy(true);
            // Stays null if the query fails. The confirmation then says the server could not be
            // asked, and the push can still go ahead.
            GameModuleAdminView now = null;
            try { now = await ApiHandler.AdminGameModuleInfoAsync(test).ConfigureAwait(true); }
            catch { /* comparison line just won't be filled in */ }
            finally { SetPublishBusy(false); }

            // The hashes are compared ignoring case. A match means the build is already live, so
            // no upload is offered.
            if (now?.Active != null && string.Equals(now.Active.Sha256, sha, StringComparison.OrdinalIgnoreCase))
            {
                ThemedDialog.Show(this, $"That build ({sha.Substring(0, 12)}) is already what " +
                    $"{channel} players get.", "Already live", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The confirmation lists both the live build and the picked build, so the admin can
            // compare them before answering.
            var msg = new System.Text.StringBuilder();
            msg.AppendLine($"Push this version.dll to every {channel} player?");
            msg.AppendLine();
            msg.AppendLine($"  live now : " + (now == null ? "(couldn't ask the server)"
                          : now.Active == null ? "(nothing pushed yet)"
                          : $"{FormatBytes(now.Active.SizeBytes)}, {now.Active.Sha256.Substring(0, 12)}, " +
                            $"pushed {now.Active.UploadedAt.ToLocalTime():g}"));
            msg.AppendLine($"  pushing  : {FormatBytes(dll.Length)}, {sha.Substring(0, 12)}, built {built:g}");
            msg.AppendLine($"             {pick.FileName}");
            msg.AppendLine();
            msg.AppendLine("Players get it the next time they press Play; games already running keep theirs.");
            msg.AppendLine("Test it first: as an admin your own launcher plays launcher\\dev\\version.dll.");

            if (ThemedDialog.Show(this, msg.ToString(), "Push game DLL",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;

            SetPublishBusy(true);
            try
            {
                // The upload reports no progress, so the bar spins indeterminately until it
                // returns.
                PBPublish.IsIndeterminate = true;
                SetPublishStatus("Uploading version.dll…", "Text3");
                var r = await ApiHandler.AdminPushGameModuleAsync(
                    dll, test, $"built {built:yyyy-MM-dd HH:mm}").ConfigureAwait(true);

                PBPublish.IsIndeterminate = false;
                // A refused push is reported both in the status line and in a dialog, and the hint
                // is not refreshed.
                if (!r.Ok)
                {
                    SetPublishStatus("Game DLL not pushed: " + r.Error, "RedBrush");
                    ThemedDialog.Show(this, "The server didn't take it: " + r.Error,
                        "Push game DLL", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                PBPublish.Value = 100;
                // Reused means the server already held this build and made it active again instead
                // of storing a new upload.
                SetPublishStatus($"Game DLL {(r.Reused ? "re-activated" : "pushed")} for {channel} players: " +
                                 $"{FormatBytes(dll.Length)}, {sha.Substring(0, 12)}. They get it on their next Play.",
                    "GreenBright");
                // Refreshes the hint so it describes the build just pushed.
                await RefreshGameDllHintAsync().ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                Logger.Error("Game DLL push threw", ex);
                SetPublishStatus("Game DLL push failed: " + ex.Message, "RedBrush");
            }
            finally { SetPublishBusy(false); }
        }

        /// <summary>Publish the running launcher build as the update every
        /// player receives. Separate from the patch-note save, and refused when
        /// the version is already live.</summary>
        private async void BtnPushLauncher_Click(object sender, RoutedEventArgs e)
        {
            // Also refused when no publish settings loaded.
            if (_publishBusy || _publishCfg == null) return;

            LauncherPublisher.PushPlan plan;
            // Prepare throws when a launcher push cannot be made. The message is shown both in the
            // status line and in a dialog.
            try { plan = LauncherPublisher.Prepare(_publishCfg); }
            catch (Exception ex)
            {
                SetPublishStatus("Launcher push unavailable: " + ex.Message, "RedBrush");
                ThemedDialog.Show(this, ex.Message, "Cannot push the launcher",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // A version equal to the published one is refused before any copy.
            if (plan.VersionUnchanged)
            {
                ThemedDialog.Show(this,
                    $"This launcher is v{plan.Version}, which is already what's published." +
                    $"\n\nNothing would reach players — the update check compares version strings " +
                    $"exactly. Rebuild the launcher first; each Release build stamps a new version.",
                    "Already published", MessageBoxButton.OK, MessageBoxImage.Warning);
                SetPublishStatus($"Launcher v{plan.Version} is already live — rebuild first.", "AmberBright");
                return;
            }

            // The confirmation lists the live version, or "(unknown)", and the version and size
            // being pushed.
            var msg = new System.Text.StringBuilder();
            msg.AppendLine("Publish this launcher to every player?");
            msg.AppendLine();
            msg.AppendLine($"  live now : v{plan.LiveVersion ?? "(unknown)"}");
            msg.AppendLine($"  pushing  : v{plan.Version}   ({FormatBytes(plan.Size)})");
            msg.AppendLine();
            msg.AppendLine("Every launcher that starts after this will download it and restart.");
            msg.AppendLine("Test this build before pushing — a broken launcher is not something");
            msg.AppendLine("players can roll back themselves.");

            if (ThemedDialog.Show(this, msg.ToString(), "Push launcher update",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;

            // Busy before staging, so other publish buttons and Save stay disabled through the
            // wait below.
            SetPublishBusy(true);
            _publishCts = new CancellationTokenSource();
            try
            {
                PBPublish.IsIndeterminate = true;
                SetPublishStatus($"Copying v{plan.Version} to the drop folder…", "Text3");
                // Copies the build into the drop folder. Cancelling here ends in the cancelled
                // message, which says the version file was not touched.
                await LauncherPublisher.StageAsync(plan, _publishCts.Token).ConfigureAwait(true);

                // Copying the build into the drop folder is not the same as it
                // being downloadable yet. The version file only moves after the
                // public download URL serves the new build.
                SetPublishStatus("Waiting for the build to become downloadable…", "Text3");
                // Waits up to five minutes for the public URL to serve the new build. Progress
                // text streams into the status line.
                var readiness = await LauncherPublisher.WaitForServableAsync(plan,
                    new Progress<string>(s => SetPublishStatus(s, "Text3")),
                    TimeSpan.FromMinutes(5), _publishCts.Token).ConfigureAwait(true);

                // Only Ready calls CommitInfo, so the version file moves only then. The other
                // outcomes leave players where they were and ask for another press later.
                switch (readiness)
                {
                    case LauncherPublisher.Readiness.Ready:
                        LauncherPublisher.CommitInfo(plan);
                        PBPublish.IsIndeterminate = false;
                        PBPublish.Value = 100;
                        SetPublishStatus($"Launcher v{plan.Version} published — players update on next start.", "GreenBright");

                        // Lists at most five leftover files. Example: eight strays show five names
                        // and "… and 3 more".
                        var stray = LauncherPublisher.StrayBuildFiles(plan);
                        var ok = new System.Text.StringBuilder();
                        ok.AppendLine($"Launcher v{plan.Version} is live.");
                        ok.AppendLine();
                        ok.AppendLine("Players are offered it the next time they start the launcher.");
                        if (stray.Length > 0)
                        {
                            ok.AppendLine();
                            ok.AppendLine($"{stray.Length:N0} leftover build file(s) are still in the drop folder");
                            ok.AppendLine("from the old naming scheme. Nothing points at them — safe to delete:");
                            foreach (var s in stray.Take(5)) ok.AppendLine("  " + System.IO.Path.GetFileName(s));
                            if (stray.Length > 5) ok.AppendLine($"  … and {stray.Length - 5:N0} more");
                        }
                        ThemedDialog.Show(this, ok.ToString(), "Launcher published",
                            MessageBoxButton.OK, MessageBoxImage.Information);
                        break;

                    case LauncherPublisher.Readiness.EdgeServingStale:
                        SetPublishStatus("Build copied, but it isn't serving yet — not published.", "AmberBright");
                        ThemedDialog.Show(this,
                            "The server has the new build, but\n\n  " + plan.PublishUrl + "\n\nis still serving " +
                            "a cached copy of the previous one. Publishing now would hand players that " +
                            "older build, which would leave them mismatched and asking to update forever — " +
                            "so the version file was left alone and nothing changed.\n\n" +
                            "Purge that URL in the Cloudflare cache, or wait for the entry to expire, " +
                            "then press Push launcher again.",
                            "Not published yet", MessageBoxButton.OK, MessageBoxImage.Warning);
                        break;

                    // Covers the pending outcome and any other value the wait returns.
                    default: // PendingUpload
                        SetPublishStatus("Build copied, but it isn't serving yet — not published.", "AmberBright");
                        ThemedDialog.Show(this,
                            "The launcher was copied to the drop folder, but\n\n  " + plan.PublishUrl + "\n\n" +
                            "still isn't serving the new build, so the version file was left alone and " +
                            "nothing changed for players.\n\nDropbox is probably still syncing. " +
                            "Press Push launcher again once it has.",
                            "Not published yet", MessageBoxButton.OK, MessageBoxImage.Warning);
                        break;
                }
            }
            catch (OperationCanceledException)
            {
                SetPublishStatus("Launcher push cancelled — version file untouched.", "AmberBright");
            }
            catch (Exception ex)
            {
                Logger.Error("Launcher push failed", ex);
                SetPublishStatus("Launcher push failed: " + ex.Message, "RedBrush");
            }
            finally
            {
                // Runs after success, failure and cancel alike, so the bar never stays spinning.
                PBPublish.IsIndeterminate = false;
                SetPublishBusy(false);
            }
        }

        /// <summary>The checkbox IS the boolean — no dialog prompt. It enables
        /// the Preview button and relabels Save; the note's own checkbox still
        /// decides whether the post goes out published.</summary>
        private void CBPushClient_Click(object sender, RoutedEventArgs e)
        {
            // Preview stays disabled during a publish even when the box is ticked.
            bool on = CBPushClient.IsChecked == true;
            BtnPublishPreview.IsEnabled = on && !_publishBusy;
            TBSaveLabel.Text = on ? "Publish patch" : "Save changes";
        }

        /// <summary>
        /// Cancels only the most recent source. Awaited work that observes the token ends with
        /// OperationCanceledException, and each action's handler reports it.
        /// </summary>
        private void BtnPublishCancel_Click(object sender, RoutedEventArgs e)
        {
            try { _publishCts?.Cancel(); } catch { }
            SetPublishStatus("Cancelling…", "AmberBright");
        }

        /// <summary>
        /// All sizes in this window go through this one-decimal formatter, except the patch
        /// summary, which uses two decimals.
        /// </summary>
        private static string FormatBytes(long b)
            => AmountParse.FormatBytes(b, 1);

        /// <summary>Exact bytes the player would download for a preview plan.
        /// Takes each planned file's size from the scan, joined on its path;
        /// falls back to the size rclone reported for a file the scan doesn't
        /// list under that name.</summary>
        private static long ExactPlannedBytes(RcloneResult res, List<ClientPublisher.FileEntry> files)
        {
            // Scan sizes are keyed by path, ignoring case, so backslash paths from the plan match
            // once normalised. Example: a planned "data\a.pak" looks up "data/a.pak".
            var size = files.ToDictionary(f => f.Rel, f => f.Size, StringComparer.OrdinalIgnoreCase);
            long total = 0;
            foreach (var p in res.Planned)
            {
                string rel = (p.Path ?? "").Replace('\\', '/');
                total += size.TryGetValue(rel, out long s) ? s : p.Size;
            }
            return total;
        }

        /// <summary>The single source of truth for the summary wording. Files
        /// to update and files to remove each get their own clause.</summary>
        private static string BuildPatchSummary(int fileCount, long bytes, int removedCount)
        {
            // Two decimals, with any spaces removed from the formatted size.
            var size = AmountParse.FormatBytes(bytes, 2).Replace(" ", "");

            string change;
            // Four cases: updates and removals, updates only, removals only, or none. Each one is
            // pluralised separately.
            if (fileCount > 0 && removedCount > 0)
                change = $"Today’s patch contains {fileCount:N0} file update{(fileCount == 1 ? "" : "s")} " +
                         $"(approximately {size}) and removes {removedCount:N0} " +
                         $"file{(removedCount == 1 ? "" : "s")}.";
            else if (fileCount > 0)
                change = $"Today’s patch contains {fileCount:N0} file update{(fileCount == 1 ? "" : "s")} " +
                         $"and is approximately {size}.";
            else if (removedCount > 0)
                change = $"Today’s patch removes {removedCount:N0} file{(removedCount == 1 ? "" : "s")}.";
            else
                change = "Today’s patch contains no client file changes.";

            // Local date and invariant culture, so the month and weekday are always in English,
            // whatever the machine culture.
            var today = DateTime.Now;
            return SummaryGreeting + Environment.NewLine + Environment.NewLine +
                   SummaryPrefix + today.ToString("MMMM d, yyyy", CultureInfo.InvariantCulture) +
                   " (" + today.ToString("ddd", CultureInfo.InvariantCulture) + "). " + change;
        }

        /// <summary>Writes the patch summary into the paragraph that already
        /// carries the summary prefix, or inserts it as the first block.</summary>
        private void ApplyPatchSummary(int fileCount, long bytes, int removedCount)
        {
            // Rewrites the existing summary paragraph, so repeated calls replace the text rather
            // than stacking paragraphs. Without one, the summary becomes the first block.
            string summary = BuildPatchSummary(fileCount, bytes, removedCount);
            // The first paragraph containing the prefix, ignoring case, is taken to be the
            // summary, including a paragraph the admin typed by hand.
            ParaBlockModel existing = _blocks.OfType<ParaBlockModel>()
                .FirstOrDefault(p => (p.Text ?? string.Empty).IndexOf(SummaryPrefix, StringComparison.OrdinalIgnoreCase) >= 0);
            if (existing != null) existing.Text = summary;
            else _blocks.Insert(0, new ParaBlockModel { Text = summary });
            RebuildBlockList();
            UpdatePreview();
        }

        /// <summary>
        /// Null or empty text hides the status line. Any other text shows it in the named brush.
        /// </summary>
        private void SetPublishStatus(string text, string brushKey = "Text3")
        {
            TBPublishStatus.Text = text ?? string.Empty;
            TBPublishStatus.Foreground = (Brush)FindResource(brushKey);
            TBPublishStatus.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Each call creates a new Progress on the UI thread, so reports can touch the bar and
        /// status safely.
        /// </summary>
        private IProgress<ClientPublisher.Progress> PublishProgress()
            => new Progress<ClientPublisher.Progress>(p =>
            {
                if (p.Stage != _lastPublishStage)
                {
                    _lastPublishStage = p.Stage;
                    PBPublish.Value = 0;
                    PBPublish.IsIndeterminate = false;
                }
                // Example: 250 of 1,000 done sets the bar to 25. A zero total shows 0, and the bar
                // never goes above 100.
                PBPublish.Value = p.Total > 0 ? Math.Min(100, p.Done * 100.0 / p.Total) : 0;
                SetPublishStatus(string.IsNullOrEmpty(p.Detail)
                        ? $"{p.Stage}… {p.Done:N0}/{p.Total:N0}"
                        : p.Stage + "… " + p.Detail,
                    "Text3");
            });

        /// <summary>
        /// Also gates Save and both push buttons. Preview comes back only when the client-push box
        /// is ticked.
        /// </summary>
        private void SetPublishBusy(bool busy)
        {
            _publishBusy = busy;
            PublishProgressRow.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
            BtnSave.IsEnabled = !busy;
            CBPushClient.IsEnabled = !busy;
            BtnPublishPreview.IsEnabled = !busy && CBPushClient.IsChecked == true;
            BtnPushLauncher.IsEnabled = !busy;
            BtnPushGameDll.IsEnabled = !busy;
        }

        /// <summary>Shows what a publish WOULD do, nothing more. This button
        /// posts and uploads nothing: it only plans and reports. With a
        /// snapshot and no full check it reports the snapshot diff; otherwise
        /// it runs a dry-run sync and lists the bucket for removed files.</summary>
        private async void BtnPublishPreview_Click(object sender, RoutedEventArgs e)
        {
            // Refused while busy or without settings. It never uploads; at most it rewrites the
            // summary paragraph.
            if (_publishBusy || _publishCfg == null) return;
            SetPublishBusy(true);
            _publishCts = new CancellationTokenSource();
            try
            {
                var pub = new ClientPublisher(_publishCfg);
                var plan = await BuildClientPlanAsync(pub, _publishCts.Token).ConfigureAwait(true);
                if (plan == null)
                {
                    SetPublishStatus("No client files found next to the launcher.", "AmberBright");
                    return;
                }

                // Faster option: trust the local snapshot and skip listing R2.
                // Only offered when there IS a snapshot.
                bool quick = plan.Changed != null && !CBFullCheck.IsChecked.GetValueOrDefault();
                // With a snapshot and no full check ticked, the report comes from the local diff
                // and the bucket is not contacted.
                if (quick)
                {
                    ShowQuickPlan(plan);
                    return;
                }

                var files = plan.Files;
                // A dry-run sync lists what would upload without sending anything.
                var res = await pub.SyncAsync(files, dryRun: true, PublishProgress(), _publishCts.Token).ConfigureAwait(true);
                if (!res.Ok)
                {
                    SetPublishStatus("Preview failed: " + res.Message, "RedBrush");
                    Logger.Warn("Publish preview failed: " + res.Tail);
                    return;
                }

                // Orphans are files in the bucket that this manifest no longer
                // lists. Counting them here makes deletions visible.
                SetPublishStatus("Checking for files removed from the client…", "Text3");
                // Null means the bucket could not be listed. Removals then count as zero and the
                // result is logged.
                var orphans = await pub.FindOrphansAsync(files, _publishCts.Token).ConfigureAwait(true);
                int removedCount = orphans?.Count ?? 0;
                if (orphans == null)
                    Logger.Warn("Preview could not list the bucket; removals not counted.");

                // Nothing to upload and nothing to remove counts as up to date. The wording says
                // so when removals could not be checked.
                if (res.Planned.Count == 0 && removedCount == 0)
                {
                    SetPublishStatus(orphans == null
                        ? $"Up to date — all {files.Count:N0} file(s) already published (could not check for removals)."
                        : $"Up to date — all {files.Count:N0} file(s) already published, nothing would upload or be removed.", "GreenBright");
                    return;
                }

                // Sizes come from the local scan where possible, so the preview total matches what
                // the summary states.
                long previewBytes = ExactPlannedBytes(res, files);
                var sb = new System.Text.StringBuilder();
                if (res.Planned.Count > 0)
                    sb.Append($"{res.Planned.Count:N0} file(s) would upload ({FormatBytes(previewBytes)})");
                if (res.Planned.Count > 0 && removedCount > 0) sb.Append(", ");
                if (removedCount > 0)
                    sb.Append($"{removedCount:N0} file(s) would be removed");
                sb.Append($" — of {files.Count:N0} checked.");
                SetPublishStatus(sb.ToString(), "AmberBright");

                // Keep the editable post truthful as soon as an admin previews
                // changes. The write is idempotent.
                ApplyPatchSummary(res.Planned.Count, previewBytes, removedCount);

                // The alert is the change report.
                var report = new System.Text.StringBuilder();
                if (res.Planned.Count > 0)
                {
                    // The report shows the 40 largest uploads, then a count of the rest.
                    var top = res.Planned.OrderByDescending(f => f.Size).Take(40).ToList();
                    report.AppendLine($"UPLOAD — {res.Planned.Count:N0} file(s), {FormatBytes(previewBytes)} total:");
                    report.AppendLine();
                    foreach (var f in top)
                        report.AppendLine("  " + f.Path + "   (" + FormatBytes(f.Size) + ")");
                    if (res.Planned.Count > top.Count)
                        report.AppendLine($"  … and {res.Planned.Count - top.Count:N0} more");
                }
                if (removedCount > 0)
                {
                    if (report.Length > 0) report.AppendLine();
                    // Only reached when removedCount is above zero, which means orphans is not
                    // null.
                    var shown = orphans.Take(40).ToList();
                    report.AppendLine($"REMOVE — {removedCount:N0} file(s) no longer in the client:");
                    report.AppendLine();
                    foreach (var rel in shown)
                        report.AppendLine("  " + rel);
                    if (removedCount > shown.Count)
                        report.AppendLine($"  … and {removedCount - shown.Count:N0} more");
                    report.AppendLine();
                    report.AppendLine("These drop out of the manifest on publish. Deleting them from R2");
                    report.AppendLine("is a separate confirmation after the patch is live.");
                }
                // The full report is logged as well as shown.
                Logger.Info("Publish preview:\n" + report);

                ThemedDialog.Show(this, report.ToString(),
                    "Preview — changes to publish",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                Logger.Error("Publish preview threw", ex);
                SetPublishStatus("Preview failed: " + ex.Message, "RedBrush");
            }
            finally { SetPublishBusy(false); }
        }

        /// <summary>Report a local-snapshot diff: changed and removed files.
        /// The snapshot remembers exactly what was published, so this can
        /// report removals too.</summary>
        private void ShowQuickPlan(ClientPlan plan)
        {
            // An up-to-date plan only sets the status line. No summary is written and no dialog
            // opens.
            SetPublishStatus(PlanLine(plan), plan.HasWork ? "AmberBright" : "GreenBright");
            if (!plan.HasWork) return;
            // Same summary path as a full preview, using snapshot byte counts.
            ApplyPatchSummary(plan.Changed.Count, plan.Bytes, plan.Removed.Count);

            var report = new System.Text.StringBuilder();
            if (plan.Changed.Count > 0)
            {
                // New and changed files stay together: both upload.
                report.AppendLine($"UPLOAD: {plan.Changed.Count:N0} file(s), {FormatBytes(plan.Bytes)}");
                report.AppendLine();
                // The report shows the 40 largest changed files, then a count of the rest.
                foreach (var f in plan.Changed.OrderByDescending(x => x.Size).Take(40))
                    report.AppendLine("  " + f.Rel + "   (" + FormatBytes(f.Size) + ")");
                if (plan.Changed.Count > 40) report.AppendLine($"  … and {plan.Changed.Count - 40:N0} more");
            }
            if (plan.Removed.Count > 0)
            {
                if (report.Length > 0) report.AppendLine();
                report.AppendLine($"REMOVE: {plan.Removed.Count:N0} file(s) no longer in the client");
                report.AppendLine();
                foreach (var rel in plan.Removed.Take(40)) report.AppendLine("  " + rel);
                if (plan.Removed.Count > 40) report.AppendLine($"  … and {plan.Removed.Count - 40:N0} more");
            }

            ThemedDialog.Show(this, report.ToString(), "Changes to publish",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>Offer to delete R2 objects the manifest no longer lists.
        ///
        /// This runs only AFTER the bucket and manifest are consistent, and it
        /// asks rather than deleting automatically.
        ///
        /// NEVER propagates. The patch is already published when this runs;
        /// failing here would leave the caller unsure whether to retry a
        /// publish that actually worked.</summary>
        private async Task OfferOrphanPruneAsync(ClientPublisher pub, List<ClientPublisher.FileEntry> files, List<string> orphans)
        {
            // Every exception is caught and logged here, so the caller's publish result stands
            // whatever happens.
            try
            {
                if (orphans == null)
                {
                    Logger.Warn("Could not list the bucket to check for orphans; skipping prune.");
                    return;
                }
                if (orphans.Count == 0) return;

                // A listing that looks implausible is refused rather than
                // acted on; OrphanPruneLooksSafe decides.
                var expected = files.Count + orphans.Count;
                // The implausibility decision belongs to OrphanPruneLooksSafe. A refusal is
                // logged, shown in the status line and explained in a dialog.
                if (!pub.OrphanPruneLooksSafe(files.Count, expected, out string skip))
                {
                    Logger.Warn("Orphan prune refused: " + skip);
                    SetPublishStatus(skip, "AmberBright");
                    ThemedDialog.Show(this,
                        skip + "\n\nNothing was deleted.",
                        "Orphan cleanup skipped", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // The dialog lists the first 30 orphans and counts the rest.
                var shown = orphans.Take(30).ToList();
                var msg = new System.Text.StringBuilder();
                msg.AppendLine($"{orphans.Count:N0} file(s) are in R2 but no longer part of the client:");
                msg.AppendLine();
                foreach (var o in shown) msg.AppendLine("  " + o);
                if (orphans.Count > shown.Count) msg.AppendLine($"  … and {orphans.Count - shown.Count:N0} more");
                msg.AppendLine();
                msg.AppendLine("Delete them from R2? The patch is already live either way — this only");
                msg.AppendLine("reclaims storage. Players who already have these files keep them.");

                Logger.Info("Orphan candidates:\n" + msg);
                // Deletion happens only on Yes. Any other answer leaves the files and reports the
                // count left behind.
                var check = ThemedDialog.Show(this, msg.ToString(), "Remove files deleted from the client",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (check != MessageBoxResult.Yes)
                {
                    SetPublishStatus($"Published. {orphans.Count:N0} orphaned file(s) left in R2.", "GreenBright");
                    return;
                }

                // Uses the calling publish's cancellation source, so Cancel also stops the
                // deletion.
                var res = await pub.DeleteOrphansAsync(orphans, PublishProgress(), _publishCts.Token).ConfigureAwait(true);
                SetPublishStatus(res.Ok
                        ? $"Published, and removed {orphans.Count:N0} orphaned file(s) from R2."
                        : "Published, but orphan cleanup failed: " + res.Message,
                    res.Ok ? "GreenBright" : "AmberBright");
            }
            catch (Exception e)
            {
                Logger.Warn("Orphan prune threw", e);
            }
        }

        /// <summary>
        /// Returns true only after the manifest is written. Orphan cleanup runs after that and
        /// cannot change the result.
        /// </summary>
        private async Task<bool> PushClientAsync()
        {
            if (_publishCfg == null) return false;

            SetPublishBusy(true);
            _publishCts = new CancellationTokenSource();
            try
            {
                var pub = new ClientPublisher(_publishCfg);

                // With a snapshot, the changed list is authoritative about what
                // the bucket is missing, so only those files are uploaded and
                // nothing is compared against R2.
                var quick = await BuildClientPlanAsync(pub, _publishCts.Token).ConfigureAwait(true);
                // No local files means nothing to publish, and Save does not post the note.
                if (quick == null)
                {
                    SetPublishStatus("Nothing to publish: no client files found next to the launcher.", "AmberBright");
                    return false;
                }

                // The full path runs when there is no snapshot or the admin ticked full check.
                // Otherwise the snapshot's changed list is trusted.
                bool fullCheck = quick.Changed == null || CBFullCheck.IsChecked == true;
                if (!fullCheck)
                {
                    // The summary is rewritten only when there is work, so an up-to-date client
                    // keeps its existing body.
                    if (quick.HasWork)
                        ApplyPatchSummary(quick.Changed.Count, quick.Bytes, quick.Removed.Count);

                    // Only the changed files are synced. An upload failure stops before the
                    // manifest moves.
                    if (quick.Changed.Count > 0)
                    {
                        var upload = await pub.SyncAsync(quick.Changed, dryRun: false, PublishProgress(), _publishCts.Token).ConfigureAwait(true);
                        if (!upload.Ok) { SetPublishStatus(upload.Message, "RedBrush"); return false; }
                    }

                    // The manifest lists every scanned file and is written after the uploads, so
                    // it never points at bytes that are not there yet.
                    var quickManifest = await pub.PublishManifestAsync(pub.BuildManifestJson(quick.Files), PublishProgress(), _publishCts.Token).ConfigureAwait(true);
                    if (!quickManifest.Ok) { SetPublishStatus(quickManifest.Message, "RedBrush"); return false; }

                    PBPublish.Value = 100;
                    SetPublishStatus($"Client published: {quick.Files.Count:N0} files live, {quick.Changed.Count:N0} uploaded.", "GreenBright");
                    Logger.Info($"Client publish complete: {quick.Files.Count} files, " +
                                $"{quick.Changed.Count} uploaded, {quick.Removed.Count} removed from the manifest.");

                    // The bucket is listed for orphans only when the snapshot diff found removals.
                    if (quick.Removed.Count > 0)
                    {
                        var quickOrphans = await pub.FindOrphansAsync(quick.Files, _publishCts.Token).ConfigureAwait(true);
                        await OfferOrphanPruneAsync(pub, quick.Files, quickOrphans).ConfigureAwait(true);
                    }
                    return true;
                }

                // From here on the full scan list is compared against the bucket itself.
                var files = quick.Files;

                // Dry run first, so nothing uploads before the plan is known,
                // then the live sync runs over the same file list.
                var plan = await pub.SyncAsync(files, dryRun: true, PublishProgress(), _publishCts.Token).ConfigureAwait(true);
                // A failed dry run stops with nothing uploaded.
                if (!plan.Ok) { SetPublishStatus(plan.Message, "RedBrush"); return false; }

                // Orphans too, so a publish that would delete things says so
                // rather than doing it silently.
                SetPublishStatus("Checking for files removed from the client…", "Text3");
                // Listed before uploading, so the summary can count removals. A null result counts
                // as zero.
                var orphans = await pub.FindOrphansAsync(files, _publishCts.Token).ConfigureAwait(true);
                int removed = orphans?.Count ?? 0;

                // Refresh the editable post (idempotent rewrite).
                if (plan.Planned.Count > 0 || removed > 0)
                    ApplyPatchSummary(plan.Planned.Count, ExactPlannedBytes(plan, files), removed);

                // The live sync runs over the same list as the dry run, and only when the dry run
                // planned uploads.
                if (plan.Planned.Count > 0)
                {
                    var upload = await pub.SyncAsync(files, dryRun: false, PublishProgress(), _publishCts.Token).ConfigureAwait(true);
                    if (!upload.Ok) { SetPublishStatus(upload.Message, "RedBrush"); return false; }
                }

                // publish-last: the manifest moves only once all bytes it points at are live
                var manifest = pub.BuildManifestJson(files);
                // A failed manifest write returns false. The uploaded files stay in the bucket,
                // but the manifest is unchanged.
                var write = await pub.PublishManifestAsync(manifest, PublishProgress(), _publishCts.Token).ConfigureAwait(true);
                if (!write.Ok) { SetPublishStatus(write.Message, "RedBrush"); return false; }

                // Reached only after the manifest write succeeded.
                PBPublish.Value = 100;
                SetPublishStatus($"Client published — {files.Count:N0} file(s) live.", "GreenBright");
                Logger.Info($"Client publish complete: {files.Count} files, " +
                            $"{plan.Planned.Count} uploaded, {removed} removed from the manifest.");

                // Last, after the manifest move. A failure here never unwinds
                // the publish that already worked.
                await OfferOrphanPruneAsync(pub, files, orphans).ConfigureAwait(true);
                // Returns true after the orphan offer, whatever its outcome.
                return true;
            }
            catch (Exception e)
            {
                // Any exception, cancellation included, counts as a failed publish, so the note is
                // not posted.
                Logger.Error("Client publish threw", e);
                SetPublishStatus("Publish failed: " + e.Message, "RedBrush");
                return false;
            }
            finally { SetPublishBusy(false); }
        }

        /// <summary>
        /// Saves through AdminUpsertPatchNoteAsync and closes with DialogResult true on success.
        /// </summary>
        private async void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            // Ctrl+Enter calls this directly, so the disabled state is checked here too.
            if (!BtnSave.IsEnabled) return;
            string title = (TBTitle.Text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(title))
            {
                ShowFooterError("Title is required.");
                return;
            }

            // Publish gate. Confirm the action itself; a declined Yes leaves
            // the note unsaved, and a failed push leaves it unposted.
            if (CBPushClient.IsChecked == true && _publishCfg != null)
            {
                // With a usable snapshot plan and no full check, the question names the
                // changed-file count. Otherwise it stays generic.
                string detail = _lastPlan?.Changed != null && CBFullCheck.IsChecked != true
                    ? (_lastPlan.HasWork
                        ? $"{_lastPlan.Changed.Count:N0} changed file{(_lastPlan.Changed.Count == 1 ? "" : "s")} " +
                          $"({FormatBytes(_lastPlan.Bytes)})"
                        : "the client file list (no file changes)")
                    : "the client update";
                var msg = $"Publish {detail}, then post this patch note?";
                var decision = ThemedDialog.Show(this, msg, "Publish patch", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (decision != MessageBoxResult.Yes) return;

                // A publish that fails or is cancelled stops here, and the note is not saved.
                bool pushed = await PushClientAsync();
                if (!pushed)
                {
                    ShowFooterError("Client publish failed — the patch note was NOT posted.");
                    return;
                }
            }
            // The picked date is taken as local midnight and sent as UTC. Example: at UTC+2 it is
            // sent as 22:00 UTC on the previous day, which the constructor's ToLocalTime turns
            // back into the same date.
            DateTime when = DateTime.SpecifyKind(DPDate.SelectedDate ?? DateTime.UtcNow.Date, DateTimeKind.Local).ToUniversalTime();

            // Tags: the chips' selection state is the view. Join the selected
            // ones comma+space.
            string tags = string.Join(", ", SelectedTags().Select(t => t.Name));

            // Taken from _blocks, not from the editors, since every editor writes into its model
            // as it changes.
            string bodyJson = SerializeBlocks();
            TBFooterStatus.Text = "Saving…";
            TBFooterStatus.Foreground = (Brush)FindResource("Text4");
            // Disabled while the request runs. On failure it comes back on only if no publish
            // holds the busy flag.
            BtnSave.IsEnabled = false;

            // version goes up as null; the body is always the block JSON from SerializeBlocks.
            var r = await ApiHandler.AdminUpsertPatchNoteAsync(
                id: _existingId,
                version: null,
                title: title,
                summary: (TBSummary.Text ?? string.Empty).Trim(),
                body: bodyJson,
                tagsCsv: tags,
                publishedAt: when,
                isPublished: CBPublished.IsChecked == true,
                pinned: CBPinned.IsChecked == true);

            if (r == null || !r.Success)
            {
                BtnSave.IsEnabled = !_publishBusy;
                ShowFooterError(r?.Message ?? "Failed.");
                return;
            }

            // Setting DialogResult on a window opened with ShowDialog also closes it. Close runs
            // after that.
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Closes without saving, the same as Escape.
        /// </summary>
        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        // ===== Serialization =====
        private string SerializeBlocks()
        {
            // Mirrors SeedBlocksFromBodyString key for key, so a saved body loads back as the same
            // blocks.
            var arr = new JArray();
            foreach (var b in _blocks)
            {
                switch (b)
                {
                    case ParaBlockModel p:
                        arr.Add(new JObject
                        {
                            ["kind"] = "para",
                            ["text"] = p.Text ?? string.Empty,
                        });
                        break;

                    case SectionBlockModel s:
                        var itemArr = new JArray();
                        // Blank bullets are dropped and the intro is trimmed and written only when
                        // not blank. The title is written as typed.
                        foreach (var it in s.Items ?? new List<string>())
                            if (!string.IsNullOrWhiteSpace(it)) itemArr.Add(it);
                        var obj = new JObject
                        {
                            ["kind"] = "section",
                            ["title"] = s.Title ?? string.Empty,
                            ["items"] = itemArr,
                        };
                        if (!string.IsNullOrWhiteSpace(s.Text)) obj["text"] = s.Text.Trim();
                        arr.Add(obj);
                        break;

                    case ImageBlockModel im:
                        arr.Add(BuildImageJson(im));
                        break;

                    case GalleryBlockModel g:
                        var gimgs = new JArray();
                        // Gallery cells are written as full image objects, each with kind "image".
                        foreach (var im in g.Images) gimgs.Add(BuildImageJson(im));
                        arr.Add(new JObject
                        {
                            ["kind"] = "gallery",
                            ["cols"] = g.Cols,
                            ["images"] = gimgs,
                        });
                        break;
                }
            }
            // Written as compact JSON with no indentation.
            return arr.ToString(Formatting.None);
        }

        /// <summary>
        /// Writes "src" only, although the loader also accepts "source". A null ratio is written as
        /// 16/9.
        /// </summary>
        private static JObject BuildImageJson(ImageBlockModel im)
        {
            return new JObject
            {
                ["kind"] = "image",
                ["src"] = im.Source ?? string.Empty,
                ["alt"] = im.Alt ?? string.Empty,
                ["caption"] = im.Caption ?? string.Empty,
                ["aspectRatio"] = im.AspectRatio ?? "16/9",
            };
        }

        // ===== Status footer =====
        private void ShowFooterError(string message)
        {
            // Errors use the dialog error brush and stay until another status replaces them.
            TBFooterStatus.Text = message;
            TBFooterStatus.Foreground = (Brush)FindResource("DialogError");
        }

        /// <summary>
        /// Null or empty restores the idle hint. Any other message shows as an error.
        /// </summary>
        private void UpdateFooterError(string message)
        {
            if (string.IsNullOrEmpty(message))
            {
                TBFooterStatus.Text = "Hover any block for ▲ ▼ ✕ controls · Ctrl-Enter saves · Esc cancels.";
                TBFooterStatus.Foreground = (Brush)FindResource("Text4");
                return;
            }
            ShowFooterError(message);
        }

        // ===== Utilities =====
        private static bool IsImageFile(string path)
        {
            // The extension check ignores case. Example: "SHOT.PNG" passes, while ".bmp" files or
            // paths with no extension fail.
            if (string.IsNullOrEmpty(path)) return false;
            var ext = System.IO.Path.GetExtension(path)?.ToLowerInvariant();
            return ext == ".png" || ext == ".jpg" || ext == ".jpeg" || ext == ".webp" || ext == ".gif";
        }

        /// <summary>
        /// Example: " Hotfix, ,QoL " gives ["Hotfix", "QoL"]. Null or whitespace gives an empty
        /// array.
        /// </summary>
        private static string[] SplitTags(string csv)
        {
            if (string.IsNullOrWhiteSpace(csv)) return Array.Empty<string>();
            return csv.Split(',')
                      .Select(s => s.Trim())
                      .Where(s => s.Length > 0)
                      .ToArray();
        }

        /// <summary>Wraps a TextBox with a floating placeholder text element
        /// that hides when the TextBox has content.</summary>
        private FrameworkElement WithPlaceholder(TextBox tb, string placeholder)
        {
            // The placeholder uses the box's font size and tracks its text through TextChanged, so
            // callers pass a box that already has its text set.
            var grid = new Grid { Children = { tb } };
            var ph = new TextBlock
            {
                Text = placeholder,
                IsHitTestVisible = false,
                Foreground = (Brush)FindResource("Text5"),
                FontSize = tb.FontSize,
                FontStyle = FontStyles.Italic,
                Margin = new Thickness(12, 0, 12, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Visibility = string.IsNullOrEmpty(tb.Text) ? Visibility.Visible : Visibility.Collapsed,
            };
            tb.TextChanged += (_, __) => ph.Visibility = string.IsNullOrEmpty(tb.Text)
                ? Visibility.Visible : Visibility.Collapsed;
            grid.Children.Add(ph);
            return grid;
        }

        // ===== Block kinds (discriminated by C# type, not a Kind enum) =====
        private abstract class BlockModel
        {
            /// <summary>
            /// Each subclass returns its JSON kind name, although SerializeBlocks chooses by C#
            /// type rather than by this property.
            /// </summary>
            public abstract string Kind { get; }
            /// <summary>
            /// UI references set by BuildBlockShell and replaced on every rebuild.
            /// </summary>
            public Border Shell;
            public Button MoveUpBtn, MoveDownBtn;
        }
        /// <summary>
        /// Plain text written as a "para" block.
        /// </summary>
        private sealed class ParaBlockModel : BlockModel
        {
            public override string Kind => "para";
            public string Text { get; set; } = string.Empty;
        }
        /// <summary>
        /// A heading, an optional intro and bullet items. Items is index-aligned with the rows in
        /// BulletsPanel.
        /// </summary>
        private sealed class SectionBlockModel : BlockModel
        {
            public override string Kind => "section";
            public string Title { get; set; } = string.Empty;
            public string Text { get; set; } = string.Empty;
            public List<string> Items { get; set; } = new List<string>();
            /// <summary>
            /// Set by the section editor so bullet rows can find their live position.
            /// </summary>
            public StackPanel BulletsPanel;
        }
        /// <summary>
        /// One image's source URL or path, alt text, caption and ratio, plus references to its
        /// editor controls. The same model serves standalone blocks and gallery cells.
        /// </summary>
        private sealed class ImageBlockModel : BlockModel
        {
            public override string Kind => "image";
            public string Source { get; set; } = string.Empty;
            public string Alt { get; set; } = string.Empty;
            public string Caption { get; set; } = string.Empty;
            public string AspectRatio { get; set; } = "16/9";
            /// <summary>
            /// Set by BuildImagePreview. Loading, resizing and upload overlays all draw into it and
            /// do nothing while it is null.
            /// </summary>
            public Border PreviewSurface;
            public TextBox SourceTextBox;
            // Prototype/[modal-patchnoteedit]: 'uploading' state. The source
            // box is read-only until the upload returns.
            public TextBlock UploadOverlayText;
            public Border UploadOverlay;
            public System.Windows.Shapes.Rectangle UploadProgressBar;
            /// <summary>
            /// True from the start of an upload until the response returns, whether it succeeded or
            /// not.
            /// </summary>
            public bool IsUploading;
        }
        /// <summary>
        /// Loader and column chips keep this between 2 and 4. The editor grid shows at most 3
        /// columns.
        /// </summary>
        private sealed class GalleryBlockModel : BlockModel
        {
            public override string Kind => "gallery";
            public int Cols { get; set; } = 2;
            public List<ImageBlockModel> Images { get; set; } = new List<ImageBlockModel>();
            /// <summary>
            /// Created in BuildGalleryEditor and refilled by BuildGalleryCells.
            /// </summary>
            public Grid CellGrid;
            public StackPanel ColumnsToolbar;
            public TextBlock ImagesCountText;
        }
        /// <summary>
        /// One chip: preset or custom, its tone key and whether it is currently selected.
        /// </summary>
        private sealed class TagChipModel
        {
            public string Name { get; set; }
            public string Tone { get; set; }
            public bool IsCustom { get; set; }
            public bool Selected { get; set; }
        }

        /// <summary>What the client was checked to contain, against the last
        /// published snapshot. Changed/Removed are null when there is no
        /// snapshot to diff against and only the file list is known.</summary>
        private sealed class ClientPlan
        {
            /// <summary>
            /// Files is always set. Changed and Removed are either both set from a diff or both
            /// null.
            /// </summary>
            public List<ClientPublisher.FileEntry> Files;
            public List<ClientPublisher.FileEntry> Changed;
            public List<string> Removed;

            /// <summary>
            /// Sums only changed files. Example: sizes 100, 200 and 300 give 600. A null Changed
            /// list gives 0.
            /// </summary>
            public long Bytes => Changed?.Sum(f => f.Size) ?? 0L;
            /// <summary>
            /// True when anything changed or was removed. A plan with no snapshot reports no work.
            /// </summary>
            public bool HasWork => (Changed?.Count ?? 0) > 0 || (Removed?.Count ?? 0) > 0;
        }
    }
}
