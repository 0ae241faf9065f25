using System.Text.Json;

namespace FenraVan;

/// <summary>
/// Starts a self-update roundtrip of the running install, which must be marked
/// .omicron-self-update-test-only. The helper swaps in the new exe, writes result.json and
/// restarts it with --self-update-restarted-probe, which writes restarted.json beside the plan.
/// </summary>
internal static class SelfUpdateTests
{
    internal static async Task StartRoundtrip(string baseUrl, string releasePath)
    {
        var release = JsonSerializer.Deserialize<LauncherRelease>(File.ReadAllText(releasePath), PatcherForm.JsonOptions())
            ?? throw new InvalidDataException("The launcher release is empty.");
        using var http = new HttpClient();
        if (!await LauncherSelfUpdate.TryStartAsync(http, baseUrl, release, AppContext.BaseDirectory, Application.ExecutablePath, Console.WriteLine, restart: true, restartProbe: true))
        {
            throw new InvalidOperationException("No launcher update applies to this install.");
        }
    }
}
