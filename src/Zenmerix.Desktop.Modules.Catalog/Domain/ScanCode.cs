namespace Zenmerix.Desktop.Modules.Catalog.Domain;

/// <summary>
/// Tidies a scanned or typed code before it is matched against the catalog. Scanners in
/// keyboard-wedge mode add control characters (Enter, Tab, GS) around and inside the code; those
/// are dropped and surrounding spaces trimmed. Case and inner spaces are kept, so free-text
/// search for several words still works.
/// </summary>
public static class ScanCode
{
    /// <summary>The code without control characters and surrounding whitespace; never null.</summary>
    public static string Normalize(string? raw)
    {
        if (string.IsNullOrEmpty(raw)) return string.Empty;
        return string.Concat(raw.Where(c => !char.IsControl(c))).Trim();
    }

    /// <summary>
    /// Escapes a LIKE pattern so user input is matched literally; <c>\</c> is the escape character.
    /// </summary>
    public static string EscapeLike(string text)
        => text
            .Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("%", "\\%", StringComparison.Ordinal)
            .Replace("_", "\\_", StringComparison.Ordinal);
}
