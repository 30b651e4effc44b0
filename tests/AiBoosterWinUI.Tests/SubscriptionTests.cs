/*
 * Runs the paid upgrade with the shared AccountService and SubscriptionService. A checkout stays
 * unpaid until the test marks it paid through the backend's test route. After that, polling
 * reports it paid, the premium config loads, and sign-out drops premium. Account deletion is
 * refused on an active plan and allowed on the free plan.
 */
using AiBoosterWinUI.Services;
using Xunit;

namespace AiBoosterWinUI.Tests;

public class SubscriptionTests
{
    private static readonly AccountService Account = AccountService.Shared;
    private static readonly SubscriptionService Subscription = SubscriptionService.Shared;

    [Fact]
    public async Task Upgrade_StaysUnpaidUntilPaid_ThenLoadsPremium_AndSignOutClearsIt()
    {
        await Backend.SignInAsync(Account);
        try
        {
            Assert.False((await Subscription.GetStatusAsync())!.Active);
            var (_, freeMessage) = await ActiveConfig.ReloadAsync();
            Assert.False(ActiveConfig.IsPremium);
            Assert.EndsWith("Free plan", freeMessage);

            var checkout = await Subscription.CreateCheckoutAsync();
            Assert.NotNull(checkout);
            // Nothing has marked the checkout paid yet, so a one-second poll is expected to end
            // with false.
            Assert.False(await Subscription.PollUntilPaidAsync(checkout.SessionId, TimeSpan.FromSeconds(1)));
            Assert.False(Subscription.IsPremium);

            await Backend.MarkPaidAsync(checkout.SessionId);
            // The backend adds the user to its subscribers only when it verifies a paid checkout,
            // which is why this poll comes before the premium reload.
            Assert.True(await Subscription.PollUntilPaidAsync(checkout.SessionId, TimeSpan.FromSeconds(30)));
            Assert.True(Subscription.IsPremium);

            var (ok, message) = await ActiveConfig.ReloadAsync();
            Assert.True(ok, message);
            Assert.True(ActiveConfig.IsPremium);
            Assert.Equal("AI Booster Premium", ActiveConfig.SourceName);
            Assert.Contains("premium-1", ActiveConfig.Content);

            // A paying account is not deleted.
            Assert.Equal("Cancel your Premium subscription before deleting the account.", await Account.DeleteAccountAsync());
            Assert.True(Account.IsSignedIn);
        }
        finally
        {
            // Signing out in finally keeps the shared account from staying signed in for the other
            // tests.
            Account.SignOut();
        }
        Assert.False(Subscription.IsPremium);
        await ActiveConfig.ReloadAsync();
        Assert.False(ActiveConfig.IsPremium);
    }

    [Fact]
    public async Task DeleteAccount_OnTheFreePlan_DeletesAndSignsOut()
    {
        await Backend.SignInAsync(Account);
        Assert.Null(await Account.DeleteAccountAsync());
        Assert.False(Account.IsSignedIn);
        // Deletion drops the backend's tokens for this email. Status is then expected to be null,
        // and a second delete gets a sign-in message the backend itself does not send.
        Assert.Null(await Subscription.GetStatusAsync());
        Assert.Equal("Sign in again before deleting the account.", await Account.DeleteAccountAsync());
    }
}
