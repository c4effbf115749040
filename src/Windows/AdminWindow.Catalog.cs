/*
 * Shows the admin marketplace catalog as a tree of categories and subcategories with item counts,
 * and lets the admin reorder them by drag and drop or edit, hide, move and delete them through
 * context menus. The lists _categories, _subcategories and _items are shared by every method here.
 * Each tree node carries its model object in Tag. The drag handlers read that Tag to build a new
 * id order, send it through ApiHandler, then call RefreshCatalogAsync. Selecting a node, typing a
 * search or ticking the active-only box sets filter fields and calls RenderItemList, which
 * rebuilds the right-hand list from _items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Quavilia.Libs;
using static Quavilia.Libs.Newton;

namespace Quavilia.Windows
{
    /// <summary>Visual marketplace catalog: tree + list + drag-and-drop ordering.</summary>
    public partial class AdminWindow : Window
    {
        #region Catalog tree

        private void RebuildCatalogTree()
        {
            // Rebuilds the tree from scratch, so any previous node selection and expansion state
            // is dropped.
            TVCatalog.Items.Clear();

            // Root: All items
            var root = new TreeViewItem { Header = $"All items  ({_items.Count:N0})", Tag = null };
            TVCatalog.Items.Add(root);
            // The root's Tag is null, so this selection falls into the default branch of
            // TVCatalog_SelectedItemChanged, which clears both filters and the breadcrumb.
            root.IsSelected = true;

            // The order here, SortOrder then Name, is the same one HandleCategoryDropAsync uses,
            // so the computed drop position matches what the admin sees.
            foreach (var cat in _categories.OrderBy(c => c.SortOrder).ThenBy(c => c.Name))
            {
                // This is a full scan of _items for every category, so the cost grows with
                // categories times items.
                int catItemCount = _items.Count(i => i.CategoryId == cat.Id);
                // Tag holds the category itself; drag, drop and selection handlers read it back
                // from the node.
                var catNode = new TreeViewItem
                {
                    Header     = $"{cat.Name}{(cat.IsVisible ? "" : " (hidden)")}  ({catItemCount:N0})",
                    Tag        = cat,
                    IsExpanded = true,
                    AllowDrop  = true
                };
                catNode.ContextMenu = MakeCategoryContextMenu(cat);

                // Subcategories are nested under their parent and ordered the same way
                // HandleSubcategoryDropAsync orders them.
                foreach (var sub in _subcategories.Where(s => s.CategoryId == cat.Id).OrderBy(s => s.SortOrder).ThenBy(s => s.Name))
                {
                    int subItemCount = _items.Count(i => i.SubCategoryId == sub.Id);
                    var subNode = new TreeViewItem
                    {
                        Header  = $"{sub.Name}{(sub.IsVisible ? "" : " (hidden)")}  ({subItemCount:N0})",
                        Tag     = sub,
                        AllowDrop = true
                    };
                    subNode.ContextMenu = MakeSubcategoryContextMenu(sub);
                    catNode.Items.Add(subNode);
                }

                TVCatalog.Items.Add(catNode);
            }
        }

        #endregion

        #region Drag & drop

        /// <summary>
        /// Every press records a start point, but the payload is null unless the press lands on a
        /// category or subcategory node, so the root cannot start a drag.
        /// </summary>
        private void TVCatalog_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _catalogDragStart   = e.GetPosition(TVCatalog);
            _catalogDragPayload = FindNodePayload(e.OriginalSource as DependencyObject);
        }

        private void TVCatalog_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            // A released button cancels any pending drag so a later move can't start one from an
            // old press.
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                _catalogDragStart = null;
                _catalogDragPayload = null;
                return;
            }
            if (_catalogDragStart == null || _catalogDragPayload == null) return;

            var delta = e.GetPosition(TVCatalog) - _catalogDragStart.Value;
            // A drag starts only once the pointer moves past the system drag threshold on at least
            // one axis; smaller jitter during a click is ignored.
            if (Math.Abs(delta.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(delta.Y) < SystemParameters.MinimumVerticalDragDistance) return;

            // Clear the drag state before calling DoDragDrop so each drag starts fresh.
            var payload = _catalogDragPayload;
            _catalogDragStart   = null;
            _catalogDragPayload = null;
            try
            {
                // DoDragDrop blocks until the drop finishes; the payload's runtime type is what
                // the drop side later queries with GetData(typeof(...)).
                DragDrop.DoDragDrop(TVCatalog, payload, DragDropEffects.Move);
            }
            catch { /* drag aborted — never propagate */ }
        }

        private void TVCatalog_DragOver(object sender, DragEventArgs e)
        {
            // Marking the event handled keeps the tree's default handling from overriding the
            // effect chosen here, which controls the cursor.
            e.Effects = ValidDropEffect(e);
            e.Handled = true;
        }

        private async void TVCatalog_Drop(object sender, DragEventArgs e)
        {
            // The same rules as DragOver are checked again, since a drop can arrive on a target
            // that DragOver rejected.
            var effective = ValidDropEffect(e);
            if (effective == DragDropEffects.None) return;

            var target = (FindAncestor<TreeViewItem>(e.OriginalSource as DependencyObject)?.Tag);

            try
            {
                // The payload type selects the reorder routine; a payload of any other type is
                // ignored.
                if (e.Data.GetData(typeof(AdminCategory)) is AdminCategory dragCat)
                {
                    await HandleCategoryDropAsync(dragCat, target);
                }
                else if (e.Data.GetData(typeof(AdminSubcategory)) is AdminSubcategory dragSub)
                {
                    await HandleSubcategoryDropAsync(dragSub, target);
                }
            }
            catch (Exception ex)
            {
                // This handler is async void, so an exception not caught here would go unobserved
                // by any caller; it is logged and shown instead.
                Logger.Warn("Catalog drop failed", ex);
                ThemedDialog.Show("Couldn't reorder: " + ex.Message, "Catalog", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Categories accept only a category target, while subcategories accept either a category
        /// or another subcategory; anything else, including the root, gets None.
        /// </summary>
        private static DragDropEffects ValidDropEffect(DragEventArgs e)
        {
            if (e.Data.GetDataPresent(typeof(AdminCategory)))
            {
                // Categories can only drop on another category.
                var target = FindAncestor<TreeViewItem>(e.OriginalSource as DependencyObject)?.Tag;
                return target is AdminCategory ? DragDropEffects.Move : DragDropEffects.None;
            }
            if (e.Data.GetDataPresent(typeof(AdminSubcategory)))
            {
                // Sub-categories can drop on categories (move + reorder) or other sub-categories (reorder within/across).
                var node = FindAncestor<TreeViewItem>(e.OriginalSource as DependencyObject);
                var target = node?.Tag;
                return (target is AdminCategory || target is AdminSubcategory) ? DragDropEffects.Move : DragDropEffects.None;
            }
            return DragDropEffects.None;
        }

        /// <summary>
        /// Dragging D onto B in [A,B,C,D] removes D to give [A,B,C], finds B at index 1 and inserts
        /// there, giving [A,D,B,C]. The dragged category always lands just before the target, and
        /// the full id list is sent.
        /// </summary>
        private async Task HandleCategoryDropAsync(AdminCategory dragged, object targetTag)
        {
            var target = targetTag as AdminCategory;
            // Dropping a category on itself changes nothing, so no request is made.
            if (target == null || dragged.Id == target.Id) return;

            var ids = _categories.OrderBy(c => c.SortOrder).ThenBy(c => c.Name).Select(c => c.Id).ToList();
            ids.Remove(dragged.Id);
            var idx = ids.IndexOf(target.Id);
            // The target may no longer be in _categories, in which case nothing is sent.
            if (idx < 0) return;
            ids.Insert(idx, dragged.Id);

            // On failure the message is shown, but the catalog is refreshed either way so the tree
            // reflects the server state.
            var res = await ApiHandler.AdminReorderCategoriesAsync(ids);
            if (!res.Success) ThemedDialog.Show(res.Message ?? "Reorder failed.", "Catalog", MessageBoxButton.OK);
            await RefreshCatalogAsync();
        }

        /// <summary>
        /// Builds one ordered id list per category, takes the dragged subcategory out of its list,
        /// and inserts it at the drop point. Dragging s3 onto s1 in [s1,s2,s3] gives [s3,s1,s2].
        /// Dropping s3 on another category whose list is [t1] gives [s3,t1].
        /// </summary>
        private async Task HandleSubcategoryDropAsync(AdminSubcategory dragged, object targetTag)
        {
            // Build a per-category id-list ordering.
            var byCat = _subcategories
                .GroupBy(s => s.CategoryId)
                .ToDictionary(g => g.Key, g => g.OrderBy(s => s.SortOrder).ThenBy(s => s.Name).Select(s => s.Id).ToList());

            // Remove dragged from wherever it currently lives.
            foreach (var list in byCat.Values) list.Remove(dragged.Id);

            int targetCatId, insertIdx;
            if (targetTag is AdminCategory cat)
            {
                targetCatId = cat.Id;
                // A category with no subcategories has no group from GroupBy, so an empty list is
                // added before inserting.
                if (!byCat.ContainsKey(targetCatId)) byCat[targetCatId] = new List<int>();
                insertIdx = 0; // dropped on a category → insert at top
            }
            else if (targetTag is AdminSubcategory target)
            {
                targetCatId = target.CategoryId;
                if (!byCat.ContainsKey(targetCatId)) byCat[targetCatId] = new List<int>();
                // The dragged item lands before the target subcategory, which may be in a
                // different category than its source.
                insertIdx = byCat[targetCatId].IndexOf(target.Id);
                // If the target is not found in the list, the dragged item is appended at the end.
                if (insertIdx < 0) insertIdx = byCat[targetCatId].Count;
            }
            else return;

            byCat[targetCatId].Insert(insertIdx, dragged.Id);

            // Flatten into the API shape: [(subId, catId)].
            var pairs = new List<(int, int)>();
            // Every subcategory is sent with its category id, keeping each category's entries
            // together in their new order.
            foreach (var kv in byCat)
                foreach (var subId in kv.Value)
                    pairs.Add((subId, kv.Key));

            // Same failure handling as the category path: show the message, then refresh.
            var res = await ApiHandler.AdminReorderSubcategoriesAsync(pairs);
            if (!res.Success) ThemedDialog.Show(res.Message ?? "Reorder failed.", "Catalog", MessageBoxButton.OK);
            await RefreshCatalogAsync();
        }

        // Returns the category or subcategory tagged on the tree node that contains the given element.
        private object FindNodePayload(DependencyObject d)
        {
            // Only category or subcategory tags are valid payloads; any other node, including the
            // root, yields null.
            var node = FindAncestor<TreeViewItem>(d);
            return (node?.Tag is AdminCategory || node?.Tag is AdminSubcategory) ? node.Tag : null;
        }

        private static T FindAncestor<T>(DependencyObject d) where T : DependencyObject
        {
            // Walks up from d, which itself counts as a match, preferring the visual parent and
            // using the logical parent when there is none; returns null at the top.
            while (d != null && !(d is T))
                d = System.Windows.Media.VisualTreeHelper.GetParent(d)
                    ?? LogicalTreeHelper.GetParent(d);
            return d as T;
        }

        #endregion

        #region Context menus

        /// <summary>
        /// Each handler captures this cat instance, so the toggle's label and the visibility it
        /// sends are taken from when the menu was built.
        /// </summary>
        private ContextMenu MakeCategoryContextMenu(AdminCategory cat)
        {
            var menu = new ContextMenu();

            var miEdit = new MenuItem { Header = "Edit…" };
            miEdit.Click += (_, __) => EditCategory(cat);
            menu.Items.Add(miEdit);

            var miAddSub = new MenuItem { Header = "+ Add subcategory" };
            // A new subcategory starts visible and already linked to this category.
            miAddSub.Click += (_, __) => EditSubcategory(new AdminSubcategory { CategoryId = cat.Id, IsVisible = true });
            menu.Items.Add(miAddSub);

            var miToggle = new MenuItem { Header = cat.IsVisible ? "Hide from players" : "Show to players" };
            miToggle.Click += async (_, __) =>
            {
                // Sends the category's current fields with only IsVisible flipped.
                var r = await ApiHandler.AdminUpsertCategoryAsync(cat.Id, cat.Name, cat.SortOrder, !cat.IsVisible);
                if (!r.Success) ThemedDialog.Show(r.Message ?? "Failed.", "Category", MessageBoxButton.OK);
                await RefreshCatalogAsync();
            };
            menu.Items.Add(miToggle);

            menu.Items.Add(new Separator());

            var miDel = new MenuItem { Header = "Delete" };
            miDel.Click += async (_, __) =>
            {
                // Deletion needs an explicit Yes; any other answer does nothing.
                var r = ThemedDialog.Show($"Delete category \"{cat.Name}\"?", "Delete", MessageBoxButton.YesNo);
                if (r != MessageBoxResult.Yes) return;
                var res = await ApiHandler.AdminDeleteCategoryAsync(cat.Id);
                if (!res.Success) ThemedDialog.Show(res.Message ?? "Failed.", "Delete", MessageBoxButton.OK, MessageBoxImage.Warning);
                await RefreshCatalogAsync();
            };
            menu.Items.Add(miDel);

            return menu;
        }

        private ContextMenu MakeSubcategoryContextMenu(AdminSubcategory sub)
        {
            var menu = new ContextMenu();

            var miEdit = new MenuItem { Header = "Edit…" };
            miEdit.Click += (_, __) => EditSubcategory(sub);
            menu.Items.Add(miEdit);

            var miToggle = new MenuItem { Header = sub.IsVisible ? "Hide from players" : "Show to players" };
            miToggle.Click += async (_, __) =>
            {
                // Sends the subcategory's current fields with only IsVisible flipped.
                var r = await ApiHandler.AdminUpsertSubcategoryAsync(sub.Id, sub.CategoryId, sub.Name, sub.SortOrder, !sub.IsVisible);
                if (!r.Success) ThemedDialog.Show(r.Message ?? "Failed.", "Subcategory", MessageBoxButton.OK);
                await RefreshCatalogAsync();
            };
            menu.Items.Add(miToggle);

            // Move-to-category submenu.
            var miMove = new MenuItem { Header = "Move to category" };
            // Lists every other category as a move destination, in tree order.
            foreach (var destCat in _categories.Where(c => c.Id != sub.CategoryId).OrderBy(c => c.SortOrder).ThenBy(c => c.Name))
            {
                // The destination id is captured for this item's click handler.
                int destId = destCat.Id;
                var mi = new MenuItem { Header = destCat.Name };
                mi.Click += async (_, __) =>
                {
                    // Moving keeps the name, SortOrder and visibility and changes only the parent
                    // category.
                    var r = await ApiHandler.AdminUpsertSubcategoryAsync(sub.Id, destId, sub.Name, sub.SortOrder, sub.IsVisible);
                    if (!r.Success) ThemedDialog.Show(r.Message ?? "Failed.", "Subcategory", MessageBoxButton.OK);
                    await RefreshCatalogAsync();
                };
                miMove.Items.Add(mi);
            }
            // The submenu is left out when there is no other category to move to.
            if (miMove.Items.Count > 0) menu.Items.Add(miMove);
            menu.Items.Add(new Separator());

            var miDel = new MenuItem { Header = "Delete" };
            miDel.Click += async (_, __) =>
            {
                // Same confirm-then-delete flow as for categories.
                var r = ThemedDialog.Show($"Delete subcategory \"{sub.Name}\"?", "Delete", MessageBoxButton.YesNo);
                if (r != MessageBoxResult.Yes) return;
                var res = await ApiHandler.AdminDeleteSubcategoryAsync(sub.Id);
                if (!res.Success) ThemedDialog.Show(res.Message ?? "Failed.", "Delete", MessageBoxButton.OK, MessageBoxImage.Warning);
                await RefreshCatalogAsync();
            };
            menu.Items.Add(miDel);

            return menu;
        }

        #endregion

        #region Catalog filter (tree selection)

        private void TVCatalog_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // Ignores selection changes that don't carry a TreeViewItem, for example when the
            // selection is cleared.
            if (!(e.NewValue is TreeViewItem item)) return;
            switch (item.Tag)
            {
                case AdminCategory cat:
                    // Choosing a category clears any subcategory filter so the list shows the
                    // whole category.
                    _catalogFilterCategoryId    = cat.Id;
                    _catalogFilterSubCategoryId = null;
                    TBCatalogBreadcrumb.Text    = cat.Name;
                    break;
                case AdminSubcategory sub:
                    // The breadcrumb shows "?" if the parent category is not found.
                    var parentCat = _categories.FirstOrDefault(c => c.Id == sub.CategoryId);
                    _catalogFilterCategoryId    = sub.CategoryId;
                    _catalogFilterSubCategoryId = sub.Id;
                    TBCatalogBreadcrumb.Text    = $"{parentCat?.Name ?? "?"}  ›  {sub.Name}";
                    break;
                default:
                    _catalogFilterCategoryId = null;
                    _catalogFilterSubCategoryId = null;
                    TBCatalogBreadcrumb.Text = "";
                    break;
            }
            // Every selection change rebuilds the list at once, without the search debounce.
            RenderItemList();
        }

        #endregion

        #region Search + active filter + unified list rendering

        /// <summary>Wired from the search TextBox's TextChanged event.</summary>
        private void TBCatalogSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The query is stored right away, but rendering waits for the timer.
            _catalogSearchQuery = (TBCatalogSearch.Text ?? "").Trim();
            // Debounce so a fast typist doesn't trigger 30 list rebuilds.
            if (_catalogSearchDebounce == null)
            {
                // The timer is created only once; its Tick stops it first so each pause in typing
                // produces a single render.
                _catalogSearchDebounce = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(180)
                };
                _catalogSearchDebounce.Tick += (_, __) =>
                {
                    _catalogSearchDebounce.Stop();
                    RenderItemList();
                };
            }
            // Restarting on each keystroke pushes the render back: five keys 100 ms apart give one
            // render 180 ms after the last key.
            _catalogSearchDebounce.Stop();
            _catalogSearchDebounce.Start();
        }

        private void CBCatalogActiveOnly_Click(object sender, RoutedEventArgs e)
        {
            // IsChecked is nullable, and only an explicit true turns the filter on.
            _catalogActiveOnly = CBCatalogActiveOnly.IsChecked == true;
            RenderItemList();
        }

        private void RenderItemList()
        {
            var q = _items.AsEnumerable();

            // The filters stack, so an item must pass every one that is active.
            if (_catalogFilterCategoryId.HasValue)
                q = q.Where(i => i.CategoryId == _catalogFilterCategoryId.Value);

            if (_catalogFilterSubCategoryId.HasValue)
                q = q.Where(i => i.SubCategoryId == _catalogFilterSubCategoryId.Value);

            if (_catalogActiveOnly)
            {
                // Active means the item, its category and any subcategory are visible, and now
                // falls within its valid range. Both ends are inclusive, so an item whose ValidTo
                // equals now still counts.
                var nowUtc = DateTime.UtcNow;
                var visibleCategoryIds = new HashSet<int>(_categories.Where(c => c.IsVisible).Select(c => c.Id));
                var visibleSubcategoryIds = new HashSet<int>(_subcategories.Where(s => s.IsVisible).Select(s => s.Id));
                q = q.Where(i =>
                    i.IsVisible &&
                    visibleCategoryIds.Contains(i.CategoryId) &&
                    (!i.SubCategoryId.HasValue || visibleSubcategoryIds.Contains(i.SubCategoryId.Value)) &&
                    (!i.ValidFrom.HasValue || i.ValidFrom.Value <= nowUtc) &&
                    (!i.ValidTo.HasValue   || i.ValidTo.Value   >= nowUtc));
            }

            if (!string.IsNullOrWhiteSpace(_catalogSearchQuery))
            {
                var q0 = _catalogSearchQuery;
                // A numeric query also matches GameItemId or Id exactly; "42" matches id 42 as
                // well as any name containing "42".
                bool isNumeric = long.TryParse(q0, out long qNum);
                q = q.Where(i =>
                {
                    if (!string.IsNullOrEmpty(i.Name) && i.Name.IndexOf(q0, StringComparison.OrdinalIgnoreCase) >= 0) return true;
                    if (!string.IsNullOrEmpty(i.Description) && i.Description.IndexOf(q0, StringComparison.OrdinalIgnoreCase) >= 0) return true;
                    if (isNumeric && (i.GameItemId == qNum || i.Id == qNum)) return true;
                    // Also matches the looked-up game item name, so items can be found when their
                    // own Name is empty.
                    if (MarketItemNames.Lookup((int)i.GameItemId).IndexOf(q0, StringComparison.OrdinalIgnoreCase) >= 0) return true;
                    return false;
                });
            }

            // Sorted by SortOrder, then by name ignoring case, before projection into display
            // rows.
            var rows = q.OrderBy(i => i.SortOrder).ThenBy(i => i.Name, StringComparer.OrdinalIgnoreCase).ToList()
                        .Select(ProjectCatalogRow)
                        .ToList();

            LVItems.ItemsSource  = rows;
            // Shows the plain total when nothing is filtered out, and otherwise text such as "12
            // of 340 items shown".
            TBCatalogResults.Text = rows.Count == _items.Count
                ? $"{rows.Count:N0} items"
                : $"{rows.Count:N0} of {_items.Count:N0} items shown";
        }

        /// <summary>Project an <see cref="AdminShopItem"/> into the flat row shape the XAML
        /// DataTemplate expects: pre-formatted display strings, derived foregrounds.</summary>
        private ShopCatalogRow ProjectCatalogRow(AdminShopItem i)
        {
            // An item without its own name falls back to the looked-up game item name.
            string display = string.IsNullOrWhiteSpace(i.Name)
                ? MarketItemNames.Lookup((int)i.GameItemId)
                : i.Name;

            // FindResource throws if GoldBrush or TextDim cannot be resolved from this window's
            // resources.
            return new ShopCatalogRow
            {
                Item                    = i,
                MainKey                 = (int)i.GameItemId,
                SubKey                  = i.EnchantLevel,
                DisplayName             = display,
                VisibleToggleLabel      = i.IsVisible ? "● Visible" : "○ Hidden",
                VisibleToggleForeground = i.IsVisible ? (Brush)FindResource("GoldBrush") : (Brush)FindResource("TextDim")
            };
        }

        #endregion
    }
}
