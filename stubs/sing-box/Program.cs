// Stand-in for sing-box, the proxy core, which no package registry here serves. It takes the same
// command line (`sing-box run -c <config.json>`) and the config VpnService writes. Its mixed inbound is
// a real HTTP proxy (CONNECT and plain requests) that goes direct whatever node is selected, and its
// Clash API serves the selectors of the config's selector outbounds, the byte counters and the open
// tunnels, behind the configured secret. It speaks no proxy protocol and cannot open a TUN device.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

// Reads the config once, opens the mixed inbounds and the Clash API, and then serves until the
// process is killed. A pick made through PUT /proxies changes only the node named in the log line
// here, whereas sing-box routes each connection through the selected outbound.
if (args.Length < 3 || args[0] != "run" || args[1] != "-c")
{
    Console.Error.WriteLine("usage: sing-box run -c <config.json>");
    return 2;
}
var config = JsonNode.Parse(File.ReadAllText(args[2]))!.AsObject();
string[] levels = ["trace", "debug", "info", "warn", "error"];
var minLevel = Array.IndexOf(levels, config["log"]?["level"]?.GetValue<string>() ?? "info");

void Log(string level, string message)
{
    if (Array.IndexOf(levels, level) >= minLevel)
        Console.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {level.ToUpperInvariant()} {message}");
}

int Fatal(string message)
{
    Console.Error.WriteLine($"FATAL[0000] start service: {message}");
    return 1;
}

// Outbound types by tag, and each selector's members and current pick.
var types = new Dictionary<string, string>();
var selectors = new Dictionary<string, (List<string> All, string Now)>();
foreach (var outbound in config["outbounds"]?.AsArray() ?? new JsonArray())
{
    var tag = outbound?["tag"]?.GetValue<string>();
    var type = outbound?["type"]?.GetValue<string>();
    if (tag is null || type is null) continue;
    types[tag] = type;
    if (type != "selector") continue;
    var all = outbound!["outbounds"]?.AsArray().Select(m => m!.GetValue<string>()).ToList() ?? new();
    selectors[tag] = (all, outbound["default"]?.GetValue<string>() ?? all.FirstOrDefault() ?? "");
}

long uploadTotal = 0, downloadTotal = 0, nextId = 0;
var open = new ConcurrentDictionary<long, (TcpClient Client, TcpClient Upstream, string Target)>();

var listeners = new List<TcpListener>();
foreach (var inbound in config["inbounds"]?.AsArray() ?? new JsonArray())
{
    var type = inbound?["type"]?.GetValue<string>();
    var tag = inbound?["tag"]?.GetValue<string>() ?? type;
    if (type == "tun")
    {
        Log("warn", $"inbound/tun[{tag}]: this stand-in cannot open a TUN device; serving the rest");
        continue;
    }
    if (type != "mixed") continue;
    var listen = inbound!["listen"]?.GetValue<string>() ?? "127.0.0.1";
    var port = inbound["listen_port"]?.GetValue<int>() ?? 0;
    var listener = new TcpListener(IPAddress.Parse(listen), port);
    try { listener.Start(); }
    catch (SocketException ex) { return Fatal($"start inbound/mixed[{tag}]: listen tcp {listen}:{port}: {ex.Message}"); }
    Log("info", $"inbound/mixed[{tag}]: tcp server started at {listen}:{port}");
    listeners.Add(listener);
}

var controller = config["experimental"]?["clash_api"]?["external_controller"]?.GetValue<string>();
var secret = config["experimental"]?["clash_api"]?["secret"]?.GetValue<string>() ?? "";
HttpListener? api = null;
if (controller != null)
{
    api = new HttpListener();
    api.Prefixes.Add($"http://{controller}/");
    try { api.Start(); }
    catch (HttpListenerException ex) { return Fatal($"start clash-server: listen tcp {controller}: {ex.Message}"); }
    Log("info", $"clash-api: restful api listening at {controller}");
}
Log("info", "sing-box started");

foreach (var listener in listeners)
    _ = Task.Run(async () =>
    {
        while (true) _ = ServeProxyAsync(await listener.AcceptTcpClientAsync());
    });
while (api != null)
{
    var context = await api.GetContextAsync();
    _ = Task.Run(() => ServeApi(context));
}
await Task.Delay(Timeout.Infinite);
return 0;

