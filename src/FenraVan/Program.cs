/*
 * Entry point that picks one mode from the command line and otherwise opens the normal patcher
 * window. Visual style and DPI mode are set first, for every mode. Each mode needs its exact
 * argument count and flag spelling; anything else falls through to the normal window. The
 * self-update helper and the restart probe never open a window.
 */
using System.Text.Json;

namespace FenraVan;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        // The staging helper started by LauncherSelfUpdate.TryStartAsync, whose result becomes the
        // exit code.
        if (args.Length == 2 && args[0] == "--apply-self-update")
        {
            Environment.ExitCode = LauncherSelfUpdate.Apply(args[1]);
            return;
        }
        if (args.Length == 3 && args[0] == "--test-self-update")
        {
            SelfUpdateTests.StartRoundtrip(args[1], args[2]).GetAwaiter().GetResult();
            return;
        }
        if (args.Length == 2 && args[0] == "--self-update-restarted-probe")
        {
            // Started by Apply in probe mode. It writes its version and path to the given file so
            // a test can confirm that the new launcher runs, and it is allowed only beside the
            // test marker file.
            if (!File.Exists(Path.Combine(AppContext.BaseDirectory, ".omicron-self-update-test-only")))
            {
                throw new InvalidOperationException("Isolated restart probe marker required.");
            }
            File.WriteAllText(args[1], JsonSerializer.Serialize(new
            {
                passed = true,
                version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version!.ToString(),
                application = Application.ExecutablePath
            }));
            return;
        }
        if (args.Length == 2 && args[0] == "--self-test")
        {
            PatcherTests.Run(args[1]);
            return;
        }
        if (args.Length == 3 && args[0] == "--test-update")
        {
            if (!File.Exists(Path.Combine(args[1], ".omicron-test-only")))
            {
                throw new InvalidOperationException("Isolated test root marker is required.");
            }
            using var tested = new PatcherForm(true, args[1], false);
            tested.StartPosition = FormStartPosition.Manual;
            // The off-screen position keeps the test form out of sight while it runs.
            tested.Location = new Point(-32000, -32000);
            // After the form is shown, the test runs and always writes a pass or fail JSON to the
            // second argument. Closing the form ends Application.Run.
            tested.Shown += async (_, _) =>
            {
                try
                {
                    await tested.TestUpdateAsync();
                    await File.WriteAllTextAsync(args[2], "{\"passed\":true}");
                }
                catch (Exception exception)
                {
                    await File.WriteAllTextAsync(args[2], JsonSerializer.Serialize(new { passed = false, error = exception.Message }));
                }
                finally { tested.Close(); }
            };
            Application.Run(tested);
            return;
        }
        if (args.Length == 2 && args[0] == "--render")
        {
            using var form = new PatcherForm(preview: true);
            form.RenderPreview(args[1]);
            return;
        }

        // Self-update is skipped only when the single argument is --skip-self-update-once, which
        // Apply passes after a failed update.
        Application.Run(new PatcherForm(skipSelfUpdate: args.SequenceEqual(["--skip-self-update-once"])));
    }
}
