/*
 * Defines the string error codes a device enrollment attempt can report.
 */
namespace Zenmerix.Desktop.Application.Identity;

/// <summary>Error codes returned by device enrollment.</summary>
public static class EnrollmentErrorCodes
{
    /// <summary>
    /// Values are const and get compiled into callers, so changing one means rebuilding them.
    /// </summary>
    public const string Forbidden = "forbidden";
    public const string ChooseTenant = "choose_tenant";
    public const string AlreadyEnrolled = "already_enrolled";
    public const string ModuleDisabled = "module_disabled";
    public const string Offline = "offline";
}
