namespace Zenmerix.Desktop.Infrastructure.Identity;

// The device records kept as JSON in sys_settings (SettingKeys).

/// <summary><c>device.enrollment</c>: what the server answered when this till was enrolled.</summary>
internal sealed record DeviceEnrollment(Guid DeviceId, string DeviceCode, string TenantId, string TenantName, Uri ServerBaseUrl);

/// <summary><c>device.revocation</c>: when the server revoked the till and where its unsynced operations went.</summary>
internal sealed record DeviceRevocation(DateTime RevokedAtUtc, string? ExportPath);

/// <summary><c>device.module_disabled</c>: since when the server has paused this till's module.</summary>
internal sealed record DeviceModuleDisabled(DateTime SinceUtc);
