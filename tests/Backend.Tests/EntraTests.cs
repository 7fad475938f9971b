/*
 * Drives the Cloud app's Entra ID sign-in end to end. Each test instance starts a separate
 * identity provider process on port 5050 and waits for the certificate that process writes. It
 * then points the app at that file through SSL_CERT_FILE, and only after that starts the app. A
 * small cookie-jar client walks the login redirects between app and provider by hand, then reads
 * the app's token endpoint for the new session. The tests check the status and role given to the
 * first, later and returning users of an email domain, and that signing out ends the session.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;

namespace Backend.Tests;

/// <summary>
/// Job 9: the Cloud app's Entra ID sign-in against the stand-in provider (stubs/EntraStandIn), as the
/// Cloud start command runs them, through a client that follows redirects with a cookie jar.
/// </summary>
public class EntraTests : IAsyncLifetime
{
    private readonly ProgramHost _host = new("Cloud");
    private readonly string _providerFolder = Path.Combine(ProgramHost.AppsDir, "..", "entra");
    private Process? _provider;

    public async Task InitializeAsync()
    {
        // The wait below only checks that the certificate file exists. A file left from an earlier
        // run would let the app start before this run's provider is ready, so the folder is
        // removed first.
        if (Directory.Exists(_providerFolder)) Directory.Delete(_providerFolder, true);
        _provider = Process.Start("dotnet", new[] { Path.Combine(AppContext.BaseDirectory, "EntraStandIn.dll"), "5050", _providerFolder })!;
        string certificate = Path.Combine(_providerFolder, "standin.crt");
        await _host.WaitForAsync(() => File.Exists(certificate), "the provider's certificate");
        // This must be set before StartAsync so the app process starts with the provider's
        // certificate as its trust file for its https calls to the provider.
        _host.Environment["SSL_CERT_FILE"] = certificate;
        await _host.StartAsync();
    }

    public async Task DisposeAsync()
    {
        // Kill is followed by WaitForExit so the provider process has ended before the host is
        // disposed and the next test starts its own provider on the same port.
        _provider?.Kill();
        _provider?.WaitForExit();
        await _host.DisposeAsync();
    }

    /// <summary>
    /// A client with a cookie jar, as curl's: it sends every cookie it holds for 127.0.0.1, the
    /// secure ones over http too, and follows redirects across http and https.
    /// </summary>
    private sealed class Browser
    {
        /// <summary>
        /// Cookies and automatic redirects are both off in the handler. GetAsync writes the Cookie
        /// header itself and reads every Set-Cookie, and FollowAsync takes each hop, so cookies set
        /// on a redirect response are kept. Any server certificate is accepted, so the https hops
        /// to the provider pass without the client trusting that certificate.
        /// </summary>
        private readonly HttpClient _http = new(new HttpClientHandler
        {
            UseCookies = false,
            AllowAutoRedirect = false,
            ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator
        });
        private readonly Dictionary<string, string> _cookies = new();

        /// <summary>Signed in at the provider as this user (its "user" cookie).</summary>
        public Browser(string email) => _cookies["user"] = email;

        public async Task<HttpResponseMessage> GetAsync(Uri address)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, address);
            // Every stored cookie goes into one header, whatever its host, path or Secure flag.
            // The jar always holds at least the "user" cookie added by the constructor.
            request.Headers.Add("Cookie", string.Join("; ", _cookies.Select(c => $"{c.Key}={c.Value}")));
            var response = await _http.SendAsync(request);
            // Only name=value and an expires attribute are read. For example, "AuthSession=x;
            // path=/" stores AuthSession as x. The same name sent with an expires value in the
            // past removes the cookie, which is how a server deletes one.
            foreach (var cookie in response.Headers.TryGetValues("Set-Cookie", out var values) ? values : [])
            {
                var parts = cookie.Split(';').Select(p => p.Trim()).ToList();
                // The split is limited to two parts, so an '=' inside the value stays in it:
                // "a=b=c" stores "b=c" under "a".
                var pair = parts[0].Split('=', 2);
                var expires = parts.FirstOrDefault(p => p.StartsWith("expires=", StringComparison.OrdinalIgnoreCase));
                if (expires is not null && DateTimeOffset.Parse(expires[8..]) < DateTimeOffset.UtcNow)
                    _cookies.Remove(pair[0]);
                else
                    _cookies[pair[0]] = pair[1];
            }
            return response;
        }

        /// <summary>Follows redirects and returns the last address.</summary>
        public async Task<Uri> FollowAsync(Uri address)
        {
            // There are at most ten hops. Each Location is resolved against the current address,
            // so a relative "/x" keeps the scheme, host and port. A response without Location ends
            // the walk and must be a success or a 404, and its address is returned. Running past
            // ten hops throws.
            for (int i = 0; i < 10; i++)
            {
                using var response = await GetAsync(address);
                if (response.Headers.Location is null)
                {
                    Assert.True(response.IsSuccessStatusCode || response.StatusCode == HttpStatusCode.NotFound, $"{address}: {response.StatusCode}");
                    return address;
                }
                address = new Uri(address, response.Headers.Location);
            }
            throw new InvalidOperationException("Too many redirects.");
        }
    }

    private Uri App(string path) => new(_host.Http.BaseAddress!, path);

    /// <summary>
    /// Signs in from scratch. A new browser carries the provider "user" cookie for the email,
    /// follows the app's login flow to its end, and then asks for /api/auth/token through
    /// ProgramHost.TokenOfNewSessionAsync. It returns the browser, which now holds the session
    /// cookies, together with the token body as JSON.
    /// </summary>
    private async Task<(Browser Browser, JsonElement Token)> SignInAsync(string email)
    {
        var browser = new Browser(email);
        await browser.FollowAsync(App("/api/auth/entra/login"));
        using var token = await ProgramHost.TokenOfNewSessionAsync(() => browser.GetAsync(App("/api/auth/token")));
        return (browser, await token.Content.ReadFromJsonAsync<JsonElement>());
    }
    [Fact]
    public async Task First_user_of_a_domain_is_admin_later_ones_pending_members_and_a_returning_user_keeps_them()
    {
        var (browser, a) = await SignInAsync("a@one.example");
        // The first user seen for one.example is active, signed in through entra, and takes the
        // email as its custom name. The debug endpoint below also shows this user as admin of the
        // domain.
        Assert.Equal(("entra", "active", "a@one.example"), (a.GetProperty("authType").GetString(), a.GetProperty("status").GetString(), a.GetProperty("customname").GetString()));
        using var me = await browser.GetAsync(App("/api/auth/entra/debug/me"));
        var user = (await me.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("entraUser");
        Assert.Equal(("admin", "one.example"), (user.GetProperty("role").GetString(), user.GetProperty("domain").GetString()));
        // The [Authorize] callback route takes the signed-in user.
        using var callback = await browser.GetAsync(App("/api/auth/entra/callback"));
        Assert.Equal(HttpStatusCode.Redirect, callback.StatusCode);

        // b is the second user of one.example, so it stays pending. c is the first of two.example
        // and is active, because domains are counted separately. b signing in again keeps pending,
        // and the app logs it as a returning user.
        var (_, b) = await SignInAsync("b@one.example");
        Assert.Equal("pending", b.GetProperty("status").GetString());
        var (_, c) = await SignInAsync("c@two.example");
        Assert.Equal("active", c.GetProperty("status").GetString());
        var (_, again) = await SignInAsync("b@one.example");
        Assert.Equal("pending", again.GetProperty("status").GetString());
        Assert.Contains("[EntraAuth] Returning user 'b@one.example' (status: pending)", _host.Log);
    }

    [Fact]
    public async Task Sign_out_removes_the_session_and_lands_on_signed_out()
    {
        var (browser, token) = await SignInAsync("a@one.example");
        string session = token.GetProperty("session_id").GetString()!;

        // Following the sign-out flow must end on the app's root path.
        Assert.EndsWith("/", (await browser.FollowAsync(App("/api/auth/entra/signout"))).AbsolutePath);
        await _host.WaitForAsync(() => _host.Log.Contains("[EntraAuth] User signed out from Entra ID"), "the signed-out page");
        // The old session cookie, sent again, no longer opens a session.
        var request = new HttpRequestMessage(HttpMethod.Get, "/api/auth/token") { Headers = { { "Cookie", $"AuthSession={session}" } } };
        // This gives the app half a second after the signed-out log line before the old session is
        // tried.
        await Task.Delay(500);
        Assert.Equal(HttpStatusCode.Unauthorized, (await new HttpClient { BaseAddress = _host.Http.BaseAddress }.SendAsync(request)).StatusCode);
    }
}
