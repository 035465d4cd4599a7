using System.Globalization;
using System.IO.Compression;
using System.Linq.Expressions;
using System.Text.Json;
using System.Text.Json.Nodes;
using ClosedXML.Excel;
using GSTCompliance.Application.Features.GstSync.DTOs;
using GSTCompliance.Application.Features.Reconciliation.DTOs;
using GSTCompliance.Application.Validation;
using GSTCompliance.Domain.Entities;
using GSTCompliance.Domain.Entities.Base;
using GSTCompliance.Domain.Enums;
using GSTCompliance.Domain.Interfaces.Repositories;

namespace GSTCompliance.Application.Services;

/// <summary>
/// Opens the files a portal download saved on disk and turns them into the raw-row shapes the
/// reconciliation reads: a "records" array for GSTR-1, GSTR-2B and e-invoice rows, and the
/// outward_*/itc_* figures plus a new current Gstr3bSummary version for GSTR-3B. The download's
/// artifact fields (source, period, downloadedFiles) are kept next to the parsed data, so the files
/// can be parsed again later.
/// </summary>
public sealed class GstAutoImportPipeline : IGstAutoImportPipeline
{
    private readonly IRepository<Gstr1RawData> _gstr1Raw;
    private readonly IRepository<Gstr2bRawData> _gstr2bRaw;
    private readonly IRepository<Gstr3bRawData> _gstr3bRaw;
    private readonly IRepository<EinvoiceRawData> _einvoiceRaw;
    private readonly IRepository<Gstr3bSummary> _gstr3bSummaries;
    private readonly IItcTrackingService _itcTracking;
    private readonly IUnitOfWork _unitOfWork;

    public GstAutoImportPipeline(
        IRepository<Gstr1RawData> gstr1Raw,
        IRepository<Gstr2bRawData> gstr2bRaw,
        IRepository<Gstr3bRawData> gstr3bRaw,
        IRepository<EinvoiceRawData> einvoiceRaw,
        IRepository<Gstr3bSummary> gstr3bSummaries,
        IItcTrackingService itcTracking,
        IUnitOfWork unitOfWork)
    {
        _gstr1Raw = gstr1Raw ?? throw new ArgumentNullException(nameof(gstr1Raw));
        _gstr2bRaw = gstr2bRaw ?? throw new ArgumentNullException(nameof(gstr2bRaw));
        _gstr3bRaw = gstr3bRaw ?? throw new ArgumentNullException(nameof(gstr3bRaw));
        _einvoiceRaw = einvoiceRaw ?? throw new ArgumentNullException(nameof(einvoiceRaw));
        _gstr3bSummaries = gstr3bSummaries ?? throw new ArgumentNullException(nameof(gstr3bSummaries));
        _itcTracking = itcTracking ?? throw new ArgumentNullException(nameof(itcTracking));
        _unitOfWork = unitOfWork ?? throw new ArgumentNullException(nameof(unitOfWork));
    }

