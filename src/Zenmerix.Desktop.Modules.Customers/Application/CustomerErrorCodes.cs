namespace Zenmerix.Desktop.Modules.Customers.Application;

/// <summary>Typed identifiers for Customers module Result errors.</summary>
public static class CustomerErrorCodes
{
    /// <summary>
    /// Callers see these string values, so changing one changes the reported code.
    /// </summary>
    public const string NotSignedIn = "not_signed_in";
    public const string Forbidden = "forbidden";
    public const string ValidationFailed = "validation_failed";
}
