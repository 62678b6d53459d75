namespace Zenmerix.Desktop.Application.Modules;

/// <summary>
/// Feature names used for UI gating on the desktop.
/// </summary>
public static class DesktopPermissions
{
    /// <summary>
    /// Values contain spaces and mixed casing and differ from the constant names, so compare them
    /// exactly.
    /// </summary>
    public const string Sell = "Item Cart";
    public const string PriceOverride = "POS Price Override";
    public const string Customers = "CustomerInfo";
    public const string ManageDevices = "Desktop Devices";
}
