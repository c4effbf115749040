using System;
using System.Windows;
using System.Windows.Media;

namespace Quavilia.Libs
{
    internal static class ResourceLookup
    {
        // Window first, then application.
        // Converters and view-models have no DependencyObject to start from at all.
        public static object Find(FrameworkElement scope, string key)
        {
            object found = null;
            try
            {
                // TryFindResource already searches up the element tree and then the application.
                // The second lookup covers a null scope or a null result.
                if (scope != null) found = scope.TryFindResource(key);
                // Application.Current is null outside a running WPF application, and the result
                // then stays null.
                if (found == null) found = Application.Current?.TryFindResource(key);
            }
            catch (Exception ex) { Logger.Debug($"Resource lookup '{key}' threw: {ex.Message}"); }

            // Logged on every failed call, not once per key.
            if (found == null) Logger.Warn($"Resource '{key}' not found in either the window or the application.");
            return found;
        }

        // A missing brush must be invisible, not black — black is what reads as
        // "permanently loading" on a button.
        public static Brush Brush(FrameworkElement scope, string key, Brush fallback = null)
            => Find(scope, key) as Brush ?? fallback ?? Brushes.Transparent;
    }
}
