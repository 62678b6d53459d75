using Zenmerix.Desktop.Core.Results;

namespace Zenmerix.Desktop.Modules.Customers.Domain;

/// <summary>
/// The rules a customer created on this till must meet before it is stored and queued. The limits
/// are the column lengths of <c>cus_local_customers</c>; field names are those of
/// <c>NewCustomer</c>, so the form can show each message beside its input.
/// </summary>
public static class CustomerRules
{
    public const int NameMax = 300;
    public const int CompanyNameMax = 300;
    public const int PhoneMax = 60;
    public const int EmailMax = 300;
    public const int AddressMax = 600;

    /// <summary>
    /// The first problem found as a <c>validation_failed</c> error, or null when the customer can
    /// be created. Text is judged after trimming; blank optional fields are fine.
    /// </summary>
    public static Error? Validate(string name, string? company, string? phone, string? email, string? address)
    {
        var trimmed = name?.Trim() ?? string.Empty;
        if (trimmed.Length == 0)
            return Error.Validation("Name", "Enter the customer's name.");
        if (trimmed.Length > NameMax)
            return Error.Validation("Name", $"The name can be at most {NameMax} characters.");
        if (Clean(company)?.Length > CompanyNameMax)
            return Error.Validation("CompanyName", $"The company name can be at most {CompanyNameMax} characters.");
        if (Clean(phone)?.Length > PhoneMax)
            return Error.Validation("Phone", $"The phone number can be at most {PhoneMax} characters.");
        if (Clean(email) is { } mail)
        {
            if (mail.Length > EmailMax)
                return Error.Validation("Email", $"The email can be at most {EmailMax} characters.");
            var at = mail.IndexOf('@');
            if (at <= 0 || at == mail.Length - 1 || at != mail.LastIndexOf('@') || mail.Any(char.IsWhiteSpace))
                return Error.Validation("Email", "Enter an email address such as name@example.com.");
        }
        if (Clean(address)?.Length > AddressMax)
            return Error.Validation("Address", $"The address can be at most {AddressMax} characters.");
        return null;
    }

    /// <summary>Trims optional text; blank becomes null.</summary>
    public static string? Clean(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
