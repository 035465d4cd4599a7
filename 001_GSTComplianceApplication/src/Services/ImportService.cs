/*
 * Runs a spreadsheet or file import end to end. Preview reads rows through a reader chosen by
 * source type, validation checks them against the mappings, and ExecuteAsync hashes the file,
 * reads every row, validates it and writes one ImportHistory containing batches of staged rows and
 * the validation errors. For GSTR-1 and GSTR-3B imports it also requires a return period and
 * section, rejects a file already imported for the same period, movement type and worksheet, and
 * numbers the new record as the next section version, superseding the previous versions. All
 * history changes are committed in one save at the end.
 */
using System.Text.Json;
using GSTCompliance.Application.Common.Interfaces;
using GSTCompliance.Application.Features.Imports.DTOs;
using GSTCompliance.Application.Services.Base;
using GSTCompliance.Domain.Entities;
using GSTCompliance.Domain.Enums;
using GSTCompliance.Domain.Interfaces.Repositories;

namespace GSTCompliance.Application.Services;

public class ImportService : ServiceBase, IImportService
{
    /// <summary>
    /// Rows per ImportBatch. For 2,500 rows, batches 1, 2 and 3 hold 1,000, 1,000 and 500 rows.
    /// </summary>
    private const int BatchSize = 1000;

    private readonly IImportFileReaderFactory _readerFactory;
    private readonly IImportValidationService _validationService;
    private readonly IImportHistoryRepository _historyRepository;
    private readonly IReturnPeriodLockService _periodLock;

    public ImportService(
        IUnitOfWork unitOfWork,
        ICurrentUserService currentUser,
        IDateTimeService dateTime,
        IImportFileReaderFactory readerFactory,
        IImportValidationService validationService,
        IImportHistoryRepository historyRepository,
        IReturnPeriodLockService periodLock) : base(unitOfWork, currentUser, dateTime)
    {
        _readerFactory = readerFactory ?? throw new ArgumentNullException(nameof(readerFactory));
        _validationService = validationService ?? throw new ArgumentNullException(nameof(validationService));
        _historyRepository = historyRepository ?? throw new ArgumentNullException(nameof(historyRepository));
        _periodLock = periodLock ?? throw new ArgumentNullException(nameof(periodLock));
    }

    /// <summary>
    /// Same as the worksheet overload with no worksheet name.
    /// </summary>
    public Task<ImportPreviewDto> PreviewAsync(
        string filePath,
        ImportSourceType sourceType,
        int previewRows = 100,
        CancellationToken cancellationToken = default)
        => PreviewAsync(filePath, sourceType, null, previewRows, cancellationToken);

    /// <summary>
    /// Always asks for the Excel reader. If that reader does not implement IExcelImportService, an
    /// empty list is returned instead of throwing.
    /// </summary>
    public Task<IReadOnlyList<ImportWorksheetDto>> GetWorksheetsAsync(
        string filePath,
        CancellationToken cancellationToken = default)
    {
        var reader = _readerFactory.GetReader(ImportSourceType.Excel);

        return reader is IExcelImportService excelReader
            ? excelReader.GetWorksheetsAsync(filePath, cancellationToken)
            : Task.FromResult<IReadOnlyList<ImportWorksheetDto>>(
                Array.Empty<ImportWorksheetDto>());
    }

        /// <summary>
        /// previewRows is passed to the reader as a row limit. ExecuteAsync passes int.MaxValue
        /// here to read the whole file.
        /// </summary>
        public Task<ImportPreviewDto> PreviewAsync(
        string filePath,
        ImportSourceType sourceType,
        string? worksheetName,
        int previewRows = 100,
        CancellationToken cancellationToken = default)
    {
        RequirePermission("Import:View");
        return _readerFactory.GetReader(sourceType).ReadAsync(filePath, worksheetName, previewRows, cancellationToken);
    }

    public ImportValidationResultDto Validate(
        ImportType importType,
        ImportPreviewDto preview,
        IReadOnlyList<ImportMappingDto> mappings)
        => _validationService.Validate(importType, preview, mappings);

