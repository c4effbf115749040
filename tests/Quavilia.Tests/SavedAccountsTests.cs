/*
 * Checks that SavedAccounts gives back the credentials remembered for an account id, and drops the
 * password when an account is remembered again without storing one.
 */
using Quavilia.Libs;
using Xunit;

namespace Quavilia.Tests
{
    public class SavedAccountsTests
    {
        [Fact]
        public void RememberedAccountGivesItsCredentialsBack()
        {
            SavedAccounts.Remember("acc-1", "Nick", "player1", "s3cret!", storePassword: true);

            // The lookup uses "ACC-1" for an account remembered as "acc-1", so the test requires
            // ids to match regardless of case.
            Assert.True(SavedAccounts.TryGetCredentials("ACC-1", out var user, out var pass));
            Assert.Equal("player1", user);
            Assert.Equal("s3cret!", pass);
        }

        [Fact]
        public void RememberingWithoutPasswordClearsTheStoredOne()
        {
            SavedAccounts.Remember("acc-2", null, "player2", "first", storePassword: true);
            // The empty username here does not replace "player2", but storing no password removes
            // "first", so only the username lookup still succeeds.
            SavedAccounts.Remember("acc-2", null, "", "ignored", storePassword: false);

            Assert.False(SavedAccounts.TryGetCredentials("acc-2", out _, out _));
            Assert.True(SavedAccounts.TryGetUsername("acc-2", out var user));
            Assert.Equal("player2", user);
        }
    }
}
