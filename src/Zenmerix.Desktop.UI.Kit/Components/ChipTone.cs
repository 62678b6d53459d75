namespace Zenmerix.Desktop.UI.Kit.Components;

/// <summary>The tone of a <see cref="StatusChip"/>.</summary>
public enum ChipTone
{
    /// <summary>
    /// Member order sets the underlying numbers; appending keeps stored values stable.
    /// </summary>
    Neutral,
    Success,
    Warning,
    Danger,
    Info,
}
