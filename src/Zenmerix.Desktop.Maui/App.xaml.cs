/*
 * Creates the main window around the root page and ties the desktop lifecycle to it. The first
 * Created event starts the lifecycle on a background task, and reports startup state when a
 * smoke-test result path is set. Destroying stops the lifecycle, blocking for at most StopTimeout.
 */
using Microsoft.Maui.Controls;
using Zenmerix.Desktop.Composition;
using Zenmerix.Desktop.Maui.Services;
using Zenmerix.Desktop.UI.Shell;

namespace Zenmerix.Desktop.Maui;

public partial class App : Microsoft.Maui.Controls.Application
{
    private static readonly TimeSpan StopTimeout = TimeSpan.FromSeconds(12);

    private readonly DesktopLifecycle _lifecycle;
    private readonly AppStartupState _startup;
    private int _started;

    public App(DesktopLifecycle lifecycle, AppStartupState startup)
    {
        _lifecycle = lifecycle;
        _startup = startup;
        InitializeComponent();
    }

    protected override Window CreateWindow(IActivationState? activationState)
    {
        var window = new Window(new MainPage())
        {
            Title = "ZENMERIX POS",
            MinimumWidth = 1024,
            MinimumHeight = 700,
            Width = 1366,
            Height = 820,
        };

        window.Created += (_, _) =>
        {
            // Exchange lets only the first Created event start the lifecycle; any later window
            // returns here.
            if (Interlocked.Exchange(ref _started, 1) != 0)
            {
                return;
            }

            // Runs startup off the UI thread so window creation doesn't wait for it.
            Task.Run(async () =>
            {
                await _lifecycle.StartAsync();
                if (SmokeTest.ResultPath is { } path)
                {
                    SmokeTest.ReportAndQuit(_startup, path);
                }
            });
        };

        window.Destroying += (_, _) =>
        {
            // Blocks up to 12 seconds; if stopping takes longer, Wait returns false and the window
            // closes anyway.
            Task.Run(() => _lifecycle.StopAsync()).Wait(StopTimeout);
        };

        return window;
    }
}
