/*
 * A sale warning with a code and a message.
 */
namespace Zenmerix.Desktop.Modules.Pos.Domain;

public sealed record SaleWarning(string Code, string Message);
