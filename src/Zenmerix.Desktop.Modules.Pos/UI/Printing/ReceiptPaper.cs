using Zenmerix.Desktop.Modules.Pos.Application;

namespace Zenmerix.Desktop.Modules.Pos.UI.Printing;

/// <summary>
/// The media geometry for a <see cref="ReceiptFormat"/>, in PostScript points (1/72").
/// </summary>
/// <remarks>
/// <see cref="Mm"/> does the conversion so the call site still reads in the unit
/// the figures are quoted in.
/// </remarks>
public sealed record ReceiptPaper(double WidthPoints, double HeightPoints, double MarginPoints)
{
    /// <summary>
    /// 72 points per inch over 25.4 mm per inch. Example: 80 mm becomes 80 × 2.8346 = 226.77
    /// points, and A4's 210 mm becomes 595.28 points after rounding.
    /// </summary>
    private const double PointsPerMm = 72d / 25.4d;

    /// <summary>The geometry the given format is framed in.</summary>
    public static ReceiptPaper For(ReceiptFormat format) => format switch
    {
        ReceiptFormat.A4 => new ReceiptPaper(Mm(210), Mm(297), Mm(18)),
        // Any other format is a thermal roll: 80 mm wide, 600 mm long, 3 mm margin.
        _ => new ReceiptPaper(Mm(80), Mm(600), Mm(3)),
    };

    /// <summary>A length converted from millimetres into printer points.</summary>
    public static double Mm(double millimetres) => Math.Round(millimetres * PointsPerMm, 2);
}
