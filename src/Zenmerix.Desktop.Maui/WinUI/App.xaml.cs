using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Markup;

namespace Zenmerix.Desktop.Maui.WinUI;

/// <summary>
/// Provides application-specific behavior to supplement the default Application class.
/// </summary>
public partial class App : MauiWinUIApplication, IXamlMetadataProvider
{
	/// <summary>
	/// Initializes the singleton application object.
	/// </summary>
	public App()
	{
        // Loads the resources declared in App.xaml.
        this.InitializeComponent();
	}

    /// <summary>
    /// All service registration happens in MauiProgram; this class only bridges WinUI to it.
    /// </summary>
    protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
}
