/*
 * Decides whether this device may use the app by combining a locally cached license record with
 * online checks against one of two backends, a Firebase client or a server API client, chosen once
 * in the constructor. The public entry points (startup check, refresh, login, registration, guest
 * trial, logout) either read the cache or call the selected backend. Backend answers go through
 * ProcessResponseAsync, which rewrites the cache record and maps the status string to a
 * LicenseDecision. Offline decisions read that same record: Firebase records are judged by stored
 * expiry and verification deadlines or by the paid offline policy, and server records by a signed
 * lease token checked against a pinned key fingerprint. Exactly one of _api and _firebase is ever
 * set, which is why the code uses _api! wherever _firebase is null.
 */
using System.Linq;
using System.Net;

namespace Image2PDFPro.Core.Licensing;

/// <summary>
/// Owns whichever backend client the constructor created and releases it in Dispose, so callers
/// must dispose the service when finished.
/// </summary>
public sealed class LicenseActivationService : IDisposable
{
    /// <summary>
    /// Pinned fingerprint of the licensing server's public key, used when the constructor gets no
    /// override. It is compared against the fingerprint computed from the key the server returns
    /// and against the one stored in the cache.
    /// </summary>
    private const string ProductionServerFingerprint = "08a4a704c02729c2fb25e6f4aeeeabf47cfc2db459dbeda4107fd6eb4d04213e";

    // Paid licenses must be verified online at least every 15 days.
    private const int PaidVerificationDays = 15;

    /// <summary>
    /// Read once at construction; every later backend call and cache comparison uses this same
    /// device id.
    /// </summary>
    private readonly DeviceIdentity _device;
    private readonly LicenseCacheService _cache;
    /// <summary>
    /// Set only when the backend option is not FirebaseSpark; it is null exactly when _firebase is
    /// set.
    /// </summary>
    private readonly LicenseApiClient? _api;
    /// <summary>
    /// Its presence alone selects the Firebase code paths everywhere below, including which offline
    /// rules apply.
    /// </summary>
    private readonly FirebaseSparkLicenseClient? _firebase;
    private readonly string _requiredServerFingerprint;
    /// <summary>
    /// Number of days a non-paid Firebase license, or a record with no stored deadline, may run
    /// without a fresh online check.
    /// </summary>
    private readonly int _offlineAccessDays;

    public LicenseActivationService(LicensingOptions options, string? localRoot = null, HttpMessageHandler? handler = null, string? requiredServerFingerprint = null)
    {
        _device = new DeviceIdentityService(localRoot).Get();
        _cache = new LicenseCacheService(localRoot);
        // The comparison ignores case, and any other value, including a missing one, selects the
        // server API client.
        if (string.Equals(options.Backend, "FirebaseSpark", StringComparison.OrdinalIgnoreCase))
            _firebase = new FirebaseSparkLicenseClient(options, localRoot, handler);
        else
            _api = new LicenseApiClient(options, handler);
        // A null argument falls back to the built-in pinned fingerprint, so only callers that pass
        // a value change which server is trusted.
        _requiredServerFingerprint = requiredServerFingerprint ?? ProductionServerFingerprint;
        // Keeps the configured value between 1 and 30 days; for example 0 becomes 1, 45 becomes 30
        // and 7 stays 7.
        _offlineAccessDays = Math.Clamp(options.OfflineAccessDays, 1, 30);
    }

    public DeviceIdentity Device => _device;
    /// <summary>
    /// Each read reloads the record from the cache service, so the value reflects the latest save
    /// or clear.
    /// </summary>
    public string? SavedEmail => _cache.Load()?.Email;
    public bool IsGuestTrial => _cache.Load()?.IsGuestTrial ?? false;
    /// <summary>
    /// Guest trials exist only on the Firebase backend.
    /// </summary>
    public bool SupportsGuestTrial => _firebase is not null;

    public async Task ResumeGuestTrialAfterPurchaseAsync(CancellationToken token = default)
    {
        var stored = _cache.Load();
        // Because && binds tighter than ||, this returns early when there is no Firebase client,
        // or when a non-guest Approved record already exists. Otherwise the device's guest-trial
        // state is re-read and processed.
        if (_firebase is null || stored is not null && stored.Status == "Approved" && !stored.IsGuestTrial)
            return;
        var response = await _firebase.GuestTrialAsync(_device, false, token).ConfigureAwait(false);
        // An empty email and no existing record are passed, so an Approved reply writes a fresh
        // record with an empty Email and no profile values merged from the old one.
        await ProcessResponseAsync(string.Empty, response, null, token).ConfigureAwait(false);
    }

