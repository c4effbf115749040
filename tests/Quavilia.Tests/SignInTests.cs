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
            Assert.False(string.IsNullOrEmpty(reg.RecoveryCode));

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
    }
}
