using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;

namespace LRUS.Tests;

public sealed class WindowTests {
    [AvaloniaFact]
    public async Task OpeningInstallsThePackageAndLibraryThenLaunchesTheService() {
        await using var sandbox = new Sandbox();
        var window = sandbox.Open();
        await Until(() => Launched(window, sandbox));
        Assert.Equal("1.0", UpdateService.VersionAt(sandbox.Addon));
        Assert.Equal(sandbox.Sha256, File.ReadAllText(Path.Combine(sandbox.Addon, ".mac-package-sha256")));
        Assert.True(AddonMenuInstaller.IsInstalled(sandbox.Addons));
    }

    [AvaloniaFact]
    public async Task OpeningShowsTheFirstArticle() {
        await using var sandbox = new Sandbox();
        var window = sandbox.Open();
        await Until(() => Shows(window, "Новость из теста"));
    }

    [AvaloniaFact]
    public async Task LaunchFollowsTheServiceProgressToReady() {
        await using var sandbox = new Sandbox();
        var window = sandbox.Open();
        await Until(() => Launched(window, sandbox));
        await MacPlatform.Stop(sandbox.Addon, new CancellationTokenSource(TimeSpan.FromSeconds(10)).Token);
        Click(window, "Запустить мод");
        await Until(() => Shows(window, "Готово. Озвучка работает в фоне."));
    }

    [AvaloniaFact]
    public async Task StopEndsTheLaunchedService() {
        await using var sandbox = new Sandbox();
        var window = sandbox.Open();
        await Until(() => Launched(window, sandbox));
        Click(window, "Остановить");
        await Until(() => Shows(window, "Озвучка остановлена"));
        Assert.False(MacPlatform.Running(sandbox.Addon));
    }

    [AvaloniaFact]
    public async Task UntickingAutostartSavesTheChoiceAndRemovesTheLoginItem() {
        await using var sandbox = new Sandbox();
        var window = sandbox.Open();
        await Until(() => Launched(window, sandbox));
        var plist = Path.Combine(sandbox.Home, "Library", "LaunchAgents", "LocalizatorRUS.Launcher.plist");
        Assert.True(File.Exists(plist));
        window.GetLogicalDescendants().OfType<CheckBox>().Single().IsChecked = false;
        Assert.False(File.Exists(plist));
        Assert.Equal("0", File.ReadAllText(Path.Combine(MacPlatform.Data, "autostart.txt")));
    }

    [AvaloniaFact]
    public async Task AnInstalledPackageIsNotDownloadedAgain() {
        await using var sandbox = new Sandbox();
        var first = sandbox.Open();
        await Until(() => Launched(first, sandbox));
        var window = sandbox.Open();
        await Until(() => Shows(window, "Обновление мода · 100%"));
        Assert.Single(sandbox.Requests, "/mac/package.zip");
    }

    [AvaloniaFact]
    public async Task TheBundledPackageIsInstalledWithoutADownload() {
        await using var sandbox = new Sandbox();
        var bundled = Path.Combine(UpdateService.Assets, "package.zip");
        File.WriteAllBytes(bundled, sandbox.Files["/mac/package.zip"]);
        try {
            var window = sandbox.Open();
            await Until(() => Launched(window, sandbox));
        } finally {
            File.Delete(bundled);
        }
        Assert.DoesNotContain("/mac/package.zip", sandbox.Requests);
    }

    [AvaloniaFact]
    public async Task APackageWithAnotherSha256InstallsNothing() {
        await using var sandbox = new Sandbox();
        sandbox.Publish(new string('0', 64));
        var window = sandbox.Open();
        await Until(() => Shows(window, "Контрольная сумма пакета не совпадает. Попробуйте позже."));
        Assert.False(Directory.Exists(sandbox.Addon));
    }

    [AvaloniaFact]
    public async Task TheUpdateWaitsWhileTheGameRuns() {
        await using var sandbox = new Sandbox();
        var game = Path.Combine(sandbox.Home, "eso64");
        File.Copy("/bin/sleep", game);
        using var process = Process.Start(game, "30");
        try {
            var window = sandbox.Open();
            await Until(() => Shows(window, "Закройте ESO перед обновлением."));
        } finally {
            process.Kill();
        }
        Assert.False(Directory.Exists(sandbox.Addon));
    }

    private static bool Shows(Window window, string text) {
        return window.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == text);
    }

    private static Button Button(Window window, string label) {
        return window.GetLogicalDescendants().OfType<Button>().Single(b => Equals(b.Content, label));
    }

    private static void Click(Window window, string label) {
        Button(window, label).RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));
    }

    // The service runs and the launch that started it has finished.
    private static bool Launched(Window window, Sandbox sandbox) {
        return MacPlatform.Running(sandbox.Addon) && Button(window, "Запустить мод").IsEnabled;
    }

    private static async Task Until(Func<bool> condition) {
        for (var i = 0; i < 300 && !condition(); i++) {
            await Task.Delay(50);
        }
        Assert.True(condition());
    }
}
