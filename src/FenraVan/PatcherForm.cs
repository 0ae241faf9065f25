/*
 * A borderless, custom-painted launcher window that checks a release manifest on a server, offers
 * a launcher self-update, then downloads, verifies and extracts pending client packages before it
 * starts the game. CheckAsync runs when the window is first shown. It loads the optional config,
 * fetches the manifest and fills _pending and the labels. InstallAsync and InstallPackageAsync
 * work through _pending in order, and each package is checked for size and SHA-256 before any file
 * is extracted. SetBusy and the _busy flag keep the buttons and the close action in step while an
 * install or self-update is running.
 */
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Globalization;
using System.Drawing.Imaging;

namespace FenraVan;

internal sealed class PatcherForm : Form
{
    internal const string DevelopmentLogUrl = "https://updates.example/main/updates#latest";

    [DllImport("user32.dll")]
    private static extern bool ReleaseCapture();
    [DllImport("user32.dll")]
    private static extern nint SendMessage(nint hwnd, int msg, nint wparam, nint lparam);
    private readonly Label _title = new() { Text = "OMICRON", AutoSize = false, Font = new Font("Georgia", 32, FontStyle.Bold), ForeColor = Color.FromArgb(232, 207, 151), BackColor = Color.Transparent };
    private readonly Label _subtitle = new() { Text = "ACT I  /  AZRAEL", AutoSize = false, Font = new Font("Segoe UI", 10, FontStyle.Bold), ForeColor = Color.FromArgb(153, 126, 78), BackColor = Color.Transparent };
    private readonly Label _status = new() { Text = "Checking for updates...", AutoSize = false, ForeColor = Color.Gainsboro, BackColor = Color.Transparent, TextAlign = ContentAlignment.MiddleLeft };
    private readonly OmicronProgress _progress = new() { Minimum = 0, Maximum = 100 };
    private readonly OmicronButton _update = new() { Text = "UPDATE CLIENT", Enabled = false };
    private readonly OmicronButton _play = new() { Text = "ENTER OMICRON", Enabled = false };
    private readonly OmicronButton _close = new() { Text = "×" };
    private readonly OmicronButton _minimize = new() { Text = "−" };
    private readonly LinkLabel _devlog = new() { Text = "READ DEVELOPMENT LOG  →", AutoSize = false, Font = new Font("Segoe UI", 8.5f), BackColor = Color.Transparent, LinkColor = Color.FromArgb(232, 207, 151), ActiveLinkColor = Color.White, VisitedLinkColor = Color.FromArgb(232, 207, 151), TextAlign = ContentAlignment.MiddleLeft, AccessibleName = "Latest development log" };
    private readonly Label _releaseTitle = new() { Text = "Latest development log", AutoEllipsis = true, AutoSize = false, Font = new Font("Segoe UI", 10, FontStyle.Bold), ForeColor = Color.FromArgb(232, 207, 151), BackColor = Color.Transparent };
    private readonly Label _releaseDate = new() { Text = "Game, launcher & website updates", AutoSize = false, Font = new Font("Segoe UI", 8.5f), ForeColor = Color.FromArgb(163, 155, 139), BackColor = Color.Transparent };
    private readonly Label _versions = new() { Text = "Verified downloads  ·  Preparing client information", AutoSize = false, Font = new Font("Segoe UI", 8), ForeColor = Color.FromArgb(137, 130, 117), BackColor = Color.Transparent };
    private readonly Bitmap _hero = ThemeAssets.Bitmap("assets.azrael.png");
    private readonly Bitmap _emblem = ThemeAssets.Bitmap("assets.omicron.png");
    /// <summary>
    /// The hero image runs from y 0, which is above the card that starts at y 86. The constructor
    /// builds the window shape from this same rectangle, so the painted figure and the clickable
    /// outline line up.
    /// </summary>
    private readonly Rectangle _heroBounds = new(510, 0, 300, 455);
    /// <summary>
    /// Eight hours replaces HttpClient's default timeout of 100 seconds, which a large package
    /// download could easily exceed.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromHours(8) };
    /// <summary>
    /// Every config, version-marker and extraction path is resolved under this folder. A testRoot
    /// passed to the constructor replaces it.
    /// </summary>
    private readonly string _root = AppContext.BaseDirectory;
    private PatcherConfig _config = new();
    /// <summary>
    /// Packages still to install, in the order the manifest returns them. Each check replaces this
    /// list, and it is cleared after a successful install.
    /// </summary>
    private IReadOnlyList<ReleasePackage> _pending = Array.Empty<ReleasePackage>();
    /// <summary>
    /// While this is true, the FormClosing handler cancels any close, so files are never left
    /// half-extracted by closing the window.
    /// </summary>
    private bool _busy;
    private ReleaseManifest? _manifest;
    /// <summary>
    /// Self-update is off in preview mode, with a test root, or when the caller asks to skip it, so
    /// test runs never replace the running launcher.
    /// </summary>
    private readonly bool _allowSelfUpdate;

