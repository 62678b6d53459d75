/*
 * Builds and reads offline receipt numbers. Format joins a non-blank device code and a positive
 * sequence with a hyphen. TryParse splits them back out using the generated pattern, which accepts
 * only device codes of T plus two or more digits.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Zenmerix.Desktop.Core.Receipts;

/// <summary>
/// Offline receipt numbering: {deviceCode}-{sequence:D6}, e.g. T02-000184.
/// </summary>
public static partial class ReceiptNumber
{
    public static string Format(string deviceCode, long sequence)
    {
        if (string.IsNullOrWhiteSpace(deviceCode)) throw new ArgumentException("Device code required.", nameof(deviceCode));
        if (sequence <= 0) throw new ArgumentOutOfRangeException(nameof(sequence), "Sequence starts at 1.");
        // Pads the sequence to at least six digits; longer sequences keep every digit, so 1234567
        // gives T02-1234567, which TryParse still reads.
        return string.Create(CultureInfo.InvariantCulture, $"{deviceCode}-{sequence:000000}");
    }

    public static bool TryParse(string? value, out string deviceCode, out long sequence)
    {
        deviceCode = string.Empty;
        sequence = 0;
        if (value is null) return false;
        var match = Pattern().Match(value);
        if (!match.Success) return false;
        deviceCode = match.Groups[1].Value;
        // Rejects signs, spaces, all-zero sequences and values that overflow long; deviceCode
        // stays filled even when this returns false.
        return long.TryParse(match.Groups[2].Value, NumberStyles.None, CultureInfo.InvariantCulture, out sequence) && sequence > 0;
    }

    [GeneratedRegex(@"^(T\d{2,})-(\d{6,})$", RegexOptions.CultureInvariant)]
    private static partial Regex Pattern();
}
