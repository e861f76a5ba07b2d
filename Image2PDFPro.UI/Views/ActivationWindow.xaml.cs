/*
 * Drives a licensing window that gets this device a license decision through a guest trial,
 * email/password sign-in, Google browser sign-in, or a startup or refresh check, and shows the
 * outcome in a status card. Most paths turn a LicenseDecision into a call to ApplyDecision. That
 * method either closes the window with DialogResult true when the decision is allowed, or sets the
 * card, arms a purchase reminder and may open the subscription dialog. Sign-in paths store the
 * signed-in profile in _verifiedGoogle, and ShowSubscription opens a purchase window only for that
 * profile's email. The _busy flag, changed only by SetBusy, makes most handlers return early so
 * one operation runs at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Image2PDFPro.Core.Licensing;

namespace Image2PDFPro.UI.Views;

public partial class ActivationWindow : Window
{
    /// <summary>
    /// Emails for which the trial-used purchase window was already opened from a Rejected decision.
    /// The comparer ignores case, so Add returns false for a repeat address in any casing, and the
    /// prompt opens once per email for the window's lifetime.
    /// </summary>
    private readonly HashSet<string> _purchasePromptEmails = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Re-offers the purchase window every 10 seconds for _reminderEmail. ApplyDecision starts it
    /// for used or expired trials and ShowSubscription restarts it after its dialog closes. Each
    /// ApplyDecision call stops it, and it also stops when the window closes.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _purchaseReminder = new() { Interval = TimeSpan.FromSeconds(10) };
    private readonly LicenseActivationService _activation;
    /// <summary>
    /// _trialAttempt marks that a trial may start, so the next allowed online trial decision
    /// records telemetry once. _createAccount selects sign-up rather than log-in for the password
    /// form.
    /// </summary>
    private bool _busy, _trialAttempt, _createAccount;
    /// <summary>
    /// Fixed for the window's lifetime. Either flag hides the guest trial panel, changes the title
    /// and skips the startup check in Loaded.
    /// </summary>
    private readonly bool _purchaseOnly, _accountOnly;
    /// <summary>
    /// Remembers the email whose trial-expiry prompt was already opened, so repeated trial Expired
    /// decisions for that email open it only once.
    /// </summary>
    private string? _expiryNoticeEmail;
    /// <summary>
    /// Holds the token source of the Google sign-in in progress, so the cancel button and Closed
    /// can cancel it. GoogleLogin_Click's finally sets it back to null.
    /// </summary>
    private CancellationTokenSource? _googleSignIn;
    /// <summary>
    /// Profile from the last successful sign-in. ShowSubscription refuses to open a purchase window
    /// unless its email matches, and ChangeEmail_Click clears it.
    /// </summary>
    private GoogleProfile? _verifiedGoogle;
    private bool _purchaseWindowOpen;
    /// <summary>
    /// Normalized email the reminder timer targets; null means no reminder is due. ApplyDecision
    /// clears it before deciding whether to arm it again.
    /// </summary>
    private string? _reminderEmail;

    public ActivationWindow(LicenseActivationService activation, bool purchaseOnly = false, bool accountOnly = false)
    {
        InitializeComponent();
        _activation = activation;
        _purchaseOnly = purchaseOnly;
        _accountOnly = accountOnly;
        // The guest trial panel shows only in the normal mode, when the service supports guest
        // trials and no email has been saved yet.
        GuestTrialPanel.Visibility = !purchaseOnly && !accountOnly && activation.SupportsGuestTrial &&
                                     string.IsNullOrWhiteSpace(activation.SavedEmail)
            ? Visibility.Visible : Visibility.Collapsed;
        if (purchaseOnly || accountOnly)
            Title = "Log in or sign up — Upscale X";
        SourceInitialized += (_, _) => App.ApplyCurrentWindowChrome(this);
        LoginEmailTextBox.Text = activation.SavedEmail ?? string.Empty;
        LoginEmailTextBox.TextChanged += Email_TextChanged;
        Loaded += ActivationWindow_Loaded;
        _purchaseReminder.Tick += (_, _) =>
        {
            // The tick opens the prompt only when the window is idle, active and enabled, no
            // purchase window is open, and the trimmed typed email still matches the reminder
            // email in any casing. Typing another address silences the prompt without stopping the
            // timer.
            if (!_busy && !_purchaseWindowOpen && IsActive && IsEnabled &&
                _reminderEmail is { } reminderEmail &&
                string.Equals(LoginEmailTextBox.Text.Trim(), reminderEmail, StringComparison.OrdinalIgnoreCase))
                ShowSubscription(reminderEmail, "Your trial has ended — choose Standard or Premium");
        };
        // Cancelling the token ends a pending browser sign-in with OperationCanceledException. The
        // handler then skips ApplyDecision because IsVisible is false.
        Closed += (_, _) => { _googleSignIn?.Cancel(); _purchaseReminder.Stop(); };
    }

    private void Subscription_Click(object? sender, RoutedEventArgs e)
    {
        // The typed email must normalize before any purchase window is considered. The normalized
        // form is what ShowSubscription compares with the verified profile.
        if (!EmailAddress.TryNormalize(LoginEmailTextBox.Text, out var email))
        { MessageBox.Show(this, "Enter your registered email first."); return; }
        ShowSubscription(email);
    }

    private void ShowSubscription(string email, string? trialMessage = null)
    {
        // Without a verified sign-in for this same email, only the sign-up prompt is shown. This
        // also applies when the reminder tick or a Rejected or Expired decision calls in.
        if (_verifiedGoogle is null || !string.Equals(_verifiedGoogle.Email, email, StringComparison.OrdinalIgnoreCase))
        {
            StatusCard.Visibility = Visibility.Visible;
            StatusTitle.Text = "Sign up or log in to subscribe";
            StatusMessage.Text = "An account is required for paid plans and access on up to 3 PCs. Your free trial does not require signup.";
            return;
        }
        // Guards against re-entry. The reminder timer or a Rejected decision could
        // otherwise stack a second modal purchase window.
        if (_purchaseWindowOpen) return;
        _purchaseWindowOpen = true;
        _purchaseReminder.Stop();
        try
        {
            var subscription = new SubscriptionWindow(
                email,
                _activation.Device.DeviceId,
                trialMessage,
                _verifiedGoogle
            )
            { Owner = this };
            // ShowDialog blocks here until the purchase window closes, and only then are its
            // payment flags read.
            subscription.ShowDialog();
            if (subscription.PaymentVerified)
            {
                // A verified live payment closes this window with success; no license check runs
                // here first.
                DialogResult = true;
                return;
            }
            if (subscription.TestPaymentVerified)
            {
                // A test payment counts as success only when billing is test-only and the test
                // session is active. Otherwise the card explains that test payments activate
                // nothing, and the window stays open.
                if (App.LoadLicensingOptions().BillingTestOnly && TestPlanSession.Current?.Active == true)
                {
                    DialogResult = true;
                    return;
                }
                StatusCard.Visibility = Visibility.Visible;
                StatusTitle.Text = "Test Payment Verified";
                StatusMessage.Text = "Razorpay test payment was verified. Test payments do not activate real licenses. No manual approval is required for eligible verified live purchases.";
            }
        }
        finally { _purchaseWindowOpen = false; if (IsVisible && _reminderEmail is not null) _purchaseReminder.Start(); }
    }

    private async void ActivationWindow_Loaded(object? sender, RoutedEventArgs e)
    {
        // Only the normal mode runs the startup check on load. Purchase-only and account-only
        // windows wait for the user.
        if (!_purchaseOnly && !_accountOnly)
            await CheckSavedAccountAsync(startup: true);
    }

    private async void GuestTrial_Click(object? sender, RoutedEventArgs e)
    {
        // Set before ExecuteAsync so an allowed trial decision records trial_activated telemetry.
        // If ExecuteAsync returns early because the window is busy, the flag stays set.
        _trialAttempt = true;
        BusyText.Text = "Checking this PC's free trial…";
        await ExecuteAsync(() => _activation.StartGuestTrialAsync());
        // Restores the default overlay text, which ExecuteAsync and SetBusy leave unchanged.
        BusyText.Text = "Please wait…";
    }
    /// <summary>
    /// Tries a stored email/password session first and falls back to a stored Google session for
    /// the same email. It returns null when neither restores, and both sign-in objects are disposed
    /// when the method returns.
    /// </summary>
    private async Task<GoogleProfile?> RestoreAccountAsync(string email)
    {
        using var emailAccount = new EmailPasswordSignIn(App.LoadLicensingOptions());
        using var google = new GoogleBrowserSignIn(App.LoadLicensingOptions());
        return await emailAccount.RestoreAsync(email) ??
            await google.RestoreAsync(email);
    }

    /// <summary>
    /// Turns a verified profile into one outcome. It logs in to the existing account, and sends a
    /// registration request when the server answers RequiresRegistration. Blocked, unavailable or
    /// error results are shown at once. Otherwise the seat claim runs unless the result is
    /// Rejected, then a guest trial on this PC is linked to the account. If nothing is linked, a
    /// rejection is shown as is, and only after that is a Google login requested.
    /// </summary>
    private async Task CompleteVerifiedLoginAsync(GoogleProfile profile)
    {
        _verifiedGoogle = profile;
        _trialAttempt = true;
        App.Telemetry?.RecordAsync("login_success", "none");
        LoginEmailTextBox.Text = profile.Email;
        BusyText.Text = "Checking your existing subscription…";
        var result = await _activation.LoginExistingAsync(profile.Email);
        if (result.Kind == LicenseDecisionKind.RequiresRegistration)
            result = await _activation.RequestAsync(profile.Email);
        if (result.Kind is LicenseDecisionKind.Blocked or LicenseDecisionKind.ServerUnavailable or
            LicenseDecisionKind.Error)
        {
            ApplyDecision(result);
            return;
        }
        // A true return means the seat path already handled the outcome, either by applying a
        // decision, closing the window or the user cancelling, so nothing else runs.
        if (result.Kind != LicenseDecisionKind.Rejected && await TryActivateAccountSeatAsync(profile))
            return;
        // A non-null result means a guest trial on this PC was linked to the profile, and that
        // decision is shown in place of the Rejected result below.
        var guest = await _activation.LinkGuestTrialAsync(profile);
        if (guest is not null)
        {
            ApplyDecision(guest);
            return;
        }
        if (result.Kind == LicenseDecisionKind.Rejected)
        {
            ApplyDecision(result);
            return;
        }
        result = await _activation.LoginGoogleAsync(profile);
        ApplyDecision(result);
    }

    /// <summary>
    /// At startup this asks the service for its startup check. On refresh it calls RefreshAsync
    /// when the typed email equals the saved one in any casing, and otherwise logs in with the
    /// typed email. Allowed, blocked and guest-trial results are shown directly. Anything else
    /// tries to restore a stored sign-in for the typed email and finishes the verified login.
    /// </summary>
    private async Task CheckSavedAccountAsync(bool startup)
    {
        if (_busy) return;
        SetBusy(true);
        try
        {
            var requestedEmail = LoginEmailTextBox.Text.Trim();
            var result = startup ? await _activation.CheckStartupAsync() :
                string.Equals(requestedEmail, _activation.SavedEmail, StringComparison.OrdinalIgnoreCase) ?
                    await _activation.RefreshAsync() :
                    await _activation.LoginExistingAsync(requestedEmail);
            if (result.IsAllowed || result.Kind == LicenseDecisionKind.Blocked || _activation.IsGuestTrial)
            {
                ApplyDecision(result);
                return;
            }
            BusyText.Text = "Restoring sign-in and checking your subscription…";
            var google = await RestoreAccountAsync(requestedEmail);
            if (google is not null)
            {
                await CompleteVerifiedLoginAsync(google);
                return;
            }
            // With no restorable sign-in the result is RequiresEmail. An empty message when no
            // email was typed keeps the status card hidden.
            ApplyDecision(new LicenseDecision(
                LicenseDecisionKind.RequiresEmail,
                string.IsNullOrWhiteSpace(requestedEmail) ? "" :
                    "Sign in to verify your existing subscription. Do not purchase again if already paid.",
                requestedEmail));
        }
        catch (InvalidOperationException ex)
        {
            // An InvalidOperationException's message, including a seat limit message thrown
            // further down, is shown as an Error. Any other failure shows a fixed
            // server-unavailable message instead.
            ApplyDecision(new LicenseDecision(LicenseDecisionKind.Error, ex.Message));
        }
        catch
        {
            ApplyDecision(new LicenseDecision(
                LicenseDecisionKind.ServerUnavailable,
                "Your subscription could not be verified. Check your connection and try again; do not pay again."));
        }
        finally
        {
            // Runs on every exit, including the early returns inside try, so the overlay text and
            // busy state are always reset.
            BusyText.Text = "Please wait…";
            SetBusy(false);
        }
    }

    /// <summary>
    /// Cancels the token that GoogleLogin_Click passes to both the session restore and the browser
    /// sign-in.
    /// </summary>
    private void CancelGoogle_Click(object? sender, RoutedEventArgs e) => _googleSignIn?.Cancel();

    private async void GoogleLogin_Click(object? sender, RoutedEventArgs e)
    {
        if (_busy) return;
        // The source lives only for this handler; storing it in the field lets the cancel button
        // and Closed reach it. The finally block clears the field before the using disposes the
        // source.
        using var cancellation = new CancellationTokenSource();
        _googleSignIn = cancellation;
        SetBusy(true);
        BusyText.Text = "Continue with Google in your browser…";
        CancelGoogleButton.Visibility = Visibility.Visible;
        try
        {
            using var google = new GoogleBrowserSignIn(App.LoadLicensingOptions());
            // A stored Google session for the typed email is tried first. Only when it returns
            // null does a browser sign-in start, with the URL opened through the shell so the
            // default handler takes it.
            var profile = await google.RestoreAsync(LoginEmailTextBox.Text, cancellation.Token) ??
                await google.SignInAsync(url => Process.Start(new ProcessStartInfo(url)
                { UseShellExecute = true }), cancellation.Token);
            LoginEmailTextBox.Text = profile.Email;
            _verifiedGoogle = profile;
            await CompleteVerifiedLoginAsync(profile);
        }
        catch (OperationCanceledException)
        {
            // Once the window has closed, cancellation and failures are dropped rather than shown,
            // since Closed cancels this token.
            if (IsVisible)
                ApplyDecision(new LicenseDecision(
                    LicenseDecisionKind.Error,
                    "Google sign-in was cancelled or timed out. Try again or use email login."));
        }
        catch (InvalidOperationException ex)
        {
            if (IsVisible)
                ApplyDecision(new LicenseDecision(LicenseDecisionKind.Error, ex.Message));
        }
        catch
        {
            if (IsVisible)
                ApplyDecision(new LicenseDecision(
                    LicenseDecisionKind.Error,
                    "Google sign-in or account activation could not be completed. Check your connection and try again."));
        }
        finally
        {
            _googleSignIn = null;
            BusyText.Text = "Please wait…";
            CancelGoogleButton.Visibility = Visibility.Collapsed;
            SetBusy(false);
        }
    }

    /// <summary>
    /// Mode switches are ignored while busy, so the form cannot change under a running sign-in.
    /// </summary>
    private void AccountMode_Click(object? sender, RoutedEventArgs e)
    {
        if (_busy) return;
        SetAccountMode(!_createAccount);
    }

    private void LoginTab_Click(object? sender, RoutedEventArgs e)
    {
        if (_busy) return;
        SetAccountMode(false);
    }

    private void SignupTab_Click(object? sender, RoutedEventArgs e)
    {
        if (_busy) return;
        SetAccountMode(true);
    }

    /// <summary>
    /// Clearing the password on every switch keeps a typed password from carrying over between
    /// log-in and sign-up. The two tabs swap the PrimaryButton style and the default Button style
    /// to mark the active one, and any status card is hidden.
    /// </summary>
    private void SetAccountMode(bool create)
    {
        _createAccount = create;
        AccountPassword.Clear();
        ForgotPasswordButton.Visibility = create ? Visibility.Collapsed : Visibility.Visible;
        AccountHeading.Text = create ? "Create new account" : "Login to your account";
        LoginButton.Content = create ? "Sign up" : "Log in";
        AccountModeButton.Content = create ? "Already a member? Log in" : "Don't have an account? Create an account";
        LoginTab.Style = create ? (Style)FindResource(typeof(Button)) : (Style)FindResource("PrimaryButton");
        SignupTab.Style = create ? (Style)FindResource("PrimaryButton") : (Style)FindResource(typeof(Button));
        StatusCard.Visibility = Visibility.Collapsed;
    }

    private async void Login_Click(object? sender, RoutedEventArgs e)
    {
        if (_busy) return;
        SetBusy(true);
        try
        {
            using var account = new EmailPasswordSignIn(App.LoadLicensingOptions());
            // Only log-in mode with an empty password tries a stored session. Sign-up, or any
            // typed password, goes straight to SignInAsync.
            var profile = !_createAccount && string.IsNullOrEmpty(AccountPassword.Password)
                ? await RestoreAccountAsync(LoginEmailTextBox.Text)
                : null;
            // Runs when no stored session was restored; _createAccount picks sign-up or log-in.
            profile ??= await account.SignInAsync(LoginEmailTextBox.Text,
                AccountPassword.Password, _createAccount, AccountPassword.Password);
            _verifiedGoogle = profile;
            LoginEmailTextBox.Text = profile.Email;
            await CompleteVerifiedLoginAsync(profile);
        }
        catch (EmailVerificationRequiredException ex)
        {
            // An unverified email returns the form to log-in mode and shows the exception's
            // message in a green card. No license decision is applied, so any reminder state is
            // left as it was.
            SetAccountMode(false);
            StatusCard.Visibility = Visibility.Visible;
            StatusTitle.Text = "Verify your email to finish signing in";
            StatusMessage.Text = ex.Message;
            SetStatus("@", "#087A55", "#DCF7EB");
        }
        catch (InvalidOperationException ex)
        {
            ApplyDecision(new LicenseDecision(LicenseDecisionKind.Error, ex.Message));
        }
        catch
        {
            ApplyDecision(new LicenseDecision(
                LicenseDecisionKind.Error,
                "Account sign-in could not be completed. Check your connection and try again."));
        }
        finally
        {
            // The password is cleared after every attempt, whether it succeeded or failed.
            AccountPassword.Clear();
            SetBusy(false);
        }
    }

    private async void ForgotPassword_Click(object? sender, RoutedEventArgs e)
    {
        if (_busy) return;
        SetBusy(true);
        try
        {
            using var account = new EmailPasswordSignIn(App.LoadLicensingOptions());
            await account.ResetPasswordAsync(LoginEmailTextBox.Text);
            // This message appears whenever the reset call returns without throwing.
            MessageBox.Show(this,
                "If this account is eligible, a password-reset email has been sent. This changes only your Upscale X app password.",
                "Reset app password");
        }
        catch (InvalidOperationException ex)
        {
            MessageBox.Show(this, ex.Message, "Reset app password");
        }
        catch
        {
            MessageBox.Show(this, "Unable to send the reset email. Please try again.");
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Returns true when it has handled the outcome and false when the caller should keep looking.
    /// Unless billing is test-only, it first claims a licensed seat: seat-active refreshes and
    /// applies the result, and limit-reached throws the server's message. After that, only when
    /// automated billing is enabled, it asks billing for a seat, and no-subscription returns false.
    /// </summary>
    private async Task<bool> TryActivateAccountSeatAsync(GoogleProfile profile)
    {
        var options = App.LoadLicensingOptions();
        using var client = new FirebaseSparkLicenseClient(options);

        if (!options.BillingTestOnly)
        {
            var claim = await client.ClaimLicensedSeatAsync(profile.Email, _activation.Device.DeviceId, profile.IdToken);
            if (claim.State == "seat-active")
            {
                var result = await _activation.RefreshAsync();
                ApplyDecision(result);
                return true;
            }
            if (claim.State == "limit-reached")
                throw new InvalidOperationException(claim.Message);
        }

        if (!options.AutomatedBillingEnabled)
            return false;

        var response = await client.BillingAsync(
            profile.Email,
            _activation.Device.DeviceId,
            "claim-seat",
            googleIdToken: profile.IdToken);
        if (response.State == "no-subscription")
            return false;
        // The account's PC slots are full. A dialog built in code lists the devices and enables
        // confirm only while a BillingDevice is selected, then the claim is retried with
        // replaceDeviceId set to the chosen PC.
        if (response.State == "choose-device")
        {
            var list = new ListBox { ItemsSource = response.Devices, MinHeight = 100, Margin = new Thickness(0,12,0,12) };
            var confirm = new Button { Content = "Log out selected PC and use this PC", IsEnabled = false, Padding = new Thickness(12,8,12,8) };
            list.SelectionChanged += delegate { confirm.IsEnabled = list.SelectedItem is BillingDevice; };
            var panel = new StackPanel { Margin = new Thickness(20) };
            panel.Children.Add(new TextBlock { Text = response.Message + " The old PC loses access on its next due online verification; offline access may continue until its existing deadline.", TextWrapping = TextWrapping.Wrap });
            panel.Children.Add(list); panel.Children.Add(confirm);
            var dialog = new Window { Title = "Choose PC to log out", Width = 480, SizeToContent = SizeToContent.Height, Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner, Content = panel };
            confirm.Click += (_, _) => { dialog.DialogResult = true; };
            // If the dialog is closed or nothing is selected, this returns true so the caller
            // stops, and the current card stays as it is.
            if (dialog.ShowDialog() != true || list.SelectedItem is not BillingDevice selected)
                return true;
            response = await client.BillingAsync(profile.Email, _activation.Device.DeviceId, "claim-seat", googleIdToken: profile.IdToken, replaceDeviceId: selected.Id);
        }
        // Any state other than seat-active after the claim, retried or not, is reported as changed
        // slot data.
        if (response.State != "seat-active")
            throw new InvalidOperationException("PC slots changed. Please log in again to refresh them.");
        // A test-mode seat starts a test session and closes the window without a license refresh.
        // A live seat refreshes the license and applies the result.
        if (response.Mode == "test")
        {
            TestPlanSession.Start(response, profile.Email, options.BillingTestOnly);
            DialogResult = true;
        }
        else { var result = await _activation.RefreshAsync(); ApplyDecision(result); }
        return true;
    }

    private async void Refresh_Click(object? sender, RoutedEventArgs e)
    {
        await CheckSavedAccountAsync(startup: false);
    }

    /// <summary>
    /// Ignored while busy, because the sign-in paths set this text during operations and would
    /// otherwise hide the card they are about to fill.
    /// </summary>
    private void Email_TextChanged(object? sender, TextChangedEventArgs e)
    {
        if (_busy) return;
        StatusCard.Visibility = Visibility.Collapsed;
        ApplyControlState();
    }

    private void ChangeEmail_Click(object? sender, RoutedEventArgs e)
    {
        if (_busy) return;
        // Resets the service, the stored Google session, the verified profile and the test
        // session. The RequiresEmail decision below has an empty message, so ApplyDecision hides
        // the card.
        _activation.Reset();
        GoogleBrowserSignIn.ClearSession();
        _verifiedGoogle = null;
        TestPlanSession.Clear();
        LoginEmailTextBox.IsReadOnly = false;
        LoginEmailTextBox.Clear();
        LoginEmailTextBox.Focus();
        ApplyDecision(new LicenseDecision(
            LicenseDecisionKind.RequiresEmail,
            string.Empty));
    }

    /// <summary>
    /// Runs one decision-producing action under the busy flag. Any exception becomes a generic
    /// Error decision, and the call is skipped entirely if already busy.
    /// </summary>
    private async Task ExecuteAsync(Func<Task<LicenseDecision>> action)
    {
        if (_busy) return;
        SetBusy(true);
        try { ApplyDecision(await action()); }
        catch { ApplyDecision(new LicenseDecision(LicenseDecisionKind.Error, "Activation could not be completed. Check the internet connection or contact Contoso Labs.")); }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// Stops the reminder and clears its email first, so a reminder survives only if this decision
    /// arms it again.
    /// </summary>
    private void ApplyDecision(LicenseDecision decision)
    {
        _purchaseReminder.Stop();
        _reminderEmail = null;
        // A guest-trial denial without an email shows a purple card and never reaches the purchase
        // prompt below. The title reads Expired, trial already used, or the generic guest title.
        if (_activation.IsGuestTrial && !decision.IsAllowed && string.IsNullOrWhiteSpace(decision.Email))
        {
            StatusCard.Visibility = Visibility.Visible;
            StatusTitle.Text = decision.Kind == LicenseDecisionKind.Expired
                ? "Your free trial has ended"
                : TrialPurchasePromptPolicy.IsTrialUsed(decision)
                    ? "Free Trial Already Used"
                    : "Guest trial";
            StatusMessage.Text = decision.Message;
            SetStatus("!", "#7637A7", "#F0E5FF");
            ApplyControlState();
            return;
        }
        // Arms the reminder only when automated billing is enabled, the trial is used or an
        // expired trial, and the decision's email, or else the typed text, normalizes. For
        // example, an Expired trial decision for a valid email arms a prompt every 10 seconds.
        if (App.LoadLicensingOptions().AutomatedBillingEnabled &&
            (TrialPurchasePromptPolicy.IsTrialUsed(decision) ||
             (decision.Kind == LicenseDecisionKind.Expired && decision.IsTrial)) &&
            EmailAddress.TryNormalize(decision.Email ?? LoginEmailTextBox.Text, out var reminderEmail))
        { _reminderEmail = reminderEmail; _purchaseReminder.Start(); }
        if (!string.IsNullOrWhiteSpace(decision.Email)) LoginEmailTextBox.Text = decision.Email;
        if (decision.IsAllowed)
        {
            // Telemetry is recorded only for an online trial after a trial attempt. Any allowed
            // decision clears the flag, so repeat decisions don't record again.
            if (_trialAttempt && decision.IsTrial && !decision.IsOffline)
                App.Telemetry?.RecordAsync(
                    "trial_activated",
                    _activation.IsGuestTrial ? "guest" : "account");
            _trialAttempt = false;
            StatusTitle.Text = decision.IsTrial ? "7-Day Trial Active" :
                (decision.IsOffline ? "Licensed — Offline" : "Device Approved");
            // An offline decision with a deadline shows the deadline, otherwise the lease expiry
            // is shown if there is one, else the plain message. Times are shown in local time in
            // the general format.
            StatusMessage.Text = decision.IsOffline && decision.VerificationDeadlineUtc is not null
                ? $"{decision.Message} Verification required by {decision.VerificationDeadlineUtc.Value.LocalDateTime:g}."
                : decision.LeaseExpiresUtc is not null
                    ? $"{decision.Message} License valid until {decision.LeaseExpiresUtc.Value.LocalDateTime:g}."
                    : decision.Message;
            SetStatus("✓", "#087A55", "#DCF7EB");
            // Warns only when offline and the deadline is at most two days away. A null deadline
            // makes the difference null, so the pattern fails. For example, 36 hours left is 1.5
            // days, so the box shows; an overdue deadline is negative and also shows it.
            if (decision.IsOffline && decision.VerificationDeadlineUtc - DateTimeOffset.UtcNow is { } remaining &&
                remaining <= TimeSpan.FromDays(2))
                MessageBox.Show(
                    this,
                    decision.Message,
                    "Firebase License Sync Required",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            // Setting DialogResult closes the modal window; for allowed decisions this is how the
            // window ends.
            DialogResult = true;
        }
        else
        {
            // The card is hidden when there is no message; the switch below may still adjust it.
            StatusCard.Visibility = string.IsNullOrWhiteSpace(decision.Message) ? Visibility.Collapsed : Visibility.Visible;
            StatusMessage.Text = decision.Message;
            switch (decision.Kind)
            {
                case LicenseDecisionKind.RequiresEmail:
                    // An empty message, or this exact request prompt, clears the card completely
                    // instead of showing an Account access title.
                    if (string.IsNullOrWhiteSpace(decision.Message) ||
                        decision.Message == "Enter your email ID to request access for this computer.")
                    {
                        StatusCard.Visibility = Visibility.Collapsed;
                        StatusTitle.Text = string.Empty;
                        StatusMessage.Text = string.Empty;
                    }
                    else StatusTitle.Text = "Account access";
                    break;
                case LicenseDecisionKind.RequiresRegistration:
                    StatusTitle.Text = "Sign in with Google";
                    SetStatus("@", "#5B5CE2", "#EEF0FF");
                    StatusMessage.Text = "Sign in with Google to create your account automatically. A new eligible email and device receive a 7-day trial.";
                    break;
                case LicenseDecisionKind.Pending:
                    // Licensing options are reloaded on each read here. Both the title and the
                    // message depend on AutomatedBillingEnabled.
                    StatusTitle.Text = App.LoadLicensingOptions().AutomatedBillingEnabled
                        ? "Subscription Required / Payment Verification"
                        : "Subscription unavailable — payments coming soon";
                    if (!App.LoadLicensingOptions().AutomatedBillingEnabled)
                        StatusMessage.Text = "No active license was found. Payments are not available in this release. Contact Contoso Labs if you already have a paid license.";
                    if (App.LoadLicensingOptions().AutomatedBillingEnabled) StatusMessage.Text = "Choose Standard or Premium. Eligible verified live payments activate automatically; no admin approval is required. If already paid, reopen the same plan to check status—do not pay again. Test payments do not unlock real licenses.";
                    SetStatus("…", "#8A6200", "#FFF5D7");
                    break;
                case LicenseDecisionKind.Blocked:
                    StatusTitle.Text = "This Device Is Blocked";
                    SetStatus("×", "#B4232C", "#FFE4E6");
                    break;
                case LicenseDecisionKind.Rejected:
                    if (TrialPurchasePromptPolicy.IsTrialUsed(decision))
                    {
                        StatusTitle.Text = "Free Trial Already Used";
                        StatusMessage.Text = App.LoadLicensingOptions().AutomatedBillingEnabled
                            ? "Choose Standard or Premium to continue using Upscale X."
                            : "Payments are not available in this release. Your existing trial eligibility has not been reset.";
                        SetStatus("!", "#7637A7", "#F0E5FF");
                        // Add returns false for an email already prompted, so the purchase window
                        // opens on its own only the first time. ShowSubscription still requires a
                        // matching verified sign-in.
                        if (EmailAddress.TryNormalize(decision.Email ?? LoginEmailTextBox.Text, out var email) && _purchasePromptEmails.Add(email))
                            ShowSubscription(email, "Your free trial has already been used");
                    }
                    else
                    {
                        StatusTitle.Text = "Request Rejected";
                        SetStatus("×", "#B4232C", "#FFE4E6");
                    }
                    break;
                case LicenseDecisionKind.Expired:
                    StatusTitle.Text = "License Expired — Please Contact Contoso Labs";
                    SetStatus("!", "#7637A7", "#F0E5FF");
                    // An expired trial opens the purchase window once per email, tracked in
                    // _expiryNoticeEmail. A later Expired decision for the same email changes only
                    // the card.
                    if (decision.IsTrial && _expiryNoticeEmail != decision.Email)
                    {
                        _expiryNoticeEmail = decision.Email;
                        ShowSubscription(decision.Email ?? "", "Your trial has expired");
                    }
                    break;
                case LicenseDecisionKind.ServerUnavailable:
                    StatusTitle.Text = "Cannot Reach Licensing Server";
                    SetStatus("!", "#B54708", "#FFF0DB");
                    break;
                default:
                    StatusTitle.Text = "Activation Error";
                    SetStatus("!", "#B4232C", "#FFE4E6");
                    break;
            }
            ApplyControlState();
        }
    }

    /// <summary>
    /// The email box is always made editable. The login button needs an idle window and a non-blank
    /// email, and the guest trial button needs only an idle window.
    /// </summary>
    private void ApplyControlState()
    {
        LoginEmailTextBox.IsReadOnly = false;
        LoginButton.IsEnabled = !_busy && !string.IsNullOrWhiteSpace(LoginEmailTextBox.Text);
        GuestTrialButton.IsEnabled = !_busy;
    }

    private void SetStatus(string glyph, string foreground, string background)
    {
        StatusGlyph.Text = glyph;
        StatusGlyph.Foreground = Brush(foreground);
        // Dark mode is detected when WindowBrush is a solid brush whose red channel is below 80.
        // In dark mode the icon background is a fixed darker tint chosen by the foreground, and
        // any foreground not listed falls to the last entry.
        var dark = Application.Current.Resources["WindowBrush"] is System.Windows.Media.SolidColorBrush windowBrush &&
                   windowBrush.Color.R < 80;
        StatusIcon.Background = Brush(dark ? foreground switch
        {
            "#087A55" => "#173B32",
            "#5B5CE2" => "#252A55",
            "#8A6200" => "#403515",
            "#7637A7" => "#352342",
            "#B54708" => "#49301A",
            _ => "#451E24"
        } : background);
    }

    /// <summary>
    /// Besides setting the flag, this shows or hides the overlay, locks the email box and refreshes
    /// the button states through ApplyControlState.
    /// </summary>
    private void SetBusy(bool value)
    {
        _busy = value;
        BusyOverlay.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        LoginEmailTextBox.IsEnabled = !value;
        ApplyControlState();
    }

    /// <summary>
    /// Parses a color string through ColorConverter into a new solid brush each call.
    /// </summary>
    private static System.Windows.Media.SolidColorBrush Brush(string value) =>
        new((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(value));
}
