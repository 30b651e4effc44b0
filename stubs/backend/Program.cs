// Stand-in for the app's backend, a sign-in and billing service that is not rebuilt here. It keeps
// everything in memory and serves what the app calls: sign-in by a code sent by email (it can send no
// mail, so it prints the code it would have sent), token renewal, account deletion, the subscription
// status, checkout and its check, the built-in free and premium configs, and an ip-api.com style /json
// lookup of the caller's address. Billing answers unpaid: only a test's own call to
// POST /test/checkouts/{id}/paid marks a checkout paid.
// Start: dotnet run --project stubs/backend -- --urls http://127.0.0.1:5080
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

var app = WebApplication.CreateBuilder(args).Build();
var codes = new ConcurrentDictionary<string, string>();                          // email -> code sent
var idTokens = new ConcurrentDictionary<string, (string Email, DateTimeOffset Expires)>();
var refreshTokens = new ConcurrentDictionary<string, string>();                  // token -> email
var subscribers = new ConcurrentDictionary<string, bool>();                      // emails with an active plan
var checkouts = new ConcurrentDictionary<string, (string Email, bool Paid)>();   // session id -> checkout

IResult Ok(object? data = null) => Results.Json(new { success = true, data });
IResult Fail(int status, string error) => Results.Json(new { success = false, error }, statusCode: status);
string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

string? UserOf(HttpRequest req)
{
    var auth = req.Headers.Authorization.ToString();
    return auth.StartsWith("Bearer ") && idTokens.TryGetValue(auth[7..], out var token) && token.Expires > DateTimeOffset.UtcNow
        ? token.Email : null;
}

object Issue(string email)
{
    var idToken = NewToken();
    var refreshToken = NewToken();
    idTokens[idToken] = (email, DateTimeOffset.UtcNow.AddHours(1));
    refreshTokens[refreshToken] = email;
    return new { idToken, refreshToken, expiresIn = 3600, email };
}

app.MapPost("/auth/email/send", (Body body) =>
{
    if (body.Email is not { } email || !email.Contains('@')) return Fail(400, "Enter a valid email address.");
    var code = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
    codes[email.ToLowerInvariant()] = code;
    Console.WriteLine($"Sign-in code for {email}: {code}");
    return Ok();
});

app.MapPost("/auth/email/verify", (Body body) =>
{
    var email = body.Email?.ToLowerInvariant() ?? "";
    if (!codes.TryGetValue(email, out var code) || code != body.Code)
        return Fail(400, "That code is wrong or has expired — send a new one.");
    codes.TryRemove(email, out _);
    return Ok(Issue(email));
});

// A refresh token is spent by its use; a spent or unknown one is refused.
app.MapPost("/auth/refresh", (Body body) =>
    body.RefreshToken is { } token && refreshTokens.TryRemove(token, out var email)
        ? Ok(Issue(email)) : Fail(401, "The session has ended — sign in again."));

app.MapDelete("/account", (HttpRequest req) =>
{
    if (UserOf(req) is not { } email) return Fail(401, "Sign in again.");
    if (subscribers.ContainsKey(email)) return Fail(409, "Cancel your Premium subscription before deleting the account.");
    foreach (var (token, owner) in refreshTokens) if (owner == email) refreshTokens.TryRemove(token, out _);
    foreach (var (token, owner) in idTokens) if (owner.Email == email) idTokens.TryRemove(token, out _);
    return Ok();
});

app.MapGet("/subscriptions/status", (HttpRequest req) => UserOf(req) is { } email
    ? Ok(new { active = subscribers.ContainsKey(email), tier = subscribers.ContainsKey(email) ? "premium" : "free" })
    : Fail(401, "Sign in again."));

app.MapPost("/stripe/premium/checkout", (HttpRequest req) =>
{
    if (UserOf(req) is not { } email) return Fail(401, "Sign in again.");
    var id = "cs_" + NewToken();
    checkouts[id] = (email, false);
    return Ok(new { url = $"{req.Scheme}://{req.Host}/checkout/{id}", sessionId = id });
});

// The page the checkout URL opens in the browser.
app.MapGet("/checkout/{id}", (string id) => Results.Text($"Checkout {id}: this stand-in takes no payment."));

app.MapPost("/stripe/premium/verify", (HttpRequest req, Body body) =>
{
    if (UserOf(req) is not { } email) return Fail(401, "Sign in again.");
    if (body.SessionId is null || !checkouts.TryGetValue(body.SessionId, out var checkout) || checkout.Email != email)
        return Fail(404, "No such checkout.");
    if (checkout.Paid) subscribers[email] = true;
    return Ok(new { paid = checkout.Paid });
});

app.MapPost("/test/checkouts/{id}/paid", (string id) =>
    checkouts.TryGetValue(id, out var checkout) && checkouts.TryUpdate(id, (checkout.Email, true), checkout)
        ? Ok() : Fail(404, "No such checkout."));

app.MapGet("/configs/free", (HttpRequest req) => Config(req, "free", 2));
app.MapGet("/configs/premium", (HttpRequest req) => UserOf(req) is { } email && subscribers.ContainsKey(email)
    ? Config(req, "premium", 3) : Fail(403, "Premium needs an active subscription."));

app.MapGet("/json", (HttpContext context) =>
    Results.Json(new { status = "success", country = "Loopback", query = context.Connection.RemoteIpAddress?.ToString() }));

app.Run();

// A selector over the tier's nodes. Each node points at this server itself, so a delay test meets a live port.
static IResult Config(HttpRequest req, string tier, int count)
{
    var nodes = Enumerable.Range(1, count).Select(i => $"{tier}-{i}").ToArray();
    var outbounds = new JsonArray(new JsonObject
    {
        ["type"] = "selector", ["tag"] = "proxy", ["outbounds"] = new JsonArray(nodes.Select(n => (JsonNode?)n).ToArray()),
    });
    foreach (var node in nodes)
        outbounds.Add(new JsonObject { ["type"] = "http", ["tag"] = node, ["server"] = req.Host.Host, ["server_port"] = req.Host.Port ?? 80 });
    outbounds.Add(new JsonObject { ["type"] = "direct", ["tag"] = "direct" });
    var config = new JsonObject { ["outbounds"] = outbounds, ["route"] = new JsonObject { ["final"] = "proxy" } };
    return Results.Text(config.ToJsonString(), "application/json");
}

record Body(string? Email, string? Code, string? RefreshToken, string? SessionId);
