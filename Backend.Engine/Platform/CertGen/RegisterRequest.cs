/*
 * Request body for registration; the register endpoint reads only CsrPem.
 */
namespace Backend.Engine.Platform.CertGen;

public sealed class RegisterRequest
{
    public string CsrPem { get; init; } = "";

    public string Model { get; init; } = "";

    public string FirmwareVersion { get; init; } = "";
}
