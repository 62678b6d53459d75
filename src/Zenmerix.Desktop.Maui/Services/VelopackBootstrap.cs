using Velopack;
using Velopack.Locators;
using Velopack.Logging;

namespace Zenmerix.Desktop.Maui.Services;

/// <summary>Runs the Velopack start-up hooks before the UI starts. Under macOS, it uses an explicit
/// locator for the updater. A failure here is recorded instead of stopping the app.</summary>
internal static class VelopackBootstrap
{
    /// <summary>The non-default locator under macOS, or null otherwise.</summary>
    public static IVelopackLocator? Locator { get; private set; }

    /// <summary>The update channel for this operating system.</summary>
    public static string Channel => OperatingSystem.IsWindows() ? "win" : "osx";

    /// <summary>Why start-up did not complete, when it did not, so the shell can show it instead of failing
    /// silently. Null whenever start-up ran.</summary>
    public static Exception? StartupError { get; private set; }

    /// <summary>Act as early as possible so URL activation and post-update work keep working.</summary>
    public static void Run(string[] args)
    {
        try
        {
            // The process arguments are passed so Velopack can act on its own hook arguments.
            var app = VelopackApp.Build().SetArgs(args);
            if (OperatingSystem.IsMacCatalyst())
            {
                // Use the macOS locator with a logger that needs no log directory.
                var logger = NullVelopackLogger.Instance;
                // The null logger is used because the log folder may not exist yet this early.
                Locator = new OsxVelopackLocator(new DefaultProcessImpl(logger), logger);
                app = app.SetLocator(Locator);
            }
            // May not return when Velopack handles a hook argument itself.
            app.Run();
        }
        catch (Exception ex)
        {
            // Still don't let a bootstrap failure stop the app from opening; it just loses updating.
            StartupError = ex;
            // Cleared so later update code falls back to the default locator instead of a
            // half-built one.
            Locator = null;
            // Written to standard error only, since logging is not set up yet.
            Console.Error.WriteLine($"Velopack start-up failed; updates disabled for this run: {ex.GetType().Name}: {ex.Message}");
        }
    }
}
