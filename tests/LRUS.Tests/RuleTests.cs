using System.Text.Json;

namespace LRUS.Tests;

public sealed class RuleTests {
    [Fact]
    public void NormalizeAddonsTakesTheFolderOrItsParentAndRefusesOthers() {
        var root = Directory.CreateTempSubdirectory("lrus").FullName;
        var addons = Directory.CreateDirectory(Path.Combine(root, "live", "AddOns")).FullName;
        Assert.Equal(addons, MacPlatform.NormalizeAddons(addons + "/"));
        Assert.Equal(addons, MacPlatform.NormalizeAddons(Path.Combine(root, "live")));
        Assert.Throws<IOException>(() => MacPlatform.NormalizeAddons(root));
        Assert.Throws<IOException>(() => MacPlatform.NormalizeAddons(Path.Combine(root, "missing", "AddOns")));
        Directory.Delete(root, true);
    }

    [Fact]
    public void AnInstalledAddonMenuIsLeftUntouched() {
        var addons = Directory.CreateTempSubdirectory("lrus").FullName;
        var library = Directory.CreateDirectory(Path.Combine(addons, "LibAddonMenu-2.0")).FullName;
        File.WriteAllText(Path.Combine(library, "LibAddonMenu-2.0.txt"), "## Version: 99");
        AddonMenuInstaller.InstallIfMissing(addons, default);
        Assert.Equal("## Version: 99", File.ReadAllText(Path.Combine(library, "LibAddonMenu-2.0.txt")));
        Assert.Single(Directory.GetFiles(library));
        Directory.Delete(addons, true);
    }

    [Fact]
    public void ProgressGivesPercentAndLabel() {
        var running = AudioProgressSnapshot.Parse("""{"current": 2300, "total": 5000, "label": "Скачиваем", "complete": false}""");
        Assert.Equal((46, "Скачиваем"), (running.Percent, running.Label));
        var empty = AudioProgressSnapshot.Parse("""{"current": 0, "total": 0}""");
        Assert.Equal((0, "Загружаем реплики…"), (empty.Percent, empty.Label));
        Assert.Equal(100, AudioProgressSnapshot.Parse("""{"current": 1, "total": 5, "complete": true}""").Percent);
    }

    [Theory]
    [InlineData("""{"current": 1, "tot""")]
    [InlineData("""{"total": 5}""")]
    public void MalformedProgressThrows(string json) {
        Assert.Throws<JsonException>(() => AudioProgressSnapshot.Parse(json));
    }
}
