namespace Zenmerix.Desktop.Infrastructure.Persistence;

using Microsoft.EntityFrameworkCore;

/// <summary>
/// Optional co-discovery interface. A module project that depends on
/// Infrastructure declares its own local tables by implementing this
/// interface and contributing its model additions, so no central EF
/// configuration ever grows a module-specific block.
/// </summary>
public interface ILocalModelContributor
{
    /// <summary>
    /// Runs once when the local model is (re)built. Register entities and
    /// their indexes/constraints here; never touch connections or data.
    /// </summary>
    void ConfigureModel(ModelBuilder modelBuilder);
}