    public async Task<LicenseDecision?> LinkGuestTrialAsync(GoogleProfile profile, CancellationToken token = default)
    {
        if (_firebase is null)
            return null;
        var response = await _firebase.LinkGuestTrialAsync(_device, profile, token).ConfigureAwait(false);
        // Returns null for NotRegistered before ProcessResponseAsync runs, so the existing cache
        // record is not cleared.
        if (response.Status == "NotRegistered")
            return null;
        return await ProcessResponseAsync(profile.Email, response, null, token).ConfigureAwait(false);
    }

    public async Task<LicenseDecision> StartGuestTrialAsync(CancellationToken token = default)
    {
        if (_firebase is null)
            return new LicenseDecision(LicenseDecisionKind.Error, "Guest trial is unavailable in this build.");
        // A saved email means an account record exists, and a guest trial is not allowed to
        // replace it.
        if (!string.IsNullOrWhiteSpace(SavedEmail))
            return new LicenseDecision(LicenseDecisionKind.Error, "You already have an account on this PC. Continue with that account, or log out first.");
        try
        {
            // Passes true where every other guest-trial call in this class passes false.
            var response = await _firebase.GuestTrialAsync(_device, true, token).ConfigureAwait(false);
            return await ProcessResponseAsync(string.Empty, response, null, token).ConfigureAwait(false);
        }
        catch (InvalidOperationException exception) { return new LicenseDecision(LicenseDecisionKind.Error, exception.Message); }
        catch (TaskCanceledException) { return new LicenseDecision(LicenseDecisionKind.ServerUnavailable, "Connect to the internet to start or restore your trial."); }
        catch (HttpRequestException) { return new LicenseDecision(LicenseDecisionKind.ServerUnavailable, "Trial verification could not be completed. Connect to the internet and try again."); }
    }

    public bool UsesPaidOfflinePolicy
    {
        get
        {
            var cached = _cache.Load();
            // True only when a record exists and the paid offline policy accepts it; with no
            // record it is false.
            return cached is not null && PaidOfflinePolicy.Applies(cached);
        }
    }

    /// <summary>
    /// Checks run in a fixed order. With no record, an email is required. A record from the other
    /// backend, or a server record whose key is not pinned, needs one online check. After that come
    /// the Firebase offline rules, and finally the signed server lease. No network call is made
    /// here.
    /// </summary>
    public async Task<LicenseDecision> CheckStartupAsync(CancellationToken token = default)
    {
        var cached = _cache.Load();
        if (cached is null)
            return new LicenseDecision(LicenseDecisionKind.RequiresEmail, "Activate Upscale X with your approved Gmail account.");

        // A non-Firebase build accepts only records whose Backend is exactly "Server"; anything
        // else must be verified online first.
        if (_firebase is null && cached.Backend != "Server")
            return new LicenseDecision(
                LicenseDecisionKind.ServerUnavailable,
                "This device needs an online Firebase verification before it can be used.",
                cached.Email);

        // On the server backend, the cached key fingerprint must equal the required one and a
        // public key must be stored. Otherwise the signed lease cannot be checked offline.
        if (_api is not null && (cached.ServerKeyFingerprint != _requiredServerFingerprint || string.IsNullOrWhiteSpace(cached.PublicKeyPem)))
            return new LicenseDecision(
                LicenseDecisionKind.ServerUnavailable,
                "This device needs one online verification against the licensing server. No server-trust migration is allowed.",
                cached.Email);

	        var now = DateTimeOffset.UtcNow;
	        // The classification is only consulted in the server-lease branch below; the Firebase
	        // branch uses its own five-minute clock tolerance.
	        var clockState = TokenTimes.TryClassifyClock(
	            cached.LeaseIssuedUtc,
	            cached.AccessExpiresUtc,
	            cached.LastObservedUtc,
	            now);
		        // Uses the stored access expiry when present, otherwise the last online check plus
		        // the offline days; with 7 offline days and no expiry, that is the last check plus
		        // 7 days.
		        var hardDeadline = cached.AccessExpiresUtc ?? cached.LastCheckedUtc.AddDays(_offlineAccessDays);
        if (_firebase is not null && cached.Backend == "FirebaseSpark")
        {
            var paidPolicy = PaidOfflinePolicy.Applies(cached);
            // Paid records take their deadline from the paid policy, and other records take it
            // from NextVerificationUtc, falling back to hardDeadline.
            var offlineDeadline = paidPolicy ? PaidOfflinePolicy.Deadline(cached) : (cached.NextVerificationUtc ?? hardDeadline);
            // Offline use requires an Approved status and the same device id. Paid records must
            // pass the policy, and other records need a future access expiry and a future
            // deadline. Neither the last check nor the last observation may lie more than five
            // minutes after now, so a clock set backwards denies access.
            var offlineAllowed = cached.Status == "Approved"
                && string.Equals(cached.DeviceId, _device.DeviceId, StringComparison.Ordinal)
                && (paidPolicy
                    ? PaidOfflinePolicy.CanUse(cached, _device.DeviceId, now)
                    : cached.AccessExpiresUtc is { } accessExpiry && accessExpiry > now && offlineDeadline > now)
                && cached.LastCheckedUtc <= now.AddMinutes(5)
                && (!cached.LastObservedUtc.HasValue || cached.LastObservedUtc.Value <= now.AddMinutes(5));
            // Stamping the current time on allowed starts lets the rollback test above catch a
            // clock moved back past this start.
            if (offlineAllowed)
            {
                cached.LastObservedUtc = now;
                _cache.Save(cached);
            }
            // Both outcomes carry the computed deadline, so the caller can show it whether access
            // was granted or refused.
            return offlineAllowed
                ? new LicenseDecision(LicenseDecisionKind.Allowed,
                    paidPolicy ? "Saved paid license is active. Verification runs in the background when due." : OfflineGraceMessage(offlineDeadline, now),
                    cached.Email, cached.AccessExpiresUtc, true, false, offlineDeadline)
                : new LicenseDecision(LicenseDecisionKind.ServerUnavailable,
                    paidPolicy ? "Paid access or the 30-day offline period has ended. Connect to verify renewal and this PC's access." : "Online license verification is required.",
                    cached.Email, cached.AccessExpiresUtc, false, false, offlineDeadline);
        }
	        // The signed lease is accepted only when the clock classification is Forward, a token
	        // and key are stored, and the token validates for this device, the cached email and
	        // the current time.
	        if (clockState == TokenClockState.Forward &&
	            !string.IsNullOrWhiteSpace(cached.LeaseToken) &&
	            !string.IsNullOrWhiteSpace(cached.PublicKeyPem) &&
	            LicenseTokenValidator.TryValidate(cached.LeaseToken, cached.PublicKeyPem, _device, cached.Email, now, out var payload))
	        {
            // A license counts as a trial when the cached type is Trial (ignoring case) or the
            // token's features include "trial".
            var trial = string.Equals(cached.LicenseType, "Trial", StringComparison.OrdinalIgnoreCase) || payload.Features.Contains("trial", StringComparer.OrdinalIgnoreCase);
	            return new LicenseDecision(LicenseDecisionKind.Allowed, "Licensed offline access is active.", cached.Email, payload.ExpiresAtUtc, true, trial);
	        }
	        // Reached when no branch allowed access, for example when the lease failed validation
	        // or the clock classification was not Forward.
	        return new LicenseDecision(LicenseDecisionKind.ServerUnavailable, "The offline license has expired. Connect to the internet to verify this device.", cached.Email);
    }

