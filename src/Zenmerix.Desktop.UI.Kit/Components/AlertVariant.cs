namespace Zenmerix.Desktop.UI.Kit.Components;

/// <summary>The tone of an <see cref="InlineAlert"/>.</summary>
public enum AlertVariant
{
    /// <summary>
    /// Member order sets the underlying numbers; appending keeps stored values stable.
    /// </summary>
    Danger,
    Warning,
    Info,
    Success,
}
