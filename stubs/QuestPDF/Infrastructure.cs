// Stands in for the QuestPDF library (not served here): implements only the members this project
// calls and renders through MigraDocCore/PdfSharpCore.
namespace QuestPDF.Infrastructure;

public enum LicenseType
{
    Community,
    Professional,
    Enterprise
}

/// <summary>
/// A slot in the layout that takes decorations (padding, background, border, alignment) and then
/// exactly one piece of content (text, column, row, table or line).
/// </summary>
public interface IContainer
{
}

/// <summary>
/// The document being described; pages are added with the Page extension.
/// </summary>
public interface IDocumentContainer
{
}

/// <summary>
/// Text style; unset values fall back to the page default, then to DejaVu Sans 12pt.
/// </summary>
public sealed class TextStyle
{
    internal float? Size { get; private set; }
    internal string? Family { get; private set; }
    internal bool? IsBold { get; private set; }
    internal string? Color { get; private set; }

    public TextStyle FontSize(float value) => With(s => s.Size = value);

    public TextStyle FontFamily(string value) => With(s => s.Family = value);

    internal TextStyle Bold() => With(s => s.IsBold = true);

    internal TextStyle FontColor(string value) => With(s => s.Color = value);

    /// <summary>Returns this style with every unset value taken from <paramref name="parent"/>.</summary>
    internal TextStyle Over(TextStyle parent) => With(s =>
    {
        s.Size ??= parent.Size;
        s.Family ??= parent.Family;
        s.IsBold ??= parent.IsBold;
        s.Color ??= parent.Color;
    });

    private TextStyle With(Action<TextStyle> change)
    {
        var copy = (TextStyle)MemberwiseClone();
        change(copy);
        return copy;
    }
}
