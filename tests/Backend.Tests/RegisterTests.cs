/*
 * Calls POST /register on the FireDamperCentral app with a PEM certificate request and checks the
 * answer. It must carry a serial built from a running counter and today's local date, a
 * certificate for that serial, and the CA that signed it. Each test owns its host through await
 * using. The restart case shows that the counter and the CA are kept between runs.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Xunit;

namespace Backend.Tests;

/// <summary>
/// Job 10: POST /register answers a new serial and a certificate signed by the program's CA.
/// </summary>
public class RegisterTests
{
    /// <summary>
    /// Makes a fresh RSA key of the given size and returns a SHA-256, PKCS#1 signed request for
    /// CN=device as PEM. The key is disposed once the PEM is built.
    /// </summary>
    private static string Csr(int bits)
    {
        using var key = RSA.Create(bits);
        return new CertificateRequest("CN=device", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).CreateSigningRequestPem();
    }

    private static async Task<JsonElement> RegisterAsync(ProgramHost host)
    {
        var response = await host.Http.PostAsJsonAsync("/register", new { csrPem = Csr(2048), model = "FDC", firmwareVersion = "1.0" });
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    [Fact]
    public async Task Register_signs_the_csr_with_the_ca_and_the_serial_goes_on_across_a_restart()
    {
        await using var host = await new ProgramHost("FireDamperCentral").StartAsync();
        var first = await RegisterAsync(host);
        string serial = first.GetProperty("serial").GetString()!;
        // A fresh host starts its counter at 000001, and the date part comes from the local clock.
        Assert.Equal($"FUN1500-000001-{DateTime.Now:yyyy-MM-dd}", serial);

        var ca = X509Certificate2.CreateFromPem(first.GetProperty("caPem").GetString());
        var cert = X509Certificate2.CreateFromPem(first.GetProperty("certificatePem").GetString());
        Assert.Equal($"CN={serial}", cert.Subject);
        // The chain trusts only the returned CA, with revocation checks off. Any build error is
        // joined into the assertion message.
        using var chain = new X509Chain();
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.CustomTrustStore.Add(ca);
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        Assert.True(chain.Build(cert), string.Join("; ", chain.ChainStatus.Select(s => s.StatusInformation)));

        await host.StopAsync();
        await host.StartAsync();
        // After the restart the counter goes on to 000002, and the CA PEM is unchanged.
        var second = await RegisterAsync(host);
        Assert.Equal($"FUN1500-000002-{DateTime.Now:yyyy-MM-dd}", second.GetProperty("serial").GetString());
        Assert.Equal(first.GetProperty("caPem").GetString(), second.GetProperty("caPem").GetString());
    }

    [Fact]
    public async Task Register_refuses_a_key_under_2048_bits()
    {
        await using var host = await new ProgramHost("FireDamperCentral").StartAsync();
        // Only csrPem is sent. A 1024-bit key must give 400 with the body "Key too weak".
        var response = await host.Http.PostAsJsonAsync("/register", new { csrPem = Csr(1024) });
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Equal("Key too weak", await response.Content.ReadAsStringAsync());
    }
}
