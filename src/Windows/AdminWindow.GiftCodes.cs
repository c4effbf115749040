/*
 * Backs the admin window's shop catalog, gift code, delivery and mail-item tabs. Each edit
 * collects input from a modal dialog, sends it through ApiHandler, shows the server's message if
 * the call fails, and then reloads the affected list from the server whether or not it succeeded.
 * Shared state carries context between handlers: _categories and _subcategories feed the catalog
 * dialogs and default sort orders, and _catalogFilterCategoryId seeds new items.
 * _selectedGiftCodeId records the selected gift code, and _mailResolvedKey and _suppressMailItem
 * hold the mail typeahead's resolved item key and its re-entrancy guard.
 */
using Quavilia.Libs;
using static Quavilia.Libs.Newton;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Quavilia.Windows
{
    public partial class AdminWindow
    {
        // ── Shop Catalog handlers ──────────────────────
        async void BtnToggleShopItemVisible_Click(object sender, RoutedEventArgs e)
        {
            // The clicked element's Tag carries the row's AdminShopItem; any other sender or Tag
            // returns without doing anything.
            var fe = sender as FrameworkElement;
            if (fe?.Tag is not AdminShopItem item) return;

            // Build a minimal full-payload edit (server requires CategoryId etc.) by
            // copying every field and only flipping IsVisible.
            var payload = new AdminShopItem
            {
                Id = item.Id, CategoryId = item.CategoryId, SubCategoryId = item.SubCategoryId,
                GameItemId = item.GameItemId, EnchantLevel = item.EnchantLevel,
                QuantityPerPurchase = item.QuantityPerPurchase,
                Name = item.Name, Description = item.Description, ImageUrl = item.ImageUrl,
                Price = item.Price, DiscountPct = item.DiscountPct,
                IsLimitedStock = item.IsLimitedStock, StockRemaining = item.StockRemaining,
                ValidFrom = item.ValidFrom, ValidTo = item.ValidTo,
                SortOrder = item.SortOrder, IsVisible = !item.IsVisible,
            };
            // The upsert receives the whole copied item, and only IsVisible differs from the row
            // being shown.
            var resp = await ApiHandler.AdminUpsertShopItemAsync(payload);
            if (!resp.Success)
            {
                // On failure the local item is left unchanged, so the eye toggle keeps showing the
                // old state.
                ThemedDialog.Show(resp.Message ?? "Couldn't toggle visibility.",
                    "Shop item", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Optimistic local update so the eye-toggle feels instant — full catalog
            // reload still happens so any server-side normalization (validTo dates, etc.)
            // shows up properly.
            item.IsVisible = payload.IsVisible;
            // RenderItemList redraws from the in-memory item just flipped. RefreshCatalogAsync is
            // started but not awaited, so the handler returns before the server reload finishes.
            RenderItemList();
            _ = RefreshCatalogAsync();
        }

        // ShopCatalogRow is the projection used by the Shop Catalog ListView.
        // Cast rather than reflect.
        void LVItems_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Only a selected row whose Item is an AdminShopItem opens the editor; any other
            // selection is ignored.
            if (LVItems.SelectedItem is ShopCatalogRow row && row.Item is AdminShopItem item)
            {
                EditShopItem(item);
            }
        }

        void BtnAddCategory_Click(object sender, RoutedEventArgs e)
        {
            // Id is left at 0, which EditCategory treats as a new category to create.
            EditCategory(new AdminCategory { IsVisible = true });
        }

        void BtnAddSubcategory_Click(object sender, RoutedEventArgs e)
        {
            // The parent defaults to the first loaded category, or 0 when none are loaded.
            // EditSubcategory only preselects a parent when CategoryId is greater than 0.
            EditSubcategory(new AdminSubcategory
            {
                IsVisible = true,
                CategoryId = _categories.FirstOrDefault()?.Id ?? 0
            });
        }

        void BtnAddItem_Click(object sender, RoutedEventArgs e)
        {
            // The category falls back from the active filter to the first loaded category, then to
            // 0. The subcategory comes straight from the filter and may be null.
            var seed = new AdminShopItem
            {
                IsVisible = true,
                CategoryId = _catalogFilterCategoryId ?? _categories.FirstOrDefault()?.Id ?? 0,
                SubCategoryId = _catalogFilterSubCategoryId,
                // Sensible defaults so the form opens with a usable starting point.
                QuantityPerPurchase = 1,
                EnchantLevel = 0,
                Price = 100,
            };
            EditShopItem(seed);
        }

        async void EditCategory(AdminCategory cat)
        {
            var dlg = new CatalogNodeEditDialog(cat) { Owner = this };
            if (dlg.ShowDialog() != true) return;

            // New categories default to sortOrder = (count + 1) * 10 so they slot at the
            // end of the list; existing rows preserve their value.
            var sortOrder = cat.Id == 0 ? (_categories.Count + 1) * 10 : cat.SortOrder;
            // Id 0 is sent as null so the server creates a row. With 4 categories already loaded,
            // a new one gets sort order (4 + 1) * 10 = 50.
            var resp = await ApiHandler.AdminUpsertCategoryAsync(
                cat.Id == 0 ? (int?)null : cat.Id,
                dlg.ResultName, sortOrder, dlg.ResultIsVisible);
            // The catalog reload below runs after both success and failure.
            if (!resp.Success) ThemedDialog.Show(resp.Message ?? "Failed.", "Category", MessageBoxButton.OK);
            await RefreshCatalogAsync();
        }

        async void EditSubcategory(AdminSubcategory sub)
        {
            // Pre-select the parent we're opening on so the picker matches the row's
            // current attachment (or the "+ subcategory" click context for a new row).
            int? initialParent = sub.Id == 0 && sub.CategoryId > 0 ? sub.CategoryId : (int?)null;
            // For an existing subcategory initialParent is null, and the parent is only
            // preselected for new rows that came with a category.
            var dlg = new CatalogNodeEditDialog(sub, _categories, initialParent) { Owner = this };
            if (dlg.ShowDialog() != true) return;

            // If the dialog returns no parent choice, the subcategory keeps its current
            // CategoryId.
            var parentId = dlg.ResultParentCategoryId ?? sub.CategoryId;
            // A new subcategory's order counts only its siblings under the chosen parent. With two
            // subcategories already under that parent it gets (2 + 1) * 10 = 30.
            var sortOrder = sub.Id == 0
                ? (_subcategories.Count(s => s.CategoryId == parentId) + 1) * 10
                : sub.SortOrder;

            // A null id creates the subcategory; a non-zero id updates that row.
            var resp = await ApiHandler.AdminUpsertSubcategoryAsync(
                sub.Id == 0 ? (int?)null : sub.Id,
                parentId, dlg.ResultName, sortOrder, dlg.ResultIsVisible);
            if (!resp.Success) ThemedDialog.Show(resp.Message ?? "Failed.", "Subcategory", MessageBoxButton.OK);
            await RefreshCatalogAsync();
        }

        async void EditShopItem(AdminShopItem item)
        {
            // The dialog receives the loaded category and subcategory lists for its pickers.
            var dlg = new ShopItemEditDialog(item, _categories, _subcategories) { Owner = this };
            if (dlg.ShowDialog() != true) return;

            // Delete is checked before Result, so a delete request never also saves.
            if (dlg.DeleteRequested)
            {
                // An unsaved item (Id 0) has nothing on the server to delete, so the list is only
                // refreshed.
                if (item.Id == 0) { await RefreshCatalogAsync(); return; }
                var resp = await ApiHandler.AdminDeleteShopItemAsync(item.Id);
                if (!resp.Success)
                    ThemedDialog.Show(resp.Message ?? "Delete failed.", "Shop item", MessageBoxButton.OK, MessageBoxImage.Warning);
                await RefreshCatalogAsync();
                return;
            }

            // A confirmed dialog with no Result sends nothing and skips the reload.
            if (dlg.Result == null) return;
            var saveResp = await ApiHandler.AdminUpsertShopItemAsync(dlg.Result);
            if (!saveResp.Success)
                ThemedDialog.Show(saveResp.Message ?? "Save failed.", "Shop item", MessageBoxButton.OK);
            await RefreshCatalogAsync();
        }

        async void BtnRefreshGiftCodes_Click(object sender, RoutedEventArgs e)
        {
            await RefreshGiftCodesAsync();
        }

        async Task RefreshGiftCodesAsync()
        {
            try
            {
                var codes = await ApiHandler.AdminListGiftCodesAsync();
                // A null result clears the list. Each row keeps the original summary in Inner,
                // which the selection and double-click handlers read back by reflection.
                LVGiftCodes.ItemsSource = codes == null ? null : codes.Select(g =>
                {
                    // Status depends only on ValidTo compared with UtcNow; a code with no ValidTo
                    // is always ACTIVE. Used reads "3/10" when 3 of a maximum 10 are redeemed, or
                    // just "3" when there is no limit.
                    var expired = g.ValidTo.HasValue && g.ValidTo.Value < DateTime.UtcNow;
                    return new
                    {
                        Inner = g,
                        g.Code,
                        g.Name,
                        Used = g.MaxRedemptions.HasValue
                            ? $"{g.RedemptionsUsed}/{g.MaxRedemptions}"
                            : g.RedemptionsUsed.ToString(),
                        CashDisplay = g.CashAmount.ToString("N0"),
                        g.ItemCount,
                        StatusDisplay = expired ? "EXPIRED" : "ACTIVE",
                        StatusTone = expired ? "neutral" : "green",
                        StatusBrush = expired ? Res("Text3") : Res("GreenBright"),
                    };
                }).ToList();
            }
            catch (Exception ex)
            {
                // Errors are logged and the previous list stays on screen.
                Logger.Warn("Gift code list refresh failed", ex);
            }
        }

        async void LVGiftCodes_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A null selection, such as after the list is replaced, leaves the detail panel as it
            // is.
            if (LVGiftCodes.SelectedItem == null) return;

            // Null-safe the anonymous projection lookup — any property drift would
            // throw a NRE on the first selection event otherwise.
            var inner = LVGiftCodes.SelectedItem.GetType().GetProperty("Inner")?.GetValue(LVGiftCodes.SelectedItem) as AdminGiftCodeSummary;
            if (inner == null) return;

            _selectedGiftCodeId = inner.Id;
            // The id is stored before the detail loads, so it reflects the row just selected.
            await RenderGiftCodeDetailAsync(inner.Id);
        }

        async void LVGiftCodes_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (LVGiftCodes.SelectedItem == null) return;
            // Uses the same Inner lookup as selection; a row without it is ignored.
            var inner = LVGiftCodes.SelectedItem.GetType().GetProperty("Inner")?.GetValue(LVGiftCodes.SelectedItem) as AdminGiftCodeSummary;
            if (inner == null) return;

            // The expiry is prefilled in UTC with a " UTC" suffix, matching the format the parser
            // below accepts. No expiry leaves the field empty.
            var validToInit = inner.ValidTo.HasValue ? inner.ValidTo.Value.ToUniversalTime().ToString("yyyy-MM-dd HH:mm") + " UTC" : "";
            var maxInit = inner.MaxRedemptions.HasValue ? inner.MaxRedemptions.Value.ToString() : "";

            // The three fields map to dlg.Values indexes 0, 1 and 2 in this order.
            var dlg = new SimpleEditDialog(
                "Edit gift code · " + inner.Code,
                new[]
                {
                    ("Name (required)", inner.Name ?? ""),
                    ("Max redemptions (count) — empty for unlimited", maxInit),
                    ("Valid until (yyyy-MM-dd HH:mm UTC) — empty for no expiry", validToInit),
                });
            dlg.Owner = this;
            if (dlg.ShowDialog() != true) return;

            var name = (dlg.Values[0] ?? "").Trim();
            var maxRedemptionsIn = (dlg.Values[1] ?? "").Trim();
            var validToIn = (dlg.Values[2] ?? "").Trim();

            int? maxRedemptions = null;
            // A blank box means "remove the limit" and is sent as an explicit clear flag alongside
            // a null value.
            bool clearMaxRedemptions = maxRedemptionsIn.Length == 0;
            if (!clearMaxRedemptions)
            {
                // Text that isn't a number, or a negative number, stops before any API call; zero
                // is accepted.
                if (!int.TryParse(maxRedemptionsIn, out var mr) || mr < 0)
                {
                    ThemedDialog.Show("Max redemptions must be a non-negative integer (or blank for unlimited).", "Gift code");
                    return;
                }
                maxRedemptions = mr;
            }
            DateTime? validTo = null;
            bool clearValidTo = validToIn.Length == 0;
            if (!clearValidTo)
            {
                // The prefilled value carries a trailing " UTC" marker; strip it before parsing.
                var cleaned = Regex.Replace(validToIn, @"\s*UTC\s*$", "", RegexOptions.IgnoreCase).Trim();
                // After the suffix is stripped, AssumeUniversal treats unmarked input as UTC and
                // AdjustToUniversal keeps the parsed value in UTC. SpecifyKind then stamps the
                // Kind explicitly.
                if (!DateTime.TryParse(cleaned, CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var t))
                {
                    ThemedDialog.Show("Valid until: couldn't parse. Use yyyy-MM-dd HH:mm UTC (or leave empty).", "Gift code");
                    return;
                }
                validTo = DateTime.SpecifyKind(t, DateTimeKind.Utc);
            }

            // The name is checked after the other two fields, so a bad number or date is reported
            // first.
            if (string.IsNullOrWhiteSpace(name))
            {
                ThemedDialog.Show("Name is required.", "Gift code");
                return;
            }

            // A null value with its clear flag set tells the server to drop the limit or expiry. A
            // non-null value with the flag unset sets it.
            var resp = await ApiHandler.AdminUpdateGiftCodeAsync(inner.Id, name, maxRedemptions, clearMaxRedemptions, validTo, clearValidTo);
            if (!resp.Success) ThemedDialog.Show(resp.Message ?? "Save failed.", "Gift code");
            // The list and the detail panel are reloaded after both success and failure.
            await RefreshGiftCodesAsync();
            await RenderGiftCodeDetailAsync(inner.Id);
        }

        async Task RenderGiftCodeDetailAsync(Guid id)
        {
            // The panel is emptied before the fetch. If the detail comes back null, it stays
            // empty.
            SPGiftDetail.Children.Clear();
            var detail = await ApiHandler.AdminGetGiftCodeAsync(id);
            if (detail == null) return;

            var header = new TextBlock
            {
                Text = detail.Code,
                Foreground = (Brush)FindResource("GoldBrush"),
                FontFamily = new FontFamily("Consolas"),
                FontSize = 16,
                Margin = new Thickness(0, 0, 0, 4),
            };
            SPGiftDetail.Children.Add(header);
            SPGiftDetail.Children.Add(new TextBlock { Text = detail.Name, Foreground = (Brush)FindResource("TextMain"), FontSize = 13, Margin = new Thickness(0, 0, 0, 8) });
            // Used shows "used/max" only when a maximum exists.
            SPGiftDetail.Children.Add(new TextBlock
            {
                Text = $"Cash: {detail.CashAmount:N0}    Items: {detail.ItemCount}    Used: {detail.RedemptionsUsed}{(detail.MaxRedemptions.HasValue ? "/" + detail.MaxRedemptions : "")}",
                Foreground = (Brush)FindResource("TextDim"),
                FontSize = 11,
            });

            // The Items section appears only when the list is non-null and non-empty.
            if (detail.Items?.Count > 0)
            {
                SPGiftDetail.Children.Add(new TextBlock { Text = "Items", Foreground = (Brush)FindResource("GoldBrush"), Margin = new Thickness(0, 14, 0, 4) });
                foreach (var it in detail.Items)
                {
                    // The item id is narrowed to int for the name lookups. An empty enchant label
                    // adds no parenthesised suffix.
                    var itemKey = (int)it.GameItemId;
                    var name = MarketItemNames.Lookup(itemKey);
                    var enchName = EnchantNames.LabelFor(itemKey, it.EnchantLevel);
                    var ench = string.IsNullOrEmpty(enchName) ? "" : $" ({enchName})";
                    SPGiftDetail.Children.Add(new TextBlock { Text = $"• {name}{ench}  ×{it.Quantity:N0}", Foreground = (Brush)FindResource("TextMain"), FontSize = 12 });
                }
            }

            SPGiftDetail.Children.Add(new TextBlock { Text = "Redemptions", Foreground = (Brush)FindResource("GoldBrush"), Margin = new Thickness(0, 14, 0, 4) });
            if (detail.Redemptions == null || detail.Redemptions.Count == 0)
            {
                SPGiftDetail.Children.Add(new TextBlock { Text = "(none yet)", Foreground = (Brush)FindResource("TextDim"), FontSize = 12 });
            }
            else
            {
                // Redemption times are shown in local time, unlike the expiry editor, which works
                // in UTC.
                foreach (var r in detail.Redemptions)
                    SPGiftDetail.Children.Add(new TextBlock { Text = $"{r.UserId} — {r.RedeemedAt.ToLocalTime():yyyy-MM-dd HH:mm}", Foreground = (Brush)FindResource("TextMain"), FontSize = 12 });
            }

            var deleteBtn = new Button
            {
                Content = "Delete this code",
                Style = (Style)FindResource("DialogSecondaryButton"),
                Margin = new Thickness(0, 16, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Right,
            };
            // The handler captures this detail's id, so it deletes that code even if the selection
            // changes later. After the confirmation, the list reloads and the panel is cleared
            // whether or not the delete succeeded.
            deleteBtn.Click += async (_, _) =>
            {
                var ok = ThemedDialog.Show("Delete this gift code? Redemption history will be cleared.", "Delete", MessageBoxButton.YesNo);
                if (ok != MessageBoxResult.Yes) return;
                var resp = await ApiHandler.AdminDeleteGiftCodeAsync(id);
                if (!resp.Success) ThemedDialog.Show(resp.Message ?? "Failed.", "Delete");
                await RefreshGiftCodesAsync();
                SPGiftDetail.Children.Clear();
            };
            SPGiftDetail.Children.Add(deleteBtn);
        }

        void BtnCopyGiftCode_Click(object sender, RoutedEventArgs e)
        {
            var fe = sender as FrameworkElement;
            // The code text comes from the element's Tag; a missing or empty Tag does nothing.
            var code = fe?.Tag as string;
            if (string.IsNullOrEmpty(code)) return;
            try
            {
                // Clipboard.SetText can throw when another process holds the clipboard; that is
                // logged and no "Copied!" flash is shown.
                Clipboard.SetText(code);
            }
            catch (Exception ex)
            {
                Logger.Warn("Clipboard copy failed", ex);
                return;
            }

            // Quick visual flash: briefly change the caption so the user sees it succeeded.
            if (sender is Button btn)
            {
                // Each click creates its own one-second timer that restores the saved caption on
                // its first tick and then stops.
                var prev = btn.Content;
                btn.Content = "Copied!";
                var t = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                t.Tick += (_, _) => { btn.Content = prev; t.Stop(); };
                t.Start();
            }
            else if (sender is TextBlock tb)
            {
                // Same flash for a TextBlock sender, swapping Text instead of Content.
                var prev = tb.Text;
                tb.Text = "Copied!";
                var t = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                t.Tick += (_, _) => { tb.Text = prev; t.Stop(); };
                t.Start();
            }
        }

        async void BtnCreateGiftCode_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new CreateGiftCodeDialog { Owner = this };
            if (dlg.ShowDialog() != true) return;

            // A blank display name falls back to the code itself.
            var resp = await ApiHandler.AdminCreateGiftCodeAsync(
                dlg.Code,
                string.IsNullOrWhiteSpace(dlg.DisplayName) ? dlg.Code : dlg.DisplayName,
                dlg.MaxRedemptions,
                dlg.OncePerAccount,
                dlg.ValidFromUtc,
                dlg.ValidToUtc,
                dlg.Cash,
                dlg.Items);

            // A null response is handled as a failure with a generic message.
            if (resp == null || !resp.Success)
            {
                ThemedDialog.Show(resp?.Message ?? "Failed to create.", "Gift code", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else
            {
                // The confirmation shows the code as returned in the response.
                ThemedDialog.Show($"Created code: {resp.Code}", "Gift code", MessageBoxButton.OK, MessageBoxImage.Information);
            }

            // The list refreshes after both success and failure.
            await RefreshGiftCodesAsync();
        }

        // ── Deliveries tab handlers ────────────────────────────────────────

        async void BtnRefreshDeliveries_Click(object sender, RoutedEventArgs e)
        {
            await RefreshDeliveriesAsync();
        }

        async void CBDeliveryStatus_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged can fire while the window is still initialising; the IsLoaded guard
            // skips the refresh until the window has loaded.
            if (!IsLoaded) return;
            await RefreshDeliveriesAsync();
        }

        async Task RefreshDeliveriesAsync()
        {
            // The filter is the selected ComboBoxItem's caption, or "All" when nothing is
            // selected. At most 300 rows are requested.
            var filter = (CBDeliveryStatus.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "All";
            try
            {
                var deliveries = await ApiHandler.AdminListDeliveriesAsync(filter, 300);
                // A null result clears the list. The Retry button is visible only when Status is
                // exactly "Pending".
                LVDeliveries.ItemsSource = deliveries?.Select(d => new
                {
                    d.Id,
                    AccountId = d.LauncherAccountId,
                    When = d.CreatedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm"),
                    d.UserId,
                    d.GameItemId,
                    d.EnchantLevel,
                    Quantity = d.Quantity.ToString("N0"),
                    d.Source,
                    d.Status,
                    LastError = d.LastError ?? string.Empty,
                    ShowRetry = d.Status == "Pending" ? Visibility.Visible : Visibility.Collapsed,
                }).ToList();
            }
            catch (Exception ex)
            {
                Logger.Warn("Delivery refresh failed", ex);
            }
        }

        async void BtnRetryDelivery_Click(object sender, RoutedEventArgs e)
        {
            // Only a sender whose Tag is the delivery's Guid proceeds.
            if ((sender as FrameworkElement)?.Tag is not Guid id) return;
            var btn = sender as Button;
            // The button is disabled while the retry runs. It is not re-enabled here; the refresh
            // below replaces the list's ItemsSource.
            if (btn != null) { btn.IsEnabled = false; btn.Content = "…"; }
            var result = await ApiHandler.AdminRetryDeliveryAsync(id);
            // The server's message is preferred, with fallback text chosen by the success flag.
            ThemedDialog.Show(result.Message ?? (result.Success ? "Delivered." : "Failed."),
                "Retry delivery", MessageBoxButton.OK,
                result.Success ? MessageBoxImage.Information : MessageBoxImage.Warning);
            await RefreshDeliveriesAsync();
        }

        // ── Autocomplete typeahead (Game Item field on Send Mail tab) ──

        async void TBMailItem_GotFocus(object sender, RoutedEventArgs e)
        {
            // Names are loaded before any search. Focusing a box that already holds text reopens
            // its suggestions.
            await MarketItemNames.EnsureLoadedAsync();
            if (!string.IsNullOrWhiteSpace(TBMailItem.Text))
                RebuildMailItemSuggest();
        }

        void TBMailItem_LostFocus(object sender, RoutedEventArgs e)
        {
            // Defer hide until after focus has actually moved — otherwise clicking the
            // suggestion list (which is a separate focusable) still closes us.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Input priority runs this after the focus change has been processed. Focus inside
                // the suggestion list keeps the popup open.
                if (!LBMailItemSuggest.IsKeyboardFocusWithin)
                    MailItemPopup.IsOpen = false;
            }), System.Windows.Threading.DispatcherPriority.Input);
        }

        void TBMailItem_TextChanged(object sender, TextChangedEventArgs e)
        {
            // PickMailItem sets this flag while writing the chosen name, so that write neither
            // clears _mailResolvedKey nor reopens the popup.
            if (_suppressMailItem) return;
            var raw = (TBMailItem.Text ?? "").Trim();
            // Empty text clears the resolved key and its label.
            if (raw.Length == 0)
            {
                _mailResolvedKey = null;
                TBMailItemResolved.Text = "";
                MailItemPopup.IsOpen = false;
                return;
            }
            // Pure digits → if it maps to a known name, show that; else treat as raw key.
            if (int.TryParse(raw, out var asInt) && asInt > 0)
            {
                // A positive integer such as "1234" becomes the key directly. The label shows "→
                // name" if the key is known, otherwise "→ #1234"; zero or a negative number falls
                // through to the name search.
                _mailResolvedKey = asInt;
                var name = MarketItemNames.Lookup(asInt);
                TBMailItemResolved.Text = string.IsNullOrEmpty(name)
                    ? "→ #" + asInt
                    : "→ " + name;
                MailItemPopup.IsOpen = false;
                return;
            }
            // Any other text clears the key until a suggestion is picked.
            _mailResolvedKey = null;
            TBMailItemResolved.Text = "";
            RebuildMailItemSuggest();
        }

        void RebuildMailItemSuggest()
        {
            var q = (TBMailItem.Text ?? "").Trim();
            if (q.Length == 0) { MailItemPopup.IsOpen = false; return; }
            // Up to 200 matching keys are searched and the first 12 shown. The first is
            // preselected so Return picks it at once.
            var matches = MarketItemNames.SearchKeys(q, 200).Take(12).Select(k => new
            {
                MainKey = k,
                Name = MarketItemNames.Lookup(k),
            }).ToList();
            LBMailItemSuggest.ItemsSource = matches;
            LBMailItemSuggest.SelectedIndex = matches.Count > 0 ? 0 : -1;
            // The popup opens only when there is at least one match.
            MailItemPopup.IsOpen = matches.Count > 0;
        }

        void LBMailItemSuggest_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Walk to the ListBoxItem under the cursor — DataContext gives us the anonymous
            // suggestion record (MainKey, Name).
            DependencyObject? dep = e.OriginalSource as DependencyObject;
            // Climbs the visual tree from the clicked element until it reaches the containing
            // ListBoxItem.
            while (dep != null && dep is not ListBoxItem)
                dep = System.Windows.Media.VisualTreeHelper.GetParent(dep);
            if (dep is not ListBoxItem li || li.DataContext == null) return;
            PickMailItem(li.DataContext);
            // Marking the event handled stops the ListBox's own mouse handling after the pick.
            e.Handled = true;
        }

        // DataContext arrives as an anonymous { MainKey, Name }, so we read the
        // properties via reflection.
        static T RowValue<T>(object? row, string propertyName, T fallback = default!)
        {
            // A missing property is logged and returns the fallback. A value of the wrong type
            // also returns the fallback, without logging.
            var prop = row?.GetType().GetProperty(propertyName);
            if (prop == null)
            {
                Logger.Warn($"Row projection has no '{propertyName}' property ({row?.GetType().Name ?? "null"}).");
                return fallback;
            }
            return prop.GetValue(row) is T t ? t : fallback;
        }

        void PickMailItem(object row)
        {
            // A key of 0 or less, which includes a missing MainKey, aborts without changing
            // anything.
            int    key  = RowValue(row, "MainKey", 0);         // matches the projection in RebuildMailItemSuggest
            string name = RowValue(row, "Name", (string?)null!)!;
            if (key <= 0) return;
            _mailResolvedKey = key;
            // The guard is held only around the Text assignment, so later typing resolves
            // normally.
            _suppressMailItem = true;
            TBMailItem.Text = name ?? string.Empty;
            _suppressMailItem = false;
            // The label shows the numeric key because the name is now in the text box.
            TBMailItemResolved.Text = "→ #" + key;
            MailItemPopup.IsOpen = false;
            TBMailItem.Focus();
            // Focus returns to the box with the caret at the end of the inserted name.
            TBMailItem.CaretIndex = TBMailItem.Text?.Length ?? 0;
        }

        void TBMailItem_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Keys are intercepted only while the popup is open; otherwise the text box handles
            // them normally.
            if (!MailItemPopup.IsOpen) return;
            var count = LBMailItemSuggest.Items.Count;
            if (count == 0) return;
            if (e.Key == Key.Down)
            {
                // Selection wraps around. With 12 items, Down from index 11 goes to 0, and from -1
                // (nothing selected) it goes to 0.
                LBMailItemSuggest.SelectedIndex = (LBMailItemSuggest.SelectedIndex + 1) % count;
                LBMailItemSuggest.ScrollIntoView(LBMailItemSuggest.SelectedItem);
                e.Handled = true;
                return;
            }
            if (e.Key == Key.Up)
            {
                // Up from index 0 gives (0 - 1 + 12) % 12 = 11; adding count keeps the modulo
                // non-negative.
                LBMailItemSuggest.SelectedIndex = (LBMailItemSuggest.SelectedIndex - 1 + count) % count;
                LBMailItemSuggest.ScrollIntoView(LBMailItemSuggest.SelectedItem);
                e.Handled = true;
                return;
            }
            if (e.Key == Key.Return && LBMailItemSuggest.SelectedItem != null)
            {
                // Return picks the highlighted suggestion, as a mouse click would.
                PickMailItem(LBMailItemSuggest.SelectedItem);
                e.Handled = true;
                return;
            }
            if (e.Key == Key.Escape)
            {
                // Escape closes the popup but keeps the typed text and any resolved key.
                MailItemPopup.IsOpen = false;
                e.Handled = true;
            }
        }
    }
}