    /// <summary>
    /// Each file's RawJson is the download artifact ({returnType, period, downloadedFiles:[{path}]},
    /// or "files" as the monthly workspace passes it); RawJson that is not an artifact is parsed as
    /// the return content itself. The raw row holding the same RawJson for the period is rewritten
    /// in place, otherwise a new row is added. A file that cannot be read is reported in the message
    /// and the others still go through. The ITC ledger is not refreshed here: the portal job does
    /// that itself after this call.
    /// </summary>
    public async Task<GstAutoImportPipelineResult> ExecuteAsync(
        Guid companyId,
        Guid? financialYearId,
        IReadOnlyList<GstPortalDownloadedFile> files,
        CancellationToken cancellationToken = default)
    {
        var processed = 0;
        var recordCount = 0;
        var problems = new List<string>();

        foreach (var file in files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var source = ReadArtifact(file.RawJson);
            var period = string.IsNullOrWhiteSpace(file.Period) ? source.Period : file.Period;
            var returnType = source.ReturnType ?? DetectReturnType(file.FileName);
            try
            {
                // Rows already in the reader's shape (not a download artifact) need no parsing.
                if (source.Fields is null && IsReaderShape(file.RawJson))
                {
                    processed++;
                    continue;
                }

                if (source.Paths.Count > 0 && !source.Paths.Any(File.Exists))
                    throw new FileNotFoundException($"Downloaded file not found: {string.Join(", ", source.Paths)}");
                var paths = source.Paths.Where(File.Exists).ToList();

                switch (returnType)
                {
                    case GstReturnType.Gstr2B:
                    {
                        var records = paths.Count > 0 ? paths.SelectMany(ParseGstr2bFile).ToList() : ParseGstr2bJson(file.RawJson);
                        var raw = await FindOrAddAsync(
                            _gstr2bRaw,
                            x => x.CompanyId == companyId && x.FinancialYearId == financialYearId && x.Period == period && x.RawJson == file.RawJson,
                            () => new Gstr2bRawData { CompanyId = companyId, FinancialYearId = financialYearId, Period = period, DownloadedAt = DateTime.UtcNow },
                            cancellationToken);
                        raw.RawJson = WithContent(source, "records", JsonSerializer.SerializeToNode(records));
                        recordCount += records.Count;
                        break;
                    }
                    case GstReturnType.Gstr1:
                    {
                        var records = paths.Count > 0
                            ? ParseGstr1Documents(paths.SelectMany(ReadJsonTexts), period)
                            : ParseGstr1Documents(new[] { file.RawJson }, period);
                        var raw = await FindOrAddAsync(
                            _gstr1Raw,
                            x => x.CompanyId == companyId && x.FinancialYearId == financialYearId && x.Period == period && x.RawJson == file.RawJson,
                            () => new Gstr1RawData { CompanyId = companyId, FinancialYearId = financialYearId, Period = period, DownloadedAt = DateTime.UtcNow },
                            cancellationToken);
                        raw.RawJson = WithContent(source, "records", JsonSerializer.SerializeToNode(records));
                        recordCount += records.Count;
                        break;
                    }
                    case GstReturnType.Einvoice:
                    {
                        if (paths.Count == 0)
                            throw new NotSupportedException("An e-invoice download is read only from its Excel file.");
                        var records = paths.SelectMany(ReadExcelRows).ToList();
                        var raw = await FindOrAddAsync(
                            _einvoiceRaw,
                            x => x.CompanyId == companyId && x.FinancialYearId == financialYearId && x.Period == period && x.RawJson == file.RawJson,
                            () => new EinvoiceRawData { CompanyId = companyId, FinancialYearId = financialYearId, Period = period, DownloadedAt = DateTime.UtcNow },
                            cancellationToken);
                        raw.RawJson = WithContent(source, "records", JsonSerializer.SerializeToNode(records));
                        recordCount += records.Count;
                        break;
                    }
                    case GstReturnType.Gstr3B:
                    {
                        var documents = paths.Count > 0
                            ? paths.Where(x => !Path.GetExtension(x).Equals(".pdf", StringComparison.OrdinalIgnoreCase)).SelectMany(ReadJsonTexts).ToList()
                            : new List<string> { file.RawJson };
                        var figures = documents.Select(ParseGstr3bJson).FirstOrDefault(x => x is not null)
                            ?? throw new InvalidDataException("No GSTR-3B JSON figures were found; only the JSON download can be read.");
                        var raw = await FindOrAddAsync(
                            _gstr3bRaw,
                            x => x.CompanyId == companyId && x.FinancialYearId == financialYearId && x.Period == period && x.RawJson == file.RawJson,
                            () => new Gstr3bRawData { CompanyId = companyId, FinancialYearId = financialYearId, Period = period, DownloadedAt = DateTime.UtcNow },
                            cancellationToken);
                        raw.RawJson = WithContent(source, null, JsonSerializer.SerializeToNode(figures.ToRawFigures(period)));
                        await AddSummaryVersionAsync(companyId, financialYearId, period, raw.Id, figures, cancellationToken);
                        recordCount++;
                        break;
                    }
                    default:
                        throw new NotSupportedException("The return type could not be determined from the download.");
                }

                processed++;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                problems.Add($"{file.FileName}: {ex.Message}");
            }
        }

        await _unitOfWork.SaveChangesAsync(cancellationToken);
        var message = $"Auto-import parsed {processed} of {files.Count} file(s) into {recordCount} record(s).";
        if (problems.Count > 0)
            message += " Not imported: " + string.Join("; ", problems);
        return new GstAutoImportPipelineResult(problems.Count == 0, message, processed);
    }

    /// <summary>
    /// Re-parses the downloaded GSTR-2B files still on disk for the stored portal rows of the
    /// period range (MMyyyy, inclusive), then refreshes the ITC ledger for that range. Rows whose
    /// files are gone keep the records already staged, and still feed the refresh.
    /// </summary>
    public async Task<GstAutoImportPipelineResult> ReprocessLocalGstr2bAsync(
        Guid companyId,
        Guid? financialYearId,
        string fromPeriod,
        string toPeriod,
        CancellationToken cancellationToken = default)
    {
        var from = ParsePeriod(fromPeriod);
        var to = ParsePeriod(toPeriod);
        if (from is null || to is null || from > to)
            return new GstAutoImportPipelineResult(false, $"Invalid GSTR-2B period range {fromPeriod}-{toPeriod}; use MMyyyy.", 0);

        var rows = _gstr2bRaw.Query()
            .Where(x => x.CompanyId == companyId && x.FinancialYearId == financialYearId && x.Period != "Manual")
            .ToList()
            .Where(x => ParsePeriod(x.Period) is { } p && p >= from && p <= to)
            .ToList();

        var reparsed = 0;
        foreach (var row in rows)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var source = ReadArtifact(row.RawJson);
            var paths = source.Paths.Where(File.Exists).ToList();
            if (paths.Count == 0)
                continue;
            var records = paths.SelectMany(ParseGstr2bFile).ToList();
            row.RawJson = WithContent(source, "records", JsonSerializer.SerializeToNode(records));
            await _gstr2bRaw.UpdateAsync(row, cancellationToken);
            reparsed++;
        }

