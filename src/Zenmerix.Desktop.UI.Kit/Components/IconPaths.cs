namespace Zenmerix.Desktop.UI.Kit.Components;

/// <summary>
/// The inner markup of each <see cref="Icon"/>'s svg, by icon name. The art is not part of the kit
/// yet, so every name — known or not — gives empty markup and icons render as empty svgs beside
/// their labels.
/// </summary>
public static class IconPaths
{
    /// <summary>The svg inner markup for <paramref name="name"/>; empty for every name.</summary>
    public static string Get(string name) => string.Empty;
}
