/*
 * A WPF dialog that collects a node name, a visibility flag and, in the subcategory flavor, a
 * parent category, then hands them back through the Result properties. Each constructor fixes the
 * mode, fills the fields from the existing row, sets _ready and then runs the Update methods once
 * by hand. After that, text, checkbox and picker events keep the placeholder, counter, breadcrumb,
 * visibility row and parent chip in step. The parent popup rebuilds its rows from _categories on
 * each open and on each search keystroke. Clicking a row sets _pickedParent and closes the popup;
 * save checks the input, fills the Result properties and sets DialogResult to true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Quavilia.Libs;
using static Quavilia.Libs.Newton;

namespace Quavilia.Windows
{
    /// <summary>
    /// Create / edit dialog for catalog nodes. It runs in one of two flavors:
    ///
    ///   - category:    no parent picker. Just name + visibility. Used for both "new category" (no
    ///                  existing row) and edits that only need rename / hide / show.
    ///
    ///   - subcategory: name + visibility + a searchable parent-category picker that marks
    ///                  hidden categories with a pill.
    ///
    /// The caller reads ResultName, ResultIsVisible and (for subcategories) ResultParentCategoryId
    /// after the dialog closes with DialogResult == true.
    /// </summary>
    public partial class CatalogNodeEditDialog : Window
    {
        /// <summary>
        /// Fixed by the constructor that ran; it picks the noun, the accent colors and whether save
        /// demands a parent.
        /// </summary>
        private readonly bool _isSubcategory;
        /// <summary>
        /// The current parent choice, read by the breadcrumb, the closed chip, the row builder and
        /// save. In subcategory mode it is null only when the category list is empty.
        /// </summary>
        private AdminCategory _pickedParent;

        /// <summary>
        /// The Result properties are written only in BtnSave_Click, and ResultName holds the
        /// trimmed text.
        /// </summary>
        public string ResultName            { get; private set; }
        public bool   ResultIsVisible       { get; private set; }
        /// <summary>
        /// Stays null in category mode, because only the subcategory branch of save assigns it.
        /// </summary>
        public int?   ResultParentCategoryId { get; private set; }

        /// <summary>
        /// Set per constructor and copied straight into the placeholder TextBlock.
        /// </summary>
        private string  _placeholderName;
        /// <summary>
        /// Guards the Update methods. Assigning TBName.Text in a constructor can raise TextChanged
        /// before the other fields are ready; while this is false those calls return at once, and
        /// the constructor runs the updates itself afterwards.
        /// </summary>
        private bool    _ready;
        /// <summary>
        /// Starts empty so the filter in BuildParentRows always has a list to work on; the
        /// subcategory constructor replaces it with a sorted copy.
        /// </summary>
        private List<AdminCategory> _categories = new List<AdminCategory>();

        // Constructor for "edit a category". existing == null or Id == 0 → creating a new one.
        internal CatalogNodeEditDialog(AdminCategory existing)
        {
            // Must run first, because every line below touches named elements from the XAML.
            InitializeComponent();

            _isSubcategory    = false;
            _placeholderName  = "e.g. Costumes";
            TBNamePlaceholder.Text = _placeholderName;

            // A null row and a row with Id 0 both count as new. For example, Id 0 gives the title
            // "New category", hides the ID chip and labels the button "Create".
            bool creating = (existing == null || existing.Id == 0);
            ApplyHeader(creating, existing != null ? existing.Id : 0);

            TBName.Text = existing?.Name ?? string.Empty;
            // A new node starts visible; an existing one keeps its stored flag.
            CBVisible.IsChecked = (existing == null) || existing.IsVisible;

            // Set only after the fields are filled, so the updates below see a complete state and
            // run in a known order.
            _ready = true;
            UpdateNameUi();
            UpdateVisibilityUi();
            UpdateBreadcrumb();
            UpdateSaveLabel(creating);

            // Focus is deferred to Loaded because the text box cannot take keyboard focus before
            // the window is shown.
            Loaded += delegate { FocusName(); };
        }

        // Constructor for "edit a subcategory".
        internal CatalogNodeEditDialog(AdminSubcategory existing, List<AdminCategory> categories, int? wantedParentId)
        {
            InitializeComponent();

            _isSubcategory   = true;
            _placeholderName = "e.g. Pearl outfits";
            TBNamePlaceholder.Text = _placeholderName;
            SetSubcategoryMode();

            // Subcategory-only chrome is visible from the start. (The Category variant leaves it
            // collapsed - set in XAML.)
            SPParent.Visibility      = Visibility.Visible;
            SPCrumbParent.Visibility = Visibility.Visible;

            bool creating = (existing == null || existing.Id == 0);
            ApplyHeader(creating, existing != null ? existing.Id : 0);

            // A null list is treated as empty. The sort by SortOrder, then Name, is the order the
            // picker rows show, and ToList leaves the caller's list in its own order.
            _categories = (categories ?? new List<AdminCategory>())
                .OrderBy(c => c.SortOrder)
                .ThenBy(c => c.Name)
                .ToList();

            // The wanted id takes priority, then the existing row's CategoryId, then 0. If no
            // category has that id, the first sorted category is picked. For example, with
            // wantedParentId null, CategoryId 7 and no category 7, the first category in sort
            // order becomes the parent.
            int targetParent = wantedParentId ?? (existing != null ? existing.CategoryId : 0);
            _pickedParent = _categories.FirstOrDefault(c => c.Id == targetParent)
                        ?? _categories.FirstOrDefault();

            TBName.Text         = existing?.Name ?? string.Empty;
            CBVisible.IsChecked = (existing == null) || existing.IsVisible;

            _ready = true;
            UpdateNameUi();
            UpdateVisibilityUi();
            UpdateParentPickerClosed();
            UpdateBreadcrumb();
            UpdateSaveLabel(creating);
            // Fills the rows in advance; OpenParentPicker rebuilds them anyway.
            BuildParentRows();

            Loaded += delegate { FocusName(); };
        }

        // Swaps the accent from gold to steel for the subcategory variant: header tile, mode icon,
        // title and breadcrumb leaf (Category = gold, Subcategory = steel).
        private void SetSubcategoryMode()
        {
            // FindResource throws when a key is missing, so these resource names must exist in the
            // dialog's resources or an ancestor's.
            BModeTile.Background        = (System.Windows.Media.Brush)FindResource("SteelSoft");
            BModeTile.BorderBrush       = (System.Windows.Media.Brush)FindResource("Silver55");
            PModeIcon.Data              = (System.Windows.Media.Geometry)FindResource("CnListGlyph");
            PModeIcon.Stroke            = (System.Windows.Media.Brush)FindResource("SteelBrush");
            TBTitle.Foreground          = (System.Windows.Media.Brush)FindResource("SteelBrush");
            TBCrumbName.Foreground      = (System.Windows.Media.Brush)FindResource("SteelBrush");
        }

        // Title, subtitle, and the ID-chip visibility track create mode vs. edit mode.
        private void ApplyHeader(bool creating, int existingId)
        {
            // Example: editing subcategory Id 12 gives the title "Edit subcategory", the chip
            // "#12" and the subtitle "Saves overwrite the existing row."
            string noun = _isSubcategory ? "subcategory" : "category";
            TBTitle.Text    = creating ? "New " + noun : "Edit " + noun;
            Title           = TBTitle.Text;  // window title too - shows in taskbar tooltips etc.

            BIdChip.Visibility = creating ? Visibility.Collapsed : Visibility.Visible;
            if (!creating)
            {
                TBIdChip.Text = "#" + existingId;
            }

            // Both create subtitles depend on the mode; every edit uses the same text.
            if (creating && !_isSubcategory)   TBSubtitle.Text = "Top-level group on the player shop tree.";
            else if (creating)                 TBSubtitle.Text = "Subgroup that lives under a category.";
            else                               TBSubtitle.Text = "Saves overwrite the existing row.";
        }

        private void UpdateSaveLabel(bool creating)
        {
            TBSaveLabel.Text = creating ? "Create" : "Save changes";
        }

        // ── Chrome ────────────────────────────────────────────────────────────

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            VisualTreeUtil.TitleBarDrag(this, e);
        }

        // Click-outside collapse for the embedded parent picker. Lets the user pop the picker open
        // and dismiss it just by clicking anywhere else inside the OuterCard. We accept clicks on
        // the picker host (the chip itself) and on the popup's child (so toggling rows still works)
        // and reclassify everything else as an "outside" click.
        private void OuterCard_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // This is a Preview (tunneling) handler, so it sees the press before any child handles
            // it. It does nothing while the popup is closed.
            if (!ParentPopup.IsOpen) return;
            // A source that is not a DependencyObject skips both checks and counts as an outside
            // click.
            var src = e.OriginalSource as DependencyObject;
            if (src != null)
            {
                if (VisualTreeUtil.IsDescendantOf(src, ParentPickerHost)) return;
                // Popup content sits in its own visual tree, not under ParentPickerHost, so clicks
                // on the rows need this separate check.
                if (VisualTreeUtil.IsDescendantOf(src, ParentPopup.Child)) return;
            }
            CloseParentPicker();
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // Escape closes the picker first if it is open, and only a second Escape cancels the
            // dialog.
            if (e.Key == Key.Escape)
            {
                // Priority 1: dismiss the picker if it's open.
                if (ParentPopup.IsOpen)
                {
                    CloseParentPicker();
                    e.Handled = true;
                    return;
                }
                DialogResult = false;
                Close();
                e.Handled = true;
                return;
            }
            if (e.Key == Key.Return && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                // Ctrl+Enter goes through BtnSave_Click, so the same checks apply, and a failed
                // check leaves the dialog open.
                BtnSave_Click(this, new RoutedEventArgs());
                e.Handled = true;
            }
        }

        private void TBName_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            UpdateNameUi();
        }

        // Placeholder visibility, char counter pill and breadcrumb leaf are all driven off the
        // same name text, so the indicators stay in sync.
        private void UpdateNameUi()
        {
            // Skipped until construction finishes.
            if (!_ready) return;
            string text = TBName.Text ?? string.Empty;
            string trim = text.Trim();

            // The placeholder follows the raw text, while the counter counts trimmed text. So "  "
            // hides the placeholder but shows no pill, " ab " shows "2 chars", and "a" shows "1
            // char".
            TBNamePlaceholder.Visibility = string.IsNullOrEmpty(text)
                ? Visibility.Visible : Visibility.Collapsed;

            if (trim.Length > 0)
            {
                BCharCount.Visibility = Visibility.Visible;
                TBCharCount.Text = trim.Length + " char" + (trim.Length == 1 ? "" : "s");
            }
            else
            {
                BCharCount.Visibility = Visibility.Collapsed;
            }

            UpdateBreadcrumb();
        }

        private void FocusName()
        {
            TBName.Focus();
            if (!string.IsNullOrEmpty(TBName.Text))
            {
                TBName.SelectAll();
            }
        }

        // ── Breadcrumb ────────────────────────────────────────────────────────

        // Live "you are editing here" trail under the subtitle. For subcategories it includes the
        // picked parent's name; the leaf shows the current name, or "New node" while it is empty.
        private void UpdateBreadcrumb()
        {
            if (!_ready) return;

            if (_isSubcategory)
            {
                TBCrumbParent.Text = _pickedParent?.Name ?? "(pick a parent)";
                // An unset parent gets a dimmer tone so it reads as "needs picking".
                TBCrumbParent.Foreground = (_pickedParent != null)
                    ? (System.Windows.Media.Brush)FindResource("Text3")
                    : (System.Windows.Media.Brush)FindResource("Text5");
            }

            // Whitespace-only text trims to empty, so the leaf falls back to the italic "New
            // node".
            string nameTrim = (TBName.Text ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(nameTrim))
            {
                TBCrumbName.Text = "New node";
                TBCrumbName.Foreground = (System.Windows.Media.Brush)FindResource("Text5");
                TBCrumbName.FontStyle  = FontStyles.Italic;
                TBCrumbName.FontWeight = FontWeights.Normal;
            }
            else
            {
                TBCrumbName.Text = nameTrim;
                // The filled leaf uses the mode's accent: steel for subcategories, gold for
                // categories.
                TBCrumbName.Foreground = _isSubcategory
                    ? (System.Windows.Media.Brush)FindResource("SteelBrush")
                    : (System.Windows.Media.Brush)FindResource("GoldBrush");
                TBCrumbName.FontStyle  = FontStyles.Normal;
                TBCrumbName.FontWeight = FontWeights.SemiBold;
            }
        }

        // ── Visibility row ────────────────────────────────────────────────────

        private void CBVisible_Click(object sender, RoutedEventArgs e)
        {
            UpdateVisibilityUi();
        }

        // Clicking anywhere on the row toggles the hidden state. Clicks on the box itself are
        // left to the CheckBox.
        private void BVisibilityRow_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The CheckBox toggles itself and raises CBVisible_Click. Toggling here as well would
            // undo that change, so a press whose source is the box is ignored.
            if (e.OriginalSource is System.Windows.Controls.CheckBox) return; // box click bubbles to us
            // A null IsChecked counts as unchecked, so this toggle turns it to true.
            CBVisible.IsChecked = !(CBVisible.IsChecked ?? false);
            UpdateVisibilityUi();
            e.Handled = true;
        }

        // Drives the row tone + title/body copy + state pill (icon, color, background) off the
        // single checkbox flag. A hidden row gets a darker neutral treatment so the difference
        // reads at a glance from across the dialog.
        private void UpdateVisibilityUi()
        {
            if (!_ready) return;
            // A null state is treated as hidden, the same rule save uses.
            bool visible = CBVisible.IsChecked ?? false;
            string noun  = _isSubcategory ? "subcategory" : "category";

            if (visible)
            {
                BVisibilityRow.Background  = (System.Windows.Media.Brush)FindResource("CnGreen0D");
                BVisibilityRow.BorderBrush = (System.Windows.Media.Brush)FindResource("CnGreen33");
                TBVisibilityTitle.Text     = "Visible to players";
                TBVisibilitySub.Text       = "Appears in the in-game shop sidebar for everyone.";

                PillVisibility.Tag              = "green";
                // SetResourceReference keeps a live link to the resource key, unlike the
                // FindResource calls, which copy the brush found at that moment.
                PillVisibility.SetResourceReference(Border.BackgroundProperty, "GreenSoft");
                PillVisibility.SetResourceReference(Border.BorderBrushProperty, "Green55");
                PVisibilityIcon.Data            = (System.Windows.Media.Geometry)FindResource("CnCheckPath");
                PVisibilityIcon.Stroke          = (System.Windows.Media.Brush)FindResource("GreenBright");
                TBPillVisibilityLabel.Text      = "Visible";
                TBPillVisibilityLabel.Foreground = (System.Windows.Media.Brush)FindResource("GreenBright");
            }
            else
            {
                BVisibilityRow.Background  = (System.Windows.Media.Brush)FindResource("Panel2");
                BVisibilityRow.BorderBrush = (System.Windows.Media.Brush)FindResource("StrokeBrush");
                TBVisibilityTitle.Text     = "Hidden from players";
                TBVisibilitySub.Text       = "Only admins see this " + noun + " in the catalog editor — players don't.";

                PillVisibility.Tag              = "neutral";
                PillVisibility.SetResourceReference(Border.BackgroundProperty, "White04");
                PillVisibility.SetResourceReference(Border.BorderBrushProperty, "StrokeSoft");
                PVisibilityIcon.Data            = (System.Windows.Media.Geometry)FindResource("CnBanGlyph");
                PVisibilityIcon.Stroke          = (System.Windows.Media.Brush)FindResource("Text4");
                TBPillVisibilityLabel.Text      = "Hidden";
                TBPillVisibilityLabel.Foreground = (System.Windows.Media.Brush)FindResource("Text4");
            }
        }

        // ── Parent picker ─────────────────────────────────────────────────────

        private void TGParentPicker_Click(object sender, RoutedEventArgs e)
        {
            // The ToggleButton has already flipped IsChecked when Click fires, so the branch
            // follows the new state.
            if (TGParentPicker.IsChecked == true) OpenParentPicker();
            else                                  CloseParentPicker();
        }

        private void OpenParentPicker()
        {
            ParentPopup.IsOpen         = true;
            TGParentPicker.IsChecked   = true;
            // Each open starts with an empty search. If the text was already empty no TextChanged
            // fires, which is why the rows are rebuilt explicitly on the next line.
            TBParentSearch.Text        = string.Empty;
            // Rows record the selected state when they are built, so the rebuild makes the check
            // mark follow the latest pick.
            BuildParentRows();
            // Focus is queued at Input priority so it runs after the popup has opened and laid out
            // its content.
            Dispatcher.BeginInvoke(new Action(delegate
            {
                TBParentSearch.Focus();
            }), System.Windows.Threading.DispatcherPriority.Input);
        }

        private void CloseParentPicker()
        {
            // The search text is left as it is; the next open clears it.
            ParentPopup.IsOpen         = false;
            TGParentPicker.IsChecked   = false;
        }

        private void TBParentSearch_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            TBParentSearchPlaceholder.Visibility = string.IsNullOrEmpty(TBParentSearch.Text)
                ? Visibility.Visible : Visibility.Collapsed;
            BuildParentRows();
        }

        private void TBParentSearch_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // This Preview handler catches Escape in the search box and marks it handled, so only
            // the picker closes and the dialog stays open.
            if (e.Key == Key.Escape)
            {
                CloseParentPicker();
                e.Handled = true;
            }
        }

        // Populates the popup's scrolling parent-row container, filtered by the current search
        // text. The selected row carries a gold left stroke + check, while hidden rows get a
        // small pill next to their name so admins can spot them without hovering.
        private void BuildParentRows()
        {
            // Rebuilds all rows on every call; the previous rows and their handlers are dropped
            // with the Items.
            ICParents.Items.Clear();

            string q = (TBParentSearch.Text ?? string.Empty).Trim();
            // Case-insensitive substring match on the trimmed query, with a null name treated as
            // empty. For example, "pe" matches both "Pearl" and "Capes".
            var filtered = q.Length == 0
                ? (IEnumerable<AdminCategory>)_categories
                : _categories.Where(c => (c.Name ?? string.Empty).IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0);

            var src = filtered.ToList();
            // The empty message separates "no categories at all" from "nothing matches the query".
            if (src.Count == 0)
            {
                ICParents.Items.Add(new System.Windows.Controls.TextBlock
                {
                    Text                = q.Length == 0 ? "No categories defined." : "No category matches \"" + q + "\"",
                    Foreground          = (System.Windows.Media.Brush)FindResource("Text5"),
                    FontSize            = 11.5,
                    FontStyle           = FontStyles.Italic,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin              = new Thickness(0, 18, 0, 18)
                });
                return;
            }

            foreach (var cat in src)
            {
                ICParents.Items.Add(BuildParentRow(cat));
            }
        }

        private FrameworkElement BuildParentRow(AdminCategory cat)
        {
            // Selection compares by Id, so the row is still marked when the picked object and the
            // listed one are different instances with the same Id.
            bool active = _pickedParent != null && _pickedParent.Id == cat.Id;
            bool hidden = !cat.IsVisible;

            // The 2px left border is always there and only turns gold when the row is active, so
            // selecting a row does not shift its content. Hidden categories are drawn at 55%
            // opacity.
            var row = new Border
            {
                Padding         = new Thickness(12, 8, 12, 8),
                Background      = active ? (System.Windows.Media.Brush)FindResource("GoldSoft") : System.Windows.Media.Brushes.Transparent,
                BorderBrush     = active ? (System.Windows.Media.Brush)FindResource("GoldBrush") : System.Windows.Media.Brushes.Transparent,
                BorderThickness = new Thickness(2, 0, 0, 0),
                Cursor          = Cursors.Hand,
                Opacity         = hidden ? 0.55 : 1.0
            };

            // Columns: a 20px tile, a 10px gap, the name in the star column, an auto column for
            // the hidden pill, an 8px gap and an auto column for the check.
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.Child = grid;

            // Mini tag tile glyph for the row's category.
            var tile = new Border
            {
                Width           = 20,
                Height          = 20,
                CornerRadius    = new CornerRadius(4),
                Background      = hidden ? (System.Windows.Media.Brush)FindResource("White04") : (System.Windows.Media.Brush)FindResource("GoldSoft"),
                BorderBrush     = hidden ? (System.Windows.Media.Brush)FindResource("StrokeBrush") : (System.Windows.Media.Brush)FindResource("Gold55"),
                BorderThickness = new Thickness(1),
                VerticalAlignment = VerticalAlignment.Center
            };
            tile.Child = new System.Windows.Shapes.Path
            {
                Data              = (System.Windows.Media.Geometry)FindResource("CnTagGlyph"),
                Stroke            = hidden ? (System.Windows.Media.Brush)FindResource("Text4") : (System.Windows.Media.Brush)FindResource("GoldBrush"),
                StrokeThickness   = 1.6,
                StrokeStartLineCap = System.Windows.Media.PenLineCap.Round,
                StrokeLineJoin    = System.Windows.Media.PenLineJoin.Round,
                Width             = 11,
                Height            = 11,
                Stretch           = System.Windows.Media.Stretch.Uniform,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment   = VerticalAlignment.Center
            };
            Grid.SetColumn(tile, 0);
            grid.Children.Add(tile);

            // The star column plus CharacterEllipsis cuts long names short instead of pushing the
            // pill and check out of view.
            var name = new System.Windows.Controls.TextBlock
            {
                Text              = cat.Name ?? string.Empty,
                Foreground        = active
                    ? (System.Windows.Media.Brush)FindResource("GoldBrush")
                    : (System.Windows.Media.Brush)FindResource("Text2"),
                FontSize          = 12.5,
                FontWeight        = active ? FontWeights.SemiBold : FontWeights.Medium,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming      = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(name, 2);
            grid.Children.Add(name);

            // Only hidden categories get the pill, in column 3.
            if (hidden)
            {
                var hp = new Border { Style = (Style)FindResource("QuaviliaPill"), Margin = new Thickness(0) };
                hp.Child = new System.Windows.Controls.TextBlock
                {
                    Text       = "Hidden",
                    Style      = (Style)FindResource("QuaviliaPillText"),
                    Foreground = (System.Windows.Media.Brush)FindResource("Text4")
                };
                Grid.SetColumn(hp, 3);
                grid.Children.Add(hp);
            }

            if (active)
            {
                var ck = new System.Windows.Shapes.Path
                {
                    Data              = (System.Windows.Media.Geometry)FindResource("CnCheckPath"),
                    Stroke            = (System.Windows.Media.Brush)FindResource("GoldBrush"),
                    StrokeThickness   = 2,
                    StrokeStartLineCap = System.Windows.Media.PenLineCap.Round,
                    StrokeLineJoin    = System.Windows.Media.PenLineJoin.Round,
                    Width             = 12,
                    Height            = 12,
                    Stretch           = System.Windows.Media.Stretch.Uniform,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(ck, 5);
                grid.Children.Add(ck);
            }

            // Hover highlight - cheap manual toggle, no separate template state.
            row.MouseEnter += delegate { if (!active) row.Background = (System.Windows.Media.Brush)FindResource("GoldSoft"); };
            row.MouseLeave += delegate { if (!active) row.Background = System.Windows.Media.Brushes.Transparent; };

            // The pick happens on the press, not the release. It updates the chip and breadcrumb,
            // then closes the popup; marking the event handled stops the press from going further.
            row.PreviewMouseLeftButtonDown += delegate(object _, MouseButtonEventArgs e)
            {
                _pickedParent = cat;
                UpdateParentPickerClosed();
                UpdateBreadcrumb();   // breadcrumb reflects the new parent immediately
                CloseParentPicker();
                e.Handled = true;
            };

            return row;
        }

        // Mirrors the picked parent onto the chip in the resting state - tile tone, name and
        // hidden pill - so admins can confirm the pick after closing the dropdown.
        private void UpdateParentPickerClosed()
        {
            // The null branch shows an italic prompt and a neutral tile with no pill; in
            // subcategory mode it only appears when the category list is empty.
            if (_pickedParent == null)
            {
                TBPickerName.Text       = "Pick a parent category…";
                TBPickerName.Foreground = (System.Windows.Media.Brush)FindResource("Text5");
                TBPickerName.FontStyle  = FontStyles.Italic;
                BPickerHiddenPill.Visibility = Visibility.Collapsed;

                BPickerIcon.Background  = (System.Windows.Media.Brush)FindResource("White04");
                BPickerIcon.BorderBrush = (System.Windows.Media.Brush)FindResource("StrokeBrush");
            }
            else
            {
                TBPickerName.Text       = _pickedParent.Name ?? string.Empty;
                TBPickerName.Foreground = (System.Windows.Media.Brush)FindResource("TextMain");
                TBPickerName.FontStyle  = FontStyles.Normal;
                // The pill and the tile tone both follow the parent's IsVisible, so a hidden
                // parent stays marked after the popup closes.
                BPickerHiddenPill.Visibility = _pickedParent.IsVisible ? Visibility.Collapsed : Visibility.Visible;

                if (_pickedParent.IsVisible)
                {
                    BPickerIcon.Background  = (System.Windows.Media.Brush)FindResource("GoldSoft");
                    BPickerIcon.BorderBrush = (System.Windows.Media.Brush)FindResource("Gold55");
                }
                else
                {
                    BPickerIcon.Background  = (System.Windows.Media.Brush)FindResource("White04");
                    BPickerIcon.BorderBrush = (System.Windows.Media.Brush)FindResource("StrokeBrush");
                }
            }
        }

        // ── Save / cancel ───────────────────────────────────────────────────

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Cancel leaves every Result property unset.
            DialogResult = false;
            Close();
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            // Clears any earlier message so only the current failure shows.
            TBError.Text = string.Empty;
            string name = (TBName.Text ?? string.Empty).Trim();
            // After Trim this only catches empty text, so a whitespace-only name is rejected and
            // focus returns to the name box.
            if (string.IsNullOrWhiteSpace(name))
            {
                TBError.Text = "Name is required.";
                TBName.Focus();
                return;
            }
            ResultName      = name;
            // An unchecked or null state saves as hidden.
            ResultIsVisible = CBVisible.IsChecked ?? false;
            if (_isSubcategory)
            {
                // A subcategory cannot be saved without a parent, and the dialog stays open with a
                // message.
                if (_pickedParent == null)
                {
                    TBError.Text = "Pick a parent category first.";
                    return;
                }
                ResultParentCategoryId = _pickedParent.Id;
            }
            // DialogResult true is what tells the caller the Result properties are filled.
            DialogResult = true;
            Close();
        }
    }
}
