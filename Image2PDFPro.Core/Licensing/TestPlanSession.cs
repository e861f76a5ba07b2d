/*
 * Holds the single process-wide sandbox plan session and its tier limits. Premium allows upscale
 * up to 8, DPI up to 600 and the watermark option. The standard tier allows 4 and 300 without it.
 */
namespace Image2PDFPro.Core.Licensing;
public sealed record TestPlanSession(string Email, string Tier, DateTimeOffset PaidUntil, DateTimeOffset SessionUntil)
{
    public static TestPlanSession? Current { get; private set; }
    public int MaxUpscale => Tier == "premium" ? 8 : 4;
    public int MaxDpi => Tier == "premium" ? 600 : 300;
    public bool Watermark => Tier == "premium";
    public bool Active => DateTimeOffset.UtcNow < PaidUntil && DateTimeOffset.UtcNow < SessionUntil;
    public bool Allows(int upscale, int dpi, bool watermark) => Active && upscale <= MaxUpscale && dpi <= MaxDpi &&
        (!watermark || Watermark);
    /// <summary>
    /// Throws unless this is a test build with a verified test payment, a standard or premium tier
    /// and a valid email. The session lasts one hour, but Active also ends at PaidUntil.
    /// </summary>
    public static void Start(BillingResponse verified, string email, bool testBuild)
    {
        if (!testBuild || !verified.IsVerifiedTestPayment || verified.Tier is not ("standard" or "premium") ||
            !EmailAddress.TryNormalize(email, out var normalized))
            throw new InvalidOperationException("A verified test payment is required for sandbox access.");
        Current = new TestPlanSession(normalized, verified.Tier, verified.PaidUntil!.Value, DateTimeOffset.UtcNow.AddHours(1));
    }
    public static void Clear() => Current = null;
}
