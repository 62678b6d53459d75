using Zenmerix.Desktop.UI.Shell;

namespace Zenmerix.Desktop.Maui.Services;

/// <summary>Startup verification mode, for proving the real composition wiring without driving the UI:
/// when the environment variable is set to a file path, the result is written there and the process
/// exits — 0 once the startup state is ready, 3 otherwise.</summary>
internal static class SmokeTest
{
    public const string EnvironmentVariable = "ZENMERIX_SMOKE_TEST_RESULT";

    public static string? ResultPath
    {
        get
        {
            var value = Environment.GetEnvironmentVariable(EnvironmentVariable);
            // An empty variable counts as unset, so the test mode only runs with a non-empty path.
            return string.IsNullOrEmpty(value) ? null : value;
        }
    }

    public static void ReportAndQuit(AppStartupState startup, string resultPath)
    {
        // On failure the file holds the exception type, its message, then the full exception text;
        // a null Failure leaves those parts blank.
        var summary = startup.IsReady
            ? "ok"
            : $"failed: {startup.Failure?.GetType().FullName}: {startup.Failure?.Message}{Environment.NewLine}{startup.Failure}";
        // Overwrites any existing file; the file is written before exiting so the result survives
        // the exit.
        File.WriteAllText(resultPath, summary);
        Console.Error.WriteLine("ZENMERIX smoke test: " + (startup.IsReady ? "ok" : "FAILED"));
        // Exits the process directly, so no further start-up or shutdown code runs.
        Environment.Exit(startup.IsReady ? 0 : 3);
    }
}
