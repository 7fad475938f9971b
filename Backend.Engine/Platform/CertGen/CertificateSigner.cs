/*
 * Issues X.509 certificates for devices from a certificate signing request, signed by an RSA CA
 * whose certificate and private key are kept as PEM files. The CA is loaded or generated only when
 * first needed, through a Lazy that both CaCertificate and Sign read, so constructing the signer
 * touches no files. Sign takes only the public key from the request and sets the subject,
 * extensions, serial and validity itself.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Backend.Engine.Platform.CertGen;

/// <summary>
/// Signs device certificates with the program's CA, kept as ca.crt and ca.key in the app folder and
/// made on first use where none is there yet.
/// </summary>
public sealed class CertificateSigner : ICertificateSigner
{
    private readonly string _certPath;
    private readonly string _keyPath;
    private readonly Lazy<X509Certificate2> _ca;

    public CertificateSigner(string appFolder)
    {
        _certPath = Path.Combine(appFolder, "ca.crt");
        _keyPath = Path.Combine(appFolder, "ca.key");
        // Lazy's default mode is thread-safe, so concurrent first calls load or create the CA only
        // once.
        _ca = new Lazy<X509Certificate2>(LoadOrCreateCa);
    }

    public X509Certificate2 CaCertificate => _ca.Value;

    public X509Certificate2 Sign(CertificateRequest csr, string commonName, int validYears)
    {
        var ca = _ca.Value;
        // Only the request's public key is used; the subject comes from commonName, not from the
        // request.
        var request = new CertificateRequest(
            new X500DistinguishedName($"CN={commonName}"), csr.PublicKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(csr.PublicKey, false));
        request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(ca, true, false));

        // Sixteen random bytes with the top bit cleared, so that the serial reads as a positive
        // DER integer; for example, a first byte of 0xC3 becomes 0x43.
        byte[] serial = RandomNumberGenerator.GetBytes(16);
        serial[0] &= 0x7F;
        using var caKey = ca.GetRSAPrivateKey()!;
        // Validity starts five minutes back, so a device whose clock runs slightly behind accepts
        // the certificate at once; validYears is added to the same instant.
        var now = DateTimeOffset.UtcNow;
        return request.Create(ca.SubjectName, X509SignatureGenerator.CreateForRSA(caKey, RSASignaturePadding.Pkcs1),
            now.AddMinutes(-5), now.AddYears(validYears), serial);
    }

    private X509Certificate2 LoadOrCreateCa()
    {
        // Both files must exist; if only one does, a new CA is made and both files are
        // overwritten.
        if (File.Exists(_certPath) && File.Exists(_keyPath))
            return X509Certificate2.CreateFromPemFile(_certPath, _keyPath);

        using var key = RSA.Create(3072);
        var request = new CertificateRequest("CN=Backend Engine Device CA", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
        using var ca = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddYears(30));

        File.WriteAllText(_certPath, ca.ExportCertificatePem());
        File.WriteAllText(_keyPath, key.ExportPkcs8PrivateKeyPem());
        Console.WriteLine($"[CertGen] New CA written to {_certPath}.");
        // Reloaded from the files because key and ca are disposed when the method returns; the
        // reloaded certificate holds its own private key.
        return X509Certificate2.CreateFromPemFile(_certPath, _keyPath);
    }
}
