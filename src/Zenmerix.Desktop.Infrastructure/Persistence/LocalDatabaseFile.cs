using Microsoft.Data.Sqlite;
using Zenmerix.Desktop.Core.Abstractions;

namespace Zenmerix.Desktop.Infrastructure.Persistence;

/// <summary>
/// Where the local database lives and how it is opened. When encryption is on, the key lives in
/// <see cref="ISecretStore"/> under <see cref="SecretKeys.DatabaseKey"/>, never next to the file,
/// and SQLite3MC opens the file with it; <see cref="LoadKeyAsync"/> must run before the first
/// context is made.
/// </summary>
public sealed class LocalDatabaseFile
{
    /// <summary>File name inside the data directory.</summary>
    public const string FileName = "zenmerix.db";

    private readonly ISecretStore _secrets;
    private volatile string? _key;

    internal LocalDatabaseFile(DesktopInfrastructureOptions options, ISecretStore secrets)
    {
        Path = System.IO.Path.Combine(options.DataDirectory, FileName);
        Encrypted = options.EncryptDatabase;
        MigrationsAssembly = options.MigrationsAssembly;
        _secrets = secrets;
    }

    public string Path { get; }

    public bool Encrypted { get; }

    internal string? MigrationsAssembly { get; }

    /// <summary>
    /// Throws while the database is encrypted and its key has not been loaded, so nothing opens the
    /// file (or creates a new one) without the key.
    /// </summary>
    internal string ConnectionString
    {
        get
        {
            var builder = new SqliteConnectionStringBuilder { DataSource = Path };
            if (Encrypted)
            {
                builder.Password = _key ?? throw new InvalidOperationException(
                    "The local database is encrypted and its key has not been loaded yet.");
            }

            return builder.ToString();
        }
    }

    /// <summary>
    /// Reads the database key from the secret store, or makes one (32 random bytes, base64) when
    /// none exists and no database file does either. A missing key beside an existing file means
    /// the data can no longer be opened, so that throws instead of starting an empty database.
    /// Does nothing when encryption is off.
    /// </summary>
    public async Task LoadKeyAsync(CancellationToken ct = default)
    {
        if (!Encrypted || _key is not null) return;

        _key = await _secrets.GetOrCreateAsync(SecretKeys.DatabaseKey, () => File.Exists(Path)
            ? throw new InvalidOperationException(
                $"The local database at '{Path}' is encrypted but its key is missing from the secret store.")
            : SecretStoreExtensions.NewRandomKey(), ct);
    }
}
