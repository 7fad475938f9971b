/*
 * Builds the zone summary PDF with QuestPDF from the template's Data, which holds lists of zones,
 * devices and test results. ComposeDocument sets up an A4 page and hands the body to
 * ComposeContent. ComposeContent draws a row of three count boxes, then a titled table for each
 * list that has entries. Status, health and result values arrive as code strings such as "1" or
 * "2". The Map helpers turn known codes into labels for the table cells, and the summary counts
 * treat "1" or a matching word as the healthy state.
 */
using System.Linq;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace Backend.Engine.Platform.Cloud.Reports.Templates;

/// <summary>
/// Zone summary report - overview of zones, devices and recent test results
/// </summary>
public class ZoneSummaryTemplate : BaseReportTemplate
{
    /// <summary>
    /// Fixed identifier for this template, returned through the TemplateType property it overrides.
    /// </summary>
    public override string TemplateType => "zone_summary";

    protected override void ComposeDocument(IDocumentContainer container)
    {
        container.Page(page =>
        {
            page.Size(PageSizes.A4);
            page.Margin(2, Unit.Centimetre);
            page.DefaultTextStyle(x => x.FontSize(10));

            // In QuestPDF the header and footer repeat on every page, while the content can flow
            // onto later pages when the tables are long.
            page.Header().Element(ComposeHeader);
            page.Content().Element(ComposeContent);
            page.Footer().Element(ComposeFooter);
        });
    }

    private void ComposeContent(IContainer container)
    {
        // Each section below appears only when its list is non-null and has entries: a null list
        // makes `?.Count > 0` compare null with 0, which is false. The summary boxes always render
        // and show zeros when there is no data.
        container.PaddingVertical(10).Column(column =>
        {
            // Summary section
            ComposeSummarySection(column);

            // Zone details
            if (Data.Zones?.Count > 0)
            {
                column.Item().Element(c => ComposeSectionTitle(c, "Zone Status"));
                column.Item().Element(ComposeZoneTable);
            }

            // Device details
            if (Data.Devices?.Count > 0)
            {
                column.Item().Element(c => ComposeSectionTitle(c, "Device Status"));
                column.Item().Element(ComposeDeviceTable);
            }

            // Recent test results
            if (Data.TestResults?.Count > 0)
            {
                column.Item().Element(c => ComposeSectionTitle(c, "Recent Test Results"));
                column.Item().Element(ComposeTestResultsTable);
            }
        });
    }

    private void ComposeSummarySection(ColumnDescriptor column)
    {
        var totalZones = Data.Zones?.Count ?? 0;
        // A zone counts as OK when its status is "1" or "ok" in any casing, and every other zone
        // counts as an alarm, including unknown codes. For example, the statuses "1", "OK" and "2"
        // give 2 OK zones and 1 alarm zone.
        var zonesOk = Data.Zones?.Count(z => z.Status == "1" || z.Status.ToLower() == "ok") ?? 0;
        var zonesAlarm = totalZones - zonesOk;

        var totalDevices = Data.Devices?.Count ?? 0;
        // Same rule as for zones: "1" or "online" in any casing counts as online, and everything
        // else counts as offline.
        var devicesOnline = Data.Devices?.Count(d => d.Health == "1" || d.Health.ToLower() == "online") ?? 0;
        var devicesOffline = totalDevices - devicesOnline;

        column.Item().Row(row =>
        {
            row.RelativeItem().Border(1).BorderColor(Colors.Grey.Lighten2).Padding(10).Column(c =>
            {
                c.Item().Text("Zones").Bold().FontSize(11);
                c.Item().Text($"Total: {totalZones}").FontSize(10);
                c.Item().Text($"OK: {zonesOk}").FontSize(10).FontColor(Colors.Green.Darken1);
                // The red alarm line is left out when every zone is OK, so the box shows only
                // Total and OK.
                if (zonesAlarm > 0)
                    c.Item().Text($"Alarm: {zonesAlarm}").FontSize(10).FontColor(Colors.Red.Darken1);
            });

            // A fixed 10-point gap between boxes, so the three boxes share the remaining width
            // equally.
            row.ConstantItem(10);

            row.RelativeItem().Border(1).BorderColor(Colors.Grey.Lighten2).Padding(10).Column(c =>
            {
                c.Item().Text("Devices").Bold().FontSize(11);
                c.Item().Text($"Total: {totalDevices}").FontSize(10);
                c.Item().Text($"Online: {devicesOnline}").FontSize(10).FontColor(Colors.Green.Darken1);
                if (devicesOffline > 0)
                    c.Item().Text($"Offline: {devicesOffline}").FontSize(10).FontColor(Colors.Red.Darken1);
            });

            row.ConstantItem(10);

            row.RelativeItem().Border(1).BorderColor(Colors.Grey.Lighten2).Padding(10).Column(c =>
            {
                c.Item().Text("Tests").Bold().FontSize(11);
                var testCount = Data.TestResults?.Count ?? 0;
                // The counts cover every test result, while the table further down lists only the
                // newest 20, so "Recent" can be larger than the number of rows shown. The box
                // shows no line for failures.
                var testsOk = Data.TestResults?.Count(t => t.Result == "1" || t.Result.ToLower() == "ok") ?? 0;
                c.Item().Text($"Recent: {testCount}").FontSize(10);
                c.Item().Text($"Passed: {testsOk}").FontSize(10).FontColor(Colors.Green.Darken1);
            });
        });

        // An empty item with bottom padding, which adds space between the summary row and the
        // first section title.
        column.Item().PaddingBottom(10);
    }

