using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Quavilia.Libs
{
    /// <summary>
    /// Lets the mouse wheel reach the page around a list: a list inside a scrolling page swallows
    /// the wheel even when it has nothing left to scroll that way. When it can't scroll further,
    /// the wheel is handed to its parent, so the page scrolls instead.
    /// </summary>
    public static class WheelBubble
    {
        private static bool _initialized;

        /// <summary>Gives every list in the app (ListBox, ListView) the behaviour. Once per process.</summary>
        public static void Initialize()
        {
            if (_initialized) return;
            _initialized = true;
            EventManager.RegisterClassHandler(typeof(ListBox), UIElement.PreviewMouseWheelEvent,
                new MouseWheelEventHandler(OnPreviewMouseWheel));
        }

        /// <summary>Gives one element the behaviour.</summary>
        public static void Attach(UIElement element)
        {
            element.PreviewMouseWheel -= OnPreviewMouseWheel;
            element.PreviewMouseWheel += OnPreviewMouseWheel;
        }

        private static void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (e.Handled || !(sender is DependencyObject d)) return;
            var sv = d as ScrollViewer ?? FindScrollViewer(d);
            if (sv != null && (e.Delta > 0 ? sv.VerticalOffset > 0 : sv.VerticalOffset < sv.ScrollableHeight)) return;
            if (!(VisualTreeHelper.GetParent(d) is UIElement parent)) return;
            e.Handled = true;
            parent.RaiseEvent(new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
            {
                RoutedEvent = UIElement.MouseWheelEvent,
                Source = sender,
            });
        }

        private static ScrollViewer FindScrollViewer(DependencyObject d)
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(d); i++)
            {
                var child = VisualTreeHelper.GetChild(d, i);
                var found = child as ScrollViewer ?? FindScrollViewer(child);
                if (found != null) return found;
            }
            return null;
        }
    }
}
