// Stands in for the QuestPDF library (not served here): implements only the members this project
// calls and renders through MigraDocCore/PdfSharpCore.
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using QuestPDF.Rendering;

namespace QuestPDF.Fluent;

/// <summary>
/// A document built by <see cref="Create"/> and written by <see cref="GeneratePdf"/>.
/// </summary>
public sealed class Document : IDocumentContainer
{
    internal List<PageDescriptor> Pages { get; } = new();

    private Document()
    {
    }

    public static Document Create(Action<IDocumentContainer> handler)
    {
        var document = new Document();
        handler(document);
        return document;
    }

    /// <summary>Lays the document out and writes it to <paramref name="filePath"/>.</summary>
    public void GeneratePdf(string filePath) => PdfRenderer.Generate(this, filePath);
}

public static class DocumentExtensions
{
    /// <summary>Adds a page set; its content flows over as many pages as it needs.</summary>
    public static void Page(this IDocumentContainer document, Action<PageDescriptor> handler)
    {
        var page = new PageDescriptor();
        handler(page);
        ((Document)document).Pages.Add(page);
    }
}

public sealed class PageDescriptor
{
    internal PageSize PageSize { get; private set; } = PageSizes.A4;
    internal float MarginSize { get; private set; }
    internal TextStyle TextStyle { get; private set; } = new();
    internal Container HeaderSlot { get; } = new();
    internal Container ContentSlot { get; } = new();
    internal Container FooterSlot { get; } = new();

    public void Size(PageSize pageSize) => PageSize = pageSize;

    /// <summary>Sets all four page margins, in points.</summary>
    public void Margin(float value) => MarginSize = value;

    public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => TextStyle = handler(TextStyle);

    /// <summary>Repeated at the top of every page.</summary>
    public IContainer Header() => HeaderSlot;

    public IContainer Content() => ContentSlot;

    /// <summary>Repeated at the bottom of every page.</summary>
    public IContainer Footer() => FooterSlot;
}

public sealed class ColumnDescriptor
{
    internal List<Container> Items { get; } = new();
    internal float Gap { get; private set; }

    /// <summary>Vertical space between items, in points.</summary>
    public void Spacing(float value) => Gap = value;

    public IContainer Item()
    {
        var item = new Container();
        Items.Add(item);
        return item;
    }
}

public sealed class RowDescriptor
{
    /// <summary>Each item with either a constant width in points or a relative weight.</summary>
    internal List<(Container Item, float? Constant, float Relative)> Items { get; } = new();
    internal float Gap { get; private set; }

    /// <summary>Horizontal space between items, in points.</summary>
    public void Spacing(float value) => Gap = value;

    /// <summary>Shares the width left after constant items and spacing, by weight.</summary>
    public IContainer RelativeItem(float size = 1) => Add(null, size);

    public IContainer ConstantItem(float size) => Add(size, 0);

    private Container Add(float? constant, float relative)
    {
        var item = new Container();
        Items.Add((item, constant, relative));
        return item;
    }
}

public sealed class TableDescriptor
{
    internal TableColumnsDefinitionDescriptor Columns { get; } = new();
    internal TableCellDescriptor HeaderCells { get; } = new();
    internal TableCellDescriptor BodyCells { get; } = new();

    public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) => handler(Columns);

    /// <summary>Cells repeated at the top of every page the table spans.</summary>
    public void Header(Action<TableCellDescriptor> handler) => handler(HeaderCells);

    /// <summary>Adds the next cell; cells fill the columns left to right, then row by row.</summary>
    public IContainer Cell() => BodyCells.Cell();
}

public sealed class TableColumnsDefinitionDescriptor
{
    internal List<float> Weights { get; } = new();

    public void RelativeColumn(float width = 1) => Weights.Add(width);
}

public sealed class TableCellDescriptor
{
    internal List<Container> Cells { get; } = new();

    public IContainer Cell()
    {
        var cell = new Container();
        Cells.Add(cell);
        return cell;
    }
}

