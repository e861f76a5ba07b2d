using Image2PDFPro.Core.Licensing;

namespace Image2PDFPro.Core.Tests.Licensing;

public sealed class EmailAddressTests
{
    [Theory]
    [InlineData(" User@GoogleMail.com ", "user@gmail.com")]
    [InlineData("a.b+tag@sub.example.co.uk", "a.b+tag@sub.example.co.uk")]
    [InlineData("user@localhost", null)]
    [InlineData("us/er@example.com", null)]
    [InlineData("user@", null)]
    [InlineData("Name <user@example.com>", null)]
    [InlineData(null, null)]
    public void Normalizes_valid_addresses_and_refuses_others(string? value, string? expected)
    {
        Assert.Equal(expected is not null, EmailAddress.TryNormalize(value, out var normalized));
        // A refused address still sets normalized to an empty string, not null.
        Assert.Equal(expected ?? "", normalized);
    }
}

public sealed class SubscriptionCheckoutLinksTests
{
    [Fact]
    public void Customer_links_carry_the_email_and_a_plausible_phone_only()
    {
        // The phone loses its spaces and brackets but keeps the plus: " +91 (98765) 43210 " gives
        // +919876543210, and both values are URL-encoded.
        Assert.Equal("https://pages.razorpay.com/pl_PREMIUM_PLAN_ID/view?email=user%40gmail.com&phone=%2B919876543210",
            SubscriptionCheckoutLinks.ForCustomer("premium", "User@googlemail.com", " +91 (98765) 43210 "));
        Assert.Equal("https://pages.razorpay.com/pl_STANDARD_PLAN_ID/view?email=user%40example.com",
            SubscriptionCheckoutLinks.ForCustomer("standard", "user@example.com", "12345"));
        // An unknown tier or an invalid email gives null rather than a link.
        Assert.Null(SubscriptionCheckoutLinks.ForCustomer("gold", "user@example.com", ""));
        Assert.Null(SubscriptionCheckoutLinks.ForCustomer("standard", "not-an-email", ""));
        Assert.Null(SubscriptionCheckoutLinks.ForPlan("gold"));
    }
}

public sealed class BillingResponseTests
{
    /// <summary>
    /// Thirty days ahead keeps Later unexpired for the whole test run.
    /// </summary>
    private static readonly DateTimeOffset Later = DateTimeOffset.UtcNow.AddDays(30);

    [Fact]
    public void Paid_checks_need_a_live_unreviewed_unexpired_payment()
    {
        Assert.True(new BillingResponse { Mode = "live", PaidUntil = Later }.CanCheckPaidLicense);
        Assert.False(new BillingResponse { Mode = "live", PaidUntil = Later, RequiresReview = true }.CanCheckPaidLicense);
        Assert.False(new BillingResponse { Mode = "test", PaidUntil = Later }.CanCheckPaidLicense);
        Assert.False(new BillingResponse { Mode = "live", PaidUntil = DateTimeOffset.UtcNow.AddMinutes(-1) }.CanCheckPaidLicense);
        // A missing PaidUntil fails just as an expired one does.
        Assert.False(new BillingResponse { Mode = "live" }.CanCheckPaidLicense);
        Assert.True(new BillingResponse { Mode = "test", PaidUntil = Later }.IsVerifiedTestPayment);
        // In these cases checkout completes only in state "complete"; "active" is not enough.
        Assert.False(new BillingResponse { Mode = "live", PaidUntil = Later, State = "active", Tier = "premium" }.CanCompleteCheckout(true));
        Assert.True(new BillingResponse { Mode = "live", PaidUntil = Later, State = "complete", Tier = "premium" }.CanCompleteCheckout(true));
    }

    [Fact]
    public void Cancellation_needs_no_earlier_request_and_a_running_state()
    {
        // "halted" still allows a cancellation request, but an earlier request or the "cancelled"
        // state refuses it.
        Assert.True(new BillingResponse { State = "halted" }.CanRequestCancellation);
        Assert.False(new BillingResponse { State = "active", CancelRequested = true }.CanRequestCancellation);
        Assert.False(new BillingResponse { State = "cancelled" }.CanRequestCancellation);
    }

    [Theory]
    [InlineData("https://rzp.io/rzp/abc", true)]
    [InlineData("https://billing-functions.example/billing/checkout", true)]
    [InlineData("https://billing-functions.example/billing/checkout?next=x", false)]
    [InlineData("https://billing-functions.example/other", false)]
    [InlineData("http://rzp.io/rzp/abc", false)]
    [InlineData("https://rzp.io:8443/rzp/abc", false)]
    [InlineData("https://user@rzp.io/rzp/abc", false)]
    [InlineData("https://rzp.io.example/rzp/abc", false)]
    public void Trusts_only_the_listed_checkout_addresses(string link, bool trusted)
        => Assert.Equal(trusted, BillingResponse.IsTrustedCheckout(link));
}

public sealed class TestPlanSessionTests
{
    [Fact]
    public void A_session_starts_only_from_a_verified_test_payment_in_a_test_build()
    {
        var paid = new BillingResponse { Mode = "test", Tier = "standard", PaidUntil = DateTimeOffset.UtcNow.AddDays(30) };
        // The session is static, so it is cleared before and after the test to keep it from
        // leaking into other tests.
        TestPlanSession.Clear();
        // Start throws when its last argument is false or the payment is live, and in both cases
        // leaves Current null.
        Assert.Throws<InvalidOperationException>(() => TestPlanSession.Start(paid, "user@example.com", false));
        Assert.Throws<InvalidOperationException>(() => TestPlanSession.Start(new BillingResponse { Mode = "live", Tier = "standard", PaidUntil = paid.PaidUntil }, "user@example.com", true));
        Assert.Null(TestPlanSession.Current);

        TestPlanSession.Start(paid, "User@GoogleMail.com", true);
        var session = TestPlanSession.Current!;
        Assert.Equal(("user@gmail.com", true), (session.Email, session.Active));
        // On the standard tier, (4, 300, false) is allowed, but 8, 600 or true in those places is
        // refused; the premium tier allows all three.
        Assert.True(session.Allows(4, 300, false));
        Assert.False(session.Allows(8, 300, false));
        Assert.False(session.Allows(4, 600, false));
        Assert.False(session.Allows(4, 300, true));
        Assert.True((session with { Tier = "premium" }).Allows(8, 600, true));
        // A SessionUntil in the past refuses even (1, 72, false).
        Assert.False((session with { SessionUntil = DateTimeOffset.UtcNow.AddSeconds(-1) }).Allows(1, 72, false));
        TestPlanSession.Clear();
    }
}
