using System.Security.Cryptography;
using Zenmerix.Desktop.Core.Abstractions;

namespace Zenmerix.Desktop.Infrastructure;

/// <summary>The secrets this till makes for itself once: the database key, the verifier pepper, the installation id.</summary>
internal static class SecretStoreExtensions
{
    /// <summary>The secret under <paramref name="key"/>; when there is none, <paramref name="create"/> makes it and it is stored.</summary>
    public static async Task<string> GetOrCreateAsync(this ISecretStore secrets, string key, Func<string> create, CancellationToken ct = default)
    {
        var value = await secrets.GetAsync(key, ct);
        if (!string.IsNullOrEmpty(value)) return value;
        value = create();
        await secrets.SetAsync(key, value, ct);
        return value;
    }

    /// <summary>32 random bytes, base64.</summary>
    public static string NewRandomKey() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
}
