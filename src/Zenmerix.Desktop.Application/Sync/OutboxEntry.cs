/*
 * An immutable record that pairs an outbox operation with its nullable result details, warnings
 * and completion time.
 */
namespace Zenmerix.Desktop.Application.Sync;

public sealed record OutboxEntry(
    OutboxOperationInfo Operation,
    string? ResultStatus,
    string? ResultCode,
    string? ResultMessage,
    IReadOnlyList<string> Warnings,
    DateTime? CompletedAtUtc);
