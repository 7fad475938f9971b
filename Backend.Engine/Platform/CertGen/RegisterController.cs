/*
 * Handles POST requests to the register route. It parses a PEM certificate signing request,
 * checking its signature with SHA-256 and PKCS#1 padding, and rejects keys under 2048 bits. It
 * then takes a serial from the serial generator and has the signer issue a certificate. The
 * response returns that serial together with the issued certificate and the CA certificate, both
 * PEM-encoded.
 */
using Microsoft.AspNetCore.Mvc;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Backend.Engine.Platform.CertGen;

[ApiController]
[Route("register")]
public class RegisterController : ControllerBase
{
    private readonly ISerialGenerator _serials;
    private readonly ICertificateSigner _signer;
    private readonly Shared.Database.AppDb _db;

    public RegisterController(
        ISerialGenerator serials,
        ICertificateSigner signer,
        Shared.Database.AppDb db)
    {
        _serials = serials;
        _signer = signer;
        _db = db;
    }

    [HttpPost]
    public IActionResult Register(
        [FromBody] RegisterRequest request)
    {
        var csr =
            CertificateRequest.LoadSigningRequestPem(
                request.CsrPem,
                HashAlgorithmName.SHA256,
                CertificateRequestLoadOptions.Default,
                RSASignaturePadding.Pkcs1);

        // ---- key validation ----
        if (csr.PublicKey.Key.KeySize < 2048)
            return BadRequest("Key too weak");

        // The serial is allocated only after the key check passes, so rejected requests never call
        // Allocate.
        var serial = _serials.Allocate();

        var cert = _signer.Sign(
            csr,
            serial,
            10);

        return Ok(new RegisterResponse
        {
            Serial = serial,
            CertificatePem = Pem(cert),
            CaPem = Pem(_signer.CaCertificate)
        });
    }

    private static string Fingerprint(
        CertificateRequest csr)
    {
        var spki =
            csr.PublicKey.ExportSubjectPublicKeyInfo();

        return Convert.ToHexString(
            SHA256.HashData(spki));
    }

    /// <summary>
    /// Wraps the certificate's DER bytes in a PEM block labelled CERTIFICATE.
    /// </summary>
    private static string Pem(
        X509Certificate2 cert)
    {
        return new string(
            PemEncoding.Write(
                "CERTIFICATE".AsSpan(),
                cert.RawData));
    }
}