    /// <summary>
    /// Order matters here. The period lock and required-field checks run before the file is read.
    /// The hash is computed before the duplicate lookup that depends on it. Earlier versions are
    /// superseded only after the new record's version number has been derived from them.
    /// </summary>
    public async Task<ImportExecutionResultDto> ExecuteAsync(
        ExecuteImportRequest request,
        CancellationToken cancellationToken = default)
    {
        RequirePermission("Import:Create");
        var isReturnImport = request.ImportType is ImportType.Gstr1 or ImportType.Gstr3B;
        // The classification is derived from the worksheet name and only supplies defaults. Any
        // section code, import mode or movement type given in the request wins.
        var sectionClassification = ReturnSectionClassifier.Classify(
            request.ImportType,
            request.WorksheetName);
        // Yields null for a missing or malformed period, so a bad period on a return import fails
        // the required-period check below.
        var returnPeriod = NormalizeReturnPeriod(request.ReturnPeriod);
        // The lock check runs only when a valid period exists. Imports without a period skip it.
        if (!string.IsNullOrWhiteSpace(returnPeriod))
        {
            _periodLock.EnsureUnlocked(
                request.CompanyId,
                request.FinancialYearId,
                returnPeriod,
                "Importing replacement data");
        }
        var sectionCode = string.IsNullOrWhiteSpace(request.SectionCode)
            ? sectionClassification.SectionCode
            : request.SectionCode.Trim();
        var importMode = request.ReturnImportMode == ReturnImportMode.Unknown
            ? sectionClassification.ImportMode
            : request.ReturnImportMode;
        var movementType = request.ReturnMovementType == ReturnMovementType.Unknown
            ? sectionClassification.MovementType
            : request.ReturnMovementType;
        if (isReturnImport && string.IsNullOrWhiteSpace(returnPeriod))
        {
            throw new InvalidOperationException(
                "Return period is required for GSTR-1 and GSTR-3B imports. Use MMyyyy format.");
        }
        if (isReturnImport && string.IsNullOrWhiteSpace(sectionCode))
        {
            throw new InvalidOperationException(
                "Return section is required for GSTR-1 and GSTR-3B imports.");
        }

        var fileHash = await ComputeFileHashAsync(request.FilePath, cancellationToken);
        IReadOnlyList<ImportHistory> currentVersions = Array.Empty<ImportHistory>();
        if (isReturnImport)
        {
            // A match requires the same file hash plus company, year, type, period, movement type
            // and worksheet. Failed imports are stored as Reversed, so re-running a file whose
            // earlier import failed is not treated as a duplicate.
            var duplicate = _historyRepository.Query().Any(x =>
                x.CompanyId == request.CompanyId &&
                x.FinancialYearId == request.FinancialYearId &&
                x.ImportType == request.ImportType &&
                x.ReturnPeriod == returnPeriod &&
                x.ReturnMovementType == movementType &&
                x.WorksheetName == request.WorksheetName &&
                x.FileHash == fileHash &&
                !x.IsDeleted &&
                x.PostingStatus != ReturnPostingStatus.Reversed);
            if (duplicate)
            {
                throw new InvalidOperationException(
                    $"This {request.ImportType} {movementType} worksheet has already been imported for {returnPeriod}. " +
                    "Use the existing Import History record or import a revised source file.");
            }
            // Current versions are matched regardless of file hash. They are all marked superseded
            // once the new record is built, unless the new import failed.
            currentVersions = _historyRepository.Query().Where(x =>
                x.CompanyId == request.CompanyId &&
                x.FinancialYearId == request.FinancialYearId &&
                x.ImportType == request.ImportType &&
                x.ReturnPeriod == returnPeriod &&
                x.ReturnMovementType == movementType &&
                x.WorksheetName == request.WorksheetName &&
                x.IsCurrentSectionVersion &&
                !x.IsDeleted).ToList();
        }

        // Reads every row, not just a preview page, because all rows are validated and staged.
        var preview = await PreviewAsync(
            request.FilePath,
            request.SourceType,
            request.WorksheetName,
            int.MaxValue,
            cancellationToken);

        var validation = Validate(request.ImportType, preview, request.Mappings);

        var importedAtUtc = DateTime.UtcNow;
        // For example, 95 valid and 5 invalid rows give PartialSuccess.
        var finalStatus = DetermineStatus(validation.ValidRows, validation.InvalidRows);

        // SectionVersion is one more than the highest current version, or 1 when none exist;
        // current versions 2 and 3 give 4. A failed import does not become the current version,
        // supersedes nothing, and is stored as Reversed. ImportedBy falls back to "System" when
        // there is no username.
        var history = new ImportHistory
        {
            CompanyId = request.CompanyId,
            FinancialYearId = request.FinancialYearId,
            ImportProfileId = request.ImportProfileId,
            ImportType = request.ImportType,
            SourceType = request.SourceType,
            FileName = Path.GetFileName(request.FilePath),
            FilePath = request.FilePath,
            WorksheetName = request.WorksheetName,
            FileHash = fileHash,
            ReturnPeriod = returnPeriod,
            SectionCode = sectionCode,
            ReturnImportMode = importMode,
            ReturnMovementType = movementType,
            SectionVersion = currentVersions.Count == 0 ? 1 : currentVersions.Max(x => x.SectionVersion) + 1,
            IsCurrentSectionVersion = finalStatus != ImportStatus.Failed,
            SupersedesImportHistoryId = finalStatus == ImportStatus.Failed
                ? null
                : currentVersions.FirstOrDefault()?.Id,
            PostingStatus = finalStatus == ImportStatus.Failed
                ? ReturnPostingStatus.Reversed
                : ReturnPostingStatus.Imported,
            ImportDate = importedAtUtc,
            ImportedBy = CurrentUser.Username ?? "System",
            TotalRecords = preview.Rows.Count,
            RecordsImported = validation.ValidRows,
            RecordsFailed = validation.InvalidRows,
            Status = finalStatus,
            StartedAt = importedAtUtc,
            CompletedAt = DateTime.UtcNow
        };

        // Batches, staging rows and errors are attached to the history entity, so they are saved
        // together with it.
        AddBatches(history, preview, request.Mappings, validation);
        AddErrors(history, validation.Errors);
        // A failed import leaves existing versions untouched. Otherwise every matched current
        // version is marked Superseded and not current.
        foreach (var version in finalStatus == ImportStatus.Failed
            ? Array.Empty<ImportHistory>()
            : currentVersions)
        {
            version.IsCurrentSectionVersion = false;
            version.PostingStatus = ReturnPostingStatus.Superseded;
            await _historyRepository.UpdateAsync(version, cancellationToken);
        }

        // The supersede updates and the new record are committed in one SaveChangesAsync.
        await _historyRepository.AddAsync(history, cancellationToken);
        await UnitOfWork.SaveChangesAsync(cancellationToken);

        return new ImportExecutionResultDto(
            history.Id,
            history.Status,
            history.TotalRecords,
            history.RecordsImported,
            history.RecordsFailed,
            validation.Errors);
    }

