/*
 * The page shows the shared ProfileStore's subscription profiles and lets the user add, switch,
 * delete and refresh them. After a switch it reloads the active configuration through
 * ActiveConfig. Every handler that changes the store calls RenderProfiles, so the built-in row,
 * the custom list and the storage banner match the new state, then reports the outcome through
 * ShowInfo. A save error from the store does not undo an action: the change stays in memory and
 * the message says it was not saved. TryBeginWork sets _busy before network work, and each caller
 * clears it in a finally block.
 */
using AiBoosterWinUI.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace AiBoosterWinUI.Pages;

public sealed partial class ProfilesPage : Page
{
    private readonly ProfileStore _store = ProfileStore.Shared;

    // one network job at a time, so two buttons can't race the same file
    private bool _busy;

    public ProfilesPage()
    {
        InitializeComponent();
        // render again whenever this instance shows
        Loaded += (_, _) => RenderProfiles();
    }

    /// <summary>
    /// Only reads the store and the premium state into the controls and mutates nothing, so every
    /// handler can call it after a change. The built-in Refresh button is enabled only while no
    /// custom profile is active, because ReloadActiveAsync reloads whatever is active.
    /// </summary>
    private void RenderProfiles()
    {
        var custom = _store.Active;
        var premium = ActiveConfig.IsPremium || SubscriptionService.Shared.IsPremium;

        // The built-in source is a group, not a profile: Premium when the active
        // config says so or the subscription validated, Free otherwise. It is only
        // marked active when no profile of the user's own is.
        ProfileTitleText.Text = premium ? "AI Booster Premium" : "AI Booster Free";
        ProfileSourceText.Text = premium
            ? "Premium config — active subscription"
            : "Free tier config — upgrade in Settings";
        SubStatusText.Text = premium ? "Premium" : "Free";
        BuiltInActiveText.Text = custom is null ? "In use" : "Not in use";
        UseBuiltInButton.Visibility = custom is null ? Visibility.Collapsed : Visibility.Visible;
        RefreshProfileButton.IsEnabled = custom is null;

        // drop the old list before handing over a fresh copy
        CustomProfileList.ItemsSource = null;
        CustomProfileList.ItemsSource = _store.Items.ToList();

        // Keep showing why the store won't save.
        var storageError = _store.StorageError;
        StorageInfoBar.Message = storageError ?? string.Empty;
        StorageInfoBar.IsOpen = storageError != null;
    }

    /// <summary>
    /// Always opens ProfileInfoBar and overwrites any earlier message. StorageInfoBar is separate
    /// and only RenderProfiles sets it.
    /// </summary>
    private void ShowInfo(string message, InfoBarSeverity severity)
    {
        ProfileInfoBar.Message = message;
        ProfileInfoBar.Severity = severity;
        ProfileInfoBar.IsOpen = true;
    }

    private async void AddProfileButton_Click(object sender, RoutedEventArgs e)
    {
        var box = new TextBox { PlaceholderText = "https://example.com/subscription", AcceptsReturn = false, Width = 400 };
        var dialog = new ContentDialog
        {
            Title = "Add Profile",
            Content = box,
            PrimaryButtonText = "Add",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = XamlRoot
        };
        // Cancel or closing the dialog leaves the store untouched.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
            return;

        // A null Text becomes empty, and trimming lets a URL padded with spaces pass the check.
        var url = (box.Text ?? "").Trim();
        if (!ProfileStore.IsSupportedUrl(url))
        {
            ShowInfo("That is not an http(s) subscription URL.", InfoBarSeverity.Warning);
            return;
        }

        var (profile, saveError) = _store.Add(url);
        // The ?? operator means SetActive runs only when Add saved. If Add failed, its error
        // becomes switchError and the previously active profile stays active.
        var switchError = saveError ?? _store.SetActive(profile.Id);
        RenderProfiles();
        await ReloadActiveAsync(switchError is null
            ? $"Added {profile.Name}"
            : $"Added {profile.Name} for this session only (not saved — see above)");
    }

    private async void UseCustomProfile_Click(object sender, RoutedEventArgs e)
    {
        // Each row's button carries the profile id in Tag. A sender without a string Tag is
        // ignored.
        if (sender is not FrameworkElement { Tag: string id }) return;
        var saveError = _store.SetActive(id);
        RenderProfiles();
        await ReloadActiveAsync(saveError is null
            ? "Switched profile"
            : "Switched profile (not saved — see above)");
    }

    private async void UseBuiltInButton_Click(object sender, RoutedEventArgs e)
    {
        // A null id selects the built-in source.
        var saveError = _store.SetActive(null);
        RenderProfiles();
        await ReloadActiveAsync(saveError is null
            ? "Switched to the built-in source"
            : "Switched to the built-in source (not saved — see above)");
    }

