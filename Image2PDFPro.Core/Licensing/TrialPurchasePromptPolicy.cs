/*
 * Spots an already-used trial only when a rejected decision's message starts with that exact
 * sentence, compared case-sensitively.
 */
namespace Image2PDFPro.Core.Licensing;
public static class TrialPurchasePromptPolicy
{
    public static bool IsTrialUsed(LicenseDecision decision) => decision.Kind == LicenseDecisionKind.Rejected &&
        decision.Message.StartsWith("This email ID or computer has already used its one-time 7-day trial.", StringComparison.Ordinal);
}
