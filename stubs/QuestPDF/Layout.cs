/*
 * PdfRenderer works in two passes over every page descriptor. It first measures header and footer
 * and cuts the content into Blocks that fill each page from the top, so the total page count is
 * known. It then draws header, placed blocks and footer on each new PDF page, while Ctx carries
 * the graphics, the page's text style and the page numbers. Unlike QuestPDF, nothing checks that
 * content fits its space, so overflow is simply drawn.
 */
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace QuestPDF.Layout
{
    /// <summary>What drawing needs: the graphics, the page's default text style and the page numbers.</summary>
    public sealed class Ctx
    {
        internal XGraphics Gfx = null!;
        internal TextStyle Style = TextStyle.Default;
        internal int Page = 1, Pages = 1;
    }

    /// <summary>A slice of the content flow that is never split over two pages.</summary>
    internal sealed record Block(float Height, Action<Ctx, float> Draw, Block? Header = null);

    public abstract class Element
    {
        internal abstract float Measure(Ctx ctx, float width);
        internal abstract void Draw(Ctx ctx, float x, float y, float width, float height);
        internal virtual float NaturalWidth(Ctx ctx, float width) => width;

        internal virtual IEnumerable<Block> Split(Ctx ctx, float x, float width) => Whole(ctx, x, width);

        /// <summary>The element as one block that is never split.</summary>
        internal IEnumerable<Block> Whole(Ctx ctx, float x, float width)
        {
            float height = Measure(ctx, width);
            yield return new Block(height, (c, y) => Draw(c, x, y, width, height));
        }

        internal static XColor Color(string hex) => XColor.FromArgb(
            Convert.ToInt32(hex.Substring(1, 2), 16), Convert.ToInt32(hex.Substring(3, 2), 16), Convert.ToInt32(hex.Substring(5, 2), 16));
    }

    public class Container : Element, IContainer
    {
        internal Element? Child;

        internal override float Measure(Ctx ctx, float width) => Child?.Measure(ctx, width) ?? 0;
        internal override void Draw(Ctx ctx, float x, float y, float width, float height) => Child?.Draw(ctx, x, y, width, height);
        internal override float NaturalWidth(Ctx ctx, float width) => Child?.NaturalWidth(ctx, width) ?? 0;
        internal override IEnumerable<Block> Split(Ctx ctx, float x, float width) => Child?.Split(ctx, x, width) ?? [];
    }

    internal sealed class PaddingElement(float left, float top, float right, float bottom) : Container
    {
        internal override float Measure(Ctx ctx, float width) => top + bottom + base.Measure(ctx, width - left - right);
        internal override float NaturalWidth(Ctx ctx, float width) => left + right + base.NaturalWidth(ctx, width - left - right);

        internal override void Draw(Ctx ctx, float x, float y, float width, float height) =>
            base.Draw(ctx, x + left, y + top, width - left - right, height - top - bottom);

        internal override IEnumerable<Block> Split(Ctx ctx, float x, float width)
        {
            if (top > 0) yield return new Block(top, (_, _) => { });
            foreach (var block in base.Split(ctx, x + left, width - left - right)) yield return block;
            if (bottom > 0) yield return new Block(bottom, (_, _) => { });
        }
    }

    internal sealed class BorderElement(float all, float bottom) : Container
    {
        internal string Color = "#000000";

        /// <summary>
        /// A bordered area is one unsplittable block, so a border round long content never breaks
        /// across pages as it can in QuestPDF; BackgroundElement behaves the same way.
        /// </summary>
        internal override IEnumerable<Block> Split(Ctx ctx, float x, float width) => Whole(ctx, x, width);

        internal override void Draw(Ctx ctx, float x, float y, float width, float height)
        {
            base.Draw(ctx, x, y, width, height);
            if (all > 0) ctx.Gfx.DrawRectangle(new XPen(Color(Color), all), x, y, width, height);
            if (bottom > 0) ctx.Gfx.DrawLine(new XPen(Color(Color), bottom), x, y + height, x + width, y + height);
        }
    }

    internal sealed class BackgroundElement(string color) : Container
    {
        internal override IEnumerable<Block> Split(Ctx ctx, float x, float width) => Whole(ctx, x, width);

        internal override void Draw(Ctx ctx, float x, float y, float width, float height)
        {
            ctx.Gfx.DrawRectangle(new XSolidBrush(Color(color)), x, y, width, height);
            base.Draw(ctx, x, y, width, height);
        }
    }

    internal sealed class HeightElement(float height) : Container
    {
        internal override float Measure(Ctx ctx, float width) => height;
        internal override IEnumerable<Block> Split(Ctx ctx, float x, float width) => Whole(ctx, x, width);
    }

    /// <summary>Places its child by fractions of the free space: 0 left or top, 0.5 middle, 1 right.</summary>
    internal sealed class AlignElement(float? horizontal, float? vertical) : Container
    {
        internal override IEnumerable<Block> Split(Ctx ctx, float x, float width) => Whole(ctx, x, width);

        internal override void Draw(Ctx ctx, float x, float y, float width, float height)
        {
            float childWidth = horizontal is null ? width : Math.Min(width, base.NaturalWidth(ctx, width));
            float childHeight = vertical is null ? height : Math.Min(height, base.Measure(ctx, childWidth));
            base.Draw(ctx, x + (horizontal ?? 0) * (width - childWidth), y + (vertical ?? 0) * (height - childHeight), childWidth, childHeight);
        }
    }

    internal sealed class ColumnElement(List<Container> items) : Element
    {
        internal override float Measure(Ctx ctx, float width) => items.Sum(i => i.Measure(ctx, width));
        internal override float NaturalWidth(Ctx ctx, float width) => items.Count == 0 ? 0 : items.Max(i => i.NaturalWidth(ctx, width));
        internal override IEnumerable<Block> Split(Ctx ctx, float x, float width) => items.SelectMany(i => i.Split(ctx, x, width));

        internal override void Draw(Ctx ctx, float x, float y, float width, float height)
        {
            foreach (var item in items)
            {
                float h = item.Measure(ctx, width);
                item.Draw(ctx, x, y, width, h);
                y += h;
            }
        }
    }

    /// <summary>Side by side: constant widths first, the rest shared by the relative weights.</summary>
    internal class RowElement(List<(float Relative, float Constant, Container Item)> items) : Element
    {
        protected float[] Widths(float width)
        {
            float constant = items.Sum(i => i.Constant), relative = items.Sum(i => i.Relative);
            return items.Select(i => i.Constant > 0 ? i.Constant : (width - constant) * i.Relative / Math.Max(relative, 1e-6f)).ToArray();
        }

        internal override float Measure(Ctx ctx, float width)
        {
            var widths = Widths(width);
            return items.Select((i, n) => i.Item.Measure(ctx, widths[n])).DefaultIfEmpty(0).Max();
        }

        internal override void Draw(Ctx ctx, float x, float y, float width, float height)
        {
            var widths = Widths(width);
            for (int n = 0; n < items.Count; n++)
            {
                items[n].Item.Draw(ctx, x, y, widths[n], height);
                x += widths[n];
            }
        }
    }

    /// <summary>Cells fill the columns row by row; a page break falls between rows and repeats the header.</summary>
    internal sealed class TableElement(List<(float Relative, float Constant)> columns, List<Container> header, List<Container> cells) : Element
    {
        private IEnumerable<RowElement> Rows(List<Container> list) => list.Chunk(columns.Count)
            .Select(row => new RowElement(row.Select((cell, n) => (columns[n].Relative, columns[n].Constant, cell)).ToList()));

        internal override float Measure(Ctx ctx, float width) => Rows(header).Concat(Rows(cells)).Sum(r => r.Measure(ctx, width));

        internal override void Draw(Ctx ctx, float x, float y, float width, float height)
        {
            foreach (var block in Split(ctx, x, width))
            {
                block.Draw(ctx, y);
                y += block.Height;
            }
        }

        internal override IEnumerable<Block> Split(Ctx ctx, float x, float width)
        {
            Block? headerBlock = null;
            // With several header rows only the last one is kept in headerBlock, so a page break
            // repeats just that row, whereas QuestPDF repeats the whole table header on each page.
            foreach (var row in Rows(header))
            {
                float h = row.Measure(ctx, width);
                headerBlock = new Block(h, (c, y) => row.Draw(c, x, y, width, h));
                yield return headerBlock;
            }
            foreach (var row in Rows(cells))
            {
                float h = row.Measure(ctx, width);
                yield return new Block(h, (c, y) => row.Draw(c, x, y, width, h), headerBlock);
            }
        }
    }

    public sealed class TextSpan
    {
        internal string Text = string.Empty;
        internal bool PageNumber, TotalPages;
        internal float? Size;
        internal bool Bold;
        internal string? Color;
    }

    /// <summary>Spans wrapped into lines at spaces, each line as high as its largest font.</summary>
    public sealed class TextBlock : Element
    {
        internal readonly List<TextSpan> Spans = new();
        private static readonly Dictionary<(float, bool), XFont> Fonts = new();

        private static XFont Font(float size, bool bold)
        {
            lock (Fonts)
            {
                if (!Fonts.TryGetValue((size, bold), out var font))
                    Fonts[(size, bold)] = font = new XFont(DejaVuFontResolver.Family, size, bold ? XFontStyleEx.Bold : XFontStyleEx.Regular);
                return font;
            }
        }

        private List<(float Height, List<(string Text, XFont Font, string Color, float Width)> Pieces)> Lines(Ctx ctx, float width)
        {
            var lines = new List<(float Height, List<(string, XFont, string, float)> Pieces)>();
            var pieces = new List<(string, XFont, string, float)>();
            float used = 0, height = 0;
            foreach (var span in Spans)
            {
                var font = Font(span.Size ?? ctx.Style.Size, span.Bold || ctx.Style.IsBold);
                string color = span.Color ?? ctx.Style.Color;
                string text = span.PageNumber ? ctx.Page.ToString() : span.TotalPages ? ctx.Pages.ToString() : span.Text;
                height = Math.Max(height, (float)font.GetHeight());
                foreach (var word in System.Text.RegularExpressions.Regex.Split(text, @"(?<= )"))
                {
                    if (word.Length == 0) continue;
                    float w = (float)ctx.Gfx.MeasureString(word, font).Width;
                    if (used + w > width && pieces.Count > 0)
                    {
                        lines.Add((height, pieces));
                        pieces = new();
                        used = 0;
                        height = (float)font.GetHeight();
                    }
                    pieces.Add((word, font, color, w));
                    used += w;
                }
            }
            lines.Add((height, pieces));
            return lines;
        }

        internal override float Measure(Ctx ctx, float width) => Lines(ctx, width).Sum(l => l.Height);

        internal override float NaturalWidth(Ctx ctx, float width) =>
            Math.Min(width, Lines(ctx, float.MaxValue).Max(l => l.Pieces.Sum(p => p.Width)));

        internal override void Draw(Ctx ctx, float x, float y, float width, float height)
        {
            foreach (var (lineHeight, pieces) in Lines(ctx, width))
            {
                float left = x;
                foreach (var (text, font, color, w) in pieces)
                {
                    ctx.Gfx.DrawString(text, font, new XSolidBrush(Color(color)), left, y, XStringFormats.TopLeft);
                    left += w;
                }
                y += lineHeight;
            }
        }
    }

    public sealed class ImageElement(string path) : Element
    {
        internal bool FitArea;

        internal override float Measure(Ctx ctx, float width)
        {
            using var image = XImage.FromFile(path);
            return width * (float)(image.PointHeight / image.PointWidth);
        }

        internal override void Draw(Ctx ctx, float x, float y, float width, float height)
        {
            using var image = XImage.FromFile(path);
            double scale = Math.Min(width / image.PointWidth, height / image.PointHeight);
            ctx.Gfx.DrawImage(image, x, y, image.PointWidth * scale, image.PointHeight * scale);
        }
    }

    /// <summary>Fonts for PDFsharp on Linux: DejaVu Sans from the system's fonts-dejavu-core.</summary>
    internal sealed class DejaVuFontResolver : IFontResolver
    {
        internal const string Family = "DejaVu Sans";
        private const string Folder = "/usr/share/fonts/truetype/dejavu";

        public FontResolverInfo? ResolveTypeface(string familyName, bool isBold, bool isItalic) =>
            new(isBold ? "DejaVuSans-Bold" : "DejaVuSans");

        public byte[]? GetFont(string faceName) => File.ReadAllBytes(Path.Combine(Folder, faceName + ".ttf"));
    }

    internal static class PdfRenderer
    {
        static PdfRenderer()
        {
            if (GlobalFontSettings.FontResolver is null) GlobalFontSettings.FontResolver = new DejaVuFontResolver();
        }

        public static void Render(List<PageDescriptor> descriptors, Stream stream, DocumentMetadata? metadata = null)
        {
            using var document = new PdfDocument();
            // Producer from the metadata is not copied here, whereas QuestPDF writes it into the
            // PDF's document information.
            document.Info.Title = metadata?.Title ?? "";
            document.Info.Author = metadata?.Author ?? "";
            document.Info.Creator = metadata?.Creator ?? "";
            var scratch = new PdfDocument();
            var ctx = new Ctx { Gfx = XGraphics.FromPdfPage(scratch.AddPage()) };

            // First the flow of every page descriptor is cut into pages, so that "of M" is known.
            var layouts = new List<(PageDescriptor Page, float HeaderHeight, float FooterHeight, List<List<(Block Block, float Y)>> Pages)>();
            foreach (var page in descriptors)
            {
                ctx.Style = page.TextStyle;
                float margin = page.MarginPoints, width = page.PageSize.Width - 2 * margin;
                float headerHeight = page.HeaderSlot.Measure(ctx, width), footerHeight = page.FooterSlot.Measure(ctx, width);
                float available = page.PageSize.Height - 2 * margin - headerHeight - footerHeight;
                var pages = new List<List<(Block, float)>> { new() };
                float used = 0;
                foreach (var block in page.ContentSlot.Split(ctx, margin, width))
                {
                    // A block taller than the space left on an empty page still goes onto it and
                    // is drawn past the footer and the page edge, whereas QuestPDF stops with a
                    // layout exception when content can never fit.
                    if (used + block.Height > available && pages[^1].Count > 0)
                    {
                        pages.Add(new());
                        used = 0;
                        if (block.Header is not null)
                        {
                            pages[^1].Add((block.Header, 0));
                            used = block.Header.Height;
                        }
                    }
                    pages[^1].Add((block, used));
                    used += block.Height;
                }
                layouts.Add((page, headerHeight, footerHeight, pages));
            }

            ctx.Pages = layouts.Sum(l => l.Pages.Count);
            ctx.Page = 0;
            foreach (var (page, headerHeight, footerHeight, pages) in layouts)
            {
                ctx.Style = page.TextStyle;
                float margin = page.MarginPoints, width = page.PageSize.Width - 2 * margin;
                foreach (var blocks in pages)
                {
                    ctx.Page++;
                    var pdfPage = document.AddPage();
                    pdfPage.Width = XUnit.FromPoint(page.PageSize.Width);
                    pdfPage.Height = XUnit.FromPoint(page.PageSize.Height);
                    using var gfx = XGraphics.FromPdfPage(pdfPage);
                    ctx.Gfx = gfx;
                    page.HeaderSlot.Draw(ctx, margin, margin, width, headerHeight);
                    foreach (var (block, y) in blocks) block.Draw(ctx, margin + headerHeight + y);
                    page.FooterSlot.Draw(ctx, margin, page.PageSize.Height - margin - footerHeight, width, footerHeight);
                }
            }
            document.Save(stream, false);
        }
    }
}
