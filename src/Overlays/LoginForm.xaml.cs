/*
 * Runs the login overlay: fades in and out, marks invalid fields, and keeps the masked and
 * revealed password boxes in step. A login first calls ApiHandler.LoginAsync, then TwoFactorFlow.
 * On success it signs in the session, updates the user tab, may save credentials, shows any new
 * recovery code, then hides and tells the main window. At construction, saved credentials are read
 * from User.ini next to the entry assembly and decrypted with EncryptionHelper. _passwordVisible
 * decides which password box is current, and _syncing stops the two change handlers from feeding
 * each other.
 */
using Quavilia.Libs;
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using IniParser;

namespace Quavilia.Overlays;

public partial class LoginForm
{
    /// <summary>
    /// Used only to save the username and password when the remember box is checked.
    /// </summary>
    private readonly LoadConfig _loadConfig = new LoadConfig();
    /// <summary>
    /// True while the plain TextBox is shown; login and sign-up read or write that box in this
    /// mode.
    /// </summary>
    private bool _passwordVisible;
    private bool _syncing; // guards the two-box sync against re-entry

    public LoginForm()
    {
        InitializeComponent();
        LoadSavedCredentials();
        // PreviewKeyDown sees Return even when a text field has focus, so Enter anywhere runs the
        // login handler.
        PreviewKeyDown += (s, e) => { if (e.Key == Key.Return) BtnLogin_Click(s, e); };
    }

    /// <summary>
    /// Calls Show() first, which may clear the fields after a logout, then puts in the given user
    /// and empties both password boxes; a blank prefill keeps what Show() left.
    /// </summary>
    public void Show(string prefillUser)
    {
        Show();
        if (string.IsNullOrWhiteSpace(prefillUser)) return;
        TBUsername.Text   = prefillUser;
        PBPassword.Password = string.Empty;
        TBPasswordShown.Text = string.Empty;
        // Focus failures are ignored so showing the form never throws here.
        try { PBPassword.Focus(); } catch {}
    }

    public void Show()
    {
        // The logout flag is reset after the wipe, so fields are cleared only once per logout.
        if (Statics.hasLoggedOut)
        {
            TBUsername.Text   = string.Empty;
            PBPassword.Password = string.Empty;
            TBPasswordShown.Text = string.Empty;
            Statics.hasLoggedOut = false;
        }

        Visibility = Visibility.Visible;
        // Z-index 1000 lifts the overlay above its sibling panels.
        System.Windows.Controls.Panel.SetZIndex(this, 1000);
        // Starting at 0 opacity makes the fade run from fully transparent.
        Opacity = 0;
        AnimHandler.FadeIn(this, 300);
        ClearErrors();
        // Deferred to Loaded priority so the focus call runs after the now-visible form has been
        // laid out.
        Dispatcher.BeginInvoke(new Action(() => TBUsername.Focus()), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    public void Hide()
    {
        AnimHandler.FadeOut(this, 300);
        Visibility = Visibility.Hidden;
    }

    // ─── Window chrome ───────────────────────────────────────────────
    private void ShellDrag_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        VisualTreeUtil.TitleBarDrag(Window.GetWindow(this), e);
    }

    // ─── Field validation ────────────────────────────────────────────
    private void ClearErrors()
    {
        // Resets both fields to their neutral resource brushes; called on every edit so an error
        // disappears once the user types.
        ErrorUser.Visibility = Visibility.Collapsed;
        ErrorPass.Visibility = Visibility.Collapsed;
        FieldUser.BorderBrush = Res("StrokeSoft");
        IconUser.Stroke       = Res("TextMuted");
        FieldPass.BorderBrush = Res("StrokeSoft");
        IconPass.Stroke       = Res("TextMuted");
    }

    /// <summary>
    /// whichField is "user", "pass" or "both"; "both" turns both fields red but shows the message
    /// only under the username, and any other value changes nothing.
    /// </summary>
    private void ShowError(string whichField, string message)
    {
        if (whichField == "user" || whichField == "both")
        {
            FieldUser.BorderBrush = Res("RedBrush");
            IconUser.Stroke       = Res("RedBrush");
            if (whichField == "user") { ErrorUser.Text = message; ErrorUser.Visibility = Visibility.Visible; }
        }
        if (whichField == "pass" || whichField == "both")
        {
            FieldPass.BorderBrush = Res("RedBrush");
            IconPass.Stroke       = Res("RedBrush");
            if (whichField == "pass") { ErrorPass.Text = message; ErrorPass.Visibility = Visibility.Visible; }
        }
        if (whichField == "both") { ErrorUser.Text = message; ErrorUser.Visibility = Visibility.Visible; }
    }

    private void Field_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) => ClearErrors();

