using Microsoft.AspNetCore.Components;

namespace Zenmerix.Desktop.UI.Screens;

/// <summary>
/// The chrome every full-window screen shares: a brand header (optional content on the
/// right), a centred column capped at MaxWidth, and an optional footer.
/// </summary>
public partial class ScreenFrame
{
    [Parameter] public RenderFragment? ChildContent { get; set; }

    /// <summary>Right of the brand; most screens need none.</summary>
    [Parameter] public RenderFragment? HeaderRight { get; set; }

    /// <summary>Name beside the logo — usually the tenant, so the screen says which business
    /// this till belongs to; without it the product name is shown.</summary>
    [Parameter] public string? Subtitle { get; set; }

    [Parameter] public RenderFragment? Footer { get; set; }
    /// <summary>
    /// Width cap in CSS pixels, written straight into the inner column's inline style.
    /// </summary>
    [Parameter] public int MaxWidth { get; set; } = 440;

    /// <summary>ARIA role of the frame; "dialog" also marks it modal. TitleId names the frame
    /// for assistive tech.</summary>
    [Parameter] public string Role { get; set; } = "region";
    /// <summary>
    /// Should match the id of the screen's heading; when null, Blazor omits aria-labelledby
    /// entirely.
    /// </summary>
    [Parameter] public string? TitleId { get; set; }

    /// <summary>
    /// Appended after "frame", so callers add classes rather than replace the base one.
    /// </summary>
    [Parameter] public string? Class { get; set; }
}
