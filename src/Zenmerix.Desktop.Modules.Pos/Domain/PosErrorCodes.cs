namespace Zenmerix.Desktop.Modules.Pos.Domain;

/// <summary>
/// Stable error codes of the POS module: a cart rejection, a payment rule and a context failure
/// assert on a well-known code rather than free text.
/// </summary>
public static class PosErrorCodes
{
    /// <summary>No signed-in user for this device.</summary>
    public const string NotSignedIn = "not_signed_in";

    /// <summary>The signed-in user may not sell on this device.</summary>
    public const string Forbidden = "forbidden";

    /// <summary>The device has no stored enrolment.</summary>
    public const string DeviceNotEnrolled = "device_not_enrolled";

    /// <summary>The item is not in the local catalogue.</summary>
    public const string ItemNotFound = "item_not_found";

    /// <summary>The cart has no line for that item.</summary>
    public const string LineNotFound = "line_not_found";

    /// <summary>The quantity is not valid.</summary>
    public const string InvalidQuantity = "invalid_quantity";

    /// <summary>The cart cannot take more lines.</summary>
    public const string CartFull = "cart_full";

    /// <summary>Checkout was attempted with no lines.</summary>
    public const string EmptyCart = "empty_cart";

    /// <summary>The price is not valid.</summary>
    public const string InvalidPrice = "invalid_price";

    /// <summary>The price is below the item's unit cost.</summary>
    public const string BelowCost = "below_cost";

    /// <summary>A price below cost without permission to override.</summary>
    public const string PriceOverrideForbidden = "price_override_forbidden";

    /// <summary>A tender amount is not valid.</summary>
    public const string InvalidTender = "invalid_tender";

    /// <summary>The payment needs a reference.</summary>
    public const string ReferenceRequired = "reference_required";

    /// <summary>Entering an amount without choosing a payment type.</summary>
    public const string PaymentTypeRequired = "payment_type_required";

    /// <summary>An entered amount is more than what is still due.</summary>
    public const string ManualExceedsDue = "manual_exceeds_due";

    /// <summary>The sale is already fully covered.</summary>
    public const string AlreadyCovered = "already_covered";

    /// <summary>Completing checkout with money still due.</summary>
    public const string InsufficientPayment = "insufficient_payment";

    /// <summary>The credit tender is not offered on this device.</summary>
    public const string CreditDisabled = "credit_disabled";

    /// <summary>Credit needs a picked customer.</summary>
    public const string CreditCustomerRequired = "credit_customer_required";

    /// <summary>Credit is not offered to walk-ins.</summary>
    public const string CreditWalkIn = "credit_walk_in";

    /// <summary>The picked customer is not allowed to buy on credit.</summary>
    public const string CreditNotAllowed = "credit_not_allowed";

    /// <summary>The picked customer is no longer in the local cache.</summary>
    public const string CustomerUnavailable = "customer_unavailable";

    /// <summary>A stock-shortfall sale without the deliberate oversell acknowledgement.</summary>
    public const string OversellUnconfirmed = "oversell_unconfirmed";

    /// <summary>Taking a parked cart that is no longer there.</summary>
    public const string HeldCartNotFound = "held_cart_not_found";
}
