/*
 * Contracts for signing device certificates with a CA and for handing out device serial strings.
 */
using System.Security.Cryptography.X509Certificates;

namespace Backend.Engine.Platform.CertGen {
    public interface ICertificateSigner {
        X509Certificate2 CaCertificate { get; }
        X509Certificate2 Sign(CertificateRequest csr, string commonName, int validYears);
    }
    public interface ISerialGenerator {
        string Allocate();
    }
}
