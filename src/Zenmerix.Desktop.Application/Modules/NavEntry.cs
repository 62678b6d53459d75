namespace Zenmerix.Desktop.Application.Modules;

/// <summary>
/// A sidebar entry a module contributes to the host shell.
/// <see cref="Href"/> must stay in-app under <c>/navigate/</c> so selecting it
/// preserves offline-readiness. Entries sort by
/// <see cref="Order"/> then title, matching the MAUI host's ordering.
/// </summary>
public sealed record NavEntry(
    string Key,
    string Title,
    string Href,
    string Icon,
    string? RequiredPermission = null,
    int Order = 100,
    bool AvailableOffline = true);
