using Zenmerix.Desktop.Application.Modules;

namespace Zenmerix.Desktop.UI.Shell;

/// <summary>One rendered nav button: the module's declared entry plus whether it's usable on this till right now.</summary>
/// <param name="Entry">The module's declared section.</param>
/// <param name="Enabled">False when its required capability is off in the tenant's effective settings.</param>
/// <param name="DisabledReason">Human reason to show when disabled; null when enabled.</param>
public sealed record NavItem(NavEntry Entry, bool Enabled, string? DisabledReason);
