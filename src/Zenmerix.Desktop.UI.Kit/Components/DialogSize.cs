namespace Zenmerix.Desktop.UI.Kit.Components;

/// <summary>The width of a <see cref="Dialog"/>.</summary>
public enum DialogSize
{
    /// <summary>Confirmations and short forms.</summary>
    Small,
    /// <summary>The default — most modal content.</summary>
    Medium,
    /// <summary>Wide layouts: a form and a summary side by side, a long table.</summary>
    Large,
}
