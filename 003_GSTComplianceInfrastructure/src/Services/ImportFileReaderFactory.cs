/*
 * Indexes the supplied import readers by the source type each reports, then returns the one that
 * matches a requested type.
 */
using GSTCompliance.Application.Common.Interfaces;
using GSTCompliance.Domain.Enums;

namespace GSTCompliance.Infrastructure.Services;

public class ImportFileReaderFactory : IImportFileReaderFactory
{
    private readonly IReadOnlyDictionary<ImportSourceType, IImportFileReader> _readers;

    public ImportFileReaderFactory(IEnumerable<IImportFileReader> readers)
    {
        // If two readers report the same source type, ToDictionary throws and construction fails.
        _readers = readers.ToDictionary(x => x.SourceType);
    }

    public IImportFileReader GetReader(ImportSourceType sourceType)
    {
        if (_readers.TryGetValue(sourceType, out var reader))
        {
            return reader;
        }

        // Any source type with no registered reader ends here.
        throw new NotSupportedException($"Import source type '{sourceType}' is not supported in Sprint 4.");
    }
}
