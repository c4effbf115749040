/*
 * A modal prompt for a six-digit sign-in code that hands the work of checking and resending to the
 * two delegates it is given. Typing and pasting are filtered down to digits, and Confirm enables
 * only at exactly six. Each Confirm awaits the verify delegate, whose Outcome either closes the
 * dialog with a true result, allows another try, or locks the dialog until Close. The _busy flag
 * is shared by the confirm, resend, cancel and Escape paths, so only one operation is in flight at
 * a time.
 */
using Quavilia.Libs;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace Quavilia.Windows
{
    public partial class TwoFactorCodeDialog : Window
    {
        // What one attempt came back with: confirmed or rejected.
        // Dead means this round can't be answered any more.
        public sealed class Outcome
        {
            public bool Done;
            public bool Dead;
            /// <summary>
            /// Shown in the error style whenever the outcome is not Done.
            /// </summary>
            public string Message;
        }

        /// <summary>
        /// Receives the six digits and the current Remember value.
        /// </summary>
        private readonly Func<string, bool, Task<Outcome>> _submit;
        private readonly Func<Task<(bool queued, string message)>> _resend; // null when there's nowhere to resend to
        /// <summary>
        /// Set by SetBusy around each awaited delegate call, and checked by every handler that acts
        /// on user input.
        /// </summary>
        private bool _busy;

        /// <summary>
        /// A checked box that is hidden, because rememberDevice was false, still yields false.
        /// </summary>
        public bool Remember => ChkRemember.Visibility == Visibility.Visible && ChkRemember.IsChecked == true;

        public TwoFactorCodeDialog(string title, string intro, bool rememberDevice, Func<string, bool, Task<Outcome>> verify, Func<Task<(bool queued, string message)>> resend)
        {
            InitializeComponent();
            _submit = verify;
            _resend = resend;
            TBTitle.Text = (title ?? "Sign-in code").ToUpperInvariant();
            TBBody.Text = intro ?? "";
            ChkRemember.Content = "Remember this PC";
            ChkRemember.Visibility = rememberDevice ? Visibility.Visible : Visibility.Collapsed;
            Loaded += (_, __) => TBCode.Focus();
        }

        /// <summary>
        /// Separators are dropped, so "12-34 56" becomes "123456", and null becomes an empty
        /// string.
        /// </summary>
        private static string Digits(string s) => new string((s ?? "").Where(char.IsDigit).ToArray());

        // The code is digits with optional spaces/dashes around them:
        // anything else never shows, and what does show is capped at the six digits.
        private void TBCode_PreviewTextInput(object sender, TextCompositionEventArgs e)
            => e.Handled = !e.Text.All(c => char.IsDigit(c) || c == ' ' || c == '-');

        private void TBCode_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            var digits = Digits(TBCode.Text);
            // Catches text that PreviewTextInput never filters, such as pasted text. Either way
            // the box is rewritten to at most the first six digits, so "1234567" becomes "123456".
            // That assignment raises TextChanged again, and the clean text then takes the enabling
            // path below.
            if (TBCode.Text.Any(c => !char.IsDigit(c) && c != ' ' && c != '-') || digits.Length > 6)
            {
                var trimmed = digits.Length > 6 ? digits.Substring(0, 6) : digits;
                TBCode.Text = trimmed;
                TBCode.CaretIndex = trimmed.Length;
                return;
            }
            BtnConfirm.IsEnabled = !_busy && digits.Length == 6;
        }

        private async void BtnConfirm_Click(object sender, RoutedEventArgs e)
        {
            var digits = Digits(TBCode.Text);
            // Re-checks the guards, since the click can arrive while a call is still running.
            if (_busy || digits.Length != 6) return;
            SetBusy(true, "Checking…");
            Outcome outcome;
            try { outcome = await _submit(digits, Remember); }
            catch (Exception ex) { Logger.Warn("Sign-in code submit failed", ex); outcome = new Outcome { Message = "Something went wrong. Try again." }; }

            if (outcome.Done) { DialogResult = true; Close(); return; }

            // Runs before the Dead branch, so that branch's disabling overrides the controls
            // SetBusy just re-enabled.
            SetBusy(false, null);
            ShowMessage(outcome.Message, error: true);
            if (outcome.Dead)
            {
                // Nothing here to answer any more: input and resend are withdrawn,
                // and the dialog holds the message until Close.
                TBCode.IsEnabled = false;
                BtnConfirm.IsEnabled = false;
                LinkResend.IsEnabled = false;
                BtnCancel.Content = "Close";
            }
            else
            {
                // Clearing raises TextChanged, which disables Confirm until six digits are entered
                // again.
                TBCode.Clear();
                TBCode.Focus();
            }
        }

        private async void LinkResend_Click(object sender, RoutedEventArgs e)
        {
            // A null resend delegate leaves the link doing nothing.
            if (_busy || _resend == null) return;
            SetBusy(true, null);
            RunResend.Text = "Sending…";
            try
            {
                var (queued, message) = await _resend();
                // An unqueued resend shows its message in the error colour.
                ShowMessage(message, error: !queued);
            }
            catch (Exception ex)
            {
                Logger.Warn("Sign-in code resend failed", ex);
                ShowMessage("Couldn't send a new code. Try again in a moment.", error: true);
            }
            finally
            {
                // Runs after both success and failure, so the link text and the busy state are
                // always restored.
                RunResend.Text = "Send a new code";
                SetBusy(false, null);
                TBCode.Focus();
            }
        }

        private void SetBusy(bool busy, string confirmText)
        {
            _busy = busy;
            TBCode.IsEnabled = !busy;
            LinkResend.IsEnabled = !busy;
            // A null text restores the default caption.
            BtnConfirm.Content = confirmText ?? "Confirm";
            BtnConfirm.IsEnabled = !busy && Digits(TBCode.Text).Length == 6;
        }

        private void ShowMessage(string text, bool error)
        {
            TBError.Text = text ?? "";
            TBError.Foreground = error ? (Brush)FindResource("RedBrush") : (Brush)FindResource("Text2");
            // A null or whitespace message hides the line instead of leaving an empty gap.
            TBError.Visibility = string.IsNullOrWhiteSpace(text) ? Visibility.Collapsed : Visibility.Visible;
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => VisualTreeUtil.TitleBarDrag(this, e);

        /// <summary>
        /// Ignored while busy, so the dialog cannot close mid-call.
        /// </summary>
        private void BtnCancel_Click(object sender, RoutedEventArgs e) { if (_busy) return; DialogResult = false; Close(); }

        // Escape cancels, the same as the Cancel button.
        protected override void OnKeyDown(KeyEventArgs e)
        {
            // The base handler still runs, whether or not the dialog closes.
            if (e.Key == Key.Escape && !_busy) { DialogResult = false; Close(); }
            base.OnKeyDown(e);
        }
    }
}
