/*
 * Posts the checked rows of a manual import into the raw-data stores that reconciliation reads,
 * and filters book and portal invoices down to a reconciliation scope. ProcessManualImportAsync
 * loads the import history with its batches and turns each Valid or Corrected staging row into a
 * flat record dictionary. It then branches on the import type: GSTR-2B and e-invoice imports
 * replace the earlier "Manual" raw row for the company and financial year, and GSTR-1 adds a row
 * keyed by period and worksheet. GSTR-3B and manual return imports add a raw row of summed tax
 * columns plus a new current version of that period's 3B summary. The history is marked completed
 * and posted, and everything is saved by the single SaveChangesAsync at the end. The filter
 * methods apply the scope's date mode: book invoices map a period string to a date through
 * GetResolvedInvoiceDate, while portal invoices defer to Gstr2bReconciliationRules.
 */
using GSTCompliance.Domain.Entities;
using GSTCompliance.Domain.Interfaces.Repositories;
using GSTCompliance.Domain.Enums;
using GSTCompliance.Application.Common.Security;
using GSTCompliance.Application.Features.Reconciliation.DTOs;
using GSTCompliance.Application.Common.Interfaces;
using System.Text.Json;
using System.Globalization;

namespace GSTCompliance.Application.Services;

public partial class GstReconciliationService : IGstReconciliationService
{
    /// <summary>
    /// Throws InvalidOperationException when the history id is unknown; the only call to the unit
    /// of work's SaveChangesAsync is the last step.
    /// </summary>
    public async Task ProcessManualImportAsync(Guid importHistoryId, CancellationToken cancellationToken = default)
    {
        // The permission check runs before the history is read, so nothing is looked up for a
        // caller who fails it.
        GSTCompliance.Application.Common.Security.Permissions.Demand(_currentUser, "Import:Create");
        var history = await _importHistoryRepository.GetDetailsAsync(importHistoryId, cancellationToken);
        if (history == null)
        {
            throw new InvalidOperationException("Import history not found.");
        }

        // Extract CORRECTED and VALID staging rows; INVALID rows are never posted
        var rows = history.Batches.SelectMany(x => x.StagingRows)
            .Where(x => x.Status == ImportRowStatus.Corrected || x.Status == ImportRowStatus.Valid)
            .OrderBy(x => x.RowNumber)
            .ToList();

        // Rows were ordered by RowNumber, so records keep sheet order and rows[0] below is the
        // lowest-numbered posted row. One row usually yields one entry here, but a GSTR-1 row with
        // nil, exempt or non-GST values yields disclosure entries instead of its own record.
        var records = new List<Dictionary<string, object>>();

        foreach (var row in rows)
        {
            // Keys absent from the mapped values come back as null from GetValueOrDefault, which
            // the ?? chains below turn into empty strings.
            var values = ReadMappedValues(row.MappedDataJson);

            // Extract base info
            var gstin = values.GetValueOrDefault("GSTIN") ?? string.Empty;
            // The first non-null of SupplierName and CustomerName wins, so a row carrying only
            // CustomerName still fills the party name slot of the record.
            var supplierName = values.GetValueOrDefault("SupplierName") ?? values.GetValueOrDefault("CustomerName") ?? string.Empty;
            var invoiceNumber = values.GetValueOrDefault("InvoiceNumber") ?? string.Empty;
            var invoiceDate = values.GetValueOrDefault("InvoiceDate") ?? string.Empty;

            // B2C/unregistered rows carry no GSTIN so downstream reconciliation
            // categorizes them as B2C/URD instead of defaulting to 'B2B'.
            if (history.ImportType == ImportType.Gstr1)
            {
                bool isB2c = false;
                string supplyType = values.GetValueOrDefault("SupplyType") ?? string.Empty;

                // SupplyType is tested first: any value containing "B2C" or "Consumer", case
                // ignored (for example "b2cs"), marks the row B2C whatever its GSTIN holds.
                if (supplyType.Contains("B2C", StringComparison.OrdinalIgnoreCase) ||
                    supplyType.Contains("Consumer", StringComparison.OrdinalIgnoreCase))
                {
                    isB2c = true;
                }
                else if (string.IsNullOrWhiteSpace(gstin) ||
                         string.Equals(gstin, "URD", StringComparison.OrdinalIgnoreCase) ||
                         string.Equals(gstin, "UR", StringComparison.OrdinalIgnoreCase) ||
                         string.Equals(gstin, "Unregistered", StringComparison.OrdinalIgnoreCase) ||
                         string.Equals(gstin, "Consumer", StringComparison.OrdinalIgnoreCase) ||
                         (!string.IsNullOrWhiteSpace(supplierName) && string.Equals(gstin, supplierName, StringComparison.OrdinalIgnoreCase)))
                {
                    // Otherwise the GSTIN cell decides: a blank cell, one of the unregistered
                    // markers, or a GSTIN equal to the party name (both "Walk-in", for example)
                    // counts as B2C.
                    isB2c = true;
                }

                if (isB2c)
                {
                    gstin = string.Empty; // Treat as URD/B2C!
                }
            }

            // The tax columns are parsed one by one; the invoice value below is rebuilt from them
            // when it comes out as zero.
            var taxableValue = ParseDecimal(values.GetValueOrDefault("TaxableValue"));
            var cgst = ParseDecimal(values.GetValueOrDefault("CGST"));
            var sgst = ParseDecimal(values.GetValueOrDefault("SGST"));
            var igst = ParseDecimal(values.GetValueOrDefault("IGST"));
            var cess = ParseDecimal(values.GetValueOrDefault("Cess"));
            var invoiceValue = ParseDecimal(values.GetValueOrDefault("InvoiceValue"));
            
            // Worked example: taxable 1000, CGST 90, SGST 90, IGST and Cess 0, InvoiceValue parsed
            // as 0 gives 1180. A nonzero InvoiceValue is kept even when it differs from the sum.
            if (invoiceValue == 0) 
            {
                invoiceValue = taxableValue + cgst + sgst + igst + cess; // Fallback calc
            }

            // New GSTR-1 specific classification fields
            var isRcmStr = values.GetValueOrDefault("IsRcm") ?? string.Empty;
            // Only "Yes", "Y" or "True" (case ignored) set the flag; "1", "No" or a blank cell
            // give false.
            var isRcm = string.Equals(isRcmStr, "Yes", StringComparison.OrdinalIgnoreCase) || string.Equals(isRcmStr, "Y", StringComparison.OrdinalIgnoreCase) || string.Equals(isRcmStr, "True", StringComparison.OrdinalIgnoreCase);

            var docCategory = values.GetValueOrDefault("DocumentCategory") ?? string.Empty;
            // Row columns beat the history's return period. ?? skips only null, so a present but
            // empty ReturnPeriod value ends the chain and is kept.
            var retPeriod = values.GetValueOrDefault("ReturnPeriod") ?? values.GetValueOrDefault("TaxPeriod") ?? values.GetValueOrDefault("Period") ?? history.ReturnPeriod ?? string.Empty;
            // The last resort classifies the section from the import type and worksheet name.
            var gstr1Sec = values.GetValueOrDefault("Gstr1Section") ?? values.GetValueOrDefault("Section") ?? history.SectionCode ?? ReturnSectionClassifier.Classify(history.ImportType, history.WorksheetName).SectionCode ?? string.Empty;
            
            // Runs only for GSTR-1 rows with no DocumentCategory value. The credit test comes
            // first, so NoteType "D" on a section starting "CDNR" still gives CreditNote; "D" or
            // "debit" elsewhere gives DebitNote, and anything else gives TaxInvoice.
            if (history.ImportType == ImportType.Gstr1 && string.IsNullOrWhiteSpace(docCategory))
            {
                var noteType = values.GetValueOrDefault("NoteType") ?? string.Empty;
                if (noteType.Equals("C", StringComparison.OrdinalIgnoreCase) || noteType.Contains("credit", StringComparison.OrdinalIgnoreCase) || gstr1Sec.StartsWith("CDNR", StringComparison.OrdinalIgnoreCase))
                {
                    docCategory = DocumentCategory.CreditNote.ToString();
                }
                else if (noteType.Equals("D", StringComparison.OrdinalIgnoreCase) || noteType.Contains("debit", StringComparison.OrdinalIgnoreCase))
                {
                    docCategory = DocumentCategory.DebitNote.ToString();
                }
                else
                {
                    docCategory = DocumentCategory.TaxInvoice.ToString();
                }
            }
            var supCat = values.GetValueOrDefault("SupplyCategory") ?? string.Empty;
            var portCode = values.GetValueOrDefault("PortCode") ?? string.Empty;
            var boeNumber = values.GetValueOrDefault("BillOfEntryNumber") ?? string.Empty;
            var boeDate = values.GetValueOrDefault("BillOfEntryDate") ?? string.Empty;
            var linkedInvNo = values.GetValueOrDefault("ParentInvoiceNumber") ?? string.Empty;
            var linkedInvDate = values.GetValueOrDefault("ParentInvoiceDate") ?? string.Empty;

            // This key set is the shape stored in RawJson for every record. SupplyType is re-read
            // from the row, so B2C detection above changes only the GSTIN, not the stored supply
            // type.
            var manualRecord = new Dictionary<string, object>
            {
                { "SupplierGSTIN", gstin },
                { "SupplierName", supplierName },
                { "InvoiceNumber", invoiceNumber },
                { "InvoiceDate", invoiceDate },
                { "TaxableValue", taxableValue },
                { "CGST", cgst },
                { "SGST", sgst },
                { "IGST", igst },
                { "Cess", cess },
                { "InvoiceValue", invoiceValue },
                { "ReturnPeriod", retPeriod },
                { "Gstr1Section", gstr1Sec },
                { "SupplyType", values.GetValueOrDefault("SupplyType") ?? string.Empty },
                { "IsRcm", isRcm },
                { "DocumentCategory", docCategory },
                { "SupplyCategory", supCat },
                { "PortCode", portCode },
                { "BillOfEntryNumber", boeNumber },
                { "BillOfEntryDate", boeDate },
                { "ParentInvoiceNumber", linkedInvNo },
                { "ParentInvoiceDate", linkedInvDate }
            };

            // GSTR-1 Non-B2B Granular Disclosures Split
            if (history.ImportType == ImportType.Gstr1)
            {
                var nilValue = ParseDecimal(values.GetValueOrDefault("NilRatedValue"));
                var exemptValue = ParseDecimal(values.GetValueOrDefault("ExemptedValue"));
                var nonGstValue = ParseDecimal(values.GetValueOrDefault("NonGstValue"));

                // When any of the three values is nonzero, the helper is called for all three,
                // zero ones included, and continue skips adding manualRecord itself. The row's
                // invoice-level figures then reach RawJson only through what those calls add.
                if (nilValue != 0 || exemptValue != 0 || nonGstValue != 0)
                {
                    AddManualGstr1DisclosureRecord(records, manualRecord, nilValue, "NIL", DocumentCategory.NilRated, retPeriod, row.RowNumber);
                    AddManualGstr1DisclosureRecord(records, manualRecord, exemptValue, "EXEMPT", DocumentCategory.ExemptSupply, retPeriod, row.RowNumber);
                    AddManualGstr1DisclosureRecord(records, manualRecord, nonGstValue, "NON-GST", DocumentCategory.NonGstSupply, retPeriod, row.RowNumber);
                    continue;
                }
            }

            records.Add(manualRecord);
        }

        // The dictionary holds the records list by reference, so changes made to the list after
        // this point show up whenever jsonObject is serialized again.
        var jsonObject = new Dictionary<string, object> { { "records", records } };
        // This JSON is stored for GSTR-2B and GSTR-1; e-invoices store the same records with the
        // recipient keys added. The manual return branch serializes its own totals.
        var jsonString = JsonSerializer.Serialize(jsonObject);

        // Fetch company GSTIN as fallback
        var company = await _companyRepository.GetByIdAsync(history.CompanyId, cancellationToken);
        // A missing company leaves the raw rows with an empty GSTIN.
        var companyGstin = company?.GSTIN ?? string.Empty;

        if (history.ImportType == ImportType.Gstr2B)
        {
            // A re-import replaces the earlier one: every "Manual" 2B row for this company and
            // financial year is loaded and deleted before the new row is added.
            var existing2Bs = _gstr2bRepository.Query()
                .Where(x => x.CompanyId == history.CompanyId && x.FinancialYearId == history.FinancialYearId && x.Period == "Manual").ToList();
            foreach (var item in existing2Bs)
            {
                await _gstr2bRepository.DeleteAsync(item, cancellationToken);
            }

            // Period "Manual" is the value the delete above matches, which ties later re-imports
            // to this row.
            var rawData2B = new Gstr2bRawData
            {
                CompanyId = history.CompanyId,
                FinancialYearId = history.FinancialYearId,
                GstSyncJobId = Guid.Empty,
                Gstin = companyGstin,
                Period = "Manual",
                RawJson = jsonString,
                DownloadedAt = DateTime.UtcNow
            };
            await _gstr2bRepository.AddAsync(rawData2B, cancellationToken);
        }
        else if (history.ImportType == ImportType.Gstr1)
        {
            // GSTR-1 rows are never deleted here; each import adds a row whose Period key comes
            // from the first posted row only, even though each record keeps its own ReturnPeriod.
            string targetPeriod = "Manual";
            if (rows.Count > 0)
            {
                var values = ReadMappedValues(rows[0].MappedDataJson);
                var rawPeriod = values.GetValueOrDefault("ReturnPeriod") ?? values.GetValueOrDefault("TaxPeriod") ?? values.GetValueOrDefault("Period") ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(rawPeriod))
                {
                    // "MMyyyy" is tried first, so "042024" is kept as is. Other text goes through
                    // general date parsing, invariant then current culture: "2024-04-15" becomes
                    // "042024". Unparseable text leaves "Manual".
                    if (DateTime.TryParseExact(rawPeriod, "MMyyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var p))
                    {
                        targetPeriod = p.ToString("MMyyyy");
                    }
                    else if (DateTime.TryParse(rawPeriod, CultureInfo.InvariantCulture, DateTimeStyles.None, out var p2) ||
                             DateTime.TryParse(rawPeriod, CultureInfo.CurrentCulture, DateTimeStyles.None, out p2))
                    {
                        targetPeriod = p2.ToString("MMyyyy");
                    }
                }
            }
            // For example period "042024" and worksheet "B2B" give "042024|B2B", so sheets of one
            // period land in separate raw rows.
            var sheetSuffix = !string.IsNullOrEmpty(history.WorksheetName) ? $"|{history.WorksheetName}" : "";
            var uniquePeriod = targetPeriod + sheetSuffix;

            var rawData1 = new Gstr1RawData
            {
                CompanyId = history.CompanyId,
                FinancialYearId = history.FinancialYearId,
                GstSyncJobId = Guid.Empty,
                Gstin = companyGstin,
                Period = uniquePeriod,
                RawJson = jsonString,
                DownloadedAt = DateTime.UtcNow
            };
            await _gstr1Repository.AddAsync(rawData1, cancellationToken);
        }
        else if (history.ImportType == ImportType.EInvoice)
        {
            // As for GSTR-2B, a re-import replaces the earlier manual rows. The e-invoice reader
            // takes the party (the recipient here) from CustomerGSTIN and CustomerName.
            foreach (var item in _einvoiceRepository.Query().Where(x => x.CompanyId == history.CompanyId && x.FinancialYearId == history.FinancialYearId && x.Period == "Manual").ToList())
            {
                await _einvoiceRepository.DeleteAsync(item, cancellationToken);
            }

            // Copies SupplierGSTIN and SupplierName into the customer keys of each record in
            // place. Since jsonObject shares this list, it is serialized again below instead of
            // reusing jsonString, which lacks the new keys.
            records.ForEach(x => (x["CustomerGSTIN"], x["CustomerName"]) = (x["SupplierGSTIN"], x["SupplierName"]));
            var rawDataEinv = new EinvoiceRawData
            {
                CompanyId = history.CompanyId,
                FinancialYearId = history.FinancialYearId,
                GstSyncJobId = Guid.Empty,
                Gstin = companyGstin,
                Period = "Manual",
                RawJson = JsonSerializer.Serialize(jsonObject),
                DownloadedAt = DateTime.UtcNow
            };
            await _einvoiceRepository.AddAsync(rawDataEinv, cancellationToken);
        }
        else if (history.ImportType is ImportType.Gstr3B or ImportType.ManualReturnData)
        {
            // Unlike GSTR-1, the default here is the history's return period, and it falls back to
            // "Manual" only when that is null; a parseable period on the first row still overrides
            // it.
            var targetPeriod = history.ReturnPeriod ?? "Manual";
            if (rows.Count > 0)
            {
                var values = ReadMappedValues(rows[0].MappedDataJson);
                var rawPeriod = values.GetValueOrDefault("ReturnPeriod") ?? values.GetValueOrDefault("TaxPeriod") ?? values.GetValueOrDefault("Period") ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(rawPeriod))
                {
                    if (DateTime.TryParseExact(rawPeriod, "MMyyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var p))
                    {
                        targetPeriod = p.ToString("MMyyyy");
                    }
                    else if (DateTime.TryParse(rawPeriod, CultureInfo.InvariantCulture, DateTimeStyles.None, out var p2) ||
                             DateTime.TryParse(rawPeriod, CultureInfo.CurrentCulture, DateTimeStyles.None, out p2))
                    {
                        targetPeriod = p2.ToString("MMyyyy");
                    }
                }
            }

            var sectionSuffix = !string.IsNullOrWhiteSpace(history.SectionCode) ? "|" + history.SectionCode : string.Empty;
            var sheetSuffix = !string.IsNullOrEmpty(history.WorksheetName) ? "|" + history.WorksheetName : string.Empty;
            // For example "042024|3.1|Sheet1|v2"; section, worksheet and section version all go
            // into the key, so each section version gets its own raw row.
            var uniquePeriod = $"{targetPeriod}{sectionSuffix}{sheetSuffix}|v{history.SectionVersion}";
            decimal outwardCgst = 0, outwardSgst = 0, outwardIgst = 0, outwardCess = 0;
            decimal itcCgst = 0, itcSgst = 0, itcIgst = 0, itcCess = 0;
            bool hasOutward = false, hasItc = false;

            foreach (var row in rows)
            {
                var values = ReadMappedValues(row.MappedDataJson);
                // A flag is set when any row has non-blank text in any column of its group. This
                // tells a group left out of the sheet, which keeps the prior summary's figures
                // below, apart from one given as zero.
                hasOutward |= new[] { "OutwardCGST", "OutwardSGST", "OutwardIGST", "OutwardCess" }.Any(k => !string.IsNullOrWhiteSpace(values.GetValueOrDefault(k)));
                hasItc |= new[] { "ItcCGST", "ItcSGST", "ItcIGST", "ItcCess" }.Any(k => !string.IsNullOrWhiteSpace(values.GetValueOrDefault(k)));
                // The totals sum every posted row, so a sheet split across several lines adds up
                // its figures.
                outwardCgst += ParseDecimal(values.GetValueOrDefault("OutwardCGST"));
                outwardSgst += ParseDecimal(values.GetValueOrDefault("OutwardSGST"));
                outwardIgst += ParseDecimal(values.GetValueOrDefault("OutwardIGST"));
                outwardCess += ParseDecimal(values.GetValueOrDefault("OutwardCess"));
                itcCgst += ParseDecimal(values.GetValueOrDefault("ItcCGST"));
                itcSgst += ParseDecimal(values.GetValueOrDefault("ItcSGST"));
                itcIgst += ParseDecimal(values.GetValueOrDefault("ItcIGST"));
                itcCess += ParseDecimal(values.GetValueOrDefault("ItcCess"));
            }

            var rawJsonDict = new Dictionary<string, object>
            {
                { "return_period", targetPeriod },
                { "section_code", history.SectionCode! },
                { "movement_type", history.ReturnMovementType.ToString() },
                { "section_version", history.SectionVersion },
                { "source_import_history_id", history.Id },
                { "outward_cgst", outwardCgst },
                { "outward_sgst", outwardSgst },
                { "outward_igst", outwardIgst },
                { "outward_cess", outwardCess },
                { "itc_cgst", itcCgst },
                { "itc_sgst", itcSgst },
                { "itc_igst", itcIgst },
                { "itc_cess", itcCess }
            };

            // The raw row stores the imported totals only; carried-over summary figures are
            // applied after this point and do not reach RawJson.
            var rawData = new Gstr3bRawData
            {
                CompanyId = history.CompanyId,
                FinancialYearId = history.FinancialYearId,
                GstSyncJobId = Guid.Empty,
                Gstin = companyGstin,
                Period = uniquePeriod,
                RawJson = JsonSerializer.Serialize(rawJsonDict),
                DownloadedAt = DateTime.UtcNow
            };

            await _gstr3bRepository.AddAsync(rawData, cancellationToken);

            // Update Summary table
            var existingSummaries = _summaryRepository.Query().Where(x =>
                x.CompanyId == history.CompanyId &&
                x.FinancialYearId == history.FinancialYearId &&
                x.TaxPeriod == targetPeriod).ToList();
            
            // Columns this import does not carry keep the figures of the current summary.
            var priorSummary = existingSummaries.FirstOrDefault(x => x.IsCurrentVersion);
            // Example: an import with only ITC columns on a period whose current summary has
            // OutputIGST 500 keeps 500 as output IGST, while ITC comes from the import. Without a
            // current summary the missing group stays zero.
            if (priorSummary != null && !hasOutward)
            {
                outwardCgst = priorSummary.OutputCGST;
                outwardSgst = priorSummary.OutputSGST;
                outwardIgst = priorSummary.OutputIGST;
                outwardCess = priorSummary.OutputCESS;
            }
            if (priorSummary != null && !hasItc)
            {
                itcCgst = priorSummary.ClaimedCGST;
                itcSgst = priorSummary.ClaimedSGST;
                itcIgst = priorSummary.ClaimedIGST;
                itcCess = priorSummary.ClaimedCESS;
            }

            // Every existing version for the period is cleared before the new one is added, so
            // only the new summary ends up current.
            foreach (var mSummary in existingSummaries)
            {
                mSummary.IsCurrentVersion = false;
                await _summaryRepository.UpdateAsync(mSummary, cancellationToken);
            }

            // The version is the highest existing number plus one, so versions 1 and 3 lead to 4,
            // and the first summary for a period is 1. Table4A and Table4A5 both take the ITC
            // total, and Table31A takes the output total. A null FinancialYearId on the history
            // becomes Guid.Empty.
            var summaryVersion = new Gstr3bSummary
            {
                CompanyId = history.CompanyId,
                FinancialYearId = history.FinancialYearId ?? Guid.Empty,
                TaxPeriod = targetPeriod,
                Version = existingSummaries.Count == 0 ? 1 : existingSummaries.Max(x => x.Version) + 1,
                IsCurrentVersion = true,
                FilingStatus = "Filed",
                SourceRawDataId = rawData.Id,
                ClaimedCGST = itcCgst,
                ClaimedSGST = itcSgst,
                ClaimedIGST = itcIgst,
                ClaimedCESS = itcCess,
                Table4A = itcCgst + itcSgst + itcIgst + itcCess,
                Table4A5 = itcCgst + itcSgst + itcIgst + itcCess,
                OutputCGST = outwardCgst,
                OutputSGST = outwardSgst,
                OutputIGST = outwardIgst,
                OutputCESS = outwardCess,
                Table31A = outwardCgst + outwardSgst + outwardIgst + outwardCess,
                CreatedOn = DateTime.UtcNow
            };
            await _summaryRepository.AddAsync(summaryVersion, cancellationToken);
        }

        // These statuses are set for every import type, including any not matched by the branches
        // above.
        history.Status = ImportStatus.Completed;
        history.PostingStatus = ReturnPostingStatus.Posted;
        await _importHistoryRepository.UpdateAsync(history, cancellationToken);
        // All deletes, adds and updates made above are saved together in this one call.
        await _unitOfWork.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// In period modes the resolved date (the parsed period, or the invoice date when it can't be
    /// parsed) must fall within StartDate to EndDate, both ends inclusive. In financial-year mode
    /// the raw invoice date is used instead.
    /// </summary>
    private static List<PurchaseInvoice> FilterPurchaseInvoices(IEnumerable<PurchaseInvoice> invoices, ReconciliationScope scope)
    {
        var filtered = new List<PurchaseInvoice>();
        foreach (var inv in invoices)
        {
            var resolvedDate = GetResolvedInvoiceDate(inv.InvoiceDate, inv.ReturnPeriod, inv.ReturnPeriod, scope.DateMode);
            if (scope.DateMode == ScopeType.ReturnPeriod || scope.DateMode == ScopeType.ClaimPeriod)
            {
                // Period bucketing: Wide pull but filter in memory against the target period month
                if (resolvedDate >= scope.StartDate && resolvedDate <= scope.EndDate)
                {
                    filtered.Add(inv);
                }
            }
            else // InvoiceDateWithinFinancialYear
            {
                // In financial-year mode, invoices dated after EndDate are always excluded.
                // Earlier-dated ones get through only when the cross-year flag is set.
                var isWithinFy = inv.InvoiceDate >= scope.StartDate && inv.InvoiceDate <= scope.EndDate;
                // Example with a financial year from April 2024 to March 2025: an invoice dated
                // February 2024 passes only when the cross-year flag is set, and one dated April
                // 2025 never passes.
                var isAfterFy = inv.InvoiceDate > scope.EndDate;

                if (!isAfterFy)
                {
                    if (isWithinFy || scope.IncludeCrossFinancialYearTransactions)
                    {
                        // Apply cross-year period bucket filtering condition if specified, otherwise just bounds guard
                        if (resolvedDate <= scope.EndDate)
                        {
                            filtered.Add(inv);
                        }
                    }
                }
            }
        }
        return filtered;
    }

    /// <summary>
    /// Applies the same rules as FilterPurchaseInvoices, with BookPeriod used as the period in both
    /// return-period and claim-period modes.
    /// </summary>
    private static List<SalesInvoice> FilterSalesInvoices(IEnumerable<SalesInvoice> invoices, ReconciliationScope scope)
    {
        var filtered = new List<SalesInvoice>();
        foreach (var inv in invoices)
        {
            var resolvedDate = GetResolvedInvoiceDate(inv.InvoiceDate, inv.BookPeriod, inv.BookPeriod, scope.DateMode);
            if (scope.DateMode == ScopeType.ReturnPeriod || scope.DateMode == ScopeType.ClaimPeriod)
            {
                // Period bucketing: Wide pull but filter in memory against the target period month
                if (resolvedDate >= scope.StartDate && resolvedDate <= scope.EndDate)
                {
                    filtered.Add(inv);
                }
            }
            else // InvoiceDateWithinFinancialYear
            {
                // As for purchases: invoices dated after EndDate are dropped, and earlier ones
                // pass only when they fall within the year or the cross-year flag is set.
                var isWithinFy = inv.InvoiceDate >= scope.StartDate && inv.InvoiceDate <= scope.EndDate;
                var isAfterFy = inv.InvoiceDate > scope.EndDate;

                if (!isAfterFy)
                {
                    if (isWithinFy || scope.IncludeCrossFinancialYearTransactions)
                    {
                        // Apply cross-year period bucket filtering condition if specified, otherwise just bounds guard
                        if (resolvedDate <= scope.EndDate)
                        {
                            filtered.Add(inv);
                        }
                    }
                }
            }
        }
        return filtered;
    }

    /// <summary>
    /// Keeps a portal invoice only when Gstr2bReconciliationRules accepts both its document and its
    /// date against the scope; both tests must pass.
    /// </summary>
    private static List<GstReconciliationService.Gstr2BInvoice> FilterGstInvoices(IEnumerable<GstReconciliationService.Gstr2BInvoice> invoices, ReconciliationScope scope)
    {
        var filtered = new List<GstReconciliationService.Gstr2BInvoice>();
        foreach (var inv in invoices)
        {
            if (Gstr2bReconciliationRules.IsValidPortalDocument(inv.DocumentCategory, inv.InvoiceNumber) &&
                Gstr2bReconciliationRules.IsInScope(inv.InvoiceDate, inv.ReturnPeriod, scope.StartDate, scope.EndDate, scope.DateMode, scope.IncludeCrossFinancialYearTransactions))
            {
                filtered.Add(inv);
            }
        }
        return filtered;
    }

    /// <summary>
    /// In return and claim modes the result is the date ParsePeriodToFirstOfMonth gives for the
    /// period string, or invoiceDate when it gives null. Financial-year mode and any other mode
    /// return invoiceDate unchanged.
    /// </summary>
    private static DateTime GetResolvedInvoiceDate(DateTime invoiceDate, string? returnPeriod, string? claimPeriod, ScopeType mode)
    {
        switch (mode)
        {
            case ScopeType.ReturnPeriod:
                return ParsePeriodToFirstOfMonth(returnPeriod) ?? invoiceDate;
            case ScopeType.ClaimPeriod:
                return ParsePeriodToFirstOfMonth(claimPeriod) ?? invoiceDate;
            case ScopeType.InvoiceDateWithinFinancialYear:
            default:
                return invoiceDate;
        }
    }
}
