/*
 * Reads payment-ledger evidence rows from a CSV file or the first sheet of an Excel workbook and
 * stores them for a company, financial year and return period. Columns are found by keywords in
 * the header row. The parser returns PaymentEvidenceRow values, and the caller passes them to
 * ImportAsync with the original file path, which the service reads again only to hash it and
 * record its name. ImportAsync checks permission, period format, period lock and evidence type,
 * skips references already stored, and saves once at the end. VerifyAsync requires a verifier
 * other than the importer, and GetAsync lists stored evidence newest first.
 */
using System.Security.Cryptography;
using ClosedXML.Excel;
using GSTCompliance.Application.Common.Interfaces;
using GSTCompliance.Application.Common.Security;
using GSTCompliance.Domain.Entities;
using GSTCompliance.Domain.Interfaces.Repositories;

namespace GSTCompliance.Application.Services;

public static class PaymentLedgerEvidenceParser
{
    /// <summary>
    /// A ".csv" extension in any letter case goes to the CSV reader; every other extension, or
    /// none, is opened as an Excel workbook.
    /// </summary>
    public static IReadOnlyList<PaymentEvidenceRow> Parse(string filePath)
    {
        if (Path.GetExtension(filePath).Equals(".csv", StringComparison.OrdinalIgnoreCase))
        {
            return ParseCsv(filePath);
        }

        return ParseExcel(filePath);
    }

    private static IReadOnlyList<PaymentEvidenceRow> ParseCsv(string filePath)
    {
        var list = new List<PaymentEvidenceRow>();
        var lines = File.ReadAllLines(filePath);
        // A missing body or a header-only file returns an empty list, which ImportAsync then
        // rejects as having no rows.
        if (lines.Length <= 1) return list;

        // Check headers to map columns
        var headers = lines[0].Split(',').Select(h => h.Trim().ToLowerInvariant()).ToList();
        // Headers are matched by substring, and FindIndex takes the first match, so column order
        // matters: a header "amount paid" placed before "challan" would be picked as the reference
        // column because it contains "id". A header with no match gives -1.
        int refIdx = headers.FindIndex(h => h.Contains("ref") || h.Contains("challan") || h.Contains("number") || h.Contains("id"));
        int dateIdx = headers.FindIndex(h => h.Contains("date"));
        int cgstIdx = headers.FindIndex(h => h.Contains("cgst") || h.Contains("central"));
        int sgstIdx = headers.FindIndex(h => h.Contains("sgst") || h.Contains("state"));
        int igstIdx = headers.FindIndex(h => h.Contains("igst") || h.Contains("integrated"));
        int cessIdx = headers.FindIndex(h => h.Contains("cess"));
        int interestIdx = headers.FindIndex(h => h.Contains("interest"));
        int feeIdx = headers.FindIndex(h => h.Contains("fee") || h.Contains("late"));

        for (int i = 1; i < lines.Length; i++)
        {
            var line = lines[i].Trim();
            if (string.IsNullOrEmpty(line)) continue;
            // Every comma splits a field and quotes are not handled, so a value that contains a
            // comma moves the later values one column to the right.
            var cols = line.Split(',');

            // When the column is missing or the row is too short, the reference becomes "REF" plus
            // the line index, e.g. "REF3" for the third data line. An empty cell stays empty and
            // is passed on to ImportAsync.
            string
 refNo = refIdx >= 0 && refIdx < cols.Length ? cols[refIdx].Trim() : $"REF{i}";
            // TryParse uses the current culture, so a text such as "01/02/2024" can read as either
            // day-first or month-first. An unparsable date falls back to today, and an unparsable
            // amount falls back to zero.
            DateTime
 date = dateIdx >= 0 && dateIdx < cols.Length && DateTime.TryParse(cols[dateIdx], out var d) ? d : DateTime.Today;
            decimal
 cgst = cgstIdx >= 0 && cgstIdx < cols.Length && decimal.TryParse(cols[cgstIdx], out var c) ? c : 0m;
            decimal
 sgst = sgstIdx >= 0 && sgstIdx < cols.Length && decimal.TryParse(cols[sgstIdx], out var s) ? s : 0m;
            decimal
 igst = igstIdx >= 0 && igstIdx < cols.Length && decimal.TryParse(cols[igstIdx], out var ig) ? ig : 0m;
            decimal
 cess = cessIdx >= 0 && cessIdx < cols.Length && decimal.TryParse(cols[cessIdx], out var cs) ? cs : 0m;
            decimal
 interest = interestIdx >= 0 && interestIdx < cols.Length && decimal.TryParse(cols[interestIdx], out var ir) ? ir : 0m;
            decimal
 fee = feeIdx >= 0 && feeIdx < cols.Length && decimal.TryParse(cols[feeIdx], out var f) ? f : 0m;

            list.Add(new PaymentEvidenceRow(refNo, date, cgst, sgst, igst, cess, interest, fee));
        }

        return list;
    }

