namespace Zenmerix.Desktop.Core.Results;

/// <summary>
/// A business/validation/conflict error.
/// </summary>
public sealed record Error(string Code, string Message)
{
    /// <summary>Per-field problems for validation errors. Null for other codes.</summary>
    public IReadOnlyDictionary<string, string>? Fields { get; init; }
    /// <summary>
    /// The message appears both as the top-level message and under the field name, with code
    /// "validation_failed".
    /// </summary>
    public static Error Validation(string field, string message) =>
        new("validation_failed", message) { Fields = new Dictionary<string, string> { [field] = message } };
}
