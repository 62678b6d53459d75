using Foundation;

namespace Zenmerix.Desktop.Maui.MacCatalyst;

/// <summary>
/// All service registration happens in MauiProgram; this class only bridges UIKit to it.
/// </summary>
[Register("AppDelegate")]
public class AppDelegate : MauiUIApplicationDelegate
{
    protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
}
