/*
 * Sends one email per recipient through the SendGrid API and reports the outcome as an EmailResult
 * instead of throwing. SendEmail first checks the configured key and the recipient count. It then
 * builds an EU-residency client and one personalization per recipient that fills a "-name-" token.
 * It adds optional test attachments read from disk, then caller-supplied attachments, and finally
 * maps the HTTP status to a result. The key and sender identity are fixed at construction and
 * shared by every call.
 */
using SendGrid;
using SendGrid.Helpers.Mail;

namespace Backend.Engine.Api.SendGrid;

public class SendGridService
{
    private readonly string _apiKey;
    private readonly string _fromEmail;
    private readonly string _fromName;

    public SendGridService()
    {
        // Read once here, so a key set after construction is never seen; an unset variable leaves
        // null, which SendEmail turns into a failure result on each call.
        _apiKey = Environment.GetEnvironmentVariable("SENDGRID_API_KEY")!;
        _fromEmail = "noreply@sender.example";
        _fromName = "Solranor";
    }

    /// <summary>
    /// Every outcome, including caught exceptions, comes back as an EmailResult, so callers must
    /// check Success rather than catch.
    /// </summary>
    public async Task<EmailResult> SendEmail(EmailRequest request)
    {
        if (string.IsNullOrEmpty(_apiKey))
        {
            return new EmailResult
            {
                Success = false,
                Message = "SendGrid API key not configured"
            };
        }

        // An empty list returns before any client is built or any request is sent.
        if (request.Recipients.Count == 0)
        {
            return new EmailResult
            {
                Success = false,
                Message = "No recipients selected"
            };
        }

        try
        {
            var options = new SendGridClientOptions
            {
                ApiKey = _apiKey
            };
            // Residency is set before the override below so that a SENDGRID_HOST value, when
            // present, replaces the regional host rather than being replaced by it.
            options.SetDataResidency("eu");
            options.Host = Environment.GetEnvironmentVariable("SENDGRID_HOST") ?? options.Host;

            var client = new SendGridClient(options);

            var from = new EmailAddress(_fromEmail, _fromName);

            var subject = request.Title;
            // The "-name-" token is literal text, not C# interpolation; SendGrid swaps it per
            // recipient using the matching substitution dictionary.
            var htmlContent = $"<strong>Hi -name-,</strong><p>{request.Description}</p>";

            var tos = request.Recipients
                .Select(r => new EmailAddress(r.Email, r.Name))
                .ToList();

            // Create substitutions for each recipient - must have exactly one per recipient
            var substitutionsList = new List<Dictionary<string, string>>();
            // Entries are added in the same order as tos, so index i of substitutions and subjects
            // belongs to recipient i; for recipients Ann and Bob, Ann's copy reads "Hi Ann,".
            foreach (var to in tos)
            {
                substitutionsList.Add(new Dictionary<string, string>
                {
                    { "-name-", to.Name }
                });
            }

            // Create subjects list (one per recipient, all using the same title)
            var subjects = tos.Select(_ => subject).ToList();
            var plainTextContent = $"Hi -name-,\n\n{request.Description}";

            // Each recipient gets its own personalization, so no one sees the other addresses.
            var msg = MailHelper.CreateMultipleEmailsToMultipleRecipients(
                from,
                tos,
                subjects,
                plainTextContent,
                htmlContent,
                substitutionsList
            );

            // Add test attachments for development testing
            if (request.UseTestAttachment)
            {
                // The first choice is relative to the running binary; the APP_PATH route below is
                // tried only when that directory is absent.
                var testFilesDir = Path.Combine(AppContext.BaseDirectory, "Engine", "Api", "SendGrid", "TestFiles");
                
                if (!Directory.Exists(testFilesDir))
                {
                    var appPath = Environment.GetEnvironmentVariable("APP_PATH") ?? "Apps/Cloud";
                    // With the default "Apps/Cloud", this yields
                    // "Apps/Cloud/../../Engine/Api/SendGrid/TestFiles", which GetFullPath resolves
                    // against the current working directory to
                    // "<cwd>/Engine/Api/SendGrid/TestFiles".
                    testFilesDir = Path.Combine(appPath, "..", "..", "Engine", "Api", "SendGrid", "TestFiles");
                    testFilesDir = Path.GetFullPath(testFilesDir);
                }
                
                Console.WriteLine($"[SendGrid] Looking for test files in: {testFilesDir}");
                Console.WriteLine($"[SendGrid] Directory exists: {Directory.Exists(testFilesDir)}");

                var pdfPath = Path.Combine(testFilesDir, "test_pdf_report.pdf");
                var testCsvPath = Path.Combine(testFilesDir, "test_pdf_report.csv");
                var testJsonPath = Path.Combine(testFilesDir, "test_pdf_report.json");
                var testXlsxPath = Path.Combine(testFilesDir, "test_pdf_report.xlsx");

                // Each test file is optional: a missing one is skipped without error, and the
                // attachment name need not match the file name on disk.
                if (File.Exists(pdfPath))
                {
                    var pdfBytes = await File.ReadAllBytesAsync(pdfPath);
                    msg.AddAttachment("test_pdf_report.pdf", Convert.ToBase64String(pdfBytes), "application/pdf");
                    Console.WriteLine($"[SendGrid] PDF test attachment added");
                }

                if (File.Exists(testCsvPath))
                {
                    var csvBytes = await File.ReadAllBytesAsync(testCsvPath);
                    msg.AddAttachment("test_csv_report.csv", Convert.ToBase64String(csvBytes), "text/csv");
                    Console.WriteLine($"[SendGrid] CSV test attachment added");
                }

                if (File.Exists(testJsonPath))
                {
                    var jsonBytes = await File.ReadAllBytesAsync(testJsonPath);
                    msg.AddAttachment("test_json_report.json", Convert.ToBase64String(jsonBytes), "application/json");
                    Console.WriteLine($"[SendGrid] JSON test attachment added");
                }

                if (File.Exists(testXlsxPath))
                {
                    var xlsxBytes = await File.ReadAllBytesAsync(testXlsxPath);
                    msg.AddAttachment("test_xlsx_report.xlsx", Convert.ToBase64String(xlsxBytes), "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
                    Console.WriteLine($"[SendGrid] XLSX test attachment added");
                }
            }

            // Content bytes are Base64-encoded because SendGrid takes attachment data as text.
            foreach (var attachment in request.Attachments)
            {
                msg.AddAttachment(attachment.FileName, Convert.ToBase64String(attachment.Content), attachment.MimeType);
            }

            // A non-success status does not throw here; only transport or serialization errors
            // reach the catch block.
            var response = await client.SendEmailAsync(msg);

            if (response.IsSuccessStatusCode)
            {
                Console.WriteLine("[SendGrid] Email sent successfully!");
                return new EmailResult
                {
                    Success = true,
                    Message = $"Email sent to {tos.Count} recipient(s)"
                };
            }
            else
            {
                // The body is read only for the log; the returned message carries just the status
                // code.
                var body = await response.Body.ReadAsStringAsync();
                Console.WriteLine($"[SendGrid] Failed to send email. Status Code: {response.StatusCode}");
                Console.WriteLine($"[SendGrid] Response Body: {body}");
                return new EmailResult
                {
                    Success = false,
                    Message = $"Failed to send email: {response.StatusCode}"
                };
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[SendGrid] Exception: {ex.Message}");
            return new EmailResult
            {
                Success = false,
                Message = $"Error sending email: {ex.Message}"
            };
        }
    }
}