    public async Task<LicenseDecision> RequestAsync(AccessRegistration registration, CancellationToken token = default)
    {
        // The registration's own Validate runs first; TryValidateProfile then checks the name and
        // contact and also yields the normalized email used for the request.
        var profileError = registration.Validate();
        if (profileError is not null)
            return new LicenseDecision(LicenseDecisionKind.Error, profileError, registration.Email, null);
        // Note that this error decision carries no email, unlike the one above.
        if (!TryValidateProfile(registration.FullName, registration.BusinessName, registration.Email, registration.ContactNumber, out var email, out var error))
            return new LicenseDecision(LicenseDecisionKind.Error, error, null);
        var response = await RequestBackendAsync(email, token).ConfigureAwait(false);
        // The entered name, business and contact are passed so they fill any field the backend
        // reply leaves blank.
        return await ProcessResponseAsync(email, response, _cache.Load(), token, registration.FullName, registration.BusinessName, registration.ContactNumber).ConfigureAwait(false);
    }

    public async Task<LicenseDecision> RequestAsync(string email, CancellationToken token = default)
    {
        // Only the normalized form of the address is sent to the backend and saved.
        if (!EmailAddress.TryNormalize(email, out var normalized))
            return new LicenseDecision(LicenseDecisionKind.Error, "Enter a valid email address, such as Gmail, Yahoo, Outlook, or your business email.", null);
        var response = await RequestBackendAsync(normalized, token).ConfigureAwait(false);
        return await ProcessResponseAsync(normalized, response, _cache.Load(), token).ConfigureAwait(false);
    }

    public Task<LicenseDecision> LoginExistingAsync(string email, CancellationToken token = default)
        => LoginAsync(email, false, null, token);

    public Task<LicenseDecision> LoginOrStartTrialAsync(string email, CancellationToken token = default)
        => LoginAsync(email, true, null, token);

