using System.Collections.Generic;

namespace Backend.Engine.Platform.Cloud.Reports;

/// <summary>
/// Defaults: weekly at 08:00, repeating every one week, with no Days entries.
/// </summary>
public class ReportSchedule
{
    public string Frequency { get; set; } = "weekly";
    public int Hours { get; set; } = 8;
    public int Minutes { get; set; } = 0;
    public int Weeks { get; set; } = 1;
    public List<int> Days { get; set; } = new List<int>();
}

/// <summary>
/// Defaults: all zones, devices and test results, and seven days of history.
/// </summary>
public class ReportDataConfig
{
    public List<string> Zones { get; set; } = new List<string> { "all" };
    public bool IncludeDevices { get; set; } = true;
    public bool IncludeTestResults { get; set; } = true;
    public int HistoryDays { get; set; } = 7;
    public List<string> ReportSections { get; set; } = new List<string> { "summary", "zones", "devices" };
}
