// Stands in for the QuestPDF library (not served here): implements only the members this project
// calls and renders through MigraDocCore/PdfSharpCore.
using System.Collections.Concurrent;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Tables;
using MigraDocCore.Rendering;
using PdfSharpCore.Fonts;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using MigraDocument = MigraDocCore.DocumentObjectModel.Document;

namespace QuestPDF.Rendering;

/// <summary>
/// One layout slot: decorations collected from the fluent calls plus its single content
/// (a TextDescriptor, ColumnDescriptor, RowDescriptor, TableDescriptor or LineDescriptor).
/// </summary>
internal sealed class Container : IContainer
{
    public float PadLeft, PadTop, PadRight, PadBottom;
    public string? Background;
    public (float Left, float Top, float Right, float Bottom) Borders;
    public string BorderColor = "#000000";
    public bool AlignRight;
    public object? Content;

    public bool HasBox => Background != null || Borders != default;
}

internal enum SpanKind
{
    Text,
    PageNumber,
    TotalPages
}

internal sealed class TextSpan
{
    public SpanKind Kind;
    public string Text = string.Empty;
    public TextStyle Style = new();
}

/// <summary>
/// Turns the element tree into a MigraDoc document: one section per page set, header and footer
/// repeated on each page, columns as stacked paragraphs, rows and tables as MigraDoc tables.
/// </summary>
internal static class PdfRenderer
{
    private const string DefaultFamily = "DejaVu Sans";
    private const float DefaultSize = 12;

    /// <summary>Where content goes: its width and indents in points, and whether it is inside a table cell.</summary>
    private readonly record struct Ctx(TextStyle Style, double Width, double IndentLeft, double IndentRight, bool Right, bool InCell);

    public static void Generate(Fluent.Document document, string path)
    {
        GlobalFontSettings.FontResolver = DejaVuFontResolver.Instance;
        var pdf = new MigraDocument();
        foreach (var page in document.Pages)
        {
            AddSection(pdf, page);
        }

        var renderer = new PdfDocumentRenderer(true) { Document = pdf };
        renderer.RenderDocument();
        renderer.PdfDocument.Save(path);
    }

    private static void AddSection(MigraDocument pdf, PageDescriptor page)
    {
        var section = pdf.AddSection();
        var setup = section.PageSetup = pdf.DefaultPageSetup.Clone();
        var (width, height, margin) = (page.PageSize.Width, page.PageSize.Height, page.MarginSize);
        // MigraDoc takes the portrait size and turns the page for landscape.
        setup.PageWidth = Unit.FromPoint(Math.Min(width, height));
        setup.PageHeight = Unit.FromPoint(Math.Max(width, height));
        setup.Orientation = width > height ? Orientation.Landscape : Orientation.Portrait;
        setup.LeftMargin = setup.RightMargin = setup.HeaderDistance = setup.FooterDistance = Unit.FromPoint(margin);

        // MigraDoc does not move the body below a tall header or above a tall footer, so both are
        // measured first and the body margins made room for them.
        var ctx = new Ctx(page.TextStyle, width - 2 * margin, 0, 0, false, false);
        setup.TopMargin = Unit.FromPoint(margin + Measure(page.HeaderSlot, ctx));
        setup.BottomMargin = Unit.FromPoint(margin + Measure(page.FooterSlot, ctx));
        Render(page.HeaderSlot, section.Headers.Primary.Elements, ctx);
        Render(page.ContentSlot, section.Elements, ctx);
        Render(page.FooterSlot, section.Footers.Primary.Elements, ctx);
    }

    /// <summary>Lays the slot out alone on a tall page and returns the height it used.</summary>
    private static double Measure(Container slot, Ctx ctx)
    {
        if (slot.Content == null)
        {
            return 0;
        }

        var probe = new MigraDocument();
        var section = probe.AddSection();
        var setup = section.PageSetup = probe.DefaultPageSetup.Clone();
        setup.PageWidth = Unit.FromPoint(ctx.Width);
        setup.PageHeight = Unit.FromPoint(10000);
        setup.TopMargin = setup.BottomMargin = setup.LeftMargin = setup.RightMargin = 0;
        Render(slot, section.Elements, ctx);
        var renderer = new DocumentRenderer(probe);
        renderer.PrepareDocument();
        return renderer.GetRenderInfoFromPage(1)?
            .Max(info => info.LayoutInfo.ContentArea.Y.Point + info.LayoutInfo.ContentArea.Height.Point) ?? 0;
    }

