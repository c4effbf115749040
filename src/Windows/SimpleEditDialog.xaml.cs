/*
 * Builds a modal form from a list of label/value pairs and returns the edited strings in Values,
 * in the same order as the input. The constructor styles the header from the tone, icon and
 * primary-button label. For each field, BuildFieldRow parses the label with ParseLabel into a
 * caption, a hint and a required flag, adds an eyebrow and a TextBox to SPFields, and records a
 * FieldRow in _rows. BtnSave_Click walks _rows by index, so Values[i] lines up with fields[i], and
 * a blank required field stops the save with a footer message. Escape cancels, Ctrl+Enter saves,
 * and plain Enter saves only from a last single-line field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Quavilia.Libs;

namespace Quavilia.Windows
{
	public partial class SimpleEditDialog : Window
	{
		/// <summary>
		/// Sized to the field count in the constructor; its entries stay null until a successful
		/// save fills every slot.
		/// </summary>
		public string[] Values { get; private set; }

		/// <summary>
		/// Group 1 is the text before the first '(' and group 2 is the parenthesised content, e.g.
		/// "Name (max 20, required)" gives "Name " and "max 20, required"; any text after the
		/// closing parenthesis is dropped.
		/// </summary>
		private static readonly Regex _parens = new Regex(@"^([^(]+)\(([^)]*)\)", RegexOptions.Compiled);
		/// <summary>
		/// Tested against the parsed caption only; a whole-word hit such as "Item ID" switches the
		/// input to the FontMono resource.
		/// </summary>
		private static readonly Regex _monoRe = new Regex(@"\b(amount|cash|silver|days|number|count|qty|id|key|hex|hash)\b", RegexOptions.Compiled | RegexOptions.IgnoreCase);
		/// <summary>
		/// Tested against the raw label, hint included, so "Tags (one per line)" gets a multiline
		/// box even when its value is a single line.
		/// </summary>
		private static readonly Regex _multilineRe = new Regex(@"per line|paragraphs?", RegexOptions.Compiled | RegexOptions.IgnoreCase);
		/// <summary>
		/// Tested only on the parenthesised content, so the word "required" outside parentheses
		/// does not mark a field.
		/// </summary>
		private static readonly Regex _requiredRe = new Regex(@"\brequired\b", RegexOptions.Compiled | RegexOptions.IgnoreCase);

		/// <summary>
		/// Holds one entry per field in input order; validation and saving rely on index i matching
		/// Values[i].
		/// </summary>
		private readonly List<FieldRow> _rows = new List<FieldRow>();

		private sealed class FieldRow
		{
			public string MainLabel;
			public bool IsRequired;
			public bool IsMultiline;
			public bool IsLast;
			public TextBox Input;
		}

		public SimpleEditDialog(string title, IList<(string Label, string Value)> fields)
			: this(title, fields, null, null, null, null) { }

		public SimpleEditDialog(string title, IList<(string Label, string Value)> fields, string subtitle, string primaryLabel, string icon, string tone)
		{
			InitializeComponent();

			TBTitle.Text = title ?? "Edit";
			Title = title ?? "Edit";

			if (!string.IsNullOrWhiteSpace(subtitle))
			{
				TBSubtitle.Text = subtitle;
				TBSubtitle.Visibility = Visibility.Visible;
			}

			ApplyTone(tone);
			ApplyIcon(icon);
			ApplyPrimary(primaryLabel);

			// Values is allocated before the rows are built so BtnSave_Click can write into it by
			// index; an empty fields list gives an empty array and a form with no inputs.
			Values = new string[fields.Count];
			for (int i = 0; i < fields.Count; i++)
				BuildFieldRow(fields[i], i, i == fields.Count - 1);

			// Focus waits for Loaded so it lands after the window is shown; with no fields nothing
			// is focused.
			Loaded += (_, __) =>
			{
				var first = _rows.FirstOrDefault();
				if (first?.Input != null)
				{
					first.Input.Focus();
					first.Input.SelectAll();
				}
			};
		}

		private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => VisualTreeUtil.TitleBarDrag(this, e);
		private void Window_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Escape) { DialogResult = false; Close(); e.Handled = true; return; }
			// Ctrl+Enter runs the same validation and save path as the save button.
			if (e.Key == Key.Return && (Keyboard.Modifiers & ModifierKeys.Control) != 0) { BtnSave_Click(this, new RoutedEventArgs()); e.Handled = true; }
		}

		private void ApplyTone(string tone)
		{
			string iconBg, iconBrd, fg;
			Style primaryStyle;
			// A null or unknown tone falls back to the gold resources; the red tone also gives the
			// save button the destructive style.
			switch ((tone ?? "gold").ToLowerInvariant())
			{
				case "amber":
					iconBg = "AmberSoft"; iconBrd = "Amber55"; fg = "AmberBright";
					primaryStyle = (Style)FindResource("DialogPrimaryButtonAmber");
					break;

				case "red":
					iconBg = "RedSoft"; iconBrd = "Red55"; fg = "RedBrush";
					primaryStyle = (Style)FindResource("DialogDestructiveButton");
					break;

				default:
					iconBg = "GoldSoft"; iconBrd = "Gold55"; fg = "GoldBrush";
					primaryStyle = (Style)FindResource("DialogPrimaryButton");
					break;
			}

			BIconTile.Background = (Brush)FindResource(iconBg);
			BIconTile.BorderBrush = (Brush)FindResource(iconBrd);
			PHeaderIcon.Stroke = (Brush)FindResource(fg);
			TBTitle.Foreground = (Brush)FindResource(fg);
			BtnSave.Style = primaryStyle;
		}

		private void ApplyIcon(string icon)
		{
			// A null or unknown icon name falls back to the wand glyph.
			switch ((icon ?? "wand").ToLowerInvariant())
			{
				case "spark": PHeaderIcon.Data = (Geometry)FindResource("SedSparkGlyph"); break;
				case "ban": PHeaderIcon.Data = (Geometry)FindResource("SedBanGlyph"); break;
				case "tag": PHeaderIcon.Data = (Geometry)FindResource("SedTagGlyph"); break;
				case "check": PHeaderIcon.Data = (Geometry)FindResource("SedCheckGlyph"); break;
				default: PHeaderIcon.Data = (Geometry)FindResource("SedWandGlyph"); break;
			}
		}

		private void ApplyPrimary(string label)
		{
			// An empty label keeps the save caption set in the XAML.
			if (!string.IsNullOrEmpty(label))
				TBSaveLabel.Text = label;
		}

		private void BuildFieldRow((string Label, string Value) field, int index, bool isLast)
		{
			string raw = field.Label ?? string.Empty;
			ParseLabel(raw, out string main, out string hint, out bool required);

			string value = field.Value ?? string.Empty;
			// A row is multiline if its starting value already contains a newline or its raw label
			// matches _multilineRe.
			bool multiline = value.Contains("\n") || (!string.IsNullOrEmpty(field.Label) && _multilineRe.IsMatch(field.Label));
			bool mono = !string.IsNullOrEmpty(main) && _monoRe.IsMatch(main);

			// A field with no caption and no required flag gets no eyebrow, only the input.
			if (!string.IsNullOrWhiteSpace(main) || required)
			{
				var eyebrow = BuildEyebrow(main, hint, required);
				// The first eyebrow sits flush at the top, and later ones get 14 units of space
				// above them to separate them from the previous input.
				eyebrow.Margin = new Thickness(0, index == 0 ? 0 : 14, 0, 6);
				SPFields.Children.Add(eyebrow);
			}

			var input = new TextBox
			{
				Style = (Style)FindResource(multiline ? "SedTextarea" : "SedField"),
				Text = value,
				FontFamily = mono ? (FontFamily)FindResource("FontMono") : new FontFamily("Segoe UI"),
			};
			if (multiline)
			{
				input.TextWrapping = TextWrapping.Wrap;
				input.AcceptsReturn = true;
			}
			SPFields.Children.Add(input);

			// When parsing leaves an empty caption, the raw label is kept so that the required
			// message still names the field.
			_rows.Add(new FieldRow
			{
				MainLabel = string.IsNullOrEmpty(main) ? field.Label : main,
				IsRequired = required,
				IsMultiline = multiline,
				IsLast = isLast,
				Input = input,
			});

			// Plain Enter saves only from the last single-line field; earlier single-line fields
			// leave Enter to the TextBox, and multiline fields use it for new lines.
			if (isLast && !multiline)
			{
				input.KeyDown += (_, e) =>
				{
					if (e.Key == Key.Return && (Keyboard.Modifiers & ModifierKeys.Control) == 0)
					{
						BtnSave_Click(this, new RoutedEventArgs());
						e.Handled = true;
					}
				};
			}
		}

		private static void ParseLabel(string raw, out string main, out string hint, out bool required)
		{
			// Without a parenthesis, the whole trimmed label becomes the caption, with no hint and
			// no required flag.
			main = (raw ?? string.Empty).Trim();
			hint = string.Empty;
			required = false;

			var m = _parens.Match(main);
			if (!m.Success) return;

			main = m.Groups[1].Value.Trim();
			string content = m.Groups[2].Value;

			if (_requiredRe.IsMatch(content))
			{
				required = true;
				// The first replace removes a trailing ", required" and the second removes a
				// leading or lone "required" with its comma, so "max 20, required" becomes the
				// hint "max 20" and "required, optional" becomes "optional".
				content = Regex.Replace(content, @"\s*,\s*required\s*", "", RegexOptions.IgnoreCase);
				content = Regex.Replace(content, @"\s*required\s*,?\s*", "", RegexOptions.IgnoreCase);
			}

			hint = content.Trim();
		}

		/// <summary>
		/// Lays out an optional red asterisk, the upper-cased caption and an optional hint side by
		/// side.
		/// </summary>
		private FrameworkElement BuildEyebrow(string mainLabel, string hint, bool required)
		{
			var row = new StackPanel { Orientation = Orientation.Horizontal };

			if (required)
			{
				row.Children.Add(new TextBlock
				{
					Text = "* ",
					Foreground = (Brush)FindResource("RedBrush"),
					FontSize = 10,
					FontWeight = FontWeights.Bold,
					VerticalAlignment = VerticalAlignment.Center,
				});
			}

			row.Children.Add(new TextBlock
			{
				Text = (mainLabel ?? string.Empty).ToUpperInvariant(),
				Style = (Style)FindResource("SedEyebrow"),
				VerticalAlignment = VerticalAlignment.Center,
			});

			if (!string.IsNullOrEmpty(hint))
			{
				row.Children.Add(new TextBlock
				{
					Text = hint,
					Foreground = (Brush)FindResource("Text5"),
					FontSize = 10.5,
					VerticalAlignment = VerticalAlignment.Center,
					Margin = new Thickness(8, 0, 0, 0),
				});
			}

			return row;
		}

		private void BtnSave_Click(object sender, RoutedEventArgs e)
		{
			// Every row is validated before any value is copied, so a failed save leaves Values
			// untouched and the dialog open.
			for (int i = 0; i < _rows.Count; i++)
			{
				var row = _rows[i];
				string v = row.Input?.Text ?? string.Empty;
				// Whitespace-only text fails the required check, but values that pass are stored
				// untrimmed.
				if (row.IsRequired && string.IsNullOrWhiteSpace(v))
				{
					// Only the first blank required field is reported and focused.
					ShowFooterError($"\"{row.MainLabel}\" is required.");
					row.Input?.Focus();
					return;
				}
			}

			for (int i = 0; i < _rows.Count; i++)
				Values[i] = _rows[i].Input?.Text ?? string.Empty;

			DialogResult = true;
			Close();
		}

		private void BtnCancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }

		/// <summary>
		/// The message stays in the footer while the user edits and is replaced by the next failed
		/// save.
		/// </summary>
		private void ShowFooterError(string msg)
		{
			TBFooterStatus.Text = msg;
			TBFooterStatus.Foreground = (Brush)FindResource("DialogError");
		}
	}
}