    /// <summary>
    /// Keeps only the digits and accepts them only as six digits whose first two form a month from
    /// 01 to 12. "04/2024" becomes "042024", while "2024-04" gives "202404" with month 20 and
    /// returns null. Null or empty input also returns null.
    /// </summary>
    private static string? NormalizeReturnPeriod(string? value)
    {
        var digits = new string((value ?? string.Empty)
            .Where(char.IsDigit)
            .ToArray());
        if (digits.Length != 6 ||
            !int.TryParse(digits[..2], out var month) ||
            month is < 1 or > 12 ||
            !int.TryParse(digits[2..], out _))
        {
            return null;
        }
        return digits;
    }

    /// <summary>
    /// SHA-256 of the full file contents as a 64-character uppercase hex string. It depends only on
    /// the bytes, so a renamed copy hashes the same.
    /// </summary>
    private static async Task<string> ComputeFileHashAsync(
        string filePath,
        CancellationToken cancellationToken)
    {
        await using var stream = File.OpenRead(filePath);
        var bytes = await System.Security.Cryptography.SHA256.HashDataAsync(
            stream,
            cancellationToken);
        return Convert.ToHexString(bytes);
    }

    /// <summary>
    /// Completed needs at least one imported row and no failures, and PartialSuccess needs both.
    /// Anything else, including 0 imported and 0 failed for an empty file, is Failed.
    /// </summary>
    private static ImportStatus DetermineStatus(int imported, int failed)
    {
        if (imported > 0 && failed == 0)
        {
            return ImportStatus.Completed;
        }

        if (imported > 0 && failed > 0)
        {
            return ImportStatus.PartialSuccess;
        }

        return ImportStatus.Failed;
    }

