/*
 * Runs a fixed array of named checks in order and stops at the first one that throws. Each check
 * either passes a boolean to Expect or passes an action to Refused, and both report failure by
 * throwing, so the catch in Run names the check through current. All checks share the one root
 * folder, and their order matters: the legacy-cleanup check relies on FenraVan.exe, which the
 * migration check before it writes and leaves in place.
 */
using System.Text.Json;

namespace FenraVan;

/// <summary>
/// The program's own checks of the rules its jobs rest on, run by --self-test in a temporary
/// folder marked .omicron-test-only. Writes {"passed":true} to the result path, or passed false
/// with the first failing check named.
/// </summary>
internal static class PatcherTests
{
    internal static void Run(string resultPath)
    {
        // The GUID in "N" format is 32 hex digits without hyphens, so runs that overlap get
        // separate folders.
        var root = Path.Combine(Path.GetTempPath(), "omicron-self-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        File.WriteAllText(Path.Combine(root, ".omicron-test-only"), "");
        var running = Path.Combine(root, LauncherSelfUpdate.Name);
        var wrapper = Path.Combine(root, "OmicronPatcher.exe");
        var legacy = Path.Combine(root, "FenraVan.exe");
        // single has no Base. The checks expect its archive to come back as one package, 2.0, for
        // a new install, and nothing once 2.0 is installed. patched expects 1.0, 1.1 and 1.2 in
        // that order for a new install, and only what follows the installed version otherwise.
        var single = new ReleaseManifest { Version = "2.0", ArchiveUrl = "client.zip", ArchiveSha256 = new string('a', 64), ArchiveSize = 1 };
        var patched = new ReleaseManifest { Version = "1.2", Base = new() { Version = "1.0" }, Patches = [new() { Version = "1.1" }, new() { Version = "1.2" }] };
        // The array is run top to bottom. The last two checks read and overwrite the same launcher
        // files in root.
        var checks = new (string Name, Action Run)[]
        {
            ("PackagesFor without Base", () => Expect(Versions(single.PackagesFor(false, "")) == "2.0" && single.PackagesFor(true, "2.0").Count == 0)),
            ("PackagesFor a new install", () => Expect(Versions(patched.PackagesFor(false, "")) == "1.0 1.1 1.2")),
            ("PackagesFor an installed patch", () => Expect(Versions(patched.PackagesFor(true, "1.1")) == "1.2")),
            ("PackagesFor up to date", () => Expect(patched.PackagesFor(true, "1.2").Count == 0)),
            ("PackagePaths.Target nested entry", () => Expect(PackagePaths.Target(root, "data/maps/town.map") == Path.Combine(root, "data", "maps", "town.map"))),
            ("PackagePaths.Target refuses ../x", () => Refused(() => PackagePaths.Target(root, "../x"))),
            ("PackagePaths.Target refuses a rooted path", () => Refused(() => PackagePaths.Target(root, "/omicron-outside.txt"))),
            ("DownloadUri refuses plain http", () => Refused(() => LauncherSelfUpdate.DownloadUri("http://localhost/", "patch-data/Omicron_Patcher.exe"))),
            ("DownloadUri refuses another host", () => Refused(() => LauncherSelfUpdate.DownloadUri("https://localhost/", "https://example.com/patch-data/Omicron_Patcher.exe"))),
            ("RequireHash refuses a short hash", () => Refused(() => LauncherSelfUpdate.RequireHash("abc"))),
            ("ParseVersion refuses text", () => Refused(() => LauncherSelfUpdate.ParseVersion("text"))),
            ("LauncherMigration.TryRemove", () =>
            {
                // These are three launchers: the running one, an old one whose hash is accepted,
                // and an old one whose hash is not accepted.
                File.WriteAllText(running, "current launcher");
                File.WriteAllText(wrapper, "accepted old launcher");
                File.WriteAllText(legacy, "unknown old launcher");
                // The accepted set holds only this hash, so FenraVan.exe, which has other content,
                // must survive the migration.
                var hash = LauncherSelfUpdate.Hash(wrapper);
                var backup = Path.Combine(root, ".omicron-launcher-updates", "legacy-backups", "OmicronPatcher-" + hash + ".exe");
                Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
                // The backup is filled in beforehand with other text. The check expects TryRemove
                // to overwrite it with the wrapper's content and to delete the wrapper.
                File.WriteAllText(backup, "accepted");
                Expect(LauncherMigration.TryRemove(root, running, new HashSet<string> { hash }) &&
                    !File.Exists(wrapper) && File.ReadAllText(backup) == "accepted old launcher" && File.Exists(legacy));
            }),
            ("LegacyLauncherCleanup.TryRemove", () =>
            {
                // The wrapper is written again because the migration check removed it. Cleanup is
                // expected to refuse when running under the current launcher name, and to delete
                // FenraVan.exe when running from the wrapper.
                File.WriteAllText(wrapper, "wrapper launcher");
                Expect(!LegacyLauncherCleanup.TryRemove(root, running) && File.Exists(legacy));
                Expect(LegacyLauncherCleanup.TryRemove(root, wrapper) && !File.Exists(legacy));
            }),
        };
        // Holds the name of the check being run, so the catch can report which one failed.
        var current = "";
        try
        {
            foreach (var check in checks)
            {
                current = check.Name;
                check.Run();
            }
            // This is reached only when every check returns without throwing.
            File.WriteAllText(resultPath, "{\"passed\":true}");
        }
        catch (Exception exception)
        {
            // This gives {"passed":false,"error":"<check name>: <message>"}. The message is
            // "unexpected result", "was not refused", or whatever the code under test threw.
            File.WriteAllText(resultPath, JsonSerializer.Serialize(new { passed = false, error = current + ": " + exception.Message }));
        }
        finally
        {
            // The folder is deleted recursively after the result file is written, on both the pass
            // and the fail path.
            Directory.Delete(root, true);
        }
    }

    /// <summary>
    /// Joins the versions with single spaces, for example "1.0 1.1 1.2". An empty list gives "".
    /// </summary>
    private static string Versions(IEnumerable<ReleasePackage> packages) => string.Join(" ", packages.Select(p => p.Version));

    private static void Expect(bool condition)
    {
        if (!condition) throw new InvalidDataException("unexpected result");
    }

    private static void Refused(Action action)
    {
        // Only InvalidDataException counts as a refusal. Any other exception escapes and fails the
        // check with its own message, and a normal return falls through to the throw.
        try { action(); }
        catch (InvalidDataException) { return; }
        throw new InvalidDataException("was not refused");
    }
}
