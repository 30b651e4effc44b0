using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace AiBoosterWinUI.Core;

/// <summary>A Selector group as reported by the Clash-compatible API.</summary>
public sealed record ClashSelector(string Name, string Now, IReadOnlyList<string> Members);

/// <summary>
/// Minimal client for sing-box's Clash-compatible external-controller API.
/// Loopback only, Bearer-authenticated. Deliberately small — only what the UI uses.
/// </summary>
public sealed class ClashApiClient
{
    /// <summary>
    /// Proxy use is off so these loopback calls are not routed through the system proxy, which
    /// SystemProxyManager may point at the local mixed port.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler { UseProxy = false })
    {
        // A stalled controller must not hang the UI forever.
        Timeout = TimeSpan.FromSeconds(5),
    };

    private readonly string _baseUrl;
    private readonly string _secret;

    public ClashApiClient(int port, string secret)
    {
        _baseUrl = $"http://127.0.0.1:{port}";
        _secret = secret;
    }

    /// <summary>
    /// A new message per call is needed because an HttpRequestMessage cannot be sent twice; an
    /// empty or null secret sends no Authorization header.
    /// </summary>
    private HttpRequestMessage Request(HttpMethod method, string path)
    {
        var request = new HttpRequestMessage(method, _baseUrl + path);
        if (!string.IsNullOrEmpty(_secret))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _secret);
        return request;
    }

    /// <summary>All Selector groups on the proxies endpoint, with their member lists and current pick.</summary>
    public async Task<IReadOnlyList<ClashSelector>> GetSelectorsAsync(CancellationToken ct = default)
    {
        var body = await GetAsync("/proxies", ct);
        if (body is null) return Array.Empty<ClashSelector>();
        var list = new List<ClashSelector>();
        try
        {
            using var doc = JsonDocument.Parse(body);
            // A reply without an object-valued "proxies" yields an empty list, not an error.
            if (!doc.RootElement.TryGetProperty("proxies", out var proxies) ||
                proxies.ValueKind != JsonValueKind.Object)
                return list;
            foreach (var prop in proxies.EnumerateObject())
            {
                var entry = prop.Value;
                if (entry.ValueKind != JsonValueKind.Object) continue;
                // Only entries whose type is "Selector", in any letter case, are kept; every other
                // entry is skipped.
                if (!entry.TryGetProperty("type", out var type) || type.ValueKind != JsonValueKind.String ||
                    !string.Equals(type.GetString(), "Selector", StringComparison.OrdinalIgnoreCase))
                    continue;
                if (!entry.TryGetProperty("all", out var all) || all.ValueKind != JsonValueKind.Array) continue;
                var members = new List<string>();
                // Non-string and empty members are dropped, so ["a", "", 3] becomes ["a"].
                foreach (var m in all.EnumerateArray())
                    if (m.ValueKind == JsonValueKind.String && m.GetString() is { Length: > 0 } s) members.Add(s);
                // A missing or non-string "now" becomes "", so Now is never null.
                var now = entry.TryGetProperty("now", out var nowEl) && nowEl.ValueKind == JsonValueKind.String
                    ? nowEl.GetString() ?? "" : "";
                // The group name is the property key under "proxies", not a field inside the
                // entry.
                list.Add(new ClashSelector(prop.Name, now, members));
            }
        }
        catch (JsonException) { return Array.Empty<ClashSelector>(); }
        return list;
    }

    /// <summary>PUT /proxies/{group} {"name": node}.</summary>
    public async Task<bool> SelectAsync(string group, string node, CancellationToken ct = default)
    {
        try
        {
            // The group name is escaped, so "my group" is sent as /proxies/my%20group.
            using var request = Request(HttpMethod.Put, "/proxies/" + Uri.EscapeDataString(group));
            // The anonymous object serializes to {"name":"<node>"}.
            request.Content = new StringContent(JsonSerializer.Serialize(new { name = node }), Encoding.UTF8, "application/json");
            using var resp = await Http.SendAsync(request, ct);
            return resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    /// <summary>
    /// Upload/download totals reported by the controller, or <c>null</c> when it is
    /// unreachable or its reply cannot be read.
    /// </summary>
    public async Task<(long Upload, long Download)?> GetTrafficTotalsAsync(CancellationToken ct = default)
    {
        var body = await GetAsync("/connections", ct);
        if (body is null) return null;
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            // A missing or non-integer total counts as 0, so a reply holding only uploadTotal 1024
            // gives (1024, 0).
            long upload = root.TryGetProperty("uploadTotal", out var u) && u.TryGetInt64(out var uv) ? uv : 0;
            long download = root.TryGetProperty("downloadTotal", out var d) && d.TryGetInt64(out var dv) ? dv : 0;
            return (upload, download);
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// DELETE /connections — closes every open connection the controller knows about.
    /// Returns false if the controller is unreachable or rejects the request.
    /// </summary>
    public async Task<bool> ResetConnectionsAsync(CancellationToken ct = default)
    {
        try
        {
            using var request = Request(HttpMethod.Delete, "/connections");
            using var resp = await Http.SendAsync(request, ct);
            return resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    private async Task<string?> GetAsync(string path, CancellationToken ct)
    {
        try
        {
            using var request = Request(HttpMethod.Get, path);
            using var resp = await Http.SendAsync(request, ct);
            // A non-success status returns null, the same as an unreachable controller, so callers
            // cannot tell the two apart.
            if (!resp.IsSuccessStatusCode) return null;
            return await resp.Content.ReadAsStringAsync(ct);
        }
        catch { return null; }
    }
}
