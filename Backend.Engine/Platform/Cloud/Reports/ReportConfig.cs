/*
 * Holds one report definition as a plain settable entity: Name is required by data annotations,
 * and schedule, recipients and data settings are kept as text, defaulting to an empty object "{}"
 * or empty list "[]".
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Backend.Engine.Platform.Cloud.Reports;

public class ReportConfig
{
    public int Id { get; set; }
    
    [Required]
    public string Name { get; set; } = string.Empty;
    
    public string ReportType { get; set; } = "zone_summary";
    
    public string Schedule { get; set; } = "{}";
    
    public string Recipients { get; set; } = "[]";
    
    public string DataConfig { get; set; } = "{}";
    
    public bool Enabled { get; set; } = true;
    
    public DateTime CreatedAt { get; set; }
    
    public DateTime? LastRun { get; set; }
    
    public DateTime? NextRun { get; set; }
    
    public string? CreatedBy { get; set; }
}
