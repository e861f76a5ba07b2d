/*
 * Signs a user in or up with an email and password through the Firebase Auth REST endpoints. Each
 * result is then confirmed by a lookup call, and the account's refresh token is kept in a session
 * store keyed by project and email. SignInAsync and RestoreAsync end the same way: the lookup
 * result passes through Profile, the newest refresh token is saved, and the static CurrentProfile
 * is set, so every instance shares it. RestoreAsync trades a saved refresh token for a new ID
 * token without a password, and ClearSession drops both the profile and the stored token.
 */
using System.Linq;
using System.Text.Json;using System.Net.Http.Json;
using Image2PDFPro.Core.Licensing;

namespace Image2PDFPro.Core.Licensing;
/// <summary>Email/password through Firebase Auth only; no social provider.</summary>
public sealed class EmailPasswordSignIn : IDisposable
{
    readonly LicensingOptions _options; readonly HttpClient _http; readonly GoogleSessionStore _store;
    public static GoogleProfile? CurrentProfile { get; private set; }
    /// <summary>
    /// ClearSession always uses this folder, even when an instance was built with another root.
    /// </summary>
    static string SessionRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Image2PDF Pro","Licensing","PasswordAccount");
    /// <summary>
    /// A null handler gives a plain HttpClient, and every request times out after 20 seconds.
    /// </summary>
    public EmailPasswordSignIn(LicensingOptions options,HttpMessageHandler? handler=null,string? root=null){_options=options;_http=handler is null?new():new(handler);_http.Timeout=TimeSpan.FromSeconds(20);_store=new(root??SessionRoot);}
    public static void ClearSession(){CurrentProfile=null;new GoogleSessionStore(SessionRoot).Clear();}
    /// <summary>
    /// SignInAsync calls this only when creating an account. Length counts UTF-16 chars, and the
    /// match is ordinal, so case differences fail.
    /// </summary>
    public static void ValidateNewPassword(string password, string confirmation)
    {
        if (password.Length < 8 || password.Length > 128) throw new InvalidOperationException("Use a password of 8–128 characters.");
        if (!string.Equals(password, confirmation, StringComparison.Ordinal)) throw new InvalidOperationException("Password and Confirm password do not match.");
    }
    /// <summary>
    /// The action is appended to the accounts path and the API key is URL-escaped into the query.
    /// On a non-success status the body is scanned for known error codes and replaced by a user
    /// message. The caller must dispose the returned document.
    /// </summary>
    async Task<JsonDocument> PostAsync(string action, object body,CancellationToken token){using var response=await _http.PostAsJsonAsync("https://identitytoolkit.googleapis.com/v1/accounts:"+action+"?key="+Uri.EscapeDataString(_options.FirebaseApiKey),body,token).ConfigureAwait(false);var text=await response.Content.ReadAsStringAsync(token).ConfigureAwait(false);if(!response.IsSuccessStatusCode)throw new InvalidOperationException(text.Contains("OPERATION_NOT_ALLOWED")?"Email/password sign-in is not enabled in Firebase yet.":text.Contains("EMAIL_EXISTS")?"An account already exists. Log in, use Google, or choose Forgot password.":text.Contains("TOO_MANY")?"Too many attempts. Please wait and try again.":"Account request failed. Check your email and app password, or use Forgot password.");return JsonDocument.Parse(text);}
    public async Task<GoogleProfile> SignInAsync(string email,string password,bool create=false,string confirmation="",CancellationToken token=default,string? name=null)
    {
        // The normalized email is used for the request, the Profile check and the store key.
        if(!EmailAddress.TryNormalize(email,out var normalized))throw new InvalidOperationException("Enter a valid email address.");
        if (create) ValidateNewPassword(password, confirmation);
        if (create && name != null && (string.IsNullOrWhiteSpace(name) || name.Trim().Length > 100)) throw new InvalidOperationException("Enter your name (up to 100 characters).");
        // This also applies to plain logins, which reject empty passwords and passwords over 128
        // chars.
        if (string.IsNullOrEmpty(password) || password.Length > 128) throw new InvalidOperationException("Enter your password.");
        using var result=await PostAsync(create?"signUp":"signInWithPassword",new{email=normalized,password,returnSecureToken=true},token).ConfigureAwait(false);
        var idToken = result.RootElement.GetProperty("idToken").GetString()!;
        // The update call only sets the display name. Its response is disposed unread, and the
        // same idToken is then used for the lookup.
        if (create && name != null) using (await PostAsync("update", new {idToken, displayName = name.Trim(), returnSecureToken = false}, token).ConfigureAwait(false)) { }
        using var lookup=await PostAsync("lookup",new{idToken},token).ConfigureAwait(false);
        var profile=Profile(lookup.RootElement.GetProperty("users")[0],idToken,normalized);
        // The token is saved only after Profile succeeds, so a rejected account leaves no stored
        // session.
        _store.Save(_options.FirebaseProjectId,normalized,result.RootElement.GetProperty("refreshToken").GetString()!);
        CurrentProfile=profile;return profile;
    }
    /// <summary>
    /// Rejects the account if it is disabled, if its normalized email differs from the requested
    /// one, or if it lacks a "password" provider entry. For example, a Google-only account with the
    /// same email fails. A missing displayName gives an empty name.
    /// </summary>
    static GoogleProfile Profile(JsonElement user,string token,string email){if(user.TryGetProperty("disabled",out var disabled)&&disabled.GetBoolean()||!EmailAddress.TryNormalize(user.GetProperty("email").GetString(),out var actual)||actual!=email||!user.GetProperty("providerUserInfo").EnumerateArray().Any(p=>p.GetProperty("providerId").GetString()=="password"))throw new InvalidOperationException("An authenticated app account is required. Please log in again.");return new(actual,user.TryGetProperty("displayName",out var name)?name.GetString()??"":"") {IdToken=token,IsPasswordAccount=true};}
    public async Task<GoogleProfile?> RestoreAsync(string email,CancellationToken token=default)
    {
        if(!EmailAddress.TryNormalize(email,out var normalized))return null;
        // With no saved token the caller gets null and must sign in again.
        var refresh=_store.Load(_options.FirebaseProjectId,normalized);if(refresh is null)return null;
        using var response=await _http.PostAsync("https://securetoken.googleapis.com/v1/token?key="+
            Uri.EscapeDataString(_options.FirebaseApiKey),new FormUrlEncodedContent(new Dictionary<string,string>{["grant_type"]="refresh_token",["refresh_token"]=refresh}),token).ConfigureAwait(false);
        // A 400 or 401 clears the stored session and returns null, while other failures throw.
        if(response.StatusCode is System.Net.HttpStatusCode.BadRequest or System.Net.HttpStatusCode.Unauthorized){_store.Clear();CurrentProfile=null;return null;}
        response.EnsureSuccessStatusCode();var text=await response.Content.ReadAsStringAsync(token).ConfigureAwait(false);using var result=JsonDocument.Parse(text);
        var idToken=result.RootElement.GetProperty("id_token").GetString()!;using var lookup=await PostAsync("lookup",new{idToken},token).ConfigureAwait(false);
        // This endpoint returns snake_case fields, and its new refresh token replaces the saved
        // one.
        var profile=Profile(lookup.RootElement.GetProperty("users")[0],idToken,normalized);_store.Save(_options.FirebaseProjectId,normalized,result.RootElement.GetProperty("refresh_token").GetString()!);CurrentProfile=profile;return profile;
    }
    public async Task ResetPasswordAsync(string email,CancellationToken token=default)
    {
        if(!EmailAddress.TryNormalize(email,out var normalized))throw new InvalidOperationException("Enter your email address first.");
        // Only errors matter here, because the response body is never read.
        using var result=await PostAsync("sendOobCode",new{requestType="PASSWORD_RESET",email=normalized},token).ConfigureAwait(false);
    }
    public void Dispose()=>_http.Dispose();
}
