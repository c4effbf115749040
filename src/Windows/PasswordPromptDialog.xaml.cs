/*
 * Modal password prompt. The constructor fills in the title, upper-cased and set to "Confirm" when
 * null, and the body, then focuses the password box once the window has loaded. Confirm stores the
 * typed text in EnteredPassword and sets DialogResult to true. Cancel or Escape set DialogResult
 * to false and never assign EnteredPassword, so it stays null.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Quavilia.Libs;

namespace Quavilia.Windows
{
    // Themed password prompt. Returns the typed password via
    // EnteredPassword after ShowDialog (null if cancelled).
    public partial class PasswordPromptDialog : Window
    {
        public string? EnteredPassword { get; private set; }

        public PasswordPromptDialog(string title, string body)
        {
            InitializeComponent();
            TBTitle.Text = (title ?? "Confirm").ToUpperInvariant();
            TBBody.Text = body ?? "";
            Loaded += (_, _) => PB.Focus();
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
            => VisualTreeUtil.TitleBarDrag(this, e);

        private void BtnConfirm_Click(object sender, RoutedEventArgs e)
        {
            // The empty-string fallback means a confirmed blank password comes back as "" rather
            // than null, so callers can tell it apart from a cancel.
            EnteredPassword = PB.Password ?? string.Empty;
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
}
