namespace Zenmerix.Desktop.Modules.Pos.Application;

/// <summary>
/// Resolves the POS context that a sale on this device is made under.
/// </summary>
public interface IPosContextProvider
{
    /// <summary>The active user's context on this device.</summary>
    Task<PosContext> GetAsync(CancellationToken ct = default);
}
