/*
 * Shows an item's icon art with an enchant badge text in the corner, and hands the same keys to
 * the ItemTooltip attached properties. A change to MainKey, SubKey, MaxSubKey or SuppressTooltip
 * runs Refresh through OnAnyChanged. Refresh sets the image from the ItemIconPaths cache or starts
 * an async load, writes the tooltip keys, then fills the badge and its four halo copies from
 * EnchantNames.IconBadgeFor. A counter shared between Refresh and LoadIconAsync makes sure that
 * only the newest request can set the image.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Quavilia.Libs;

namespace Quavilia.Controls;

/// <summary>
/// Item icon tile with the enchant-level badge in the corner — drop it anywhere
/// an item is shown. Set <see cref="MainKey"/> (and SubKey/MaxSubKey for the badge);
/// the tooltip follows automatically.
/// </summary>
public partial class EnchantedIcon : UserControl
{
    /// <summary>
    /// MainKey drives the icon art, the tooltip key and the badge text, so changing it redoes all
    /// three.
    /// </summary>
    public static readonly DependencyProperty MainKeyProperty =
        DependencyProperty.Register(nameof(MainKey), typeof(int), typeof(EnchantedIcon),
            new PropertyMetadata(0, OnAnyChanged));

    public static readonly DependencyProperty SubKeyProperty =
        DependencyProperty.Register(nameof(SubKey), typeof(int), typeof(EnchantedIcon),
            new PropertyMetadata(0, OnAnyChanged));

    /// <summary>
    /// MaxSubKey is nullable with a null default and is passed as-is to EnchantNames.IconBadgeFor.
    /// </summary>
    public static readonly DependencyProperty MaxSubKeyProperty =
        DependencyProperty.Register(nameof(MaxSubKey), typeof(int?), typeof(EnchantedIcon),
            new PropertyMetadata(null, OnAnyChanged));

    /// <summary>
    /// IconSize and BadgeFontSize have no change callback, so setting them does not run Refresh.
    /// </summary>
    public static readonly DependencyProperty IconSizeProperty =
        DependencyProperty.Register(nameof(IconSize), typeof(double), typeof(EnchantedIcon),
            new PropertyMetadata(38.0));

    public static readonly DependencyProperty BadgeFontSizeProperty =
        DependencyProperty.Register(nameof(BadgeFontSize), typeof(double), typeof(EnchantedIcon),
            new PropertyMetadata(40.0));

    /// <summary>
    /// When true, Refresh writes 0 as the tooltip main key, while the icon and badge still use
    /// MainKey.
    /// </summary>
    public static readonly DependencyProperty SuppressTooltipProperty =
        DependencyProperty.Register(nameof(SuppressTooltip), typeof(bool), typeof(EnchantedIcon),
            new PropertyMetadata(false, OnAnyChanged));

    private static readonly Brush BadgeBrush =
        (Brush)new BrushConverter().ConvertFromString("#FFFF6F3A");

    /// <summary>
    /// Bumped by each Refresh that touches the image. For example, key 5 takes token 1 and starts
    /// loading, then key 7 takes token 2; when key 5's art arrives, 1 != 2 and it is dropped.
    /// </summary>
    private int _iconToken;

    public EnchantedIcon()
    {
        InitializeComponent();
        // Needed because callbacks do not fire for default values, so without this the tooltip and
        // badge would stay unset until a property changed.
        Refresh();
    }

    public int MainKey  { get => (int)GetValue(MainKeyProperty);  set => SetValue(MainKeyProperty, value); }
    public int SubKey   { get => (int)GetValue(SubKeyProperty);   set => SetValue(SubKeyProperty, value); }
    public int? MaxSubKey
    {
        get => (int?)GetValue(MaxSubKeyProperty);
        set => SetValue(MaxSubKeyProperty, value);
    }
    public double IconSize
    {
        get => (double)GetValue(IconSizeProperty);
        set => SetValue(IconSizeProperty, value);
    }
    public double BadgeFontSize
    {
        get => (double)GetValue(BadgeFontSizeProperty);
        set => SetValue(BadgeFontSizeProperty, value);
    }
    public bool SuppressTooltip
    {
        get => (bool)GetValue(SuppressTooltipProperty);
        set => SetValue(SuppressTooltipProperty, value);
    }

    private static void OnAnyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        (d as EnchantedIcon)?.Refresh();
    }

    // Ignores the result if the control refreshed again while the art was loading.
    private async System.Threading.Tasks.Task LoadIconAsync(int key, int token)
    {
        try
        {
            var bmp = await ItemIconPaths.GetIconAsync(key);
            // Also returns if the template part is absent, so a late result never touches a
            // missing element.
            if (token != _iconToken || PART_Icon == null) return;
            PART_Icon.Source = bmp;
        }
        catch (Exception ex) { Logger.Debug($"Icon load failed for {key}: {ex.Message}"); }
    }

    private void Refresh()
    {
        // Cached icon art shows on the first frame; anything else loads asynchronously.
        if (PART_Icon != null)
        {
            int key = MainKey;
            // Incrementing before any load starts invalidates every load that is still pending for
            // an earlier key.
            int token = ++_iconToken;
            var cached = ItemIconPaths.TryGetCached(key);
            if (cached != null)
            {
                PART_Icon.Source = cached;
            }
            else
            {
                // Cleared so the previous item's art is not shown while the new one loads.
                PART_Icon.Source = null;
                // Not awaited; LoadIconAsync catches and logs its own exceptions.
                _ = LoadIconAsync(key, token);
            }
        }

        ItemTooltip.SetMainKey(this, SuppressTooltip ? 0 : MainKey);
        ItemTooltip.SetSubKey(this, SubKey);

        // Without the badge element, only the image and tooltip are updated.
        if (PART_Badge == null) return;

        string text = EnchantNames.IconBadgeFor(MainKey, SubKey, MaxSubKey);
        // A null or empty badge text collapses the whole badge wrapper instead of showing an empty
        // box.
        if (string.IsNullOrEmpty(text))
        {
            PART_BadgeWrap.Visibility = Visibility.Collapsed;
            return;
        }
        PART_BadgeWrap.Visibility = Visibility.Visible;
        PART_Badge.Text = text;
        // The offset copies are white, set once in XAML; only the orange top text moves around.
        PART_HaloTL.Text = text;
        PART_HaloTR.Text = text;
        PART_HaloBL.Text = text;
        PART_HaloBR.Text = text;
        // Color comes from the single static brush parsed once for all instances.
        PART_Badge.Foreground = BadgeBrush;
    }
}
