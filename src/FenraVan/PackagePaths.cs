namespace FenraVan;

internal static class PackagePaths
{
    /// <summary>
    /// Returns the full path under root where a package entry goes. An entry that would land
    /// outside root (a rooted path, or ".." that climbs out) or pass through a link throws
    /// InvalidDataException.
    /// </summary>
    internal static string Target(string root, string entryName)
    {
        var target = Path.GetFullPath(Path.Combine(root, entryName));
        LauncherSelfUpdate.RequireLocalPath(root, target);
        return target;
    }
}
