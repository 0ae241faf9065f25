/*
 * Data types read from configuration and release manifests, plus the rule that picks which
 * packages bring an install up to the manifest version.
 */
namespace FenraVan;

internal sealed class PatcherConfig
{
    public string BaseUrl { get; set; } = "https://patch-server.example";
    public string GameExecutable { get; set; } = "Metin2Release.exe";
}

internal sealed class ReleaseManifest
{
    public string Version { get; set; } = "";
    public ReleasePackage? Base { get; set; }
    public List<ReleasePackage> Patches { get; set; } = [];
    public LauncherRelease? Launcher { get; set; }
    public string ArchiveUrl { get; set; } = "";
    public string ArchiveSha256 { get; set; } = "";
    public long ArchiveSize { get; set; }
    public DevelopmentLogRelease? DevelopmentLog { get; set; }

    /// <summary>
    /// Without a Base, the top-level archive is the only package, and it is needed unless the game
    /// exists and its version matches. With a Base, a missing game gets Base first and then
    /// continues from Base.Version. Patches are taken in list order after the installed version, so
    /// they must be listed oldest first. Example: with Patches 1.1, 1.2, 1.3, Version 1.3 and
    /// installed 1.1, the result is 1.2 and 1.3. With no game and Base 1.0, it is Base, 1.1, 1.2
    /// and 1.3. An installed version not found in Patches gets every patch.
    /// </summary>
    public IReadOnlyList<ReleasePackage> PackagesFor(bool gameExists, string installedVersion)
    {
        if (Base is null)
        {
            return gameExists && string.Equals(installedVersion, Version, StringComparison.OrdinalIgnoreCase)
                ? []
                : [new ReleasePackage { Version = Version, ArchiveUrl = ArchiveUrl, ArchiveSize = ArchiveSize, ArchiveSha256 = ArchiveSha256 }];
        }

        var required = new List<ReleasePackage>();
        if (!gameExists)
        {
            required.Add(Base);
            installedVersion = Base.Version;
        }
        if (string.Equals(installedVersion, Version, StringComparison.OrdinalIgnoreCase))
        {
            return required;
        }

        var installedIndex = Patches.FindIndex(p => string.Equals(p.Version, installedVersion, StringComparison.OrdinalIgnoreCase));
        if (installedIndex >= 0)
        {
            required.AddRange(Patches.Skip(installedIndex + 1));
        }
        else if (string.Equals(Base.Version, installedVersion, StringComparison.OrdinalIgnoreCase) ||
                string.IsNullOrWhiteSpace(installedVersion))
        {
            required.AddRange(Patches);
        }
        else
        {
            required.AddRange(Patches);
        }

        return required;
    }
}

internal sealed class ReleasePackage
{
    public string Version { get; set; } = "";
    public string ArchiveUrl { get; set; } = "";
    public long ArchiveSize { get; set; }
    public string ArchiveSha256 { get; set; } = "";
}

internal sealed class DevelopmentLogRelease
{
    public string Version { get; set; } = "";
    public string Title { get; set; } = "";
    public string Date { get; set; } = "";
}
