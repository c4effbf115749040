/*
 * Shows a freshly issued recovery code, formatted through RecoveryCode.Format, and optionally
 * replaces the default header and body text. The unformatted code is kept so the copy button can
 * format it again for the clipboard. After a copy, the button shows a status word for 1.4 seconds,
 * then its icon-and-text content is rebuilt. OK closes with DialogResult true.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Quavilia.Libs;

namespace Quavilia.Windows
{
    /// <summary>
    /// Shown whenever a fresh recovery code is issued (sign-up, password reset, sign-in or a
    /// new code from the account page) - displays it and lets the user copy it.
    /// </summary>
    public partial class RecoveryCodeDialog : Window
    {
        readonly string _rawCode;

        public RecoveryCodeDialog(string? recoveryCode, string? header = null, string? body = null)
        {
            InitializeComponent();
            // A null code becomes empty, so Format and the clipboard never receive null.
            _rawCode = recoveryCode ?? string.Empty;
            TBCode.Text = RecoveryCode.Format(_rawCode);
            // A null or empty header or body keeps the XAML text; a given body replaces every
            // existing inline with one plain Run.
            if (!string.IsNullOrEmpty(header)) TBHeader.Text = header;
            if (!string.IsNullOrEmpty(body))
            {
                TBBody.Inlines.Clear();
                TBBody.Inlines.Add(new System.Windows.Documents.Run(body));
            }
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
            => VisualTreeUtil.TitleBarDrag(this, e);

        private void BtnCopy_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Clipboard.SetText can throw, for example when another process holds the
                // clipboard; the catch turns that into a "Copy failed" label instead of an error.
                System.Windows.Clipboard.SetText(RecoveryCode.Format(_rawCode));
                ReplaceCopyLabel("Copied!");
            }
            catch
            {
                ReplaceCopyLabel("Copy failed");
            }
            // The restore is queued at Background priority and waits 1400 ms. Several quick clicks
            // queue several restores, and each one rebuilds the same content.
            Dispatcher.BeginInvoke(new Action(async () =>
            {
                await System.Threading.Tasks.Task.Delay(1400);
                RebuildCopyButton();
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        private void ReplaceCopyLabel(string text)
        {
            BtnCopy.Content = text;
        }

        /// <summary>
        /// Rebuilt from scratch because ReplaceCopyLabel replaced the icon-and-text panel with a
        /// plain string.
        /// </summary>
        private void RebuildCopyButton()
        {
            var panel = new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
            };
            panel.Children.Add(new System.Windows.Shapes.Path
            {
                Data = System.Windows.Media.Geometry.Parse("M9,3 L19,3 L19,17 L9,17 Z M5,7 L5,21 L15,21"),
                Stroke = (System.Windows.Media.Brush)Application.Current.FindResource("TextMain"),
                StrokeThickness = 1.4,
                StrokeStartLineCap = System.Windows.Media.PenLineCap.Round,
                StrokeEndLineCap = System.Windows.Media.PenLineCap.Round,
                StrokeLineJoin = System.Windows.Media.PenLineJoin.Round,
                Width = 13, Height = 13,
                Stretch = System.Windows.Media.Stretch.Uniform,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new System.Windows.Thickness(0, 0, 7, 0),
            });
            panel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "Copy to clipboard",
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            });
            BtnCopy.Content = panel;
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }
    }
}