    private static void Render(Container box, DocumentElements target, Ctx ctx, bool boxDone = false)
    {
        // Background and border need a cell to paint, so a boxed slot outside a cell becomes a
        // one-cell table.
        if (box.HasBox && !boxDone)
        {
            Grid(target, ctx, new[] { ctx.Width }, new List<Container?> { box }, 0);
            return;
        }

        var inner = ctx with
        {
            Width = ctx.Width - box.PadLeft - box.PadRight,
            IndentLeft = ctx.IndentLeft + box.PadLeft,
            IndentRight = ctx.IndentRight + box.PadRight,
            Right = ctx.Right || box.AlignRight
        };
        Spacer(target, box.PadTop);
        switch (box.Content)
        {
            case TextDescriptor text:
                RenderText(text, target, inner);
                break;
            case ColumnDescriptor column:
                for (var i = 0; i < column.Items.Count; i++)
                {
                    Spacer(target, i > 0 ? column.Gap : 0);
                    Render(column.Items[i], target, inner);
                }

                break;
            case RowDescriptor row:
                RenderRow(row, target, inner);
                break;
            case TableDescriptor table:
                var weights = table.Columns.Weights;
                var widths = weights.Select(w => inner.Width * w / weights.Sum()).ToArray();
                var cells = table.HeaderCells.Cells.Concat(table.BodyCells.Cells).ToList<Container?>();
                Grid(target, inner, widths, cells, (table.HeaderCells.Cells.Count + widths.Length - 1) / widths.Length);
                break;
            case LineDescriptor line:
                var rule = Spacer(target, line.Thickness)!;
                rule.Format.LeftIndent = Unit.FromPoint(inner.IndentLeft);
                rule.Format.RightIndent = Unit.FromPoint(inner.IndentRight);
                rule.Format.Shading.Color = ToColor(line.Color);
                break;
        }

        Spacer(target, box.PadBottom);
    }

    /// <summary>A row is a one-row table; spacing becomes empty columns between the items.</summary>
    private static void RenderRow(RowDescriptor row, DocumentElements target, Ctx ctx)
    {
        var gaps = row.Gap * Math.Max(row.Items.Count - 1, 0);
        var free = ctx.Width - gaps - row.Items.Sum(i => i.Constant ?? 0);
        var weights = row.Items.Where(i => i.Constant == null).Sum(i => i.Relative);
        var widths = new List<double>();
        var cells = new List<Container?>();
        foreach (var item in row.Items)
        {
            if (cells.Count > 0 && row.Gap > 0)
            {
                widths.Add(row.Gap);
                cells.Add(null);
            }

            widths.Add(item.Constant ?? Math.Max(free, 0) * item.Relative / weights);
            cells.Add(item.Item);
        }

        Grid(target, ctx, widths.ToArray(), cells, 0);
    }

    /// <summary>
    /// Writes the cells left to right into a table with the given column widths; the first
    /// <paramref name="headingRows"/> rows repeat at the top of each page.
    /// </summary>
    private static void Grid(DocumentElements target, Ctx ctx, double[] widths, List<Container?> cells, int headingRows)
    {
        if (ctx.InCell)
        {
            throw new NotSupportedException("A row, table or bordered box inside a row or table cell is not supported.");
        }

        var table = target.AddTable();
        table.Rows.LeftIndent = Unit.FromPoint(ctx.IndentLeft);
        foreach (var width in widths)
        {
            var column = table.AddColumn(Unit.FromPoint(width));
            column.LeftPadding = column.RightPadding = 0;
        }

        table.TopPadding = table.BottomPadding = 0;
        for (var i = 0; i < cells.Count; i++)
        {
            var index = i % widths.Length;
            if (index == 0)
            {
                table.AddRow().HeadingFormat = i / widths.Length < headingRows;
            }

            var box = cells[i];
            if (box == null)
            {
                continue;
            }

            var cell = table.Rows[i / widths.Length].Cells[index];
            if (box.Background != null)
            {
                cell.Shading.Color = ToColor(box.Background);
            }

            SetBorder(cell.Borders.Left, box.Borders.Left, box.BorderColor);
            SetBorder(cell.Borders.Top, box.Borders.Top, box.BorderColor);
            SetBorder(cell.Borders.Right, box.Borders.Right, box.BorderColor);
            SetBorder(cell.Borders.Bottom, box.Borders.Bottom, box.BorderColor);
            Render(box, cell.Elements, new Ctx(ctx.Style, widths[index], 0, 0, false, true), boxDone: true);
        }
    }

