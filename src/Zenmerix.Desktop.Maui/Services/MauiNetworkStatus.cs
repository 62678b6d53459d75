/*
 * Wraps MAUI Connectivity: the constructor subscribes to its change event and Dispose
 * unsubscribes. Each instance should be disposed to release its handler.
 */
using Microsoft.Maui.Networking;
using Zenmerix.Desktop.Core.Abstractions;

namespace Zenmerix.Desktop.Maui.Services;

/// <summary>Reports online/offline from the platform connectivity service and forwards its change events.</summary>
public sealed class MauiNetworkStatus : INetworkStatus, IDisposable
{
    public MauiNetworkStatus() => Connectivity.Current.ConnectivityChanged += OnChanged;

    /// <summary>
    /// Internet and ConstrainedInternet count as available; every other access level does not.
    /// </summary>
    public bool IsNetworkAvailable => Connectivity.Current.NetworkAccess is NetworkAccess.Internet or NetworkAccess.ConstrainedInternet;

    public event EventHandler<bool>? NetworkAvailabilityChanged;

    /// <summary>
    /// Applies the same test to the event's value, not the property, and raises on every platform
    /// change, even when availability is unchanged.
    /// </summary>
    private void OnChanged(object? sender, ConnectivityChangedEventArgs e) =>
        NetworkAvailabilityChanged?.Invoke(this, e.NetworkAccess is NetworkAccess.Internet or NetworkAccess.ConstrainedInternet);

    public void Dispose() => Connectivity.Current.ConnectivityChanged -= OnChanged;
}
