/*
 * Renders a message string as text in which item and gif tokens become inline visuals. Setting
 * Body triggers Rebuild, which scans for any token, emits the plain text between matches as runs,
 * and then matches each token against the item or gif pattern to choose its inline. An item token
 * becomes an icon with a coloured name and a tooltip, and a gif token becomes a clickable image,
 * but only when GifUrlPolicy allows its URL. Tokens that cannot be turned into a visual are shown
 * as their literal text.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Text.RegularExpressions;
using Quavilia.Libs;
using static Quavilia.Libs.Newton;

namespace Quavilia.Controls
{
    public partial class RichMessage : UserControl
    {
        /// <summary>
        /// Defaults to an empty string; every change runs Rebuild on the control.
        /// </summary>
        public static readonly DependencyProperty BodyProperty = DependencyProperty.Register(
            nameof(Body), typeof(string), typeof(RichMessage),
            new PropertyMetadata("", OnBodyChanged));

        public string Body
        {
            get => (string)GetValue(BodyProperty);
            set => SetValue(BodyProperty, value);
        }

        // Two token shapes share a render pass so plain text between them flows correctly.

        private static readonly Regex ItemTokenRx = new Regex(@"\[item:(\d+)(?:\.(\d+))?\]", RegexOptions.Compiled);
        /// <summary>
        /// The URL part stops at the first ']' or whitespace, so "[gif:a b]" is not a token.
        /// </summary>
        private static readonly Regex GifTokenRx = new Regex(@"\[gif:([^\]\s]+)\]", RegexOptions.Compiled);
        /// <summary>
        /// Matches either token shape in one pass, so matches come in text order and the gaps
        /// between them can be emitted as plain text.
        /// </summary>
        private static readonly Regex AnyTokenRx = new Regex(@"\[(?:item:\d+(?:\.\d+)?|gif:[^\]\s]+)\]", RegexOptions.Compiled);

        public RichMessage()
        {
            InitializeComponent();
        }

        private static void OnBodyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as RichMessage)?.Rebuild();
        }

        private void Rebuild()
        {
            PART_Text.Inlines.Clear();
            var text = Body ?? "";
            if (string.IsNullOrEmpty(text)) return;

            // Index just past the last consumed token; the text between it and the next match is
            // plain text.
            int cursor = 0;
            foreach (Match m in AnyTokenRx.Matches(text))
            {
                if (m.Index > cursor)
                    PART_Text.Inlines.Add(new Run(text.Substring(cursor, m.Index - cursor)));

                var raw = m.Value;

                var itemM = ItemTokenRx.Match(raw);
                // TryParse fails on digit runs too large for an int, for example
                // "[item:99999999999]"; such a token also fails the gif pattern and ends up as
                // literal text.
                if (itemM.Success
                    && int.TryParse(itemM.Groups[1].Value, out int mainKey))
                {
                    // A token without ".n" uses subKey 0.
                    int subKey = itemM.Groups[2].Success && int.TryParse(itemM.Groups[2].Value, out var k) ? k : 0;
                    PART_Text.Inlines.Add(MakeItemInline(mainKey, subKey));
                }
                else
                {
                    var gifM = GifTokenRx.Match(raw);
                    if (gifM.Success)
                    {
                        var url = gifM.Groups[1].Value;
                        // Treat any rejected URL as literal text so the user sees that
                        // something was there (and what the URL was) rather than nothing.
                        if (!GifUrlPolicy.IsAllowed(url))
                            PART_Text.Inlines.Add(new Run(raw));
                        else
                            PART_Text.Inlines.Add(MakeGifInline(url));
                    }
                    else
                    {
                        PART_Text.Inlines.Add(new Run(raw));
                    }
                }

                // Advances past the token so the next gap starts after it.
                cursor = m.Index + m.Length;
            }

            // Text after the last token, or the whole string when no token matched.
            if (cursor < text.Length)
                PART_Text.Inlines.Add(new Run(text.Substring(cursor)));
        }

        /// Renders the item as a 22px icon with the item name in gold and the full
        /// enchant label as a hover tooltip.
        private static Inline MakeItemInline(int mainKey, int subKey)
        {
            var icon = new EnchantedIcon
            {
                MainKey = mainKey,
                SubKey = subKey,
                IconSize = 22,
            };

            var name = MarketItemNames.Lookup(mainKey);
            var fullLabel = EnchantNames.LabelFor(mainKey, subKey);
            icon.ToolTip = string.IsNullOrEmpty(fullLabel) ? name : $"{name} ({fullLabel})";

            // Creates a new brush for each item token.
            var goldBrush = (Brush)new BrushConverter().ConvertFromString("#F0C277");

            var span = new Span();
            span.Inlines.Add(new InlineUIContainer(icon) { BaselineAlignment = BaselineAlignment.Center });
            span.Inlines.Add(new Run(" " + name + " ") { Foreground = goldBrush });
            return span;
        }

        private static Inline MakeGifInline(string url)
        {
            try
            {
                var img = new System.Windows.Controls.Image
                {
                    MaxWidth = 240,
                    MaxHeight = 180,
                    Stretch = Stretch.Uniform,
                    Margin = new Thickness(0, 2, 0, 2),
                    // Hand cursor signals that the image opens in the browser when clicked.
                    Cursor = System.Windows.Input.Cursors.Hand
                };
                // Clicking the image opens the URL with the system shell, and any failure to
                // launch is ignored.
                AnimatedGif.SetSourceUrl(img, url);

                // The allowlist is re-checked at click time.
                img.MouseLeftButtonUp += (sender, args) =>
                {
                    if (!GifUrlPolicy.IsAllowed(url)) return;

                    try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
                    catch { }
                };

                return new InlineUIContainer(img) { BaselineAlignment = BaselineAlignment.Center };
            }
            catch
            {
                // If building the image throws, the token text is rebuilt so the user still sees
                // it.
                return new Run("[gif:" + url + "]");
            }
        }
    }
}
