using Microsoft.AspNetCore.Components;
using Zenmerix.Desktop.Application.Identity;
using Zenmerix.Desktop.Application.Sync;
using Zenmerix.Desktop.UI.Shell;

namespace Zenmerix.Desktop.UI.Screens;

public partial class SignInScreen : IDisposable
{
    [Inject] private ShellState Shell { get; set; } = null!;
    [Inject] private ISyncCoordinator Sync { get; set; } = null!;
    [Inject] private IAuthService Auth { get; set; } = null!;

    private string _email = string.Empty;
    private string _password = string.Empty;
    private ElementReference _emailInput;
    private string? _error;
    private bool _busy;

    /// <summary>
    /// An unreachable server counts as offline, because sign-in is equally limited to people who
    /// have signed in here before.
    /// </summary>
    private bool IsOffline => _connectivity is ConnectivityState.NoInternet or ConnectivityState.ServerUnreachable;
    private ConnectivityState _connectivity;

    protected override void OnInitialized()
    {
        // Seeded before subscribing so the first render already shows the right notice.
        _connectivity = Sync.Status.Connectivity;
        Sync.StatusChanged += OnStatus;
    }

    // Land the cashier in the form rather than asking them to find it; guarded because
    // the element is rendered on the same pass, but the first-render ordering is not a
    // contract worth crashing a login screen over.
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            try { await _emailInput.FocusAsync(); } catch (InvalidOperationException) { }
        }
    }

    private async Task SubmitAsync()
    {
        if (_busy) return;     // Enter held, or two presses while a sign-in is running.
        _busy = true;
        _error = null;
        try
        {
            // Only the email is trimmed; spaces may be part of a password.
            var result = await Auth.SignInWithPasswordAsync(_email.Trim(), _password);
            if (result.IsSuccess)
            {
                // Cleared on both outcomes so the password doesn't stay in the field or in memory.
                _password = string.Empty;
                Shell.Refresh();
            }
            else
            {
                _error = AuthMessages.For(result.Error!);
                _password = string.Empty;
            }
        }
        finally
        {
            _busy = false;
        }
    }

    // Keeps the offline notice current. The coordinator may raise off the renderer's
    // thread, so the update is dispatched onto it.
    private void OnStatus(object? sender, SyncStatus status)
    {
        InvokeAsync(() =>
        {
            // Skips the re-render for status changes that leave connectivity as it was. Compared
            // on the renderer, so a flip and its flip back are both seen in order.
            if (status.Connectivity == _connectivity) return;
            _connectivity = status.Connectivity;
            StateHasChanged();
        });
    }

    /// <summary>
    /// Without this, the coordinator keeps calling a disposed component.
    /// </summary>
    public void Dispose() => Sync.StatusChanged -= OnStatus;
}
