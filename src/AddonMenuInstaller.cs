namespace LRUS;

public static class AddonMenuInstaller {
    private const string Library = "LibAddonMenu-2.0";
    private const string Manifest = Library + ".txt";

    public static bool IsInstalled(string addons) {
        return File.Exists(Path.Combine(addons, Library, Manifest));
    }

    // Copies the library the program carries; the manifest goes last, so a cancelled copy never counts
    // as installed.
    public static void InstallIfMissing(string addons, CancellationToken token) {
        if (IsInstalled(addons)) {
            return;
        }
        var source = Path.Combine(UpdateService.Assets, Library);
        var files = Directory.GetFiles(source, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(source, f));
        foreach (var file in files.OrderBy(f => f == Manifest)) {
            token.ThrowIfCancellationRequested();
            var target = Path.Combine(addons, Library, file);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(Path.Combine(source, file), target, true);
        }
    }
}