/// <summary>
/// One paragraph made of spans; page numbers are resolved when the document is laid out.
/// </summary>
public sealed class TextDescriptor
{
    internal List<TextSpan> Spans { get; } = new();

    public TextSpanDescriptor Span(string text) => Add(new TextSpan { Text = text });

    public TextSpanDescriptor CurrentPageNumber() => Add(new TextSpan { Kind = SpanKind.PageNumber });

    public TextSpanDescriptor TotalPages() => Add(new TextSpan { Kind = SpanKind.TotalPages });

    private TextSpanDescriptor Add(TextSpan span)
    {
        Spans.Add(span);
        return new TextSpanDescriptor(span);
    }
}

public sealed class TextSpanDescriptor
{
    private readonly TextSpan _span;

    internal TextSpanDescriptor(TextSpan span) => _span = span;

    public TextSpanDescriptor FontSize(float value) => Set(_span.Style.FontSize(value));

    public TextSpanDescriptor FontFamily(string value) => Set(_span.Style.FontFamily(value));

    public TextSpanDescriptor Bold() => Set(_span.Style.Bold());

    public TextSpanDescriptor FontColor(string color) => Set(_span.Style.FontColor(color));

    private TextSpanDescriptor Set(TextStyle style)
    {
        _span.Style = style;
        return this;
    }
}

public sealed class LineDescriptor
{
    internal float Thickness { get; init; }
    internal string Color { get; private set; } = "#000000";

    public LineDescriptor LineColor(string color)
    {
        Color = color;
        return this;
    }
}

/// <summary>
/// The decorations and content calls on <see cref="IContainer"/>. Decorations return the same
/// container, so padding and borders chained on one slot add up.
/// </summary>
public static class ContainerExtensions
{
    public static IContainer Padding(this IContainer container, float value) =>
        Edit(container, c => { c.PadLeft += value; c.PadTop += value; c.PadRight += value; c.PadBottom += value; });

    public static IContainer PaddingTop(this IContainer container, float value) =>
        Edit(container, c => c.PadTop += value);

    public static IContainer PaddingVertical(this IContainer container, float value) =>
        Edit(container, c => { c.PadTop += value; c.PadBottom += value; });

    public static IContainer Background(this IContainer container, string color) =>
        Edit(container, c => c.Background = color);

    public static IContainer Border(this IContainer container, float value) =>
        Edit(container, c => c.Borders = (value, value, value, value));

    public static IContainer BorderBottom(this IContainer container, float value) =>
        Edit(container, c => c.Borders = c.Borders with { Bottom = value });

    public static IContainer BorderColor(this IContainer container, string color) =>
        Edit(container, c => c.BorderColor = color);

    public static IContainer AlignRight(this IContainer container) =>
        Edit(container, c => c.AlignRight = true);

    public static void Column(this IContainer container, Action<ColumnDescriptor> handler) =>
        handler(SetContent(container, new ColumnDescriptor()));

    public static void Row(this IContainer container, Action<RowDescriptor> handler) =>
        handler(SetContent(container, new RowDescriptor()));

    public static void Table(this IContainer container, Action<TableDescriptor> handler) =>
        handler(SetContent(container, new TableDescriptor()));

    public static TextSpanDescriptor Text(this IContainer container, string text) =>
        SetContent(container, new TextDescriptor()).Span(text);

    public static void Text(this IContainer container, Action<TextDescriptor> content) =>
        content(SetContent(container, new TextDescriptor()));

    /// <summary>A full-width horizontal rule <paramref name="size"/> points thick.</summary>
    public static LineDescriptor LineHorizontal(this IContainer container, float size) =>
        SetContent(container, new LineDescriptor { Thickness = size });

    private static IContainer Edit(IContainer container, Action<Container> change)
    {
        change((Container)container);
        return container;
    }

    private static T SetContent<T>(IContainer container, T content) where T : class
    {
        var slot = (Container)container;
        if (slot.Content != null)
        {
            throw new InvalidOperationException("A container can hold only one piece of content.");
        }

        slot.Content = content;
        return content;
    }
}