    public PatcherForm(bool preview = false, string? testRoot = null, bool skipSelfUpdate = false)
    {
        _allowSelfUpdate = !preview && testRoot == null && !skipSelfUpdate;
        if (testRoot != null) _root = Path.GetFullPath(testRoot);
        Text = "Omicron — Act I";
        ClientSize = new Size(840, 520);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(24, 23, 22);
        FormBorderStyle = FormBorderStyle.None;
        DoubleBuffered = true;
        AutoScaleMode = AutoScaleMode.None;
        MaximizeBox = false;
        Icon = ThemeAssets.Icon();

        _title.SetBounds(125, 123, 380, 59);
        _subtitle.SetBounds(129, 182, 380, 23);
        _status.SetBounds(65, 223, 420, 55);
        _progress.SetBounds(65, 293, 425, 20);
        _update.SetBounds(65, 342, 202, 46);
        _play.SetBounds(285, 342, 205, 46);
        _minimize.SetBounds(744, 98, 31, 26);
        _close.SetBounds(780, 98, 31, 26);
        _releaseTitle.SetBounds(79, 409, 396, 22);
        _releaseDate.SetBounds(79, 435, 396, 20);
        _devlog.SetBounds(79, 458, 396, 20);
        _versions.SetBounds(65, 489, 425, 18);
        Controls.AddRange([_title, _subtitle, _status, _progress, _update, _play, _close, _minimize, _devlog, _releaseTitle, _releaseDate, _versions]);
        _devlog.LinkClicked += (_, _) =>
        {
            try
            {
                Process.Start(new ProcessStartInfo(DevelopmentLogUrl) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Could not open the development log: " + ex.Message, "Omicron", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        };
        _close.Click += (_, _) => Close();
        _minimize.Click += (_, _) => WindowState = FormWindowState.Minimized;
        // Every close attempt passes through here, including the close button and Alt+F4.
        FormClosing += (_, e) =>
        {
            if (_busy)
            {
                e.Cancel = true;
                _status.Text = "Please wait for the current update to finish.";
            }
        };
        MouseDown += (_, e) =>
        {
            if (e.Button == MouseButtons.Left)
            {
                ReleaseCapture();
                SendMessage(Handle, 161, 2, 0);
            }
        };

        // The window shape starts as the rounded card. Rows of the hero image are then added so
        // the figure can rise above the card instead of being clipped.
        using var path = ThemeAssets.Round(new Rectangle(16, 86, 808, 420), 18);
        var region = new Region(path);
        // The image is scaled to _heroBounds.Size so its pixel coordinates match where OnPaint
        // draws it. Each row is scanned for runs of pixels with alpha at least 128, and each run
        // becomes a one-pixel-high rectangle. For example, opaque pixels at x 10 through 19 on row
        // 5 add a 10-wide rectangle at (520, 5).
        using (var alpha = new Bitmap(_hero, _heroBounds.Size))
        {
            for (var y = 0; y < alpha.Height; y++)
            {
                var start = -1;
                for (var x = 0; x < alpha.Width; x++)
                {
                    if (alpha.GetPixel(x, y).A >= 128)
                    {
                        if (start < 0)
                        {
                            start = x;
                        }
                        continue;
                    }

                    if (start >= 0)
                    {
                        region.Union(new Rectangle(_heroBounds.X + start, _heroBounds.Y + y, x - start, 1));
                        start = -1;
                    }
                }

                // A run that reaches the right edge has no transparent pixel to close it, so it is
                // added here.
                if (start >= 0)
                {
                    region.Union(new Rectangle(_heroBounds.X + start, _heroBounds.Y + y, alpha.Width - start, 1));
                }
            }
        }
        Region = region;
        _update.Click += async (_, _) => await InstallAsync();
        _play.Click += (_, _) => LaunchGame();
        // In preview mode nothing is fetched, and RenderPreview supplies sample text instead.
        if (!preview) Shown += async (_, _) => await CheckAsync();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using var path = ThemeAssets.Round(new Rectangle(16, 86, 808, 420), 18);
        using var backgroundBrush = new LinearGradientBrush(new Rectangle(16, 86, 808, 420), Color.FromArgb(35, 32, 29), Color.FromArgb(14, 15, 17), 90);
        g.FillPath(backgroundBrush, path);
        using var border = new Pen(Color.FromArgb(131, 106, 67), 1.5f);
        g.DrawPath(border, path);
        using var divider = new Pen(Color.FromArgb(56, 49, 39));
        g.DrawLine(divider, 45, 211, 487, 211);
        g.DrawImage(_emblem, new Rectangle(65, 126, 48, 48));
        // Eight translucent ellipses are drawn from largest to smallest, each with alpha 6, so the
        // glow grows denser toward the centre. At i = 8 the ellipse is 270 by 368 at (513, 123);
        // at i = 1 it is 200 by 256 at (548, 193).
        for (var i = 8; i >= 1; i--)
        {
            using var glow = new SolidBrush(Color.FromArgb(6, 118, 104, 77));
            g.FillEllipse(glow, 553 - i * 5, 203 - i * 10, 190 + i * 10, 240 + i * 16);
        }
        using (var groundShadowBrush = new LinearGradientBrush(new Rectangle(519, 417, 292, 73), Color.FromArgb(4, 18, 18, 20), Color.FromArgb(215, 10, 11, 13), 90))
        {
            g.FillRectangle(groundShadowBrush, 519, 417, 292, 73);
        }
        g.DrawImage(_hero, _heroBounds);
        // Blend the bottom edge into the card so the model's feet meet the
        // interface seamlessly instead of being cropped by the window.
        using (var bottomBlend = new LinearGradientBrush(new Rectangle(519, 420, 292, 46), Color.FromArgb(0, 12, 13, 15), Color.FromArgb(230, 12, 13, 15), 90))
        {
            g.FillRectangle(bottomBlend, 519, 420, 292, 46);
        }
        using (var releasePath = ThemeAssets.Round(new Rectangle(65, 400, 425, 83), 7))
        using (var releaseBrush = new SolidBrush(Color.FromArgb(215, 17, 18, 20)))
        using (var releaseBorder = new Pen(Color.FromArgb(74, 64, 48)))
        {
            g.FillPath(releaseBrush, releasePath);
            g.DrawPath(releaseBorder, releasePath);
        }
        using (var heroName = new Font("Georgia", 15, FontStyle.Bold))
        using (var heroNameBrush = new SolidBrush(Color.FromArgb(193, 168, 119)))
        using (var centerFormat = new StringFormat { Alignment = StringAlignment.Center })
        using (var heroCaption = new Font("Segoe UI", 8))
        using (var captionBrush = new SolidBrush(Color.FromArgb(137, 130, 117)))
        {
            g.DrawString("AZRAEL", heroName, heroNameBrush, new RectangleF(532, 461, 266, 26), centerFormat);
            g.DrawString("OMICRON  ·  ACT I", heroCaption, captionBrush, new RectangleF(532, 490, 266, 18), centerFormat);
        }
    }

    /// <summary>
    /// Fills the labels with sample values, then shows the window far off-screen so it can be
    /// rendered without appearing. It captures the window, then copies the capture onto a grey
    /// backdrop through the window Region, so the saved PNG shows the shaped outline rather than a
    /// plain rectangle.
    /// </summary>
    public void RenderPreview(string path)
    {
        _status.Text = "Client is up to date.";
        _releaseTitle.Text = "Seasonal Themes & Refinement";
        _releaseDate.Text = "v6.72  ·  14 October 2026";
        _versions.Text = "CLIENT v6.72  ·  LAUNCHER 2.1.2  ·  Verified downloads";
        _progress.Value = 100;
        _update.Enabled = true;
        _play.Enabled = true;
        StartPosition = FormStartPosition.Manual;
        Location = new Point(-32000, -32000);
        Show();
        PerformLayout();
        using var rawImage = new Bitmap(Width, Height);
        DrawToBitmap(rawImage, new Rectangle(0, 0, Width, Height));
        using var image = new Bitmap(Width, Height);
        using var surroundings = Graphics.FromImage(image);
        surroundings.Clear(Color.FromArgb(67, 70, 75));
        // The constructor always assigns Region, so the exception only fires if something has
        // cleared it since.
        using var clip = (Region ?? throw new InvalidOperationException("Window shape is missing.")).Clone();
        surroundings.SetClip(clip, CombineMode.Replace);
        surroundings.DrawImageUnscaled(rawImage, 0, 0);
        image.Save(path, ImageFormat.Png);
        Hide();
    }

    /// <summary>
    /// Any failure, from config parsing to the self-update, is caught at the bottom. There it is
    /// shown in the status line and the update button is enabled so the user can retry.
    /// </summary>
    private async Task CheckAsync()
    {
        try
        {
            var configPath = Path.Combine(_root, "patcher-config.json");
            // If the file is missing the defaults are kept, and a JSON null also falls back to
            // defaults.
            if (File.Exists(configPath)) _config = JsonSerializer.Deserialize<PatcherConfig>(await File.ReadAllTextAsync(configPath), JsonOptions()) ?? new();
            // EnsureSlash matters here. Without a trailing slash, relative Uri resolution replaces
            // the last segment of the base, so a base ending in "/game" would lose "game" from the
            // manifest URL.
            var manifestUrl = new Uri(new Uri(EnsureSlash(_config.BaseUrl)), "patch-data/latest.json").ToString();
            using var request = new HttpRequestMessage(HttpMethod.Get, manifestUrl);
            // No-cache asks caches along the way not to return a stale manifest.
            request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
            using var response = await _http.SendAsync(request);
            response.EnsureSuccessStatusCode();
            var json = await response.Content.ReadAsStringAsync();
            _manifest = JsonSerializer.Deserialize<ReleaseManifest>(json, JsonOptions()) ?? throw new InvalidDataException("The release manifest is empty.");
            if (_manifest.DevelopmentLog != null)
            {
                _releaseTitle.Text = _manifest.DevelopmentLog.Title;
                _releaseDate.Text = _manifest.DevelopmentLog.Version;
                // Only a year-month-day value is appended, shown as day, full month name and year.
                // Any other format leaves just the version.
                if (DateTime.TryParseExact(
                    _manifest.DevelopmentLog.Date,
                    "yyyy-MM-dd",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out var releaseDate
                ))
                {
                    _releaseDate.Text += "  ·  " + releaseDate.ToString(
                        "d MMMM yyyy",
                        CultureInfo.InvariantCulture
                    );
                }
            }

            if (_allowSelfUpdate && _manifest.Launcher != null)
            {
                SetBusy(true);
                try
                {
                    if (await LauncherSelfUpdate.TryStartAsync(
                        _http,
                        _config.BaseUrl,
                        _manifest.Launcher,
                        _root,
                        Application.ExecutablePath,
                        text => _status.Text = text))
                    {
                        // _busy has to be cleared before Close, because while it is set the
                        // FormClosing handler would cancel the close.
                        SetBusy(false);
                        Close();
                        return;
                    }
                }
                finally
                {
                    SetBusy(false);
                }
            }

            // A missing marker file gives an empty string, which the versions label shows as "not
            // installed".
            var installed = File.Exists(Path.Combine(_root, ".patch-version")) ? (await File.ReadAllTextAsync(Path.Combine(_root, ".patch-version"))).Trim() : "";
            var hasClient = File.Exists(Path.Combine(_root, _config.GameExecutable));
            _pending = _manifest.PackagesFor(hasClient, installed);
            // The client counts as complete only when its executable exists and the manifest
            // reports nothing pending for the installed version.
            var complete = hasClient && _pending.Count == 0;
            // ToString(3) shows major.minor.build of the launcher assembly version.
            _versions.Text = "CLIENT " + (string.IsNullOrWhiteSpace(installed) ? "not installed" : installed) + "  ·  LAUNCHER " + Assembly.GetExecutingAssembly().GetName().Version!.ToString(3);
            _update.Enabled = !complete;
            _play.Enabled = complete;
            if (complete)
            {
                LauncherMigration.TryRemove(_root, Application.ExecutablePath, null);
                LegacyLauncherCleanup.TryRemove(_root, Application.ExecutablePath);
                _status.Text = "Client is up to date (" + _manifest.Version + ").";
            }
            else if (!hasClient && _manifest.Base != null)
                _status.Text = $"New installation: full client + {_manifest.Patches.Count} updates ({FormatBytes(_pending.Sum(p => p.ArchiveSize))}).";
            else
                _status.Text = $"{_pending.Count} updates available ({FormatBytes(_pending.Sum(p => p.ArchiveSize))}).";
        }
        catch (Exception ex) { _status.Text = "Update server unavailable: " + ex.Message; _update.Enabled = true; }
    }

    /// <summary>
    /// Unlike InstallAsync, this does not set the busy state or check whether the game is running.
    /// Because CheckAsync swallows its own errors, a null manifest is the only sign here that
    /// loading failed.
    /// </summary>
    internal async Task TestUpdateAsync()
    {
        await CheckAsync();
        if (_manifest == null) throw new InvalidDataException("Test manifest did not load.");
        for (var i = 0; i < _pending.Count; i++) await InstallPackageAsync(_pending[i], i + 1, _pending.Count);
    }

    private async Task InstallAsync()
    {
        // Reaching this point without a manifest means the first check failed, so the check is
        // retried once before giving up.
        if (_manifest == null) { await CheckAsync(); if (_manifest == null) return; }
        // With nothing pending, a click only refreshes the status through another check.
        if (_pending.Count == 0) { await CheckAsync(); return; }
        // The process is looked up by the executable name without its extension. Files in use by
        // the game could not be overwritten during extraction.
        if (Process.GetProcessesByName(Path.GetFileNameWithoutExtension(_config.GameExecutable)).Any(p => !p.HasExited))
        { MessageBox.Show(this, "Please close the game before updating.", "Omicron", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        SetBusy(true);
        try
        {
            for (var i = 0; i < _pending.Count; i++) await InstallPackageAsync(_pending[i], i + 1, _pending.Count);
            _status.Text = "Client is up to date (" + _manifest.Version + ").";
            _progress.Value = 100;
            _play.Enabled = File.Exists(Path.Combine(_root, _config.GameExecutable));
            _pending = Array.Empty<ReleasePackage>();
            LauncherMigration.TryRemove(_root, Application.ExecutablePath, null);
            LegacyLauncherCleanup.TryRemove(_root, Application.ExecutablePath);
        }
        catch (Exception ex)
        { MessageBox.Show(this, ex.Message, "Update failed", MessageBoxButtons.OK, MessageBoxIcon.Error); _status.Text = "Update failed. You can try again."; }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// Downloads one package to a uniquely named temp file and checks its length against the
    /// manifest size when one is given, then its SHA-256. It resolves every entry's target path
    /// before writing anything, then extracts. The version marker is written only after all entries
    /// succeed, so an interrupted multi-package run records the last package that completed.
    /// </summary>
    private async Task InstallPackageAsync(ReleasePackage package, int number, int count)
    {
        if (string.IsNullOrWhiteSpace(package.ArchiveUrl) || string.IsNullOrWhiteSpace(package.ArchiveSha256)) throw new InvalidDataException("Incomplete package manifest: " + package.Version);
        var archive = Path.Combine(Path.GetTempPath(), "Omicron-" + Guid.NewGuid().ToString("N") + ".zip");
        try
        {
            // The leading slash is trimmed so the archive path resolves under the base URL's
            // folder rather than the host root.
            var url = new Uri(new Uri(EnsureSlash(_config.BaseUrl)), package.ArchiveUrl.TrimStart('/'));
            _status.Text = $"Downloading package {number}/{count} ({package.Version})…";
            // ResponseHeadersRead streams the body instead of buffering the whole archive in
            // memory.
            using var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();
            // When the server sends no Content-Length, the manifest size serves as the progress
            // total.
            var total = response.Content.Headers.ContentLength ?? package.ArchiveSize;
            using (var source = await response.Content.ReadAsStreamAsync())
            using (var target = new FileStream(archive, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024, true))
            {
                var buffer = new byte[1024 * 1024];
                long read = 0;
                int n;
                while ((n = await source.ReadAsync(buffer)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, n));
                    read += n;
                    // For example, 5 MB read of a 20 MB total sets the bar to 25. An unknown or
                    // zero total keeps it at 0.
                    _progress.Value = total > 0 ? (int)Math.Min(100, read * 100 / total) : 0;
                    _status.Text = $"Package {number}/{count}: {FormatBytes(read)} / {FormatBytes(total)} ({package.Version})";
                }
            }
            if (package.ArchiveSize > 0 && new FileInfo(archive).Length != package.ArchiveSize) throw new InvalidDataException("Package size mismatch: " + package.Version);
            _status.Text = $"Verifying package {number}/{count} ({package.Version})…";
            using (var verify = File.OpenRead(archive))
            {
                var hash = Convert.ToHexString(await SHA256.HashDataAsync(verify)).ToLowerInvariant();
                if (!hash.Equals(package.ArchiveSha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Package checksum mismatch: " + package.Version);
            }
            _status.Text = $"Installing package {number}/{count} ({package.Version})…";
            _progress.Value = 0;
            using var zip = ZipFile.OpenRead(archive);
            var rootFull = Path.GetFullPath(_root);
            // All target paths are computed before any extraction, so a bad or duplicate path
            // aborts the package before a single file is written.
            var targets = zip.Entries.Select(e => PackagePaths.Target(rootFull, e.FullName)).ToArray();
            // The comparison ignores case, so two entries differing only in letter case count as
            // duplicates.
            if (targets.Distinct(StringComparer.OrdinalIgnoreCase).Count() != targets.Length) throw new InvalidDataException("Duplicate path in package.");
            for (var i = 0; i < zip.Entries.Count; i++)
            {
                var entry = zip.Entries[i];
                var target = targets[i];
                // Zip entries with an empty Name are directory entries.
                if (string.IsNullOrEmpty(entry.Name)) Directory.CreateDirectory(target);
                else
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    // The running launcher's own executable is skipped, since a package may carry
                    // a copy of it.
                    if (!string.Equals(target, Application.ExecutablePath, StringComparison.OrdinalIgnoreCase)) entry.ExtractToFile(target, true);
                }
                _progress.Value = (i + 1) * 100 / Math.Max(1, zip.Entries.Count);
                // Yielding on entries 0, 25, 50 and so on lets the UI repaint the progress bar
                // during long extractions.
                if (i % 25 == 0) await Task.Yield();
            }
            await File.WriteAllTextAsync(Path.Combine(_root, ".patch-version"), package.Version);
        }
        finally { try { if (File.Exists(archive)) File.Delete(archive); } catch { } }
    }

    private void LaunchGame()
    {
        var path = Path.Combine(_root, _config.GameExecutable);
        if (!File.Exists(path)) { MessageBox.Show("Game executable not found: " + _config.GameExecutable); return; }
        // The game runs with the install root as its working directory, and the launcher closes
        // once it has started.
        Process.Start(new ProcessStartInfo(path) { WorkingDirectory = _root, UseShellExecute = true });
        Close();
    }

    /// <summary>
    /// Update is enabled only when idle with packages pending. Play is enabled only when idle,
    /// nothing is pending and the game executable exists.
    /// </summary>
    private void SetBusy(bool busy) { _busy = busy; _close.Enabled = !busy; _update.Enabled = !busy && _pending.Count > 0; _play.Enabled = !busy && _pending.Count == 0 && File.Exists(Path.Combine(_root, _config.GameExecutable)); UseWaitCursor = busy; }
    /// <summary>
    /// Property names are matched against snake_case JSON keys without regard to case, so
    /// ArchiveUrl is read from "archive_url".
    /// </summary>
    internal static JsonSerializerOptions JsonOptions() => new() { PropertyNameCaseInsensitive = true, PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
    private static string EnsureSlash(string s) => s.EndsWith('/') ? s : s + "/";
    /// <summary>
    /// Below 1 MiB the value is shown in KB with one decimal, so 512 shows as "0.5 KB". Below 1 GiB
    /// it is shown in MB, so 1572864 shows as "1.5 MB". Anything larger is shown in GB with two
    /// decimals.
    /// </summary>
    private static string FormatBytes(long value) => value < 1024 * 1024 ? $"{value / 1024.0:0.0} KB" : value < 1024L * 1024 * 1024 ? $"{value / 1024.0 / 1024:0.0} MB" : $"{value / 1024.0 / 1024 / 1024:0.00} GB";
}