    private static void SetBorder(Border border, float width, string color)
    {
        if (width > 0)
        {
            border.Width = Unit.FromPoint(width);
            border.Color = ToColor(color);
        }
    }

    private static void RenderText(TextDescriptor text, DocumentElements target, Ctx ctx)
    {
        var paragraph = target.AddParagraph();
        paragraph.Format.LeftIndent = Unit.FromPoint(ctx.IndentLeft);
        paragraph.Format.RightIndent = Unit.FromPoint(ctx.IndentRight);
        paragraph.Format.Alignment = ctx.Right ? ParagraphAlignment.Right : ParagraphAlignment.Left;
        paragraph.Format.Font.Name = ctx.Style.Family ?? DefaultFamily;
        paragraph.Format.Font.Size = Unit.FromPoint(ctx.Style.Size ?? DefaultSize);
        foreach (var span in text.Spans)
        {
            var style = span.Style.Over(ctx.Style);
            var formatted = paragraph.AddFormattedText();
            formatted.Font.Name = style.Family ?? DefaultFamily;
            formatted.Font.Size = Unit.FromPoint(style.Size ?? DefaultSize);
            formatted.Font.Bold = style.IsBold ?? false;
            formatted.Font.Color = ToColor(style.Color ?? "#000000");
            if (span.Kind == SpanKind.PageNumber)
            {
                formatted.AddPageField();
            }
            else if (span.Kind == SpanKind.TotalPages)
            {
                formatted.AddNumPagesField();
            }
            else if (span.Text.Length > 0)
            {
                formatted.AddText(span.Text);
            }
        }
    }

    /// <summary>An empty paragraph exactly <paramref name="height"/> points tall; none for zero.</summary>
    private static Paragraph? Spacer(DocumentElements target, double height)
    {
        if (height <= 0)
        {
            return null;
        }

        var paragraph = target.AddParagraph();
        paragraph.Format.LineSpacingRule = LineSpacingRule.Exactly;
        paragraph.Format.LineSpacing = Unit.FromPoint(height);
        paragraph.Format.SpaceBefore = paragraph.Format.SpaceAfter = 0;
        return paragraph;
    }

    /// <summary>Reads "#RRGGBB" or "#AARRGGBB" (alpha ignored).</summary>
    private static Color ToColor(string hex)
    {
        var digits = hex.TrimStart('#');
        var value = Convert.ToUInt32(digits[^6..], 16);
        return new Color((byte)(value >> 16), (byte)(value >> 8), (byte)value);
    }
}

/// <summary>
/// Maps every font family to the DejaVu fonts installed on Linux (Sans by default, Serif and Mono
/// where the name asks for them), so "Arial" and the default font render without Windows fonts.
/// </summary>
internal sealed class DejaVuFontResolver : IFontResolver
{
    public static readonly DejaVuFontResolver Instance = new();

    private static readonly string[] FontDirectories =
        { "/usr/share/fonts", "/usr/local/share/fonts", Environment.GetFolderPath(Environment.SpecialFolder.Fonts) };

    private readonly ConcurrentDictionary<string, byte[]> _fonts = new();

    public string DefaultFontName => "DejaVu Sans";

    public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
    {
        var name = familyName.ToLowerInvariant();
        var serif = name.Contains("times") || (name.Contains("serif") && !name.Contains("sans"));
        var face = name.Contains("mono") || name.Contains("courier") ? "DejaVuSansMono" : serif ? "DejaVuSerif" : "DejaVuSans";
        var slant = serif ? "Italic" : "Oblique";
        var suffix = isBold && isItalic ? "-Bold" + slant : isBold ? "-Bold" : isItalic ? "-" + slant : string.Empty;
        return new FontResolverInfo(face + suffix);
    }

    public byte[] GetFont(string faceName) => _fonts.GetOrAdd(faceName, face =>
    {
        var file = FontDirectories.Where(Directory.Exists)
            .SelectMany(dir => Directory.EnumerateFiles(dir, face + ".ttf", SearchOption.AllDirectories))
            .FirstOrDefault() ?? throw new FileNotFoundException($"Font file {face}.ttf was not found; install the DejaVu fonts.");
        return File.ReadAllBytes(file);
    });
}
