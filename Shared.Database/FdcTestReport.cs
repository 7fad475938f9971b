namespace Shared.Database;

/// <summary>
/// A finished zone test as AppDb stores it beside its PDF.
/// </summary>
public class FdcTestReportDocument
{
    public string ZoneId { get; set; } = string.Empty;
    public string ZoneName { get; set; } = string.Empty;
    public bool Passed { get; set; }
    public DateTimeOffset StartedAt { get; set; }
    public DateTimeOffset CompletedAt { get; set; }
    public string TimeZoneId { get; set; } = string.Empty;
}

/// <summary>
/// One stored report in a list, without its PDF.
/// </summary>
public sealed class FdcTestReportSummary : FdcTestReportDocument
{
    public long Id { get; set; }
}
