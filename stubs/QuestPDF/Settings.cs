// Stands in for the QuestPDF library (not served here): implements only the members this project
// calls and renders through MigraDocCore/PdfSharpCore.
using QuestPDF.Infrastructure;

namespace QuestPDF;

/// <summary>
/// Process-wide settings. The licence type is recorded only; generation does not depend on it.
/// </summary>
public static class Settings
{
    public static LicenseType? License { get; set; }
}
