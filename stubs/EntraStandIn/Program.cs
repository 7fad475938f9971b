// Stand-in for Entra ID, the sign-in service the Cloud app uses through Microsoft.Identity.Web: a plain
// local OpenID Connect provider over HTTPS, written from what that sign-in asks of it. It serves the
// discovery document and signing key of any tenant, an authorize endpoint that signs in the user it
// is told to (the login_hint parameter or its "user" cookie, else a form asks for the e-mail) and
// answers with a code on a redirect to the app, a token endpoint that trades the code (PKCE checked)
// for an RS256 ID token, and a logout endpoint that leads back to the app. It checks no password.
//
//     dotnet EntraStandIn.dll PORT FOLDER
//
// FOLDER keeps its TLS certificate (standin.pfx) and, for the app to trust, standin.crt.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

int port = int.Parse(args[0]);
string folder = Directory.CreateDirectory(args[1]).FullName;
var tls = LoadOrCreateCertificate(folder);
var signingKey = RSA.Create(2048);
string keyId = Convert.ToHexString(SHA256.HashData(signingKey.ExportRSAPublicKey()))[..16];
var codes = new ConcurrentDictionary<string, (string ClientId, string RedirectUri, string? Nonce, string? Challenge, string User)>();

var builder = WebApplication.CreateBuilder();
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, o => o.UseHttps(tls)));
var app = builder.Build();

string Base(HttpContext c) => $"https://{c.Request.Host}";
string Issuer(HttpContext c, string tenant) => $"{Base(c)}/{tenant}/v2.0";

app.MapGet("/{tenant}/v2.0/.well-known/openid-configuration", (HttpContext c, string tenant) => Results.Json(new Dictionary<string, object>
{
    ["issuer"] = Issuer(c, tenant),
    ["authorization_endpoint"] = $"{Base(c)}/{tenant}/oauth2/v2.0/authorize",
    ["token_endpoint"] = $"{Base(c)}/{tenant}/oauth2/v2.0/token",
    ["end_session_endpoint"] = $"{Base(c)}/{tenant}/oauth2/v2.0/logout",
    ["jwks_uri"] = $"{Base(c)}/{tenant}/discovery/v2.0/keys",
    ["response_types_supported"] = new[] { "code" },
    ["subject_types_supported"] = new[] { "pairwise" },
    ["id_token_signing_alg_values_supported"] = new[] { "RS256" },
    ["code_challenge_methods_supported"] = new[] { "S256" }
}));

app.MapGet("/{tenant}/discovery/v2.0/keys", () =>
{
    var p = signingKey.ExportParameters(false);
    return Results.Json(new { keys = new[] { new { kty = "RSA", use = "sig", kid = keyId, n = Base64Url(p.Modulus!), e = Base64Url(p.Exponent!) } } });
});

app.MapGet("/{tenant}/oauth2/v2.0/authorize", (HttpContext c) =>
{
    var q = c.Request.Query;
    // Any user named by login_hint or the cookie is signed in, and redirect_uri is accepted as
    // given; Entra ID rejects a redirect URI that is not registered for the app.
    string? user = q["login_hint"].FirstOrDefault() ?? c.Request.Cookies["user"];
    if (string.IsNullOrEmpty(q["client_id"]) || string.IsNullOrEmpty(q["redirect_uri"]))
        return Results.BadRequest("client_id and redirect_uri are required");
    if (string.IsNullOrEmpty(user) || !user.Contains('@'))
    {
        var hidden = string.Concat(q.Where(p => p.Key != "login_hint").Select(p =>
            $"<input type=\"hidden\" name=\"{WebUtility.HtmlEncode(p.Key)}\" value=\"{WebUtility.HtmlEncode(p.Value)}\">"));
        return Results.Content($"<!DOCTYPE html><title>Sign in (stand-in)</title><form method=\"get\">{hidden}" +
            "<label>E-mail <input name=\"login_hint\" type=\"email\"></label> <button>Sign in</button></form>", "text/html");
    }
    string code = Base64Url(RandomNumberGenerator.GetBytes(32));
    codes[code] = (q["client_id"]!, q["redirect_uri"]!, q["nonce"], q["code_challenge"], user);
    Console.WriteLine($"[EntraStandIn] {user} signed in for {q["client_id"]}");
    return Results.Redirect($"{q["redirect_uri"]}?code={code}&state={Uri.EscapeDataString(q["state"].ToString())}");
});

