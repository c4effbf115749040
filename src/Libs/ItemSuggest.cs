using System;
using Point = System.Windows.Point;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace Quavilia.Libs
{
	internal static class ItemSuggest
	{
		/// <summary>Row cap for the suggestion popups.</summary>
		public const int MaxRows = 14;

		/// <summary>
		/// Name is never null; a missing name shows as "?".
		/// </summary>
		public sealed class Row
		{
			public long MainKey { get; }
			public string Name { get; }
			public Row(long mainKey, string name)
			{
				MainKey = mainKey;
				Name = name ?? "?";
			}
		}

		/// <summary>Paints the first match of the query gold so the caller can scan a row of names quickly.</summary>
		public static void ApplyHighlightedName(TextBlock target, string name, string query)
		{
			target.Inlines.Clear();
			name = name ?? "?";
			if (string.IsNullOrEmpty(query))
			{
				target.Inlines.Add(new Run(name));
				return;
			}
			// An ordinal ignore-case match compares char by char, so the hit spans exactly
			// query.Length characters and the substrings stay in range. Only the first occurrence
			// is marked.
			int i = name.IndexOf(query, StringComparison.OrdinalIgnoreCase);
			if (i < 0)
			{
				target.Inlines.Add(new Run(name));
				return;
			}
			if (i > 0) target.Inlines.Add(new Run(name.Substring(0, i)));
			target.Inlines.Add(new Run(name.Substring(i, query.Length)) { Foreground = Res("GoldBrush"), Background = Res("GoldSoft") });
			if (i + query.Length < name.Length)
				target.Inlines.Add(new Run(name.Substring(i + query.Length)));
		}

        private static System.Windows.Media.Brush Res(string key)
        {
            try
            {
                // A missing resource, or no Application, falls back to a transparent brush instead
                // of throwing.
                return (System.Windows.Media.Brush)Application.Current.FindResource(key);
            }
            catch
            {
                return System.Windows.Media.Brushes.Transparent;
            }
        }

		/// <summary>Remembers a row's Border so its hover fill can be applied.</summary>
		public sealed class HoverState
		{
			public Border RowBorder;
			public void ApplyHover(bool hover)
			{
				// RowBorder must be set first. This FindResource has no fallback and throws when
				// the key is missing.
				RowBorder.Background = hover ? (System.Windows.Media.Brush)RowBorder.FindResource("GoldSoft") : System.Windows.Media.Brushes.Transparent;
				RowBorder.BorderBrush = hover ? (System.Windows.Media.Brush)RowBorder.FindResource("GoldBrush") : System.Windows.Media.Brushes.Transparent;
			}
		}

		/// <summary>
		/// Down/Up steps the hover row, Enter picks it, and every other key is left unhandled for
		/// normal typing. Returns true when the key was a navigation key so callers can bail early.
		/// </summary>
		public static bool HandleKey(KeyEventArgs e, int count, ref int hover, Action renderHover, Action<int> pickIndex)
		{
			if (e.Key == Key.Down)
			{
				if (count == 0) return false;
				// A hover of -1 moves to row 0, and on the last row Down stays put.
				hover = Math.Min(count - 1, hover + 1);
				renderHover?.Invoke();
				e.Handled = true;
				return true;
			}
			if (e.Key == Key.Up)
			{
				if (count == 0) return false;
				// Up stops at row 0 and never clears the highlight.
				hover = Math.Max(0, hover - 1);
				renderHover?.Invoke();
				e.Handled = true;
				return true;
			}
			if (e.Key == Key.Return)
			{
				if (hover >= 0 && hover < count)
					pickIndex?.Invoke(hover);
				// Enter is marked handled even with no valid row, so it never reaches the text box
				// or a default button.
				e.Handled = true;
				return true;
			}
			return false;
		}

		/// <summary>Refreshes each row's hover state after the keyboard or mouse moves the highlight.</summary>
		public static void RenderHover(ItemsControl ic, int hover)
		{
			if (ic == null) return;
			for (int i = 0; i < ic.Items.Count; i++)
			{
				// Only FrameworkElement items with a HoverState in Tag are touched, and a hover of
				// -1 clears every row.
				if (!(ic.Items[i] is FrameworkElement fe)) continue;
				if (!(fe.Tag is HoverState hs)) continue;
				hs.ApplyHover(i == hover);
			}
		}
	}
}
