/*
 * Receives injected startup state and an optional Failure exception set by its parent.
 */
using Microsoft.AspNetCore.Components;
using Zenmerix.Desktop.UI.Shell;

namespace Zenmerix.Desktop.UI.Screens;

public partial class StartupScreen
{
    [Inject] private AppStartupState Startup { get; set; } = null!;
    [Parameter] public Exception? Failure { get; set; }
}
