/*
 * Outcomes a license check can return, from Allowed through failure states.
 */
namespace Image2PDFPro.Core.Licensing;

public enum LicenseDecisionKind
{
    Allowed,
    RequiresEmail,
    RequiresRegistration,
    Pending,
    Blocked,
    Rejected,
    Expired,
    ServerUnavailable,
    Error
}