    private void ComposeZoneTable(IContainer container)
    {
        container.Table(table =>
        {
            table.ColumnsDefinition(columns =>
            {
                // Constant columns are fixed widths in points, and relative columns split the
                // remaining width in the ratio 2:1:1:1.
                columns.ConstantColumn(60);  // Zone ID
                columns.RelativeColumn(2);   // Name
                columns.RelativeColumn(1);   // Status
                columns.RelativeColumn(1);   // Mode
                columns.RelativeColumn(1);   // Last Test
                columns.ConstantColumn(60);  // Devices
            });

            table.Header(header =>
            {
                header.Cell().Element(c => StyleTableHeader(c, "Zone"));
                header.Cell().Element(c => StyleTableHeader(c, "Name"));
                header.Cell().Element(c => StyleTableHeader(c, "Status"));
                header.Cell().Element(c => StyleTableHeader(c, "Mode"));
                header.Cell().Element(c => StyleTableHeader(c, "Last Test"));
                header.Cell().Element(c => StyleTableHeader(c, "Devices"));
            });

            if (Data.Zones != null)
            {
                foreach (var zone in Data.Zones)
                {
                    // QuestPDF places cells left to right and wraps them by the column count, so
                    // each zone must add exactly six cells in header order or the later rows will
                    // shift out of line.
                    table.Cell().Element(c => StyleTableCell(c, zone.Id));
                    table.Cell().Element(c => StyleTableCell(c, zone.Name));
                    table.Cell().Element(c => StyleStatusCell(c, MapZoneStatus(zone.Status)));
                    table.Cell().Element(c => StyleTableCell(c, zone.Mode));
                    // A zone that has never been tested has a null LastTest and shows "Never".
                    // Otherwise only the date is shown, with no time.
                    table.Cell().Element(c => StyleTableCell(c, zone.LastTest?.ToString("yyyy-MM-dd") ?? "Never"));
                    table.Cell().Element(c => StyleTableCell(c, zone.DeviceCount.ToString()));
                }
            }
        });
    }

    private void ComposeDeviceTable(IContainer container)
    {
        container.Table(table =>
        {
            table.ColumnsDefinition(columns =>
            {
                columns.ConstantColumn(80);  // Device ID
                columns.RelativeColumn(2);   // Name
                columns.RelativeColumn(1);   // Zone
                columns.RelativeColumn(1);   // Health
                columns.RelativeColumn(1);   // Location
            });

            table.Header(header =>
            {
                header.Cell().Element(c => StyleTableHeader(c, "Device"));
                header.Cell().Element(c => StyleTableHeader(c, "Name"));
                header.Cell().Element(c => StyleTableHeader(c, "Zone"));
                header.Cell().Element(c => StyleTableHeader(c, "Health"));
                header.Cell().Element(c => StyleTableHeader(c, "Location"));
            });

            if (Data.Devices != null)
            {
                foreach (var device in Data.Devices)
                {
                    table.Cell().Element(c => StyleTableCell(c, device.Id));
                    table.Cell().Element(c => StyleTableCell(c, device.Name));
                    table.Cell().Element(c => StyleTableCell(c, device.Zone));
                    // Health goes through MapDeviceHealth, so "2" shows as "Offline". A text value
                    // such as "online" is shown as it stands.
                    table.Cell().Element(c => StyleStatusCell(c, MapDeviceHealth(device.Health)));
                    table.Cell().Element(c => StyleTableCell(c, device.Location));
                }
            }
        });
    }

    private void ComposeTestResultsTable(IContainer container)
    {
        container.Table(table =>
        {
            table.ColumnsDefinition(columns =>
            {
                columns.RelativeColumn(1);   // Zone
                columns.RelativeColumn(1);   // Test Date
                columns.RelativeColumn(1);   // Result
            });

            table.Header(header =>
            {
                header.Cell().Element(c => StyleTableHeader(c, "Zone"));
                header.Cell().Element(c => StyleTableHeader(c, "Test Date"));
                header.Cell().Element(c => StyleTableHeader(c, "Result"));
            });

            if (Data.TestResults != null)
            {
                // Results are sorted newest first and capped at 20 rows, so older tests are left
                // out of the table but still counted in the summary.
                foreach (var test in Data.TestResults.OrderByDescending(t => t.TestDate).Take(20))
                {
                    table.Cell().Element(c => StyleTableCell(c, test.ZoneName));
                    table.Cell().Element(c => StyleTableCell(c, test.TestDate.ToString("yyyy-MM-dd HH:mm")));
                    table.Cell().Element(c => StyleStatusCell(c, MapTestResult(test.Result)));
                }
            }
        });
    }

    /// <summary>
    /// Known codes become labels, and any other value is shown unchanged. So a status of "ok" is
    /// counted as OK in the summary but appears as "ok" in the table, not "OK".
    /// </summary>
    private static string MapZoneStatus(string status) => status switch
    {
        "1" => "OK",
        "2" => "Alarm (Sensor)",
        "3" => "Alarm (Damper)",
        "4" => "Alarm (Both)",
        _ => status
    };

    private static string MapDeviceHealth(string health) => health switch
    {
        "1" => "Online",
        "2" => "Offline",
        "3" => "Error",
        _ => health
    };

    /// <summary>
    /// Only "1" and "4" have labels, so any other code, such as "2", appears as the raw string.
    /// </summary>
    private static string MapTestResult(string result) => result switch
    {
        "1" => "OK",
        "4" => "Error",
        _ => result
    };
}
