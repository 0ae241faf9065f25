/*
 * Replaces the running launcher with a newer release, using two processes. TryStartAsync runs in
 * the current launcher: it checks the release, downloads it into a fresh staging folder, verifies
 * its size, SHA-256 and file version, copies the current launcher there as a helper, writes
 * plan.json and starts the helper with --apply-self-update. Apply runs in that helper: it checks
 * the plan and the folder layout again, waits for the old launcher to exit, swaps the files with
 * File.Replace while keeping the old copy, and records the outcome in result.json. If something
 * fails after the swap, it puts the old launcher back when both hashes still match, then restarts
 * whichever launcher is in place if asked.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;

namespace FenraVan;

/// <summary>
/// Launcher entry from the release manifest. ArchiveSha256 must be 64 hex digits, and ArchiveSize
/// is the exact byte count, from 1 byte to 512 MiB.
/// </summary>
internal sealed class LauncherRelease
{
    public string Version { get; set; } = "";
    public string ArchiveUrl { get; set; } = "";
    public string ArchiveSha256 { get; set; } = "";
    public long ArchiveSize { get; set; }
}

/// <summary>
/// TryStartAsync writes this as plan.json and Apply reads it back. OldHash and NewHash are the
/// SHA-256 of the launcher before and after, and ParentPid is the launcher process the helper waits
/// for.
/// </summary>
internal sealed class LauncherUpdatePlan
{
    public string Root { get; set; } = "";
    public int ParentPid { get; set; }
    public string OldHash { get; set; } = "";
    public string NewHash { get; set; } = "";
    /// <summary>
    /// Restart set to false, or RestartProbe set to true, counts as a test mode and needs the
    /// self-update test marker in the root.
    /// </summary>
    public bool Restart { get; set; } = true;
    public bool RestartProbe { get; set; }
}

internal static class LauncherSelfUpdate
{
    internal const string Name = "Omicron_Patcher.exe";

    /// <summary>
    /// Lowercase hex SHA-256 of the whole file, so results can be compared with manifest hashes
    /// ignoring case.
    /// </summary>
    internal static string Hash(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    internal static void RequireHash(string hash)
    {
        // Example: a 64-character hex string passes, while a 63-character one, or one containing
        // 'g', throws.
        if (hash.Length != 64 || hash.Any(c => !Uri.IsHexDigit(c)))
        {
            throw new InvalidDataException("Invalid launcher checksum.");
        }
    }

    internal static Version ParseVersion(string text)
    {
        if (!Version.TryParse(text, out var version) ||
            version.Major < 0 || version.Minor < 0 || version.Build < 0)
        {
            throw new InvalidDataException("Invalid launcher version.");
        }
        return new Version(version.Major, version.Minor, version.Build, Math.Max(0, version.Revision));
    }

    internal static Uri DownloadUri(string baseUrl, string relativeUrl)
    {
        var origin = new Uri(baseUrl.TrimEnd('/') + "/");
        var uri = new Uri(origin, relativeUrl);
        if (origin.Scheme != "https" || uri.Scheme != "https" || uri.Authority != origin.Authority ||
            !string.IsNullOrEmpty(uri.UserInfo) || !uri.AbsolutePath.StartsWith("/patch-data/", StringComparison.Ordinal) ||
            !uri.AbsolutePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ||
            !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment))
        {
            throw new InvalidDataException("Launcher updates require a same-origin HTTPS executable URL.");
        }
        return uri;
    }

    internal static void RequireLocalPath(string root, string path)
    {
        root = Path.GetFullPath(root);
        path = Path.GetFullPath(path);
        // The separator added to root stops a sibling such as "C:\game2" from passing as inside
        // "C:\game".
        if (!path.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Launcher path leaves its installation.");
        }
        // Walks from the path up to and including root itself. Parts that do not exist yet are
        // skipped, so a staging folder can be checked before it is created.
        for (string? current = path; current is not null && !string.Equals(current, Path.GetDirectoryName(root), StringComparison.OrdinalIgnoreCase); current = Path.GetDirectoryName(current))
        {
            if ((File.Exists(current) || Directory.Exists(current)) &&
                (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
            {
                throw new InvalidDataException("Launcher update paths cannot be symbolic links.");
            }
        }
    }

    internal static async Task<bool> TryStartAsync(
        HttpClient http,
        string baseUrl,
        LauncherRelease release,
        string root,
        string executable,
        Action<string> status,
        bool restart = true,
        bool restartProbe = false)
    {
        root = Path.GetFullPath(root);
        var target = Path.Combine(root, Name);
        // Returns false with nothing downloaded when this process is not the launcher file in
        // root, when the release is not newer than this assembly, or when the file already has the
        // release hash.
        if (!string.Equals(Path.GetFullPath(executable), target, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        RequireLocalPath(root, target);
        RequireHash(release.ArchiveSha256);
        if (ParseVersion(release.Version) <= ParseVersion(Assembly.GetExecutingAssembly().GetName().Version!.ToString()))
        {
            return false;
        }
        if ((!restart || restartProbe) && !File.Exists(Path.Combine(root, ".omicron-self-update-test-only")))
        {
            throw new InvalidDataException("Isolated test marker required.");
        }
        if (release.ArchiveSize <= 0 || release.ArchiveSize > 512L * 1024 * 1024)
        {
            throw new InvalidDataException("Invalid launcher update size.");
        }

        var currentHash = Hash(target);
        if (currentHash.Equals(release.ArchiveSha256, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        var url = DownloadUri(baseUrl, release.ArchiveUrl);
        // The random folder name in "N" format is 32 hex digits, which is the form Apply checks
        // with Guid.TryParseExact.
        var directory = Path.Combine(root, ".omicron-launcher-updates", Guid.NewGuid().ToString("N"));
        RequireLocalPath(root, directory);
        Directory.CreateDirectory(directory);
        var staged = Path.Combine(directory, "new.exe");
        status("Updating the launcher. Please wait...");
        // ResponseHeadersRead lets the body stream to disk in 1 MiB chunks instead of being
        // buffered whole.
        using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();
        // After redirects, the request message holds the final URI, and it must still be HTTPS on
        // the same host and port.
        if (response.RequestMessage?.RequestUri?.Scheme != "https" ||
            response.RequestMessage.RequestUri.Authority != url.Authority)
        {
            throw new InvalidDataException("Unsafe launcher redirect.");
        }
        using (var source = await response.Content.ReadAsStreamAsync())
        using (var dest = new FileStream(staged, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            var buffer = new byte[1024 * 1024];
            long total = 0;
            int read;
            while ((read = await source.ReadAsync(buffer)) > 0)
            {
                total += read;
                // Counting bytes while reading stops an oversize body as soon as it passes the
                // declared size; the check after the loop catches a body that is too short.
                if (total > release.ArchiveSize)
                {
                    throw new InvalidDataException("Launcher update exceeds its declared size.");
                }
                await dest.WriteAsync(buffer.AsMemory(0, read));
            }
            if (total != release.ArchiveSize)
            {
                throw new InvalidDataException("Launcher update size mismatch.");
            }
        }
        if (!Hash(staged).Equals(release.ArchiveSha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Launcher update checksum mismatch.");
        }
        // The file version stored in the executable must equal the manifest version once both are
        // normalized.
        if (ParseVersion(FileVersionInfo.GetVersionInfo(staged).FileVersion ?? "") != ParseVersion(release.Version))
        {
            throw new InvalidDataException("Downloaded launcher version mismatch.");
        }

        var helper = Path.Combine(directory, "helper.exe");
        // The running launcher cannot overwrite its own file, so a copy of it in the staging
        // folder does the swap after this process exits.
        File.Copy(target, helper);
        var plan = Path.Combine(directory, "plan.json");
        File.WriteAllText(plan, JsonSerializer.Serialize(new LauncherUpdatePlan
        {
            Root = root,
            ParentPid = Environment.ProcessId,
            OldHash = currentHash,
            NewHash = release.ArchiveSha256,
            Restart = restart,
            RestartProbe = restartProbe
        }));
        // A null return from Process.Start counts as failure. A true result tells the caller that
        // the helper is running and will wait for this process to exit.
        if (Process.Start(new ProcessStartInfo(helper)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            WorkingDirectory = directory,
            ArgumentList = { "--apply-self-update", plan }
        }) is null)
        {
            throw new IOException("Could not start the launcher replacement helper.");
        }
        status("Restarting the updated launcher...");
        return true;
    }

    /// <summary>
    /// Returns 0 when the new launcher is in place and, if asked, restarted, and 1 on any failure.
    /// Program uses this value as the process exit code.
    /// </summary>
    internal static int Apply(string planPath)
    {
        string? root = null;
        string? target = null;
        string? backup = null;
        string? result = null;
        LauncherUpdatePlan? plan = null;
        var replaced = false;
        try
        {
            planPath = Path.GetFullPath(planPath);
            plan = JsonSerializer.Deserialize<LauncherUpdatePlan>(File.ReadAllText(planPath))
                ?? throw new InvalidDataException("Missing launcher update plan.");
            root = Path.GetFullPath(plan.Root);
            target = Path.Combine(root, Name);
            var directory = Path.GetDirectoryName(planPath)!;
            RequireLocalPath(root, planPath);
            RequireLocalPath(root, target);
            var updatesDir = Path.Combine(root, ".omicron-launcher-updates");
            // The plan must sit as plan.json in a GUID-named folder directly under the updates
            // folder of its root.
            if (!string.Equals(Path.GetDirectoryName(directory), updatesDir, StringComparison.OrdinalIgnoreCase) ||
                !Guid.TryParseExact(Path.GetFileName(directory), "N", out _) ||
                Path.GetFileName(planPath) != "plan.json")
            {
                throw new InvalidDataException("Invalid launcher update staging directory.");
            }
            // Requires this process to be the helper.exe copy in that same folder, so the launcher
            // in root is never the one doing the replacing.
            if (!string.Equals(Path.GetFullPath(Application.ExecutablePath), Path.Combine(directory, "helper.exe"), StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Launcher replacement must run from its staging helper.");
            }
            if ((!plan.Restart || plan.RestartProbe) &&
                !File.Exists(Path.Combine(root, ".omicron-self-update-test-only")))
            {
                throw new InvalidDataException("Test modes require an isolated test root.");
            }
            RequireHash(plan.OldHash);
            RequireHash(plan.NewHash);
            var source = Path.Combine(directory, "new.exe");
            backup = Path.Combine(directory, "previous.exe");
            result = Path.Combine(directory, "result.json");
            RequireLocalPath(root, source);
            RequireLocalPath(root, backup);
            if (!Hash(source).Equals(plan.NewHash, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Staged launcher checksum mismatch.");
            }

            // GetProcessById throws ArgumentException when no such process is running; that
            // exception is caught below and treated as the parent having already exited.
            if (plan.ParentPid > 0)
            {
                try
                {
                    using var parent = Process.GetProcessById(plan.ParentPid);
                    if (!parent.HasExited)
                    {
                        // A live process with that id must be the launcher in root, and it then
                        // gets 45 seconds to close before anything is replaced.
                        if (!string.Equals(parent.MainModule?.FileName, target, StringComparison.OrdinalIgnoreCase))
                        {
                            throw new InvalidDataException("Unexpected launcher parent process.");
                        }
                        if (!parent.WaitForExit(45000))
                        {
                            throw new IOException("Previous launcher did not close; no files replaced.");
                        }
                    }
                }
                catch (ArgumentException) { }
            }
            else if (plan.Restart)
            {
                // With no parent id, only a run that will not restart may continue.
                throw new InvalidDataException("Missing launcher parent process.");
            }

            // A launcher that changed after TryStartAsync hashed it is left as it is.
            if (!Hash(target).Equals(plan.OldHash, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Launcher changed before replacement.");
            }
            // Moves new.exe over the launcher and keeps the old launcher as previous.exe, which
            // the rollback below uses.
            File.Replace(source, target, backup, true);
            replaced = true;
            if (!Hash(target).Equals(plan.NewHash, StringComparison.OrdinalIgnoreCase) ||
                !Hash(backup).Equals(plan.OldHash, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Launcher replacement verification failed.");
            }
            File.WriteAllText(result, JsonSerializer.Serialize(new { replaced = true, rollbackVerified = true, oldHash = plan.OldHash, newHash = plan.NewHash }));
            if (plan.Restart)
            {
                // A normal restart goes through the shell with a visible window. A probe restart
                // runs hidden and passes the path of restarted.json, where the probe mode in
                // Program writes its report.
                var restartInfo = new ProcessStartInfo(target)
                {
                    UseShellExecute = !plan.RestartProbe,
                    WorkingDirectory = root,
                    CreateNoWindow = plan.RestartProbe,
                    WindowStyle = plan.RestartProbe ? ProcessWindowStyle.Hidden : ProcessWindowStyle.Normal
                };
                if (plan.RestartProbe)
                {
                    restartInfo.ArgumentList.Add("--self-update-restarted-probe");
                    restartInfo.ArgumentList.Add(Path.Combine(directory, "restarted.json"));
                }
                if (Process.Start(restartInfo) is null)
                {
                    throw new IOException("Could not restart the launcher.");
                }
            }
            return 0;
        }
        catch (Exception ex)
        {
            var rollbackVerified = false;
            try
            {
                // Rolls back only when the swap happened and both files still hold their expected
                // hashes. A copy of the backup is swapped in, so previous.exe stays in place.
                if (replaced && plan is not null && target is not null && backup is not null &&
                    Hash(backup).Equals(plan.OldHash, StringComparison.OrdinalIgnoreCase) &&
                    Hash(target).Equals(plan.NewHash, StringComparison.OrdinalIgnoreCase))
                {
                    var copy = Path.Combine(Path.GetDirectoryName(backup)!, "rollback.exe");
                    File.Copy(backup, copy);
                    File.Replace(copy, target, null, true);
                    rollbackVerified = Hash(target).Equals(plan.OldHash, StringComparison.OrdinalIgnoreCase);
                }
                if (result is not null)
                {
                    File.WriteAllText(result, JsonSerializer.Serialize(new { replaced = false, rollbackVerified, error = ex.Message }));
                }
                // Restarts only a launcher that holds the old hash, whether it was never replaced
                // or was rolled back, and passes --skip-self-update-once so it does not retry the
                // update right away.
                if (plan?.Restart == true && target is not null && File.Exists(target) &&
                    Hash(target).Equals(plan.OldHash, StringComparison.OrdinalIgnoreCase))
                {
                    Process.Start(new ProcessStartInfo(target)
                    {
                        UseShellExecute = true,
                        WorkingDirectory = root!,
                        ArgumentList = { "--skip-self-update-once" }
                    });
                }
            }
            catch { }
            // Errors during rollback, reporting or restart are swallowed, so a failure always ends
            // with 1.
            return 1;
        }
    }
}
