namespace Zenmerix.Desktop.Modules.Pos.Application;

/// <summary>
/// How a receipt is rendered: an 80mm thermal roll or a standard A4 document.
/// </summary>
public enum ReceiptFormat
{
    /// <summary>An 80mm-wide thermal roll receipt.</summary>
    Thermal80mm = 0,

    /// <summary>A standard A4 sheet.</summary>
    A4 = 1,
}
