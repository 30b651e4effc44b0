using System.Text.Json;
using AiBoosterWinUI.Core;

namespace AiBoosterWinUI.Services;

/// <summary>A subscription URL the user added; the Profiles page binds Id, Name and Url.</summary>
public sealed class CustomProfile
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string Url { get; set; } = "";
    public DateTime? LastFetched { get; set; }
    public long LastSize { get; set; }
}

/// <summary>
/// The user's own profiles and which one is in use (none means the built-in source), kept in
/// %LOCALAPPDATA%\AiBooster\profiles.json. A change that cannot be saved still holds for this run.
/// </summary>
public sealed class ProfileStore
{
    public static ProfileStore Shared { get; } = new();

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private readonly string _file = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AiBooster", "profiles.json");
    private readonly List<CustomProfile> _items = new();

    private sealed record Stored(List<CustomProfile> Items, string? ActiveId);

    public ProfileStore()
    {
        try
        {
            if (File.Exists(_file) && JsonSerializer.Deserialize<Stored>(File.ReadAllText(_file)) is { } stored)
            {
                _items.AddRange(stored.Items ?? new());
                ActiveId = stored.ActiveId;
            }
        }
        catch (Exception ex)
        {
            // An unreadable file starts an empty list; the next save replaces it.
            AppLog.Write($"[warning] Saved profiles could not be read: {ex.Message}");
        }
    }

    public IReadOnlyList<CustomProfile> Items => _items;
    public string? ActiveId { get; private set; }
    public CustomProfile? Active => _items.FirstOrDefault(p => p.Id == ActiveId);

    /// <summary>Why the last save failed; null once one succeeds.</summary>
    public string? StorageError { get; private set; }

    public static bool IsSupportedUrl(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);

    public (CustomProfile profile, string? saveError) Add(string url)
    {
        var profile = new CustomProfile { Name = new Uri(url).Host, Url = url };
        _items.Add(profile);
        return (profile, Save());
    }

    /// <summary>Makes a profile the active source, or the built-in source when id is null.</summary>
    public string? SetActive(string? id)
    {
        ActiveId = id;
        return Save();
    }

    public string? Remove(string id)
    {
        _items.RemoveAll(p => p.Id == id);
        if (ActiveId == id) ActiveId = null;
        return Save();
    }

    public string? RecordFetch(CustomProfile profile, long length)
    {
        profile.LastFetched = DateTime.UtcNow;
        profile.LastSize = length;
        return Save();
    }

    /// <summary>The text at url; throws with a message the page shows when the download fails.</summary>
    public static async Task<string> DownloadAsync(string url)
    {
        using var resp = await Http.GetAsync(url);
        if (!resp.IsSuccessStatusCode)
            throw new HttpRequestException($"the server answered {(int)resp.StatusCode} {resp.ReasonPhrase}");
        var text = await resp.Content.ReadAsStringAsync();
        if (string.IsNullOrWhiteSpace(text)) throw new InvalidDataException("the download was empty");
        return text;
    }

    private string? Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
            // Written beside and moved over, so a failed write leaves the previous list intact.
            var tmp = _file + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(new Stored(_items, ActiveId), Json));
            File.Move(tmp, _file, overwrite: true);
            StorageError = null;
        }
        catch (Exception ex)
        {
            StorageError = $"profiles could not be saved: {ex.Message}";
        }
        return StorageError;
    }
}