        await _unitOfWork.SaveChangesAsync(cancellationToken);
        var entries = await _itcTracking.GenerateLedgerFromReconciliationAsync(
            new ReconciliationScope(companyId, financialYearId, from.Value, to.Value.AddMonths(1).AddDays(-1), ScopeType.ReturnPeriod, true, true),
            cancellationToken: cancellationToken);
        return new GstAutoImportPipelineResult(
            true,
            $"Re-parsed {reparsed} of {rows.Count} stored GSTR-2B download(s) for {fromPeriod}-{toPeriod}; ITC ledger refreshed ({entries} entries).",
            reparsed);
    }

    /// <summary>
    /// Reads a GSTR-1 JSON file, or every JSON entry of a .zip, into the records the GSTR-1
    /// reconciliation reads (CustomerGSTIN, InvoiceNumber, InvoiceDate, amounts, ReturnPeriod,
    /// Gstr1Section, DocumentCategory, SupplyType). Sections: B2B, B2CL, B2CS, CDNR, CDNUR, EXP and
    /// NIL; amendments, advances and HSN are not read. A NIL line becomes one record per non-zero
    /// nil-rated, exempt and non-GST value. B2CS lines carry "B2CS {place of supply}" as the GSTIN,
    /// whose second word the B2C matching reads as the state code. The period is the file's "fp",
    /// else <paramref name="fallbackPeriod"/>; with neither, ReturnPeriod is left out so the raw
    /// row's period applies. An unreadable file gives an empty list.
    /// </summary>
    public static IReadOnlyList<Dictionary<string, object>> ParseGstr1Json(string path, string? fallbackPeriod = null)
    {
        try
        {
            return ParseGstr1Documents(ReadJsonTexts(path), fallbackPeriod);
        }
        catch (Exception ex) when (ex is JsonException or IOException or InvalidDataException or UnauthorizedAccessException)
        {
            return new List<Dictionary<string, object>>();
        }
    }

    private static List<Dictionary<string, object>> ParseGstr1Documents(IEnumerable<string> jsonTexts, string? fallbackPeriod)
    {
        var records = new List<Dictionary<string, object>>();
        foreach (var text in jsonTexts)
        {
            using var document = JsonDocument.Parse(text);
            var root = Unwrap(document.RootElement, "b2b", "b2cs", "cdnr", "exp", "nil");
            var period = Str(root, "fp", "ret_period", "rtnprd");
            if (string.IsNullOrWhiteSpace(period))
                period = fallbackPeriod ?? string.Empty;
            var periodStart = ParsePeriod(period);
            var periodDate = periodStart?.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture) ?? string.Empty;

            void Add(string section, string gstin, string name, string number, string date, Amounts amounts, decimal value, DocumentCategory category, string supplyType)
            {
                var record = new Dictionary<string, object>
                {
                    ["CustomerGSTIN"] = gstin,
                    ["CustomerName"] = name,
                    ["InvoiceNumber"] = number,
                    ["InvoiceDate"] = date,
                    ["TaxableValue"] = amounts.Taxable,
                    ["CGST"] = amounts.Cgst,
                    ["SGST"] = amounts.Sgst,
                    ["IGST"] = amounts.Igst,
                    ["Cess"] = amounts.Cess,
                    ["InvoiceValue"] = value != 0m ? value : amounts.Total,
                    ["Gstr1Section"] = section,
                    ["DocumentCategory"] = category.ToString(),
                    ["SupplyType"] = supplyType
                };
                if (!string.IsNullOrWhiteSpace(period))
                    record["ReturnPeriod"] = period;
                records.Add(record);
            }

            // Deemed exports and SEZ supplies keep their section but are flagged for 3.1(b).
            static string InvoiceSupplyType(JsonElement doc)
            {
                var type = Str(doc, "inv_typ");
                return type.StartsWith("SEW", StringComparison.OrdinalIgnoreCase) ? "SEZ" : string.Empty;
            }

            foreach (var (section, group, doc) in Documents(root, "b2b", "inv"))
                Add(section, Str(group, "ctin"), Str(group, "trdnm", "cname"), Str(doc, "inum"), Str(doc, "idt"), ReadAmounts(doc), Dec(doc, "val"), DocumentCategory.TaxInvoice, InvoiceSupplyType(doc));
            foreach (var (section, group, doc) in Documents(root, "b2cl", "inv"))
                Add(section, string.Empty, string.Empty, Str(doc, "inum"), Str(doc, "idt"), ReadAmounts(doc), Dec(doc, "val"), DocumentCategory.TaxInvoice, string.Empty);
            foreach (var (section, group, doc) in Documents(root, "exp", "inv"))
                Add(section, string.Empty, string.Empty, Str(doc, "inum"), Str(doc, "idt"), ReadAmounts(doc), Dec(doc, "val"), DocumentCategory.TaxInvoice, "Export");
            foreach (var (section, group, doc) in Documents(root, "cdnr", "nt"))
                Add(section, Str(group, "ctin"), Str(group, "trdnm", "cname"), Str(doc, "nt_num", "ntnum"), Str(doc, "nt_dt", "dt"), ReadAmounts(doc), Dec(doc, "val"), NoteCategory(Str(doc, "ntty", "typ")), InvoiceSupplyType(doc));
            foreach (var (section, group, doc) in Documents(root, "cdnur", null))
                Add(section, string.Empty, string.Empty, Str(doc, "nt_num", "ntnum"), Str(doc, "nt_dt", "dt"), ReadAmounts(doc), Dec(doc, "val"), NoteCategory(Str(doc, "ntty", "typ")), Str(doc, "typ").StartsWith("EXP", StringComparison.OrdinalIgnoreCase) ? "Export" : string.Empty);

            var index = 0;
            foreach (var (section, group, doc) in Documents(root, "b2cs", null))
            {
                var pos = Str(doc, "pos");
                var rate = Dec(doc, "rt").ToString(CultureInfo.InvariantCulture);
                Add(section, $"B2CS {pos}", $"B2CS {pos}", $"B2CS-{period}-{pos}-{rate}-{++index}", periodDate, ReadAmounts(doc), 0m, DocumentCategory.TaxInvoice, Str(doc, "sply_ty"));
            }

            if (root.TryGetProperty("nil", out var nil) && nil.ValueKind == JsonValueKind.Object
                && nil.TryGetProperty("inv", out var nilLines) && nilLines.ValueKind == JsonValueKind.Array)
            {
                foreach (var line in nilLines.EnumerateArray())
                {
                    var supplyType = Str(line, "sply_ty");
                    foreach (var (key, label, category) in new[]
                             {
                                 ("nil_amt", "NIL", DocumentCategory.NilRated),
                                 ("expt_amt", "EXEMPT", DocumentCategory.ExemptSupply),
                                 ("ngsup_amt", "NON-GST", DocumentCategory.NonGstSupply)
                             })
                    {
                        var amount = Dec(line, key);
                        if (amount != 0m)
                            Add("NIL", string.Empty, string.Empty, $"{label}-{period}-{supplyType}", periodDate, new Amounts(amount, 0m, 0m, 0m, 0m), amount, category, label);
                    }
                }
            }
        }

        return records;
    }

    /// <summary>
    /// GSTR-2B from an .xlsx (sheets B2B, B2B-CDNR, ISD, IMPG, IMPGSEZ) or from JSON / a zip of
    /// JSON (data.docdata sections b2b, cdnr, isd, impg, impgsez), as the flat records the GSTR-2B
    /// reconciliation and the annual service read.
    /// </summary>
    private static List<Dictionary<string, object>> ParseGstr2bFile(string path)
        => Path.GetExtension(path).Equals(".xlsx", StringComparison.OrdinalIgnoreCase)
            ? ParseGstr2bExcel(path)
            : ReadJsonTexts(path).SelectMany(ParseGstr2bJson).ToList();

    private static List<Dictionary<string, object>> ParseGstr2bJson(string json)
    {
        var records = new List<Dictionary<string, object>>();
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        if (root.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Object)
            root = data;
        if (root.TryGetProperty("docdata", out var docdata) && docdata.ValueKind == JsonValueKind.Object)
            root = docdata;

        foreach (var (section, group, doc) in Documents(root, "b2b", "inv"))
            AddGstr2bRecord(records, section, Str(group, "ctin"), Str(group, "trdnm", "trdNm"), Str(doc, "inum"), Str(doc, "dt", "idt"),
                ReadAmounts(doc), Dec(doc, "val"), Str(doc, "rev", "rchrg", "rcm"), string.Empty, null);
        foreach (var (section, group, doc) in Documents(root, "cdnr", "nt"))
            AddGstr2bRecord(records, section, Str(group, "ctin"), Str(group, "trdnm", "trdNm"), Str(doc, "ntnum", "nt_num"), Str(doc, "dt", "nt_dt"),
                ReadAmounts(doc), Dec(doc, "val"), Str(doc, "rev", "rchrg", "rcm"), Str(doc, "typ", "ntty"), null);
        foreach (var (section, group, doc) in Documents(root, "isd", "doclist"))
            AddGstr2bRecord(records, section, Str(group, "ctin"), Str(group, "trdnm", "trdNm"), Str(doc, "docnum"), Str(doc, "docdt"),
                ReadAmounts(doc), 0m, string.Empty, Str(doc, "doctyp"), null);
        foreach (var (section, group, doc) in Documents(root, "impg", null).Concat(Documents(root, "impgsez", "boe")))
            AddGstr2bRecord(records, section, Str(group, "ctin") is { Length: > 0 } ctin ? ctin : Str(doc, "portcode"), Str(group, "trdnm"), Str(doc, "boenum"), Str(doc, "boedt"),
                ReadAmounts(doc), 0m, string.Empty, string.Empty, Str(doc, "portcode"));
        return records;
    }

    private static List<Dictionary<string, object>> ParseGstr2bExcel(string path)
    {
        var records = new List<Dictionary<string, object>>();
        using var workbook = new XLWorkbook(path);
        foreach (var sheet in workbook.Worksheets)
        {
            var section = NormalizeKey(sheet.Name) switch
            {
                "B2B" => "B2B",
                "B2BCDNR" => "CDNR",
                "ISD" => "ISD",
                "IMPG" => "IMPG",
                "IMPGSEZ" => "IMPGSEZ",
                _ => null
            };
            var table = section is null ? null : ReadSheet(sheet);
            if (table is null)
                continue;

            int Col(Func<string, bool> match) => Array.FindIndex(table.Headers, h => match(NormalizeKey(h)));
            var gstin = Col(h => h.Contains("GSTIN"));
            var name = Col(h => h.Contains("TRADE") || h.Contains("LEGALNAME"));
            var number = Col(h => h.Contains("NUMBER") && !h.Contains("ORIGINAL"));
            var date = Col(h => h.Contains("DATE") && !new[] { "ORIGINAL", "FILING", "IRN", "REFERENCE", "ICEGATE" }.Any(h.Contains));
            var value = Col(h => h.Contains("VALUE") && !h.Contains("TAXABLE"));
            var taxable = Col(h => h.Contains("TAXABLEVALUE"));
            var igst = Col(h => h.Contains("INTEGRATEDTAX"));
            var cgst = Col(h => h.Contains("CENTRALTAX"));
            var sgst = Col(h => h.Contains("STATEUTTAX") || h.Contains("STATETAX"));
            var cess = Col(h => h.Contains("CESS"));
            var reverseCharge = Col(h => h.Contains("REVERSECHARGE"));
            var noteType = Col(h => h.Contains("NOTETYPE") || h.Contains("DOCUMENTTYPE"));
            var portCode = Col(h => h.Contains("PORTCODE"));
            if (number < 0 || date < 0)
                continue;

            string Cell(string[] row, int index) => index >= 0 && index < row.Length ? row[index] : string.Empty;
            decimal Amount(string[] row, int index) => ParseAmount(Cell(row, index));
            foreach (var row in table.Rows)
            {
                var port = Cell(row, portCode);
                AddGstr2bRecord(records, section!, gstin >= 0 ? Cell(row, gstin) : port, Cell(row, name), Cell(row, number), Cell(row, date),
                    new Amounts(Amount(row, taxable), Amount(row, igst), Amount(row, cgst), Amount(row, sgst), Amount(row, cess)),
                    Amount(row, value), Cell(row, reverseCharge), Cell(row, noteType), portCode >= 0 ? port : null);
            }
        }

        return records;
    }

    /// <summary>
    /// Adds one record in the flat shape ParseGstr2bJson of the reconciliation reads: amounts as
    /// numbers, categories as enum names, dates as dd-MM-yyyy. Rows without a number or a readable
    /// date are skipped, as the reconciliation's own section parser does.
    /// </summary>
    private static void AddGstr2bRecord(
        List<Dictionary<string, object>> records,
        string section,
        string gstin,
        string name,
        string number,
        string dateText,
        Amounts amounts,
        decimal value,
        string reverseCharge,
        string documentType,
        string? portCode)
    {
        if (string.IsNullOrWhiteSpace(number) || !GSTDateHelpers.TryParseDate(dateText, out var date))
            return;

        var isRcm = reverseCharge.Trim().ToUpperInvariant() is "Y" or "YES";
        var (documentCategory, supplyCategory) = section switch
        {
            "ISD" => (DocumentCategory.ISD, SupplyCategory.ISD),
            "IMPG" or "IMPGSEZ" => (DocumentCategory.BillOfEntry, SupplyCategory.ImportGoods),
            "CDNR" => (DocumentCategory.CreditNote, isRcm ? SupplyCategory.ReverseCharge : SupplyCategory.ForwardCharge),
            _ => (DocumentCategory.TaxInvoice, isRcm ? SupplyCategory.ReverseCharge : SupplyCategory.ForwardCharge)
        };
        // A note type (C/D, "Debit Note", ISDC) overrides the section's default category.
        if (section is "CDNR" or "ISD" && NoteCategory(documentType) is var note && note != DocumentCategory.TaxInvoice)
            documentCategory = note;

        var isImport = portCode is not null;
        var dateValue = date.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture);
        records.Add(new Dictionary<string, object>
        {
            ["SupplierGSTIN"] = gstin.Trim(),
            ["SupplierName"] = string.IsNullOrWhiteSpace(name) ? $"GSTR-2B {section}" : name.Trim(),
            ["InvoiceNumber"] = number.Trim(),
            ["InvoiceDate"] = dateValue,
            ["TaxableValue"] = amounts.Taxable,
            ["CGST"] = amounts.Cgst,
            ["SGST"] = amounts.Sgst,
            ["IGST"] = amounts.Igst,
            ["Cess"] = amounts.Cess,
            ["InvoiceValue"] = value != 0m ? value : amounts.Total,
            ["IsRcm"] = isRcm,
            ["SupplyCategory"] = supplyCategory.ToString(),
            ["DocumentCategory"] = documentCategory.ToString(),
            ["PortCode"] = isImport ? portCode!.Trim() : string.Empty,
            ["BillOfEntryNumber"] = isImport ? number.Trim() : string.Empty,
            ["BillOfEntryDate"] = isImport ? date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : string.Empty
        });
    }

    /// <summary>
    /// E-invoice Excel rows as header/value pairs; the e-invoice reader matches the headers by
    /// alias ("Document No", "GSTIN/UIN of Recipient", ...). Rows with every cell blank are skipped.
    /// </summary>
    private static List<Dictionary<string, object>> ReadExcelRows(string path)
    {
        var records = new List<Dictionary<string, object>>();
        using var workbook = new XLWorkbook(path);
        foreach (var table in workbook.Worksheets.Select(ReadSheet).Where(x => x is not null))
        {
            foreach (var row in table!.Rows.Where(r => r.Any(c => c.Length > 0)))
            {
                var record = new Dictionary<string, object>();
                for (var i = 0; i < table.Headers.Length && i < row.Length; i++)
                {
                    if (table.Headers[i].Length > 0)
                        record.TryAdd(table.Headers[i], row[i]);
                }
                records.Add(record);
            }
        }

        return records;
    }

    /// <summary>
    /// Finds the header row (the first of the top 20 rows naming a GSTIN or port code column) and
    /// reads the rows below it as text. The next row counts as a sub-header when it holds text
    /// only, as in the portal's two-row headers; a column's name is then its sub-header, or the
    /// header above when that is blank. Merged header cells give their text to every column they
    /// span. Returns null when no header row is found.
    /// </summary>
    private static SheetTable? ReadSheet(IXLWorksheet sheet)
    {
        var lastRow = sheet.LastRowUsed()?.RowNumber() ?? 0;
        var lastColumn = sheet.LastColumnUsed()?.ColumnNumber() ?? 0;
        var headerRow = Enumerable.Range(1, Math.Min(20, lastRow))
            .FirstOrDefault(r => Enumerable.Range(1, lastColumn)
                .Any(c => NormalizeKey(HeaderText(sheet.Cell(r, c))) is var key && (key.Contains("GSTIN") || key.Contains("PORTCODE"))));
        if (headerRow == 0)
            return null;

        var subHeaderRow = headerRow + 1;
        var hasSubHeader = subHeaderRow <= lastRow
            && Enumerable.Range(1, lastColumn).Any(c => !sheet.Cell(subHeaderRow, c).IsEmpty())
            && Enumerable.Range(1, lastColumn).All(c => sheet.Cell(subHeaderRow, c).DataType is not (XLDataType.Number or XLDataType.DateTime)
                && !decimal.TryParse(sheet.Cell(subHeaderRow, c).GetString(), NumberStyles.Number, CultureInfo.InvariantCulture, out _));
        var headers = Enumerable.Range(1, lastColumn)
            .Select(c => hasSubHeader && HeaderText(sheet.Cell(subHeaderRow, c)) is { Length: > 0 } sub ? sub : HeaderText(sheet.Cell(headerRow, c)))
            .ToArray();

        var rows = new List<string[]>();
        for (var r = (hasSubHeader ? subHeaderRow : headerRow) + 1; r <= lastRow; r++)
            rows.Add(Enumerable.Range(1, lastColumn).Select(c => CellText(sheet.Cell(r, c))).ToArray());
        return new SheetTable(headers, rows);
    }

    private static string HeaderText(IXLCell cell)
        => (cell.IsMerged() ? cell.MergedRange().FirstCell() : cell).GetString().Trim();

    private static string CellText(IXLCell cell) => cell.DataType switch
    {
        XLDataType.DateTime => cell.GetDateTime().ToString("dd-MM-yyyy", CultureInfo.InvariantCulture),
        XLDataType.Number => cell.GetDouble().ToString(CultureInfo.InvariantCulture),
        _ => cell.GetString().Trim()
    };

    /// <summary>
    /// GSTR-3B JSON (sup_details and itc_elg, optionally under "data"). Output tax is 3.1(a) + (b)
    /// + (d), since the books side counts reverse-charge purchases as output; claimed ITC is the
    /// net ITC of 4C, or 4A less 4B when the file has no net figure. Returns null for JSON that has
    /// neither section.
    /// </summary>
    private static Gstr3bFigures? ParseGstr3bJson(string json)
    {
        using var document = JsonDocument.Parse(json);
        var root = Unwrap(document.RootElement, "sup_details", "itc_elg");
        var hasSupplies = root.TryGetProperty("sup_details", out var supplies) && supplies.ValueKind == JsonValueKind.Object;
        var hasItc = root.TryGetProperty("itc_elg", out var itc) && itc.ValueKind == JsonValueKind.Object;
        if (!hasSupplies && !hasItc)
            return null;

        Amounts Supply(string name) => hasSupplies && supplies.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.Object ? ReadAmounts(e) : Amounts.Zero;
        Amounts ItcRows(string name, params string[] types)
        {
            var total = Amounts.Zero;
            if (hasItc && itc.TryGetProperty(name, out var rows) && rows.ValueKind == JsonValueKind.Array)
            {
                foreach (var row in rows.EnumerateArray().Where(x => types.Length == 0 || types.Contains(Str(x, "ty"), StringComparer.OrdinalIgnoreCase)))
                    total += ReadAmounts(row);
            }
            return total;
        }

        var available = ItcRows("itc_avl");
        var reversed = ItcRows("itc_rev");
        var net = hasItc && itc.TryGetProperty("itc_net", out var netElement) && netElement.ValueKind == JsonValueKind.Object
            ? ReadAmounts(netElement)
            : available - reversed;
        return new Gstr3bFigures(
            Supply("osup_det") + Supply("osup_zero") + Supply("isup_rev"),
            net,
            Supply("osup_det").Tax,
            Supply("osup_zero").Tax,
            Supply("osup_nil_exmp").Taxable,
            Supply("isup_rev").Tax,
            Supply("osup_nongst").Taxable,
            ItcRows("itc_avl", "IMPG").Tax,
            ItcRows("itc_avl", "IMPS").Tax,
            ItcRows("itc_avl", "ISRC").Tax,
            ItcRows("itc_avl", "ISD").Tax,
            ItcRows("itc_avl", "OTH").Tax,
            ItcRows("itc_rev", "RUL").Tax,
            ItcRows("itc_rev", "OTH").Tax,
            ItcRows("itc_inelg", "RUL").Tax,
            ItcRows("itc_inelg", "OTH").Tax);
    }

    /// <summary>
    /// Adds a new current summary version for the period, as a manual GSTR-3B import does: earlier
    /// versions stop being current, and the new one links to the raw row.
    /// </summary>
    private async Task AddSummaryVersionAsync(Guid companyId, Guid? financialYearId, string period, Guid rawId, Gstr3bFigures figures, CancellationToken cancellationToken)
    {
        var existing = _gstr3bSummaries.Query()
            .Where(x => x.CompanyId == companyId && x.FinancialYearId == (financialYearId ?? Guid.Empty) && x.TaxPeriod == period)
            .ToList();
        foreach (var summary in existing.Where(x => x.IsCurrentVersion))
        {
            summary.IsCurrentVersion = false;
            await _gstr3bSummaries.UpdateAsync(summary, cancellationToken);
        }

        await _gstr3bSummaries.AddAsync(new Gstr3bSummary
        {
            CompanyId = companyId,
            FinancialYearId = financialYearId ?? Guid.Empty,
            TaxPeriod = period,
            Version = existing.Count == 0 ? 1 : existing.Max(x => x.Version) + 1,
            IsCurrentVersion = true,
            FilingStatus = "Filed",
            SourceRawDataId = rawId,
            ClaimedCGST = figures.Itc.Cgst,
            ClaimedSGST = figures.Itc.Sgst,
            ClaimedIGST = figures.Itc.Igst,
            ClaimedCESS = figures.Itc.Cess,
            OutputCGST = figures.Output.Cgst,
            OutputSGST = figures.Output.Sgst,
            OutputIGST = figures.Output.Igst,
            OutputCESS = figures.Output.Cess,
            Table31A = figures.Table31A,
            Table31B = figures.Table31B,
            Table31C = figures.Table31C,
            Table31D = figures.Table31D,
            Table31E = figures.Table31E,
            Table4A1 = figures.Table4A1,
            Table4A2 = figures.Table4A2,
            Table4A3 = figures.Table4A3,
            Table4A4 = figures.Table4A4,
            Table4A5 = figures.Table4A5,
            Table4A = figures.Table4A1 + figures.Table4A2 + figures.Table4A3 + figures.Table4A4 + figures.Table4A5,
            Table4B1 = figures.Table4B1,
            Table4B2 = figures.Table4B2,
            Table4D1 = figures.Table4D1,
            Table4D2 = figures.Table4D2,
            Table4D = figures.Table4D1 + figures.Table4D2,
            CreatedOn = DateTime.UtcNow
        }, cancellationToken);
    }

    /// <summary>
    /// The raw row of the period whose RawJson is exactly the download's (the row the portal job
    /// stored just before this call), else a new row. Either way it is tracked, so the caller's
    /// changes are saved with the unit of work.
    /// </summary>
    private static async Task<T> FindOrAddAsync<T>(
        IRepository<T> repository,
        Expression<Func<T, bool>> sameDownload,
        Func<T> create,
        CancellationToken cancellationToken)
        where T : BaseEntity
        => repository.Query().Where(x => !x.IsDeleted).FirstOrDefault(sameDownload)
            ?? await repository.AddAsync(create(), cancellationToken);

    /// <summary>
    /// True for JSON already holding a "records" array or the GSTR-3B outward_/itc_ figures.
    /// </summary>
    private static bool IsReaderShape(string rawJson)
    {
        try
        {
            using var document = JsonDocument.Parse(rawJson);
            var root = document.RootElement;
            return root.ValueKind == JsonValueKind.Object
                && ((root.TryGetProperty("records", out var records) && records.ValueKind == JsonValueKind.Array)
                    || root.TryGetProperty("outward_cgst", out _)
                    || root.TryGetProperty("itc_cgst", out _));
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// The artifact's own fields plus the parsed content: under <paramref name="key"/>, or merged
    /// at the top level when the key is null (the GSTR-3B figures).
    /// </summary>
    private static string WithContent(DownloadArtifact source, string? key, JsonNode? content)
    {
        var result = source.Fields?.DeepClone().AsObject() ?? new JsonObject();
        if (key is not null)
            result[key] = content;
        else if (content is JsonObject figures)
        {
            foreach (var (name, value) in figures)
                result[name] = value?.DeepClone();
        }
        return result.ToJsonString();
    }

    private static DownloadArtifact ReadArtifact(string rawJson)
    {
        try
        {
            if (JsonNode.Parse(rawJson) is JsonObject root
                && (root["downloadedFiles"] ?? root["files"]) is JsonArray files)
            {
                var paths = files.OfType<JsonObject>()
                    .Select(x => x["path"]?.GetValue<string>())
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Select(x => x!)
                    .ToList();
                var returnType = Enum.TryParse<GstReturnType>(root["returnType"]?.GetValue<string>(), true, out var parsed) ? parsed : (GstReturnType?)null;
                root.Remove("records");
                return new DownloadArtifact(root, paths, returnType, root["period"]?.GetValue<string>() ?? string.Empty);
            }
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
        {
        }

        return new DownloadArtifact(null, new List<string>(), null, string.Empty);
    }

    /// <summary>
    /// From the file-name markers the download step checks: GSTR2B, GSTR3B, GSTR1 / R1_, E-Invoice.
    /// </summary>
    private static GstReturnType? DetectReturnType(string fileName)
    {
        var key = NormalizeKey(fileName);
        if (key.Contains("GSTR2B")) return GstReturnType.Gstr2B;
        if (key.Contains("GSTR3B")) return GstReturnType.Gstr3B;
        if (key.Contains("EINV")) return GstReturnType.Einvoice;
        if (key.Contains("GSTR1") || fileName.Contains("R1_", StringComparison.OrdinalIgnoreCase)) return GstReturnType.Gstr1;
        return null;
    }

    /// <summary>
    /// The JSON text of a .json file, or of every .json entry of a .zip.
    /// </summary>
    private static List<string> ReadJsonTexts(string path)
    {
        if (!Path.GetExtension(path).Equals(".zip", StringComparison.OrdinalIgnoreCase))
            return new List<string> { File.ReadAllText(path) };

        using var archive = ZipFile.OpenRead(path);
        return archive.Entries
            .Where(x => x.FullName.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            .Select(x =>
            {
                using var reader = new StreamReader(x.Open());
                return reader.ReadToEnd();
            })
            .ToList();
    }

    /// <summary>
    /// Yields (section, group, document) for a return section: each element of
    /// <paramref name="groupKey"/>, and each entry of its <paramref name="documentKey"/> array, or
    /// the element itself when that key is null.
    /// </summary>
    private static IEnumerable<(string Section, JsonElement Group, JsonElement Document)> Documents(JsonElement root, string groupKey, string? documentKey)
    {
        if (!root.TryGetProperty(groupKey, out var groups) || groups.ValueKind != JsonValueKind.Array)
            yield break;

        var section = groupKey.ToUpperInvariant();
        foreach (var group in groups.EnumerateArray())
        {
            if (documentKey is null)
            {
                yield return (section, group, group);
                continue;
            }

            if (group.TryGetProperty(documentKey, out var documents) && documents.ValueKind == JsonValueKind.Array)
            {
                foreach (var document in documents.EnumerateArray())
                    yield return (section, group, document);
            }
        }
    }

    /// <summary>
    /// The object under "data" when the root itself has none of the expected section keys.
    /// </summary>
    private static JsonElement Unwrap(JsonElement root, params string[] sectionKeys)
        => root.ValueKind == JsonValueKind.Object
           && !sectionKeys.Any(key => root.TryGetProperty(key, out _))
           && root.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Object
            ? data
            : root;

    /// <summary>
    /// Sums the line items ("items" or "itms", each optionally under itm_det / itmdtls) when there
    /// are any, else reads the amounts on the document itself. Tax keys are read as
    /// iamt/camt/samt/csamt or igst/cgst/sgst/cess.
    /// </summary>
    private static Amounts ReadAmounts(JsonElement document)
    {
        static Amounts Direct(JsonElement e) => new(
            Dec(e, "txval"), Dec(e, "iamt", "igst"), Dec(e, "camt", "cgst"), Dec(e, "samt", "sgst"), Dec(e, "csamt", "cess"));

        foreach (var itemsKey in new[] { "items", "itms" })
        {
            if (document.TryGetProperty(itemsKey, out var items) && items.ValueKind == JsonValueKind.Array && items.GetArrayLength() > 0)
            {
                var total = Amounts.Zero;
                foreach (var item in items.EnumerateArray())
                {
                    var detail = item.TryGetProperty("itm_det", out var d) || item.TryGetProperty("itmdtls", out d) ? d : item;
                    total += Direct(detail);
                }
                return total;
            }
        }

        return Direct(document);
    }

    private static DocumentCategory NoteCategory(string type)
    {
        var text = type.Trim().ToUpperInvariant();
        if (text is "C" or "ISDC" || text.Contains("CREDIT")) return DocumentCategory.CreditNote;
        if (text is "D" || text.Contains("DEBIT")) return DocumentCategory.DebitNote;
        return DocumentCategory.TaxInvoice;
    }

    private static string Str(JsonElement element, params string[] names)
    {
        foreach (var name in names)
        {
            if (element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value))
            {
                return value.ValueKind switch
                {
                    JsonValueKind.String => value.GetString()?.Trim() ?? string.Empty,
                    JsonValueKind.Number => value.GetRawText(),
                    _ => string.Empty
                };
            }
        }

        return string.Empty;
    }

    private static decimal Dec(JsonElement element, params string[] names)
    {
        foreach (var name in names)
        {
            if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(name, out var value))
                continue;
            if (value.ValueKind == JsonValueKind.Number && value.TryGetDecimal(out var number))
                return number;
            if (value.ValueKind == JsonValueKind.String)
                return ParseAmount(value.GetString());
        }

        return 0m;
    }

    /// <summary>
    /// Invariant number; rupee signs and thousands separators are ignored, anything else is 0.
    /// </summary>
    private static decimal ParseAmount(string? text)
        => decimal.TryParse((text ?? string.Empty).Replace("₹", string.Empty).Replace(",", string.Empty).Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var amount)
            ? amount
            : 0m;

    private static DateTime? ParsePeriod(string? period)
        => System.DateTime.TryParseExact((period ?? string.Empty).Split('|')[0].Trim(), "MMyyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed)
            ? parsed
            : null;

    private static string NormalizeKey(string value)
        => new((value ?? string.Empty).Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());

    private sealed record DownloadArtifact(JsonObject? Fields, List<string> Paths, GstReturnType? ReturnType, string Period);

    private sealed record SheetTable(string[] Headers, List<string[]> Rows);

    private readonly record struct Amounts(decimal Taxable, decimal Igst, decimal Cgst, decimal Sgst, decimal Cess)
    {
        public static Amounts Zero => default;

        public decimal Tax => Igst + Cgst + Sgst + Cess;

        public decimal Total => Taxable + Tax;

        public static Amounts operator +(Amounts a, Amounts b)
            => new(a.Taxable + b.Taxable, a.Igst + b.Igst, a.Cgst + b.Cgst, a.Sgst + b.Sgst, a.Cess + b.Cess);

        public static Amounts operator -(Amounts a, Amounts b)
            => new(a.Taxable - b.Taxable, a.Igst - b.Igst, a.Cgst - b.Cgst, a.Sgst - b.Sgst, a.Cess - b.Cess);
    }

    /// <summary>
    /// Table 3.1(a), (b), (d) and 4 figures are tax; 3.1(c) and (e) are the supply values, as the
    /// filing center compares them.
    /// </summary>
    private sealed record Gstr3bFigures(
        Amounts Output,
        Amounts Itc,
        decimal Table31A,
        decimal Table31B,
        decimal Table31C,
        decimal Table31D,
        decimal Table31E,
        decimal Table4A1,
        decimal Table4A2,
        decimal Table4A3,
        decimal Table4A4,
        decimal Table4A5,
        decimal Table4B1,
        decimal Table4B2,
        decimal Table4D1,
        decimal Table4D2)
    {
        /// <summary>
        /// The keys the 3B reconciliation and the ITC summary builder read from a raw row.
        /// </summary>
        public Dictionary<string, object> ToRawFigures(string period) => new()
        {
            ["return_period"] = period,
            ["outward_cgst"] = Output.Cgst,
            ["outward_sgst"] = Output.Sgst,
            ["outward_igst"] = Output.Igst,
            ["outward_cess"] = Output.Cess,
            ["itc_cgst"] = Itc.Cgst,
            ["itc_sgst"] = Itc.Sgst,
            ["itc_igst"] = Itc.Igst,
            ["itc_cess"] = Itc.Cess
        };
    }
}
