using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using AiBoosterWinUI.Core;

namespace AiBoosterWinUI.Services;

/// <summary>
/// Sign-in by a one-time code sent by email, against the app's backend. The session is kept under
/// %LOCALAPPDATA%\AiBooster so the user stays signed in across launches.
/// </summary>
public sealed class AccountService
{
    public static AccountService Shared { get; } = new();

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private static readonly string SessionFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AiBooster", "session.json");

    // One renewal at a time, so two callers with an expired token don't both spend the refresh token.
    private readonly SemaphoreSlim _refreshGate = new(1, 1);
    private FirebaseSession? _session;
    private bool _restored;

    /// <summary>Raised after a sign-in, a restored session and a sign-out.</summary>
    public event Action? AuthStateChanged;

    public bool IsSignedIn => _session != null;
    public string? Email => _session?.Email;

    /// <summary>Brings back the session saved by an earlier launch; later calls do nothing.</summary>
    public async Task RestoreAsync()
    {
        // Once per process: reading the file again would undo a sign-in or sign-out made since.
        if (_restored) return;
        _restored = true;
        try
        {
            if (!File.Exists(SessionFile)) return;
            var saved = JsonSerializer.Deserialize<FirebaseSession>(await File.ReadAllTextAsync(SessionFile));
            if (saved is not { RefreshToken.Length: > 0 }) return;
            _session = saved;
        }
        catch (Exception ex)
        {
            AppLog.Write($"[warning] The saved sign-in could not be read: {ex.Message}");
            return;
        }
        AuthStateChanged?.Invoke();
    }

    /// <summary>
    /// The ID token for backend calls, renewed first when it has expired or forceRefresh is set.
    /// Null when signed out, when the renewal was refused (the user is then signed out), or when it
    /// failed for now (the user stays signed in).
    /// </summary>
    public async Task<string?> GetIdTokenAsync(bool forceRefresh)
    {
        await _refreshGate.WaitAsync();
        try
        {
            var session = _session;
            if (session == null) return null;
            if (!forceRefresh && !session.IsExpired) return session.IdToken;

            var result = await RefreshAsync(session);
            switch (result.Outcome)
            {
                case FirebaseAuthOutcome.Success when result.Session is { } renewed:
                    _session = renewed;
                    Save(renewed);
                    return renewed.IdToken;
                case FirebaseAuthOutcome.Refused:
                    AppLog.Write("[warning] The backend refused the saved sign-in; signing out.");
                    SignOut();
                    return null;
                default:
                    return null;
            }
        }
        finally { _refreshGate.Release(); }
    }

    public async Task<(bool ok, string? error)> SendEmailOtpAsync(string email)
    {
        var (_, _, error) = await SendAsync(HttpMethod.Post, "/auth/email/send", new { email });
        return (error == null, error);
    }

    public async Task<(bool ok, string? error)> VerifyEmailOtpAsync(string email, string code)
    {
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(code))
            return (false, "Enter your email and the code you received.");
        var (_, data, error) = await SendAsync(HttpMethod.Post, "/auth/email/verify", new { email, code });
        if (error != null) return (false, error);
        var session = data is { } d ? ReadSession(d, email) : null;
        if (session == null) return (false, "The server did not return a session — try again.");

        _session = session;
        _restored = true;
        Save(session);
        AuthStateChanged?.Invoke();
        return (true, null);
    }

    public void SignOut()
    {
        _session = null;
        try { File.Delete(SessionFile); }
        catch (Exception ex) { AppLog.Write($"[warning] The saved sign-in could not be removed: {ex.Message}"); }
        AuthStateChanged?.Invoke();
    }

    /// <summary>Deletes the account on the backend and signs out; null when done, else why it was refused.</summary>
    public async Task<string?> DeleteAccountAsync()
    {
        var token = await GetIdTokenAsync(false);
        if (token == null) return "Sign in again before deleting the account.";
        var (_, _, error) = await SendAsync(HttpMethod.Delete, "/account", null, token);
        if (error != null) return error;
        SignOut();
        return null;
    }

    private static async Task<FirebaseRefreshResult> RefreshAsync(FirebaseSession session)
    {
        var (status, data, _) = await SendAsync(HttpMethod.Post, "/auth/refresh", new { refreshToken = session.RefreshToken });
        if (data is { } d && ReadSession(d, session.Email) is { } renewed)
            return new FirebaseRefreshResult(renewed, FirebaseAuthOutcome.Success);
        // Only these answers speak about the token itself; no answer, a server error or a rate limit may pass.
        return new FirebaseRefreshResult(null,
            status is 400 or 401 or 403 ? FirebaseAuthOutcome.Refused : FirebaseAuthOutcome.TransientFailure);
    }

    private static FirebaseSession? ReadSession(JsonElement data, string email)
    {
        if (data.ValueKind != JsonValueKind.Object) return null;
        string? Text(string name) => data.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String ? el.GetString() : null;
        var idToken = Text("idToken");
        var refreshToken = Text("refreshToken");
        if (string.IsNullOrEmpty(idToken) || string.IsNullOrEmpty(refreshToken)) return null;
        var seconds = data.TryGetProperty("expiresIn", out var exp) && exp.TryGetInt32(out var s) ? s : 3600;
        return new FirebaseSession(idToken, refreshToken, Text("email") ?? email, DateTimeOffset.UtcNow.AddSeconds(seconds));
    }

    private static void Save(FirebaseSession session)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SessionFile)!);
            File.WriteAllText(SessionFile, JsonSerializer.Serialize(session));
        }
        catch (Exception ex)
        {
            // Still signed in for this run; only the next launch asks again.
            AppLog.Write($"[warning] The sign-in could not be saved: {ex.Message}");
        }
    }

    /// <summary>
    /// Calls the backend, which answers {success, data} or {success: false, error}. The status is 0
    /// when no answer came; error is null on success and otherwise a message for the user.
    /// </summary>
    private static async Task<(int status, JsonElement? data, string? error)> SendAsync(
        HttpMethod method, string path, object? payload, string? bearerToken = null)
    {
        int status = 0;
        try
        {
            using var req = new HttpRequestMessage(method, SubscriptionService.BaseUrl + path);
            if (bearerToken != null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);
            if (payload != null) req.Content = JsonContent.Create(payload);
            using var resp = await Http.SendAsync(req);
            status = (int)resp.StatusCode;
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            var root = doc.RootElement;
            if (root.TryGetProperty("success", out var ok) && ok.ValueKind == JsonValueKind.True)
                return (status, root.TryGetProperty("data", out var data) ? data.Clone() : null, null);
            var error = root.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null;
            return (status, null, error ?? $"The server refused the request ({status}).");
        }
        catch (Exception ex)
        {
            return (status, null, "Could not reach the server: " + ex.Message);
        }
    }
}
