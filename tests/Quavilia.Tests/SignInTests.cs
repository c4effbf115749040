/*
 * Checks sign-in flows against the server: registration, two-factor codes, password reset with
 * recovery codes, and how a bearer the server refuses raises ApiHandler.SessionExpired. Tests
 * share the static Session.Current and ApiHandler state, so each test signs out or restores the
 * flags it changed.
 */
using System;
using System.Threading.Tasks;
using Quavilia.Libs;
using Xunit;

namespace Quavilia.Tests
{
    public class SignInTests
    {
        [Fact]
        public async Task RegisterThenSignIn()
        {
            string userId = StandIn.NewUserId();
            var reg = await ApiHandler.RegisterAsync(userId, "pass-123", userId + "@example.test", "2000-01-01");
            Assert.True(reg.Success, reg.Message);
            // A successful registration always hands back a recovery code, which the reset tests
            // below rely on.
            Assert.False(string.IsNullOrEmpty(reg.RecoveryCode));

            // Registering the same user id again fails, and Field names "username" as the field at
            // fault.
            var again = await ApiHandler.RegisterAsync(userId, "pass-456", userId + "@example.test", "2000-01-01");
            Assert.False(again.Success);
            Assert.Equal("username", again.Field);

            var wrong = await ApiHandler.LoginAsync(userId, "not-it");
            Assert.Equal(LoginOutcome.InvalidCredentials, wrong.Outcome);

            var ok = await ApiHandler.LoginAsync(userId, "pass-123");
            Assert.Equal(LoginOutcome.Success, ok.Outcome);
            Assert.Equal(userId, ok.User.UserId);
            Assert.False(string.IsNullOrEmpty(ok.Token));
        }

        [Fact]
        public async Task TwoFactorAccountSignsInWithTheMailedCode()
        {
            string userId = await StandIn.NewSignedInUserAsync();
            await StandIn.TurnOnTwoFactorAsync(userId);

            var first = await ApiHandler.LoginAsync(userId, "pass-123");
            Assert.Equal(LoginOutcome.TwoFactorRequired, first.Outcome);
            // The prompt's "resend" answers with its message and mails a new code in place of the first.
            var resent = await ApiHandler.ResendLoginCodeAsync(first.Challenge);
            Assert.True(resent.Success, resent.Message);
            string code = await StandIn.OutboxAsync(userId);

            // Picks a six-digit code guaranteed to differ from the mailed one. A miss keeps the
            // challenge open, so the right code still works afterwards.
            var miss = await ApiHandler.VerifyLoginAsync(first.Challenge, code == "000000" ? "111111" : "000000", false);
            Assert.Equal(LoginOutcome.TwoFactorRequired, miss.Outcome);

            // Asking to remember the device is what yields a DeviceToken.
            var done = await ApiHandler.VerifyLoginAsync(first.Challenge, code, rememberDevice: true);
            Assert.Equal(LoginOutcome.Success, done.Outcome);
            Assert.False(string.IsNullOrEmpty(done.DeviceToken));
        }

        [Fact]
        public async Task ResetPasswordWithTheRecoveryCode()
        {
            string userId = StandIn.NewUserId();
            var reg = await ApiHandler.RegisterAsync(userId, "pass-123", userId + "@example.test", "2000-01-01");

            // A code the account was never issued is refused.
            var bad = await ApiHandler.ResetPasswordAsync(userId, "AAAA-BBBB-CCCC-DDDD", "pass-456");
            Assert.False(bad.Success);

            // Typed lower-case and without dashes: Normalize makes it the code the server issued.
            var reset = await ApiHandler.ResetPasswordAsync(userId, reg.RecoveryCode.Replace("-", "").ToLowerInvariant(), "pass-456");
            Assert.True(reset.Success, reset.Message);
            // A successful reset issues a new recovery code in place of the one just used.
            Assert.NotEqual(reg.RecoveryCode, reset.RecoveryCode);

            Assert.Equal(LoginOutcome.InvalidCredentials, (await ApiHandler.LoginAsync(userId, "pass-123")).Outcome);
            Assert.Equal(LoginOutcome.Success, (await ApiHandler.LoginAsync(userId, "pass-456")).Outcome);
        }

