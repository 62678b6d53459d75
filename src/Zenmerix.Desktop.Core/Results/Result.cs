/*
 * Reports either success or an Error without throwing, as Result for operations with no value and
 * Result<T> for ones that return one. Success means only that Error is null, so Fail refuses a
 * null error.
 */
namespace Zenmerix.Desktop.Core.Results;

/// <summary>
/// Result of an operation: either success or an <see cref="Results.Error"/>.
/// </summary>
public readonly record struct Result
{
    public Error? Error { get; }
    public bool IsSuccess => Error is null;

    private Result(Error? error) => Error = error;

    public static Result Ok() => new(null);
    public static Result Fail(Error error) => new(error ?? throw new ArgumentNullException(nameof(error)));
    public static Result Fail(string code, string message) => new(new Error(code, message));
    public static implicit operator Result(Error error) => Fail(error);
}

public readonly record struct Result<T>
{
    private readonly T? _value;
    public Error? Error { get; }
    public bool IsSuccess => Error is null;

    /// <summary>
    /// Reading Value on a failure throws with the error's code and message, so callers check
    /// IsSuccess first.
    /// </summary>
    public T Value => IsSuccess
        ? _value!
        : throw new InvalidOperationException($"Result has no value: {Error!.Code} — {Error.Message}");

    private Result(T? value, Error? error)
    {
        _value = value;
        Error = error;
    }

    public static Result<T> Ok(T value) => new(value, null);
    public static Result<T> Fail(Error error) => new(default, error ?? throw new ArgumentNullException(nameof(error)));
    public static Result<T> Fail(string code, string message) => new(default, new Error(code, message));

    /// <summary>
    /// Lets a method return a plain T or an Error directly; a null T still becomes a success.
    /// </summary>
    public static implicit operator Result<T>(T value) => Ok(value);
    public static implicit operator Result<T>(Error error) => Fail(error);
}
