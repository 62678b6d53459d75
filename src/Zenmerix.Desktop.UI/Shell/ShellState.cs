using Microsoft.Extensions.DependencyInjection;
using Zenmerix.Desktop.Application.Session;

namespace Zenmerix.Desktop.UI.Shell;

/// <summary>Precedence of the blocking stages: startup, then the two states where
/// nothing may rest ahead of them (<see cref="Revoked"/>), then a device that still
/// needs enrolling, then the lock screen, then sign-in. Only <see cref="Ready"/> lets
/// the workspace render — and that is what hides the sidebar, its Devices link and its
/// header affordances behind the blocking states.</summary>
public enum ShellStage
{
    Starting,
    StartupFailed,
    Revoked,
    Enrollment,
    SignIn,
    Locked,
    Ready,
}

public sealed class ShellState : IDisposable
{
    private readonly AppStartupState _startup;
    private readonly IDeviceContext _device;
    private readonly ICurrentSession _session;
    private readonly IDeviceStatus? _deviceStatus;
    // Sticks across the two enrollment sub-stages: once the gate has been reached it
    // stays open until it is deliberately completed, rather than slamming shut the
    // moment the seam happens to report the device active (which is exactly what
    // re-enrolling a revoked device does).
    private bool _enrollmentOpen;

    public ShellState(AppStartupState startup, IDeviceContext device,
        ICurrentSession session, IServiceProvider services)
    {
        _startup = startup;
        _device = device;
        _session = session;
        // Optional: when absent, DeviceState falls back to the derived value and no device-status
        // events arrive.
        _deviceStatus = services.GetService<IDeviceStatus>();
        _startup.Changed += Raise;
        _session.Changed += OnChanged;
        if (_deviceStatus is not null) _deviceStatus.Changed += OnChanged;
    }

    public event Action? Changed;

    /// <summary>The one decision every chrome surface reads. Precedence: startup →
    /// startup failure → device revoked → device enrollment gate → lock screen →
    /// sign-in → workspace. Running this in any other order is what lets a half-drawn
    /// shell render while a later gate is still deciding.</summary>
    public ShellStage Stage
    {
        get
        {
            // Reading Stage also updates the enrollment latch. It latches only when Stage is read
            // while the resolver returns Enrollment.
            var stage = ShellStageResolver.Resolve(
                _startup.IsReady, _startup.Failure is not null,
                DeviceState, _startup.IsReady && _device.IsEnrolled,
                _session.IsLocked, _session.Current is not null);
            // Example: after sign-in the resolver goes Enrollment → Ready, yet this keeps
            // returning Enrollment until CompleteEnrollment. Starting, StartupFailed and Revoked
            // clear the latch.
            if (stage == ShellStage.Enrollment) _enrollmentOpen = true;
            else if (_enrollmentOpen && stage is ShellStage.SignIn or ShellStage.Locked or ShellStage.Ready)
                return ShellStage.Enrollment;
            else _enrollmentOpen = false;
            return stage;
        }
    }

    /// <summary>The register is enrolled and signed in: release the enrollment gate.
    /// Done explicitly rather than inferred, so re-enrolling a revoked device does not
    /// look finished the instant the record comes back as merely "registered".</summary>
    public void CompleteEnrollment()
    {
        // If the resolver still reports Enrollment, the next Stage read latches the gate again.
        _enrollmentOpen = false;
        Raise();
    }

    /// <summary>
    /// With no status service, this is derived: Active once startup is ready and the device is
    /// enrolled, otherwise NotEnrolled.
    /// </summary>
    public DeviceLifecycleState DeviceState =>
        _deviceStatus?.State ?? (_startup.IsReady && _device.IsEnrolled
            ? DeviceLifecycleState.Active : DeviceLifecycleState.NotEnrolled);

    /// <summary>The device-management seam the shell enrolls and revokes through, or
    /// null when none is wired.</summary>
    public IDeviceStatus? DeviceStatus => _deviceStatus;
    public Exception? StartupFailure => _startup.Failure;
    public CashierSession? Cashier => _session.Current;
    public IDeviceContext Device => _device;

    /// <summary>Re-read after a lock, unlock or sign-in elsewhere on the page.</summary>
    public void Refresh() => Raise();

    /// <summary>
    /// Must mirror every subscription in the constructor, or the singleton startup state keeps this
    /// instance referenced after disposal.
    /// </summary>
    public void Dispose()
    {
        _startup.Changed -= Raise;
        _session.Changed -= OnChanged;
        if (_deviceStatus is not null) _deviceStatus.Changed -= OnChanged;
    }

    private void OnChanged(object? sender, EventArgs e) => Raise();

    private void Raise() => Changed?.Invoke();
}
