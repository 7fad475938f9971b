/*
 * Holds a stored report's id and document, with PDF bytes excluded from JSON.
 */
using System.Text.Json.Serialization;

namespace Shared.Database;

public sealed class FdcStoredReport
{
    public long Id { get; set; }
    public FdcTestReportDocument Document { get; set; } = new();

    [JsonIgnore]
    public byte[] PdfBytes { get; set; } = [];
}
