namespace GSTCompliance.Application.Common.Interfaces;

/// <summary>
/// File reader for delimited text files; the reader contract needs nothing more for CSV.
/// </summary>
public interface ICsvImportService : IImportFileReader
{
}
