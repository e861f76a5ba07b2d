/*
 * Runs a browser-based Google sign-in through Firebase and verifies the resulting ID token.
 * SignInAsync opens a browser page with a loopback port and a random state in the URL fragment. It
 * accepts POSTs on a TcpListener, parses each with ReadFormAsync, checks the state, verifies the
 * token with VerifyAsync, saves the refresh token through GoogleSessionStore and answers with
 * ReplyAsync. RestoreAsync exchanges the saved refresh token for a new ID token and runs the same
 * VerifyAsync. A successful VerifyAsync sets the static CurrentProfile, which every instance
 * shares and ClearSession resets.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
namespace Image2PDFPro.Core.Licensing;
public sealed class GoogleBrowserSignIn:IDisposable{
 /// <summary>
 /// Origin is both the base of the browser page and the only named Origin header that ReadFormAsync
 /// accepts. ClearSession resets the EmailPasswordSignIn session and CurrentProfile, and deletes
 /// the saved session file.
 /// </summary>
 private const string Origin="https://signin.example";private readonly LicensingOptions _options;private readonly HttpClient _http;public static GoogleProfile? CurrentProfile{get;private set;}public static void ClearSession(){EmailPasswordSignIn.ClearSession();CurrentProfile=null;new GoogleSessionStore().Clear();}
 /// <summary>
 /// Load returns null on any mismatch or read failure, so a missing or foreign session simply
 /// yields null here. A 400 or 401 from the token endpoint is treated as a dead session: everything
 /// is cleared and null is returned, while other error statuses throw. VerifyAsync normalizes the
 /// token's email, and that email must equal the normalized argument, or the session is cleared and
 /// an exception is thrown. The refresh_token in the response overwrites the stored one.
 /// </summary>
 public async Task<GoogleProfile?> RestoreAsync(string email,CancellationToken token=default){var store=new GoogleSessionStore();var refresh=store.Load(_options.FirebaseProjectId,email);if(refresh==null)return null;var response=await _http.PostAsync("https://securetoken.googleapis.com/v1/token?key="+Uri.EscapeDataString(_options.FirebaseApiKey),new FormUrlEncodedContent(new Dictionary<string,string>{["grant_type"]="refresh_token",["refresh_token"]=refresh}),token).ConfigureAwait(false);try{if(response.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized){ClearSession();return null;}response.EnsureSuccessStatusCode();var body=await response.Content.ReadAsStringAsync(token).ConfigureAwait(false);using var json=JsonDocument.Parse(body);var profile=await VerifyAsync(json.RootElement.GetProperty("id_token").GetString()!,token).ConfigureAwait(false);if(!EmailAddress.TryNormalize(email,out var expected)||profile.Email!=expected){ClearSession();throw new InvalidOperationException("Saved Google session no longer matches this account. Sign in again.");}store.Save(_options.FirebaseProjectId,profile.Email,json.RootElement.GetProperty("refresh_token").GetString()!);return profile;}finally{response.Dispose();}}
 /// <summary>
 /// Every token exchange and account lookup gets a 20-second timeout. A handler passed in is owned
 /// by the client and is disposed with it.
 /// </summary>
 public GoogleBrowserSignIn(LicensingOptions options,HttpMessageHandler? handler=null){_options=options;_http=handler==null?new():new(handler);_http.Timeout=TimeSpan.FromSeconds(20);}
 /// <summary>
 /// The state is 32 random bytes (64 hex chars) used both as the URL path and as a form field, so a
 /// post to any other port or path is rejected. Failed or timed-out connections get a 400 reply,
 /// and the loop keeps accepting until the 5-minute overall timeout or the caller cancels. A
 /// per-request timeout only drops that connection, but cancelling the outer token ends the
 /// sign-in. The refresh token is stored only after the ID token verifies, and a verified sign-in
 /// stands even when the browser has gone before the success page is written.
 /// </summary>
 public async Task<GoogleProfile> SignInAsync(Action<string> openBrowser,CancellationToken cancellationToken=default){using var timeout=CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);timeout.CancelAfter(TimeSpan.FromMinutes(5));var token=timeout.Token;var state=Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();var listener=new TcpListener(IPAddress.Loopback,0);listener.Start();try{var port=((IPEndPoint)listener.LocalEndpoint).Port;var path="/google/"+state;openBrowser(Origin+"/google-login#port="+port+"&state="+state);while(true){using var connection=await listener.AcceptTcpClientAsync(token).ConfigureAwait(false);using var requestTimeout=CancellationTokenSource.CreateLinkedTokenSource(token);requestTimeout.CancelAfter(TimeSpan.FromSeconds(25));var ct=requestTimeout.Token;var stream=connection.GetStream();try{var body=await ReadFormAsync(stream,port,path,ct).ConfigureAwait(false);if(!body.TryGetValue("state",out var supplied)||!FixedEquals(state,supplied)||!body.TryGetValue("idToken",out var idToken))throw new InvalidOperationException("Invalid sign-in response.");var profile=await VerifyAsync(idToken,ct).ConfigureAwait(false);if(body.TryGetValue("refreshToken",out var refresh)&&!string.IsNullOrWhiteSpace(refresh))new GoogleSessionStore().Save(_options.FirebaseProjectId,profile.Email,refresh);try{await ReplyAsync(stream,true,ct).ConfigureAwait(false);}catch(IOException){}return profile;}catch(Exception ex)when(ex is IOException or InvalidOperationException or JsonException or FormatException or HttpRequestException){try{await ReplyAsync(stream,false,ct).ConfigureAwait(false);}catch{}}catch(OperationCanceledException)when(!token.IsCancellationRequested){}finally{await stream.DisposeAsync();}}}finally{listener.Stop();}}
 /// <summary>
 /// Compares the UTF-8 bytes in time that does not depend on where they first differ. Inputs of
 /// different byte length return false.
 /// </summary>
 private static bool FixedEquals(string expected,string actual)=>CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(expected),Encoding.UTF8.GetBytes(actual));
 /// <summary>
 /// The header is read one byte at a time, so nothing past the blank line is consumed before
 /// ReadExactlyAsync reads the body. Headers must end within 8191 bytes, because a terminator
 /// landing on byte 8192 still fails the size check. The request line must match the state path
 /// exactly. Duplicate or nameless headers are rejected, and Host must name this port on 127.0.0.1.
 /// The body length comes only from Content-Length, from 1 to 16384. Each pair splits on its first
 /// '=', so 'state=ab&amp;idToken=x=y' gives idToken 'x=y'; a repeated key or a pair without '='
 /// throws.
 /// </summary>
 private static async Task<Dictionary<string,string>> ReadFormAsync(NetworkStream stream,int port,string path,CancellationToken token){var bytes=new List<byte>();var one=new byte[1];while(bytes.Count<8192){if(await stream.ReadAsync(one,token).ConfigureAwait(false)==0)throw new IOException();bytes.Add(one[0]);var count=bytes.Count;if(count>=4&&bytes[count-4]==13&&bytes[count-3]==10&&bytes[count-2]==13&&bytes[count-1]==10)break;}var lines=Encoding.ASCII.GetString(bytes.ToArray()).Split("\r\n");if(bytes.Count>=8192||lines[0]!="POST "+path+" HTTP/1.1")throw new InvalidOperationException();var headers=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);foreach(var header in lines.Skip(1).Where(x=>x.Length>0)){var separator=header.IndexOf(':');if(separator<=0||!headers.TryAdd(header[..separator],header[(separator+1)..].Trim()))throw new InvalidOperationException();}if(headers.GetValueOrDefault("Origin") is not (null or Origin or "null")||headers.GetValueOrDefault("Host")!="127.0.0.1:"+port||headers.ContainsKey("Transfer-Encoding")||!string.Equals(headers.GetValueOrDefault("Content-Type")?.Split(';')[0],"application/x-www-form-urlencoded",StringComparison.OrdinalIgnoreCase)||!int.TryParse(headers.GetValueOrDefault("Content-Length"),out var length)||length is <1 or >16384)throw new InvalidOperationException();var content=new byte[length];await stream.ReadExactlyAsync(content,token).ConfigureAwait(false);var form=new Dictionary<string,string>();foreach(var pair in Encoding.UTF8.GetString(content).Split('&')){var kv=pair.Split('=',2);if(kv.Length!=2||!form.TryAdd(WebUtility.UrlDecode(kv[0]),WebUtility.UrlDecode(kv[1])))throw new InvalidOperationException();}return form;}
 /// <summary>
 /// Only the payload segment is decoded: base64url characters are mapped back and padded to a
 /// multiple of four, so a 10-character segment becomes 12. The claims must name this project as
 /// audience and issuer, expire after now and come from google.com. accounts:lookup must then
 /// succeed and return exactly one user whose localId equals sub, whose email is verified and
 /// normalizable, who is not disabled and who has a google.com provider. A missing displayName
 /// becomes an empty name.
 /// </summary>
 public async Task<GoogleProfile> VerifyAsync(string idToken,CancellationToken token=default){if(idToken.Length>12000)throw new InvalidOperationException("Invalid Google sign-in.");var parts=idToken.Split('.');if(parts.Length!=3)throw new InvalidOperationException("Invalid Google sign-in.");var base64=parts[1].Replace('-','+').Replace('_','/');base64=base64.PadRight((base64.Length+3)/4*4,'=');using var claims=JsonDocument.Parse(Convert.FromBase64String(base64));var root=claims.RootElement;if(root.GetProperty("aud").GetString()!=_options.FirebaseProjectId||root.GetProperty("iss").GetString()!="https://securetoken.google.com/"+_options.FirebaseProjectId||root.GetProperty("exp").GetInt64()<=DateTimeOffset.UtcNow.ToUnixTimeSeconds()||root.GetProperty("firebase").GetProperty("sign_in_provider").GetString()!="google.com")throw new InvalidOperationException("Invalid Google sign-in.");using var response=await _http.PostAsJsonAsync("https://identitytoolkit.googleapis.com/v1/accounts:lookup?key="+Uri.EscapeDataString(_options.FirebaseApiKey),new{idToken},token).ConfigureAwait(false);if(!response.IsSuccessStatusCode)throw new InvalidOperationException("Google sign-in could not be verified.");using var json=JsonDocument.Parse(await response.Content.ReadAsStringAsync(token).ConfigureAwait(false));var users=json.RootElement.GetProperty("users");if(users.GetArrayLength()!=1)throw new InvalidOperationException("Invalid Google account.");var user=users[0];if(user.GetProperty("localId").GetString()!=root.GetProperty("sub").GetString()||!user.GetProperty("emailVerified").GetBoolean()||(user.TryGetProperty("disabled",out var disabled)&&disabled.GetBoolean())||!user.GetProperty("providerUserInfo").EnumerateArray().Any(p=>p.GetProperty("providerId").GetString()=="google.com")||!EmailAddress.TryNormalize(user.GetProperty("email").GetString(),out var email))throw new InvalidOperationException("A verified Google email is required.");var result=new GoogleProfile(email,user.TryGetProperty("displayName",out var name)?name.GetString()??"" : "" ){IdToken=idToken};CurrentProfile=result;return result;}
 /// <summary>
 /// Header and body go out in one write, and Content-Length counts the body's UTF-8 bytes.
 /// Connection: close matches SignInAsync handling one request per connection.
 /// </summary>
 private static Task ReplyAsync(NetworkStream stream,bool success,CancellationToken token){var content=success?"<h2>Google sign-in verified.</h2><p>Return to Upscale X. License approval is checked separately.</p>":"<h2>Sign-in could not be verified.</h2><p>Return to Upscale X and try again.</p>";var body=Encoding.UTF8.GetBytes("<!doctype html><meta charset=utf-8><title>Upscale X</title>"+content);var headers=Encoding.ASCII.GetBytes($"HTTP/1.1 {(success?"200 OK":"400 Bad Request")}\r\nContent-Type: text/html; charset=utf-8\r\nCache-Control: no-store\r\nContent-Security-Policy: default-src 'none'\r\nX-Content-Type-Options: nosniff\r\nConnection: close\r\nContent-Length: {body.Length}\r\n\r\n");return stream.WriteAsync(headers.Concat(body).ToArray(),token).AsTask();}
 /// <summary>
 /// Disposes the HttpClient and any handler given to the constructor.
 /// </summary>
 public void Dispose()=>_http.Dispose();
}
