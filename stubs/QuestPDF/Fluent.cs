/*
 * Fluent calls record the report as a tree of Layout elements. Each extension method puts one
 * element into the container it is called on and returns that element for chaining. Descriptors
 * gather child containers in call order for the column, row and table elements. Nothing is
 * measured or drawn until GeneratePdf hands the collected pages to PdfRenderer.
 */
using QuestPDF.Infrastructure;
using QuestPDF.Layout;

namespace QuestPDF.Fluent
{
    public class Document
    {
        private readonly List<PageDescriptor> _pages = new();
        private DocumentMetadata? _metadata;

        public static Document Create(Action<IDocumentContainer> handler)
        {
            var document = new Document();
            handler(new DocumentContainer(document._pages));
            return document;
        }

        public Document WithMetadata(DocumentMetadata metadata)
        {
            _metadata = metadata;
            return this;
        }

        public void GeneratePdf(Stream stream)
        {
            if (Settings.License is null)
                throw new InvalidOperationException("QuestPDF: set Settings.License before generating a document.");
            PdfRenderer.Render(_pages, stream, _metadata);
        }

        private sealed class DocumentContainer(List<PageDescriptor> pages) : IDocumentContainer
        {
            public void Page(Action<PageDescriptor> handler)
            {
                var page = new PageDescriptor();
                handler(page);
                pages.Add(page);
            }
        }
    }

    public class PageDescriptor
    {
        internal PageSize PageSize = Helpers.PageSizes.A4;
        internal float MarginPoints;
        internal TextStyle TextStyle = TextStyle.Default;
        internal readonly Container HeaderSlot = new(), ContentSlot = new(), FooterSlot = new();

        public void Size(PageSize size) => PageSize = size;

        public void Margin(float value, Unit unit = Unit.Point) => MarginPoints = value * unit switch
        {
            Unit.Centimetre => 72f / 2.54f,
            Unit.Millimetre => 72f / 25.4f,
            Unit.Inch => 72f,
            _ => 1f
        };

        public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => TextStyle = handler(TextStyle);

        public IContainer Header() => HeaderSlot;
        public IContainer Content() => ContentSlot;
        public IContainer Footer() => FooterSlot;
    }

    public static class TextStyleExtensions
    {
        public static TextStyle FontSize(this TextStyle style, float size) => style with { Size = size };
    }

    public class ColumnDescriptor
    {
        internal readonly List<Container> Items = new();

        public IContainer Item()
        {
            var item = new Container();
            Items.Add(item);
            return item;
        }
    }

    public class RowDescriptor
    {
        internal readonly List<(float Relative, float Constant, Container Item)> Items = new();

        public IContainer RelativeItem(float size = 1) => Add(size, 0);
        public IContainer ConstantItem(float size) => Add(0, size);

        private Container Add(float relative, float constant)
        {
            var item = new Container();
            Items.Add((relative, constant, item));
            return item;
        }
    }

    public class TableColumnsDefinitionDescriptor
    {
        internal readonly List<(float Relative, float Constant)> Columns = new();

        public void RelativeColumn(float size = 1) => Columns.Add((size, 0));
        public void ConstantColumn(float size) => Columns.Add((0, size));
    }

    public class TableCellDescriptor
    {
        internal readonly List<Container> Cells = new();

        public IContainer Cell()
        {
            var cell = new Container();
            Cells.Add(cell);
            return cell;
        }
    }

    public class TableDescriptor : TableCellDescriptor
    {
        internal readonly TableColumnsDefinitionDescriptor Definition = new();
        internal readonly TableCellDescriptor HeaderCells = new();

