namespace LRUS;

using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

public sealed record Package(string Version, string Url, string Sha256);

public sealed record UpdateProgress(int Percent, string Message);

public sealed class UpdateService {
    private static readonly HttpClient Http = new();

    // The project's site, ending with "/"; LRUS_SITE points runs and tests at another server.
    public static string Site => Environment.GetEnvironmentVariable("LRUS_SITE") ?? "https://project.example/";
    public static string Assets => Path.Combine(AppContext.BaseDirectory, "Assets");

    // The published package, and the same package inside Assets when the program carries it with that
    // SHA-256.
    public async Task<(Package package, string? bundled)> Latest(CancellationToken token) {
        var site = new Uri(Site);
        using var doc = JsonDocument.Parse(await Http.GetStringAsync(new Uri(site, "mac/latest.json"), token));
        var root = doc.RootElement;
        var url = new Uri(site, root.GetProperty("url").GetString());
        var package = new Package(root.GetProperty("version").GetString()!, url.ToString(), root.GetProperty("sha256").GetString()!);
        var bundled = Path.Combine(Assets, Path.GetFileName(url.LocalPath));
        return (package, File.Exists(bundled) && await Matches(bundled, package, token) ? bundled : null);
    }

    public static string? VersionAt(string addon) {
        const string key = "## Version:";
        var manifest = Path.Combine(addon, Path.GetFileName(addon) + ".txt");
        return File.Exists(manifest) ? File.ReadLines(manifest).FirstOrDefault(l => l.StartsWith(key))?[key.Length..].Trim() : null;
    }

    // Files the package lacks, such as downloaded audio, stay in the addon; the stamp is written last,
    // since the window counts a package as installed only when binary, version and stamp all match.
    public async Task Install(Package package, string? bundled, string addon, IProgress<UpdateProgress> progress, CancellationToken token) {
        var zip = bundled ?? Path.GetTempFileName();
        try {
            if (bundled is null) {
                await Download(package.Url, zip, progress, token);
            }
            if (!await Matches(zip, package, token)) {
                throw new IOException("Контрольная сумма пакета не совпадает. Попробуйте позже.");
            }
            progress.Report(new UpdateProgress(100, "Устанавливаем мод…"));
            await ZipFile.ExtractToDirectoryAsync(zip, addon, true, token);
            var binary = Path.Combine(addon, "LocalizatorRUS-Mac");
            File.SetUnixFileMode(binary, File.GetUnixFileMode(binary) | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
            await File.WriteAllTextAsync(Path.Combine(addon, ".mac-package-sha256"), package.Sha256, token);
        } finally {
            if (bundled is null) {
                File.Delete(zip);
            }
        }
    }

    private static async Task Download(string url, string file, IProgress<UpdateProgress> progress, CancellationToken token) {
        progress.Report(new UpdateProgress(0, "Скачиваем обновление…"));
        using var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token);
        response.EnsureSuccessStatusCode();
        var length = response.Content.Headers.ContentLength ?? 0;
        await using var source = await response.Content.ReadAsStreamAsync(token);
        await using var target = File.Create(file);
        var buffer = new byte[81920];
        long done = 0;
        int read;
        while ((read = await source.ReadAsync(buffer, token)) > 0) {
            await target.WriteAsync(buffer.AsMemory(0, read), token);
            done += read;
            if (length > 0) {
                progress.Report(new UpdateProgress((int)(done * 100 / length), "Скачиваем обновление…"));
            }
        }
    }

    private static async Task<bool> Matches(string file, Package package, CancellationToken token) {
        await using var stream = File.OpenRead(file);
        return string.Equals(Convert.ToHexString(await SHA256.HashDataAsync(stream, token)), package.Sha256, StringComparison.OrdinalIgnoreCase);
    }
}
