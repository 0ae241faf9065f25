/*
 * Runs the built launcher under mono as a child process, once per flag, and checks what it leaves
 * on disk: a PNG, a JSON result, installed files, or a replaced exe. xUnit creates a new instance
 * for each test, so each test gets its own _work folder and at most one server process, and
 * Dispose removes both. Build and Launcher are static and are found once. Helpers write zip
 * packages and latest.json under release/patch-data for the server to serve. They also create a
 * marked root whose config points at the server's HTTP port, and they run processes with a
 * two-minute limit.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace Omicron_Patcher.Tests;

/// <summary>
/// Drives the built launcher as a user or CI runs it: mono Omicron_Patcher.exe with its flags,
/// under the X display that xvfb-run gives the test run, against the stand-in patch server.
/// Expects the README's build: build/launcher, build/newer (a higher Version) and build/server.
/// </summary>
public sealed class LauncherTests : IDisposable
{
    /// <summary>
    /// Set when the class is first used. If there is no build, the FileNotFoundException from
    /// FindBuild fails every test in the class.
    /// </summary>
    private static readonly string Build = FindBuild();
    private static readonly string Launcher = Path.Combine(Build, "launcher", "Omicron_Patcher.exe");
    /// <summary>
    /// Each test instance gets a fresh folder named omicron-tests- with a random suffix.
    /// </summary>
    private readonly string _work = Directory.CreateTempSubdirectory("omicron-tests-").FullName;
    private Process? _server;

    public void Dispose()
    {
        // The server is stopped before _work is deleted, because the release folder it serves
        // lives inside _work. Tests that start no server skip these two calls.
        _server?.Kill();
        _server?.Dispose();
        Directory.Delete(_work, true);
    }

    [Fact]
    public void RenderWritesTheWindowAsPng()
    {
        var png = Path.Combine(_work, "out.png");
        Assert.Equal(0, Run("mono", Launcher, "--render", png));
        // In a PNG, bytes 1 to 3 of the signature spell "PNG". After the 8-byte signature come the
        // IHDR length and type, so the width sits at offset 16 and the height at offset 20, each
        // as a big-endian 32-bit number.
        var header = File.ReadAllBytes(png)[..24];
        Assert.Equal("PNG", System.Text.Encoding.ASCII.GetString(header, 1, 3));
        Assert.Equal((840, 520), (BigEndian(header, 16), BigEndian(header, 20)));
    }

    [Fact]
    public void SelfTestPasses()
    {
        var result = Path.Combine(_work, "self-test.json");
        Assert.Equal(0, Run("mono", Launcher, "--self-test", result));
        Assert.Equal("{\"passed\":true}", File.ReadAllText(result));
    }

    [Fact]
    public void TestUpdateInstallsPackagesInOrderAndRefusesBadOnes()
    {
        var release = Path.Combine(_work, "release");
        var port = StartServer(release);
        // An entry with null text is written with no content. "data/" therefore becomes a
        // directory entry.
        var baseZip = Package(release, "base.zip", ("Metin2Release.exe", "game"), ("data/", null), ("data/a.txt", "base"));
        var patchZip = Package(release, "p1.zip", ("data/a.txt", "patch"), ("data/b.txt", "new"));
        // @base is serialized as "base". A fresh root has to get base 1.0 and then patch 1.1, so
        // a.txt should end as "patch" and b.txt should be added.
        Publish(release, new { version = "1.1", @base = Entry("1.0", baseZip), patches = new[] { Entry("1.1", patchZip) } });

        var root = TestRoot(port);
        Assert.Equal("{\"passed\":true}", TestUpdate(root));
        Assert.Equal("patch", File.ReadAllText(Path.Combine(root, "data", "a.txt")));
        Assert.Equal("new", File.ReadAllText(Path.Combine(root, "data", "b.txt")));
        Assert.Equal("game", File.ReadAllText(Path.Combine(root, "Metin2Release.exe")));
        Assert.Equal("1.1", File.ReadAllText(Path.Combine(root, ".patch-version")));

        // A checksum that does not match, and an entry that climbs out of the install folder:
        // each is refused before anything is written.
        var escaping = Package(release, "escape.zip", ("game.txt", "inside"), ("../x", "outside"));
        // The with expression copies the record and replaces only the hash, so the URL and size
        // still match base.zip.
        var badChecksum = Entry("2.0", baseZip) with { archive_sha256 = new string('0', 64) };
        // Each case publishes a single archive at version 2.0 into a fresh root. The error text
        // must contain the given word.
        foreach (var (package, error) in new[] { (badChecksum, "checksum"), (Entry("2.0", escaping), "leaves") })
        {
            // This overwrites latest.json with a manifest that has no base or patches.
            Publish(release, new { version = "2.0", archive_url = package.archive_url, archive_sha256 = package.archive_sha256, archive_size = package.archive_size });
            root = TestRoot(port);
            using var result = JsonDocument.Parse(TestUpdate(root));
            Assert.False(result.RootElement.GetProperty("passed").GetBoolean());
            Assert.Contains(error, result.RootElement.GetProperty("error").GetString());
            // The sorted names must be exactly the two files TestRoot wrote, which proves nothing
            // was extracted.
            Assert.Equal(new[] { ".omicron-test-only", "patcher-config.json" }, Directory.GetFileSystemEntries(root).Select(Path.GetFileName).Order());
            // The root is a direct child of _work, so "../x" would have landed at _work/x.
            Assert.False(File.Exists(Path.Combine(_work, "x")));
        }
    }

    [Fact]
    public void SelfUpdateRoundtripSwapsInTheNewerLauncherAndRestartsIt()
    {
        var release = Path.Combine(_work, "release");
        // The newer exe is placed where archive_url in the launcher release points.
        var newer = Path.Combine(release, "patch-data", "Omicron_Patcher.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(newer)!);
        File.Copy(Path.Combine(Build, "newer", "Omicron_Patcher.exe"), newer);
        // HTTPS is used because DownloadUri refuses plain http.
        var port = StartServer(release, https: true);

        var install = Path.Combine(_work, "install");
        Directory.CreateDirectory(install);
        var launcher = Path.Combine(install, "Omicron_Patcher.exe");
        File.Copy(Launcher, launcher);
        // The self-update roundtrip only runs in an install that carries this marker.
        File.WriteAllText(Path.Combine(install, ".omicron-self-update-test-only"), "");
        var releaseJson = Path.Combine(_work, "launcher-release.json");
        // The version 99.0.0 is set above the built launcher's version. The hash and size describe
        // the newer exe exactly.
        File.WriteAllText(releaseJson, JsonSerializer.Serialize(new { version = "99.0.0", archive_url = "patch-data/Omicron_Patcher.exe", archive_sha256 = Sha256(newer), archive_size = new FileInfo(newer).Length }));

        // Exit code 0 only means the roundtrip has started. The helper swaps the exe and restarts
        // it after this returns, so the test waits for files.
        Assert.Equal(0, Run("mono", launcher, "--test-self-update", "https://localhost:" + port.Https, releaseJson));
        // The search covers subfolders because restarted.json goes beside the plan, in a folder
        // whose name is not known beforehand. result.json is read from that same folder.
        var restarted = WaitForFile(Path.Combine(install, ".omicron-launcher-updates"), "restarted.json");
        using (var result = JsonDocument.Parse(File.ReadAllText(Path.Combine(Path.GetDirectoryName(restarted)!, "result.json"))))
        {
            Assert.True(result.RootElement.GetProperty("replaced").GetBoolean());
        }
        using (var probe = JsonDocument.Parse(File.ReadAllText(restarted)))
        {
            Assert.True(probe.RootElement.GetProperty("passed").GetBoolean());
            // The restarted launcher reports the four-part form of the released 99.0.0.
            Assert.Equal("99.0.0.0", probe.RootElement.GetProperty("version").GetString());
        }
        // The installed launcher must now match the newer exe byte for byte.
        Assert.Equal(File.ReadAllBytes(newer), File.ReadAllBytes(launcher));
    }

    /// <summary>
    /// The lowercase, underscored property names serialize directly to the manifest's JSON keys.
    /// </summary>
    private record PackageEntry(string version, string archive_url, string archive_sha256, long archive_size);

    /// <summary>
    /// The URL is relative to the server's base URL. Package writes every zip under patch-data.
    /// </summary>
    private static PackageEntry Entry(string version, string zip) =>
        new(version, "patch-data/" + Path.GetFileName(zip), Sha256(zip), new FileInfo(zip).Length);

    private static string Package(string release, string name, params (string Name, string? Text)[] entries)
    {
        var path = Path.Combine(release, "patch-data", name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The zip has to be disposed before returning, so the archive is complete when Entry
        // hashes and measures it.
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
        {
            foreach (var (entryName, text) in entries)
            {
                var entry = zip.CreateEntry(entryName);
                if (text is null) continue;
                using var writer = new StreamWriter(entry.Open());
                writer.Write(text);
            }
        }
        return path;
    }

    private static void Publish(string release, object manifest) =>
        File.WriteAllText(Path.Combine(release, "patch-data", "latest.json"), JsonSerializer.Serialize(manifest));

    private string TestRoot((int Http, int Https) port)
    {
        var root = Directory.CreateDirectory(Path.Combine(_work, "root-" + Guid.NewGuid().ToString("N"))).FullName;
        File.WriteAllText(Path.Combine(root, ".omicron-test-only"), "");
        // The launcher reads base_url from this file and is pointed at the HTTP port only.
        File.WriteAllText(Path.Combine(root, "patcher-config.json"), "{\"base_url\":\"http://localhost:" + port.Http + "\"}");
        return root;
    }

    private string TestUpdate(string root)
    {
        // Every run writes the same result file, and it is read straight after each run.
        var result = Path.Combine(_work, "test-update.json");
        Assert.Equal(0, Run("mono", Launcher, "--test-update", root, result));
        return File.ReadAllText(result);
    }

    /// <summary>
    /// Starts the stand-in patch server on free ports; with https, under a new self-signed
    /// certificate for localhost that Mono is told to trust.
    /// </summary>
    private (int Http, int Https) StartServer(string release, bool https = false)
    {
        Directory.CreateDirectory(release);
        var port = (Http: FreePort(), Https: FreePort());
        // With HTTPS, three more arguments are added, giving the server the five it checks for.
        var args = new List<string> { Path.Combine(Build, "server", "PatchServer.dll"), release, port.Http.ToString() };
        if (https)
        {
            using var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var names = new SubjectAlternativeNameBuilder();
            names.AddDnsName("localhost");
            request.CertificateExtensions.Add(names.Build());
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            // The certificate is valid from a day before now to a day after, so it works during
            // the test.
            using var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
            var certPem = Path.Combine(_work, "cert.pem");
            File.WriteAllText(certPem, certificate.ExportCertificatePem());
            File.WriteAllText(Path.Combine(_work, "key.pem"), key.ExportPkcs8PrivateKeyPem());
            // cert-sync makes Mono's user store match the file. With an older localhost certificate
            // there, a first run only removes that one (both share a file name), so a second adds this.
            Assert.Equal(0, Run("cert-sync", "--user", certPem));
            Assert.Equal(0, Run("cert-sync", "--user", certPem));
            args.AddRange([port.Https.ToString(), certPem, Path.Combine(_work, "key.pem")]);
        }
        // The double underscore maps to the Logging:LogLevel:Default setting and limits the
        // server's console output to warnings.
        var info = new ProcessStartInfo("dotnet") { Environment = { ["Logging__LogLevel__Default"] = "Warning" } };
        args.ForEach(info.ArgumentList.Add);
        _server = Process.Start(info)!;
        using var http = new HttpClient();
        // Polls every 200 ms. Any HTTP response counts as ready, even a 404 for "/". Once tries
        // reaches 100, the filter fails and the connection error propagates, after roughly 20
        // seconds.
        for (var tries = 0; ; tries++)
        {
            try
            {
                http.GetAsync("http://localhost:" + port.Http + "/").GetAwaiter().GetResult().Dispose();
                return port;
            }
            catch (HttpRequestException) when (tries < 100)
            {
                Thread.Sleep(200);
            }
        }
    }

    /// <summary>
    /// Returns the exit code. After 120 seconds the process tree is killed and a TimeoutException
    /// naming the command line is thrown.
    /// </summary>
    private static int Run(string file, params string[] args)
    {
        var info = new ProcessStartInfo(file);
        foreach (var arg in args) info.ArgumentList.Add(arg);
        using var process = Process.Start(info)!;
        if (!process.WaitForExit(120_000))
        {
            process.Kill(true);
            throw new TimeoutException(file + " " + string.Join(" ", args));
        }
        return process.ExitCode;
    }

    private static string WaitForFile(string folder, string name)
    {
        // Waits up to 600 polls of 100 ms, about a minute.
        for (var tries = 0; tries < 600; tries++)
        {
            var found = Directory.Exists(folder) ? Directory.GetFiles(folder, name, SearchOption.AllDirectories) : [];
            // Read only once the writer is done with it.
            if (found.Length > 0 && new FileInfo(found[0]).Length > 0) return found[0];
            Thread.Sleep(100);
        }
        throw new TimeoutException(name + " was not written under " + folder);
    }

    private static int FreePort()
    {
        // Binding to port 0 lets the OS pick a free port. The listener releases it on dispose, so
        // the server can bind it.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    /// <summary>
    /// Lowercase hex, 64 characters, in the form the manifests carry.
    /// </summary>
    private static string Sha256(string path) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))).ToLowerInvariant();

    /// <summary>
    /// For example, bytes 00 00 03 48 give 840.
    /// </summary>
    private static int BigEndian(byte[] bytes, int offset) => bytes[offset] << 24 | bytes[offset + 1] << 16 | bytes[offset + 2] << 8 | bytes[offset + 3];

    private static string FindBuild()
    {
        // Walks up from the test output folder through each parent until GetDirectoryName returns
        // null at the filesystem root.
        for (var folder = AppContext.BaseDirectory; folder is not null; folder = Path.GetDirectoryName(folder))
        {
            if (File.Exists(Path.Combine(folder, "build", "launcher", "Omicron_Patcher.exe"))) return Path.Combine(folder, "build");
        }
        throw new FileNotFoundException("Build the launcher first, as the README says.");
    }
}
