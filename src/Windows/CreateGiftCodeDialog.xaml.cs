/*
 * Collects the settings for a gift code (code text, display name, optional cash, a list of items
 * with enchant level and quantity, a redemption cap, a once-per-account flag and a validity
 * window) and exposes them as read-only properties for the caller once DialogResult is true. A
 * second constructor reuses the same window as a rewards-only editor: it hides the identity and
 * limits sections and pre-fills cash and items. Items are picked from a search popup fed by
 * MarketItemNames, and each pick adds a row whose steppers write straight back into its
 * GiftItemRow. After every change to cash or items, UpdateCreateEnabled recomputes whether Create
 * is allowed, and the date boxes are checked only when Create is clicked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Quavilia.Libs;
using static Quavilia.Libs.Newton;

namespace Quavilia.Windows
{
	public partial class CreateGiftCodeDialog : Window
	{
		// Strips everything but digits.
		private static readonly Regex _digit = new Regex("[^0-9]+");

		// Region prefixes for generated codes.
		private static readonly string[] _codeRegions = { "QUAVILIA", "CALPHEON", "HEIDEL", "VELIA", "MEDIAH", "KAMASYL", "DREIGHAN" };
		/// <summary>
		/// One generator is shared by every dialog instance; NextIndex locks on it around each
		/// GetBytes call, so no two callers use it at the same moment.
		/// </summary>
		private static readonly RandomNumberGenerator _codeRng = RandomNumberGenerator.Create();

		/// <summary>
		/// Both identity values are read from the text boxes on each access and trimmed, so leading
		/// or trailing spaces never reach the caller; a null Text reads as empty.
		/// </summary>
		public string Code => (TBCode.Text ?? string.Empty).Trim();
		public string DisplayName => (TBDisplayName.Text ?? string.Empty).Trim();

		// Cash counts only while the cash section is open; negatives read as 0.
		public int Cash
		{
			get
			{
				if (!_cashOpen) return 0;
				// A failed parse leaves v at 0, so an empty box or a digit string too large for
				// int (TBCash only ever holds digits) also reads as 0.
				int.TryParse(TBCash.Text, out var v);
				return v < 0 ? 0 : v;
			}
		}

		// Unlimited, or an entry that isn't a positive number, means no cap.
		public int? MaxRedemptions
		{
			get
			{
				if (CBUnlimited.IsChecked == true) return null;
				// The checkbox is tested first, so the "∞" text shown while unlimited is never
				// parsed; with the box unchecked, "250" gives 250, while "0", "-3" and "" all give
				// null.
				return int.TryParse(TBMaxRed.Text, out var v) && v > 0 ? (int?) v : null;
			}
		}

		public bool OncePerAccount => CBOncePerAcct.IsChecked == true;
		/// <summary>
		/// ParseDate turns unparseable text into null, so here bad text looks the same as a blank
		/// box; BtnCreate_Click is the place that rejects it.
		/// </summary>
		public DateTime? ValidFromUtc => ParseDate(TBValidFrom.Text);
		public DateTime? ValidToUtc => ParseDate(TBValidTo.Text);

		// Payload items built from the current rows.
		internal List<AdminGiftCodeItem> Items => _items
			.Select(i => new AdminGiftCodeItem { GameItemId = i.Id, EnchantLevel = i.Ench, Quantity = i.Qty })
			.ToList();

		/// <summary>
		/// _items, _itemIds and the rows in ICItems are always changed together (constructor,
		/// AddItem, RemoveItem), so the set stays a fast duplicate check for the list and the list
		/// order matches the on-screen order.
		/// </summary>
		private readonly List<GiftItemRow> _items = new List<GiftItemRow>();
		private readonly HashSet<long> _itemIds = new HashSet<long>();
		/// <summary>
		/// Restarted on every search keystroke so RebuildSuggest runs once the typing pauses
		/// instead of once per character.
		/// </summary>
		private readonly DispatcherTimer _searchDebounce;
		/// <summary>
		/// Position in _suggestRows of the highlighted suggestion, or -1 when there are none; each
		/// rebuild resets it, and it is passed by ref to ItemSuggest.HandleKey so arrow keys can
		/// move it.
		/// </summary>
		private int _hoverIdx;
		/// <summary>
		/// Max-redemptions text to restore when Unlimited is unchecked; until a first check saves
		/// the real text, "100" is what comes back.
		/// </summary>
		private string _maxRedRemembered = "100";
		/// <summary>
		/// Gates the Cash property: while false Cash is 0 no matter what TBCash holds.
		/// </summary>
		private bool _cashOpen;
		// Rewards-only editor: no code identity / limits section.
		private readonly bool _rewardsOnly;

		// Rewards-only mode: same dialog, Save-labelled.
		internal CreateGiftCodeDialog(string title, string saveLabel, long cash, IEnumerable<AdminGiftCodeItem> items) : this()
		{
			// The this() call has already run InitializeComponent, so every named control exists
			// here; its UpdateCreateEnabled ran while _rewardsOnly was still false, which is why
			// the state is recomputed at the end of this constructor.
			_rewardsOnly = true;
			Title = title;
			TBHeaderTitle.Text = title;
			GIdentity.Visibility = Visibility.Collapsed;
			GLimits.Visibility = Visibility.Collapsed;
			BtnCreate.Content = saveLabel;
			if (cash > 0)
			{
				_cashOpen = true;
				BtnCashOpen.Visibility = Visibility.Collapsed;
				BCashOpen.Visibility = Visibility.Visible;
				// Clamping to int.MaxValue keeps the text parseable by the int-based Cash getter,
				// e.g. 5000000000 becomes 2147483647; assigning Text also raises
				// TBCash_TextChanged.
				TBCash.Text = Math.Min(cash, int.MaxValue).ToString();
			}
			foreach (var it in items ?? Enumerable.Empty<AdminGiftCodeItem>())
			{
				if (it.GameItemId <= 0 || _itemIds.Contains(it.GameItemId)) continue; // skip invalid and duplicate ids
				// Quantity is raised to at least 1 to match the quantity stepper's minimum; the
				// enchant level is copied unchanged.
				var ri = new GiftItemRow {
					Id = it.GameItemId,
					Name = MarketItemNames.Lookup((int) it.GameItemId),
					Ench = it.EnchantLevel,
					Qty = Math.Max(1, it.Quantity),
				};
				_items.Add(ri);
				_itemIds.Add(ri.Id);
				ICItems.Items.Add(BuildItemRow(ri));
			}
			// The batch of rows is added first and the chrome and Create state are refreshed once
			// afterwards.
			RefreshItemsChrome();
			UpdateCashStyling();
			UpdateCreateEnabled();
		}

		public CreateGiftCodeDialog()
		{
			// Must come first: every later line reads controls and resources that
			// InitializeComponent creates.
			InitializeComponent();
			// Cap the height to the work area so short displays scroll.
			Height = Math.Min(Height, SystemParameters.WorkArea.Height);

			// The interval is the pause length: RebuildSuggest waits for 200 ms with no further
			// keystroke.
			_searchDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
			_searchDebounce.Tick += SearchDebounce_Tick;

			// Start loading the item names used by the suggestions.
			MarketItemNames.EnsureLoadedAsync();

			// Sets the starting state: with no cash and no items Create starts disabled (the
			// rewards-only constructor re-enables it), and the placeholders show over the empty
			// boxes.
			UpdateCreateEnabled();
			UpdatePlaceholders();
		}

		// ── title bar ───────────────────────────────────────────────────────
		private void Border_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => VisualTreeUtil.TitleBarDrag(this, e);
		/// <summary>
		/// Both close paths set DialogResult to false, so a ShowDialog caller gets false back.
		/// </summary>
		private void BtnHeaderClose_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }
		private void BtnCancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }

		/// <summary>
		/// Escape with the popup already closed is not handled here and keeps its normal routing.
		/// </summary>
		private void Window_KeyDown(object sender, KeyEventArgs e)
		{
			// Escape hides the open picker (does not dismiss).
			if (e.Key == Key.Escape && SuggestPopup.IsOpen) { HideSuggest(blurSearch: true); e.Handled = true; }
		}

		// Clicking outside the search field and the suggestions hides them.
		private void Window_PreviewMouseDown(object sender, MouseButtonEventArgs e)
		{
			// With no popup open there is nothing to dismiss, so clicks pass through untouched.
			if (!SuggestPopup.IsOpen) return;
			if (e.OriginalSource is DependencyObject src &&
				(VisualTreeUtil.IsDescendantOf(src, SearchWrap) || VisualTreeUtil.IsDescendantOf(src, BSuggest)))
				return;
			HideSuggest(blurSearch: true); // tap-away blurs the field — reads as "clicked off the field"
		}

		// ── identity ────────────────────────────────────────────────────────
		private void TBCode_TextChanged(object sender, TextChangedEventArgs e) => UpdatePlaceholders();
		private void TBDisplayName_TextChanged(object sender, TextChangedEventArgs e) => UpdatePlaceholders();

		private void UpdatePlaceholders()
		{
			// The tests use the raw Text rather than the trimmed Code, so a box holding only
			// spaces hides its placeholder.
			TBCodePlaceholder.Visibility = string.IsNullOrEmpty(TBCode.Text) ? Visibility.Visible : Visibility.Collapsed;
			// The display-name placeholder shows the code once one is entered.
			TBDisplayNamePlaceholder.Text = string.IsNullOrEmpty(TBCode.Text) ? "optional" : TBCode.Text;
			TBDisplayNamePlaceholder.Visibility = string.IsNullOrEmpty(TBDisplayName.Text) ? Visibility.Visible : Visibility.Collapsed;
		}

		private void BtnGenCode_Click(object sender, RoutedEventArgs e)
		{
			// Overwrites any typed code; putting the caret at the end lets the user type straight
			// on after the generated text.
			TBCode.Text = GenerateCode();
			TBCode.CaretIndex = TBCode.Text.Length;
		}

		// Codes are "[REGION]-[5 of 32]"; the alphabet has no O/0 or I/1
		// confusion on a hand-typed code.
		private const string _codeAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
		/// <summary>
		/// Example: the region "HEIDEL" plus five drawn characters gives a code of the form
		/// HEIDEL-XXXXX; with 7 regions and 32 characters per position there are 7 × 32^5 =
		/// 234,881,024 possible codes.
		/// </summary>
		private static string GenerateCode()
		{
			string prefix = _codeRegions[NextIndex(_codeRegions.Length)];
			var chars = new char[5];
			for (int i = 0; i < chars.Length; i++) chars[i] = _codeAlphabet[NextIndex(_codeAlphabet.Length)];
			return prefix + "-" + new string(chars);
		}

		// Uniform index in [0, count) from a cryptographic source.
		private static int NextIndex(int count)
		{
			var buf = new byte[4];
			// Rejection sampling: limit is the largest multiple of count that fits, and values at
			// or above it are redrawn so every remainder is equally likely. For count 7,
			// uint.MaxValue % 7 is 3, so limit is 4294967292 and only the four top values are
			// redrawn. A count of 0 would throw on the modulo; callers pass array and string
			// lengths that are non-zero.
			uint limit = uint.MaxValue - uint.MaxValue % (uint) count;
			uint v;
			do
			{
				// The lock serialises use of the shared static generator; a fresh 4-byte draw
				// happens on each loop pass.
				lock (_codeRng) _codeRng.GetBytes(buf);
				v = BitConverter.ToUInt32(buf, 0);
			} while (v >= limit);
			// v is below limit, a multiple of count, so this remainder is uniform over [0, count).
			return (int) (v % (uint) count);
		}

		// ── cash chip + popover ─────────────────────────────────────────────
		private void BtnCashOpen_Click(object sender, RoutedEventArgs e)
		{
			// Opening the section is what makes the typed amount count toward Cash; focusing and
			// selecting the text lets a new amount replace the current one at once.
			_cashOpen = true;
			BtnCashOpen.Visibility = Visibility.Collapsed;
			BCashOpen.Visibility = Visibility.Visible;
			TBCash.Focus();
			TBCash.SelectAll();
			UpdateCashStyling();
			UpdateCreateEnabled();
		}

		private void BtnCashClose_Click(object sender, RoutedEventArgs e)
		{
			_cashOpen = false;
			// Resetting to "0" means reopening starts from zero, and the TextChanged this raises
			// restyles the chip before the explicit calls below.
			TBCash.Text = "0"; // discard the amount
			BtnCashOpen.Visibility = Visibility.Visible;
			BCashOpen.Visibility = Visibility.Collapsed;
			UpdateCashStyling();
			UpdateCreateEnabled();
		}

		private void TBCash_TextChanged(object sender, TextChangedEventArgs e)
		{
			var raw = TBCash.Text ?? string.Empty;
			var cleaned = _digit.Replace(raw, string.Empty);
			// Typing or pasting a non-digit, e.g. "1,500", is rewritten to "1500"; the caret is
			// clamped because the cleaned text is shorter.
			if (cleaned != raw)
			{
				var caret = TBCash.CaretIndex;
				TBCash.Text = cleaned;
				// Assigning Text raises this handler again with already-clean text, which then
				// falls through to the styling and Create updates, so returning here avoids doing
				// them twice.
				TBCash.CaretIndex = Math.Min(caret, cleaned.Length);
				return;
			}
			// Every accepted edit can move the amount between zero and nonzero, which changes both
			// the chip colours and whether Create is allowed.
			UpdateCashStyling();
			UpdateCreateEnabled();
		}

		private void UpdateCashStyling()
		{
			// Guard: TextChanged can fire while InitializeComponent is still
			// assigning fields.
			if (TBCash == null || IconCashChip == null || TBCashChipLabel == null || BCashOpen == null) return;
			// Empty or unparseable text leaves v at 0, so the chip shows the muted look; only an
			// amount above 0 turns it gold.
			int.TryParse(TBCash.Text, out var v);
			bool nonzero = v > 0;
			var gold = (Brush) FindResource("GoldBrush");
			var muted = (Brush) FindResource("Text4");
			IconCashChip.Stroke = nonzero ? gold : muted;
			TBCashChipLabel.Foreground = nonzero ? gold : muted;
			TBCash.Foreground = nonzero ? (Brush) FindResource("GoldHi") : (Brush) FindResource("Text2");
			BCashOpen.BorderBrush = nonzero ? (Brush) FindResource("Gold55") : (Brush) FindResource("StrokeBrush");
		}

		// ── item search ─────────────────────────────────────────────────────
		private void TBSearch_GotFocus(object sender, RoutedEventArgs e) => ShowSuggest();

		// A click on an already-focused field reopens a closed popup.
		private void TBSearch_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			// GotFocus does not fire for a field that already has focus, for example after Tab or
			// a pick closed the popup, so this click handler covers that case.
			if (TBSearch.IsKeyboardFocused && !SuggestPopup.IsOpen)
				ShowSuggest();
		}
		private void TBSearch_TextChanged(object sender, TextChangedEventArgs e)
		{
			TBSearchPlaceholder.Visibility = string.IsNullOrEmpty(TBSearch.Text) ? Visibility.Visible : Visibility.Collapsed;
			SearchRightSlot.Visibility = string.IsNullOrEmpty(TBSearch.Text) ? Visibility.Collapsed : Visibility.Visible;
			// Stop then Start restarts the countdown, so only the last keystroke in a burst
			// triggers a rebuild.
			_searchDebounce.Stop();
			_searchDebounce.Start();
			// Opening rebuilds immediately with the current text; the pending debounce tick
			// rebuilds again once typing pauses.
			if (!SuggestPopup.IsOpen) ShowSuggest();
		}

		private void TBSearch_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			if (!SuggestPopup.IsOpen)
			{
				// With no popup to pick from, Enter is swallowed so it does nothing in the field,
				// and the arrow keys open the popup instead of moving the caret.
				if (e.Key == Key.Return) { e.Handled = true; return; }
				if (e.Key == Key.Down || e.Key == Key.Up) { ShowSuggest(); e.Handled = true; return; }
			}
			// ItemSuggest.HandleKey gets the row count, the hover index by ref, a repaint callback
			// and OnPick; when it returns true the key is treated as consumed and nothing below
			// runs.
			if (ItemSuggest.HandleKey(e, _suggestRows.Count, ref _hoverIdx, RenderSuggestHover, OnPick)) return;
			if (e.Key == Key.Escape) { HideSuggest(blurSearch: true); e.Handled = true; return; }
			// Tab closes the popup without clearing focus so keyboard focus moves on to the next
			// control as usual.
			if (e.Key == Key.Tab) { HideSuggest(false); }
		}

		private void OnPick(int i)
		{
			// The index comes from the current _suggestRows; items already in the list are
			// ignored, and AddItem repeats the same check.
			var r = _suggestRows[i];
			if (!_itemIds.Contains(r.MainKey)) AddItem(r);
		}

		/// <summary>
		/// Clearing the text raises TextChanged, which reopens the popup; HideSuggest runs after it
		/// so the popup ends up closed and the field blurred.
		/// </summary>
		private void BtnSearchClear_Click(object sender, RoutedEventArgs e) { TBSearch.Text = string.Empty; HideSuggest(blurSearch: true); }

		private void SearchDebounce_Tick(object sender, EventArgs e)
		{
			// One-shot: stopping here keeps the timer from ticking again until the next keystroke.
			// A tick that arrives after the popup closed does no work.
			_searchDebounce.Stop();
			if (SuggestPopup.IsOpen) RebuildSuggest();
		}

		private void ShowSuggest()
		{
			// The right slot is shown whenever the popup is open, even with empty text;
			// HideSuggest collapses it again only if the text is empty.
			SuggestPopup.IsOpen = true;
			SearchRightSlot.Visibility = Visibility.Visible;
			RebuildSuggest();
		}

		private void HideSuggest(bool blurSearch)
		{
			SuggestPopup.IsOpen = false;
			if (string.IsNullOrEmpty(TBSearch.Text)) SearchRightSlot.Visibility = Visibility.Collapsed;
			// Moving logical focus to OuterCard and then clearing keyboard focus takes focus off
			// TBSearch, so the next click or Tab into it raises GotFocus and reopens the popup.
			if (blurSearch) { System.Windows.Input.FocusManager.SetFocusedElement(this, OuterCard); System.Windows.Input.Keyboard.ClearFocus(); }
		}

		// Suggest model: empty query → every name; numeric → substring match
		// by ID; otherwise a name search. Only the first 14 are shown.
		private List<ItemSuggest.Row> _suggestRows = new List<ItemSuggest.Row>();
		private string _lastQuery = string.Empty;

		private void RebuildSuggest()
		{
			// The query is also kept in _lastQuery so each row built below can highlight the
			// matched part of its name.
			var query = (TBSearch.Text ?? string.Empty).Trim();
			_lastQuery = query;
			IEnumerable<int> all;
			// A query counts as numeric only if the whole trimmed text parses as an int.
			bool numeric = !string.IsNullOrEmpty(query) && int.TryParse(query, out _);
			if (string.IsNullOrEmpty(query))
			{
				all = MarketItemNames.All().Select(kv => kv.Key);
			}
			else if (numeric)
			{
				// The match is on the digits of the ID, not its value: "123" matches both 1234 and
				// 51230.
				all = MarketItemNames.All().Where(kv => kv.Key.ToString().IndexOf(query, StringComparison.Ordinal) >= 0).Select(kv => kv.Key);
			}
			else
			{
				// Name search asks for at most 200 keys, but only the first 14 are kept below.
				all = MarketItemNames.SearchKeys(query, 200);
			}
			// Render cap; the count shows the rows listed.
			_suggestRows = all.Take(14).Select(k => new ItemSuggest.Row(k, MarketItemNames.Lookup(k))).ToList();
			// A non-empty list starts with the first row highlighted so Enter has something to
			// pick without any arrow press.
			_hoverIdx = _suggestRows.Count > 0 ? 0 : -1;
			// The count shows the rows actually listed, so a search with more hits still reads "14
			// MATCHES".
			TBSuggestCount.Text = _suggestRows.Count == 1 ? "1 MATCH" : _suggestRows.Count + " MATCHES";

			ICSuggest.Items.Clear();
			if (_suggestRows.Count == 0)
			{
				ICSuggest.Items.Add(new TextBlock
				{
					Text = "No items match \"" + query + "\"",
					Foreground = (Brush) FindResource("Text5"),
					FontSize = 12,
					FontStyle = FontStyles.Italic,
					HorizontalAlignment = HorizontalAlignment.Center,
					Margin = new Thickness(0, 18, 0, 18)
				});
				return;
			}
			// Rows are added in _suggestRows order, so a row's position in ICSuggest equals the
			// index each one captures for hover.
			for (int i = 0; i < _suggestRows.Count; i++) ICSuggest.Items.Add(BuildSuggestRow(_suggestRows[i], i));
		}

		private void RenderSuggestHover()
		{
			// Only rows carrying a SuggestRowState in Tag are repainted, which skips the "No items
			// match" placeholder.
			for (int i = 0; i < ICSuggest.Items.Count; i++)
			{
				if (ICSuggest.Items[i] is FrameworkElement fe && fe.Tag is SuggestRowState st)
					st.ApplyHover(i == _hoverIdx);
			}
		}

		// Per-row chrome state, captured once at build — the keyboard-hover
		// shift repaints every row on arrow-key nav.
		private sealed class SuggestRowState
		{
			public Border RowBorder;
			public bool Already;
			public Border AddBtn;
			public Path AddBtnIcon;

			public void ApplyHover(bool hover)
			{
				// Rows for items already in the list show only a faint fill and border of one
				// fixed colour when hovered, stay at 0.55 opacity and leave the add button
				// unchanged, since clicking them does nothing.
				if (Already)
				{
					RowBorder.Background = hover ? new SolidColorBrush(Color.FromArgb(20, 0xE2, 0x6A, 0x5F)) : Brushes.Transparent;
					RowBorder.BorderBrush = hover ? new SolidColorBrush(Color.FromArgb(204, 0xE2, 0x6A, 0x5F)) : Brushes.Transparent;
					RowBorder.Opacity = 0.55;
					return;
				}
				RowBorder.Background = hover ? (Brush) RowBorder.FindResource("GoldSoft") : Brushes.Transparent;
				RowBorder.BorderBrush = hover ? (Brush) RowBorder.FindResource("GoldBrush") : Brushes.Transparent;
				RowBorder.Opacity = 1;
				if (hover)
				{
					AddBtn.Background = (Brush) RowBorder.FindResource("GoldBrush");
					AddBtnIcon.Stroke = new SolidColorBrush(Color.FromRgb(0x0E, 0x14, 0x18));
				}
				else
				{
					AddBtn.Background = (Brush) RowBorder.FindResource("White04");
					AddBtnIcon.Stroke = (Brush) RowBorder.FindResource("Text3");
				}
			}
		}

		/// <summary>
		/// The stepper setters write Ench and Qty into this object, so the Items property always
		/// reads the latest committed values; the two entries are kept on the row so it can reach
		/// its own text boxes.
		/// </summary>
		private sealed class GiftItemRow
		{
			public long Id;
			public string Name;
			public int Ench;
			public long Qty;
			public TextBox EnchEntry;
			public TextBox QtyEntry;
		}

		private FrameworkElement BuildSuggestRow(ItemSuggest.Row row, int index)
		{
			// The ADDED state is fixed when the row is built, so any change to the item list has
			// to rebuild the popup to refresh it.
			var already = _itemIds.Contains(row.MainKey);
			var hovered = index == _hoverIdx;
			var rowBorder = new Border
			{
				BorderThickness = new Thickness(2, 0, 0, 0),
				BorderBrush = Brushes.Transparent,
				Padding = new Thickness(10, 8, 12, 8),
				Cursor = already ? Cursors.No : Cursors.Hand,
				Background = Brushes.Transparent
			};
			var g = new Grid();
			g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(32) });
			g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
			g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
			g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
			g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			rowBorder.Child = g;

			var iconBox = new Border
			{
				Width = 32, Height = 32,
				CornerRadius = new CornerRadius(5),
				Background = (Brush) FindResource("CommonIconBg"),
				BorderBrush = (Brush) FindResource("StrokeSoft"),
				BorderThickness = new Thickness(1),
				ClipToBounds = true,
				SnapsToDevicePixels = true
			};
			// The item ID is cast to int for the icon; IDs are stored as long elsewhere.
			var icon = new Quavilia.Controls.EnchantedIcon { MainKey = (int) row.MainKey, IconSize = 26, SuppressTooltip = true };
			iconBox.Child = icon;
			Grid.SetColumn(iconBox, 0);
			g.Children.Add(iconBox);

			var textStack = new StackPanel();
			var nameBlock = new TextBlock { FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = (Brush) FindResource("Text2"), TextTrimming = TextTrimming.CharacterEllipsis };
			// Uses _lastQuery, the same trimmed text the rows were filtered with.
			ItemSuggest.ApplyHighlightedName(nameBlock, row.Name, _lastQuery);
			textStack.Children.Add(nameBlock);
			var meta = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 0) };
			meta.Children.Add(new TextBlock { Text = "#" + row.MainKey, Foreground = (Brush) FindResource("Text5"), FontFamily = (FontFamily) FindResource("FontMono"), FontSize = 10.5 });
			meta.Children.Add(BuildDot());
			meta.Children.Add(new TextBlock { Text = "Item", Foreground = (Brush) FindResource("Text4"), FontSize = 10.5 });
			textStack.Children.Add(meta);
			Grid.SetColumn(textStack, 2);
			g.Children.Add(textStack);

			// Column 3 is Auto width, so without the pill it takes no space and the add button
			// sits beside the text.
			if (already)
			{
				var pill = new Border
				{
					Style = (Style) FindResource("QuaviliaPill"),
					Tag = "amber",
					Margin = new Thickness(8, 0, 0, 0),
					Child = new TextBlock
					{
						Text = "ADDED",
						Style = (Style) FindResource("QuaviliaPillText"),
						Foreground = (Brush) FindResource("AmberBright")
					}
				};
				Grid.SetColumn(pill, 3);
				g.Children.Add(pill);
			}

			var addBtn = new Border
			{
				Width = 22, Height = 22,
				CornerRadius = new CornerRadius(5),
				Background = already ? Brushes.Transparent : (Brush) FindResource("White04"),
				BorderBrush = already ? (Brush) FindResource("StrokeBrush") : Brushes.Transparent,
				BorderThickness = new Thickness(1)
			};
			var addIcon = new Path
			{
				Data = (Geometry) FindResource(already ? "GcdCheckPath" : "GcdPlusPath"),
				Stroke = already ? (Brush) FindResource("Text5") : (Brush) FindResource("Text3"),
				StrokeThickness = 2,
				StrokeStartLineCap = PenLineCap.Round,
				StrokeEndLineCap = PenLineCap.Round,
				Width = 12, Height = 12,
				Stretch = System.Windows.Media.Stretch.Uniform,
				HorizontalAlignment = HorizontalAlignment.Center,
				VerticalAlignment = VerticalAlignment.Center
			};
			addBtn.Child = addIcon;
			Grid.SetColumn(addBtn, 5);
			g.Children.Add(addBtn);

			var state = new SuggestRowState { RowBorder = rowBorder, Already = already, AddBtn = addBtn, AddBtnIcon = addIcon };
			// Storing the state in Tag is how RenderSuggestHover finds the parts to repaint on
			// each hover move.
			rowBorder.Tag = state;
			state.ApplyHover(hovered);

			// Mouse hover and keyboard hover share _hoverIdx, so moving the mouse also moves the
			// highlight the arrow keys start from.
			rowBorder.MouseEnter += (_, __) => { _hoverIdx = index; RenderSuggestHover(); };
			rowBorder.PreviewMouseLeftButtonDown += (_, e) =>
			{
				// The press is marked handled before anything else so it does not go on to other
				// handlers, even on an ADDED row that adds nothing.
				e.Handled = true;
				if (!already) AddItem(row);
			};
			return rowBorder;
		}

		private static UIElement BuildDot() => new Ellipse
		{
			Width = 3, Height = 3,
			Fill = Brushes.Gray,
			Opacity = 0.6,
			Margin = new Thickness(8, 5, 8, 0),
			VerticalAlignment = VerticalAlignment.Center
		};

		private void AddItem(ItemSuggest.Row pick)
		{
			// A duplicate pick is a no-op and leaves the search text and the popup as they were.
			if (_itemIds.Contains(pick.MainKey)) return;
			var row = new GiftItemRow { Id = pick.MainKey, Name = pick.Name, Ench = 0, Qty = 1 };
			_items.Add(row);
			_itemIds.Add(pick.MainKey);
			ICItems.Items.Add(BuildItemRow(row));
			RefreshItemsChrome();
			UpdateCreateEnabled();
			SVItems.ScrollToBottom();
			// Clearing the text and focusing the field can each reopen the popup, through
			// TextChanged and GotFocus, so HideSuggest has to come last to leave it closed.
			TBSearch.Text = string.Empty;
			TBSearch.Focus();
			HideSuggest(false);
		}

		private FrameworkElement BuildItemRow(GiftItemRow row)
		{
			var rowBorder = new Border
			{
				Background = (Brush) FindResource("Panel2"),
				BorderBrush = (Brush) FindResource("StrokeBrush"),
				BorderThickness = new Thickness(1),
				CornerRadius = new CornerRadius(7),
				Padding = new Thickness(10, 8, 10, 8),
				Margin = new Thickness(0, 0, 0, 6)
			};
			var g = new Grid();
			g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(36) });
			g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
			g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
			g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
			g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(82) });
			g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
			g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(92) });
			g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
			g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			rowBorder.Child = g;

			var iconBox = new Border
			{
				Width = 36, Height = 36,
				CornerRadius = new CornerRadius(6),
				Background = (Brush) FindResource("CommonIconBg"),
				BorderBrush = (Brush) FindResource("StrokeSoft"),
				BorderThickness = new Thickness(1),
				ClipToBounds = true,
				SnapsToDevicePixels = true,
				VerticalAlignment = VerticalAlignment.Center
			};
			iconBox.Child = new Quavilia.Controls.EnchantedIcon { MainKey = (int) row.Id, IconSize = 30, SuppressTooltip = true };
			Grid.SetColumn(iconBox, 0);
			g.Children.Add(iconBox);

			var textStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
			textStack.Children.Add(new TextBlock { Text = row.Name, Foreground = (Brush) FindResource("TextMain"), FontSize = 13, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
			var sub = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 0) };
			sub.Children.Add(new TextBlock { Text = "#" + row.Id, Foreground = (Brush) FindResource("Text5"), FontFamily = (FontFamily) FindResource("FontMono"), FontSize = 10.5 });
			sub.Children.Add(BuildDot());
			sub.Children.Add(new TextBlock { Text = "Item", Foreground = (Brush) FindResource("Text4"), FontSize = 10.5 });
			textStack.Children.Add(sub);
			Grid.SetColumn(textStack, 2);
			g.Children.Add(textStack);

			// Enchant level is kept within 0 to 20; the lambda writes the committed value back
			// into this row.
			var enchBox = BuildStepper(row.Ench, 0, 20, "Ench", v => row.Ench = v, out var enchEntry);
			Grid.SetColumn(enchBox, 4); g.Children.Add(enchBox); row.EnchEntry = enchEntry;
			// Quantity is kept within 1 to 9999999 and is handled as an int in the stepper even
			// though the row stores it as long.
			var qtyBox = BuildStepper((int) row.Qty, 1, 9999999, "Qty", v => row.Qty = v, out var qtyEntry);
			Grid.SetColumn(qtyBox, 6); g.Children.Add(qtyBox); row.QtyEntry = qtyEntry;

			var del = new Button { Style = (Style) FindResource("GcdTrashBtn"), ToolTip = "Remove" };
			var delIcon = new Path
			{
				Data = (Geometry) FindResource("GcdTrashPath"),
				Stroke = (Brush) FindResource("Text4"),
				StrokeThickness = 1.6,
				StrokeStartLineCap = PenLineCap.Round,
				StrokeLineJoin = PenLineJoin.Round,
				Width = 13, Height = 13,
				Stretch = System.Windows.Media.Stretch.Uniform,
				HorizontalAlignment = HorizontalAlignment.Center,
				VerticalAlignment = VerticalAlignment.Center
			};
			del.Content = delIcon;
			// The icon stroke follows the button's foreground.
			delIcon.SetBinding(Path.StrokeProperty, new System.Windows.Data.Binding("Foreground")
			{
				RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.FindAncestor, typeof(Button), 1)
			});
			// The closure holds both the row model and its own view, so removal needs no lookup by
			// index.
			del.Click += (_, __) => RemoveItem(row, rowBorder);
			Grid.SetColumn(del, 8);
			g.Children.Add(del);

			return rowBorder;
		}

		private void RemoveItem(GiftItemRow row, FrameworkElement view)
		{
			// Removing from all three collections keeps the list, the ID set and the on-screen
			// rows in step.
			_items.Remove(row);
			_itemIds.Remove(row.Id);
			ICItems.Items.Remove(view);
			RefreshItemsChrome();
			UpdateCreateEnabled();
			if (SuggestPopup.IsOpen) RebuildSuggest(); // ADDED pill disappears
		}

		private void RefreshItemsChrome()
		{
			bool any = _items.Count > 0;
			BEmpty.Visibility = any ? Visibility.Collapsed : Visibility.Visible;
			SVItems.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
			if (any)
			{
				long totalQty = 0;
				foreach (var r in _items) totalQty += r.Qty;
				// With the current culture's number format, two rows of quantity 1 and 2499 read
				// "2 · 2,500 units"; a total of exactly 1 drops the "s".
				TBItemsCount.Text = $"{_items.Count} · {totalQty:N0} unit{(totalQty == 1 ? "" : "s")}";
				TBItemsCount.Visibility = Visibility.Visible;
			}
			else TBItemsCount.Visibility = Visibility.Collapsed;
		}

		// Stepper = bordered box [ − | entry | + ].
		private Border BuildStepper(int initial, int min, int max, string label, Action<int> setter, out TextBox entry)
		{
			// tb is declared before the local functions so they can capture it; it is assigned
			// further down, before any event can call them.
			TextBox tb = null;
			int Clamp(int v) => v < min ? min : (v > max ? max : v);
			// Unparseable or empty text reads as 0 and is clamped, e.g. an empty quantity box
			// becomes 1. The clamped text is written back first so the setter and the box always
			// agree.
			void Apply() { int.TryParse(tb.Text, out var cur); tb.Text = Clamp(cur).ToString(); setter(int.Parse(tb.Text)); UpdateCreateEnabled(); }

			var box = new Border
			{
				Background = (Brush) FindResource("White04"),
				BorderBrush = (Brush) FindResource("StrokeBrush"),
				BorderThickness = new Thickness(1),
				CornerRadius = new CornerRadius(6),
				Height = 30,
				VerticalAlignment = VerticalAlignment.Center
			};
			var g = new Grid();
			g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(22) });
			g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
			g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(22) });
			box.Child = g;

			var minus = new Button
			{
				Style = (Style) FindResource("GcdStepBtn"),
				Content = new Path
				{
					Data = (Geometry) FindResource("GcdMinusPath"),
					Stroke = (Brush) FindResource("Text4"),
					StrokeThickness = 2,
					StrokeStartLineCap = PenLineCap.Round,
					Width = 11, Height = 11,
					Stretch = System.Windows.Media.Stretch.Uniform,
					HorizontalAlignment = HorizontalAlignment.Center,
					VerticalAlignment = VerticalAlignment.Center
				}
			};
			Grid.SetColumn(minus, 0);
			g.Children.Add(minus);

			tb = new TextBox
			{
				Style = (Style) FindResource("GcdStepperEntry"),
				Text = initial.ToString()
			};
			Grid.SetColumn(tb, 1);
			g.Children.Add(tb);
			entry = tb;

			var plus = new Button
			{
				Style = (Style) FindResource("GcdStepBtn"),
				Content = new Path
				{
					Data = (Geometry) FindResource("GcdPlusPath"),
					Stroke = (Brush) FindResource("Text4"),
					StrokeThickness = 2,
					StrokeStartLineCap = PenLineCap.Round,
					Width = 11, Height = 11,
					Stretch = System.Windows.Media.Stretch.Uniform,
					HorizontalAlignment = HorizontalAlignment.Center,
					VerticalAlignment = VerticalAlignment.Center
				}
			};
			Grid.SetColumn(plus, 2);
			g.Children.Add(plus);

			box.ToolTip = label;
			// Each button reparses the text before stepping, so uncommitted typing counts; minus
			// on an enchant of 0 gives -1, which is clamped back to 0, and plus at the maximum
			// stays at the maximum.
			minus.Click += (_, __) => { int.TryParse(tb.Text, out var cur); tb.Text = Clamp(cur - 1).ToString(); setter(int.Parse(tb.Text)); UpdateCreateEnabled(); };
			plus.Click += (_, __) => { int.TryParse(tb.Text, out var cur); tb.Text = Clamp(cur + 1).ToString(); setter(int.Parse(tb.Text)); UpdateCreateEnabled(); };
			tb.PreviewTextInput += (_, e) =>
			{
				// Typed text that does not parse as an int is blocked, so a minus sign or a letter
				// never enters the box.
				if (!int.TryParse(e.Text, out int _)) e.Handled = true; // digits only
			};
			// Typed digits reach the row only when focus leaves the box; until then the row keeps
			// the last committed value.
			tb.LostFocus += (_, __) => Apply(); // clamp + commit
			return box;
		}

		// ── limits ──────────────────────────────────────────────────────────
		private void CBUnlimited_Click(object sender, RoutedEventArgs e)
		{
			if (CBUnlimited.IsChecked == true)
			{
				// The read-only "∞" is display only; while checked, MaxRedemptions returns null
				// without parsing it.
				_maxRedRemembered = TBMaxRed.Text; // remember for restore
				TBMaxRed.Text = "∞";
				TBMaxRed.IsReadOnly = true;
				TBMaxRed.Foreground = (Brush) FindResource("GoldBrush");
				TBUnlimitedLabel.Foreground = (Brush) FindResource("GoldBrush");
			}
			else
			{
				// Restores whatever was in the box when Unlimited was last checked.
				TBMaxRed.Text = _maxRedRemembered;
				TBMaxRed.IsReadOnly = false;
				TBMaxRed.Foreground = (Brush) FindResource("TextMain");
				TBUnlimitedLabel.Foreground = (Brush) FindResource("Text4");
			}
		}

		private void CBOncePerAcct_Click(object sender, RoutedEventArgs e)
			=> TBOncePerAcctLabel.Text = CBOncePerAcct.IsChecked == true ? "Once per account" : "Unrestricted";

		private void TBValidFrom_TextChanged(object sender, TextChangedEventArgs e)
		{
			bool has = !string.IsNullOrEmpty(TBValidFrom.Text);
			TBValidFromPlaceholder.Visibility = has ? Visibility.Collapsed : Visibility.Visible;
			BtnValidFromClear.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
		}

		private void TBValidTo_TextChanged(object sender, TextChangedEventArgs e)
		{
			bool has = !string.IsNullOrEmpty(TBValidTo.Text);
			TBValidToPlaceholder.Visibility = has ? Visibility.Collapsed : Visibility.Visible;
			BtnValidToClear.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
			ValidToQuick.Visibility = has ? Visibility.Collapsed : Visibility.Visible;
		}

		private void BtnValidFromClear_Click(object sender, RoutedEventArgs e) => TBValidFrom.Text = string.Empty;
		private void BtnValidToClear_Click(object sender, RoutedEventArgs e) => TBValidTo.Text = string.Empty;
		/// <summary>
		/// The date comes from the local clock and only the day is written; ParseDate then reads it
		/// as midnight UTC on that day.
		/// </summary>
		private void BtnValidTo7d_Click(object sender, RoutedEventArgs e) => TBValidTo.Text = DateTime.Now.AddDays(7).ToString("yyyy-MM-dd");
		private void BtnValidTo30d_Click(object sender, RoutedEventArgs e) => TBValidTo.Text = DateTime.Now.AddDays(30).ToString("yyyy-MM-dd");

		// ── create/save ─────────────────────────────────────────────────────
		private void UpdateCreateEnabled()
		{
			// Guard: handlers can fire during InitializeComponent, before
			// BtnCreate is assigned.
			if (BtnCreate == null) return;
			// Create needs a cash amount or at least one item; the rewards editor is always enabled.
			BtnCreate.IsEnabled = _rewardsOnly || Cash > 0 || _items.Count > 0;
			// The tooltip explains the disabled state and is removed once Create can be clicked.
			BtnCreate.ToolTip = BtnCreate.IsEnabled ? null : "Add cash or at least one item";
		}

		private void BtnCreate_Click(object sender, RoutedEventArgs e)
		{
			TBError.Text = string.Empty;
			// Only the date boxes are checked here; a blank box passes and means no limit on that
			// side.
			if (!TryParseDate(TBValidFrom.Text, out _)) { TBError.Text = "Valid from: use YYYY-MM-DD."; return; }
			if (!TryParseDate(TBValidTo.Text, out _)) { TBError.Text = "Valid until: use YYYY-MM-DD."; return; }
			DialogResult = true;
			Close();
		}

		private void DigitOnly_PreviewTextInput(object sender, TextCompositionEventArgs e)
		{
			if (!int.TryParse(e.Text, out _)) e.Handled = true;
		}

		// Blank means no date; the exact formats are tried first, then an
		// invariant-culture parse, both read as UTC.
		private static DateTime? ParseDate(string s) => TryParseDate(s, out var dt) ? dt : null;

		private static bool TryParseDate(string s, out DateTime? result)
		{
			result = null;
			// Blank or whitespace-only input succeeds with a null result, so an empty box counts
			// as valid.
			if (string.IsNullOrWhiteSpace(s)) return true;
			s = s.Trim();
			var formats = new[] { "yyyy-MM-dd HH:mm", "yyyy-MM-dd", "yyyy-MM-ddTHH:mm" };
			// AssumeUniversal treats text without an offset as UTC and AdjustToUniversal keeps the
			// result as a UTC value; an explicit offset in the text is converted to UTC.
			if (DateTime.TryParseExact(s, formats, System.Globalization.CultureInfo.InvariantCulture,
					System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
					out var dt))
			{
				result = dt;
				return true;
			}
			// The fallback accepts other invariant-culture forms, such as slash-separated dates,
			// with the same UTC handling.
			if (DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
					System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
					out dt))
			{
				result = dt;
				return true;
			}
			return false;
		}
	}
}
