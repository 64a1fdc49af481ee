using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(LRUS.Tests.Sandbox))]
[assembly: System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LRUS.Tests;

// A temporary HOME with the game's default AddOns folder, and a site on 127.0.0.1 that publishes news and
// a package holding the voice-over service stand-in; HOME and LRUS_SITE point at them.
public sealed class Sandbox : IAsyncDisposable {
    private readonly HttpListener listener = new();
    private LauncherWindow? window;

    public string Home { get; } = Directory.CreateTempSubdirectory("lrus").FullName;
    public string Addons => Path.Combine(Home, "Documents", "Elder Scrolls Online", "live", "AddOns");
    public string Addon => Path.Combine(Addons, "LocalizatorRUS");
    public string Sha256 { get; }
    public Dictionary<string, byte[]> Files { get; } = [];
    public ConcurrentQueue<string> Requests { get; } = [];

    public Sandbox() {
        Directory.CreateDirectory(Addons);
        var package = Directory.CreateDirectory(Path.Combine(Home, "package")).FullName;
        File.WriteAllText(Path.Combine(package, "LocalizatorRUS.txt"), "## Title: LocalizatorRUS\n## Version: 1.0\n");
        File.Copy(Path.Combine(AppContext.BaseDirectory, "LocalizatorRUS-Mac"), Path.Combine(package, "LocalizatorRUS-Mac"));
        ZipFile.CreateFromDirectory(package, Path.Combine(Home, "package.zip"));
        Files["/mac/package.zip"] = File.ReadAllBytes(Path.Combine(Home, "package.zip"));
        Sha256 = Convert.ToHexStringLower(SHA256.HashData(Files["/mac/package.zip"]));
        Publish(Sha256);
        Files["/news.json"] = """{"articles": [{"title": "Новость из теста", "summary": "Текст", "image": ""}]}"""u8.ToArray();

        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = Task.Run(Serve);
        Environment.SetEnvironmentVariable("HOME", Home);
        Environment.SetEnvironmentVariable("LRUS_SITE", $"http://127.0.0.1:{port}/");
    }

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<Program>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    public void Publish(string sha256) {
        Files["/mac/latest.json"] = Encoding.UTF8.GetBytes($$"""{"version": "1.0", "url": "mac/package.zip", "sha256": "{{sha256}}"}""");
    }

    // Opens a launcher window as the program does, closing the one opened before.
    public LauncherWindow Open() {
        window?.Close();
        window = new LauncherWindow();
        window.Show();
        return window;
    }

    public async ValueTask DisposeAsync() {
        window?.Close();
        if (MacPlatform.Running(Addon)) {
            await MacPlatform.Stop(Addon, new CancellationTokenSource(TimeSpan.FromSeconds(10)).Token);
        }
        listener.Close();
        Directory.Delete(Home, true);
    }

    private async Task Serve() {
        while (listener.IsListening) {
            var context = await listener.GetContextAsync();
            Requests.Enqueue(context.Request.Url!.AbsolutePath);
            if (Files.TryGetValue(context.Request.Url.AbsolutePath, out var body)) {
                await context.Response.OutputStream.WriteAsync(body);
            } else {
                context.Response.StatusCode = 404;
            }
            context.Response.Close();
        }
    }
}
