/*
 * Fades a WPF element in or out by animating its Opacity with a storyboard over the given
 * milliseconds. After its animation time, FadeOut hides the element, but only if no later FadeOut
 * or FadeIn has touched that element in the meantime. A per-call token kept in a weak table
 * decides this, and FadeIn clears it first so a pending hide never lands on an element just shown.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Animation;

namespace Quavilia.Libs
{
    internal static class AnimHandler
    {
        /// <summary>
        /// Keys are held weakly, so an element with a pending fade is not kept alive by this table.
        /// </summary>
        private static readonly ConditionalWeakTable<FrameworkElement, object> PendingFadeOuts =
            new ConditionalWeakTable<FrameworkElement, object>();

        public static async void FadeOut(FrameworkElement element, int millisecondsDuration)
        {
            var sb = new Storyboard();
            var animation = new DoubleAnimation
            {
                Duration = TimeSpan.FromMilliseconds(millisecondsDuration),
                From = 1.0d,
                To = 0.0d
            };

            Storyboard.SetTarget(animation, element);
            Storyboard.SetTargetProperty(animation, new PropertyPath(UIElement.OpacityProperty));
            sb.Children.Add(animation);
            sb.Begin();

            var token = new object();
            // Remove comes first because Add throws when the key already exists. The new token
            // makes any earlier FadeOut on this element stand down.
            PendingFadeOuts.Remove(element);
            PendingFadeOuts.Add(element, token);

            await Task.Delay(millisecondsDuration);
            // A FadeIn removes the entry and a newer FadeOut swaps the token, so either one skips
            // the hide here.
            if (!PendingFadeOuts.TryGetValue(element, out var current) || current != token)
                return;
            PendingFadeOuts.Remove(element);
            element.Visibility = Visibility.Hidden;
        }

        public static void FadeIn(FrameworkElement element, int millisecondsDuration)
        {
            PendingFadeOuts.Remove(element);
            element.Visibility = Visibility.Visible;
            var sb = new Storyboard();
            var animation = new DoubleAnimation
            {
                Duration = TimeSpan.FromMilliseconds(millisecondsDuration),
                From = 0.0d,
                To = 1.0d
            };

            Storyboard.SetTarget(animation, element);
            Storyboard.SetTargetProperty(animation, new PropertyPath(UIElement.OpacityProperty));
            sb.Children.Add(animation);
            sb.Begin();
        }
    }
}