    // ─── Password show/hide ──────────────────────────────────────────
    private void BtnEyeToggle_Click(object sender, RoutedEventArgs e)
    {
        _passwordVisible = !_passwordVisible;
        if (_passwordVisible)
        {
            // Copies the current password into the TextBox before it becomes visible.
            TBPasswordShown.Text   = PBPassword.Password ?? string.Empty;
            PBPassword.Visibility  = Visibility.Collapsed;
            TBPasswordShown.Visibility = Visibility.Visible;
            IconEye.Data = Geometry.Parse("M2,12 C5,6 9,4 12,4 C15,4 19,6 22,12 C19,18 15,20 12,20 C9,20 5,18 2,12 Z M3,3 L21,21");
            BtnEyeToggle.ToolTip = "Hide password";
            Dispatcher.BeginInvoke(new Action(() =>
            {
                TBPasswordShown.Focus();
                // Puts the caret at the end so typing continues after the existing text.
                TBPasswordShown.CaretIndex = TBPasswordShown.Text.Length;
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }
        else
        {
            // Copies back any edits made while revealed before the masked box returns.
            PBPassword.Password    = TBPasswordShown.Text ?? string.Empty;
            TBPasswordShown.Visibility = Visibility.Collapsed;
            PBPassword.Visibility      = Visibility.Visible;
            IconEye.Data = Geometry.Parse("M2,12 C5,6 9,4 12,4 C15,4 19,6 22,12 C19,18 15,20 12,20 C9,20 5,18 2,12 Z M12,9 A3,3 0 1 1 12,15 A3,3 0 1 1 12,9 Z");
            BtnEyeToggle.ToolTip = "Show password";
            Dispatcher.BeginInvoke(new Action(() => PBPassword.Focus()), System.Windows.Threading.DispatcherPriority.Loaded);
        }
    }

    // Mirrors the masked PasswordBox into the revealed TextBox (and vice versa)
    // so toggling the eye shows whatever the user has typed so far.
    private void PBPassword_Changed(object sender, RoutedEventArgs e)
    {
        // Setting the other box fires its change event at once; the flag makes that handler
        // return. Typing "a" sets the TextBox to "a", whose handler sees _syncing and skips
        // writing back; finally resets the flag even if a setter throws.
        if (_syncing) return;
        _syncing = true;
        try { TBPasswordShown.Text = PBPassword.Password ?? string.Empty; }
        finally { _syncing = false; }
        ClearErrors();
    }

    private void TBPasswordShown_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (_syncing) return;
        _syncing = true;
        try { PBPassword.Password = TBPasswordShown.Text ?? string.Empty; }
        finally { _syncing = false; }
        ClearErrors();
    }

    // ─── Remember-me row ─────────────────────────────────────────────
    private void RememberRow_Click(object sender, MouseButtonEventArgs e)
    {
        // Toggle when the user clicks anywhere on the row, except over the
        // checkbox itself (its own click would fire too — double toggle).
        if (e.OriginalSource is FrameworkElement fe && IsDescendantOf(fe, ChkAccount)) return;
        // A null IsChecked counts as unchecked, so a click makes it checked.
        ChkAccount.IsChecked = !(ChkAccount.IsChecked ?? false);
    }

    private static bool IsDescendantOf(DependencyObject node, DependencyObject ancestor)
    {
        return VisualTreeUtil.IsDescendantOf(node, ancestor);
    }

    // ─── Login ──────────────────────────────────────────────────────
    private async void BtnLogin_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            ClearErrors();
            // Pull latest from the revealed field if user is in show mode.
            if (_passwordVisible) PBPassword.Password = TBPasswordShown.Text ?? string.Empty;

            // The login result goes through TwoFactorFlow, which returns the final result or null
            // when the challenge is cancelled.
            var result = await ApiHandler.LoginAsync(TBUsername.Text, PBPassword.Password);
            // Accounts with 2FA on get the extra challenge here, so the
            // credentials window closes only once the whole login is done.
            result = await TwoFactorFlow.CompleteAsync(Statics.mainWindow, TBUsername.Text, result);
            if (result == null) return; // 2FA challenge cancelled — stay on the form.
            switch (result.Outcome)
            {
                case LoginOutcome.Success:
                    Session.Current.SignIn(result.User.AccountId, result.User.UserId, result.User.Nickname, result.User.Email, result.User.CashBalance, result.User.Privilege, result.User.GameLinked, result.User.GameUserNo, result.User.DiscordLinked, result.Token, result.TokenExpiresAt, result.User.VmApproved);
                    // The user tab shows the nickname, or the user ID when the nickname is empty.
                    Statics.mainWindow._UserTab.LogIn(string.IsNullOrEmpty(result.User.Nickname) ? result.User.UserId : result.User.Nickname);
                    // User.ini is written only when remember is checked, while
                    // SavedAccounts.Remember runs in both cases and gets the checkbox state.
                    if (ChkAccount.IsChecked == true) _loadConfig.SaveUser(TBUsername.Text, PBPassword.Password);
                    SavedAccounts.Remember(result.User.UserId, result.User.Nickname, TBUsername.Text, PBPassword.Password, ChkAccount.IsChecked == true);
                    if (!string.IsNullOrWhiteSpace(result.GeneratedRecoveryCode))
                    {
                        // One-time safety-net code — persist it against this ID and
                        // show it now so the user is guaranteed to have seen it at least once.
                        RecoveryCodeStore.Save(result.User.UserId, result.GeneratedRecoveryCode);
                        // ShowDialog blocks, so Hide and OnUserSignedIn run only after the user
                        // closes the recovery code dialog.
                        new Windows.RecoveryCodeDialog(result.GeneratedRecoveryCode,
                            "Save your new recovery code",
                            "Keep this code somewhere safe. You'll need it to reset your password.")
                        { Owner = Statics.mainWindow }.ShowDialog();
                    }
                    Hide();
                    // Let MainWindow continue now that the form is out of the way.
                    Statics.mainWindow?.OnUserSignedIn();
                    break;

                // Locked and not-linked outcomes mark only the username field, with the server's
                // message.
                case LoginOutcome.AccountLocked:
                case LoginOutcome.NotLinked:
                    ShowError("user", result.Message);
                    break;
                case LoginOutcome.TwoFactorFailed:
                    ShowError("user", result.Message);
                    break;
                case LoginOutcome.NetworkError:
                case LoginOutcome.ServerError:
                    // A null server message falls back to a fixed network text.
                    ShowError("user", result.Message ?? "Couldn't reach the login server.");
                    break;

                default:
                    // Any other outcome marks both fields, with a default invalid-credentials
                    // text.
                    ShowError("both", result.Message ?? "Invalid username or password.");
                    break;
            }
        }
        catch (Exception ex)
        {
            // Any exception leaves the form visible with a generic error under the username.
            Logger.Error("Login click handler failed", ex);
            ShowError("user", "Unexpected error during login.");
        }
    }