app.MapPost("/{tenant}/oauth2/v2.0/token", async (HttpContext c, string tenant) =>
{
    var f = await c.Request.ReadFormAsync();
    // Each code can be used once, but codes here never expire, unlike Entra ID codes, which are
    // short-lived.
    if (f["grant_type"] != "authorization_code" || !codes.TryRemove(f["code"].ToString(), out var grant)
        || grant.RedirectUri != f["redirect_uri"] || grant.ClientId != f["client_id"]
        || (grant.Challenge is not null && grant.Challenge != Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(f["code_verifier"].ToString())))))
        return Results.Json(new { error = "invalid_grant" }, statusCode: 400);

    long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    // sub and oid are the same hash of the lowercased e-mail, so a user has one id in every app
    // and tenant; in Entra ID, oid is the object id and sub differs per app.
    string subject = Base64Url(SHA256.HashData(Encoding.UTF8.GetBytes(grant.User.ToLowerInvariant())))[..22];
    var claims = new Dictionary<string, object?>
    {
        ["iss"] = Issuer(c, tenant), ["aud"] = grant.ClientId, ["iat"] = now, ["nbf"] = now, ["exp"] = now + 3600,
        ["sub"] = subject, ["oid"] = subject, ["tid"] = tenant, ["nonce"] = grant.Nonce,
        ["preferred_username"] = grant.User, ["email"] = grant.User, ["name"] = grant.User.Split('@')[0], ["ver"] = "2.0"
    };
    string idToken = Jwt(claims);
    // The ID token is returned as the access token too, whereas Entra ID issues a separate access
    // token.
    return Results.Json(new { token_type = "Bearer", id_token = idToken, access_token = idToken, expires_in = 3600, scope = "openid profile" });
});

app.MapGet("/{tenant}/oauth2/v2.0/logout", (HttpContext c) =>
{
    string? back = c.Request.Query["post_logout_redirect_uri"];
    if (string.IsNullOrEmpty(back))
        return Results.Content("Signed out.", "text/plain");
    string? state = c.Request.Query["state"];
    return Results.Redirect(state is null ? back : $"{back}?state={Uri.EscapeDataString(state)}");
});

Console.WriteLine($"[EntraStandIn] https://127.0.0.1:{port}/, certificate {Path.Combine(folder, "standin.crt")}");
app.Run();

string Jwt(Dictionary<string, object?> claims)
{
    string header = Base64Url(JsonSerializer.SerializeToUtf8Bytes(new { alg = "RS256", typ = "JWT", kid = keyId }));
    string body = Base64Url(JsonSerializer.SerializeToUtf8Bytes(claims.Where(p => p.Value is not null).ToDictionary()));
    byte[] signature = signingKey.SignData(Encoding.ASCII.GetBytes($"{header}.{body}"), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    return $"{header}.{body}.{Base64Url(signature)}";
}

static string Base64Url(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

static X509Certificate2 LoadOrCreateCertificate(string folder)
{
    string pfx = Path.Combine(folder, "standin.pfx");
    if (!File.Exists(pfx))
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=Entra ID stand-in", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        names.AddDnsName("localhost");
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        using var cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
        File.WriteAllBytes(pfx, cert.Export(X509ContentType.Pfx));
        File.WriteAllText(Path.Combine(folder, "standin.crt"), cert.ExportCertificatePem());
    }
    return X509CertificateLoader.LoadPkcs12FromFile(pfx, null);
}
