using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Quavilia.Controls;

namespace Quavilia.Libs
{
    /// <summary>
    /// Attached item tooltip: set MainKey (and SubKey) on any element and hovering it shows the
    /// item's stat card (<see cref="ItemInfoPopup"/>), built and loaded only when it first opens.
    /// MainKey 0 removes it. A tooltip the element was given by other code is left alone.
    /// </summary>
    public static class ItemTooltip
    {
        public static readonly DependencyProperty MainKeyProperty =
            DependencyProperty.RegisterAttached("MainKey", typeof(int), typeof(ItemTooltip),
                new PropertyMetadata(0, OnKeyChanged));

        public static readonly DependencyProperty SubKeyProperty =
            DependencyProperty.RegisterAttached("SubKey", typeof(int), typeof(ItemTooltip),
                new PropertyMetadata(0));

        /// <summary>Tags the ToolTip objects this class made, to tell them from anyone else's.</summary>
        private static readonly object Marker = new object();

        public static int GetMainKey(DependencyObject d) => (int)d.GetValue(MainKeyProperty);
        public static void SetMainKey(DependencyObject d, int value) => d.SetValue(MainKeyProperty, value);
        public static int GetSubKey(DependencyObject d) => (int)d.GetValue(SubKeyProperty);
        public static void SetSubKey(DependencyObject d, int value) => d.SetValue(SubKeyProperty, value);

        private static void OnKeyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is FrameworkElement fe)) return;
            bool ours = fe.ToolTip is ToolTip t && t.Tag == Marker;
            if (fe.ToolTip != null && !ours) return;
            if ((int)e.NewValue <= 0)
            {
                if (ours) fe.ToolTip = null;
                return;
            }
            if (ours) return;
            var tip = new ToolTip
            {
                Tag = Marker,
                Padding = new Thickness(0),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
            };
            tip.Opened += OnOpened;
            fe.ToolTip = tip;
        }

        /// <summary>Keys are read at open time, so a reused icon shows its current item.</summary>
        private static void OnOpened(object sender, RoutedEventArgs e)
        {
            var tip = (ToolTip)sender;
            if (!(tip.PlacementTarget is DependencyObject target) || GetMainKey(target) <= 0) return;
            if (!(tip.Content is ItemInfoPopup card)) tip.Content = card = new ItemInfoPopup();
            _ = card.LoadAsync(GetMainKey(target), GetSubKey(target));
        }
    }
}
