using System;

namespace Zenmerix.Sync.Contracts;

/// <summary>
/// Wire constants for the device sync protocol.
/// </summary>
public static class SyncProtocol
{
    /// <summary>
    /// The protocol version number. DesktopHealthResponse.ProtocolVersion repeats it as a literal.
    /// </summary>
    public const int Version = 1;

    /// <summary>Scheme for the per-device bearer secret.</summary>
    public const string DeviceAuthScheme = "ZenmerixDevice";

    /// <summary>Claim carrying the authenticated server device id — scopes every
    /// pull cursor and acknowledgment.</summary>
    public const string DeviceIdClaim = "zenmerix:device_id";

    /// <summary>Device-reported desktop build (user-visible, e.g. "4.9.0") —
    /// the diagnostic deploy-skew signal.</summary>
    public const string ClientVersionHeader = "X-Zenmerix-Desktop-Version";

    /// <summary>Upper bound per push request. The op-log drain slices at this
    /// bound.</summary>
    public const int MaxPushBatch = 100;

    /// <summary>Hard bounds on a client-requested pull take — never trust it.</summary>
    public const int MaxPullTake = 500;
    /// <summary>
    /// The default sits inside MaxPullTake, so a request with no take never needs clamping.
    /// </summary>
    public const int DefaultPullTake = 200;

    /// <summary>
    /// The bearer credential the desktop stores: <c>{deviceId}:{secret}</c>.
    /// </summary>
    public static string FormatDeviceCredential(Guid deviceId, string secret) =>
        $"{deviceId:D}:{secret}";

    /// <summary>
    /// Splits a stored credential back into (deviceId, secret). Only the first
    /// separator is significant.
    /// </summary>
    public static bool TryParseDeviceCredential(string? value, out Guid deviceId, out string secret)
    {
        deviceId = Guid.Empty;
        secret = string.Empty;
        if (string.IsNullOrWhiteSpace(value))
            return false;

        var separator = value.IndexOf(':');
        // Rejects a missing separator, an empty id part (index 0) and an empty secret (trailing
        // colon).
        if (separator <= 0 || separator == value.Length - 1)
            return false;

        // Guid.TryParse leaves deviceId empty on failure. An all-zero id is refused as well.
        if (!Guid.TryParse(value.AsSpan(0, separator), out deviceId) || deviceId == Guid.Empty)
            return false;

        // Everything after the first colon is the secret, further colons included.
        secret = value[(separator + 1)..];
        // Secrets under 32 characters fail. In that case deviceId and secret still hold the parsed
        // values, so use the outs only on true.
        return secret.Length >= 32;
    }
}