async Task ServeProxyAsync(TcpClient client)
{
    using var _ = client;
    var stream = client.GetStream();
    // A SOCKS client gets no reply in this stub: its handshake has no blank line, so the read
    // waits until the client closes or 64 KiB arrive. sing-box's mixed inbound also speaks SOCKS4,
    // SOCKS4a and SOCKS5.
    var (head, rest) = await ReadHeadAsync(stream);
    if (head is null) return;
    var lines = head.Split("\r\n");
    var request = lines[0].Split(' ');
    if (request.Length != 3) return;
    string host;
    int port;
    byte[]? forward = null;
    if (request[0] == "CONNECT")
    {
        var colon = request[1].LastIndexOf(':');
        host = request[1][..colon].Trim('[', ']');
        port = int.Parse(request[1][(colon + 1)..]);
    }
    else if (Uri.TryCreate(request[1], UriKind.Absolute, out var uri))
    {
        host = uri.Host;
        port = uri.Port;
        // Sent on in origin form, one request per connection, so a reused client connection can't
        // reach another host through this one.
        var headers = lines.Skip(1).Where(l => l.Length > 0 && !l.StartsWith("Proxy-Connection:", StringComparison.OrdinalIgnoreCase)
            && !l.StartsWith("Connection:", StringComparison.OrdinalIgnoreCase));
        var text = $"{request[0]} {uri.PathAndQuery} {request[2]}\r\n{string.Join("\r\n", headers)}\r\nConnection: close\r\n\r\n";
        forward = [.. Encoding.ASCII.GetBytes(text), .. rest];
    }
    else return;

    using var upstream = new TcpClient();
    try { await upstream.ConnectAsync(host, port); }
    catch (SocketException ex)
    {
        Log("error", $"inbound/mixed: dial {host}:{port}: {ex.Message}");
        await stream.WriteAsync("HTTP/1.1 502 Bad Gateway\r\nContent-Length: 0\r\n\r\n"u8.ToArray());
        return;
    }
    var node = selectors.Values.Select(s => s.Now).FirstOrDefault() ?? "direct";
    Log("info", $"inbound/mixed: {request[0]} {host}:{port} via {node} (direct in this stand-in)");
    var remote = upstream.GetStream();
    if (forward is null)
    {
        await stream.WriteAsync("HTTP/1.1 200 Connection established\r\n\r\n"u8.ToArray());
        if (rest.Length > 0) await Pipe(new MemoryStream(rest), remote, up: true);
    }
    else await Pipe(new MemoryStream(forward), remote, up: true);

    var id = Interlocked.Increment(ref nextId);
    open[id] = (client, upstream, $"{host}:{port}");
    try { await Task.WhenAny(Pipe(stream, remote, up: true), Pipe(remote, stream, up: false)); }
    finally { open.TryRemove(id, out var _); }
}

async Task Pipe(Stream from, Stream to, bool up)
{
    var buffer = new byte[16384];
    try
    {
        int read;
        while ((read = await from.ReadAsync(buffer)) > 0)
        {
            await to.WriteAsync(buffer.AsMemory(0, read));
            Interlocked.Add(ref (up ? ref uploadTotal : ref downloadTotal), read);
        }
    }
    catch (Exception ex) when (ex is IOException or ObjectDisposedException or SocketException) { }
}

static async Task<(string? Head, byte[] Body)> ReadHeadAsync(NetworkStream stream)
{
    var data = new List<byte>();
    var buffer = new byte[4096];
    while (data.Count < 65536)
    {
        var read = await stream.ReadAsync(buffer);
        if (read == 0) return (null, []);
        data.AddRange(buffer.AsSpan(0, read));
        var end = Encoding.ASCII.GetString(data.ToArray()).IndexOf("\r\n\r\n", StringComparison.Ordinal);
        if (end >= 0) return (Encoding.ASCII.GetString(data.ToArray(), 0, end), data.Skip(end + 4).ToArray());
    }
    return (null, []);
}

// Only GET /proxies, PUT /proxies/{group}, and GET and DELETE /connections are served. Other Clash
// API routes that sing-box serves, such as GET /version or DELETE /connections/{id}, get 404 in
// this stub.
void ServeApi(HttpListenerContext context)
{
    var req = context.Request;
    var path = Uri.UnescapeDataString(req.Url!.AbsolutePath);
    object? reply = null;
    var status = 200;
    if (secret.Length > 0 && req.Headers["Authorization"] != $"Bearer {secret}")
        (status, reply) = (401, new { message = "Unauthorized" });
    else if (req.HttpMethod == "GET" && path == "/proxies")
    {
        var proxies = new Dictionary<string, object>();
        foreach (var (tag, type) in types)
            proxies[tag] = selectors.TryGetValue(tag, out var s)
                ? (object)new { type = "Selector", name = tag, now = s.Now, all = s.All }
                : new { type = char.ToUpperInvariant(type[0]) + type[1..], name = tag };
        reply = new { proxies };
    }
    else if (req.HttpMethod == "PUT" && path.StartsWith("/proxies/"))
    {
        var group = path["/proxies/".Length..];
        var name = JsonNode.Parse(new StreamReader(req.InputStream).ReadToEnd())?["name"]?.GetValue<string>();
        lock (selectors)
        {
            if (!selectors.TryGetValue(group, out var s)) (status, reply) = (404, new { message = "Resource not found" });
            else if (name is null || !s.All.Contains(name)) (status, reply) = (400, new { message = $"Selector update error: not found: {name}" });
            else
            {
                selectors[group] = (s.All, name);
                Log("info", $"outbound/selector[{group}]: selected {name}");
                status = 204;
            }
        }
    }
    else if (req.HttpMethod == "GET" && path == "/connections")
        reply = new
        {
            uploadTotal = Interlocked.Read(ref uploadTotal),
            downloadTotal = Interlocked.Read(ref downloadTotal),
            connections = open.Select(c => new { id = c.Key.ToString(), metadata = new { host = c.Value.Target } }),
        };
    else if (req.HttpMethod == "DELETE" && path == "/connections")
    {
        foreach (var (id, tunnel) in open)
        {
            tunnel.Client.Close();
            tunnel.Upstream.Close();
        }
        Log("info", "clash-api: closed all connections");
        status = 204;
    }
    else (status, reply) = (404, new { message = "Resource not found" });

    context.Response.StatusCode = status;
    if (reply != null)
    {
        context.Response.ContentType = "application/json";
        var body = JsonSerializer.SerializeToUtf8Bytes(reply);
        context.Response.OutputStream.Write(body);
    }
    context.Response.Close();
}
