/*
 * Modal item chooser over the MarketItemNames catalog: on load it waits for the catalog, caches
 * the sorted list, shows its count and an unfiltered list. Each edit in the search box refilters
 * the list. Double-click, the insert button, or Enter with a selection all call Commit, which
 * stores the row's MainKey and closes with DialogResult true.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using Quavilia.Libs;

namespace Quavilia.Windows.Market;

public partial class ItemPickerDialog : Window
{
    public int? PickedMainKey { get; private set; }
    /// <summary>
    /// Null until the Loaded handler finishes, so ApplyFilter does nothing before then.
    /// </summary>
    private IReadOnlyList<(int MainKey, string Name)> _all;

    public ItemPickerDialog()
    {
        InitializeComponent();

        Loaded += async (_, __) =>
        {
            await MarketItemNames.EnsureLoadedAsync();
            _all = MarketItemNames.AllSorted();
            // N0 adds group separators, so 12345 becomes "12,345" in en-US.
            TBStatus.Text = _all.Count.ToString("N0") + " items in catalog";
            ApplyFilter("");
            TBSearch.Focus();
        };
    }

    private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        VisualTreeUtil.TitleBarDrag(this, e);
    }

    private void TBSearch_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        ApplyFilter(TBSearch.Text ?? "");
    }

    private void ApplyFilter(string q)
    {
        if (_all == null) return;
        q = (q ?? "").Trim();

        // An empty query lists the first 600 catalog entries in sort order, and a typed query
        // keeps the first 600 case-insensitive substring matches.
        const int Cap = 600;
        List<object> rows = new List<object>(Cap);
        foreach ((int mk, string name) in _all)
        {
            if (q.Length > 0 && name.IndexOf(q, System.StringComparison.OrdinalIgnoreCase) < 0) continue;
            rows.Add(new { MainKey = mk, Name = name, KeyText = mk.ToString() });
            if (rows.Count >= Cap) break;
        }
        LVResults.ItemsSource = rows;
    }

    private void LV_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        Commit();
    }

    private void BtnInsert_Click(object sender, RoutedEventArgs e)
    {
        Commit();
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void Commit()
    {
        // Rows are anonymous objects built in ApplyFilter, so MainKey is read dynamically, and
        // nothing happens when no row is selected.
        dynamic row = LVResults.SelectedItem;
        if (row == null) return;
        int mk = row.MainKey;
        PickedMainKey = mk;
        DialogResult = true;
        Close();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            DialogResult = false;
            Close();
        }
        else if (e.Key == Key.Return && LVResults.SelectedItem != null)
        {
            Commit();
        }
        base.OnKeyDown(e);
    }
}
