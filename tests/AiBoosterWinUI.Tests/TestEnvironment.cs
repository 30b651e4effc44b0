using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using AiBoosterWinUI.Core;
using AiBoosterWinUI.Services;
using Xunit;

// The services are process-wide singletons, so the tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AiBoosterWinUI.Tests;

internal static class TestEnvironment
{
    public static string DataDir { get; } = Path.Combine(Path.GetTempPath(), "aibooster-tests-" + Guid.NewGuid().ToString("N"));

    // Before any settings, log or session path is read: the app's data folder of a test run is its own.
    [ModuleInitializer]
    internal static void UseOwnDataFolder()
    {
        Directory.CreateDirectory(DataDir);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataDir);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(DataDir, true); } catch (IOException) { } };
    }

    public static string AppFolder => Path.Combine(DataDir, "AiBooster");

    public static int FreePort() => VpnService.FreePort();
}

/// <summary>The backend stand-in from stubs/backend, started once and pointed at through AIBOOSTER_BACKEND_URL.</summary>
internal static class Backend
{
    private static readonly List<string> Output = new();
    private static readonly Lazy<string> Started = new(Start);

    public static string Url => Started.Value;

    private static string Start()
    {
        var url = $"http://127.0.0.1:{TestEnvironment.FreePort()}";
        var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "backend"), $"--urls {url}")
        {
            RedirectStandardOutput = true,
            WorkingDirectory = AppContext.BaseDirectory,
        };
        var process = Process.Start(start)!;
        process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (Output) Output.Add(e.Data); };
        process.BeginOutputReadLine();
        AppDomain.CurrentDomain.ProcessExit += (_, _) => process.Kill();

        using var http = new HttpClient();
        for (var tries = 0; ; tries++)
        {
            try
            {
                http.GetStringAsync(url + "/json").GetAwaiter().GetResult();
                break;
            }
            catch (HttpRequestException) when (tries < 100) { Thread.Sleep(200); }
        }
        Environment.SetEnvironmentVariable("AIBOOSTER_BACKEND_URL", url);
        return url;
    }

    /// <summary>The last code the stand-in printed for this address, as the user would read it in the mail.</summary>
    public static async Task<string> CodeFor(string email)
    {
        var pattern = new Regex($"Sign-in code for {Regex.Escape(email)}: (\\d{{6}})");
        for (var tries = 0; tries < 50; tries++)
        {
            lock (Output)
            {
                var match = Output.Select(l => pattern.Match(l)).LastOrDefault(m => m.Success);
                if (match != null) return match.Groups[1].Value;
            }
            await Task.Delay(100);
        }
        throw new TimeoutException("the backend printed no code for " + email);
    }

    /// <summary>Signs the shared account in as a new user, through the emailed code.</summary>
    public static async Task<string> SignInAsync(AccountService account)
    {
        _ = Url;
        var email = $"user{Guid.NewGuid():N}@example.com";
        Assert.True((await account.SendEmailOtpAsync(email)).ok);
        var (ok, error) = await account.VerifyEmailOtpAsync(email, await CodeFor(email));
        Assert.True(ok, error);
        return email;
    }

    /// <summary>What only a test does: marks a checkout session paid on the stand-in.</summary>
    public static async Task MarkPaidAsync(string sessionId)
    {
        using var http = new HttpClient();
        (await http.PostAsync($"{Url}/test/checkouts/{sessionId}/paid", null)).EnsureSuccessStatusCode();
    }
}
