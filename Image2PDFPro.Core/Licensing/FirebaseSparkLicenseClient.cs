/*
 * Manages one installation's licensing state through Firebase's REST services: anonymous sign-in,
 * Firestore customer and device records, one-time trials, and HTTP Cloud Function calls for guest
 * trials, seat claims and billing. Each Firestore and Cloud Function request carries a bearer ID
 * token from EnsureAuthAsync. That method reuses, refreshes or creates an anonymous identity,
 * holds it in _auth and saves it encrypted in the local licensing folder, so the same UID survives
 * restarts. Device documents are keyed by a SHA-256 hash of email and device ID, and customer
 * documents by a hash of the email. Records are made with create-only POSTs, changed with
 * field-masked PATCHes and read back into an ActivationResponse. EnsureSuccessAsync turns failed
 * responses into exceptions whose status code some callers check for 403.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Image2PDFPro.Core.Licensing;

public sealed partial class FirebaseSparkLicenseClient : IDisposable
{
    /// <summary>
    /// Web defaults give camelCase names, which lets SignUpResponse bind to the sign-up JSON. The
    /// case-insensitive flag also tolerates other casing in Cloud Function replies.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// A fixed 32-byte value passed as extra entropy to DPAPI in both SaveAuth and LoadAuth.
    /// Changing it makes every saved session unreadable, so LoadAuth returns null and a new
    /// anonymous identity is created.
    /// </summary>
    private static readonly byte[] Entropy = SHA256.HashData(Encoding.UTF8.GetBytes("Image2PDF Pro Firebase anonymous identity v1"));
    private readonly HttpClient _http;
    private readonly string _projectId;
    private readonly string _apiKey;
    private readonly string _authPath;
    /// <summary>
    /// When false, BillingAsync refuses every call before any network request is made.
    /// </summary>
    private readonly bool _billingEnabled;
    // Separates rehearsal subscription data/receipts from real commercial payments.
    private readonly bool _billingTestOnly;
    /// <summary>
    /// The cached anonymous session shared by every method. It is loaded once in the constructor
    /// and replaced only inside EnsureAuthAsync, which also persists each new value.
    /// </summary>
    private FirebaseAuthState? _auth;

    /// <summary>
    /// Validation runs before the HttpClient is created, so a missing project ID or API key throws
    /// without leaving anything to dispose. localRoot and handler exist so callers can redirect
    /// storage and HTTP traffic.
    /// </summary>
    public FirebaseSparkLicenseClient(LicensingOptions options, string? localRoot = null, HttpMessageHandler? handler = null)
    {
        _billingEnabled = options.AutomatedBillingEnabled;
        _billingTestOnly = options.BillingTestOnly;
        _projectId = options.FirebaseProjectId.Trim();
        _apiKey = options.FirebaseApiKey.Trim();
        if (string.IsNullOrWhiteSpace(_projectId) || string.IsNullOrWhiteSpace(_apiKey))
            throw new InvalidOperationException("Firebase Spark licensing is not configured.");
        // An HttpClient built over a supplied handler disposes that handler in Dispose, so the
        // caller hands over ownership.
        _http = handler is null ? new HttpClient() : new HttpClient(handler);
        // The configured timeout is forced into 3 to 30 seconds. For example, 60 becomes 30 and 0
        // becomes 3.
        _http.Timeout = TimeSpan.FromSeconds(Math.Clamp(options.RequestTimeoutSeconds, 3, 30));
        localRoot ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Image2PDF Pro", "Licensing");
        // The folder is created up front so SaveAuth can write its temp file later without
        // checking first.
        Directory.CreateDirectory(localRoot);
        _authPath = Path.Combine(localRoot, "firebase-auth.dat");
        // A missing, corrupt or foreign-user file gives null here, and the first EnsureAuthAsync
        // call then signs up a new identity.
        _auth = LoadAuth();
    }

    /// <summary>
    /// Convenience overload for a plain access request without sign-up details.
    /// </summary>
    public Task<ActivationResponse> RequestActivationAsync(string email, DeviceIdentity device, CancellationToken token = default)
        => RequestActivationAsync(email, device, null, token);

    /// <summary>
    /// Creates the customer and device documents, or keeps them if they already exist, then returns
    /// the device's parsed state. A device found in LoggedOut is moved back to Pending so the
    /// request is reviewed again.
    /// </summary>
    public async Task<ActivationResponse> RequestActivationAsync(
        string email,
        DeviceIdentity device,
        AccessRegistration? registration,
        CancellationToken token = default)
    {
        var auth = await EnsureAuthAsync(token).ConfigureAwait(false);
        var customerId = Hash(email);
        // CustomerFields starts every new customer as Pending with MaxDevices 1. The registration
        // block below adds profile details only for sign-ups.
        var customer = CustomerFields(email, auth.LocalId);

        if (registration is not null)
        {
            customer["FullName"] = StringField(registration.FullName.Trim());
            customer["BusinessName"] = StringField(registration.BusinessName.Trim());
            customer["ContactNumber"] = StringField(registration.ContactNumber.Trim());
            customer["RequestedPlanMonths"] = IntegerField(registration.RequestedPlanMonths);
            customer["RequestedPlanName"] = StringField(PlanName(registration.RequestedPlanMonths));
            customer["RegistrationType"] = StringField("NewUser");
        }

        // False means the customer document already existed (409). Any other failure throws from
        // inside TryCreateAsync.
        var customerCreated = await TryCreateAsync("customers", customerId, customer, auth.IdToken, token).ConfigureAwait(false);
        // Updates an existing customer only for sign-ups. Business name and contact number are
        // added only when non-blank, and the PATCH mask lists only keys present in the object, so
        // blank input never clears stored values.
        if (!customerCreated && registration is not null)
        {
            var profile = new JsonObject
            {
                ["FullName"] = StringField(registration.FullName.Trim()),
                ["RequestedPlanMonths"] = IntegerField(registration.RequestedPlanMonths),
                ["RequestedPlanName"] = StringField(PlanName(registration.RequestedPlanMonths)),
                ["RegistrationType"] = StringField("NewUser"),
                ["LastUpdatedUtc"] = StringField(DateTimeOffset.UtcNow.ToString("O"))
            };
            if (!string.IsNullOrWhiteSpace(registration.BusinessName))
                profile["BusinessName"] = StringField(registration.BusinessName.Trim());
            if (!string.IsNullOrWhiteSpace(registration.ContactNumber))
                profile["ContactNumber"] = StringField(registration.ContactNumber.Trim());
            await PatchCustomerProfileAsync(customerId, auth.IdToken, profile, token).ConfigureAwait(false);
        }

        var deviceId = DeviceDocumentId(email, device);
        // New device records are created as license type Paid with status Pending. An existing
        // record is left untouched because a 409 from the create below is ignored.
        var fields = DeviceFields(email, customerId, device, auth.LocalId, "Paid");
        if (registration is not null)
        {
            fields["RequestedPlanMonths"] = IntegerField(registration.RequestedPlanMonths);
            fields["RequestedPlanName"] = StringField(PlanName(registration.RequestedPlanMonths));
            fields["RegistrationType"] = StringField("NewUser");
        }
        await TryCreateAsync("devices", deviceId, fields, auth.IdToken, token).ConfigureAwait(false);
        // The device is always read back, whether it was just created or already existed.
        var response = await ReadDeviceAsync(deviceId, auth.IdToken, token).ConfigureAwait(false);
        // Unlike LookupExistingAsync, this check ignores case. Status here comes from the parsed
        // device document after any Blocked override.
        if (string.Equals(response.Status, "LoggedOut", StringComparison.OrdinalIgnoreCase))
        {
            var now = DateTimeOffset.UtcNow.ToString("O");
            await PatchDeviceAsync(
                deviceId,
                auth.IdToken,
                new JsonObject
                {
                    ["Status"] = StringField("Pending"),
                    ["RequestedUtc"] = StringField(now),
                    ["LastSeenUtc"] = StringField(now),
                    ["LastUpdatedUtc"] = StringField(now)
                },
                token).ConfigureAwait(false);
            response = await ReadDeviceAsync(deviceId, auth.IdToken, token).ConfigureAwait(false);
        }
        return response;
    }

    /// <summary>
    /// Handles sign-in on a PC. A missing device record is created as an ExistingLogin request. A
    /// LoggedOut record is resumed to Approved unless its lease has passed. Any other record is
    /// returned as read.
    /// </summary>
    public async Task<ActivationResponse> LookupExistingAsync(string email, DeviceIdentity device, CancellationToken token = default)
    {
        var auth = await EnsureAuthAsync(token).ConfigureAwait(false);
        var deviceId = DeviceDocumentId(email, device);
        using var response = await GetDocumentAsync("devices", deviceId, auth.IdToken, token).ConfigureAwait(false);
        // On a 404 the response is not passed to EnsureSuccessAsync, because a missing record is
        // the expected first-login case.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            var created = DeviceFields(email, Hash(email), device, auth.LocalId, "Paid");
            created["RegistrationType"] = StringField("ExistingLogin");
            try
            {
                await TryCreateAsync("devices", deviceId, created, auth.IdToken, token).ConfigureAwait(false);
            }
            catch (HttpRequestException exception) when (exception.StatusCode is HttpStatusCode.Forbidden)
            {
                return new ActivationResponse
                {
                    Status = "NotRegistered",
                    Message = "This email could not request access for this computer. Use Sign Up if you are new, or contact Contoso Labs if already registered."
                };
            }
            return await ReadDeviceAsync(deviceId, auth.IdToken, token).ConfigureAwait(false);
        }

        await EnsureSuccessAsync(response, "Registered access could not be checked", token).ConfigureAwait(false);
        var json = await response.Content.ReadAsStringAsync(token).ConfigureAwait(false);
        var profile = ParseDevice(json);
        // ParseDevice turns the status into Blocked when AccountStatus is Blocked or Suspended. A
        // blocked account therefore skips the resume path even if the stored status is LoggedOut.
        if (profile.Status == "LoggedOut")
        {
            // A lease with no expiry date is never treated as expired here, so it always goes on
            // to the resume attempt.
            if (profile.LeaseExpiresUtc.HasValue && profile.LeaseExpiresUtc.Value <= DateTimeOffset.UtcNow)
                return new ActivationResponse { Status = "Expired", LicenseType = profile.LicenseType, Message = "This license has expired. Please renew your subscription." };
            // Resume the logged-out license for the same PC.
            try
            {
                var now = DateTimeOffset.UtcNow.ToString("O");
                await PatchDeviceAsync(
                    deviceId,
                    auth.IdToken,
                    new JsonObject
                    {
                        ["Status"] = StringField("Approved"),
                        ["LoginUtc"] = StringField(now),
                        ["LastSeenUtc"] = StringField(now),
                        ["LastUpdatedUtc"] = StringField(now)
                    },
                    token).ConfigureAwait(false);
                return await ReadDeviceAsync(deviceId, auth.IdToken, token).ConfigureAwait(false);
            }
            catch (HttpRequestException exception) when (exception.StatusCode is HttpStatusCode.Forbidden)
            {
                return new ActivationResponse { Status = "Rejected", Message = "This PC cannot resume its license. The account may be blocked, expired, or its approved PC slot is no longer available. Please contact Contoso Labs." };
            }
        }
        return await ReadAccountProfileAsync(json, auth.IdToken, token).ConfigureAwait(false);
    }

    /// <summary>
    /// Sends the signed-in user's Google ID token and both device identifiers to the guestTrial
    /// function with action "link". The reply must describe a non-guest Trial license, otherwise
    /// linking is treated as failed.
    /// </summary>
    public async Task<ActivationResponse> LinkGuestTrialAsync(DeviceIdentity device, GoogleProfile profile, CancellationToken token = default)
    {
        if (string.IsNullOrWhiteSpace(profile.IdToken))
            throw new InvalidOperationException("Sign in to link your trial.");
        var auth = await EnsureAuthAsync(token).ConfigureAwait(false);
        using var request = new HttpRequestMessage(HttpMethod.Post, $"https://asia-south1-{_projectId}.cloudfunctions.net/guestTrial");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", auth.IdToken);
        request.Content = JsonContent.Create(new { action = "link", deviceId = device.DeviceId, trialDeviceId = device.TrialDeviceId, googleIdToken = profile.IdToken });
        using var response = await _http.SendAsync(request, token).ConfigureAwait(false);
        await EnsureSuccessAsync(response, "Trial account linking failed", token).ConfigureAwait(false);
        var linked = await response.Content.ReadFromJsonAsync<ActivationResponse>(JsonOptions, token).ConfigureAwait(false);
        // Requires the reverse of GuestTrialAsync's check: after linking, the trial must no longer
        // be marked as a guest trial.
        if (linked is null || linked.IsGuestTrial || linked.LicenseType != "Trial")
            throw new InvalidOperationException("Invalid trial linking response.");
        return linked;
    }

    /// <summary>
    /// start true asks the guestTrial function to begin a trial, and false only asks for its
    /// status. Without a TrialDeviceId the call throws before any network request or sign-in.
    /// </summary>
    public async Task<ActivationResponse> GuestTrialAsync(DeviceIdentity device, bool start, CancellationToken token = default)
    {
        if (string.IsNullOrWhiteSpace(device.TrialDeviceId))
            throw new InvalidOperationException("This computer could not be identified securely for a one-time trial.");
        var auth = await EnsureAuthAsync(token).ConfigureAwait(false);
        using var request = new HttpRequestMessage(HttpMethod.Post, $"https://asia-south1-{_projectId}.cloudfunctions.net/guestTrial");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", auth.IdToken);
        request.Content = JsonContent.Create(new { action = start ? "start" : "status", deviceId = device.DeviceId, trialDeviceId = device.TrialDeviceId });
        using var response = await _http.SendAsync(request, token).ConfigureAwait(false);
        await EnsureSuccessAsync(response, "Guest trial could not be verified", token).ConfigureAwait(false);
        var result = await response.Content.ReadFromJsonAsync<ActivationResponse>(JsonOptions, token).ConfigureAwait(false);
        // Any reply that is not a guest Trial counts as invalid, even if the HTTP call succeeded.
        if (result is null || !result.IsGuestTrial || result.LicenseType != "Trial")
            throw new InvalidOperationException("The trial response was invalid. Please try again.");
        return result;
    }

    /// <summary>
    /// Read-only status check. Unlike LookupExistingAsync, it creates nothing when the device
    /// document is missing.
    /// </summary>
    public async Task<ActivationResponse> CheckStatusAsync(string email, DeviceIdentity device, CancellationToken token = default)
    {
        var auth = await EnsureAuthAsync(token).ConfigureAwait(false);
        var deviceId = DeviceDocumentId(email, device);
        using var response = await GetDocumentAsync("devices", deviceId, auth.IdToken, token).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.NotFound)
            return new ActivationResponse { Status = "NotRegistered", Message = "This email ID is not registered for this computer. Please use Sign Up first." };
        await EnsureSuccessAsync(response, "Activation status could not be checked", token).ConfigureAwait(false);
        var json = await response.Content.ReadAsStringAsync(token).ConfigureAwait(false);
        return await ReadAccountProfileAsync(json, auth.IdToken, token).ConfigureAwait(false);
    }

    /// <summary>
    /// Only the four listed fields are overwritten because PatchDeviceAsync masks on the object's
    /// keys. License type, expiry and the other fields stay, so LookupExistingAsync can later
    /// resume the same record.
    /// </summary>
    public async Task LogoutDeviceAsync(string email, DeviceIdentity device, CancellationToken token = default)
    {
        var auth = await EnsureAuthAsync(token).ConfigureAwait(false);
        var deviceId = DeviceDocumentId(email, device);
        var now = DateTimeOffset.UtcNow.ToString("O");
        await PatchDeviceAsync(
            deviceId,
            auth.IdToken,
            new JsonObject
            {
                ["Status"] = StringField("LoggedOut"),
                ["LoggedOutUtc"] = StringField(now),
                ["LastSeenUtc"] = StringField(now),
                ["LastUpdatedUtc"] = StringField(now)
            },
            token).ConfigureAwait(false);
    }

    /// <summary>
    /// Grants at most one 7-day trial per email and per TrialDeviceId, using create-only claim
    /// documents committed together with the device record. A device that already holds a record
    /// that cannot start a trial gets that record back unchanged.
    /// </summary>
    public async Task<ActivationResponse> RegisterTrialAsync(
        TrialRegistration registration,
        DeviceIdentity device,
        CancellationToken token = default)
    {
        // Unlike GuestTrialAsync, a missing trial identifier gives a Rejected response instead of
        // an exception.
        if (string.IsNullOrWhiteSpace(device.TrialDeviceId))
            return TrialRejected("This computer could not be identified securely for a one-time trial.");

        var auth = await EnsureAuthAsync(token).ConfigureAwait(false);
        var customerId = Hash(registration.Email);
        var customer = CustomerFields(registration.Email, auth.LocalId);
        customer["FullName"] = StringField(registration.FullName.Trim());
        customer["BusinessName"] = StringField(registration.BusinessName.Trim());
        customer["ContactNumber"] = StringField(registration.ContactNumber.Trim());
        customer["TrialRegistrationUtc"] = StringField(DateTimeOffset.UtcNow.ToString("O"));
        // If the customer already exists, the profile is patched only when PreserveExistingProfile
        // is false. Blank business and contact values are skipped so they never erase stored ones.
        if (!await TryCreateAsync("customers", customerId, customer, auth.IdToken, token).ConfigureAwait(false)
            && !registration.PreserveExistingProfile)
        {
            var profile = new JsonObject
            {
                ["FullName"] = StringField(registration.FullName.Trim()),
                ["TrialRegistrationUtc"] = StringField(DateTimeOffset.UtcNow.ToString("O")),
                ["RegistrationType"] = StringField("Trial"),
                ["LastUpdatedUtc"] = StringField(DateTimeOffset.UtcNow.ToString("O"))
            };
            if (!string.IsNullOrWhiteSpace(registration.BusinessName))
                profile["BusinessName"] = StringField(registration.BusinessName.Trim());
            if (!string.IsNullOrWhiteSpace(registration.ContactNumber))
                profile["ContactNumber"] = StringField(registration.ContactNumber.Trim());
            await PatchCustomerProfileAsync(customerId, auth.IdToken, profile, token).ConfigureAwait(false);
        }
        var deviceId = DeviceDocumentId(registration.Email, device);
        using (var existing = await GetDocumentAsync("devices", deviceId, auth.IdToken, token).ConfigureAwait(false))
        {
            // An existing device record blocks the trial unless ParseDevice reports CanStartTrial,
            // which holds only for an untouched Pending Paid request. An Approved paid device, for
            // example, gets its own profile back.
            if (existing.IsSuccessStatusCode)
            {
                var json = await existing.Content.ReadAsStringAsync(token).ConfigureAwait(false);
                var profile = ParseDevice(json);
                if (!profile.CanStartTrial)
                    return profile;
            }
            else if (existing.StatusCode != HttpStatusCode.NotFound)
            {
                await EnsureSuccessAsync(existing, "Trial eligibility could not be checked", token).ConfigureAwait(false);
            }
        }

        var now = DateTimeOffset.UtcNow;
        var fields = DeviceFields(registration.Email, customerId, device, auth.LocalId, "Trial");
        fields["CustomerName"] = StringField(registration.FullName.Trim());
        fields["CompanyName"] = StringField(registration.BusinessName.Trim());
        fields["ContactNumber"] = StringField(registration.ContactNumber.Trim());
        fields["Status"] = StringField("Approved");
        fields["TrialStartedUtc"] = StringField(now.ToString("O"));
        // The expiry is exactly seven days after this moment, at the same time of day, in UTC.
        fields["TrialExpiresUtc"] = StringField(now.AddDays(7).ToString("O"));
        // The claim IDs stored on the device match the claim document IDs used in the commit: the
        // email hash and the raw TrialDeviceId.
        fields["TrialEmailClaimId"] = StringField(customerId);
        fields["TrialDeviceClaimId"] = StringField(device.TrialDeviceId);
        var committed = await CommitOneTimeTrialAsync(
            registration.Email,
            customerId,
            device.TrialDeviceId,
            deviceId,
            fields,
            auth,
            now,
            token).ConfigureAwait(false);
        // A false result means the commit hit an existing claim, so the user gets the
        // one-time-trial message instead of an exception.
        return committed
            ? await ReadDeviceAsync(deviceId, auth.IdToken, token).ConfigureAwait(false)
            : TrialRejected("This email ID or computer has already used its one-time 7-day trial.");
    }

    /// <summary>
    /// Sends one Firestore commit with two create-only claim writes and a full write of the device
    /// document. True means every write was applied. False means a claim precondition failed or a
    /// document already existed. Other failures throw.
    /// </summary>
    private async Task<bool> CommitOneTimeTrialAsync(
        string email,
        string emailClaimId,
        string deviceClaimId,
        string deviceDocumentId,
        JsonObject deviceFields,
        FirebaseAuthState auth,
        DateTimeOffset now,
        CancellationToken token)
    {
        var timestamp = now.ToString("O");
        var emailClaim = new JsonObject
        {
            ["Email"] = StringField(email),
            ["EmailHash"] = StringField(emailClaimId),
            ["AuthUid"] = StringField(auth.LocalId),
            ["DeviceClaimId"] = StringField(deviceClaimId),
            ["DeviceDocumentId"] = StringField(deviceDocumentId),
            ["CreatedUtc"] = StringField(timestamp)
        };
        // Keyed by the raw TrialDeviceId, not a hash, so the same hardware identifier always maps
        // to the same claim document whatever email is used.
        var deviceClaim = new JsonObject
        {
            ["TrialDeviceId"] = StringField(deviceClaimId),
            ["EmailHash"] = StringField(emailClaimId),
            ["AuthUid"] = StringField(auth.LocalId),
            ["DeviceDocumentId"] = StringField(deviceDocumentId),
            ["CreatedUtc"] = StringField(timestamp)
        };
        var writes = new JsonArray
        {
            // The claim creation and device promotion are one Firestore transaction. A concurrent
            // commit for either identifier is rejected without granting a second trial.
            CreateOnlyWrite("trialEmails", emailClaimId, emailClaim),
            CreateOnlyWrite("trialDevices", deviceClaimId, deviceClaim),
            new JsonObject
            {
                ["update"] = new JsonObject
                {
                    ["name"] = DocumentName("devices", deviceDocumentId),
                    ["fields"] = deviceFields
                }
            }
        };
        using var request = new HttpRequestMessage(
            HttpMethod.Post,
            $"https://firestore.googleapis.com/v1/projects/{Uri.EscapeDataString(_projectId)}/databases/(default)/documents:commit");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", auth.IdToken);
        request.Content = JsonContent.Create(new JsonObject { ["writes"] = writes }, options: JsonOptions);
        using var response = await _http.SendAsync(request, token).ConfigureAwait(false);
        if (response.IsSuccessStatusCode)
            return true;
        var error = await response.Content.ReadAsStringAsync(token).ConfigureAwait(false);
        // Firestore may report a failed exists=false precondition as a 409 or as an error status
        // in the body. Any of these forms is read as "trial already used".
        if (response.StatusCode == HttpStatusCode.Conflict
            || error.Contains("ALREADY_EXISTS", StringComparison.OrdinalIgnoreCase)
            || error.Contains("FAILED_PRECONDITION", StringComparison.OrdinalIgnoreCase))
            return false;
        await EnsureSuccessAsync(response, "One-time trial could not be registered", token).ConfigureAwait(false);
        return false;
    }

    /// <summary>
    /// The exists=false precondition makes the write fail if the document is already present, which
    /// turns an update into a create-only step inside a commit.
    /// </summary>
    private JsonObject CreateOnlyWrite(string collection, string id, JsonObject fields) => new()
    {
        ["update"] = new JsonObject
        {
            ["name"] = DocumentName(collection, id),
            ["fields"] = fields
        },
        ["currentDocument"] = new JsonObject { ["exists"] = false }
    };

    /// <summary>
    /// A resource name for use inside a commit body, not a URL, so nothing here is URL-escaped.
    /// </summary>
    private string DocumentName(string collection, string id)
        => $"projects/{_projectId}/databases/(default)/documents/{collection}/{id}";

    /// <summary>
    /// Rejected trial responses keep LicenseType Trial and add the support contact to the reason
    /// text.
    /// </summary>
    private static ActivationResponse TrialRejected(string reason) => new()
    {
        Status = "Rejected",
        LicenseType = "Trial",
        Message = $"{reason} Please contact support@contoso-labs.example."
    };

    /// <summary>
    /// Requires the device document to exist. A 404 throws, unlike the callers that handle a
    /// missing record themselves.
    /// </summary>
    private async Task<ActivationResponse> ReadDeviceAsync(string id, string idToken, CancellationToken token)
    {
        using var response = await GetDocumentAsync("devices", id, idToken, token).ConfigureAwait(false);
        await EnsureSuccessAsync(response, "Activation request could not be read", token).ConfigureAwait(false);
        var json = await response.Content.ReadAsStringAsync(token).ConfigureAwait(false);
        return await ReadAccountProfileAsync(json, idToken, token).ConfigureAwait(false);
    }

    /// <summary>
    /// Creates the document only if the ID is free. 409 Conflict returns false, success returns
    /// true, and any other status throws through EnsureSuccessAsync.
    /// </summary>
    private async Task<bool> TryCreateAsync(string collection, string id, JsonObject fields, string idToken, CancellationToken token)
    {
        var url = FirestoreBase(collection) + $"?documentId={Uri.EscapeDataString(id)}";
        using var request = new HttpRequestMessage(HttpMethod.Post, url);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", idToken);
        request.Content = JsonContent.Create(new JsonObject { ["fields"] = fields }, options: JsonOptions);
        using var response = await _http.SendAsync(request, token).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.Conflict)
            return false;
        await EnsureSuccessAsync(response, $"{collection} record could not be created", token).ConfigureAwait(false);
        return true;
    }

    private async Task PatchDeviceAsync(string id, string idToken, JsonObject fields, CancellationToken token)
    {
        // One fieldPaths entry per key, for example {Status, LoginUtc} becomes
        // "updateMask.fieldPaths=Status&updateMask.fieldPaths=LoginUtc". Only those fields change,
        // and all other stored fields are kept.
        var mask = string.Join("&", fields.Select(pair => "updateMask.fieldPaths=" + Uri.EscapeDataString(pair.Key)));
        var url = FirestoreBase("devices") + "/" + Uri.EscapeDataString(id) + "?" + mask;
        using var request = new HttpRequestMessage(new HttpMethod("PATCH"), url);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", idToken);
        request.Content = JsonContent.Create(new JsonObject { ["fields"] = fields }, options: JsonOptions);
        using var response = await _http.SendAsync(request, token).ConfigureAwait(false);
        await EnsureSuccessAsync(response, "Device session could not be updated", token).ConfigureAwait(false);
    }

    /// <summary>
    /// Same masked PATCH as PatchDeviceAsync, aimed at the customers collection with its own error
    /// prefix.
    /// </summary>
    private async Task PatchCustomerProfileAsync(string id, string idToken, JsonObject fields, CancellationToken token)
    {
        var mask = string.Join("&", fields.Select(pair => "updateMask.fieldPaths=" + Uri.EscapeDataString(pair.Key)));
        var url = FirestoreBase("customers") + "/" + Uri.EscapeDataString(id) + "?" + mask;
        using var request = new HttpRequestMessage(new HttpMethod("PATCH"), url);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", idToken);
        request.Content = JsonContent.Create(new JsonObject { ["fields"] = fields }, options: JsonOptions);
        using var response = await _http.SendAsync(request, token).ConfigureAwait(false);
        await EnsureSuccessAsync(response, "Customer registration details could not be updated", token).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the raw response without checking its status, so callers can handle 404 and must
    /// dispose the response themselves.
    /// </summary>
    private Task<HttpResponseMessage> GetDocumentAsync(string collection, string id, string idToken, CancellationToken token)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, FirestoreBase(collection) + "/" + Uri.EscapeDataString(id));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", idToken);
        return _http.SendAsync(request, token);
    }

    /// <summary>
    /// A 404 is treated as already removed. Every other failure throws.
    /// </summary>
    private async Task DeleteDocumentAsync(string collection, string id, string idToken, CancellationToken token)
    {
        using var request = new HttpRequestMessage(HttpMethod.Delete, FirestoreBase(collection) + "/" + Uri.EscapeDataString(id));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", idToken);
        using var response = await _http.SendAsync(request, token).ConfigureAwait(false);
        if (response.StatusCode != HttpStatusCode.NotFound)
            await EnsureSuccessAsync(response, $"{collection} record could not be removed", token).ConfigureAwait(false);
    }

    /// <summary>
    /// Asks the licenseSeat function to claim a seat. The anonymous Firebase token goes in the
    /// header and the verified Google token in the body. keyHash covers the normalized email and
    /// the device ID, so differently cased or spaced forms of one address give the same hash.
    /// </summary>
    public async Task<BillingResponse> ClaimLicensedSeatAsync(string email, string deviceId, string verifiedIdToken, CancellationToken token = default)
    {
        if (string.IsNullOrWhiteSpace(verifiedIdToken) || !EmailAddress.TryNormalize(email, out var normalizedEmail))
            throw new InvalidOperationException("Sign in with your verified account first.");
        var auth = await EnsureAuthAsync(token).ConfigureAwait(false);
        using var request = new HttpRequestMessage(HttpMethod.Post, $"https://asia-south1-{_projectId}.cloudfunctions.net/licenseSeat");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", auth.IdToken);
        request.Content = JsonContent.Create(new { googleIdToken = verifiedIdToken, keyHash = Hash(normalizedEmail + "|" + deviceId) });
        using var response = await _http.SendAsync(request, token).ConfigureAwait(false);
        // The body is parsed before the status check so a server-supplied Message can be shown on
        // failure.
        var result = await response.Content.ReadFromJsonAsync<BillingResponse>(JsonOptions, token).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException(result?.Message ?? "License activation failed. Please contact support.");
        return result ?? throw new InvalidOperationException("No license response. Please try again.");
    }

    /// <summary>
    /// Checks run in order: billing enabled, sandbox allowed only in test builds, Google token
    /// present, action on the allowed list, then email valid. Only then is the anonymous identity
    /// ensured and the request sent to billing in test builds or billingLive otherwise.
    /// </summary>
    public async Task<BillingResponse> BillingAsync(string email, string deviceId, string action,
        string? plan = null, CancellationToken token = default, string? googleIdToken = null,
        string? quoteId = null, string? replaceDeviceId = null)
    {
        if (!_billingEnabled)
            throw new InvalidOperationException("Payments are not available in this release. No checkout was created.");
        if (!_billingTestOnly && action == "sandbox-open")
            throw new InvalidOperationException("Sandbox access is unavailable in a Live build.");
        if (string.IsNullOrWhiteSpace(googleIdToken))
            throw new InvalidOperationException("Verify your Google account before managing a subscription.");
        // An allowed-list check that stops unknown actions before any sign-in or network call.
        if (action is not ("create" or "status" or "cancel" or "activate" or "sandbox-open" or "upgrade-quote" or "upgrade-start" or "upgrade-status" or "discard-unpaid" or "claim-seat"))
            throw new InvalidOperationException("Invalid billing action.");
        if (!EmailAddress.TryNormalize(email, out var normalizedEmail))
            throw new InvalidOperationException("Enter your registered email first.");

        var auth = await EnsureAuthAsync(token).ConfigureAwait(false);
        string functionName = _billingTestOnly ? "billing" : "billingLive";
        using var request = new HttpRequestMessage(HttpMethod.Post,
            $"https://asia-south1-{_projectId}.cloudfunctions.net/{functionName}");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", auth.IdToken);
        request.Content = JsonContent.Create(new
        {
            action,
            plan,
            googleIdToken,
            quoteId,
            replaceDeviceId,
            mode = _billingTestOnly ? "test" : "live",
            keyHash = Hash(normalizedEmail + "|" + deviceId)
        });
        using var response = await _http.SendAsync(request, token).ConfigureAwait(false);
        // A missing function (404) or unavailable service (503) is reported as subscriptions not
        // yet available, before the body is parsed.
        if (response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.ServiceUnavailable)
            throw new InvalidOperationException("Subscriptions are not available yet. Please contact Contoso Labs; no payment has been confirmed by this app.");
        BillingResponse? result;
        try
        {
            // A body that is not valid BillingResponse JSON, such as an HTML error page, is
            // reported as the server not being ready.
            result = await response.Content.ReadFromJsonAsync<BillingResponse>(JsonOptions, token).ConfigureAwait(false);
        }
        catch (JsonException)
        {
            throw new InvalidOperationException("The billing server is not ready. Please contact Contoso Labs.");
        }
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException(result?.Message ?? "Billing request failed. Check status before retrying.");
        // A response from the wrong payment environment is rejected without any local entitlement change.
        if (result?.Mode is not null && result.Mode != (_billingTestOnly ? "test" : "live"))
            throw new InvalidOperationException("Payment environment mismatch. No payment was confirmed; contact support.");
        return result ?? throw new InvalidOperationException("No billing response. Check status before retrying.");
    }

    /// <summary>
    /// Project ID is URL-escaped here because this string becomes a request URL. The collection
    /// name is inserted as given.
    /// </summary>
    private string FirestoreBase(string collection)
        => $"https://firestore.googleapis.com/v1/projects/{Uri.EscapeDataString(_projectId)}/databases/(default)/documents/{collection}";

    /// <summary>
    /// Returns the cached session if it stays valid for at least 2 more minutes. Otherwise it
    /// refreshes the saved session when a refresh token exists, and creates a new anonymous account
    /// only when there is no saved state or no refresh token.
    /// </summary>
    private async Task<FirebaseAuthState> EnsureAuthAsync(CancellationToken token)
    {
        if (_auth is not null && _auth.ExpiresUtc > DateTimeOffset.UtcNow.AddMinutes(2))
            return _auth;
        if (_auth is not null && !string.IsNullOrWhiteSpace(_auth.RefreshToken))
        {
            // Refreshing keeps the anonymous UID stable for this installation. Creating a new
            // anonymous identity on every launch can make an existing approved PC look unregistered.
            using var refresh = new HttpRequestMessage(
                HttpMethod.Post,
                "https://securetoken.googleapis.com/v1/token?key=" + Uri.EscapeDataString(_apiKey))
            {
                Content = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["grant_type"] = "refresh_token",
                    ["refresh_token"] = _auth.RefreshToken
                })
            };
            using var response = await _http.SendAsync(refresh, token).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                var refreshed = await response.Content.ReadFromJsonAsync<RefreshResponse>(JsonOptions, token).ConfigureAwait(false)
                    ?? throw new InvalidOperationException("Firebase returned an empty refresh response.");
                // A refresh that returns a different UID is rejected, because device records store
                // AuthUid and a changed UID would stop matching them.
                if (string.IsNullOrWhiteSpace(refreshed.UserId) || string.IsNullOrWhiteSpace(refreshed.IdToken)
                    || string.IsNullOrWhiteSpace(refreshed.RefreshToken) || refreshed.UserId != _auth.LocalId)
                    throw new InvalidOperationException("Firebase session refresh returned an invalid identity. Please contact Contoso Labs.");
                _auth = new FirebaseAuthState(refreshed.UserId, refreshed.IdToken, refreshed.RefreshToken,
                    DateTimeOffset.UtcNow.AddSeconds(ParseSeconds(refreshed.ExpiresIn)));
                SaveAuth(_auth);
                return _auth;
            }

            // A failed refresh throws here instead of falling through to sign-up, so a temporary
            // refresh error never replaces the saved identity.
            await EnsureSuccessAsync(response, "Saved Firebase session could not be refreshed", token).ConfigureAwait(false);
        }
        using var signup = await _http.PostAsJsonAsync(
            "https://identitytoolkit.googleapis.com/v1/accounts:signUp?key=" + Uri.EscapeDataString(_apiKey),
            new { returnSecureToken = true }, JsonOptions, token).ConfigureAwait(false);
        await EnsureSuccessAsync(signup, "Anonymous customer authentication failed", token).ConfigureAwait(false);
        var auth = await signup.Content.ReadFromJsonAsync<SignUpResponse>(JsonOptions, token).ConfigureAwait(false)
            ?? throw new InvalidOperationException("Firebase returned an empty sign-in response.");
        // The expiry is measured from the local clock. ParseSeconds keeps it at least 60 seconds,
        // with 3600 used when the value is unreadable.
        _auth = new FirebaseAuthState(auth.LocalId, auth.IdToken, auth.RefreshToken, DateTimeOffset.UtcNow.AddSeconds(ParseSeconds(auth.ExpiresIn)));
        SaveAuth(_auth);
        return _auth;
    }

    /// <summary>
    /// Any failure, whether missing file, bad DPAPI data from another user or bad JSON, returns
    /// null and never throws.
    /// </summary>
    private FirebaseAuthState? LoadAuth()
    {
        try
        {
            if (!File.Exists(_authPath)) return null;
            var encrypted = File.ReadAllBytes(_authPath);
            // CurrentUser scope means only the same Windows user account can decrypt the file.
            var json = ProtectedData.Unprotect(encrypted, Entropy, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<FirebaseAuthState>(json, JsonOptions);
        }
        catch { return null; }
    }

    /// <summary>
    /// Writes to a temp file first and then moves it over the target with overwrite. A crash
    /// mid-write leaves the previous session file whole instead of a truncated one.
    /// </summary>
    private void SaveAuth(FirebaseAuthState state)
    {
        var bytes = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(state, JsonOptions), Entropy, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(_authPath + ".tmp", bytes);
        File.Move(_authPath + ".tmp", _authPath, overwrite: true);
    }

    /// <summary>
    /// 12 gives "12 Months (1 Year)". Any other value, such as 6, gives "6 Months".
    /// </summary>
    private static string PlanName(int months) => months == 12 ? "12 Months (1 Year)" : $"{months} Months";

    /// <summary>
    /// The base document for a new customer, always Pending with a limit of one device. Both
    /// timestamps share one "O" formatted value.
    /// </summary>
    private static JsonObject CustomerFields(string email, string uid)
    {
        var now = DateTimeOffset.UtcNow.ToString("O");
        return new()
        {
            ["Email"] = StringField(email),
            ["Status"] = StringField("Pending"),
            ["MaxDevices"] = IntegerField(1),
            ["CreatedByUid"] = StringField(uid),
            ["CreatedUtc"] = StringField(now),
            ["LastUpdatedUtc"] = StringField(now)
        };
    }

    /// <summary>
    /// The base device document. Status always starts as Pending, and callers override fields such
    /// as Status or RegistrationType afterwards.
    /// </summary>
    private static JsonObject DeviceFields(string email, string customerId, DeviceIdentity device, string uid, string licenseType)
    {
        var now = DateTimeOffset.UtcNow.ToString("O");
        return new()
        {
            ["Email"] = StringField(email),
            ["CustomerId"] = StringField(customerId),
            ["AuthUid"] = StringField(uid),
            ["DeviceId"] = StringField(device.DeviceId),
            ["ShortDeviceId"] = StringField(device.DeviceId[..Math.Min(16, device.DeviceId.Length)]),
            ["DeviceName"] = StringField(device.DeviceName),
            ["OperatingSystem"] = StringField(device.OperatingSystem),
            ["AppVersion"] = StringField(device.AppVersion),
            ["TrialDeviceId"] = StringField(device.TrialDeviceId),
            ["Status"] = StringField("Pending"),
            ["LicenseType"] = StringField(licenseType),
            ["RequestedUtc"] = StringField(now),
            ["LastSeenUtc"] = StringField(now),
            ["LastUpdatedUtc"] = StringField(now)
        };
    }

    /// <summary>
    /// Reads a Firestore REST document, where each field is wrapped in a typed value object.
    /// Missing values fall back to status Pending and license type Paid. A Blocked or Suspended
    /// AccountStatus overrides the status.
    /// </summary>
    private static ActivationResponse ParseDevice(string json)
    {
        using var document = JsonDocument.Parse(json);
        var fields = document.RootElement.GetProperty("fields");
        var status = ReadString(fields, "Status") ?? "Pending";
        var licenseType = ReadString(fields, "LicenseType") ?? "Paid";
        var accountStatus = ReadString(fields, "AccountStatus");
        if (accountStatus is "Blocked" or "Suspended") status = "Blocked";
        // A Trial record takes its expiry from TrialExpiresUtc and any other type uses ExpiresUtc.
        // A missing or unparsable value means no expiry.
        DateTimeOffset? expires = DateTimeOffset.TryParse(
            ReadString(fields, licenseType == "Trial" ? "TrialExpiresUtc" : "ExpiresUtc"), out var expiryValue)
            ? expiryValue
            : null;
        // Prefers ActivatedUtc, then TrialStartedUtc for trials or ApprovedUtc otherwise, then
        // RequestedUtc.
        var activated = ReadDate(fields, "ActivatedUtc")
            ?? ReadDate(fields, licenseType == "Trial" ? "TrialStartedUtc" : "ApprovedUtc")
            ?? ReadDate(fields, "RequestedUtc");
        var customerName = ReadString(fields, "CustomerName") ?? ReadString(fields, "FullName");
        var companyName = ReadString(fields, "CompanyName") ?? ReadString(fields, "BusinessName");
        var contactNumber = ReadString(fields, "ContactNumber");
        // Any status not listed, including Pending, gets the request-sent message.
        var message = status switch
        {
            "Approved" when licenseType == "Trial" => "Your 7-day trial is approved.",
            "Approved" => "This computer has been approved by Contoso Labs.",
            "Rejected" => "This access request was rejected. Please contact support@contoso-labs.example.",
            "Blocked" => "This computer has been blocked by Contoso Labs. Please contact support@contoso-labs.example.",
            "Expired" => "This license has expired. Please contact support@contoso-labs.example.",
            "LoggedOut" => "This computer has been logged out. Send a new access request to use it again.",
            _ => "Your request has been sent. Call Contoso Labs after submitting it, then press Check Again."
        };
        // True only for an untouched Pending Paid request. Any expiry date or any of the four
        // timestamps marks the record as used. A fresh record from RequestActivationAsync, which
        // has only RequestedUtc, qualifies.
        var canStartTrial = status == "Pending" && licenseType == "Paid" && !expires.HasValue
            && (ReadDate(fields, "ApprovedUtc") ?? ReadDate(fields, "ActivatedUtc")
                ?? ReadDate(fields, "TrialStartedUtc") ?? ReadDate(fields, "LoggedOutUtc")) is null;
        return new ActivationResponse
        {
            Status = status,
            Message = message,
            LicenseType = licenseType,
            LeaseExpiresUtc = expires,
            PlanTier = ReadString(fields, "PlanTier"),
            CanStartTrial = canStartTrial,
            CustomerName = customerName,
            CompanyName = companyName,
            ContactNumber = contactNumber,
            ActivatedUtc = activated
        };
    }

    /// <summary>
    /// Only stringValue is read, so a field stored with another Firestore type, such as
    /// integerValue, comes back as null.
    /// </summary>
    private static string? ReadString(JsonElement fields, string name)
        => fields.TryGetProperty(name, out var field) && field.TryGetProperty("stringValue", out var value)
            ? value.GetString()
            : null;

    private static JsonObject StringField(string value) => new() { ["stringValue"] = value };
    /// <summary>
    /// Firestore's REST format carries 64-bit integers as decimal strings, so 12 is sent as "12".
    /// </summary>
    private static JsonObject IntegerField(long value) => new() { ["integerValue"] = value.ToString() };

    /// <summary>
    /// Hash trims and lower-cases the whole joined string. The device ID is therefore
    /// case-insensitive, but spaces between the email and the "|" are kept.
    /// </summary>
    private static string DeviceDocumentId(string email, DeviceIdentity device)
        => Hash(email + "|" + device.DeviceId);

    private static string Hash(string value)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value.Trim().ToLowerInvariant()))).ToLowerInvariant();

    /// <summary>
    /// The persisted session. Its JSON form is what SaveAuth encrypts and LoadAuth reads back.
    /// </summary>
    private sealed record FirebaseAuthState(string LocalId, string IdToken, string RefreshToken, DateTimeOffset ExpiresUtc);
    private sealed class SignUpResponse
    {
        public string LocalId { get; set; } = string.Empty;
        public string IdToken { get; set; } = string.Empty;
        public string RefreshToken { get; set; } = string.Empty;
        /// <summary>
        /// Used when the sign-up reply omits expiresIn, so the session then lasts an hour.
        /// </summary>
        public string ExpiresIn { get; set; } = "3600";
    }
    /// <summary>
    /// The secure-token refresh endpoint replies in snake_case, which the attributes map onto these
    /// properties.
    /// </summary>
    private sealed class RefreshResponse
    {
        [System.Text.Json.Serialization.JsonPropertyName("user_id")]
        public string UserId { get; set; } = string.Empty;
        [System.Text.Json.Serialization.JsonPropertyName("id_token")]
        public string IdToken { get; set; } = string.Empty;
        [System.Text.Json.Serialization.JsonPropertyName("refresh_token")]
        public string RefreshToken { get; set; } = string.Empty;
        [System.Text.Json.Serialization.JsonPropertyName("expires_in")]
        public string ExpiresIn { get; set; } = "3600";
    }

    private static DateTimeOffset? ReadDate(JsonElement fields, string name)
        => DateTimeOffset.TryParse(ReadString(fields, name), out var value) ? value : null;

    /// <summary>
    /// "3600" gives 3600, "30" is raised to 60, and anything that cannot be parsed gives 3600.
    /// </summary>
    private static int ParseSeconds(string value) => int.TryParse(value, out var seconds) ? Math.Max(60, seconds) : 3600;

    /// <summary>
    /// Does nothing on success. Otherwise it reads the body and throws. An OPERATION_NOT_ALLOWED
    /// body becomes an InvalidOperationException naming anonymous auth. Any other failure becomes
    /// an HttpRequestException carrying the status code, which callers filter on, for example "...
    /// (403).".
    /// </summary>
    private static async Task EnsureSuccessAsync(HttpResponseMessage response, string prefix, CancellationToken token)
    {
        if (response.IsSuccessStatusCode) return;
        var body = await response.Content.ReadAsStringAsync(token).ConfigureAwait(false);
        if (body.Contains("OPERATION_NOT_ALLOWED", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Firebase Anonymous Authentication is not enabled.");
        throw new HttpRequestException($"{prefix} ({(int)response.StatusCode}).", null, response.StatusCode);
    }

    /// <summary>
    /// Disposes the HttpClient and, with it, any handler passed to the constructor. The saved
    /// session file is left in place.
    /// </summary>
    public void Dispose() => _http.Dispose();
}
