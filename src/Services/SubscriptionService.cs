/*
 * Talks to the backend's subscription and premium-checkout endpoints for the signed-in account,
 * and keeps the latest parsed status in one shared instance. Each request goes through SendAsync,
 * which turns any exception into a body with success false. The Parse methods are therefore where
 * success is decided, and they return null or false for anything not shaped as expected. A
 * checkout runs TryBeginCheckout, CreateCheckoutAsync, OpenInBrowser, then PollUntilPaidAsync with
 * the token handed out at the start. EndCheckout cancels that token, and signing out clears the
 * status and ends any checkout.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Text.Json;

namespace AiBoosterWinUI.Services;

/// <summary>
/// ParseCheckout builds one only when both values are non-empty strings.
/// </summary>
public sealed record PremiumCheckout(string Url, string SessionId);

public sealed class SubscriptionService
{
    /// <summary>
    /// The constructor is private, so every caller shares LastStatus and the checkout state.
    /// </summary>
    public static SubscriptionService Shared { get; } = new SubscriptionService();

    /// <summary>
    /// The 30-second timeout applies to each send; when it expires, SendAsync turns the exception
    /// into a failure body.
    /// </summary>
    private static readonly HttpClient Http = new HttpClient
    {
        Timeout = TimeSpan.FromSeconds(30)
    };

    /// <summary>
    /// The app's backend. AIBOOSTER_BACKEND_URL points it elsewhere, such as the stand-in under
    /// stubs/backend; it is read on each use.
    /// </summary>
    public static string BaseUrl =>
        (Environment.GetEnvironmentVariable("AIBOOSTER_BACKEND_URL") ?? "https://subscriptions.example").TrimEnd('/');

    /// <summary>
    /// Non-null while a checkout is pending; it is read and swapped only under _checkoutGate.
    /// </summary>
    private CancellationTokenSource _checkoutCts;
    private readonly object _checkoutGate = new object();

    /// <summary>
    /// Set only from a successful parse, so a failed fetch leaves the previous value in place.
    /// </summary>
    public SubscriptionStatus LastStatus { get; private set; }

    public void ForgetStatus() => LastStatus = null;

    /// <summary>
    /// An unknown status (null) counts as not premium.
    /// </summary>
    public bool IsPremium => LastStatus?.Active ?? false;

    public bool CheckoutPending
    {
        get
        {
            lock (_checkoutGate)
            {
                return _checkoutCts != null;
            }
        }
    }

    private SubscriptionService()
    {
        // Acts only on sign-out, so the next account inherits neither premium state nor a running
        // poll.
        AccountService.Shared.AuthStateChanged += () =>
        {
            if (!AccountService.Shared.IsSignedIn)
            {
                LastStatus = null;
                EndCheckout();
            }
        };
    }

    /// <summary>
    /// Allows one checkout at a time: if one is pending, it returns false with
    /// CancellationToken.None. The caller that gets true must later call EndCheckout.
    /// </summary>
    public bool TryBeginCheckout(out CancellationToken ct)
    {
        lock (_checkoutGate)
        {
            if (_checkoutCts != null)
            {
                ct = CancellationToken.None;
                return false;
            }
            _checkoutCts = new CancellationTokenSource();
            ct = _checkoutCts.Token;
            return true;
        }
    }

    public void EndCheckout()
    {
        CancellationTokenSource cts;
        // The source is swapped out under the lock and cancelled outside it, so a concurrent
        // second call sees null and returns, and token callbacks don't run while the lock is held.
        lock (_checkoutGate)
        {
            cts = _checkoutCts;
            _checkoutCts = null;
        }
        if (cts == null) return;
        cts.Cancel();
        cts.Dispose();
    }

    public async Task<SubscriptionStatus> GetStatusAsync()
    {
        var token = await AccountService.Shared.GetIdTokenAsync(false);
        // If signed out, the status is cleared; if still signed in but no token came back, the old
        // status is kept. Both cases return null.
        if (token == null)
        {
            if (!AccountService.Shared.IsSignedIn)
            {
                LastStatus = null;
            }
            return null;
        }
        var status = ParseStatus(await SendAsync(HttpMethod.Get, "/subscriptions/status?app=aibooster", token, null));
        if (status != null)
        {
            LastStatus = status;
        }
        return status;
    }

    public async Task<PremiumCheckout> CreateCheckoutAsync()
    {
        var token = await AccountService.Shared.GetIdTokenAsync(false);
        if (token == null) return null;
        return ParseCheckout(await SendAsync(HttpMethod.Post, "/stripe/premium/checkout", token, new { app = "aibooster" }));
    }

    public static bool OpenInBrowser(string url)
    {
        try
        {
            // UseShellExecute makes the shell open the URL with its registered handler; any
            // failure returns false.
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
            return true;
        }
        catch
        {
            return false;
        }
    }

    public async Task<bool> VerifyCheckoutAsync(string sessionId, CancellationToken ct = default)
    {
        var token = await AccountService.Shared.GetIdTokenAsync(false);
        if (token == null) return false;
        return ParseVerifyPaid(await SendAsync(HttpMethod.Post, "/stripe/premium/verify", token, new { sessionId }, ct));
    }

    public async Task<bool> PollUntilPaidAsync(string sessionId, TimeSpan timeout, CancellationToken ct = default)
    {
        // Verifies about every 3 seconds, plus request time. With a 10-second timeout, checks run
        // near 0, 3, 6 and 9 seconds before it returns false.
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline && !ct.IsCancellationRequested)
        {
            if (await VerifyCheckoutAsync(sessionId, ct))
            {
                // A paid answer that arrives after cancellation still reports false, and the
                // status is not refreshed.
                if (ct.IsCancellationRequested) return false;
                // Refreshes LastStatus so IsPremium reflects the purchase; its result is ignored.
                await GetStatusAsync();
                return true;
            }
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(3), ct);
            }
            catch (TaskCanceledException)
            {
                // The delay was cancelled, so the checkout ended; report not paid.
                break;
            }
        }
        return false;
    }

    private static async Task<string> SendAsync(HttpMethod method, string path, string bearerToken, object payload, CancellationToken ct = default)
    {
        try
        {
            using var req = new HttpRequestMessage(method, BaseUrl + path);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);
            if (payload != null)
            {
                // Serializing as object writes the runtime type's properties, for example
                // {"sessionId":"…"}.
                req.Content = new ByteArrayContent(JsonSerializer.SerializeToUtf8Bytes<object>(payload))
                {
                    Headers = { ContentType = new MediaTypeHeaderValue("application/json") }
                };
            }
            using var resp = await Http.SendAsync(req, ct);
            // The body is read whatever the HTTP status is; only the success field decides the
            // outcome.
            return await resp.Content.ReadAsStringAsync(ct);
        }
        catch (Exception ex)
        {
            // Timeouts and cancellation land here too, and every Parse method rejects the result.
            return JsonSerializer.Serialize(new { success = false, error = ex.Message });
        }
    }

    public static SubscriptionStatus ParseStatus(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // {"success":true,"data":{"active":true}} gives active true and tier "free".
            if (!root.TryGetProperty("success", out var success) || success.ValueKind != JsonValueKind.True) return null;
            if (!root.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Object) return null;
            bool active = data.TryGetProperty("active", out var activeEl) && activeEl.ValueKind == JsonValueKind.True;
            string tier = data.TryGetProperty("tier", out var tierEl) && tierEl.ValueKind == JsonValueKind.String
                ? tierEl.GetString() ?? "free"
                : "free";
            return new SubscriptionStatus(active, tier);
        }
        catch
        {
            // Malformed JSON yields null.
            return null;
        }
    }

    public static PremiumCheckout ParseCheckout(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (!root.TryGetProperty("success", out var success) || success.ValueKind != JsonValueKind.True) return null;
            if (!root.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Object) return null;
            string url = data.TryGetProperty("url", out var urlEl) && urlEl.ValueKind == JsonValueKind.String ? urlEl.GetString() : null;
            string sessionId = data.TryGetProperty("sessionId", out var idEl) && idEl.ValueKind == JsonValueKind.String ? idEl.GetString() : null;
            // Both values must be non-empty strings.
            if (string.IsNullOrEmpty(url) || string.IsNullOrEmpty(sessionId)) return null;
            return new PremiumCheckout(url, sessionId);
        }
        catch
        {
            return null;
        }
    }

    public static bool ParseVerifyPaid(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (!root.TryGetProperty("success", out var success) || success.ValueKind != JsonValueKind.True) return false;
            // Only a literal true for paid counts; a missing or string value means not paid.
            return root.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Object
                && data.TryGetProperty("paid", out var paid) && paid.ValueKind == JsonValueKind.True;
        }
        catch
        {
            return false;
        }
    }
}
