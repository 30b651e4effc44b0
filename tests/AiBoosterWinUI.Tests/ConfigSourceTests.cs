/*
 * Checks how ActiveConfig.ReloadAsync chooses its source: the backend's free config when no
 * profile is active, the active profile of the shared ProfileStore otherwise, and the built-in
 * source again once the profile is cleared. Every profile a test adds is removed in finally,
 * because the store saves to profiles.json, which the other tests read.
 */
using AiBoosterWinUI.Services;
using Xunit;

namespace AiBoosterWinUI.Tests;

public class ConfigSourceTests
{
    private static readonly ProfileStore Store = ProfileStore.Shared;

    [Fact]
    public async Task Reload_LoadsTheFreeConfig_ThenTheActiveProfile_ThenTheBuiltInSourceAgain()
    {
        var url = Backend.Url;
        var progress = new List<string>();
        var (ok, message) = await ActiveConfig.ReloadAsync(progress.Add);
        Assert.True(ok, message);
        Assert.Equal("Not signed in · Free config", message);
        Assert.Equal("AI Booster Free", ActiveConfig.SourceName);
        Assert.False(ActiveConfig.IsPremium);
        // The free config lists two nodes, free-1 and free-2, as quoted tags in the config JSON.
        Assert.Contains("\"free-2\"", ActiveConfig.Content);
        Assert.Contains("Downloading free config...", progress);

        var (profile, saveError) = Store.Add(url + "/configs/free?custom=1");
        Assert.Null(saveError);
        try
        {
            Assert.Null(Store.SetActive(profile.Id));
            (ok, message) = await ActiveConfig.ReloadAsync();
            Assert.True(ok, message);
            Assert.Equal("127.0.0.1", ActiveConfig.SourceName);
            // LastSize is expected to equal the loaded text's length, which shows the reload
            // recorded the fetch on the active profile.
            Assert.Equal(ActiveConfig.Content.Length, Store.Active!.LastSize);

            Store.SetActive(null);
            await ActiveConfig.ReloadAsync();
            Assert.Equal("AI Booster Free", ActiveConfig.SourceName);
        }
        finally
        {
            Store.Remove(profile.Id);
        }
    }

    [Fact]
    public async Task Reload_OfAProfileThatFailsToDownload_SaysWhy_AndKeepsTheLoadedConfig()
    {
        await ActiveConfig.ReloadAsync();
        var loaded = ActiveConfig.Content;
        // Premium without a sign-in is refused by the backend.
        var (profile, _) = Store.Add(Backend.Url + "/configs/premium");
        try
        {
            Store.SetActive(profile.Id);
            var (ok, message) = await ActiveConfig.ReloadAsync();
            Assert.False(ok);
            // DownloadAsync turns a failed status into "the server answered 403 Forbidden", and
            // the page shows that message.
            Assert.Contains("403", message);
            Assert.Equal(loaded, ActiveConfig.Content);
        }
        finally
        {
            Store.Remove(profile.Id);
        }
    }

    [Fact]
    public void Profiles_AreSavedAndBackOnTheNextLaunch_AndRemovingTheActiveOneBringsBackTheBuiltInSource()
    {
        // Only absolute http and https URLs pass. A scheme-less string fails to parse as absolute,
        // and ftp is refused by its scheme.
        Assert.False(ProfileStore.IsSupportedUrl("ftp://example.com/sub"));
        Assert.False(ProfileStore.IsSupportedUrl("example.com/sub"));
        Assert.True(ProfileStore.IsSupportedUrl("https://example.com/sub"));

        // Each new ProfileStore reads profiles.json in its constructor, like a fresh launch, and
        // keeps items in the order they were added.
        var store = new ProfileStore();
        var (first, _) = store.Add("https://one.example/sub");
        var (second, _) = store.Add("http://two.example/sub");
        Assert.Equal("one.example", first.Name);
        store.SetActive(second.Id);

        var relaunched = new ProfileStore();
        Assert.Equal(new[] { first.Url, second.Url }, relaunched.Items.Select(p => p.Url));
        Assert.Equal(second.Id, relaunched.Active?.Id);

        Assert.Null(relaunched.Remove(second.Id));
        // Removing the active profile also clears ActiveId, which puts the built-in source back.
        Assert.Null(relaunched.ActiveId);
        relaunched.Remove(first.Id);
        Assert.Empty(new ProfileStore().Items);
    }

    [Fact]
    public void Profiles_ThatCannotBeSaved_SayWhy_AndHoldForTheSession()
    {
        var file = Path.Combine(TestEnvironment.AppFolder, "profiles.json");
        var store = new ProfileStore();
        // A folder where the file should be: no write can replace it.
        File.Delete(file);
        Directory.CreateDirectory(file);
        try
        {
            var (profile, saveError) = store.Add("https://blocked.example/sub");
            Assert.NotNull(saveError);
            Assert.Equal(saveError, store.StorageError);
            Assert.NotNull(store.SetActive(profile.Id));
            // The add and the activation hold in memory even though neither could be saved.
            Assert.Equal(profile, store.Active);
        }
        finally
        {
            Directory.Delete(file);
        }
        // With the folder gone, the temp file can be moved into place, so this save succeeds and
        // clears StorageError.
        Assert.Null(store.Remove(store.Active!.Id));
        Assert.Null(store.StorageError);
    }
}
