/*
 * Loads the shop catalog from the API, builds a category sidebar, shows the matching item cards,
 * and handles buying. The constructor warms the icon and name caches and sets up a search debounce
 * timer. On Loaded, LoadCatalogAsync fetches the catalog, then BuildSidebar creates one button per
 * category and activates the Featured entry, which renders the items. RenderItems reads the shared
 * fields _allItems, _activeCategory, _searchQuery and _sortMode, so category clicks, sort changes
 * and debounced search all re-render through it. BuyButton_Click finds the clicked card's view
 * model by id, asks for confirmation, calls the purchase API, and updates the balance and local
 * stock.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Quavilia.Libs;
using static Quavilia.Libs.Newton;

namespace Quavilia.Windows
{
  public partial class ShopWindow : Window
  {
    /// <summary>
    /// Values line up with CBSort indices 0 to 5 through the switch in CBSort_SelectionChanged;
    /// Featured leaves items in catalog order.
    /// </summary>
    private enum SortMode
    {
      Featured,
      PriceAsc,
      PriceDesc,
      NameAsc,
      NameDesc,
      DiscountsFirst
    }

    /// <summary>
    /// Built from the item's rarity string by ParseRarity, where any unrecognized text becomes
    /// Common; RarityLabel shows the name in upper case.
    /// </summary>
    public enum Rarity
    {
      Common,
      Rare,
      Epic,
      Legendary
    }

    /// Ribbon kinds are mutually exclusive in priority order: Discount > Stock > Quantity.
    public enum RibbonKind
    {
      /// <summary>
      /// None makes RibbonVisibility collapse the ribbon and gives all three ribbon brushes
      /// Transparent in ToVm.
      /// </summary>
      None,
      Discount,
      Stock,
      Quantity
    }

    /// <summary>
    /// Replaced on every catalog load; RenderItems and the featured rail always filter from this
    /// list and never change it.
    /// </summary>
    private List<ShopItem> _allItems = new();
    private List<ShopCategory> _categories = new();
    /// <summary>
    /// Index 0 is always the Featured entry with a null Id, followed by the real categories sorted
    /// by name.
    /// </summary>
    private readonly List<CategoryVm> _sidebar = new();
    /// <summary>
    /// Null before the first sidebar build; RenderItems treats null the same as the Featured entry.
    /// </summary>
    private CategoryVm? _activeCategory;
    private string _searchQuery = string.Empty;
    private SortMode _sortMode = SortMode.Featured;
    /// <summary>
    /// Restarted on each keystroke so the list re-renders once, after typing pauses.
    /// </summary>
    private DispatcherTimer? _searchDebounce;

    /// <summary>
    /// Path markup strings keyed by the icon keys returned from ResolveCategoryIcon;
    /// BuildCategoryIcon falls back to the "gift" entry, so that key must stay.
    /// </summary>
    private static readonly Dictionary<string, string> CategoryGlyph = new Dictionary<string, string>
    {
      { "star", "M12,2 L15,9 L22,9.9 L17,15 L18,22 L12,18.7 L6,22 L7,15 L2,9.9 L9,9 Z" },
      { "sword", "M14,4 L20,10 L11,19 L8,18 L7,15 L16,6 Z M5,19 L9,23" },
      { "shield", "M12,2 L20,6 L20,12 C20,17 16,21 12,22 C8,21 4,17 4,12 L4,6 Z" },
      { "shirt", "M6,4 L10,2 L12,4 L14,2 L18,4 L20,8 L17,9 L17,20 L7,20 L7,9 L4,8 Z" },
      { "paw", "M6,9 m-2,0 a2,2 0 1,0 4,0 a2,2 0 1,0 -4,0 M10,6 m-2,0 a2,2 0 1,0 4,0 a2,2 0 1,0 -4,0 M14,6 m-2,0 a2,2 0 1,0 4,0 a2,2 0 1,0 -4,0 M18,9 m-2,0 a2,2 0 1,0 4,0 a2,2 0 1,0 -4,0 M8,20 C8,17 10,15 12,15 C14,15 16,17 16,20 C16,22 14,22 12,22 C10,22 8,22 8,20 Z" },
      { "flask", "M9,2 L15,2 M10,2 L10,8 L4,19 A2,2 0 0 0 5.7,22 L18.3,22 A2,2 0 0 0 20,19 L14,8 L14,2" },
      { "mount", "M3,16 L6,13 L9,15 L14,8 L17,11 L17,8 L21,12 L19,13 L19,16 L15,19 L12,19 L12,15 L9,18 L6,18 L3,16 Z" },
      { "sparkle", "M5,3 L6,7 L10,8 L6,9 L5,13 L4,9 L0,8 L4,7 Z M14,9 L15,12 L18,13 L15,14 L14,17 L13,14 L10,13 L13,12 Z M17,16 L18,19 L21,20 L18,21 L17,24 L16,21 L13,20 L16,19 Z" },
      { "gift", "M3,9 L21,9 L21,21 L3,21 Z M12,9 L12,21 M3,9 L3,7 L21,7 L21,9 M8,7 C8,4 12,4 12,7 C12,4 16,4 16,7" }
    };


    public ShopWindow()
    {
      InitializeComponent();

      // Cache-then-refresh for icon maps (display actual in-game item
      // icons); no-ops if these caches are warm already.
      ItemIconPaths.WarmStart();
      // These tasks are not awaited, so opening the window does not wait for the icon or name maps
      // to load.
      _ = ItemIconPaths.EnsureLoadedAsync();
      _ = MarketItemNames.EnsureLoadedAsync();

      TBBalance.Text = Session.Current.CashBalance.ToString("N0");

      // Each keystroke restarts this 180 ms interval, so five quick keystrokes cause one render;
      // the handler stops the timer so each pause renders only once.
      _searchDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(180) };
      _searchDebounce.Tick += (_, _) => { _searchDebounce.Stop(); RenderItems(); };

      // The catalog is first fetched when the window has loaded, not during construction.
      Loaded += async (_, _) => await LoadCatalogAsync();
    }


    /// <summary>
    /// Opens the top-up list as a modal dialog owned by this window; a failure is logged and shown
    /// to the user instead of being thrown.
    /// </summary>
    private void BtnTopup_Click(object sender, RoutedEventArgs e)
    {
      try
      {
        TopupWindow w = new TopupWindow { Owner = this };
        w.ShowDialog();
      }
      catch (Exception ex)
      {
        Logger.Warn("Top-up window failed to open", ex);
        ThemedDialog.Show(this, "Couldn't open the top-up list.", "Top up",
            MessageBoxButton.OK, MessageBoxImage.Error);
      }
    }


    private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => VisualTreeUtil.TitleBarDrag(this, e);
    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();



    /// ─── catalog load ───

    private async System.Threading.Tasks.Task LoadCatalogAsync()
    {
      // Hides the old content and detaches both item lists so a refresh never shows stale cards
      // under the loading panel.
      SetLoading(true);
      ICItems.ItemsSource = null;
      ICFeatured.ItemsSource = null;

      try
      {
        ShopCatalog? catalog = await ApiHandler.GetShopCatalogAsync();
        // On a null catalog the loading panel stays up with this message, and the previous
        // _allItems stays in memory but hidden.
        if (catalog == null)
        {
          TBLoading.Text = "Couldn't reach the shop server.";
          return;
        }

        // Null lists become empty ones so the counts and LINQ queries below work on a catalog with
        // missing sections.
        this._categories = catalog.Categories ?? new List<ShopCategory>();
        this._allItems = catalog.Items ?? new List<ShopItem>();

        // BuildSidebar ends by activating the Featured entry, so each load or refresh returns to
        // the Featured view whatever category was open.
        BuildSidebar();
        RenderItems();

        TBCount.Text = _allItems.Count.ToString("N0") + " items";
        TBStatus.Text = "Last refresh · " + DateTime.Now.ToString("HH:mm");
        // Reached only on success; on an exception the loading panel stays visible and shows the
        // error text instead.
        SetLoading(false);
      }
      catch (Exception ex)
      {
        Logger.Error("Shop catalog load failed", ex);
        TBLoading.Text = "Couldn't load the shop. Try again.";
      }
    }

    /// <summary>
    /// Toggles between the loading panel and the item list; loading=false shows only ICItems, and
    /// RenderItems decides the featured rail, header and empty panel.
    /// </summary>
    private void SetLoading(bool loading)
    {
      SPLoading.Visibility = loading ? Visibility.Visible : Visibility.Collapsed;
      if (loading)
      {
        // Coming back from load/error: drop the old error state. SPEmpty is
        // "no results for the current filter" only — never a post-load state.
        SPFeatured.Visibility = Visibility.Collapsed;
        GridSectionHeader.Visibility = Visibility.Collapsed;
        ICItems.Visibility = Visibility.Collapsed;
        SPEmpty.Visibility = Visibility.Collapsed;
      }
      else ICItems.Visibility = Visibility.Visible;
    }


    /// <summary>
    /// Rebuilds the sidebar from scratch, so calling it again after a refresh leaves no duplicate
    /// rows. Featured counts items flagged Featured; each category counts items whose CategoryId
    /// equals its Id, so a category with no items is still listed with 0.
    /// </summary>
    private void BuildSidebar()
    {
      _sidebar.Clear();
      ICCategories.Items.Clear();

      int featuredCount = _allItems.Count(i => i.Featured);
      _sidebar.Add(new CategoryVm { Id = null, Label = "Featured", IconKey = "star", Count = featuredCount });

      // Case-insensitive ordering, so "armor" and "Armor" sort together and "Mounts" comes before
      // "pets".
      foreach (ShopCategory c in _categories.OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase))
      {
        _sidebar.Add(new CategoryVm
        {
          Id = c.Id,
          Label = c.Name,
          IconKey = ResolveCategoryIcon(c.Name),
          Count = _allItems.Count(i => i.CategoryId == c.Id)
        });
      }

      foreach (CategoryVm v in _sidebar)
      {
        Button btn = BuildSidebarButton(v);
        // Kept on the view model so ActivateCategory can restyle this row later without searching
        // the items control.
        v.RowButton = btn;
        ICCategories.Items.Add(btn);
      }

      // Always the Featured entry, which BuildSidebar added before any category.
      ActivateCategory(_sidebar[0]);
    }

    /// <summary>
    /// Lays out a row as three columns: icon (auto width), label (takes the remaining width), item
    /// count (auto width).
    /// </summary>
    private Button BuildSidebarButton(CategoryVm v)
    {
      Button btn = new Button { Style = (Style)FindResource("SidebarBtn") };

      Grid grid = new Grid();
      grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
      grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
      grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

      System.Windows.Shapes.Path shape = BuildCategoryIcon(v.IconKey);
      shape.Width = 14;
      shape.Height = 14;
      shape.Stretch = System.Windows.Media.Stretch.Uniform;
      shape.Stroke = Res("TextMuted");
      shape.StrokeThickness = 1.5;
      shape.StrokeStartLineCap = System.Windows.Media.PenLineCap.Round;
      shape.StrokeEndLineCap = System.Windows.Media.PenLineCap.Round;
      shape.StrokeLineJoin = System.Windows.Media.PenLineJoin.Round;
      shape.VerticalAlignment = VerticalAlignment.Center;
      shape.Margin = new Thickness(0, 0, 10, 0);
      Grid.SetColumn(shape, 0);
      grid.Children.Add(shape);

      TextBlock label = new TextBlock
      {
        Text = v.Label,
        FontSize = 12.5,
        FontWeight = FontWeights.Normal,
        Foreground = Res("Text3"),
        VerticalAlignment = VerticalAlignment.Center
      };
      Grid.SetColumn(label, 1);
      grid.Children.Add(label);

      TextBlock count = new TextBlock
      {
        Text = v.Count.ToString("N0"),
        FontFamily = (System.Windows.Media.FontFamily)FindResource("Mono"),
        FontSize = 10,
        Foreground = Res("TextFaint"),
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(8, 0, 0, 0)
      };
      Grid.SetColumn(count, 2);
      grid.Children.Add(count);

      btn.Content = grid;
      btn.Click += (_, _) => ActivateCategory(v);
      // A null Tag marks the row as inactive; ActivateCategory sets "active" on the selected row.
      btn.Tag = null;
      // These resource keys are how ActivateCategory finds the icon, label and count again, so the
      // names must match the ones it reads.
      btn.Resources.Add("iconShape", shape);
      btn.Resources.Add("labelText", label);
      btn.Resources.Add("countText", count);

      return btn;
    }

    private static System.Windows.Shapes.Path BuildCategoryIcon(string key)
    {
      // A null or unknown key uses the "gift" glyph; Geometry.Parse turns the path markup into
      // drawable geometry.
      string data = CategoryGlyph.TryGetValue(key ?? "", out string? g) ? g : CategoryGlyph["gift"];
      return new System.Windows.Shapes.Path { Data = System.Windows.Media.Geometry.Parse(data) };
    }

    /// <summary>
    /// Maps an API category name to a sidebar icon key. Uses a LOOSE
    /// "contains" match (case-insensitive), not equality, so a category
    /// reported as "Weapons", "Weapon/Staff" or "Armors" still
    /// hits the right glyph. Falls back to the generic "gift" for
    /// unrecognized names.
    /// </summary>
    private static string ResolveCategoryIcon(string name)
    {
      if (string.IsNullOrWhiteSpace(name)) return "gift";
      string n = name.ToLowerInvariant();

      // The first match wins, so order matters: "Pet Armor" becomes "pet armor", matches "armor"
      // before "pet", and gets the shield.
      if (n.Contains("weapon")) return "sword";
      if (n.Contains("armor") || n.Contains("armour")) return "shield";
      if (n.Contains("outfit")) return "shirt";
      if (n.Contains("pet")) return "paw";
      if (n.Contains("consum") || n.Contains("potion")) return "flask";
      if (n.Contains("mount")) return "mount";
      if (n.Contains("cosmet") || n.Contains("dye")) return "sparkle";
      // Returns the same key as the fallback below; bundles and packs get the gift glyph either
      // way.
      if (n.Contains("bundle") || n.Contains("pack")) return "gift";

      return "gift";
    }

    /// <summary>
    /// Restyles every row, comparing by reference so only the clicked view model is drawn as
    /// active, then re-renders for the new category.
    /// </summary>
    private void ActivateCategory(CategoryVm v)
    {
      _activeCategory = v;
      foreach (CategoryVm s in _sidebar)
      {
        bool active = ReferenceEquals(s, v);
        s.RowButton.Tag = active ? "active" : null;
        if (s.RowButton.Resources["iconShape"] is System.Windows.Shapes.Path icon)
          icon.Stroke = active ? Res("GoldBrush") : Res("TextMuted");
        if (s.RowButton.Resources["labelText"] is TextBlock label)
        {
          label.Foreground = active ? Res("GoldBrush") : Res("Text3");
          label.FontWeight = active ? FontWeights.SemiBold : FontWeights.Normal;
        }
        if (s.RowButton.Resources["countText"] is TextBlock count)
          count.Foreground = active ? Res("GoldBrush") : Res("TextFaint");
      }
      RenderItems();
    }


    /// ─── search + sort ───

    private void TBSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
      // The trimmed query changes the placeholder and clear button at once; the item list waits
      // for the debounce timer.
      _searchQuery = (TBSearch.Text ?? "").Trim();
      TBSearchPlaceholder.Visibility = _searchQuery.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
      BtnSearchClear.Visibility = _searchQuery.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
      // Stop followed by Start restarts the full interval instead of letting an earlier countdown
      // finish.
      _searchDebounce?.Stop();
      _searchDebounce?.Start();
    }

    /// <summary>
    /// Setting Text raises TextChanged, which clears the query and starts the debounce render.
    /// </summary>
    private void BtnSearchClear_Click(object sender, RoutedEventArgs e) { TBSearch.Text = string.Empty; TBSearch.Focus(); }

    private void CBSort_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      // SelectionChanged can fire while the XAML sets the initial selection, before the catalog
      // exists; this guard skips that case.
      if (!IsLoaded) return;
      _sortMode = CBSort.SelectedIndex switch
      {
        1 => SortMode.PriceAsc,
        2 => SortMode.PriceDesc,
        3 => SortMode.NameAsc,
        4 => SortMode.NameDesc,
        5 => SortMode.DiscountsFirst,
        _ => SortMode.Featured
      };
      RenderItems();
    }

    private async void BtnRefresh_Click(object sender, RoutedEventArgs e) => await LoadCatalogAsync();


    /// ─── items render ───

    private void RenderItems()
    {
      // The Featured sidebar entry has a null Id, so it and a missing selection both show every
      // item.
      bool featuredMode = _activeCategory == null || _activeCategory.Id == null;

      System.Collections.Generic.IEnumerable<ShopItem> query = _allItems;
      if (!featuredMode && _activeCategory != null)
        query = query.Where(i => i.CategoryId == _activeCategory.Id!.Value);

      if (!string.IsNullOrWhiteSpace(_searchQuery))
      {
        string q = _searchQuery;
        // A numeric query such as "1042" matches name or description text containing "1042" and
        // also any item whose GameItemId or Id equals 1042.
        bool isNumeric = long.TryParse(q, out long qNum);
        // StringComparison.OrdinalIgnoreCase keeps the hot loop off the
        // culture-aware comparer.
        //
        // Also matches the in-game name when the API row is unnamed, and the
        // game item id or shop id when the query is a number.
        query = query.Where(i =>
            (!string.IsNullOrEmpty(i.Name) && i.Name.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0)
            || (!string.IsNullOrEmpty(i.Description) && i.Description.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0)
            || ResolvedName(i).IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0
            || (isNumeric && (i.GameItemId == qNum || i.Id == qNum)));
      }

      // LINQ ordering is stable, so ties keep catalog order. DiscountsFirst puts 20% before 10%,
      // and between two 20% items the cheaper one comes first.
      query = _sortMode switch
      {
        SortMode.PriceAsc => query.OrderBy(i => i.EffectivePrice),
        SortMode.PriceDesc => query.OrderByDescending(i => i.EffectivePrice),
        SortMode.NameAsc => query.OrderBy(i => ResolvedName(i), StringComparer.OrdinalIgnoreCase),
        SortMode.NameDesc => query.OrderByDescending(i => ResolvedName(i), StringComparer.OrdinalIgnoreCase),
        SortMode.DiscountsFirst => query.OrderByDescending(i => i.DiscountPct).ThenBy(i => i.EffectivePrice),
        _ => query
      };

      // Materialized once so the count, section header and ItemsSource all use the same list.
      List<ShopCardVm> filteredRows = query.Select(ToVm).ToList();

      // Featured rail: only on the unfiltered "Featured" view. Suppressed
      // while searching so results don't duplicate.
      if (featuredMode && string.IsNullOrEmpty(_searchQuery))
      {
        // The rail shows the first three Featured items in catalog order, whatever the sort mode.
        List<ShopCardVm> featured = _allItems
            .Where(i => i.Featured)
            .Take(3)
            .Select(ToVm)
            .ToList();
        ICFeatured.ItemsSource = featured;
        SPFeatured.Visibility = featured.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
      }
      else { ICFeatured.ItemsSource = null; SPFeatured.Visibility = Visibility.Collapsed; }

      ICItems.ItemsSource = filteredRows;
      bool anyItems = filteredRows.Count > 0;
      GridSectionHeader.Visibility = anyItems ? Visibility.Visible : Visibility.Collapsed;
      TBSectionLabel.Text = featuredMode ? "ALL ITEMS" : (_activeCategory?.Label ?? "ITEMS").ToUpperInvariant();
      TBSectionCount.Text = filteredRows.Count.ToString("N0");

      // Examples: a category with no items, or a search with no hits, shows the empty panel; the
      // unfiltered Featured view shows it only when the whole catalog is empty.
      bool showEmpty = !anyItems &&
          (!string.IsNullOrEmpty(_searchQuery) ||
           !featuredMode ||
           (featuredMode && _allItems.Count == 0));
      if (featuredMode && string.IsNullOrEmpty(_searchQuery) && SPFeatured.Visibility == Visibility.Visible && !anyItems)
        showEmpty = false;

      SPEmpty.Visibility = showEmpty ? Visibility.Visible : Visibility.Collapsed;
      if (showEmpty)
      {
        // A search message takes priority, so an empty category searched for "sword" reports the
        // search, not the empty category.
        if (!string.IsNullOrEmpty(_searchQuery))
        {
          TBEmptyTitle.Text = "No items match \"" + _searchQuery + "\"";
          TBEmptyHint.Text = "Try a shorter search or another category.";
        }
        else
        {
          TBEmptyTitle.Text = "No items in this category yet";
          TBEmptyHint.Text = "Check back later, or try Featured.";
        }
      }

      // This replaces the "Last refresh" text that LoadCatalogAsync writes, from the next render
      // onward.
      TBStatus.Text = filteredRows.Count.ToString("N0") + " of " + _allItems.Count.ToString("N0") + " shown";
    }

    /// <summary>
    /// Resolved display name for search + A-Z sort. Falls back to MarketItemNames
    /// when the API row's Name is empty; otherwise use the row's own name.
    /// </summary>
    private static string ResolvedName(ShopItem i)
    {
      // Rows with a non-blank API name use it; otherwise the in-game name is looked up by game
      // item id.
      if (!string.IsNullOrWhiteSpace(i.Name)) return i.Name;
      return MarketItemNames.Lookup((int)i.GameItemId);
    }

    /// <summary>
    /// Copies the catalog row into a card view model, then picks rarity and ribbon brushes. The
    /// ribbon switch reads vm.Ribbon, which depends on the prices, stock and quantity set in the
    /// initializer, so it has to come after that.
    /// </summary>
    private ShopCardVm ToVm(ShopItem i)
    {
      Rarity rar = ParseRarity(i.Rarity);
      ShopCardVm vm = new ShopCardVm
      {
        Id = i.Id, CategoryId = i.CategoryId, SubCategoryId = i.SubCategoryId,
        MainKey = (int)i.GameItemId, SubKey = i.EnchantLevel, Quantity = i.Quantity,
        Price = i.Price, EffectivePrice = i.EffectivePrice, DiscountPct = i.DiscountPct,
        IsLimitedStock = i.IsLimitedStock, StockRemaining = i.StockRemaining,
        ValidTo = i.ValidTo, SourceName = i.Name, Description = i.Description,
        Rarity = rar,
        Featured = i.Featured, FeaturedTag = i.FeaturedTag
      };

      switch (rar)
      {
        case Rarity.Rare:
          vm.RarityBorderBrush = Res("RareBorder"); vm.RarityHaloBrush = Res("RareGlow");
          vm.RarityLabelBrush = Res("SteelBrush"); vm.RarityIconBg = Res("RareIconBg"); break;
        case Rarity.Epic:
          vm.RarityBorderBrush = Res("EpicBorder"); vm.RarityHaloBrush = Res("EpicGlow");
          vm.RarityLabelBrush = Res("PurpleBrush"); vm.RarityIconBg = Res("EpicIconBg"); break;
        case Rarity.Legendary:
          vm.RarityBorderBrush = Res("LegendaryBorder"); vm.RarityHaloBrush = Res("LegendaryGlow");
          vm.RarityLabelBrush = Res("GoldBrush"); vm.RarityIconBg = Res("LegendaryIconBg"); break;
        default:
          vm.RarityBorderBrush = Res("StrokeSoft"); vm.RarityHaloBrush = System.Windows.Media.Brushes.Transparent;
          vm.RarityLabelBrush = Res("Text3"); vm.RarityIconBg = Res("CommonIconBg"); break;
      }

      switch (vm.Ribbon)
      {
        case RibbonKind.Discount:
          vm.RibbonBg = Res("RedBrush"); vm.RibbonFg = System.Windows.Media.Brushes.White;
          vm.RibbonBorder = System.Windows.Media.Brushes.Transparent; break;
        case RibbonKind.Stock:
          vm.RibbonBg = Res("AmberBright"); vm.RibbonFg = System.Windows.Media.Brushes.White;
          vm.RibbonBorder = System.Windows.Media.Brushes.Transparent; break;
        case RibbonKind.Quantity:
          // The quantity ribbon uses a fixed semi-transparent color built here, not a theme brush.
          vm.RibbonBg = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0xD9, 0x08, 0x0B, 0x0D));
          vm.RibbonFg = Res("TextMain"); vm.RibbonBorder = Res("StrokeSoft"); break;
        default:
          vm.RibbonBg = System.Windows.Media.Brushes.Transparent;
          vm.RibbonFg = System.Windows.Media.Brushes.Transparent;
          vm.RibbonBorder = System.Windows.Media.Brushes.Transparent; break;
      }

      return vm;
    }

    /// <summary>
    /// Case-insensitive: "EPIC" becomes Epic, while blank or unrecognized text such as "mythic"
    /// becomes Common.
    /// </summary>
    private static Rarity ParseRarity(string s)
    {
      if (string.IsNullOrWhiteSpace(s)) return Rarity.Common;
      return s.ToLowerInvariant() switch
      {
        "rare" => Rarity.Rare,
        "epic" => Rarity.Epic,
        "legendary" => Rarity.Legendary,
        _ => Rarity.Common
      };
    }

    private async void BuyButton_Click(object sender, RoutedEventArgs e)
    {
      // Ignores clicks from anything that is not a Button with an int item id in its Tag.
      if (sender is not Button btn || btn.Tag is not int id) return;
      // Searches the main list first, then the featured rail, so a card shown in both resolves to
      // the main-list instance.
      ShopCardVm? row = (ICItems.ItemsSource as IEnumerable<ShopCardVm>)?.FirstOrDefault(r => r.Id == id)
          ?? (ICFeatured.ItemsSource as IEnumerable<ShopCardVm>)?.FirstOrDefault(r => r.Id == id);
      if (row == null) return;

      // Any answer other than Yes returns before the card or button is changed.
      if (ThemedDialog.Show($"Buy \"{row.DisplayName}\" for {row.EffectivePrice:N0} cash?\n\n" +
             $"It will be auto-mailed to your in-game inbox.", "Confirm purchase",
          MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

      // Marks the card as not buyable while the request runs; the finally block decides the final
      // state.
      row.CanBuy = false;
      object? originalContent = btn.Content;
      btn.Content = "BUYING…";
      try
      {
        PurchaseResult result = await ApiHandler.PurchaseShopItemAsync(row.Id);
        if (!result.Success)
        {
          ThemedDialog.Show(result.Message ?? "Purchase failed.", "Purchase",
              MessageBoxButton.OK, MessageBoxImage.Exclamation);
          return;
        }

        // The new balance is capped before the int cast, so 3,000,000,000 is stored as
        // 2,147,483,647; the dialog below still shows the uncapped value.
        Session.Current.UpdateBalance((int)Math.Min(result.NewBalance, int.MaxValue));
        TBBalance.Text = Session.Current.CashBalance.ToString("N0");
        // Notifies the main window through OnUserSignedIn, if one is registered.
        Statics.mainWindow?.OnUserSignedIn();

        // Adjusts stock locally without reloading the catalog, for example 3 left becomes 2; rows
        // with unknown stock are left as they are.
        if (row.IsLimitedStock && row.StockRemaining.HasValue && row.StockRemaining.Value > 0)
        {
          row.StockRemaining = row.StockRemaining.Value - 1;
          if (row.StockRemaining.Value == 0) row.CanBuy = false;
        }

        // Strips a leading "Purchase complete." from the server message, so "Purchase complete.
        // Sent to mail." becomes "Sent to mail."; an empty result uses the mailbox hint.
        string delivery = (result.Message ?? string.Empty).Trim();
        const string prefix = "Purchase complete.";
        if (delivery.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
          delivery = delivery.Substring(prefix.Length).Trim();
        if (delivery.Length == 0)
          delivery = "Check your in-game mailbox to claim it.";

        ThemedDialog.Show(
            $"Purchase complete!\n\n" +
            $"• {row.DisplayName}  ×{row.Quantity:N0}\n" +
            $"• New balance: {result.NewBalance:N0}\n\n" +
            delivery,
            "Purchase", MessageBoxButton.OK, MessageBoxImage.Information);
      }
      catch (Exception ex)
      {
        Logger.Error("Purchase click failed", ex);
        ThemedDialog.Show("Purchase failed. Check your balance before trying again.", "Purchase",
            MessageBoxButton.OK, MessageBoxImage.Error);
      }
      finally
      {
        // Runs on every exit path, including a declined reply or an exception. The buy button
        // comes back unless a limited item's known stock has reached zero. For example, a limited
        // row at 1 left drops to 0 above and stays disabled.
        row.CanBuy = (row.StockRemaining is null or > 0) || !row.IsLimitedStock;
        btn.Content = originalContent;
      }
    }

    /// <summary>
    /// Looks up a brush resource by key for this window; every styling path in this class goes
    /// through it.
    /// </summary>
    private System.Windows.Media.Brush Res(string key) => ResourceLookup.Brush(this, key);


    /// <summary>
    /// Card view model bound by the item templates. Only CanBuy raises PropertyChanged, so the
    /// other properties are read as they stand when the card is bound.
    /// </summary>
    public sealed class ShopCardVm : INotifyPropertyChanged
    {
      public int Id { get; set; }
      public int CategoryId { get; set; }
      public int? SubCategoryId { get; set; }
      public int MainKey { get; set; }
      public int SubKey { get; set; }
      public long Quantity { get; set; }
      public int Price { get; set; }
      public int EffectivePrice { get; set; }
      public int DiscountPct { get; set; }
      public bool IsLimitedStock { get; set; }
      public long? StockRemaining { get; set; }
      public DateTime? ValidTo { get; set; }
      public string SourceName { get; set; }
      public string Description { get; set; }
      public Rarity Rarity { get; set; }
      public bool Featured { get; set; }
      public string FeaturedTag { get; set; }

      /// <summary>
      /// Uses the catalog name when it is not blank; otherwise looks up the in-game name by
      /// MainKey.
      /// </summary>
      public string DisplayName
      {
        get
        {
          if (!string.IsNullOrWhiteSpace(SourceName)) return SourceName;
          return MarketItemNames.Lookup(MainKey);
        }
      }

      /// <summary>
      /// Joins the enchant label and end date with a spaced dot, giving an empty string when
      /// neither applies.
      /// </summary>
      public string SubText
      {
        get
        {
          List<string> parts = new List<string>();
          string? enchant = EnchantLevelLabel();
          if (enchant != null) parts.Add(enchant);
          if (ValidTo.HasValue)
            parts.Add("ends " + ValidTo.Value.ToLocalTime().ToString("yyyy-MM-dd"));
          return string.Join("  ·  ", parts);
        }
      }

      public string PriceText => EffectivePrice.ToString("N0");
      public string OldPriceText => Price.ToString("N0");

      /// <summary>
      /// The struck-through old price appears only when a discount is set and actually lowers the
      /// price.
      /// </summary>
      public Visibility OldPriceVisibility =>
          DiscountPct > 0 && EffectivePrice < Price ? Visibility.Visible : Visibility.Collapsed;

      public string RarityLabel => Rarity.ToString().ToUpperInvariant();

      public System.Windows.Media.Brush RarityBorderBrush { get; set; }
      public System.Windows.Media.Brush RarityHaloBrush { get; set; }
      public System.Windows.Media.Brush RarityLabelBrush { get; set; }
      public System.Windows.Media.Brush RarityIconBg { get; set; }

      /// <summary>
      /// Adds the upper-cased tag after the rarity, so Epic with tag "limited" gives "EPIC  ·
      /// LIMITED".
      /// </summary>
      public string FeaturedEyebrow
      {
        get
        {
          if (!string.IsNullOrWhiteSpace(FeaturedTag))
            return RarityLabel + "  ·  " + FeaturedTag.ToUpperInvariant();
          return RarityLabel;
        }
      }

      /// <summary>
      /// Only one ribbon is shown: a discounted limited item with 5 left shows the discount, and a
      /// limited item with unknown stock can still fall through to Quantity.
      /// </summary>
      public RibbonKind Ribbon
      {
        get
        {
          if (DiscountPct > 0 && EffectivePrice < Price) return RibbonKind.Discount;
          if (IsLimitedStock && StockRemaining.HasValue) return RibbonKind.Stock;
          if (Quantity > 1) return RibbonKind.Quantity;
          return RibbonKind.None;
        }
      }

      public Visibility RibbonVisibility => Ribbon != RibbonKind.None ? Visibility.Visible : Visibility.Collapsed;

      /// <summary>
      /// Examples: DiscountPct 15 gives "−15%", stock 1200 gives "1,200 LEFT" under a culture that
      /// uses comma separators, and quantity 5 gives "×5".
      /// </summary>
      public string RibbonText => Ribbon switch
      {
        RibbonKind.Discount => "−" + DiscountPct.ToString() + "%",
        RibbonKind.Stock => StockRemaining.GetValueOrDefault().ToString("N0") + " LEFT",
        RibbonKind.Quantity => "×" + Quantity.ToString("N0"),
        _ => string.Empty
      };

      public System.Windows.Media.Brush RibbonBg { get; set; }
      public System.Windows.Media.Brush RibbonFg { get; set; }
      public System.Windows.Media.Brush RibbonBorder { get; set; }

      /// <summary>
      /// Cards start buyable; BuyButton_Click turns this off during a purchase and when limited
      /// stock runs out.
      /// </summary>
      private bool _canBuy = true;
      public bool CanBuy
      {
        get => _canBuy;
        set { _canBuy = value; OnChanged(nameof(CanBuy)); }
      }

      /// <summary>
      /// Returns null when SubKey is 0 or negative or no badge exists; otherwise "Lv " followed by
      /// the badge text.
      /// </summary>
      private string? EnchantLevelLabel()
      {
        if (SubKey <= 0) return null;
        string badge = EnchantNames.IconBadgeFor(MainKey, SubKey, null);
        return !string.IsNullOrEmpty(badge) ? "Lv " + badge : null;
      }

      public event PropertyChangedEventHandler? PropertyChanged;
      private void OnChanged(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }

    /// <summary>
    /// A null Id marks the Featured entry; RowButton is filled in by BuildSidebar right after the
    /// button is built.
    /// </summary>
    private sealed class CategoryVm
    {
      public int? Id;
      public string Label;
      public string IconKey;
      public int Count;
      public Button RowButton;
    }
  }
}
