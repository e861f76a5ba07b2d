/*
 * Builds checkout page links for the standard and premium plans and returns null for any other
 * plan.
 */
namespace Image2PDFPro.Core.Licensing;
public static class SubscriptionCheckoutLinks
{
    public static string? ForCustomer(string plan, string email, string contact)
    {
        var product = plan switch
        {
            "standard" => "pl_STANDARD_PLAN_ID",
            "premium" => "pl_PREMIUM_PLAN_ID",
            _ => null
        };
        // An email that fails normalization also yields null.
        if (product is null || !EmailAddress.TryNormalize(email, out var normalized)) return null;
        var uri = "https://pages.razorpay.com/" + product + "/view?email=" + Uri.EscapeDataString(normalized);
        // Spaces, dashes and parentheses are removed. For example, '(555) 123-4567' becomes
        // '5551234567', which has 10 digits and is appended. A leading plus is kept in the value
        // but not counted.
        var phone = (contact ?? "").Trim().Replace(" ", "").Replace("-", "").Replace("(", "").Replace(")", "");
        var digits = phone.StartsWith('+') ? phone[1..] : phone;
        if (digits.Length is >= 10 and <= 15 && digits.All(char.IsAsciiDigit))
            uri += "&phone=" + Uri.EscapeDataString(phone);
        return uri;
    }
    public static string? ForPlan(string plan) => plan switch
    {
        "standard" => "https://rzp.io/rzp/STANDARD_LINK_ID",
        "premium" => "https://rzp.io/rzp/PREMIUM_LINK_ID",
        _ => null
    };
}
