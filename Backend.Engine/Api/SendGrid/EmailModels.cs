namespace Backend.Engine.Api.SendGrid
{

    /// <summary>
    /// Email request with subject, recipients, and message body
    /// </summary>
    public class EmailRequest
    {
        /// <summary>
        /// Email subject
        /// </summary>
        public string Title { get; set; } = string.Empty;

        /// <summary>
        /// Plain text or HTML message body
        /// </summary>
        public string Description { get; set; } = string.Empty;

        /// <summary>
        /// Report type (e.g., "one-time", "scheduled")
        /// </summary>
        public string ReportType { get; set; } = "scheduled";

        /// <summary>
        /// List of recipients
        /// </summary>
        public List<Recipient> Recipients { get; set; } = new();

        /// <summary>
        /// Optional attachments (e.g., generated report)
        /// </summary>
        public List<EmailAttachment> Attachments { get; set; } = new();

        /// <summary>
        /// Frequency for scheduled reports (daily, weekly, monthly)
        /// </summary>
        public string? Frequency { get; set; }

        /// <summary>
        /// Start date for scheduled reports (ISO string)
        /// </summary>
        public string? StartDate { get; set; }

        /// <summary>
        /// If true, PDF generation is skipped and a dummy test attachment is sent
        /// </summary>
        public bool UseTestAttachment { get; set; }
    }

    /// <summary>
    /// Email attachment
    /// </summary>
    public class EmailAttachment
    {
        /// <summary>
        /// File name (e.g., "report.pdf")
        /// </summary>
        public string FileName { get; set; } = string.Empty;

        /// <summary>
        /// File content as byte array
        /// </summary>
        public byte[] Content { get; set; } = Array.Empty<byte>();

        /// <summary>
        /// MIME type (e.g., "application/pdf")
        /// </summary>
        public string MimeType { get; set; } = "application/pdf";
    }

    /// <summary>
    /// Email recipient
    /// </summary>
    public class Recipient
    {
        /// <summary>
        /// Recipient name
        /// </summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// Recipient email address
        /// </summary>
        public string Email { get; set; } = string.Empty;
    }

    /// <summary>
    /// Result from email send operation
    /// </summary>
    public class EmailResult
    {
        /// <summary>
        /// Whether the email was sent successfully
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// Human-readable result message
        /// </summary>
        public string Message { get; set; } = string.Empty;
    }
}