        public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) => handler(Definition);
        public void Header(Action<TableCellDescriptor> handler) => handler(HeaderCells);
    }

    public class TextSpanDescriptor
    {
        internal readonly TextSpan Span;

        internal TextSpanDescriptor(TextSpan span) => Span = span;

        public TextSpanDescriptor FontSize(float size) { Span.Size = size; return this; }
        public TextSpanDescriptor Bold() { Span.Bold = true; return this; }
        public TextSpanDescriptor FontColor(string color) { Span.Color = color; return this; }
    }

    public class TextDescriptor
    {
        internal readonly TextBlock Block = new();

        public TextSpanDescriptor Span(string text) => Add(new TextSpan { Text = text });
        public TextSpanDescriptor CurrentPageNumber() => Add(new TextSpan { PageNumber = true });
        public TextSpanDescriptor TotalPages() => Add(new TextSpan { TotalPages = true });

        private TextSpanDescriptor Add(TextSpan span)
        {
            Block.Spans.Add(span);
            return new TextSpanDescriptor(span);
        }
    }

    public class ImageDescriptor
    {
        private readonly ImageElement _image;

        internal ImageDescriptor(ImageElement image) => _image = image;

        /// <summary>
        /// The flag is only stored: ImageElement never reads it, so drawing scales the image the
        /// same way with or without this call, whereas in QuestPDF FitArea picks a different
        /// scaling mode from the default.
        /// </summary>
        public void FitArea() => _image.FitArea = true;
    }

    public static class ContainerExtensions
    {
        /// <summary>
        /// A second child given to the same container silently replaces the first in this stub,
        /// whereas QuestPDF throws when a single-child container is assigned another child.
        /// </summary>
        private static T Set<T>(IContainer container, T child) where T : Element
        {
            ((Container)container).Child = child;
            return child;
        }

        public static IContainer Element(this IContainer container, Action<IContainer> handler)
        {
            handler(container);
            return container;
        }

        public static void Column(this IContainer container, Action<ColumnDescriptor> handler)
        {
            var column = new ColumnDescriptor();
            handler(column);
            Set(container, new ColumnElement(column.Items));
        }

        public static void Row(this IContainer container, Action<RowDescriptor> handler)
        {
            var row = new RowDescriptor();
            handler(row);
            Set(container, new RowElement(row.Items));
        }

        public static void Table(this IContainer container, Action<TableDescriptor> handler)
        {
            var table = new TableDescriptor();
            handler(table);
            Set(container, new TableElement(table.Definition.Columns, table.HeaderCells.Cells, table.Cells));
        }

        public static TextSpanDescriptor Text(this IContainer container, string? text)
        {
            var descriptor = new TextDescriptor();
            var span = descriptor.Span(text ?? string.Empty);
            Set(container, descriptor.Block);
            return span;
        }

        public static void Text(this IContainer container, Action<TextDescriptor> handler)
        {
            var descriptor = new TextDescriptor();
            handler(descriptor);
            Set(container, descriptor.Block);
        }

        public static ImageDescriptor Image(this IContainer container, string path) =>
            new(Set(container, new ImageElement(path)));

        public static IContainer Padding(this IContainer c, float value) => Set(c, new PaddingElement(value, value, value, value));
        public static IContainer PaddingTop(this IContainer c, float value) => Set(c, new PaddingElement(0, value, 0, 0));
        public static IContainer PaddingBottom(this IContainer c, float value) => Set(c, new PaddingElement(0, 0, 0, value));
        public static IContainer PaddingVertical(this IContainer c, float value) => Set(c, new PaddingElement(0, value, 0, value));
        public static IContainer Border(this IContainer c, float width) => Set(c, new BorderElement(width, width));
        public static IContainer BorderBottom(this IContainer c, float width) => Set(c, new BorderElement(0, width));
        public static IContainer Background(this IContainer c, string color) => Set(c, new BackgroundElement(color));
        public static IContainer Height(this IContainer c, float height) => Set(c, new HeightElement(height));
        public static IContainer AlignLeft(this IContainer c) => Set(c, new AlignElement(0, null));
        public static IContainer AlignRight(this IContainer c) => Set(c, new AlignElement(1, null));
        public static IContainer AlignMiddle(this IContainer c) => Set(c, new AlignElement(null, 0.5f));

        /// <summary>Colours the border that the previous call drew.</summary>
        public static IContainer BorderColor(this IContainer c, string color)
        {
            if (c is BorderElement border) border.Color = color;
            return c;
        }
    }
}