    /// <summary>
    /// Looks up the current status first, and only when the backend answers NotRegistered asks for
    /// activation; the final answer is then processed with no existing record. A cached guest trial
    /// is re-read through the guest-trial endpoint instead of by email. The trial flag and name
    /// reach only the Firebase client.
    /// </summary>
    private async Task<LicenseDecision> LoginAsync(string email, bool startTrial, string? name, CancellationToken token)
    {
        if (!EmailAddress.TryNormalize(email, out var normalized))
            return new LicenseDecision(LicenseDecisionKind.Error, "Enter a valid email address, such as Gmail, Yahoo, Outlook, or your business email.", null);
        var status = _firebase is not null
            ? (IsGuestTrial
                ? await _firebase.GuestTrialAsync(_device, false, token).ConfigureAwait(false)
                : await _firebase.CheckStatusAsync(normalized, _device, token).ConfigureAwait(false))
            : await _api!.CheckStatusAsync(normalized, _device, token).ConfigureAwait(false);
        // The comparison ignores case, so any casing of NotRegistered triggers the activation
        // request.
        if (string.Equals(status.Status, "NotRegistered", StringComparison.OrdinalIgnoreCase))
            status = _firebase is not null
                ? await _firebase.RequestActivationAsync(normalized, _device, token, startTrial, name).ConfigureAwait(false)
                : await _api!.RequestActivationAsync(normalized, _device, token).ConfigureAwait(false);
        // Passing no existing record means profile fields and the activation time are not merged
        // from the current cache.
        return await ProcessResponseAsync(normalized, status, null, token).ConfigureAwait(false);
    }

    public Task<LicenseDecision> LoginGoogleAsync(GoogleProfile profile, CancellationToken token = default)
        => LoginAsync(profile.Email, true, profile.Name, token);