    /// <summary>
    /// Cancel wipes username and both password boxes before hiding, so nothing typed remains on the
    /// next Show.
    /// </summary>
    private void BtnCancelLogin_Click(object sender, RoutedEventArgs e)
    {
        TBUsername.Text       = string.Empty;
        PBPassword.Password   = string.Empty;
        TBPasswordShown.Text  = string.Empty;
        ClearErrors();
        Hide();
    }

    private void BtnSignUp_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Windows.RegisterWindow { Owner = Statics.mainWindow };
        // Fields are filled only when registration returned true and reported a non-empty user ID.
        if (dlg.ShowDialog() != true || string.IsNullOrEmpty(dlg.CreatedUserId)) return;

        TBUsername.Text = dlg.CreatedUserId;
        PBPassword.Password = dlg.CreatedPassword ?? string.Empty;
        if (_passwordVisible) TBPasswordShown.Text = PBPassword.Password;
    }

    private void BtnChangePass_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Windows.ForgotPasswordWindow { Owner = Statics.mainWindow };
        dlg.ShowDialog();
    }

    // ─── Saved credentials ──────────────────────────────────────────
    private void LoadSavedCredentials()
    {
        var iniPath = SavedUserIniPath();
        // With no saved file the fields stay empty and the remember box keeps its XAML state.
        if (!System.IO.File.Exists(iniPath)) return;

        try
        {
            var parser = new FileIniDataParser();
            var data   = parser.ReadFile(iniPath);
            var encUser = data["ACCOUNT"]?["USERNAME"];
            var encPass = data["ACCOUNT"]?["PASSWORD"];

            // Both values must decrypt; if either fails, the file is deleted so it is not tried
            // again, and delete errors are ignored.
            if (!EncryptionHelper.TryDecrypt(encUser, out var username) ||
                !EncryptionHelper.TryDecrypt(encPass, out var password))
            {
                // File is from an older format; forget it cleanly.
                Logger.Info("Discarding User.ini that couldn't be decrypted (likely from pre-DPAPI build).");
                try { System.IO.File.Delete(iniPath); } catch { }
                return;
            }

            TBUsername.Text   = username;
            PBPassword.Password = password;
            // Checking the box means the next successful login saves the credentials again.
            ChkAccount.IsChecked = true;
        }
        catch (Exception ex) { Logger.Warn("Failed to load saved credentials", ex); }
    }

    private static string SavedUserIniPath()
    {
        // A null directory becomes an empty string, and Path.Combine("", "User.ini") gives the
        // relative path "User.ini".
        return System.IO.Path.Combine(
            System.IO.Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) ?? string.Empty,
            "User.ini");
    }

    /// <summary>
    /// FindResource throws if the key is not in the application's resources.
    /// </summary>
    private Brush Res(string key) => (Brush)Application.Current.FindResource(key);
}
