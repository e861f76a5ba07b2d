/*
 * Runs device preparation, subscription activation and trial fallback, all supplied by the caller.
 * A registration requirement skips activation. A successful activation ends the run without
 * applying any decision; otherwise the trial fallback's decision is applied.
 */
namespace Image2PDFPro.Core.Licensing;
public static class VerifiedSubscriptionLogin
{
    public static async Task RunAsync(
        Func<Task<LicenseDecision>> prepareDevice,
        Func<Task<bool>> activateSubscription,
        Func<Task<LicenseDecision>> trialFallback,
        Action<LicenseDecision> apply)
    {
        var prepared = await prepareDevice();
        // Block and expiry decisions are applied right away, skipping both activation and
        // the trial.
        if (prepared.Kind is LicenseDecisionKind.Blocked or LicenseDecisionKind.Expired)
        {
            apply(prepared);
            return;
        }
        if (prepared.Kind != LicenseDecisionKind.RequiresRegistration && await activateSubscription()) return;
        apply(await trialFallback());
    }
}
