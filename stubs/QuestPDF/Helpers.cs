// Stands in for the QuestPDF library (not served here): implements only the members this project
// calls and renders through MigraDocCore/PdfSharpCore.
namespace QuestPDF.Helpers;

/// <summary>
/// A page size in points (1/72 inch).
/// </summary>
public sealed class PageSize
{
    internal PageSize(float width, float height)
    {
        Width = width;
        Height = height;
    }

    internal float Width { get; }
    internal float Height { get; }
}

public static class PageSizes
{
    public static PageSize A4 => new(595.28f, 841.89f);
}

public static class PageSizeExtensions
{
    /// <summary>Returns the size with the longer side as the width.</summary>
    public static PageSize Landscape(this PageSize size) =>
        new(Math.Max(size.Width, size.Height), Math.Min(size.Width, size.Height));
}

/// <summary>
/// Material palette colours as "#RRGGBB" strings; any such hex string is accepted as a colour.
/// </summary>
public static class Colors
{
    public const string White = "#FFFFFF";

    public static class Teal
    {
        public const string Darken3 = "#00695C";
    }

    public static class Grey
    {
        public const string Darken2 = "#616161";
        public const string Lighten2 = "#E0E0E0";
        public const string Lighten4 = "#F5F5F5";
    }
}
