/*
 * Runs a subscription dialog that finds a signed-in buyer, checks that the buyer matches the
 * account being renewed, and links that identity to this PC. It then either reports or cancels
 * AutoPay, or runs a checkout that is polled until the server reports a result. A static entry
 * point picks between this dialog and an account-only activation window, depending on whether a
 * saved email can be normalized. The constructor sets up the layout from the licensing options, an
 * in-memory test plan and an optional preferred plan. Every button leads into one async workflow
 * guarded by a busy flag, and a per-window cancellation source stops any sign-in, server call or
 * polling still running when the window closes.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Image2PDFPro.Core.Licensing;
using System.Windows.Interop;
using System.Windows.Media;

namespace Image2PDFPro.UI.Views;

public partial class SubscriptionWindow : Window
{
    /// <summary>
    /// Set only after a real (non-test) payment has produced an allowed, non-trial, online licence
    /// for the buyer.
    /// </summary>
    public bool PaymentVerified { get; private set; }
    /// <summary>
    /// Set when the server reports a verified sandbox test payment; a test plan session is then
    /// started instead of a real licence.
    /// </summary>
    public bool TestPaymentVerified { get; private set; }
    /// <summary>
    /// With a usable saved email, the subscription dialog opens modally for that account. Otherwise
    /// the user is sent through an account-only activation window first.
    /// </summary>
    public static async Task OpenForAccountAsync(
        Window owner,
        LicenseActivationService activation)
    {
        if (EmailAddress.TryNormalize(activation.SavedEmail, out var accountEmail))
        {
            new SubscriptionWindow(accountEmail, activation.Device.DeviceId) { Owner = owner }.ShowDialog();
            return;
        }

        // Read before the activation dialog runs, so that the trial resume below depends on the
        // guest state as it was before the user signed in.
        bool guest = activation.IsGuestTrial;
        new ActivationWindow(activation, accountOnly: true) { Owner = owner }.ShowDialog();
        if (guest)
        {
            // Any failure to resume, not only a network failure, shows the same message; the trial
            // expiry itself is not changed here.
            try { await activation.ResumeGuestTrialAfterPurchaseAsync(); }
            catch { MessageBox.Show(owner, "Connect to the internet to restore your remaining trial. Its original expiry has not changed.", "Guest trial"); }
        }
    }

    private readonly string _deviceId;
    /// <summary>
    /// Re-entrancy guard shared by every button and the auto-start on Loaded; set at the start of a
    /// checkout run and cleared in its finally block.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Cancelled when the window closes. Its token flows into every sign-in, server call and
    /// polling loop, and lets the catch blocks tell a window close apart from other cancellations.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Verified identity used for every billing call; it is dropped when the window closes.
    /// </summary>
    private GoogleProfile? _buyer;
    /// <summary>
    /// Normalized when possible, otherwise just trimmed; the resolved buyer's email must match this
    /// case-insensitively before any checkout.
    /// </summary>
    private readonly string _accountEmail;
    /// <summary>
    /// True only when "premium" was requested up front. It gives a compact window, starts checkout
    /// on Loaded and skips the upgrade confirmation dialog.
    /// </summary>
    private readonly bool _directUpgrade;
    public SubscriptionWindow(
        string email,
        string deviceId,
        string? trialMessage = null,
        GoogleProfile? verifiedGoogle = null,
        string? preferredPlan = null)
    {
        InitializeComponent();
        _directUpgrade = preferredPlan == "premium";
        _accountEmail = EmailAddress.TryNormalize(email, out var normalized)
            ? normalized : email.Trim();

        if (preferredPlan == "premium")
        {
            // The async lambda starts the workflow once the window is shown;
            // StartVerifiedCheckoutAsync catches its own exceptions and reports them in Message.
            Loaded += async (_, _) => await StartVerifiedCheckoutAsync("premium");
        }

        // Guest trial exhaustion presents this same subscription experience
        // with a clear reason, rather than sending the visitor away.
        if (!string.IsNullOrWhiteSpace(trialMessage))
        {
            Title = "Trial — Choose your plan";
            HeadingText.Text = trialMessage;
            TrialSubtitle.Visibility = Visibility.Visible;
        }

        _deviceId = deviceId;
        // Falls back to whichever sign-in session is current, password first, then Google.
        verifiedGoogle ??= EmailPasswordSignIn.CurrentProfile ?? GoogleBrowserSignIn.CurrentProfile;
        // Payment is always bound to the account/email being renewed or
        // extended. A previously verified Google identity must never be
        // substituted for the intended account.
        if (string.Equals(verifiedGoogle?.Email, email.Trim(), StringComparison.OrdinalIgnoreCase))
            _buyer = verifiedGoogle;
        Closed += (_, _) =>
        {
            _lifetime.Cancel();
            _buyer = null;
        };
        AccountText.Text = email;

        // In-memory test upgrade state lets an already-paid test account go
        // directly from Standard/Premium to Premium status.
        var testPlan = TestPlanSession.Current;
        // Applies only when the active test plan belongs to this same account. Premium disables
        // Standard buying; Standard offers an upgrade instead.
        if (testPlan is { Active: true } &&
            string.Equals(testPlan.Email, email, StringComparison.OrdinalIgnoreCase))
        {
            if (testPlan.Tier == "premium")
            {
                PremiumBuyButton.Content = "Premium Active — View Status";
                StandardBuyButton.IsEnabled = false;
            }
            else
            {
                StandardBuyButton.Content = "Standard Active — View Status";
                PremiumBuyButton.Content = "Upgrade to Premium";
            }
        }

        // The test-mode or live message set here is overwritten below whenever automated billing
        // is disabled, so it only survives when billing is enabled.
        if (App.LoadLicensingOptions().BillingTestOnly)
            Message.Text = "TEST MODE — use test checkout only. Test payments do not activate real licenses.";
        else if (App.LoadLicensingOptions().AutomatedBillingEnabled)
            Message.Text = "LIVE billing — monthly AutoPay. Checkout availability is controlled by the server. Review the amount before authorising payment.";

        // Automated payments stay disabled unless enabled in the licensing
        // options. Never issue a paid licence accidentally.
        if (!App.LoadLicensingOptions().AutomatedBillingEnabled)
        {
            // Both buttons share the same disabled state and label; the management handlers still
            // reach StartVerifiedCheckoutAsync, which refuses to run on its own.
            StandardBuyButton.IsEnabled = PremiumBuyButton.IsEnabled = false;
            StandardBuyButton.Content = PremiumBuyButton.Content = "Payments coming soon";
            TrialSubtitle.Text = "Subscriptions will be available after live payments launch.";
            Message.Text = "Payments are not available in this release. Eligible accounts can use their trial; existing valid licenses remain subject to verification.";
        }

        // Chrome is applied once the native window handle exists.
        SourceInitialized += (_, _) =>
            App.ApplyCurrentWindowChrome(this);

        // Direct upgrade replaces the whole XAML content with a small progress panel and returns
        // before the screen-fit sizing below.
        if (_directUpgrade)
        {
            Title = "Preparing Premium checkout";
            MinWidth = 460;
            MinHeight = 200;
            Width = 580;
            Height = 240;
            ResizeMode = ResizeMode.NoResize;
            // Message is detached from its XAML parent before being added to the new panel,
            // because a WPF element can only have one parent at a time.
            if (Message.Parent is Panel parent)
                parent.Children.Remove(Message);
            var panel = new StackPanel { Margin = new Thickness(24) };
            panel.Children.Add(new TextBlock
            {
                Text = "Opening secure Premium checkout…",
                FontSize = 20
            });
            panel.Children.Add(Message);
            var close = new Button
            {
                Content = "Close",
                Width = 100,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 20, 0, 0)
            };
            close.Click += (_, _) => Close();
            panel.Children.Add(close);
            Content = panel;
            Message.Text =
                "Checking your existing subscription. No payment is made until you authorise it in Razorpay.";
            return;
        }

        WindowState = WindowState.Normal;
        // Sizing runs once the handle exists, so the monitor and DPI of the actual window are
        // known.
        SourceInitialized += (_, _) =>
        {
            // Customer may drag to any smaller size. Only the default is
            // capped to the screen at the maintained 96-DPI design size.
            var handle = new WindowInteropHelper(this).Handle;
            var screen = System.Windows.Forms.Screen.FromHandle(handle).WorkingArea;
            var dpi = VisualTreeHelper.GetDpi(this);
            // The pixel working area is converted to device-independent units and kept to 95%. For
            // example, a 1920x1040 area at 150% scale gives 1216x658.67, so Width becomes 960 and
            // Height 658.67.
            var workWidth = screen.Width / dpi.DpiScaleX * 0.95;
            var workHeight = screen.Height / dpi.DpiScaleY * 0.95;
            MinWidth = Math.Min(MinWidth, workWidth);
            MinHeight = Math.Min(MinHeight, workHeight);
            Width = Math.Min(960.0, workWidth);
            Height = Math.Min(780.0, workHeight);
        };
    }
    /// <summary>
    /// The plan comes from the clicked button's Tag and is null if the sender is not a button or
    /// has no Tag.
    /// </summary>
    private async void Buy_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
            return;
        var plan = (sender as Button)?.Tag?.ToString();

        // Stop immediately if automated billing is disabled, before any
        // checkout exists.
        if (!App.LoadLicensingOptions().AutomatedBillingEnabled)
        {
            Message.Text = "Payments are not available in this release. No checkout was created.";
            return;
        }

        await StartVerifiedCheckoutAsync(plan);
    }

    /// <summary>
    /// A null plan with a management action only queries or cancels AutoPay, and never creates a
    /// checkout.
    /// </summary>
    private async void AutoPayStatus_Click(object sender, RoutedEventArgs e)
    {
        if (!_busy)
            await StartVerifiedCheckoutAsync(null, "status");
    }

    private async void CancelAutoPay_Click(object sender, RoutedEventArgs e)
    {
        if (!_busy)
            await StartVerifiedCheckoutAsync(null, "cancel");
    }

    /// <summary>
    /// Resolves and verifies the buyer, links them to this PC, reads the billing status, then
    /// branches: a management action, a guarded direct upgrade, an already-paid test plan, a
    /// discard of an unfinished checkout, a quoted upgrade or a new subscription. After that it
    /// opens the checkout page and polls until a decision is reached.
    /// </summary>
    private async Task StartVerifiedCheckoutAsync(string? plan, string? managementAction = null)
    {
        if (_busy)
            return;
        if (!App.LoadLicensingOptions().AutomatedBillingEnabled)
        {
            Message.Text = "Payments are not available in this release. No checkout was created.";
            return;
        }
        _busy = true;
        try
        {
            var licensing = App.LoadLicensingOptions();
            using var googleSignIn = new GoogleBrowserSignIn(licensing);
            // If the currently selected purchase account is email/password account, its app identity is produced
            // by the signing-in app, not by Google. Use that signed-in account below.
            using var passwordSignIn = new EmailPasswordSignIn(licensing);
            // Password accounts are restored by email alone. A missing session is a hard stop,
            // with no fallback to Google.
            if (_buyer?.IsPasswordAccount == true)
            {
                _buyer = await passwordSignIn.RestoreAsync(AccountText.Text, _lifetime.Token)
                    ?? throw new InvalidOperationException(
                        "Your app session expired. Close this window and log in again.");
            }
            else if (_buyer?.IdToken is { } idToken)
            {
                // A stale or invalid Google token only clears the buyer, letting the recovery
                // chain below try again.
                try
                {
                    Message.Text = "Checking your signed-in Google account…";
                    _buyer = await googleSignIn.VerifyAsync(idToken, _lifetime.Token);
                }
                catch (InvalidOperationException)
                {
                    _buyer = null;
                }
            }
            // Recovery goes in a fixed order, from least to most intrusive: password session
            // restore, then Google session restore, and only then an interactive browser sign-in.
            if (_buyer is null)
            {
                // Account-bound recovery without a browser.
                _buyer = await passwordSignIn.RestoreAsync(AccountText.Text, _lifetime.Token);
            }
            if (_buyer is null)
            {
                Message.Text = "Restoring your signed-in Google account…";
                _buyer = await googleSignIn.RestoreAsync(AccountText.Text, _lifetime.Token);
            }
            if (_buyer is null)
            {
                Message.Text = "Choose the Google account for this purchase in your browser…";
                // The sign-in URL is opened through the shell, so it appears in the user's default
                // browser.
                _buyer = await googleSignIn.SignInAsync(url =>
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true }),
                    _lifetime.Token);
            }

            // Whatever route produced the identity, it must be the account this window was opened
            // for; otherwise the run ends before anything is linked or billed.
            if (!string.Equals(_buyer.Email, _accountEmail, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(
                    $"Sign in with {_accountEmail} for this subscription. To use another account, log out of the app first. No checkout was created.");

            AccountText.Text = _buyer.Email;

            // Link the just-verified identity to this PC before any checkout.
            Message.Text = "Linking your verified Google account to this PC…";
            // Only Blocked, Error and ServerUnavailable stop the run. Any other decision kind lets
            // checkout continue, and the linker is disposed before billing starts.
            using (var linker = new LicenseActivationService(licensing))
            {
                var linked = await linker.LoginGoogleAsync(_buyer, _lifetime.Token);
                if (linked.Kind is LicenseDecisionKind.Blocked or
                    LicenseDecisionKind.Error or
                    LicenseDecisionKind.ServerUnavailable)
                {
                    throw new InvalidOperationException(linked.Message);
                }
            }

            Message.Text = "Preparing secure Razorpay checkout…";
            using var client = new FirebaseSparkLicenseClient(licensing);

            // A status query is always made first; its tier, state and flags decide every branch
            // below.
            var billing = await client.BillingAsync(
                _buyer.Email,
                _deviceId,
                "status",
                null,
                _lifetime.Token,
                _buyer.IdToken);
            // Status and cancel requests end here, after showing the server message, so no
            // checkout can be created from them.
            if (managementAction is not null)
            {
                Message.Text = billing.Message;
                if (managementAction == "cancel" && billing.CanRequestCancellation)
                {
                    // The paid-until notice is mentioned only when it lies in the future;
                    // otherwise the dialog states that cancelling grants nothing.
                    var paidNoticeText = billing.PaidUntil is { } paidUntil && paidUntil > DateTimeOffset.UtcNow
                        ? $"Your paid access remains available until {paidUntil.ToLocalTime():dd MMM yyyy, HH:mm}."
                        : "This does not grant or extend paid access.";
                    string testPrefix = licensing.BillingTestOnly
                        ? "TEST MODE\n\n"
                        : "";
                    var warning = $"{testPrefix}Cancel AutoPay for {_accountEmail}?\n\nFuture subscription renewals will stop. {paidNoticeText}\n\nThis does not automatically refund earlier payments. A cancelled subscription cannot be reactivated.\n\nConfirm cancellation?";
                    // No is the default button, so pressing Enter does not cancel AutoPay.
                    if (MessageBox.Show(this, warning, "Cancel AutoPay",
                        MessageBoxButton.YesNo, MessageBoxImage.Warning,
                        MessageBoxResult.No) == MessageBoxResult.Yes)
                    {
                        Message.Text = "Requesting cancellation from Razorpay…";
                        billing = await client.BillingAsync(
                            _buyer.Email,
                            _deviceId,
                            "cancel",
                            null,
                            _lifetime.Token,
                            _buyer.IdToken);
                        // The cancellation counts as accepted either by the explicit flag or by a
                        // terminal state; anything else shows the server's own wording.
                        Message.Text = billing.CancelRequested ||
                            billing.State is "cancelled" or "completed" or "expired"
                            ? $"AutoPay cancellation confirmed/request accepted. {paidNoticeText} No automatic refund was requested."
                            : billing.Message;
                    }
                }
                return;
            }

            // Direct upgrade requires an existing Standard or Premium tier. A Standard tier must
            // also be a checked paid licence or a verified test payment.
            if (_directUpgrade && billing.Tier is not ("standard" or "premium"))
                throw new InvalidOperationException(
                    "No existing paid plan was found. Open Subscription / AutoPay to choose a plan. No checkout was created.");
            if (_directUpgrade && billing.Tier == "standard" &&
                !billing.CanCheckPaidLicense && !billing.IsVerifiedTestPayment)
                throw new InvalidOperationException(
                    "A verified paid Standard subscription is required for direct upgrade. Check your subscription status first; do not pay again if already charged.");

            var currentTestPlan = TestPlanSession.Current;
            // Skips payment when the remembered test plan already matches the verified test tier.
            // An existing Premium covers any request, so buying Standard while on Premium stops
            // here too.
            if (currentTestPlan is { Active: true } && currentTestPlan.Email == _buyer.Email &&
                billing.IsVerifiedTestPayment && billing.Tier == currentTestPlan.Tier &&
                (plan == billing.Tier || billing.Tier == "premium"))
            {
                Message.Text = $"Your {billing.Tier} test subscription is already paid until {billing.PaidUntil?.LocalDateTime:dd MMM yyyy}. No new payment is needed.";
                return;
            }

            // Offered only for an unpaid, unreviewed checkout of a different tier in state
            // created, cancelled or expired. The discard response then replaces the billing state
            // used below.
            if (billing.Tier != plan && billing.Tier is "standard" or "premium" &&
                billing.State is "created" or "cancelled" or "expired" &&
                billing.PaidUntil is null && !billing.RequiresReview)
            {
                var discardUnpaid =
                    $"An unfinished {billing.Tier} checkout already exists.\n\n" +
                    $"Close that unpaid checkout and continue with {plan}? We will verify with Razorpay first. If payment or authorisation has started, switching will be blocked.\n\n" +
                    "No payment is made by this confirmation.";
                if (MessageBox.Show(this, discardUnpaid, "Change unpaid checkout",
                    MessageBoxButton.YesNo, MessageBoxImage.Question,
                    MessageBoxResult.No) != MessageBoxResult.Yes)
                    return;
                billing = await client.BillingAsync(
                    _buyer.Email,
                    _deviceId,
                    "discard-unpaid",
                    null,
                    _lifetime.Token,
                    _buyer.IdToken);
            }

            // Upgrade mode means Premium was requested while the account holds Standard. It
            // switches to the upgrade status and quote calls and is used to choose the status call
            // while polling.
            var upgradeMode = plan == "premium" && billing.Tier == "standard";
            if (upgradeMode)
            {
                billing = await client.BillingAsync(_buyer.Email, _deviceId,
                    "upgrade-status", null, _lifetime.Token, _buyer.IdToken);
                // A new quote is fetched only in state none or quoted. Other upgrade states go on
                // from where the server is.
                if (billing.State is "none" or "quoted")
                {
                    var quote = await client.BillingAsync(_buyer.Email, _deviceId,
                        "upgrade-quote", null, _lifetime.Token, _buyer.IdToken);
                    // The quote must match the current test/live mode, carry an id and a renewal
                    // date, and charge between 100 and 30000 paise now. The next amount must be
                    // exactly 79900 paise, the ₹799 shown to the user.
                    if (quote.Mode != (licensing.BillingTestOnly ? "test" : "live") ||
                        string.IsNullOrWhiteSpace(quote.QuoteId) ||
                        quote.AmountPaise is < 100 or > 30000 ||
                        quote.NextAmountPaise != 79900 ||
                        quote.RenewalAt is null)
                        throw new InvalidOperationException("Unable to verify the upgrade quote. No payment started.");
                    var mode = licensing.BillingTestOnly
                        ? "TEST MODE — real licenses will not change."
                        : "Upgrade Standard to Premium";
                    // Paise are divided by 100m for display; a quote of 12345 paise shows as
                    // ₹123.45.
                    var confirmation =
                        $"{mode}\n\nPay ₹{quote.AmountPaise / 100m:0.00} for the remaining period.\n" +
                        $"Then ₹799/month from {quote.RenewalAt.Value.ToLocalTime():dd MMM yyyy}.\n\n" +
                        "One checkout: payment and Premium AutoPay approval. Standard AutoPay stops only after verification. Continue?";
                    // Direct upgrade skips this dialog, so the user only reviews the amount in the
                    // payment page.
                    if (!_directUpgrade && MessageBox.Show(this, confirmation,
                        "Confirm Premium upgrade", MessageBoxButton.YesNo, MessageBoxImage.Information) != MessageBoxResult.Yes)
                        return;
                    Message.Text = $"₹{quote.AmountPaise / 100m:0.00} now; ₹799/month from {quote.RenewalAt.Value.ToLocalTime():dd MMM yyyy}. Review and authorise in Razorpay.";
                    billing = await client.BillingAsync(_buyer.Email, _deviceId,
                        "upgrade-start", null, _lifetime.Token, _buyer.IdToken, quote.QuoteId);
                }
                Message.Text = billing.Message;
                // Polling continues only for awaiting_payment, finalizing or complete; any other
                // upgrade state leaves its message on screen.
                if (billing.State is not ("awaiting_payment" or "finalizing" or "complete"))
                    return;
            }

            // A checkout is created only when the server reports no subscription at all; other
            // states poll the existing one.
            if (billing.State == "none")
            {
                if (plan is not ("standard" or "premium"))
                    throw new InvalidOperationException("Choose Standard or Premium first.");
                billing = await client.BillingAsync(
                    _buyer.Email,
                    _deviceId,
                    "create",
                    plan,
                    _lifetime.Token,
                    _buyer.IdToken);
            }

            // Open the payment page immediately, then poll the server for
            // the verified result.
            PaymentBrowserWindow? paymentWindow = null;
            // Without a checkout URL no page is opened, but the status is still polled.
            if (billing.CheckoutUrl is not null)
            {
                if (!BillingResponse.IsTrustedCheckout(billing.CheckoutUrl))
                    throw new InvalidOperationException("The server returned an untrusted checkout address.");
                paymentWindow = new PaymentBrowserWindow(billing.CheckoutUrl) { Owner = this };
                paymentWindow.Show();
            }

            // Polling stops on window close, after ten minutes, or when the payment window is
            // closed.
            using var polling = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
            polling.CancelAfter(TimeSpan.FromMinutes(10));
            EventHandler closedHandler = (_, _) => polling.Cancel();
            // The handler is removed in the finally block, so a later close of the payment window
            // does not touch this source after the method returns.
            if (paymentWindow is not null) paymentWindow.Closed += closedHandler;
            try
            {
                while (true)
                {
                    // Each pass re-reads the matching status endpoint; at one pass every ten
                    // seconds, the ten-minute limit allows about sixty checks.
                    billing = await client.BillingAsync(
                        _buyer.Email,
                        _deviceId,
                        upgradeMode ? "upgrade-status" : "status",
                        null,
                        polling.Token,
                        _buyer.IdToken);
                    BillingResponse current = billing;
                    Message.Text = current.Message;
                    // An upgrade sent to review stops polling with the server message shown.
                    if (upgradeMode && current.State == "review")
                    {
                        paymentWindow?.Close();
                        return;
                    }
                    // A completed test-mode upgrade stops here without any local licence
                    // activation.
                    if (upgradeMode && current.State == "complete" && licensing.BillingTestOnly)
                    {
                        // Close this web page and stop checking.
                        paymentWindow?.Close();
                        return;
                    }
                    // Only settled states without a review flag are acted on; none, creating and
                    // review keep the loop waiting.
                    if (!current.RequiresReview &&
                        current.State is not ("none" or "creating"))
                    {
                        // Test sandbox payments create a remembered test plan
                        // immediately.
                        if (!upgradeMode && current.IsVerifiedTestPayment)
                        {
                            TestPaymentVerified = true;
                            // A verified test payment opens a sandbox session from the server and
                            // remembers it as the in-memory test plan, then closes the dialog.
                            var sandbox = await client.BillingAsync(_buyer.Email, _deviceId,
                                "sandbox-open", null, polling.Token, _buyer.IdToken);
                            TestPlanSession.Start(sandbox,
                                _buyer.Email, licensing.BillingTestOnly);
                            Message.Text = $"TEST payment verified for {_buyer.Email}. No admin approval is needed for verified live payments. Test payments do not unlock real software.";
                            paymentWindow?.Close();
                            DialogResult = true;
                            return;
                        }
                        // Once the server can complete the checkout, open the
                        // local licence for the verified account.
                        if (current.CanCompleteCheckout(upgradeMode))
                        {
                            using var activation = new LicenseActivationService(licensing);
                            var decision = await activation.LoginOrStartTrialAsync(
                                _buyer.Email, polling.Token);
                            if (decision.IsAllowed && !decision.IsTrial && !decision.IsOffline)
                            {
                                PaymentVerified = true;
                                paymentWindow?.Close();
                                DialogResult = true;
                                return;
                            }
                        }
                        // Terminal subscription states end polling, leaving the server message
                        // shown.
                        if (current.State is "cancelled" or "completed" or "expired" or "halted")
                        {
                            paymentWindow?.Close();
                            return;
                        }
                    }

                    await Task.Delay(TimeSpan.FromSeconds(10), polling.Token);
                }
            }
            catch (OperationCanceledException) when (!_lifetime.IsCancellationRequested)
            {
                Message.Text = "Payment checking stopped. Reopen Buy to check the existing subscription; do not pay again if already charged.";
            }
            finally
            {
                if (paymentWindow is not null) paymentWindow.Closed -= closedHandler;
            }
        }
        catch (OperationCanceledException)
        {
            if (!_lifetime.IsCancellationRequested)
                Message.Text = "Google verification timed out or was cancelled. No payment was confirmed. Try again.";
        }
        catch (Exception ex)
        {
            if (!_lifetime.IsCancellationRequested)
            {
                // InvalidOperationException messages are written for the user and shown as they
                // are. Other errors get a generic warning, worded for cancellation when that was
                // the action.
                Message.Text = ex switch
                {
                    InvalidOperationException => ex.Message,
                    _ when managementAction == "cancel" =>
                        "Cancellation could not be confirmed. Use Check AutoPay Status before trying again, or contact support.",
                    _ => "Unable to verify checkout. Check your existing payment before trying again."
                };
            }
        }
        finally
        {
            // Always cleared, so the buttons work again after success, early return or failure.
            _busy = false;
        }
    }
}
