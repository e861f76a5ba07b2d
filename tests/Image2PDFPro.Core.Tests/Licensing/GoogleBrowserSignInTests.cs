using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Image2PDFPro.Core.Licensing;

namespace Image2PDFPro.Core.Tests.Licensing;

public sealed class GoogleBrowserSignInTests
{
    /// <summary>
    /// Base64url without padding, as each dotted part of the token uses.
    /// </summary>
    private static string Url(string json) => Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static async Task<string> PostAsync(int port, string path, string form)
    {
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, port);
        var stream = client.GetStream();
        var body = Encoding.UTF8.GetBytes(form);
        // A raw request over TcpClient sends the path and body exactly as written; only the status
        // line of the reply is read.
        await stream.WriteAsync(Encoding.ASCII.GetBytes($"POST {path} HTTP/1.1\r\nHost: 127.0.0.1:{port}\r\nContent-Type: application/x-www-form-urlencoded\r\nContent-Length: {body.Length}\r\n\r\n").Concat(body).ToArray());
        using var reader = new StreamReader(stream);
        return (await reader.ReadLineAsync())!;
    }

    [Fact]
    public async Task Loopback_sign_in_accepts_only_the_stated_post_with_a_verified_account()
    {
        var options = new LicensingOptions { FirebaseProjectId = "demo-project", FirebaseApiKey = "test-key" };
        var lookups = 0;
        var handler = new LicensingStubHandler((_, _) => LicensingStubHandler.Json(JsonSerializer.Serialize(new
        {
            users = new[] { new { localId = "uid-1", email = "User@GoogleMail.com", emailVerified = ++lookups > 1, displayName = "Ann", providerUserInfo = new[] { new { providerId = "google.com" } } } }
        })));
        // The token has an empty header, a fixed ".sig" part, and claims for demo-project with
        // expiry an hour ahead.
        var idToken = Url("{}") + "." + Url(JsonSerializer.Serialize(new
        {
            aud = "demo-project", iss = "https://securetoken.google.com/demo-project", sub = "uid-1",
            exp = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds(), firebase = new { sign_in_provider = "google.com" }
        })) + ".sig";
        using var signIn = new GoogleBrowserSignIn(options, handler);
        // A sign-in that never finishes fails the test after 30 seconds instead of hanging it.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var opened = "";

        // The test reads opened straight after this call, so SignInAsync must invoke the callback
        // before its first real await.
        var signing = signIn.SignInAsync(url => opened = url, timeout.Token);
        var fragment = opened[(opened.IndexOf('#') + 1)..].Split('&').Select(p => p.Split('=')).ToDictionary(p => p[0], p => p[1]);
        var port = int.Parse(fragment["port"]);
        var path = "/google/" + fragment["state"];
        var form = "state=" + fragment["state"] + "&idToken=" + Uri.EscapeDataString(idToken);

        Assert.StartsWith("https://signin.example/google-login#", opened);
        // A state in the path that does not match is refused, and so is a mismatched state in the
        // body.
        Assert.Equal("HTTP/1.1 400 Bad Request", await PostAsync(port, "/google/" + new string('0', 64), form));
        Assert.Equal("HTTP/1.1 400 Bad Request", await PostAsync(port, path, "state=" + new string('0', 64) + "&idToken=" + Uri.EscapeDataString(idToken)));
        Assert.Equal("HTTP/1.1 400 Bad Request", await PostAsync(port, path, form));
        Assert.Equal("HTTP/1.1 200 OK", await PostAsync(port, path, form));
        var profile = await signing;

        Assert.Equal(("user@gmail.com", "Ann", idToken), (profile.Email, profile.Name, profile.IdToken));
        // Two lookups are expected, one for each post that carried the right state.
        Assert.Equal(2, lookups);
        Assert.All(handler.Requests, r => Assert.Equal("https://identitytoolkit.googleapis.com/v1/accounts:lookup?key=test-key", r.Uri));
    }
}
