using System.IO;

namespace FenraVan;

internal static class LegacyLauncherCleanup
{
    /// <summary>
    /// Deletes FenraVan.exe only when running as OmicronPatcher.exe in the same folder. Reparse
    /// points and files still in use are left alone. Returns true only when the file was deleted.
    /// </summary>
    internal static bool TryRemove(string root, string runningExecutable)
    {
        try
        {
            var directory = Path.GetFullPath(root);
            var running = Path.GetFullPath(runningExecutable);
            var expected = Path.Combine(directory, "OmicronPatcher.exe");
            var legacy = Path.Combine(directory, "FenraVan.exe");
            if (!string.Equals(running, expected, StringComparison.OrdinalIgnoreCase) ||
                !File.Exists(expected) || !File.Exists(legacy))
            {
                return false;
            }
            if ((File.GetAttributes(legacy) & FileAttributes.ReparsePoint) != 0)
            {
                return false;
            }

            // Exclusive access proves no process, including a second launcher,
            // still holds the inactive legacy wrapper before removing it.
            using (new FileStream(legacy, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
            }
            File.Delete(legacy);
            return true;
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
        catch (ArgumentException) { return false; }
    }
}
