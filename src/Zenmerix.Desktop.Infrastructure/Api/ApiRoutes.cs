namespace Zenmerix.Desktop.Infrastructure.Api;

/// <summary>
/// Every server endpoint this client may call lives HERE and nowhere else.
///
/// A UI view or viewmodel must never embed a raw path or construct an
/// <see cref="ApiClient"/>. It also pins the path and casing the server
/// serves.
///
/// Constants are relative, WITHOUT a leading slash, to the base URL
/// configured in <c>appsettings.json</c> ("Server:BaseUrl" =
/// https://api.example/, trailing slash REQUIRED — without it relative URIs
/// resolve against /api/v1/ and every call 404s).
/// </summary>
public static class ApiRoutes
{
    // === Desktop reachability & health (anonymous) ===

    /// <summary>GET — desktop version/signature/status read; no device headers.</summary>
    public const string Health = "api/v1/desktop/health";

    // === Auth & session ===

    /// <summary>POST (device) — email + password; returns the user snapshot (AuthUserResponse).</summary>
    public const string Login = "api/v1/auth/login";

    /// <summary>POST — rotates the refresh token; returns a fresh JWT pair.</summary>
    public const string Refresh = "api/v1/auth/refresh";

    /// <summary>GET — resolves active tenant + permissions + modules + policy.
    /// Also the online proof after a reconnect.</summary>
    public const string Me = "api/v1/me";

    /// <summary>GET — tenants the current user can sign in to.</summary>
    public const string Tenants = "api/v1/tenants";

    /// <summary>POST — switches active tenant inside the desktop session.</summary>
    public const string TenantsSwitch = "api/v1/tenants/switch";

    /// <summary>POST (device) — user id + PIN → the user snapshot. The
    /// ONE online step before a device can accept PIN-only POS logins.</summary>
    public const string PosUnlock = "api/v1/pos/unlock";

    /// <summary>GET — active cashiers (email/phone hidden server-side).</summary>
    public const string PosCashiers = "api/v1/pos/cashiers";

    /// <summary>POST — email + password (+ DeviceInfo) → device enrollment
    /// response (device id + device secret + device code + tenant + policy).</summary>
    public const string Enroll = "api/v1/desktop/devices/enroll";

    /// <summary>GET — authenticated liveness; 401 reason codes
    /// (not_enrolled / session_expired / module_disabled / revoked /
    /// unlock_expired).</summary>
    public const string Ping = "api/v1/desktop/ping";

    /// <summary>POST — device heartbeat: version, policy ack, ClockStatus,
    /// session summary.</summary>
    public const string Heartbeat = "api/v1/desktop/heartbeat";

    /// <summary>POST — push the device change outbox; clean per-row statuses.</summary>
    public const string Push = "api/v1/desktop/sync/push";

    /// <summary>GET — paged server→device changes at-least-once; the
    /// generation query parameter lets a fresh-generation server reject a
    /// cursor from an old one.</summary>
    public const string Pull = "api/v1/desktop/sync/pull";
}

/// <summary>
/// Server error codes the UI must react to. Everything else
/// is displayed as-is with the correlation id.
/// </summary>
public static class ServerErrorCodes
{
    /// <summary>
    /// Sign-in and PIN error codes are compared verbatim against the server's strings, so their
    /// spelling and casing must match exactly.
    /// </summary>
    public const string InvalidCredentials = "invalid_credentials";
    public const string LockedOut = "locked_out";
    public const string EmailUnconfirmed = "email_unconfirmed";
    public const string InvalidPin = "invalid_pin";
    public const string PinLocked = "pin_locked";
    public const string AccountLocked = "account_locked";
    public const string PinNotSet = "pin_not_set";

    /// <summary>404 — the resource the device references doesn't exist.</summary>
    public const string NotFound = "not_found";
    /// <summary>403 — the device lacks permission. Distinct from
    /// NoActiveTenant.</summary>
    public const string Forbidden = "forbidden";

    /// <summary>403 — no active tenant; sign-in MUST NOT save a device session.</summary>
    public const string NoActiveTenant = "no_active_tenant";

    /// <summary>Malformed success envelope — contract violation, permanent,
    /// surfaced as-is.</summary>
    public const string InvalidResponse = "invalid_response";

    /// <summary>No connectivity (HttpRequestException).</summary>
    public const string Network = "network_error";

    /// <summary>Timeout (TaskCanceledException).</summary>
    public const string Timeout = "timeout";

    /// <summary>403 device_not_enrolled — must NOT be retried; prompt
    /// re-enrollment.</summary>
    public const string NotEnrolled = "device_not_enrolled";
}
