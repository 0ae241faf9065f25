/*
 * Removes older launcher executables left beside the current one, but only those whose SHA-256 is
 * in an accepted set, and only after a copy of each is kept in a legacy-backups folder named by
 * its hash. Every path is first checked with LauncherSelfUpdate.RequireLocalPath, so a path
 * outside the root or through a reparse point throws and the method returns false. Any I/O,
 * access, argument or data failure ends the whole pass with false, even if an earlier file was
 * already removed.
 */
using System.IO;

namespace FenraVan;

internal static class LauncherMigration
{
    /// <summary>
    /// Hashes are compared ignoring case, which matches the lowercase hex that
    /// LauncherSelfUpdate.Hash produces.
    /// </summary>
    private static readonly HashSet<string> KnownHashes = new(StringComparer.OrdinalIgnoreCase)
    {
        "01c02b6c9fcc83c7dec4ff6986850feb5d13a24bab12cd438971f90f9209534f"
    };

    internal static bool TryRemove(string root, string runningExecutable, ISet<string>? testHashes = null)
    {
        try
        {
            root = Path.GetFullPath(root);
            var running = Path.GetFullPath(runningExecutable);
            // Works only when the running program has the current launcher name and sits directly
            // inside root; started from any other path or under any other name, nothing is
            // touched.
            if (!string.Equals(running, Path.Combine(root, "Omicron_Patcher.exe"), StringComparison.OrdinalIgnoreCase) ||
                !File.Exists(running))
            {
                return false;
            }

            LauncherSelfUpdate.RequireLocalPath(root, running);
            // A caller-supplied hash set replaces the built-in one only in a root that carries the
            // test marker file.
            if (testHashes is not null && !File.Exists(Path.Combine(root, ".omicron-test-only")))
            {
                return false;
            }

            var accepted = testHashes ?? KnownHashes;
            var removed = false;
            foreach (var name in new[] { "OmicronPatcher.exe", "FenraVan.exe" })
            {
                var path = Path.Combine(root, name);
                if (!File.Exists(path))
                {
                    continue;
                }

                LauncherSelfUpdate.RequireLocalPath(root, path);
                var hash = LauncherSelfUpdate.Hash(path);
                if (!accepted.Contains(hash))
                {
                    continue;
                }

                var backupDir = Path.Combine(root, ".omicron-launcher-updates", "legacy-backups");
                LauncherSelfUpdate.RequireLocalPath(root, backupDir);
                Directory.CreateDirectory(backupDir);
                // The backup name carries the hash, so repeated runs reuse one backup per content
                // instead of piling up copies. A backup that no longer matches, such as one left
                // partial by a failed copy, is removed and written again.
                var backup = Path.Combine(
                    backupDir,
                    Path.GetFileNameWithoutExtension(name) + "-" + hash + ".exe");
                if (File.Exists(backup) && !LauncherSelfUpdate.Hash(backup).Equals(hash, StringComparison.OrdinalIgnoreCase))
                {
                    File.Delete(backup);
                }
                // Opening the old file with no sharing throws IOException while any other process
                // holds it, so a launcher that is still in use is never copied or deleted.
                using (var source = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                    if (!File.Exists(backup))
                    {
                        using (var created = new FileStream(backup, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                        {
                            source.CopyTo(created);
                        }
                    }
                }

                // Both files are hashed again after the lock is released, and the original is
                // deleted only when the backup and the original both still carry the accepted
                // hash.
                if (LauncherSelfUpdate.Hash(backup).Equals(hash, StringComparison.OrdinalIgnoreCase) &&
                    LauncherSelfUpdate.Hash(path).Equals(hash, StringComparison.OrdinalIgnoreCase))
                {
                    File.Delete(path);
                    removed = true;
                }
            }

            // True when at least one file was deleted.
            return removed;
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
        catch (ArgumentException) { return false; }
        catch (InvalidDataException) { return false; }
    }
}
