/*
 * Picks the file reader that matches an import source type.
 */
using GSTCompliance.Domain.Enums;

namespace GSTCompliance.Application.Common.Interfaces;

public interface IImportFileReaderFactory
{
    IImportFileReader GetReader(ImportSourceType sourceType);
}
