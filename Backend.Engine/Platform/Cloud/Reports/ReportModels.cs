/*
 * Plain data types used for report scheduling, choosing which data a report covers, the drawn
 * report contents, and an instant-send request. None holds logic beyond its default values and the
 * recipient setter that turns null into an empty list.
 */
using System.Collections.Generic;

namespace Backend.Engine.Platform.Cloud.Reports;

/// <summary>
/// Defaults describe a weekly run at 8:00 with no entries in Days.
/// </summary>
public class ReportSchedule
{
    public string Frequency { get; set; } = "weekly";
    public int Hours { get; set; } = 8;
    public int Minutes { get; set; } = 0;
    public int Weeks { get; set; } = 1;
    /// <summary>
    /// Starts as an empty list, not null, so readers can enumerate it without a null check.
    /// </summary>
    public List<int> Days { get; set; } = new List<int>();
}

public class ReportDataConfig
{
    /// <summary>
    /// Starts as a one-entry list holding "all" rather than an empty list.
    /// </summary>
    public List<string> Zones { get; set; } = new List<string> { "all" };
    public bool IncludeDevices { get; set; } = true;
    public bool IncludeTestResults { get; set; } = true;
    public int HistoryDays { get; set; } = 7;
    /// <summary>
    /// Defaults to three section names.
    /// </summary>
    public List<string> ReportSections { get; set; } = new List<string> { "summary", "zones", "devices" };
}

/// <summary>
/// What a template draws: the report's head, and each list only when it was fetched.
/// </summary>
public class ReportData
{
    public string ReportName { get; set; } = string.Empty;
    public string? Description { get; set; }
    public DateTime GeneratedAt { get; set; }
    public string? GeneratedBy { get; set; }
    public List<ZoneReportData>? Zones { get; set; }
    public List<DeviceReportData>? Devices { get; set; }
    public List<TestResultData>? TestResults { get; set; }
}

public class ZoneReportData
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string Mode { get; set; } = string.Empty;
    public DateTime? LastTest { get; set; }
    public int DeviceCount { get; set; }
}

public class DeviceReportData
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Zone { get; set; } = string.Empty;
    public string Health { get; set; } = string.Empty;
    public string Location { get; set; } = string.Empty;
}

public class TestResultData
{
    public string ZoneId { get; set; } = string.Empty;
    public string ZoneName { get; set; } = string.Empty;
    public DateTime TestDate { get; set; }
    public string Result { get; set; } = string.Empty;
}

/// <summary>
/// Reports/SendInstant payload.
/// </summary>
public class InstantReportRequest
{
    public string Title { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    /// <summary>
    /// Assigning null stores a new empty list, so Recipients is never null after construction or
    /// assignment.
    /// </summary>
    public List<Backend.Engine.Api.SendGrid.Recipient> Recipients { get; set => field = value ?? new(); } = new();
}
