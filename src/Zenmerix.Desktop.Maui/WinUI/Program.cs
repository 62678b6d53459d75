using System.Runtime.InteropServices;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Zenmerix.Desktop.Maui.Services;

namespace Zenmerix.Desktop.Maui.WinUI;

public static class Program
{
	[DllImport("Microsoft.ui.xaml.dll")]
	[DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
	private static extern void XamlCheckProcessRequirements();

	[STAThread]
	static void Main(string[] args)
	{
		// Updates first: a crash in the rest of start-up should never cost the user the updater.
		VelopackBootstrap.Run(args);

		// Checks the XAML runtime requirements before any WinUI object is created.
		XamlCheckProcessRequirements();

		// COM wrappers must be initialised before Application.Start creates WinRT objects.
		WinRT.ComWrappersSupport.InitializeComWrappers();
		Microsoft.UI.Xaml.Application.Start(_ =>
		{
			// Gives async continuations a way back onto the UI thread's dispatcher queue.
			var context = new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread());
			SynchronizationContext.SetSynchronizationContext(context);
			_ = new App();
		});
	}
}
