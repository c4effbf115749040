/*
 * Modal GIF chooser: on load it focuses the search box and runs an empty-query search, and Enter
 * reruns SearchAsync with the typed text. Clicking a tile, or giving a manual URL that
 * GifUrlPolicy accepts, stores the URL in PickedUrl and closes with DialogResult true. Cancel and
 * Escape close with DialogResult false and leave PickedUrl null. Setting DialogResult requires the
 * window to have been opened with ShowDialog.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Quavilia.Libs;
using static Quavilia.Libs.Newton;

namespace Quavilia.Windows.Market;

public partial class GifPickerDialog : Window
{
    /// <summary>
    /// Stays null until a tile or an accepted manual URL is chosen, so callers should read it only
    /// after a true dialog result.
    /// </summary>
    public string PickedUrl { get; private set; }

    public GifPickerDialog()
    {
        InitializeComponent();

        Loaded += async (_, __) =>
        {
            TBSearch.Focus();
            await SearchAsync("");
        };
    }

    private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        VisualTreeUtil.TitleBarDrag(this, e);
    }

    private async void TBSearch_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Return)
            await SearchAsync(TBSearch.Text ?? "");
    }

    private async Task SearchAsync(string query)
    {
        // Clears the old results and shows the loading text before the await, so earlier tiles are
        // not left on screen while a new search runs.
        TBLoading.Visibility = Visibility.Visible;
        TBEmpty.Visibility = Visibility.Collapsed;
        ICGifs.ItemsSource = null;

        try
        {
            GiphyResponse resp = await ApiHandler.GifSearchAsync(query, 24);
            TBLoading.Visibility = Visibility.Collapsed;
            // When the response is missing or not configured, TBEmpty is shown with whatever text
            // it already holds, because this branch does not set it.
            if (resp == null || !resp.Configured)
            {
                TBEmpty.Visibility = Visibility.Visible;
                return;
            }
            if (resp.Results == null || resp.Results.Count == 0)
            {
                TBEmpty.Text = "No GIFs match that. Try different words.";
                TBEmpty.Visibility = Visibility.Visible;
                return;
            }
            ICGifs.ItemsSource = resp.Results;
        }
        catch (Exception ex)
        {
            Logger.Warn("GIF search failed", ex);
            TBLoading.Visibility = Visibility.Collapsed;
            TBEmpty.Text = "GIF search failed. Try again.";
            TBEmpty.Visibility = Visibility.Visible;
        }
    }

    private void BtnPick_Click(object sender, RoutedEventArgs e)
    {
        // Each tile's Tag is bound to its result's FullUrl in the item template.
        string url = (sender as System.Windows.FrameworkElement)?.Tag as string;
        // A tile without a string Tag is ignored and the dialog stays open.
        if (url == null) return;
        PickedUrl = url;
        DialogResult = true;
        Close();
    }

    private void BtnUseUrl_Click(object sender, RoutedEventArgs e)
    {
        string raw = (TBManualUrl.Text ?? "").Trim();
        if (string.IsNullOrEmpty(raw)) return;
        // Rejected links show a warning and keep the dialog open so the user can edit the URL.
        if (!GifUrlPolicy.IsAllowed(raw))
        {
            ThemedDialog.Show(this,
                "Only https links to giphy.com or tenor.com can be sent as a GIF.",
                "Pick a GIF", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        PickedUrl = raw;
        DialogResult = true;
        Close();
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Escape) { DialogResult = false; Close(); }
        base.OnKeyDown(e);
    }
}