    private void DeleteCustomProfile_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: string id }) return;
        // Captured before Remove, so the check uses the active id as it was before the deletion.
        var wasActive = _store.ActiveId == id;
        var saveError = _store.Remove(id);
        RenderProfiles();
        if (saveError != null)
        {
            // This handler does not reload, so after clearing ActiveConfig it only tells the user
            // to open Home.
            if (wasActive) ActiveConfig.Clear();
            ShowInfo("Profile removed for this session only — " + saveError, InfoBarSeverity.Error);
        }
        else if (wasActive)
        {
            ActiveConfig.Clear();
            ShowInfo("Profile removed — the built-in source is back in use. Open Home to load it.", InfoBarSeverity.Informational);
        }
        else
        {
            ShowInfo("Profile removed.", InfoBarSeverity.Informational);
        }
    }

    private async void RefreshProfile_Click(object sender, RoutedEventArgs e) =>
        // the built-in group row only exists while no profile is active
        await ReloadActiveAsync("Refreshed");

    private async void RefreshCustomProfile_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: string id }) return;
        // An id no longer in the store, for example from a stale row, is ignored silently.
        var profile = _store.Items.FirstOrDefault(p => p.Id == id);
        if (profile is null) return;

        // the active profile is the cached source — reload it instead
        if (id == _store.ActiveId)
        {
            await ReloadActiveAsync($"Refreshed {profile.Name}");
            return;
        }
        // Claimed only after the active-profile branch, because ReloadActiveAsync claims _busy
        // itself and would refuse if this handler already held it.
        if (!TryBeginWork()) return;
        try
        {
            ShowInfo($"Refreshing {profile.Name}…", InfoBarSeverity.Informational);
            // Only the downloaded text's Length is used, to record the fetch. The content itself
            // is not kept here.
            var text = await ProfileStore.DownloadAsync(profile.Url);
            var recordError = _store.RecordFetch(profile, text.Length);
            RenderProfiles();
            ShowInfo(recordError is null
                ? $"{profile.Name} refreshed ({text.Length} bytes)"
                : $"{profile.Name} refreshed ({text.Length} bytes), but {recordError}",
                recordError is null ? InfoBarSeverity.Success : InfoBarSeverity.Warning);
        }
        catch (Exception ex)
        {
            ShowInfo($"{profile.Name} failed: {ex.Message}", InfoBarSeverity.Error);
        }
        finally { _busy = false; }
    }

    private async void UpdateAllButton_Click(object sender, RoutedEventArgs e)
    {
        // There is no catch here, so an exception from ActiveConfig.ReloadAsync propagates after
        // finally clears _busy.
        if (!TryBeginWork()) return;
        try
        {
            ShowInfo("Updating…", InfoBarSeverity.Informational);
            // The active profile (or the built-in source) lands in the cache.
            var (activeOk, activeMessage) = await ActiveConfig.ReloadAsync();
            var failures = new List<string>();
            if (!activeOk) failures.Add(activeMessage);
            int updated = 0;
            // Iterates a ToList copy, so store changes made by RecordFetch don't disturb the loop.
            foreach (var profile in _store.Items.ToList())
            {
                // The active profile was already reloaded above — don't download it twice.
                if (profile.Id == _store.ActiveId)
                {
                    // The active profile counts as updated only if the reload succeeded. Its
                    // failure was already added once above. Example: three profiles, active reload
                    // ok, one download throws → "2 updated, 1 failed — name: message". With the
                    // built-in source active, that reload is not counted in updated.
                    if (activeOk) updated++;
                    continue;
                }
                try
                {
                    var text = await ProfileStore.DownloadAsync(profile.Url);
                    // The returned save error is ignored here. StorageError is read once after the
                    // loop instead.
                    _store.RecordFetch(profile, text.Length);
                    updated++;
                }
                catch (Exception ex)
                {
                    failures.Add($"{profile.Name}: {ex.Message}");
                }
            }
            RenderProfiles();
            // Saving the refreshed "last fetched" times can fail; say so in the result.
            var recordError = _store.StorageError;
            if (failures.Count == 0)
            {
                ShowInfo(recordError is null
                    ? $"{activeMessage}. {updated} profile(s) updated."
                    : $"{activeMessage}. {updated} profile(s) updated, but {recordError}",
                    recordError is null ? InfoBarSeverity.Success : InfoBarSeverity.Warning);
            }
            else
            {
                ShowInfo($"{updated} updated, {failures.Count} failed — " + string.Join("; ", failures),
                    InfoBarSeverity.Error);
            }
        }
        finally { _busy = false; }
    }

    /// <summary>
    /// The check and the set have no await between them, so a second handler running on the UI
    /// thread sees _busy already true. On refusal it shows a warning and returns false.
    /// </summary>
    private bool TryBeginWork()
    {
        if (_busy) { ShowInfo("Another update is still running.", InfoBarSeverity.Warning); return false; }
        _busy = true;
        return true;
    }

    /// <summary>
    /// Callers change the store before calling this. If another job holds _busy, that change stays
    /// but no reload happens.
    /// </summary>
    private async Task ReloadActiveAsync(string prefix)
    {
        if (!TryBeginWork()) return;
        try
        {
            ShowInfo($"{prefix} — loading…", InfoBarSeverity.Informational);
            var (ok, message) = await ActiveConfig.ReloadAsync();
            RenderProfiles();
            // No green banner while the store can't save.
            var severity = !ok ? InfoBarSeverity.Error
                : _store.StorageError != null ? InfoBarSeverity.Warning
                : InfoBarSeverity.Success;
            ShowInfo($"{prefix} — {message}", severity);
        }
        finally { _busy = false; }
    }
}

/// <summary>
/// Only Delay raises PropertyChanged, so bound UI picks up later changes to Delay but not to the
/// other properties.
/// </summary>
public class ProxyItem : System.ComponentModel.INotifyPropertyChanged
{
    public string Name { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public string Server { get; set; } = string.Empty;
    public int ServerPort { get; set; }

    private string _delay = "—";
    public string Delay
    {
        get => _delay;
        // Raises the event only when the value actually changes.
        set { if (_delay != value) { _delay = value; PropertyChanged?.Invoke(this, new(nameof(Delay))); } }
    }
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Name "A" with Type "vmess" gives "A (vmess)"; with an empty Type it gives "A".
    /// </summary>
    public override string ToString() => string.IsNullOrEmpty(Type) ? Name : $"{Name} ({Type})";
}