    private static IReadOnlyList<PaymentEvidenceRow> ParseExcel(string filePath)
    {
        var list = new List<PaymentEvidenceRow>();
        // The workbook is disposed when the method returns, after all rows have been read into the
        // list.
        using var workbook = new XLWorkbook(filePath);
        var sheet = workbook.Worksheets.FirstOrDefault();
        if (sheet is null) return list;

        var headerRow = sheet.Row(1);
        var headers = new List<string>();
        // Headers are read from column 1 up to the last used column.
        for (int c = 1; c <= (sheet.LastColumnUsed()?.ColumnNumber() ?? 0); c++)
        {
            headers.Add(headerRow.Cell(c).Value.ToString().Trim().ToLowerInvariant());
        }

        // Adding 1 turns the zero-based list index into ClosedXML's one-based column number, e.g.
        // "cgst" as the third header becomes column 3. A missing header (-1) becomes 0, which the
        // "> 0" checks below treat as absent.
        int refIdx = headers.FindIndex(h => h.Contains("ref") || h.Contains("challan") || h.Contains("number") || h.Contains("id")) + 1;
        int dateIdx = headers.FindIndex(h => h.Contains("date")) + 1;
        int cgstIdx = headers.FindIndex(h => h.Contains("cgst") || h.Contains("central")) + 1;
        int sgstIdx = headers.FindIndex(h => h.Contains("sgst") || h.Contains("state")) + 1;
        int igstIdx = headers.FindIndex(h => h.Contains("igst") || h.Contains("integrated")) + 1;
        int cessIdx = headers.FindIndex(h => h.Contains("cess")) + 1;
        int interestIdx = headers.FindIndex(h => h.Contains("interest")) + 1;
        int feeIdx = headers.FindIndex(h => h.Contains("fee") || h.Contains("late")) + 1;

        var lastRow = sheet.LastRowUsed();
        // A sheet with no used cells has no last row, so it yields an empty list.
        if (lastRow is null) return list;
        int lastRowNum = lastRow.RowNumber();

        // Row 1 holds the headers, so data starts at row 2.
        for (int row = 2; row <= lastRowNum; row++)
        {
            var r = sheet.Row(row);
            if (r.IsEmpty()) continue;

            // When there is no reference column, the fallback is "REF" plus the sheet row number,
            // e.g. "REF5". Unlike the CSV path, a blank reference cell skips the row instead of
            // passing it on.
            string refNo = refIdx > 0 ? r.Cell(refIdx).Value.ToString().Trim() : $"REF{row}";
            if (string.IsNullOrEmpty(refNo)) continue;

            // A cell that cannot be read as the target type falls back to today's date or to zero.
            DateTime
 date = dateIdx > 0 && r.Cell(dateIdx).TryGetValue<DateTime>(out var d) ? d : DateTime.Today;
            decimal
 cgst = cgstIdx > 0 && r.Cell(cgstIdx).TryGetValue<decimal>(out var c) ? c : 0m;
            decimal
 sgst = sgstIdx > 0 && r.Cell(sgstIdx).TryGetValue<decimal>(out var s) ? s : 0m;
            decimal
 igst = igstIdx > 0 && r.Cell(igstIdx).TryGetValue<decimal>(out var ig) ? ig : 0m;
            decimal
 cess = cessIdx > 0 && r.Cell(cessIdx).TryGetValue<decimal>(out var cs) ? cs : 0m;
            decimal
 interest = interestIdx > 0 && r.Cell(interestIdx).TryGetValue<decimal>(out var ir) ? ir : 0m;
            decimal
 fee = feeIdx > 0 && r.Cell(feeIdx).TryGetValue<decimal>(out var f) ? f : 0m;

            list.Add(new PaymentEvidenceRow(refNo, date, cgst, sgst, igst, cess, interest, fee));
        }

        return list;
    }
}

