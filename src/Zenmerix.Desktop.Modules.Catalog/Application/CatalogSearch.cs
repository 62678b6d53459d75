namespace Zenmerix.Desktop.Modules.Catalog.Application;

/// <summary>A catalog search: free text, an optional category, and a result limit.
/// Immutable; build with an initializer — an empty Text means "no filter".</summary>
public sealed record CatalogSearch(string? Text = null, long? CategoryId = null, int Take = CatalogSearch.DefaultTake)
{
    /// <summary>Result limit when none is given.</summary>
    public const int DefaultTake = 60;

    /// <summary>Hard ceiling on the limit, whatever the caller asks for.</summary>
    public const int MaxTake = 200;
}
