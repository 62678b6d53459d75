using System.Globalization;

namespace Zenmerix.Desktop.UI.Kit;

/// <summary>Display-only currency amounts — explicit decimals + ISO code, never a currency symbol.</summary>
public static class MoneyFormat
{
    public static string Format(decimal amount, string currencyCode)
    {
        // Invariant culture keeps the comma as grouping and the dot as decimal point whatever the
        // machine locale, e.g. 1234.5 gives 1,234.50.
        var number = amount.ToString("#,##0.00", CultureInfo.InvariantCulture);
        // A blank code yields the bare number with no leading space.
        return string.IsNullOrWhiteSpace(currencyCode) ? number : $"{currencyCode} {number}";
    }

    /// <summary>The amount without currency, e.g. for a highlighted number after the code.</summary>
    public static string Amount(decimal amount) => amount.ToString("#,##0.00", CultureInfo.InvariantCulture);

    /// <summary>Parses an operator-entered amount — tolerates thousands separators/spaces, null when unparseable.</summary>
    public static decimal? Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        // Commas and spaces are stripped, so a comma typed as a decimal point is dropped: "12,50"
        // reads as 1250.
        var normalized = text.Trim().Replace(",", string.Empty, StringComparison.Ordinal)
                             .Replace(" ", string.Empty, StringComparison.Ordinal);
        // Only a decimal point is allowed, so a leading minus sign or an exponent fails and
        // returns null.
        return decimal.TryParse(normalized, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var value) ? value : null;
    }
}
