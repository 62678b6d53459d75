/*
 * Adapts MAUI SecureStorage to the app's secret-store interface by passing each call straight
 * through.
 */
using Microsoft.Maui.Storage;
using Zenmerix.Desktop.Core.Abstractions;

namespace Zenmerix.Desktop.Maui.Services;

/// <summary>The MAUI platform SecureStorage. Dependency injection exposes it as <see cref="ISecretStore"/>.</summary>
public sealed class MauiSecretStore : ISecretStore
{
    public Task<string?> GetAsync(string key, CancellationToken ct = default) => SecureStorage.Default.GetAsync(key);
    public Task SetAsync(string key, string value, CancellationToken ct = default) => SecureStorage.Default.SetAsync(key, value);
    /// <summary>
    /// SecureStorage removal is synchronous, so this returns an already completed task.
    /// </summary>
    public Task RemoveAsync(string key, CancellationToken ct = default) { SecureStorage.Default.Remove(key); return Task.CompletedTask; }
}
