// Stand-in for the patch server: serves a release folder (patch-data/latest.json, the archives it
// names and the launcher exe) as static files on localhost, over HTTP and, with a certificate,
// over HTTPS.
// Usage: PatchServer <release-folder> <http-port> [<https-port> <cert.pem> <key.pem>]
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.FileProviders;

var builder = WebApplication.CreateBuilder();
builder.WebHost.ConfigureKestrel(kestrel =>
{
    kestrel.ListenLocalhost(int.Parse(args[1]));
    if (args.Length == 5)
    {
        kestrel.ListenLocalhost(int.Parse(args[2]), listen => listen.UseHttps(X509Certificate2.CreateFromPemFile(args[3], args[4])));
    }
});
var app = builder.Build();
app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(Path.GetFullPath(args[0])), ServeUnknownFileTypes = true });
app.Run();
