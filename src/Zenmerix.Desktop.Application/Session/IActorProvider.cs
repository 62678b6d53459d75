namespace Zenmerix.Desktop.Application.Session;

/// <summary>
/// Provides the user id recorded as the actor on local business operations.
/// </summary>
public interface IActorProvider
{
    /// <summary>
    /// Read it when recording an operation, since the signed-in cashier can change between writes.
    /// </summary>
    string CurrentActorUserId { get; }
}
