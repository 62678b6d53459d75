/*
 * Fixed string codes that the sync contracts exchange, so that the desktop and the server compare
 * the same literals; the contract classes refer to these groups by field defaults and doc
 * references.
 */
namespace Zenmerix.Sync.Contracts;

/// <summary>
/// AppSessionDto.EndKind holds one of these, but the field is nullable, so a session may report no
/// end kind at all.
/// </summary>
public static class AppSessionEndKinds
{
    public const string Clean = "Clean";
    public const string Unclean = "Unclean";
}

/// <summary>
/// EntityChange.Op takes one of these and defaults to Upsert; a Delete change carries null
/// DataJson.
/// </summary>
public static class ChangeOps
{
    public const string Upsert = "upsert";
    public const string Delete = "delete";
}

/// <summary>
/// ConnectivityIntervalDto.Kind defaults to NoInternet when the device sets no other kind.
/// </summary>
public static class ConnectivityKinds
{
    public const string NoInternet = "NoInternet";
    public const string ServerUnreachable = "ServerUnreachable";
}

/// <summary>
/// PingResponse and HeartbeatResponse both default DeviceStatus to Active.
/// </summary>
public static class DeviceStatuses
{
    public const string Active = "Active";
    public const string Revoked = "Revoked";
    public const string ModuleDisabled = "ModuleDisabled";
}

/// <summary>
/// OperationResult.Code carries one of these when the status is Rejected or Deferred.
/// </summary>
public static class RejectCodes
{
    public const string UnknownType = "unknown_type";
    public const string InvalidPayload = "invalid_payload";
    public const string UnknownItem = "unknown_item";
    public const string UnknownCustomer = "unknown_customer";
    public const string UnknownActor = "unknown_actor";
    public const string DependencyPending = "dependency_pending";
    public const string Conflict = "conflict";
    public const string ServerError = "server_error";
}

public static class SyncErrorCodes
{
    public const string DeviceRevoked = "device_revoked";
    public const string DeviceUnknown = "device_unknown";
    public const string LicenseBlocked = "license_blocked";
    public const string ValidationFailed = "validation_failed";
    public const string ModuleDisabled = "module_disabled";
}

/// <summary>
/// These travel as OperationWarning.Code, which marks notes that do not block an applied operation.
/// </summary>
public static class WarningCodes
{
    public const string Oversold = "oversold";
    public const string PriceDiffersFromList = "price_differs_from_list";
    public const string BelowCostPrice = "below_cost_price";
    public const string TotalsMismatch = "totals_mismatch";
    public const string CreditPolicyBreach = "credit_policy_breach";
    public const string ClosedPeriodRedated = "closed_period_redated";
    public const string CashierNoLongerEligible = "cashier_no_longer_eligible";
    public const string ItemInactive = "item_inactive";
    public const string CustomerInactive = "customer_inactive";
    public const string ClockSkew = "clock_skew";
}