public sealed class PaymentLedgerEvidenceService : IPaymentLedgerEvidenceService
{
    /// <summary>
    /// Evidence types are checked without regard to case, but the type is stored exactly as the
    /// caller passed it.
    /// </summary>
    private static readonly HashSet<string> SupportedTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "ElectronicCashLedger", "ElectronicCreditLedger", "ElectronicLiabilityLedger", "PMT06"
    };

    private readonly IRepository<PaymentLedgerEvidence> _repository;
    private readonly ICurrentUserService _currentUser;
    private readonly IDateTimeService _dateTime;
    private readonly IReturnPeriodLockService _periodLock;
    private readonly IUnitOfWork _unitOfWork;

    public PaymentLedgerEvidenceService(
        IRepository<PaymentLedgerEvidence> repository,
        ICurrentUserService currentUser,
        IDateTimeService dateTime,
        IReturnPeriodLockService periodLock,
        IUnitOfWork unitOfWork)
    {
        _repository = repository;
        _currentUser = currentUser;
        _dateTime = dateTime;
        _periodLock = periodLock;
        _unitOfWork = unitOfWork;
    }

    public async Task<int> ImportAsync(
        Guid companyId,
        Guid financialYearId,
        string returnPeriod,
        string evidenceType,
        string sourceFilePath,
        IReadOnlyList<PaymentEvidenceRow> rows,
        CancellationToken cancellationToken = default)
    {
        // The checks run in this order: permission, period format, then period lock. All of them
        // run before the file is read or any row is touched.
        Permissions.Demand(_currentUser, "Compliance:Approve");
        ValidatePeriod(returnPeriod);
        _periodLock.EnsureUnlocked(companyId, financialYearId, returnPeriod, "Importing payment-ledger evidence");

        if (!SupportedTypes.Contains(evidenceType)) throw new ArgumentException($"Unsupported payment evidence type '{evidenceType}'.", nameof(evidenceType));
        if (!File.Exists(sourceFilePath)) throw new FileNotFoundException("Payment evidence source file was not found.", sourceFilePath);
        // An empty row list is rejected outright rather than returning zero.
        if (rows.Count == 0) throw new InvalidOperationException("Payment evidence contains no rows.");

        var bytes = await File.ReadAllBytesAsync(sourceFilePath, cancellationToken);
        // The hash covers the raw file bytes and is stored with each row as a record of the
        // source file.
        var hash = Convert.ToHexString(SHA256.HashData(bytes));
        // When there is no username, "System" is recorded, and VerifyAsync compares against this
        // same value.
        var user = _currentUser.Username ?? "System";
        var now = _dateTime.UtcNow;
        var imported = 0;

        foreach (var row in rows)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (string.IsNullOrWhiteSpace(row.ReferenceNumber)) throw new InvalidOperationException("Every payment evidence row requires a reference number.");
            // All six amounts must be zero or more. A single bad row aborts the whole import with
            // an exception before saving.
            if (row.CGST < 0 || row.SGST < 0 || row.IGST < 0 || row.Cess < 0 || row.Interest < 0 || row.LateFee < 0) throw new InvalidOperationException($"Payment evidence '{row.ReferenceNumber}' contains a negative amount.");

            var reference = row.ReferenceNumber.Trim();
            // A row counts as a repeat when the same company already has this reference for the
            // same evidence type, whichever file it came from.
            var duplicate = _repository.Query().Any(x =>
                x.CompanyId == companyId &&
                x.EvidenceType == evidenceType &&
                x.ReferenceNumber == reference);
            // Rows already stored are skipped silently and are not counted in the result.
            if (duplicate) continue;

            await _repository.AddAsync(new PaymentLedgerEvidence
            {
                CompanyId = companyId,
                FinancialYearId = financialYearId,
                ReturnPeriod = returnPeriod,
                EvidenceType = evidenceType,
                ReferenceNumber = reference,
                EvidenceDate = row.EvidenceDate,
                CGST = row.CGST,
                SGST = row.SGST,
                IGST = row.IGST,
                Cess = row.Cess,
                Interest = row.Interest,
                LateFee = row.LateFee,

                SourceFileName = Path.GetFileName(sourceFilePath),
                SourceFileHash = hash,
                ImportedBy = user,
                ImportedOn = now
            }, cancellationToken);
            imported++;
        }
        // Everything is saved once, after the loop. A cancellation or validation exception thrown
        // mid-loop leaves this call's added rows unsaved.
        await _unitOfWork.SaveChangesAsync(cancellationToken);
        // Returns only the newly added rows, e.g. 10 input rows with 3 already stored returns 7.
        return imported;
    }

    public async Task VerifyAsync(Guid evidenceId, string remarks, CancellationToken cancellationToken = default)
    {
        Permissions.Demand(_currentUser, "Compliance:Approve");
        var entity = await _repository.GetByIdAsync(evidenceId, cancellationToken) ?? throw new InvalidOperationException("Payment evidence was not found.");
        var user = _currentUser.Username ?? "System";
        // The comparison ignores case. Two users without usernames are both "System", so such an
        // importer and verifier are also refused. An entity that is already verified can be
        // verified again, which overwrites the earlier verifier, time and remarks.
        if (string.Equals(user, entity.ImportedBy, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Maker-checker control: the importer cannot verify their own payment evidence.");
        if (string.IsNullOrWhiteSpace(remarks)) throw new ArgumentException("Verification remarks are required.", nameof(remarks));

        entity.IsVerified = true;
        entity.VerifiedBy = user;
        entity.VerifiedOn = _dateTime.UtcNow;
        entity.VerificationRemarks = remarks.Trim();
        await _repository.UpdateAsync(entity, cancellationToken);
        await _unitOfWork.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// A null returnPeriod returns every period in the financial year. The query runs synchronously
    /// in ToList, and Task.FromResult only wraps its result.
    /// </summary>
    public async Task<IReadOnlyList<PaymentLedgerEvidence>> GetAsync(Guid companyId, Guid financialYearId, string returnPeriod, CancellationToken cancellationToken = default) =>
        await Task.FromResult(_repository.Query()
            .Where(x => x.CompanyId == companyId && x.FinancialYearId == financialYearId && (returnPeriod == null || x.ReturnPeriod == returnPeriod))
            .OrderByDescending(x => x.EvidenceDate)
            .ToList());

    private static void ValidatePeriod(string period)
    {
        // The period must be exactly two month digits followed by four year digits, e.g. "042024"
        // passes, while "132024" and "4-2024" fail.
        if (!DateTime.TryParseExact(period, "MMyyyy", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out _))
            throw new ArgumentException("Return period must use MMYYYY format.", nameof(period));
    }
}
