/*
 * Contract for templates that render report data into a byte document.
 */
namespace Backend.Engine.Platform.Cloud.Reports.Templates {
    public interface IReportTemplate {
        string TemplateType { get; }
        byte[] Generate(ReportData data);
    }
}
