// Replacement for QuestPDF, which is not served here: only the types and members that the report
// templates call, written from those calls, laid out as a plain top-to-bottom flow and drawn into a
// real PDF with PDFsharp. Generation is refused while Settings.License is unset.
using QuestPDF.Infrastructure;

namespace QuestPDF
{
    public static class Settings
    {
        public static LicenseType? License { get; set; }
    }
}

namespace QuestPDF.Infrastructure
{
    public enum LicenseType { Community, Professional, Enterprise }

    public enum Unit { Point, Centimetre, Millimetre, Inch }

    public interface IContainer { }

    public interface IDocumentContainer
    {
        void Page(Action<Fluent.PageDescriptor> handler);
    }

    public interface IDocument
    {
        DocumentMetadata GetMetadata();
        DocumentSettings GetSettings();
        void Compose(IDocumentContainer container);
    }

    public class DocumentMetadata
    {
        public string? Title { get; set; }
        public string? Author { get; set; }
        public string? Creator { get; set; }
        public string? Producer { get; set; }
    }

    public class DocumentSettings
    {
        public static DocumentSettings Default => new();
    }

    public readonly record struct PageSize(float Width, float Height);

    public sealed record TextStyle(float Size = 12, bool IsBold = false, string Color = "#000000")
    {
        public static TextStyle Default { get; } = new();
    }
}

namespace QuestPDF.Helpers
{
    public static class PageSizes
    {
        public static PageSize A4 => new(595.4f, 842f);
    }

    public static class Colors
    {
        public static class Grey
        {
            public const string Lighten2 = "#EEEEEE", Medium = "#9E9E9E", Darken1 = "#757575", Darken2 = "#616161", Darken3 = "#424242";
        }

        public static class Blue { public const string Darken2 = "#1976D2"; }

        public static class Green { public const string Darken1 = "#43A047"; }

        public static class Red { public const string Darken1 = "#E53935"; }

        public static class Orange { public const string Darken1 = "#FB8C00"; }
    }
}
