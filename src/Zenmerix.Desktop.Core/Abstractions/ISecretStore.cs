namespace Zenmerix.Desktop.Core.Abstractions;

/// <summary>
/// Wraps the platform's credential store. Device credentials and the local database
/// encryption key must never sit in plain preferences or a file next to the database.
/// </summary>
public interface ISecretStore
{
    Task<string?> GetAsync(string key, CancellationToken ct = default);
    /// <summary>
    /// Values are strings, so a binary key has to be text-encoded by the caller.
    /// </summary>
    Task SetAsync(string key, string value, CancellationToken ct = default);
    Task RemoveAsync(string key, CancellationToken ct = default);
}

/// <summary>
/// These names are the lookup keys in the credential store. Renaming one orphans secrets already
/// stored under the old name.
/// </summary>
public static class SecretKeys
{
    /// <summary>Shared device secret for sync auth.</summary>
    public const string DeviceSecret = "zenmerix.device.secret";

    /// <summary>Encryption key for the local database.</summary>
    public const string DatabaseKey = "zenmerix.db.key";

    /// <summary>Pepper used when hashing staff verifiers.</summary>
    public const string VerifierPepper = "zenmerix.verifier.pepper";

    /// <summary>Stable installation id, distinct from deviceCode (the human-facing receipt prefix).</summary>
    public const string InstallationId = "zenmerix.installation.id";
}
