/*
 * Registration result: the allocated serial, plus the issued and CA certificates as PEM text.
 */
namespace Backend.Engine.Platform.CertGen;

public sealed class RegisterResponse
{
    public string Serial { get; init; } = "";

    public string CertificatePem { get; init; } = "";

    public string CaPem { get; init; } = "";
}
