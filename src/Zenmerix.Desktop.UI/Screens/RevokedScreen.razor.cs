/*
 * Resets the device's enrollment on request and then raises OnReset; IO, invalid-operation and
 * access failures become an on-screen error, while _busy covers the whole attempt.
 */
using Microsoft.AspNetCore.Components;
using Zenmerix.Desktop.Application.Identity;
using Zenmerix.Desktop.UI.Shell;

namespace Zenmerix.Desktop.UI.Screens;

public partial class RevokedScreen
{
    [Inject] private IEnrollmentService Enrollment { get; set; } = null!;
    [Inject] private ShellState Shell { get; set; } = null!;

    [Parameter] public EventCallback OnReset { get; set; }

    private bool _busy;
    private string? _error;

    private async Task ResetAsync()
    {
        _busy = true;
        _error = null;
        try
        {
            await Enrollment.ResetDeviceAsync();
            // Reached only if the reset returned without throwing, so a failed reset never
            // notifies the parent.
            await OnReset.InvokeAsync();
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException)
        {
            _error = "Couldn't reset the till: " + ex.Message;
        }
        finally
        {
            _busy = false;
        }
    }
}