        [Fact]
        public async Task AnAccountWithoutARecoveryCodeGetsOneAtItsFirstSignIn()
        {
            // The seeded admin has none until its first sign-in in this run, which may be another test's.
            await StandIn.SignInAdminAsync();
            // A sign-in after the first reports that the account has a code, and generates no new
            // one.
            var again = await ApiHandler.LoginAsync(StandIn.AdminUser, StandIn.AdminPassword);
            Assert.True(again.HasRecoveryCode);
            Assert.Null(again.GeneratedRecoveryCode);

            // IssuedRecoveryCodes holds the code the admin's first sign-in received. Resetting to
            // the same password leaves the admin's sign-in unchanged for other tests.
            string issued = StandIn.IssuedRecoveryCodes[StandIn.AdminUser];
            var reset = await ApiHandler.ResetPasswordAsync(StandIn.AdminUser, issued, StandIn.AdminPassword);
            Assert.True(reset.Success, reset.Message);
        }

        [Fact]
        public async Task SignOutEndsTheServerSession()
        {
            await StandIn.NewSignedInUserAsync();
            // A non-null answer proves the bearer is accepted before logout.
            Assert.NotNull(await ApiHandler.TwoFactorEnableStartAsync("pass-123"));

            // The old bearer still goes up: the server must refuse it.
            await ApiHandler.LogoutAsync();
            // LogoutAsync leaves the local session signed in, so the next call still sends the old
            // bearer and the refusal comes from the server.
            Assert.True(Session.Current.IsLoggedIn);
            Assert.Null(await ApiHandler.TwoFactorEnableStartAsync("pass-123"));
            Session.Current.SignOut();
        }

        [Fact]
        public async Task RejectedBearerRaisesSessionExpiredOncePerSignIn()
        {
            string userId = StandIn.NewUserId();
            // The recovery code from registration is used below to end the account's sessions.
            var reg = await ApiHandler.RegisterAsync(userId, "pass-123", userId + "@example.test", "2000-01-01");
            await StandIn.SignInAsync(userId);
            int raised = 0;
            Action onExpired = () => raised++;
            // The counter is static and shared, so the handler is removed in finally.
            ApiHandler.SessionExpired += onExpired;
            try
            {
                // A password reset elsewhere ends every session of the account.
                Assert.True((await ApiHandler.ResetPasswordAsync(userId, reg.RecoveryCode, "pass-456")).Success);
                Assert.Null(await ApiHandler.TwoFactorEnableStartAsync("pass-456"));
                // The second refusal must not raise the event again: one expiry per sign-in.
                Assert.Null(await ApiHandler.TwoFactorEnableStartAsync("pass-456"));
                Assert.Equal(1, raised);

                // An account switch's own sign-out is not an expiry.
                await StandIn.SignInAsync(userId, "pass-456");
                ApiHandler.LoggingOutForSwitch = true;
                await ApiHandler.LogoutAsync();
                // With LoggingOutForSwitch set, the refusal neither raises the event nor uses up
                // the one expiry this sign-in is allowed.
                Assert.Null(await ApiHandler.TwoFactorEnableStartAsync("pass-456"));
                ApiHandler.LoggingOutForSwitch = false;
                Assert.Equal(1, raised);

                // A fresh sign-in re-arms it.
                Assert.Null(await ApiHandler.TwoFactorEnableStartAsync("pass-456"));
                // The expiry armed by the sign-in above was left unused, so this refusal raises it
                // and the count reaches 2.
                Assert.Equal(2, raised);
            }
            finally
            {
                // Restores the static handler list, the switch flag and the session, so later
                // tests start signed out with no extra listener.
                ApiHandler.SessionExpired -= onExpired;
                ApiHandler.LoggingOutForSwitch = false;
                Session.Current.SignOut();
            }
        }
    }
}