    /// <summary>
    /// Splits the rows, sorted by row number, into pages of BatchSize and builds one batch per
    /// page. Each batch gets its own counts and status, computed by the same rule as the whole
    /// import. An empty preview produces no batches.
    /// </summary>
    private static void AddBatches(
        ImportHistory history,
        ImportPreviewDto preview,
        IReadOnlyList<ImportMappingDto> mappings,
        ImportValidationResultDto validation)
    {
        // A row counts as invalid only if it has an issue of Error severity or higher;
        // lower-severity issues do not fail it. Errors with a row number of 0 or below are not
        // tied to any row.
        var invalidRows = validation.Errors
            .Where(x => x.RowNumber > 0 && x.Severity >= ImportErrorSeverity.Error)
            .Select(x => x.RowNumber)
            .ToHashSet();

        var rows = preview.Rows.OrderBy(x => x.RowNumber).ToList();

        for (var offset = 0; offset < rows.Count; offset += BatchSize)
        {
            var pageRows = rows.Skip(offset).Take(BatchSize).ToList();

            // Start and end row numbers come from the first and last sorted rows on the page, so
            // gaps in numbering show up in the range.
            var batch = new ImportBatch
            {
                BatchNumber = offset / BatchSize + 1,
                StartRowNumber = pageRows.FirstOrDefault()?.RowNumber ?? 0,
                EndRowNumber = pageRows.LastOrDefault()?.RowNumber ?? 0,
                TotalRecords = pageRows.Count,
                RecordsImported = pageRows.Count(x => !invalidRows.Contains(x.RowNumber)),
                RecordsFailed = pageRows.Count(x => invalidRows.Contains(x.RowNumber)),
                Status = DetermineStatus(
                    pageRows.Count(x => !invalidRows.Contains(x.RowNumber)),
                    pageRows.Count(x => invalidRows.Contains(x.RowNumber)))
            };

            foreach (var row in pageRows)
            {
                var values = ApplyMappings(row, mappings);

                // Each row keeps both its raw source values and its mapped values as JSON, along
                // with a row-level status taken from the invalid-row set.
                batch.StagingRows.Add(new ImportStagingRow
                {
                    RowNumber = row.RowNumber,
                    RawDataJson = JsonSerializer.Serialize(row.Values),
                    MappedDataJson = JsonSerializer.Serialize(values),
                    Status = invalidRows.Contains(row.RowNumber)
                        ? ImportRowStatus.Invalid
                        : ImportRowStatus.Valid,
                    ValidationSummary = invalidRows.Contains(row.RowNumber)
                        ? "Validation failed."
                        : "Validation passed."
                });
            }

            history.Batches.Add(batch);
        }
    }

    /// <summary>
    /// Every error is copied whatever its severity, including ones that did not mark a row invalid.
    /// </summary>
    private static void AddErrors(ImportHistory history, IReadOnlyList<ImportErrorDto> errors)
    {
        foreach (var error in errors)
        {
            history.Errors.Add(new ImportError
            {
                RowNumber = error.RowNumber,
                ColumnName = error.ColumnName,
                FieldName = error.FieldName,
                RawValue = error.RawValue,
                ErrorCode = error.ErrorCode,
                ErrorMessage = error.ErrorMessage,
                Severity = error.Severity
            });
        }
    }

    /// <summary>
    /// Mappings with a blank target are skipped. A blank source column, a missing column or a blank
    /// cell all yield the mapping's DefaultValue. Target keys are case-insensitive, so a later
    /// mapping to "Amount" overwrites an earlier one to "amount".
    /// </summary>
    private static Dictionary<string, string?> ApplyMappings(
        ImportRowPreviewDto row,
        IReadOnlyList<ImportMappingDto> mappings)
    {
        var output = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);

        foreach (var mapping in mappings.Where(x => !string.IsNullOrWhiteSpace(x.TargetFieldName)))
        {
            string? value = null;

            if (!string.IsNullOrWhiteSpace(mapping.SourceColumnName))
            {
                row.Values.TryGetValue(mapping.SourceColumnName, out value);
            }

            output[mapping.TargetFieldName] =
                string.IsNullOrWhiteSpace(value)
                    ? mapping.DefaultValue
                    : value;
        }

        return output;
    }
}
