using System.Net.Http.Headers;

namespace AiBoosterWinUI.Services;

/// <summary>
/// The sing-box config the next connection runs: the active custom profile's download, or else the
/// built-in config from the backend, premium for an active subscription and free otherwise.
/// </summary>
public static class ActiveConfig
{
    /// <summary>
    /// One client for every backend download. A request that hangs ends after 30 seconds, and the
    /// catch below turns that into a failure message.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    public static string Content { get; private set; } = "";
    public static bool HasContent => Content.Length > 0;
    public static string SourceName { get; private set; } = "";
    public static bool IsPremium { get; private set; }

    public static void Clear()
    {
        Content = "";
        SourceName = "";
        IsPremium = false;
    }

    /// <summary>
    /// Loads the active source again. On success message is the account or profile line Home
    /// shows; on failure it says what failed and the config loaded before stays.
    /// </summary>
    public static async Task<(bool ok, string message)> ReloadAsync(Action<string>? progress = null)
    {
        var store = ProfileStore.Shared;
        // An active custom profile wins outright. The account and subscription are not checked,
        // and the result is never premium.
        if (store.Active is { } profile)
        {
            progress?.Invoke($"Downloading {profile.Name}…");
            string text;
            try { text = await ProfileStore.DownloadAsync(profile.Url); }
            catch (Exception ex) { return (false, $"{profile.Name} could not be loaded: {ex.Message}"); }
            // The fetch is recorded before the content is applied. A save error does not fail the
            // load: the download is still used, and the error goes into the message.
            var saveError = store.RecordFetch(profile, text.Length);
            Set(text, profile.Name, premium: false);
            return (true, saveError is null
                ? $"Custom profile · {text.Length} bytes"
                : $"Custom profile · {text.Length} bytes, but {saveError}");
        }

        progress?.Invoke("Checking account...");
        var account = AccountService.Shared;
        await account.RestoreAsync();
        string? token = null;
        if (account.IsSignedIn)
        {
            progress?.Invoke("Checking subscription...");
            await SubscriptionService.Shared.GetStatusAsync();
            // The premium config is requested only when a token comes back. If the token is null,
            // for example because renewal failed, the free config loads instead of the reload
            // failing.
            if (SubscriptionService.Shared.IsPremium) token = await account.GetIdTokenAsync(false);
        }

        var premium = token != null;
        progress?.Invoke(premium ? "Downloading premium config..." : "Downloading free config...");
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get,
                SubscriptionService.BaseUrl + (premium ? "/configs/premium" : "/configs/free"));
            if (token != null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var resp = await Http.SendAsync(req);
            // Set runs only after a success status and a full read, so every failure path leaves
            // the previous Content in place.
            if (!resp.IsSuccessStatusCode)
                return (false, $"The {(premium ? "premium" : "free")} config could not be loaded (the server answered {(int)resp.StatusCode}).");
            Set(await resp.Content.ReadAsStringAsync(), premium ? "AI Booster Premium" : "AI Booster Free", premium);
        }
        catch (Exception ex)
        {
            return (false, "The config could not be loaded: " + ex.Message);
        }
        // The line depends on the sign-in state alone. A signed-in user without premium sees "Free
        // plan".
        return (true, account.IsSignedIn
            ? $"{account.Email} · {(premium ? "Premium" : "Free plan")}"
            : "Not signed in · Free config");
    }

    private static void Set(string content, string sourceName, bool premium)
    {
        Content = content;
        SourceName = sourceName;
        IsPremium = premium;
    }
}
