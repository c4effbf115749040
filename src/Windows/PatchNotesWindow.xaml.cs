/*
 * Loads patch notes asynchronously when the window opens and shows them as a searchable, clickable
 * list beside a detail pane for the selected note, with Newer/Older paging. The full result sits
 * in _all, and ApplyFilter copies the matching subset into _filtered in the same order. RenderRows
 * then rebuilds the list rows from _filtered and records each row in _rowsByNoteId so that
 * RefreshRowSelection can restyle them later. SelectNote resolves ids against _all, so the
 * selected note may be one the current search hides. The pager always works on positions in
 * _filtered.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Quavilia.Libs;
using static Quavilia.Libs.Newton;

namespace Quavilia.Windows
{
    public partial class PatchNotesWindow : Window
    {
        /// <summary>
        /// Picks the font size, padding and right margin used in MakeTagChip; list rows use Xs and
        /// the detail header uses Md.
        /// </summary>
        private enum ChipSize { Xs, Sm, Md }

        /// <summary>
        /// The three brushes that ResolveTone picks for a chip: background, text and border.
        /// </summary>
        private struct ChipTone
        {
            public Brush Bg;
            public Brush Fg;
            public Brush Bd;
        }

        /// <summary>
        /// Maps a tag label to a tone name for ResolveTone. Matching ignores case, so "hotfix"
        /// finds "Hotfix". Any label not listed here falls back to the neutral tone.
        /// </summary>
        private static readonly Dictionary<string, string> TagTone = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Major", "gold" },
            { "Hotfix", "red" },
            { "Content", "green" },
            { "Balance", "purple" },
            { "Server", "amber" },
            { "Pets", "steel" },
            { "Class", "purple" },
            { "Events", "gold" },
            { "Awakening", "purple" }
        };

        /// <summary>
        /// Every note returned by the load. It is replaced as a whole and is never null after
        /// Window_Loaded, because a failed or null result becomes an empty list.
        /// </summary>
        private List<PatchNote> _all = new List<PatchNote>();
        /// <summary>
        /// The notes matching the current search, in the order of _all. It drives the list rows and
        /// the pager positions.
        /// </summary>
        private List<PatchNote> _filtered = new List<PatchNote>();
        /// <summary>
        /// Id of the note shown in the detail pane, or null before the first selection. It can name
        /// a note that the current filter hides.
        /// </summary>
        private string _selectedId;
        /// <summary>
        /// Note to select first after loading. It is used only if a note with this exact id passes
        /// the filter.
        /// </summary>
        private readonly string _initialNoteId;
        /// <summary>
        /// Note id to outer row Border, rebuilt by every RenderRows. Notes with a null id get a row
        /// but no entry, so they are never highlighted. If two notes share an id, the later row
        /// replaces the earlier one.
        /// </summary>
        private readonly Dictionary<string, Border> _rowsByNoteId = new Dictionary<string, Border>(StringComparer.Ordinal);

        /// <summary>
        /// Only stores the requested id; the notes are fetched later in Window_Loaded.
        /// </summary>
        public PatchNotesWindow(string initialNoteId = null)
        {
            InitializeComponent();
            _initialNoteId = initialNoteId;
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            VisualTreeUtil.TitleBarDrag(this, e);
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// Async void handler for the window's Loaded event. A thrown exception is logged, and both
        /// a throw and a null result leave an empty list, so the count, filter and selection steps
        /// always run. The initial note wins if it is in the filtered list; otherwise the first
        /// filtered note is chosen. For example, with an unknown id and three notes, the first of
        /// the three is selected.
        /// </summary>
        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            TBDetailStatus.Visibility = Visibility.Visible;
            TBDetailStatus.Text = "loading…";

            try
            {
                var notes = await ApiHandler.GetPatchNotesAsync();
                _all = notes ?? new List<PatchNote>();
            }
            catch (Exception ex)
            {
                Logger.Warn("PatchNotes load failed", ex);
                _all = new List<PatchNote>();
            }

            // The pill counts all loaded notes, not the filtered ones, giving "1 note", "0 notes"
            // or "12 notes".
            TBCountPill.Text = _all.Count == 1 ? "1 note" : _all.Count + " notes";
            ApplyFilter();

            // Searched in _filtered, not _all, with an ordinal comparison, so the id must match
            // exactly, including case.
            var initial = !string.IsNullOrEmpty(_initialNoteId)
                ? _filtered.FirstOrDefault(n => string.Equals(n.Id, _initialNoteId, StringComparison.Ordinal))
                : null;
            if (initial == null) initial = _filtered.FirstOrDefault();
            // Selecting a note hides the loading status through RenderDetail.
            if (initial != null) SelectNote(initial.Id);
            else
            {
                // Nothing to select, so the status line stays visible with this message instead of
                // "loading…".
                TBDetailStatus.Text = "No patch notes available.";
                TBDetailStatus.Visibility = Visibility.Visible;
                // With _selectedId still null, this shows "0 / 0" and disables both pager buttons.
                UpdatePager();
            }
        }

        // ── Search ──────────────────────────────────────────────────────
        private void TBSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The placeholder and the clear button are shown in opposite states: one appears
            // exactly when the other is hidden.
            var hasText = !string.IsNullOrEmpty(TBSearch.Text);
            TBSearchPlaceholder.Visibility = hasText ? Visibility.Collapsed : Visibility.Visible;
            BtnSearchClear.Visibility = hasText ? Visibility.Visible : Visibility.Collapsed;
            // Rebuilds every list row on each keystroke.
            ApplyFilter();

            // The detail pane keeps showing the selected note even when the
            // filter hides it; only the pager is refreshed.
            if (_selectedId != null && !_filtered.Any(n => n.Id == _selectedId))
            {
                UpdatePager();
            }
            else
            {
                UpdatePager();
            }
        }

        /// <summary>
        /// Emptying the text raises TextChanged, which refilters back to the full list. Focus then
        /// returns to the search box.
        /// </summary>
        private void BtnSearchClear_Click(object sender, RoutedEventArgs e)
        {
            TBSearch.Text = string.Empty;
            TBSearch.Focus();
        }

        /// <summary>
        /// Trims the query. An empty query copies all notes; otherwise a note matches when the
        /// query is a case-insensitive substring of its Title, its Version or any non-empty tag.
        /// For example, "hot" matches tag "Hotfix" and "1.2" matches Version "1.2.3". Summary is
        /// not searched. It always ends by rebuilding the rows.
        /// </summary>
        private void ApplyFilter()
        {
            var q = (TBSearch.Text ?? string.Empty).Trim();
            if (q.Length == 0)
            {
                _filtered = new List<PatchNote>(_all);
            }
            else
            {
                _filtered = _all.Where(n =>
                    (!string.IsNullOrEmpty(n.Title) && n.Title.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0) ||
                    (!string.IsNullOrEmpty(n.Version) && n.Version.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0) ||
                    (n.Tags != null && n.Tags.Any(t => !string.IsNullOrEmpty(t) && t.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0)))
                    .ToList();
            }
            RenderRows();
        }

        // ── List rendering ──────────────────────────────────────────────
        private void RenderRows()
        {
            // The map is cleared together with the children so that RefreshRowSelection never
            // touches rows that are no longer displayed.
            RowsHost.Children.Clear();
            _rowsByNoteId.Clear();

            // The message quotes the raw, untrimmed search text. With no notes loaded and an empty
            // search it reads: No notes match "".
            if (_filtered.Count == 0)
            {
                var empty = new TextBlock
                {
                    Text = "No notes match \"" + TBSearch.Text + "\".",
                    Foreground = Res<Brush>("TextMuted"),
                    FontSize = 12,
                    FontStyle = FontStyles.Italic,
                    TextAlignment = TextAlignment.Center,
                    Margin = new Thickness(20, 40, 20, 40)
                };
                RowsHost.Children.Add(empty);
                return;
            }

            foreach (var n in _filtered)
            {
                var row = BuildListRow(n);
                RowsHost.Children.Add(row);
                // Only rows with an id can be highlighted or scrolled to later.
                if (n.Id != null) _rowsByNoteId[n.Id] = row;
            }
            // New rows start transparent, so the current selection's highlight has to be applied
            // again after each rebuild.
            RefreshRowSelection();
        }

        /// <summary>
        /// Builds one list row as outer Border &gt; inner Border &gt; Grid. The Grid holds four
        /// auto-height rows: version and date, title, tag chips and summary. RefreshRowSelection
        /// finds the version label by walking this exact nesting, so changing the child order or
        /// the element types here stops the selected row's version from being tinted.
        /// </summary>
        private Border BuildListRow(PatchNote n)
        {
            // Tag holds the note id, which the hover and click handlers read back.
            var outer = new Border
            {
                Background = Brushes.Transparent,
                BorderBrush = Res<Brush>("StrokeSoft"),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Cursor = Cursors.Hand,
                Tag = n.Id
            };
            // The transparent 2px left border reserves room for the selection accent, so
            // highlighting a row does not shift its content.
            var inner = new Border
            {
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(2, 0, 0, 0),
                BorderBrush = Brushes.Transparent,
                Padding = new Thickness(12, 12, 14, 12)
            };
            var stack = new Grid();
            stack.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            stack.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            stack.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            stack.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // Top row: version mono + date mono (flush right)
            var top = new Grid();
            // Three columns (auto, star, auto): the star spacer pushes the date to the right edge.
            top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            top.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Shows "v" plus the version, e.g. "v2.1", or "v—" when the version is missing.
            var ver = new TextBlock
            {
                Text = "v" + (n.Version ?? "—"),
                FontFamily = (FontFamily)FindResource("Mono"),
                FontSize = 10,
                FontWeight = FontWeights.SemiBold,
                Foreground = Res<Brush>("TextFaint"),
                VerticalAlignment = VerticalAlignment.Center
            };
            ver.SetValue(TextOptions.TextFormattingModeProperty, TextFormattingMode.Ideal);

            var dateTb = new TextBlock
            {
                Text = n.RelativeDate ?? string.Empty,
                FontFamily = (FontFamily)FindResource("Mono"),
                FontSize = 10,
                Foreground = Res<Brush>("TextFaint"),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(ver, 0);
            Grid.SetColumn(dateTb, 2);
            // The version label must be the first child; RefreshRowSelection reads index 0.
            top.Children.Add(ver);
            top.Children.Add(dateTb);
            top.Margin = new Thickness(0, 0, 0, 4);
            Grid.SetRow(top, 0);
            stack.Children.Add(top);

            // Title
            var titleTb = new TextBlock
            {
                Text = n.Title ?? string.Empty,
                FontFamily = new FontFamily("pack://application:,,,/Assets/Fonts/#Marcellus"),
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                Foreground = Res<Brush>("TextMain"),
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 0, 0, 6)
            };
            // The title stays on a single line and is cut with an ellipsis.
            Grid.SetRow(titleTb, 1);
            stack.Children.Add(titleTb);

            // Tag chips (size xs)
            var chipsRow = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
            // Shows at most three chips, skipping blank tags. The "+N" counter subtracts three
            // from the full tag count, blanks included, so five tags show three chips and "+2".
            if (n.Tags != null && n.Tags.Count > 0)
            {
                int shown = 0;
                foreach (var tag in n.Tags)
                {
                    if (string.IsNullOrWhiteSpace(tag)) continue;
                    // Checked before adding, so the loop stops after the third visible chip.
                    if (shown >= 3) break;
                    chipsRow.Children.Add(MakeTagChip(tag, ChipSize.Xs));
                    shown++;
                }
                if (n.Tags.Count > 3)
                {
                    var more = new TextBlock
                    {
                        Text = "+" + (n.Tags.Count - 3),
                        FontSize = 9,
                        Foreground = Res<Brush>("TextFaint"),
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(2, 0, 0, 0)
                    };
                    chipsRow.Children.Add(more);
                }
            }
            Grid.SetRow(chipsRow, 2);
            stack.Children.Add(chipsRow);

            // Summary
            var summary = new TextBlock
            {
                Text = n.Summary ?? string.Empty,
                FontSize = 11.5,
                Foreground = Res<Brush>("TextMuted"),
                TextWrapping = TextWrapping.Wrap,
                TextTrimming = TextTrimming.WordEllipsis,
                LineHeight = 17,
                LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
                MaxHeight = 34
            };
            // The summary's MaxHeight of 34 fits two lines at LineHeight 17, and longer text ends
            // in a word ellipsis.
            Grid.SetRow(summary, 3);
            stack.Children.Add(summary);

            inner.Child = stack;
            outer.Child = inner;

            // Hovering gives an unselected row a faint background. The selected row's gold
            // background is left alone on enter and on leave.
            outer.MouseEnter += (s, _) =>
            {
                if (_selectedId == (string)outer.Tag) return;
                outer.Background = Res<Brush>("White02");
            };
            outer.MouseLeave += (s, _) =>
            {
                if (_selectedId == (string)outer.Tag) return;
                outer.Background = Brushes.Transparent;
            };
            // Clicking anywhere in the row selects its note. Rows without an id do nothing.
            outer.MouseLeftButtonUp += (s, _) =>
            {
                var id = (string)outer.Tag;
                if (!string.IsNullOrEmpty(id)) SelectNote(id);
            };

            return outer;
        }

        /// <summary>
        /// Applies the selected or unselected look to every mapped row: background, left accent and
        /// version label colour. The casts use `as` with null checks, so a row with a different
        /// structure skips the tinting instead of throwing.
        /// </summary>
        private void RefreshRowSelection()
        {
            foreach (var kv in _rowsByNoteId)
            {
                bool isSelected = string.Equals(kv.Key, _selectedId, StringComparison.Ordinal);
                var outer = kv.Value;
                var inner = outer.Child as Border;
                // This also clears any hover background left on rows that are not selected.
                outer.Background = isSelected ? Res<Brush>("GoldSoft") : Brushes.Transparent;
                if (inner != null)
                {
                    inner.BorderBrush = isSelected ? Res<Brush>("GoldBrush") : Brushes.Transparent;
                    var grid = inner.Child as Grid;
                    if (grid != null && grid.Children.Count > 0)
                    {
                        // First child is the date row's columnar grid; tint the version label.
                        var dateRow = grid.Children[0] as Grid;
                        if (dateRow != null && dateRow.Children.Count > 0)
                        {
                            var verTb = dateRow.Children[0] as TextBlock;
                            if (verTb != null)
                            {
                                verTb.Foreground = isSelected ? Res<Brush>("GoldBrush") : Res<Brush>("TextFaint");
                            }
                        }
                    }
                }
            }
        }

        // ── Selection ───────────────────────────────────────────────────
        private void SelectNote(string id)
        {
            // Looks the id up in _all, so a note hidden by the search can still be shown. An
            // unknown id returns without changing anything. _selectedId is set first because every
            // following step reads it.
            var note = _all.FirstOrDefault(n => string.Equals(n.Id, id, StringComparison.Ordinal));
            if (note == null) return;
            _selectedId = id;
            RefreshRowSelection();
            RenderDetail(note);
            UpdatePager();
            // A newly selected note always starts at the top of the detail scroller.
            SVBody.ScrollToHome();
            ScrollSelectedRowIntoView();
        }

        /// <summary>
        /// Does nothing when nothing is selected or when the selected note has no rendered row, for
        /// example because the filter hides it. Any exception from BringIntoView is swallowed.
        /// </summary>
        private void ScrollSelectedRowIntoView()
        {
            if (_selectedId == null) return;
            Border row;
            if (!_rowsByNoteId.TryGetValue(_selectedId, out row)) return;
            try { row.BringIntoView(); } catch { /* layout not ready */ }
        }

        // ── Pager ───────────────────────────────────────────────────────
        private void UpdatePager()
        {
            // The position comes from _filtered. It is -1 when the selected note is filtered out,
            // which gives "0 / 0" and disables both buttons while the detail pane stays as it is.
            int idx = _selectedId == null ? -1 : _filtered.FindIndex(n => n.Id == _selectedId);
            int total = _filtered.Count;

            if (idx < 0 || total == 0)
            {
                TBPagerPos.Text = "0 / 0";
                BtnNewer.IsEnabled = false;
                BtnOlder.IsEnabled = false;
                ApplyPagerColors(false, false);
                TBAbsDate.Text = string.Empty;
                return;
            }

            // With five notes and the first selected, this shows "1 / 5", disables Newer and
            // enables Older. Newer moves to a lower index and Older to a higher one.
            TBPagerPos.Text = (idx + 1) + " / " + total;
            BtnNewer.IsEnabled = idx > 0;
            BtnOlder.IsEnabled = idx < total - 1;
            ApplyPagerColors(BtnNewer.IsEnabled, BtnOlder.IsEnabled);

            var n = _filtered[idx];
            TBAbsDate.Text = n.DisplayDate ?? string.Empty;
        }

        /// <summary>
        /// Colours the text labels and arrow strokes to match the buttons' enabled state: Text2
        /// when enabled, TextFaint when disabled.
        /// </summary>
        private void ApplyPagerColors(bool newerEnabled, bool olderEnabled)
        {
            var active = Res<Brush>("Text2");
            var muted = Res<Brush>("TextFaint");
            TBNewerLabel.Foreground = newerEnabled ? active : muted;
            ArrowNewer.Stroke = newerEnabled ? active : muted;
            TBOlderLabel.Foreground = olderEnabled ? active : muted;
            ArrowOlder.Stroke = olderEnabled ? active : muted;
        }

        private void BtnNewer_Click(object sender, RoutedEventArgs e)
        {
            // If the selected note is filtered out, idx is -1 and nothing happens.
            int idx = _filtered.FindIndex(n => n.Id == _selectedId);
            if (idx > 0) SelectNote(_filtered[idx - 1].Id);
        }

        private void BtnOlder_Click(object sender, RoutedEventArgs e)
        {
            int idx = _filtered.FindIndex(n => n.Id == _selectedId);
            // Checks both bounds, so a missing selection or the last position is a no-op.
            if (idx >= 0 && idx < _filtered.Count - 1) SelectNote(_filtered[idx + 1].Id);
        }

        // ── Detail render ───────────────────────────────────────────────
        private void RenderDetail(PatchNote note)
        {
            // Fills the detail header and body for one note and hides the status line.
            TBDetailStatus.Visibility = Visibility.Collapsed;

            // Eyebrow: "PATCH V<version> · <relative date>"; a missing
            // version shows as a dash.
            string verText = string.IsNullOrEmpty(note.Version) ? "—" : note.Version;
            string relativeDate = note.RelativeDate ?? string.Empty;
            // Version "2.1" with RelativeDate "3 days ago" gives "PATCH V2.1  ·  3 DAYS AGO".
            // Without a date, the separator is dropped as well.
            RunEyebrow.Text = "PATCH V" + verText.ToUpperInvariant() +
                              (string.IsNullOrEmpty(relativeDate) ? "" : "  ·  " + relativeDate.ToUpperInvariant());

            TBDetailTitle.Text = note.Title ?? string.Empty;

            // Render tag chips as Size=md in the detail header.
            DetailTagsHost.Items.Clear();
            // The header shows every non-blank tag with no limit. The margin set on each chip
            // replaces the one from MakeTagChip and adds bottom spacing for wrapped lines.
            if (note.Tags != null)
            {
                foreach (var tag in note.Tags)
                {
                    if (string.IsNullOrWhiteSpace(tag)) continue;
                    var chip = MakeTagChip(tag, ChipSize.Md);
                    chip.Margin = new Thickness(0, 0, 5, 5);
                    DetailTagsHost.Items.Add(chip);
                }
            }

            // Body blocks
            BlocksHost.Children.Clear();
            // With no body blocks, a non-blank Summary is shown as a single paragraph; otherwise
            // the body stays empty.
            var blocks = note.GetBlocks();
            if (blocks.Count == 0)
            {
                if (!string.IsNullOrWhiteSpace(note.Summary))
                    BlocksHost.Children.Add(BuildParagraph(note.Summary));
                return;
            }
            foreach (var blk in blocks)
            {
                var ui = BuildBlock(blk);
                // BuildBlock returns null for block types it does not handle, and those are
                // skipped.
                if (ui != null) BlocksHost.Children.Add(ui);
            }
        }

        /// <summary>
        /// Chooses a builder by the block's runtime type. A standalone image defaults to a "16/9"
        /// aspect, while images in a gallery default to "4/3".
        /// </summary>
        private FrameworkElement BuildBlock(PatchBodyBlock block)
        {
            if (block is PatchParaBlock p) return BuildParagraph(p.Text);
            if (block is PatchSectionBlock s) return BuildSection(s);
            if (block is PatchImageBlock im) return BuildScreenshot(im, im.AspectRatio ?? "16/9");
            if (block is PatchGalleryBlock g) return BuildGallery(g);
            return null;
        }

        private FrameworkElement BuildParagraph(string text)
        {
            var tb = new TextBlock
            {
                FontSize = 13.5,
                Foreground = Res<Brush>("Text2"),
                LineHeight = 22,
                LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 18)
            };
            // PatchNoteText.Fill gets the target block, the text and TextMain as a second brush
            // next to the block's own Text2 foreground.
            PatchNoteText.Fill(tb, text, Res<Brush>("TextMain"));
            return tb;
        }

        /// <summary>
        /// A section is an optional uppercased heading, an optional intro paragraph and one bullet
        /// per item. The heading is built every time but is added only when the title is non-blank.
        /// </summary>
        private FrameworkElement BuildSection(PatchSectionBlock s)
        {
            var stack = new StackPanel { Margin = new Thickness(0, 0, 0, 22) };

            var heading = new TextBlock
            {
                Text = (s.Title ?? string.Empty).ToUpperInvariant(),
                FontFamily = new FontFamily("pack://application:,,,/Assets/Fonts/#Marcellus"),
                FontSize = 13,
                FontWeight = FontWeights.Bold,
                Foreground = Res<Brush>("GoldBrush"),
                Margin = new Thickness(0, 0, 0, 10)
            };
            if (!string.IsNullOrWhiteSpace(s.Title))
                stack.Children.Add(heading);

            if (!string.IsNullOrWhiteSpace(s.Text))
            {
                var intro = new TextBlock
                {
                    FontSize = 13,
                    Foreground = Res<Brush>("Text2"),
                    LineHeight = 20,
                    LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 10)
                };
                PatchNoteText.Fill(intro, s.Text, Res<Brush>("TextMain"));
                stack.Children.Add(intro);
            }

            // Bullets — small gold square (4×4).
            if (s.Items != null)
            {
                foreach (var item in s.Items)
                {
                    // Null items are skipped, but an empty string still produces a bullet.
                    if (item == null) continue;
                    stack.Children.Add(BuildBullet(item));
                }
            }

            return stack;
        }

        /// <summary>
        /// A two-column grid with the mark in an auto column and the wrapped text in a star column.
        /// The 8px top margin on the 4px mark centres it in the first 20px line, since (20 − 4) / 2
        /// = 8.
        /// </summary>
        private FrameworkElement BuildBullet(string text)
        {
            var grid = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var mark = new System.Windows.Shapes.Rectangle
            {
                Width = 4,
                Height = 4,
                Fill = Res<Brush>("GoldBrush"),
                RadiusX = 1, RadiusY = 1,
                Margin = new Thickness(0, 8, 10, 0),
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            Grid.SetColumn(mark, 0);
            grid.Children.Add(mark);

            var body = new TextBlock
            {
                FontSize = 13,
                Foreground = Res<Brush>("Text2"),
                LineHeight = 20,
                LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
                TextWrapping = TextWrapping.Wrap
            };
            PatchNoteText.Fill(body, text, Res<Brush>("TextMain"));
            Grid.SetColumn(body, 1);
            grid.Children.Add(body);

            return grid;
        }

        /// <summary>
        /// Draws a framed, striped placeholder with a radial glow and a label. An image is layered
        /// on top only when the source is an absolute https URI, and an optional italic caption
        /// goes underneath.
        /// </summary>
        private FrameworkElement BuildScreenshot(PatchImageBlock im, string aspect)
        {
            var wrap = new StackPanel { Margin = new Thickness(0, 0, 0, 22) };

            var shell = new Border
            {
                CornerRadius = new CornerRadius(8),
                BorderBrush = Res<Brush>("StrokeSoft"),
                BorderThickness = new Thickness(1),
                ClipToBounds = true,
                SnapsToDevicePixels = true,
                Background = MakeStripedBrush()
            };

            // Aspect ratio is enforced by setting the shell's Height from its
            // measured Width via the parsed ratio.
            double aspectRatio = ParseAspect(aspect);
            // Height is derived from the width: a width of 640 with "16/9" gives 360. Setting
            // Height raises SizeChanged again, so events where the width did not change are
            // ignored to avoid a loop.
            shell.SizeChanged += (_, e) =>
            {
                if (!e.WidthChanged) return; // height updates are our own
                if (e.NewSize.Width > 0)
                    shell.Height = e.NewSize.Width / aspectRatio;
            };

            var content = new Grid();
            var glow = new Border
            {
                Background = new RadialGradientBrush(
                    System.Windows.Media.Color.FromArgb(0x24, 0xD5, 0x9E, 0x50),
                    System.Windows.Media.Color.FromArgb(0x00, 0xD5, 0x9E, 0x50))
                {
                    GradientOrigin = new Point(0.5, 0.5),
                    Center = new Point(0.5, 0.5),
                    RadiusX = 0.7,
                    RadiusY = 0.5
                }
            };
            content.Children.Add(glow);

            // The label shows the uppercased Alt text, or "SCREENSHOT" when Alt is empty.
            var labelTB = new TextBlock
            {
                Text = "\u2610  " + (string.IsNullOrEmpty(im.Alt) ? "SCREENSHOT" : im.Alt.ToUpperInvariant()),
                FontFamily = (FontFamily)FindResource("Mono"),
                FontSize = 11,
                Foreground = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0x47, 0xFF, 0xFF, 0xFF)),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                Padding = new Thickness(16, 0, 16, 0)
            };
            content.Children.Add(labelTB);

            // Relative paths, invalid strings and non-https schemes keep the placeholder.
            if (!string.IsNullOrWhiteSpace(im.Source) && Uri.TryCreate(im.Source, UriKind.Absolute, out var uri)
                && uri.Scheme == Uri.UriSchemeHttps)
            {
                try
                {
                    // If constructing the image throws, the catch leaves the image out and the
                    // label and glow stay visible. They are collapsed only after the image has
                    // been added successfully.
                    var img = new Image
                    {
                        Stretch = System.Windows.Media.Stretch.UniformToFill,
                        Source = new BitmapImage(uri)
                    };
                    content.Children.Add(img);
                    labelTB.Visibility = Visibility.Collapsed;
                    glow.Visibility = Visibility.Collapsed;
                }
                catch { }
            }

            shell.Child = content;
            wrap.Children.Add(shell);

            if (!string.IsNullOrWhiteSpace(im.Caption))
            {
                wrap.Children.Add(new TextBlock
                {
                    Text = im.Caption,
                    FontSize = 11.5,
                    Foreground = Res<Brush>("TextMuted"),
                    FontStyle = FontStyles.Italic,
                    LineHeight = 17,
                    LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 8, 0, 0)
                });
            }

            return wrap;
        }

        private FrameworkElement BuildGallery(PatchGalleryBlock g)
        {
            // The column count is clamped to 2–3, so Cols 0 gives 2 and Cols 5 gives 3. Rows are
            // ceil(count / cols): five images in three columns need two rows, and no images give
            // no rows.
            int cols = Math.Min(3, Math.Max(2, g.Cols));
            var grid = new Grid { Margin = new Thickness(0, 0, 0, 22) };
            for (int c = 0; c < cols; c++) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var imgs = g.Images ?? new List<PatchImageBlock>();
            int rows = (int)Math.Ceiling((double)imgs.Count / cols);
            for (int r = 0; r < rows; r++) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            for (int i = 0; i < imgs.Count; i++)
            {
                var im = imgs[i];
                string aspect = im.AspectRatio ?? "4/3";
                var child = BuildScreenshot(im, aspect);
                var childStack = child as StackPanel;
                // Removes the screenshot's own bottom margin so that spacing inside the gallery
                // comes only from the cell margins.
                if (childStack != null) childStack.Margin = new Thickness(0);
                // Image i goes to row i / cols and column i % cols; i = 4 with three columns lands
                // in row 1, column 1. Inner edges get 5px each, which makes 10px gutters, and
                // outer edges get none.
                int r = i / cols, c = i % cols;
                var cell = new Border
                {
                    Margin = new Thickness(c == 0 ? 0 : 5, r == 0 ? 0 : 5, c == cols - 1 ? 0 : 5, r == rows - 1 ? 0 : 5),
                    Background = Brushes.Transparent,
                    Child = child
                };
                Grid.SetRow(cell, r);
                Grid.SetColumn(cell, c);
                grid.Children.Add(cell);
            }

            return grid;
        }

        /// <summary>
        /// Parses "w/h" or "w:h" into w divided by h: "4/3" gives about 1.333 and "21:9" about
        /// 2.333. Invariant culture means "2.35:1" parses the same in any locale. An empty string,
        /// a leading or trailing separator, non-numeric parts or a zero or negative side all give
        /// 16/9.
        /// </summary>
        private static double ParseAspect(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return 16.0 / 9;
            int idx = s.IndexOfAny(new[] { '/', ':' });
            if (idx <= 0 || idx == s.Length - 1) return 16.0 / 9;
            double w, h;
            if (double.TryParse(s.Substring(0, idx), NumberStyles.Float, CultureInfo.InvariantCulture, out w)
                && double.TryParse(s.Substring(idx + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out h)
                && h > 0 && w > 0)
                return w / h;
            return 16.0 / 9;
        }

        /// <summary>
        /// A 16×16 tile made of a base square with a half-width rectangle drawn over its left side.
        /// The tile repeats and is rotated 45°, which gives diagonal stripes 8px wide.
        /// </summary>
        private static Brush MakeStripedBrush()
        {
            var stripe = new DrawingBrush
            {
                TileMode = TileMode.Tile,
                Viewport = new Rect(0, 0, 16, 16),
                ViewportUnits = BrushMappingMode.Absolute,
                Stretch = Stretch.None,
                Transform = new RotateTransform(45)
            };
            var group = new DrawingGroup();
            group.Children.Add(new GeometryDrawing(new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x16, 0x19, 0x1C)), null,
                new RectangleGeometry(new Rect(0, 0, 16, 16))));
            group.Children.Add(new GeometryDrawing(new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x1A, 0x21, 0x25)), null,
                new RectangleGeometry(new Rect(0, 0, 8, 16))));
            stripe.Drawing = group;
            return stripe;
        }

        // ── Tag chip ────────────────────────────────────────────────────
        private Border MakeTagChip(string label, ChipSize size)
        {
            // The size sets font, horizontal padding and vertical padding: Xs is 9/5/1, Sm is
            // 10/6/2 and Md is 11/8/3. Xs chips also get a 4px right margin instead of 5. A null
            // label shows as empty text.
            var tone = ResolveTone(label);

            double fs, padH, padV;
            switch (size)
            {
                case ChipSize.Xs: fs = 9.0;  padH = 5;  padV = 1; break;
                case ChipSize.Sm: fs = 10.0; padH = 6;  padV = 2; break;
                default:          fs = 11.0; padH = 8;  padV = 3; break;
            }

            return new Border
            {
                Background = tone.Bg,
                BorderBrush = tone.Bd,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(padH, padV, padH, padV),
                Margin = size == ChipSize.Xs ? new Thickness(0, 0, 4, 0) : new Thickness(0, 0, 5, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = (label ?? string.Empty).ToUpperInvariant(),
                    FontSize = fs,
                    FontWeight = FontWeights.Bold,
                    Foreground = tone.Fg
                }
            };
        }

        private ChipTone ResolveTone(string label)
        {
            // A null label gives a null tone and an unlisted label gives "neutral"; both fall
            // through to the default case. "Hotfix" resolves to red.
            string tone = label == null ? null : (TagTone.TryGetValue(label, out var t) ? t : "neutral");
            switch (tone)
            {
                case "gold":
                    return new ChipTone { Bg = Res<Brush>("GoldSoft"), Fg = Res<Brush>("GoldBrush"), Bd = Res<Brush>("Gold55") };
                case "red":
                    return new ChipTone { Bg = Res<Brush>("RedSoft"),  Fg = Res<Brush>("RedBrush"),  Bd = Res<Brush>("Red55") };
                case "green":
                    return new ChipTone { Bg = Res<Brush>("GreenSoft"),  Fg = Res<Brush>("GreenBright"), Bd = Res<Brush>("Green55") };
                case "amber":
                    return new ChipTone { Bg = Res<Brush>("AmberSoft"),  Fg = Res<Brush>("AmberBright"), Bd = Res<Brush>("Amber55") };
                case "steel":
                    return new ChipTone { Bg = Res<Brush>("SteelSoft"),  Fg = Res<Brush>("SteelBrush"), Bd = Res<Brush>("Steel55") };
                case "purple":
                    return new ChipTone { Bg = Res<Brush>("PurpleSoft"), Fg = Res<Brush>("PurpleBrush"), Bd = Res<Brush>("Purple55") };
                default:
                    return new ChipTone { Bg = Res<Brush>("White04"), Fg = Res<Brush>("Text3"), Bd = Res<Brush>("StrokeSoft") };
            }
        }

        /// <summary>
        /// Looks a resource up by key and casts it with `as`, so a resource of another type comes
        /// back as null instead of throwing.
        /// </summary>
        private T Res<T>(string key) where T : class => ResourceLookup.Find(this, key) as T;
    }
}
