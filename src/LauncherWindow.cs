/*
 * A borderless launcher window checks the game's AddOns folder, installs or refreshes the mod
 * package and LibAddonMenu when needed, then starts the background voice-over process and polls
 * its progress file until it reports completion. After completion it opens the project site and
 * closes itself. Every control sits at fixed coordinates on a 1080×360 canvas that a Viewbox
 * scales, so the layout holds at any window size. Update, Launch, ChooseFolder and the stop
 * handler share the busy flag through SetBusy and pass one cancellation token to their long
 * operations. Closing the window cancels that token, and a half-second timer drives RefreshAudio.
 */
namespace LRUS;

using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

public sealed class LauncherWindow : Window {
    /// <summary>
    /// This is the design surface; the coordinates passed to Put are in these 1080×360 units and
    /// the Viewbox maps them to the real window size.
    /// </summary>
    private readonly Canvas canvas = new() { Width = 1080, Height = 360 };
    private readonly TextBlock title = Text("Новая глава знакомого мира", 28, White);
    private readonly TextBlock summary = Text("Русская локализация и озвучка The Elder Scrolls Online.", 14, White);
    private readonly TextBlock date = Text("НОВОСТИ ПРОЕКТА", 10, Gold);
    private readonly TextBlock status = Text("Проверяем обновления…", 11, White);
    private readonly TextBlock modLabel = Text("Обновление мода · 0%", 11, White);
    private readonly TextBlock audioLabel = Text("Реплики · 0%", 11, White);
    private readonly ProgressBar mod = new() { Minimum = 0, Maximum = 100, Height = 5, Foreground = Gold };
    private readonly ProgressBar audio = new() { Minimum = 0, Maximum = 100, Height = 5, Foreground = Gold };
    private readonly CheckBox startup = new() { Content = "Запускать при входе в macOS", FontSize = 12, Foreground = Gold };
    private readonly Button folder = Button("Папка установки…");
    private readonly Button retry = Button("Повторить");
    private readonly Button launch = Button("Запустить мод");
    private readonly Button logs = Button("Лог");
    private readonly Button stop = Button("Остановить");
    private readonly Image cover = new() { Stretch = Stretch.UniformToFill };
    /// <summary>
    /// Cancelled when the window closes, including a close attempted mid-operation, so every
    /// awaited service call and download stops; once cancelled it stays cancelled for the window's
    /// lifetime.
    /// </summary>
    private readonly CancellationTokenSource closing = new();
    /// <summary>
    /// DispatcherTimer ticks on the UI thread, so RefreshAudio can set control properties directly.
    /// </summary>
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(500) };
    /// <summary>
    /// Starts from MacPlatform.FindAddons, is replaced by ChooseFolder and is re-normalized at the
    /// start of each Update.
    /// </summary>
    private string addons;
    /// <summary>
    /// Guards against re-entry: Update, Launch, ChooseFolder and the stop handler return early
    /// while it is set.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Set when the user closes during an operation; SetBusy(false) then performs the deferred
    /// Close.
    /// </summary>
    private bool closingRequested;
    /// <summary>
    /// Suppresses the checkbox handler while Opened loads the saved value, so loading neither calls
    /// SetAutoStart nor rewrites the file.
    /// </summary>
    private bool changingStartup;
    /// <summary>
    /// Start time of the last Launch; RefreshAudio ignores a progress file last written before it
    /// as left over from an earlier run.
    /// </summary>
    private DateTime began;
    /// <summary>
    /// Null while progress is still being tracked; once set, it holds the moment after which
    /// RefreshAudio opens the site and closes the window.
    /// </summary>
    private DateTime? finished;
    /// <summary>
    /// The cover bitmap the window owns; LoadNews replaces it and Closed disposes it.
    /// </summary>
    private Bitmap? bitmap;
    /// <summary>
    /// Recomputed from addons on every read, so it follows the folder as soon as addons is
    /// reassigned.
    /// </summary>
    private string Addon => Path.Combine(addons, "LocalizatorRUS");

    public LauncherWindow() {
        addons = MacPlatform.FindAddons();
        Title = "LocalizatorRUS — обновление";
        Width = 1080;
        Height = 360;
        MinWidth = 720;
        MinHeight = 240;
        CanResize = true;
        SystemDecorations = SystemDecorations.None;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = Brush.Parse("#111214");
        // Uniform stretch keeps the 3:1 canvas proportions; a window of another ratio gets empty
        // margins.
        Content = new Viewbox { Stretch = Stretch.Uniform, Child = canvas };

        Put(cover, 0, 0, 1080, 300);
        try {
            // A missing or unreadable image is ignored and the cover just stays empty.
            bitmap = new Bitmap(Path.Combine(UpdateService.Assets, "news.jpg"));
            cover.Source = bitmap;
        } catch { }
        // The gradient runs from nearly opaque on the left to mostly transparent on the right,
        // darkening the area behind the news text; canvas children added later draw on top of it.
        Put(new Border {
            Background = new LinearGradientBrush {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative),
                GradientStops = {
                    new GradientStop(Color.Parse("#F008090B"), 0),
                    new GradientStop(Color.Parse("#2008090B"), 1),
                },
            },
        }, 0, 0, 1080, 300);
        // The frame ignores hit testing so it never swallows clicks on the controls it overlaps.
        Put(new Border {
            BorderBrush = Brush.Parse("#6C5E3F"),
            BorderThickness = new Thickness(1),
            IsHitTestVisible = false,
        }, 0, 0, 1080, 360);
        // The footer is inset by one unit on the left, right and bottom so the outer frame stays
        // visible around it.
        Put(
            new Border {
                Background = Brush.Parse("#111214"),
                BorderBrush = Brush.Parse("#51462E"),
                BorderThickness = new Thickness(0, 1, 0, 0),
            },
            1,
            300,
            1078,
            59);

        Put(date, 40, 35, 560, 20);
        title.FontFamily = new FontFamily("Georgia");
        title.FontWeight = FontWeight.Bold;
        Put(title, 40, 68, 425, 84);
        Put(summary, 40, 162, 400, 80);
        var project = Button("Читать новость  →");
        Put(project, 40, 253, 170, 32);
        project.Click += (_, _) => MacPlatform.Open(UpdateService.Site + "#project-news");

        var close = Button("×");
        close.BorderThickness = new Thickness(0);
        close.FontSize = 22;
        Put(close, 1031, 13, 32, 32);
        close.Click += (_, _) => Close();
        Put(
            new Border {
                Background = Brush.Parse("#EE0E0F12"),
                BorderBrush = Brush.Parse("#4D4634"),
                BorderThickness = new Thickness(1),
            },
            732,
            174,
            308,
            110);
        Put(status, 748, 185, 276, 33);
        Put(modLabel, 748, 219, 276, 17);
        Put(mod, 748, 236, 276, 5);
        Put(audioLabel, 748, 252, 276, 17);
        Put(audio, 748, 269, 276, 5);
        Put(startup, 40, 316, 275, 32);
        Put(folder, 330, 316, 185, 32);
        Put(stop, 528, 316, 115, 32);
        Put(logs, 655, 316, 60, 32);
        Put(retry, 727, 316, 130, 32);
        Put(launch, 869, 316, 170, 32);

        // The system title bar is removed, so dragging is done by hand. It starts only on presses
        // over background elements, which leaves button and checkbox clicks alone.
        canvas.PointerPressed += (_, e) => {
            if ((e.Source is Canvas or Border or TextBlock) && e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) {
                BeginMoveDrag(e);
            }
        };

        folder.Click += async (_, _) => {
            try {
                await ChooseFolder();
            } catch (Exception ex) {
                Error(ex);
            }
        };
        retry.Click += async (_, _) => await Update();
        launch.Click += async (_, _) => await Launch();
        logs.Click += (_, _) => {
            Directory.CreateDirectory(MacPlatform.Logs);
            MacPlatform.Open(MacPlatform.Logs);
        };
        // The timer stops and finished is cleared first, so a pending completion deadline cannot
        // reopen the site or close the window after the user stopped the voice-over.
        stop.Click += async (_, _) => {
            if (busy) return;
            SetBusy(true);
            try {
                timer.Stop();
                finished = null;
                await MacPlatform.Stop(Addon, closing.Token);
                status.Text = "Озвучка остановлена";
            } catch (Exception ex) {
                Error(ex);
            } finally {
                SetBusy(false);
            }
        };
        // Stores "1" or "0" in autostart.txt, which Opened reads back on the next start.
        startup.IsCheckedChanged += (_, _) => {
            if (changingStartup || Program.Preview) return;
            try {
                MacPlatform.SetAutoStart(startup.IsChecked == true);
                Directory.CreateDirectory(MacPlatform.Data);
                File.WriteAllText(Path.Combine(MacPlatform.Data, "autostart.txt"), startup.IsChecked == true ? "1" : "0");
            } catch (Exception ex) {
                Error(ex);
            }
        };
        timer.Tick += (_, _) => RefreshAudio();
        Opened += async (_, _) => {
            // Preview shows fixed sample values and skips the screen fit, settings load, news and
            // update.
            if (Program.Preview) {
                status.Text = "Синхронизация…";
                mod.Value = 100;
                modLabel.Text = "Обновление мода · 100%";
                audio.Value = 46;
                audioLabel.Text = "Реплики 2 300 / 5 000";
                return;
            }
            var screen = Screens.ScreenFromWindow(this);
            // On a working area narrower than 1120 logical pixels, the window is shrunk to 40 less
            // and kept at 3:1; for example, 2048 pixels at scaling 2 gives 1024, so Width 984 and
            // Height 328.
            if (screen is not null && screen.WorkingArea.Width / screen.Scaling < 1120) {
                Width = screen.WorkingArea.Width / screen.Scaling - 40;
                Height = Width / 3.0;
            }
            changingStartup = true;
            var startupFile = Path.Combine(MacPlatform.Data, "autostart.txt");
            // A missing file counts as enabled; any content other than "1" counts as disabled.
            startup.IsChecked = !File.Exists(startupFile) || File.ReadAllText(startupFile).Trim() == "1";
            changingStartup = false;
            // News loads concurrently with the update and is not awaited; LoadNews logs its own
            // failures.
            _ = LoadNews();
            await Update();
        };
        Closing += (_, e) => {
            // A close during an operation is cancelled and turned into a cancellation request.
            // When the operation's finally calls SetBusy(false), closingRequested makes it close
            // again, this time unblocked.
            if (busy) {
                e.Cancel = true;
                closingRequested = true;
                closing.Cancel();
                status.Text = "Отмена операции…";
                return;
            }
            timer.Stop();
            closing.Cancel();
        };
        Closed += (_, _) => bitmap?.Dispose();
    }

    private static readonly IBrush Gold = Brush.Parse("#D7BE7B");
    private static readonly IBrush White = Brush.Parse("#EDEBDB");

    private static TextBlock Text(string text, double size, IBrush brush) {
        return new TextBlock { Text = text, FontSize = size, Foreground = brush, TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.CharacterEllipsis };
    }

    private static Button Button(string text) {
        return new Button {
            Content = text,
            Foreground = Gold,
            Background = Brush.Parse("#111214"),
            BorderBrush = Brush.Parse("#5B5038"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(0),
            FontSize = 12,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Padding = new Thickness(6, 2),
        };
    }

    /// <summary>
    /// Sets canvas position and size and appends the control; the append order is the drawing
    /// order, so later calls draw above earlier ones.
    /// </summary>
    private void Put(Control c, double x, double y, double w, double h) {
        Canvas.SetLeft(c, x);
        Canvas.SetTop(c, y);
        c.Width = w;
        c.Height = h;
        canvas.Children.Add(c);
    }

    private void SetBusy(bool value) {
        busy = value;
        // The log, close and news buttons are not disabled, so they stay usable during operations.
        folder.IsEnabled = startup.IsEnabled = retry.IsEnabled = launch.IsEnabled = stop.IsEnabled = !value;
        if (!value && closingRequested) {
            Close();
        }
    }

    private void Error(Exception ex) {
        MacPlatform.Log(ex.ToString());
        // Cancellation shows a fixed message instead of the exception text, while the tooltip
        // keeps the raw message.
        status.Text = ex is OperationCanceledException ? "Операция отменена" : ex.Message;
        ToolTip.SetTip(status, ex.Message);
    }

    /// <summary>
    /// Returns false when busy or when the picker is dismissed, and true after the new folder is
    /// normalized and saved. A non-local folder or a normalization failure throws to the caller.
    /// </summary>
    private async Task<bool> ChooseFolder() {
        if (busy) {
            return false;
        }
        var chosen = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = "Папка AddOns игры ESO", AllowMultiple = false });
        if (chosen.Count == 0) {
            return false;
        }
        var selected = chosen[0].TryGetLocalPath() ?? throw new IOException("Нужна локальная папка.");
        var next = MacPlatform.NormalizeAddons(selected);
        // Addon still points to the old folder here because addons is reassigned only afterwards,
        // so it is the old folder's running process that gets stopped.
        if (next != addons && MacPlatform.Running(Addon)) {
            SetBusy(true);
            try {
                await MacPlatform.Stop(Addon, closing.Token);
            } finally {
                SetBusy(false);
            }
        }
        addons = next;
        Directory.CreateDirectory(MacPlatform.Data);
        File.WriteAllText(Path.Combine(MacPlatform.Data, "install-location.txt"), addons);
        ToolTip.SetTip(folder, addons);
        return true;
    }

    /// <summary>
    /// Steps: ensure a valid AddOns folder, install the package if missing or different, install
    /// LibAddonMenu if absent, then hand over to Launch.
    /// </summary>
    private async Task Update() {
        if (busy) {
            return;
        }
        timer.Stop();
        finished = null;
        try {
            // If the current path fails normalization, the user is asked to pick a folder;
            // dismissing the picker ends the update with a prompt.
            addons = MacPlatform.NormalizeAddons(addons);
        } catch {
            try {
                if (!await ChooseFolder()) {
                    status.Text = "Выберите папку AddOns игры ESO";
                    return;
                }
            } catch (Exception ex) {
                Error(ex);
                return;
            }
        }

        SetBusy(true);
        status.Text = "Проверяем версию…";
        var success = false;
        try {
            var service = new UpdateService();
            var (package, bundled) = await service.Latest(closing.Token);
            var stamp = Path.Combine(Addon, ".mac-package-sha256");
            // All four checks must hold: the binary exists, the installed version equals the
            // latest, the stamp file exists and it matches the package hash. Any mismatch forces a
            // reinstall.
            var packageInstalled = File.Exists(Path.Combine(Addon, "LocalizatorRUS-Mac"))
                && UpdateService.VersionAt(Addon) == package.Version
                && File.Exists(stamp)
                && File.ReadAllText(stamp).Trim() == package.Sha256;
            if (!packageInstalled) {
                // The installer refuses to overwrite files while the game runs; the message
                // reaches the status line through Error.
                if (MacPlatform.GameRunning()) {
                    throw new IOException("Закройте ESO перед обновлением.");
                }
                // The Progress is created on the UI thread, so each report is posted back to it
                // and may update controls.
                await service.Install(package, bundled, Addon, new Progress<UpdateProgress>(p => {
                    status.Text = p.Message;
                    mod.Value = p.Percent;
                    modLabel.Text = $"Обновление мода · {p.Percent}%";
                }), closing.Token);
            }
            // Checked independently of the package, so an already current mod still gets the
            // library if it is missing.
            if (!AddonMenuInstaller.IsInstalled(addons)) {
                if (MacPlatform.GameRunning()) {
                    throw new IOException("Закройте ESO для установки LibAddonMenu.");
                }
                // Run on a pool thread to keep the UI responsive during the library install.
                await Task.Run(() => AddonMenuInstaller.InstallIfMissing(addons, closing.Token));
            }
            mod.Value = 100;
            modLabel.Text = "Обновление мода · 100%";
            success = true;
        } catch (Exception ex) {
            Error(ex);
        } finally {
            SetBusy(false);
        }
        // Launch is called after finally has cleared busy; called inside the try, its own busy
        // check would return at once.
        if (success && !closing.IsCancellationRequested) {
            await Launch();
        }
    }

    private async Task Launch() {
        if (busy) {
            return;
        }
        SetBusy(true);
        timer.Stop();
        finished = null;
        try {
            // Set before starting, so any progress file the new process writes counts as current.
            began = DateTime.UtcNow;
            status.Text = "Запускаем озвучку…";
            await MacPlatform.Start(Addon, startup.IsChecked == true, closing.Token);
            audio.Value = 0;
            status.Text = "Ожидаем данные о репликах…";
            // Progress polling starts only after Start returned without throwing.
            timer.Start();
        } catch (Exception ex) {
            Error(ex);
        } finally {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Order of checks per tick: the process is still alive, the completion deadline has passed,
    /// completion is already recorded, then the progress file is read.
    /// </summary>
    private void RefreshAudio() {
        if (!MacPlatform.Running(Addon)) {
            timer.Stop();
            finished = null;
            status.Text = "Озвучка остановилась. Откройте лог.";
            return;
        }
        // After completion the window waits about two seconds so the "ready" text is visible, then
        // opens the project page and closes; finished is only set once, on the first tick that
        // sees Complete, and the ticks until then leave the progress alone.
        if (finished is { } done && DateTime.UtcNow >= done) {
            timer.Stop();
            MacPlatform.Open(UpdateService.Site);
            Close();
            return;
        }
        if (finished is not null) {
            return;
        }
        try {
            var file = Path.Combine(Addon, ".audio_download_progress.json");
            // An absent or stale file means the process has not reported yet; the status warns
            // only once 30 seconds have passed since the launch.
            if (!File.Exists(file) || File.GetLastWriteTimeUtc(file) < began) {
                if (DateTime.UtcNow - began > TimeSpan.FromSeconds(30)) {
                    status.Text = "Нет данных о загрузке. Откройте лог.";
                }
                return;
            }
            var state = AudioProgressSnapshot.Parse(File.ReadAllText(file));
            audio.Value = state.Percent;
            // N0 inserts the current culture's group separators into the line counts; with no
            // total, only the label is shown.
            audioLabel.Text = state.Total > 0 ? $"Реплики {state.Current:N0} / {state.Total:N0}" : "Реплики";
            status.Text = state.Label;
            if (state.Complete) {
                status.Text = "Готово. Озвучка работает в фоне.";
                finished = DateTime.UtcNow.AddSeconds(2);
            } else if (DateTime.UtcNow - File.GetLastWriteTimeUtc(file) > TimeSpan.FromSeconds(45)) {
                status.Text = "Нет свежих данных. Озвучка продолжает работать.";
            }
        } catch (Exception ex) when (ex is IOException or JsonException or InvalidOperationException or FormatException) { }
    }

    /// <summary>
    /// Shows the first article from the site's news.json in place of the built-in text, and shows
    /// its image if the path qualifies. A missing required property or a network failure is caught
    /// and logged, and the current content stays.
    /// </summary>
    private async Task LoadNews() {
        try {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            var news = await http.GetStringAsync(UpdateService.Site + "news.json", closing.Token);
            using var doc = JsonDocument.Parse(news);
            var articles = doc.RootElement.GetProperty("articles");
            if (articles.GetArrayLength() == 0) {
                return;
            }
            var article = articles[0];
            title.Text = article.GetProperty("title").GetString();
            summary.Text = article.GetProperty("summary").GetString();
            // The date is optional; when it parses, it is written as day, month name and year in
            // Russian, upper-cased.
            if (article.TryGetProperty("publishedAt", out var publishedAt) && DateTimeOffset.TryParse(publishedAt.GetString(), out var published)) {
                date.Text = "НОВОСТИ ПРОЕКТА · " + published.ToString("d MMMM yyyy", new System.Globalization.CultureInfo("ru-RU")).ToUpperInvariant();
            }
            var image = article.GetProperty("image").GetString();
            // Only a root-relative path under /assets/ without ".." is fetched, and it is resolved
            // against the site address.
            if (image?.StartsWith("/assets/", StringComparison.Ordinal) == true && !image.Contains("..")) {
                await using var imageStream = new MemoryStream(await http.GetByteArrayAsync(new Uri(new Uri(UpdateService.Site), image), closing.Token));
                var imported = new Bitmap(imageStream);
                // The new bitmap is shown before the old one is disposed, so the Image never holds
                // a disposed bitmap.
                cover.Source = imported;
                bitmap?.Dispose();
                bitmap = imported;
            }
        } catch (Exception ex) {
            MacPlatform.Log("Новости: " + ex.Message);
        }
    }
}
