using UIKit;
using Zenmerix.Desktop.Maui.Services;

namespace Zenmerix.Desktop.Maui.MacCatalyst;

public static class Program
{
    static void Main(string[] args)
    {
        // Updates first, as on Windows: a crash in the rest of start-up should never cost the user
        // the updater.
        VelopackBootstrap.Run(args);

        // UIKit runs the app from here on, through the delegate that builds the MAUI app.
        UIApplication.Main(args, null, typeof(AppDelegate));
    }
}
