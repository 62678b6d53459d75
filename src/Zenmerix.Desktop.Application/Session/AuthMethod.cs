namespace Zenmerix.Desktop.Application.Session;

/// <summary>How the current cashier session was authenticated.</summary>
public enum AuthMethod
{
    /// <summary>
    /// Values are explicit, so renumbering changes what any stored number means.
    /// </summary>
    PasswordOnline = 0,
    PasswordOffline = 1,
    Pin = 2,
}
