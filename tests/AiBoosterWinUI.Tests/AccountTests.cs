/*
 * Drives AccountService against the backend and checks the session it keeps in session.json in the
 * shared app folder. Each new AccountService followed by RestoreAsync stands for a later launch
 * reading that file. ExpireSavedSession back-dates the saved token, which forces the next launch
 * to renew it through /auth/refresh. That route spends the refresh token and issues a new pair, so
 * a renewed id token differs from the old one.
 */
using System.Text.Json;
using AiBoosterWinUI.Services;
using Xunit;

namespace AiBoosterWinUI.Tests;

public class AccountTests
{
    private static string SessionFile => Path.Combine(TestEnvironment.AppFolder, "session.json");

    /// <summary>The next launch's AccountService, reading what this one left on disk.</summary>
    private static async Task<AccountService> NextLaunchAsync()
    {
        var account = new AccountService();
        await account.RestoreAsync();
        return account;
    }

    /// <summary>
    /// Rewrites session.json with ExpiresAt an hour in the past and then applies change. The
    /// with-copy keeps every other saved field, including the refresh token, unless change replaces
    /// it.
    /// </summary>
    private static void ExpireSavedSession(Func<FirebaseSession, FirebaseSession> change)
    {
        var saved = JsonSerializer.Deserialize<FirebaseSession>(File.ReadAllText(SessionFile))!;
        File.WriteAllText(SessionFile, JsonSerializer.Serialize(change(saved with { ExpiresAt = DateTimeOffset.UtcNow.AddHours(-1) })));
    }

    [Fact]
    public async Task SignIn_StaysSignedInAcrossLaunches_RenewsAnExpiredToken_AndSignsOut()
    {
        var account = new AccountService();
        var email = await Backend.SignInAsync(account);
        Assert.True(account.IsSignedIn);
        Assert.Equal(email, account.Email);
        var firstToken = await account.GetIdTokenAsync(false);

        var relaunched = await NextLaunchAsync();
        Assert.Equal(email, relaunched.Email);
        // The token is still inside its hour, so the relaunch is expected to hand back the saved
        // one without renewing it.
        Assert.Equal(firstToken, await relaunched.GetIdTokenAsync(false));

        ExpireSavedSession(s => s);
        var dayLater = await NextLaunchAsync();
        var renewed = await dayLater.GetIdTokenAsync(false);
        Assert.NotNull(renewed);
        Assert.NotEqual(firstToken, renewed);
        // The renewed session is what the launch after that finds.
        Assert.Equal(renewed, await (await NextLaunchAsync()).GetIdTokenAsync(false));

        var changes = 0;
        // The handler is attached after the renewals, so the one change counted is the sign-out
        // itself.
        dayLater.AuthStateChanged += () => changes++;
        dayLater.SignOut();
        Assert.False(dayLater.IsSignedIn);
        Assert.Equal(1, changes);
        Assert.False((await NextLaunchAsync()).IsSignedIn);
    }

    [Fact]
    public async Task SignIn_WithAWrongOrMissingCode_GivesTheMessageToShow()
    {
        var account = new AccountService();
        _ = Backend.Url;
        Assert.True((await account.SendEmailOtpAsync("wrong@example.com")).ok);

        // Seven characters can never match the six-digit code the send route stores, so the reply
        // is that route's refusal text. The blank code that follows is expected to get a message
        // the backend's verify route never sends.
        var (ok, error) = await account.VerifyEmailOtpAsync("wrong@example.com", "000000x");
        Assert.False(ok);
        Assert.Equal("That code is wrong or has expired — send a new one.", error);
        Assert.Equal((false, "Enter your email and the code you received."), await account.VerifyEmailOtpAsync("wrong@example.com", " "));
        Assert.False((await account.SendEmailOtpAsync("not-an-address")).ok);
        Assert.False(account.IsSignedIn);
    }

    [Fact]
    public async Task Renewal_Refused_SignsOut_ButAnUnreachableBackend_KeepsTheSession()
    {
        var url = Backend.Url;
        await Backend.SignInAsync(new AccountService());
        ExpireSavedSession(s => s);
        try
        {
            // Points the app at a free port where nothing listens. Renewal then cannot connect,
            // and the session is expected to survive with no token, unlike the refusal further
            // down.
            Environment.SetEnvironmentVariable("AIBOOSTER_BACKEND_URL", $"http://127.0.0.1:{TestEnvironment.FreePort()}");
            var offline = await NextLaunchAsync();
            Assert.Null(await offline.GetIdTokenAsync(false));
            Assert.True(offline.IsSignedIn);
        }
        finally
        {
            Environment.SetEnvironmentVariable("AIBOOSTER_BACKEND_URL", url);
        }

        // The backend never issued this refresh token, so /auth/refresh answers 401. The test
        // expects a sign-out and session.json gone.
        ExpireSavedSession(s => s with { RefreshToken = "revoked" });
        var refused = await NextLaunchAsync();
        Assert.Null(await refused.GetIdTokenAsync(false));
        Assert.False(refused.IsSignedIn);
        Assert.False(File.Exists(SessionFile));
    }
}