    public async Task<LicenseDecision> RegisterTrialAsync(TrialRegistration registration, CancellationToken token = default)
    {
        // The email is trimmed and lower-cased before validation. That form is what reaches the
        // Firebase request and the saved record, while the registration copy below gets
        // EmailAddress.Normalize.
        var email = registration.Email.Trim().ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(registration.FullName))
            return new LicenseDecision(LicenseDecisionKind.Error, "Enter your name.", null);
        if (!EmailAddress.TryNormalize(email, out _))
            return new LicenseDecision(LicenseDecisionKind.Error, "Enter a valid email address, such as Gmail, Yahoo, Outlook, or your business email.", null);
        // Keeps only digits, so "+1 (555) 123-4567" becomes "15551234567" (11 digits, accepted).
        // An empty result is allowed, and 1 to 6 or more than 15 digits are rejected.
        var contact = string.Concat(registration.ContactNumber.Where(char.IsDigit));
        if (contact.Length > 0 && (contact.Length < 7 || contact.Length > 15))
            return new LicenseDecision(LicenseDecisionKind.Error, "Enter a valid contact number.", null);
        var normalized = registration with { Email = EmailAddress.Normalize(email), ContactNumber = contact };
        // The Firebase path sends only the email through the activation request, while the server
        // path sends the whole normalized registration.
        var response = _firebase is not null
            ? await RequestBackendAsync(email, token).ConfigureAwait(false)
            : await _api!.RegisterTrialAsync(normalized, _device, token).ConfigureAwait(false);
        return await ProcessResponseAsync(email, response, _cache.Load(), token, registration.FullName, registration.BusinessName, normalized.ContactNumber).ConfigureAwait(false);
    }

    /// <summary>
    /// Re-checks the cached account online. A record from the other backend gets a locally built
    /// Offline reply instead of a network call, and any Offline reply falls back to the
    /// cached-lease rules.
    /// </summary>
    public async Task<LicenseDecision> RefreshAsync(CancellationToken token = default)
    {
        var cached = _cache.Load();
        if (cached is null || string.IsNullOrWhiteSpace(cached.Email))
            return new LicenseDecision(LicenseDecisionKind.RequiresEmail, "Start a trial or activate an approved Google account.");

	        // A cached guest trial is re-read without starting a new one. A record whose Backend
	        // does not match the active client produces an Offline reply carrying an explanatory
	        // message.
	        var status = _firebase is not null
	            ? (cached.IsGuestTrial
	                ? await _firebase.GuestTrialAsync(_device, false, token).ConfigureAwait(false)
	                : cached.Backend != "FirebaseSpark"
	                    ? new ActivationResponse { Status = "Offline", Message = "This saved license uses the previous offline backend. Verify it once with SyneRio's Google account to migrate it to Firebase." }
	                    : await _firebase.CheckStatusAsync(cached.Email, _device, token).ConfigureAwait(false))
	            : cached.Backend == "FirebaseSpark"
	                ? new ActivationResponse { Status = "Offline", Message = "This saved license belongs to the direct Firebase backend. Switch back to SyneRio Firebase to use the exclusive license lease." }
	                : await _api!.CheckStatusAsync(cached.Email, _device, token).ConfigureAwait(false);
	        // The Boolean result is ignored; the decision from TryUseCachedLease is returned
	        // whether it allows access or not.
	        if (string.Equals(status.Status, "Offline", StringComparison.OrdinalIgnoreCase))
        {
            TryUseCachedLease(cached, out var offline);
            return offline;
        }
        // The cached record is passed as existing, so a non-approved reply keeps its stored fields
        // and only overwrites those set in ProcessResponseAsync.
        return await ProcessResponseAsync(cached.Email, status, cached, token).ConfigureAwait(false);
    }

    /// <summary>
    /// Clears only the local record; the backend is not told.
    /// </summary>
    public void Reset()
        => _cache.Clear();

    /// <summary>
    /// The cache is cleared before any network call, so the device is logged out locally even if
    /// the call fails or is cancelled.
    /// </summary>
    public async Task<LicenseDecision> LogoutAsync(CancellationToken token = default)
    {
        var cached = _cache.Load();
        _cache.Clear();
        if (cached is not null && !string.IsNullOrWhiteSpace(cached.Email))
        {
            try
            {
                // A guest trial sends a guest-trial status request rather than a logout, and other
                // records call the backend's logout for this email and device.
                Task logout = _firebase is not null
                    ? (cached.IsGuestTrial
                        ? _firebase.GuestTrialAsync(_device, false, token)
                        : _firebase.LogoutDeviceAsync(cached.Email, _device, token))
                    : _api!.LogoutAsync(cached.Email, _device, token);
                // The await sits inside the try, so faults and cancellation from the call are
                // swallowed by the catch below.
                await logout.ConfigureAwait(false);
            }
            catch
            {
                // Logout succeeds locally even if the network is unavailable.
            }
        }

        return new LicenseDecision(LicenseDecisionKind.RequiresEmail, "Start a trial or activate an approved Google account.");
    }

    /// <summary>
    /// Maps a backend reply to a decision and keeps the cache in step. Approved writes a full
    /// record after the backend-specific checks, NotRegistered clears the cache, and every other
    /// status saves an updated record without a lease token. Profile values are taken first from
    /// the reply, then from the caller, then from the existing record.
    /// </summary>
    private async Task<LicenseDecision> ProcessResponseAsync(
        string email,
        ActivationResponse response,
        LicenseCacheRecord? existing,
        CancellationToken token,
        string? customerName = null,
        string? companyName = null,
        string? contactNumber = null)
    {
        // Whitespace is trimmed and every status comparison below ignores case, except where the
        // code compares with ==.
        var status = response.Status.Trim();
        if (status.Equals("Approved", StringComparison.OrdinalIgnoreCase))
        {
            // With a Firebase client, an Approved reply is trusted as is and stored with its
            // expiry. The server path instead fetches and pins the server key and validates a
            // signed token.
            var directFirebaseLease = _firebase is not null;
            ServerIdentityResponse identity;
            if (directFirebaseLease)
            {
                var now = DateTimeOffset.UtcNow;
                // Without an expiry nothing is saved, so the previous cache record stays as it
                // was.
                if (response.LeaseExpiresUtc is null)
                    return new LicenseDecision(LicenseDecisionKind.Error, "The approved license expiry is missing. Ask SyneRio to open the admin dashboard and save the license expiry, then check again.", email, null);
                var directExpiry = response.LeaseExpiresUtc.Value;
                // Paid licenses get a 15-day verification window and all others get the clamped
                // offline days. For example, a Paid license expiring in 10 days gets a deadline 15
                // days out, and the record below stores the earlier of the two, 10 days.
                var directOfflineDeadline = now.AddDays(response.LicenseType == "Paid" ? PaidVerificationDays : _offlineAccessDays);
                // An already-expired lease returns Expired without saving, so the old record
                // remains.
                if (directExpiry <= now)
                    return new LicenseDecision(LicenseDecisionKind.Expired, "This license has expired. Please contact support@licensing.example.", email, directExpiry, false, string.Equals(response.LicenseType, "Trial", StringComparison.OrdinalIgnoreCase));
                // Replaces the whole record; the lease token, public key and fingerprint are not
                // carried over and stay at their defaults.
                _cache.Save(new LicenseCacheRecord
                {
                    IsGuestTrial = response.IsGuestTrial,
                    CustomerName = FirstValue(response.CustomerName, customerName, existing?.CustomerName),
					AccountComputers = response.AccountComputers,
					PlanTier = response.PlanTier,
                    CompanyName = FirstValue(response.CompanyName, companyName, existing?.CompanyName),
                    ContactNumber = FirstValue(response.ContactNumber, contactNumber, existing?.ContactNumber),
                    ActivatedUtc = response.ActivatedUtc ?? existing?.ActivatedUtc ?? now,
                    Email = email,
                    DeviceId = _device.DeviceId,
                    Status = "Approved",
                    LastCheckedUtc = now,
                    LicenseType = response.LicenseType,
                    Backend = "FirebaseSpark",
                    AccessExpiresUtc = directExpiry,
                    NextVerificationUtc = directOfflineDeadline < directExpiry ? directOfflineDeadline : directExpiry,
                    PaidOfflinePolicyVersion = response.LicenseType == "Paid" ? 1 : 0,
                    LastVerificationAttemptUtc = now,
                    LastObservedUtc = now
                });
                return new LicenseDecision(LicenseDecisionKind.Allowed, response.Message, email, directExpiry, false,
                    string.Equals(response.LicenseType, "Trial", StringComparison.OrdinalIgnoreCase));
            }

            // The server key is fetched on every approval and must pass three checks: the stated
            // fingerprint matches the key, the key matches the pinned fingerprint, and it matches
            // any fingerprint already cached.
            var serverIdentity = await _api!.GetServerIdentityAsync(token).ConfigureAwait(false);
            identity = serverIdentity;
            // The fingerprint is recomputed from the key itself, so a reply cannot claim a
            // fingerprint that belongs to a different key.
            var receivedFingerprint = LicenseTokenValidator.Fingerprint(identity.PublicKeyPem);
            if (!string.Equals(receivedFingerprint, identity.Fingerprint, StringComparison.OrdinalIgnoreCase))
                return new LicenseDecision(LicenseDecisionKind.Error, "The licensing server identity is invalid.", email);
            if (!string.Equals(_requiredServerFingerprint, receivedFingerprint, StringComparison.OrdinalIgnoreCase))
                return new LicenseDecision(LicenseDecisionKind.Error, "This is not the authorized Upscale X licensing server.", email);
            // Applies only when the existing record stored a fingerprint; a first activation skips
            // this check.
            if (!string.IsNullOrWhiteSpace(existing?.ServerKeyFingerprint) &&
                !string.Equals(existing.ServerKeyFingerprint, receivedFingerprint, StringComparison.OrdinalIgnoreCase))
                return new LicenseDecision(LicenseDecisionKind.Error, "The licensing server identity changed. Contact the software provider.", email);
            // The token must validate against the key just fetched, this device, the given email
            // and the current time; on failure nothing is saved.
            if (!LicenseTokenValidator.TryValidate(response.LeaseToken, identity.PublicKeyPem, _device, email, DateTimeOffset.UtcNow, out var payload))
                return new LicenseDecision(LicenseDecisionKind.Error, "The activation received from the server is invalid.", email);

	            // The Backend value of an existing record is kept (otherwise "Server"), and the
	            // previous next-verification and last-observed times are carried over, so earlier
	            // clock observations still count.
	            _cache.Save(new LicenseCacheRecord
	            {
	                Email = email,
	                DeviceId = _device.DeviceId,
	                Status = "Approved",
	                LeaseToken = response.LeaseToken,
                PublicKeyPem = identity.PublicKeyPem,
                ServerKeyFingerprint = receivedFingerprint,
                Backend = existing?.Backend ?? "Server",
	                AccessExpiresUtc = payload.ExpiresAtUtc,
	                LeaseIssuedUtc = payload.IssuedAtUtc,
	                CustomerName = FirstValue(response.CustomerName, customerName, existing?.CustomerName),
	                CompanyName = FirstValue(response.CompanyName, companyName, existing?.CompanyName),
	                ContactNumber = FirstValue(response.ContactNumber, contactNumber, existing?.ContactNumber),
	                ActivatedUtc = response.ActivatedUtc ?? existing?.ActivatedUtc ?? payload.IssuedAtUtc,
	                NextVerificationUtc = existing?.NextVerificationUtc,
	                LastObservedUtc = existing?.LastObservedUtc,
	                LastCheckedUtc = DateTimeOffset.UtcNow,
	                LicenseType = response.LicenseType
	            });
	            // Trial detection matches the startup check: either the reply's license type or a
	            // "trial" feature in the token.
	            var trial = string.Equals(response.LicenseType, "Trial", StringComparison.OrdinalIgnoreCase) || payload.Features.Contains("trial", StringComparer.OrdinalIgnoreCase);
		            return new LicenseDecision(LicenseDecisionKind.Allowed, response.Message, email, payload.ExpiresAtUtc, false, trial);
        }

        // The cache is removed entirely, so the next startup check asks for an email again.
        if (status.Equals("NotRegistered", StringComparison.OrdinalIgnoreCase))
        {
            _cache.Clear();
            return new LicenseDecision(LicenseDecisionKind.RequiresRegistration, response.Message, email, null);
        }

        // Every remaining status updates the existing record, or a new one, and saves it before
        // mapping. The stored status is then no longer Approved, and the lease token is removed,
        // so the offline checks above cannot grant access from it.
        var updated = existing ?? new LicenseCacheRecord();
        updated.Email = email;
        updated.IsGuestTrial = response.IsGuestTrial;
        updated.LicenseType = response.LicenseType;
        updated.DeviceId = _device.DeviceId;
        updated.Status = status;
        updated.LeaseToken = null;
        updated.LastCheckedUtc = DateTimeOffset.UtcNow;
        // FirstValue is given the record's own current value last, so it is only kept when both
        // the reply and the caller leave the field blank.
        updated.CustomerName = FirstValue(response.CustomerName, customerName, updated.CustomerName);
        updated.CompanyName = FirstValue(response.CompanyName, companyName, updated.CompanyName);
        updated.ContactNumber = FirstValue(response.ContactNumber, contactNumber, updated.ContactNumber);
        // Only fills an empty activation time, so the earliest known time is kept.
        updated.ActivatedUtc ??= response.ActivatedUtc;
        _cache.Save(updated);

	        // Each known status maps to its own decision kind; Expired also passes the reply's
	        // lease expiry and whether the type is exactly "Trial".
	        if (status.Equals("Pending", StringComparison.OrdinalIgnoreCase))
            return new LicenseDecision(LicenseDecisionKind.Pending, response.Message, email);
	        if (status.Equals("Blocked", StringComparison.OrdinalIgnoreCase))
            return new LicenseDecision(LicenseDecisionKind.Blocked, response.Message, email);
	        if (status.Equals("Rejected", StringComparison.OrdinalIgnoreCase))
            return new LicenseDecision(LicenseDecisionKind.Rejected, response.Message, email);
	        if (status.Equals("Expired", StringComparison.OrdinalIgnoreCase))
	            return new LicenseDecision(LicenseDecisionKind.Expired, response.Message, email, response.LeaseExpiresUtc, false, response.LicenseType == "Trial");
	        // A logged-out or busy session sends the user back to entering an email.
	        if (status.Equals("LoggedOut", StringComparison.OrdinalIgnoreCase) || status.Equals("SessionActive", StringComparison.OrdinalIgnoreCase))
	            return new LicenseDecision(LicenseDecisionKind.RequiresEmail, response.Message, email);
	        // An unrecognised status becomes an error, with a fixed message when the reply has
	        // none.
	        return new LicenseDecision(LicenseDecisionKind.Error, string.IsNullOrWhiteSpace(response.Message) ? "Activation failed." : response.Message, email);
    }

    /// <summary>
    /// Offline fallback used by RefreshAsync. It applies the same Firebase and paid rules as the
    /// startup check, stamps the last-observed time when access is allowed, and for server records
    /// validates the stored lease token directly. The Boolean result matches whether the decision
    /// allows access.
    /// </summary>
    private bool TryUseCachedLease(LicenseCacheRecord cached, out LicenseDecision decision)
    {
        // A Firebase build refuses any record whose Backend is not FirebaseSpark, whatever its
        // lease says.
        if (_firebase is not null && !string.Equals(cached.Backend, "FirebaseSpark", StringComparison.OrdinalIgnoreCase))
        {
            decision = new LicenseDecision(LicenseDecisionKind.ServerUnavailable, "This device needs an online Firebase verification before it can be used.", cached.Email);
            return false;
        }
        if (string.Equals(cached.Backend, "FirebaseSpark", StringComparison.OrdinalIgnoreCase))
        {
            var now = DateTimeOffset.UtcNow;
            // Paid records are decided by the policy alone, with its deadline reported only on the
            // allowed decision.
            if (PaidOfflinePolicy.Applies(cached))
            {
                var paidOffline = PaidOfflinePolicy.CanUse(cached, _device.DeviceId, now);
                var paidDeadline = PaidOfflinePolicy.Deadline(cached);
                if (paidOffline)
                {
                    cached.LastObservedUtc = now;
                    _cache.Save(cached);
                }
                decision = paidOffline
                    ? new LicenseDecision(LicenseDecisionKind.Allowed, "Saved paid license is active. Verification runs in the background when due.", cached.Email, cached.AccessExpiresUtc, true, false, paidDeadline)
                    : new LicenseDecision(LicenseDecisionKind.ServerUnavailable, "Paid access or the 30-day offline period has ended. Connect to verify renewal and this PC's access.", cached.Email);
                return paidOffline;
            }
            // The deadline falls back to the last check plus the offline days when no
            // next-verification time is stored.
            var offlineDeadline = cached.NextVerificationUtc ?? cached.LastCheckedUtc.AddDays(_offlineAccessDays);
            // Same conditions as the non-paid startup rule: Approved, same device, unexpired
            // access, a future deadline, and no recorded time more than five minutes ahead of now.
            var offlineAllowed = cached.Status == "Approved"
                && string.Equals(cached.DeviceId, _device.DeviceId, StringComparison.Ordinal)
                && (cached.AccessExpiresUtc is { } accessExpiry && accessExpiry > now && offlineDeadline > now)
                && cached.LastCheckedUtc <= now.AddMinutes(5)
                && (!cached.LastObservedUtc.HasValue || cached.LastObservedUtc.Value <= now.AddMinutes(5));
            if (offlineAllowed)
            {
                cached.LastObservedUtc = now;
                _cache.Save(cached);
            }
            decision = offlineAllowed
                ? new LicenseDecision(LicenseDecisionKind.Allowed, OfflineGraceMessage(offlineDeadline, now), cached.Email, cached.AccessExpiresUtc, true,
                    string.Equals(cached.LicenseType, "Trial", StringComparison.OrdinalIgnoreCase), offlineDeadline)
                : new LicenseDecision(LicenseDecisionKind.ServerUnavailable, "Online license verification is required.", cached.Email);
            return offlineAllowed;
        }
        // Reached only on a non-Firebase build with a server record; validity is judged by the
        // token, device, email and current time.
        if (LicenseTokenValidator.TryValidate(cached.LeaseToken, cached.PublicKeyPem, _device, cached.Email, DateTimeOffset.UtcNow, out var payload))
        {
            var trial = string.Equals(cached.LicenseType, "Trial", StringComparison.OrdinalIgnoreCase)
                || payload.Features.Contains("trial", StringComparer.OrdinalIgnoreCase);
            decision = new LicenseDecision(LicenseDecisionKind.Allowed,
                "Licensed offline access is active.",
                cached.Email,
                payload.ExpiresAtUtc,
                true,
                trial);
            return true;
        }
        decision = new LicenseDecision(LicenseDecisionKind.ServerUnavailable,
            "The offline license has expired. Connect to the internet to verify this device.",
            cached.Email);
        return false;
    }

    /// <summary>
    /// Sends only the email to the active backend's activation request; the Firebase call here
    /// passes no trial flag or name.
    /// </summary>
    private Task<ActivationResponse> RequestBackendAsync(string email, CancellationToken token)
        => _firebase is null
            ? _api!.RequestActivationAsync(email, _device, token)
            : _firebase.RequestActivationAsync(email, _device, token);

    /// <summary>
    /// Chooses the same status lookup as LoginAsync. IsGuestTrial reloads the cache, so the choice
    /// follows the latest saved record.
    /// </summary>
    private Task<ActivationResponse> CheckStatusBackendAsync(string email, CancellationToken token)
    {
        if (_firebase is null) return _api!.CheckStatusAsync(email, _device, token);
        return IsGuestTrial
            ? _firebase.GuestTrialAsync(_device, false, token)
            : _firebase.CheckStatusAsync(email, _device, token);
    }

    /// <summary>
    /// True for 408, 429 or any 5xx code. A null code yields false, because both the pattern and
    /// the lifted &gt;= comparison fail on null.
    /// </summary>
    private static bool IsTransientServerFailure(HttpStatusCode? statusCode)
        => statusCode is HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests || statusCode >= HttpStatusCode.InternalServerError;

    /// <summary>
    /// Shows hours below one day and days otherwise, both rounded up. For example, 90 minutes left
    /// shows 2 hours, 10 minutes shows 1 hour, and 30 hours shows 2 days.
    /// </summary>
    private static string OfflineGraceMessage(DateTimeOffset deadline, DateTimeOffset now)
    {
        var remaining = deadline - now;
        if (remaining <= TimeSpan.Zero) return "Online license verification is required.";
        if (remaining < TimeSpan.FromDays(1)) return $"Firebase sync could not be completed. Offline grace is active for about {Math.Max(1, (int)Math.Ceiling(remaining.TotalHours))} more hour(s). Connect to the internet and reopen Upscale X.";
        return $"Firebase sync could not be completed. Offline grace is active for {Math.Max(1, (int)Math.Ceiling(remaining.TotalDays))} more day(s). The app will retry automatically every time it opens.";
    }

    /// <summary>
    /// Returns the first argument that is not null or blank, trimmed, or null when all are blank;
    /// argument order sets the priority.
    /// </summary>
    private static string? FirstValue(params string?[] values)
        => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim();

    /// <summary>
    /// Checks the profile entries in order and stops at the first failure. The name needs at least
    /// two characters after trimming, the email must normalize, and the contact uses the same
    /// 7-to-15-digit rule as RegisterTrialAsync, with null treated as empty.
    /// </summary>
    private static bool TryValidateProfile(string fullName, string businessName, string email, string contactNumber, out string normalizedEmail, out string error)
    {
        normalizedEmail = string.Empty;
        error = string.Empty;
        if (string.IsNullOrWhiteSpace(fullName) || fullName.Trim().Length < 2)
        {
            error = "Enter your name.";
            return false;
        }
        // On success, the out parameter receives the normalized address used for the backend
        // request.
        if (!EmailAddress.TryNormalize(email, out normalizedEmail))
        {
            error = "Enter a valid email address, such as Gmail, Yahoo, Outlook, or your business email.";
            return false;
        }
        var contact = new string((contactNumber ?? string.Empty).Where(char.IsDigit).ToArray());
        if (contact.Length > 0 && (contact.Length < 7 || contact.Length > 15))
        {
            error = "Enter a valid contact number.";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Only one client is ever set, and the null-conditional calls skip the other.
    /// </summary>
    public void Dispose()
    {
        _firebase?.Dispose();
        _api?.Dispose();
    }
}
