/*
 * Turns one Tally voucher DTO into a TallyGSTTransaction entity tied to a company, financial year,
 * source company and GST registration. Normalize maps the voucher type to a document type and
 * matches each ledger against the mapping list to get its tax classification. It copies the
 * voucher's tax lines, or derives one from tax-head ledgers when there are none. It then computes
 * status, GST relevance and source state from those results and attaches the ledgers and tax
 * lines. The helpers are static and keep no state; status and relevance must run after ledgers and
 * tax lines are built, since both read them.
 */
using System.Text.Json;
using GSTCompliance.Application.Features.Tally.DTOs;
using GSTCompliance.Application.Services;
using GSTCompliance.Domain.Entities;
using GSTCompliance.Domain.Enums;

namespace GSTCompliance.Application.Services;

public sealed class TallyGSTTransactionNormalizer : ITallyGSTTransactionNormalizer
{
    public TallyGSTTransaction Normalize(
        TallyVoucherDto voucher,
        Company gstEntity,
        FinancialYear financialYear,
        TallySourceCompany sourceCompany,
        TallyGSTRegistration gstRegistration,
        IReadOnlyCollection<TallyLedgerMapping> ledgerMappings)
    {
        ArgumentNullException.ThrowIfNull(voucher);
        ArgumentNullException.ThrowIfNull(gstEntity);
        ArgumentNullException.ThrowIfNull(financialYear);
        ArgumentNullException.ThrowIfNull(sourceCompany);
        ArgumentNullException.ThrowIfNull(gstRegistration);

        var documentType = MapDocumentType(voucher.VoucherType);
        // ToList runs the mapping lookup once per ledger, so the later Any checks and the attach
        // loop reuse the results instead of matching again.
        var ledgers = voucher.LedgerEntries.Select(x => NormalizeLedger(x, sourceCompany.Id, gstRegistration.Id, ledgerMappings)).ToList();
        var taxLines = voucher.TaxLines.Select(NormalizeTaxLine).ToList();
        // The XML source reads no tax lines, so one is then derived from the ledgers mapped to a tax head.
        if (taxLines.Count == 0 && DeriveTaxLine(voucher, ledgers) is { } derived) taxLines.Add(derived);
        // This runs after derivation because a derived line marked Classified can raise the status
        // from PartiallyClassified to Classified.
        var status = CalculateStatus(voucher, documentType, ledgers, taxLines);

        // Blank or missing document number, document date and company GSTIN fall back to the
        // voucher number, the voucher date and the registration's GSTIN. IsGSTRelevant keeps the
        // voucher's own flag when set and is inferred only when it is null. The JSON records the
        // raw GST flags plus ledger and tax-line counts as seen at capture time.
        var transaction = new TallyGSTTransaction
        {
            CompanyId = gstEntity.Id,
            FinancialYearId = financialYear.Id,
            TallySourceCompanyId = sourceCompany.Id,
            TallyGSTRegistrationId = gstRegistration.Id,
            MasterId = voucher.MasterId,
            AlterId = voucher.AlterId,
            SourceVoucherIdentifier = voucher.SourceVoucherIdentifier,
            VoucherNumber = voucher.VoucherNumber,
            VoucherType = voucher.VoucherType,
            VoucherDate = voucher.VoucherDate,
            DocumentType = documentType,
            DocumentNumber = string.IsNullOrWhiteSpace(voucher.DocumentNumber) ? voucher.VoucherNumber : voucher.DocumentNumber,
            DocumentDate = voucher.DocumentDate ?? voucher.VoucherDate,
            DocumentValue = voucher.DocumentValue,
            OriginalDocumentNumber = voucher.OriginalDocumentNumber,
            OriginalDocumentDate = voucher.OriginalDocumentDate,
            PartyName = voucher.PartyName,
            PartyGSTIN = voucher.GSTContext.PartyGSTIN,
            PartyState = voucher.PartyState,
            CompanyGSTIN = string.IsNullOrWhiteSpace(voucher.GSTContext.CompanyGSTIN) ? gstRegistration.GSTIN : voucher.GSTContext.CompanyGSTIN,
            GSTRegistration = voucher.GSTContext.GSTRegistration,
            PlaceOfSupply = voucher.GSTContext.PlaceOfSupply,
            RateOfInvoiceTax = voucher.GSTContext.RateOfInvoiceTax,
            VoucherGSTClass = voucher.GSTContext.VoucherGSTClass,
            GSTStatusApplicable = voucher.GSTContext.GSTStatusApplicable,
            IsReverseCharge = voucher.GSTContext.IsReverseCharge,
            IsGSTRelevant = voucher.IsGSTRelevant ?? DetermineGstRelevance(voucher, ledgers, taxLines),
            IsCancelled = voucher.IsCancelled,
            IsOptional = voucher.IsOptional,
            IsModified = voucher.IsModified,
            ClassificationStatus = status,
            SourceState = CalculateSourceState(voucher, documentType),
            SourceCapturedAt = DateTime.UtcNow,
            SourceClassificationJson = JsonSerializer.Serialize(new
            {
                gstStatusApplicable = voucher.GSTContext.GSTStatusApplicable,
                gstClass = voucher.GSTContext.VoucherGSTClass,
                gstRelevance = voucher.IsGSTRelevant,
                ledgerCount = ledgers.Count,
                taxLineCount = taxLines.Count
            })
        };

        // The initializer does not set the child collections, so the ledgers and tax lines are
        // added after the entity is built.
        foreach (var ledger in ledgers)
            transaction.Ledgers.Add(ledger);

        foreach (var taxLine in taxLines)
            transaction.TaxLines.Add(taxLine);

        return transaction;
    }

    /// <summary>
    /// A mapping matches on source company and case-insensitive ledger name, and either targets
    /// this registration or has no registration. Ordering by the bool puts an exact registration
    /// match first: if "Output CGST" has both a registration-specific and a registration-free
    /// mapping, the specific one wins. Equal-ranked matches keep input order because the sort is
    /// stable. With no match, the ledger becomes Unmapped with Unknown classification.
    /// </summary>
    private static TallyGSTTransactionLedger NormalizeLedger(
        TallyLedgerEntryDto ledger,
        Guid sourceCompanyId,
        Guid registrationId,
        IReadOnlyCollection<TallyLedgerMapping> mappings)
    {
        var mapping = mappings
            .Where(x => x.TallySourceCompanyId == sourceCompanyId && (x.TallyGSTRegistrationId == registrationId || x.TallyGSTRegistrationId is null) && string.Equals(x.TallyLedgerName, ledger.LedgerName, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(x => x.TallyGSTRegistrationId == registrationId)
            .FirstOrDefault();

        return new TallyGSTTransactionLedger
        {
            TallySourceCompanyId = sourceCompanyId,
            TallyGSTRegistrationId = registrationId,
            LedgerName = ledger.LedgerName,
            Amount = ledger.Amount,
            IsDebit = ledger.IsDebit,
            IsCredit = ledger.IsCredit,
            MappingStatus = mapping?.MappingStatus ?? TallyLedgerMappingStatus.Unmapped,
            TaxClassification = mapping?.TaxClassification ?? TallyTaxClassification.Unknown
        };
    }

    /// <summary>
    /// Copies the values one for one, keeping the source's own classification status, which
    /// CalculateStatus later reads.
    /// </summary>
    private static TallyGSTTransactionTaxLine NormalizeTaxLine(TallyTaxLineDto taxLine)
    {
        return new TallyGSTTransactionTaxLine
        {
            TaxRate = taxLine.TaxRate,
            TaxableValue = taxLine.TaxableValue,
            CGST = taxLine.CGST,
            SGST = taxLine.SGST,
            IGST = taxLine.IGST,
            Cess = taxLine.Cess,
            ClassificationSource = taxLine.ClassificationSource,
            ClassificationStatus = taxLine.ClassificationStatus
        };
    }

    /// <summary>
    /// One line at the voucher's rate holding, per head, the sum of the ledgers mapped to it without
    /// its sign (null for a head with no ledger). It is only partly classified while any ledger of
    /// the voucher is unmapped, as that one may carry tax too. Null when no ledger maps to a head.
    /// </summary>
    private static TallyGSTTransactionTaxLine? DeriveTaxLine(TallyVoucherDto voucher, IReadOnlyCollection<TallyGSTTransactionLedger> ledgers)
    {
        // The sum is taken before Math.Abs, so ledgers net out within a head. Two CGST ledgers of
        // 500 and -200 give 300, and -900 gives 900. TaxableValue is never set on the derived
        // line.
        var heads = ledgers.Where(x => TaxHead(x.TaxClassification) is not null)
            .GroupBy(x => TaxHead(x.TaxClassification)!).ToDictionary(g => g.Key, g => Math.Abs(g.Sum(x => x.Amount)));
        if (heads.Count == 0) return null;
        decimal? Sum(string head) => heads.TryGetValue(head, out var amount) ? amount : null;
        return new TallyGSTTransactionTaxLine
        {
            TaxRate = voucher.GSTContext.RateOfInvoiceTax,
            CGST = Sum("CGST"),
            SGST = Sum("SGST"),
            IGST = Sum("IGST"),
            Cess = Sum("Cess"),
            ClassificationSource = TallyTaxClassificationSource.LedgerMapping,
            ClassificationStatus = ledgers.Any(x => x.TaxClassification == TallyTaxClassification.Unknown) ? TallyGSTClassificationStatus.PartiallyClassified : TallyGSTClassificationStatus.Classified
        };
    }

    /// <summary>
    /// Input, output and reverse-charge variants of a tax collapse to one head name. Any
    /// classification not listed, including NotTax and Unknown, gives null, so those ledgers never
    /// feed a derived line.
    /// </summary>
    private static string? TaxHead(TallyTaxClassification classification) => classification switch
    {
        TallyTaxClassification.InputCGST or TallyTaxClassification.OutputCGST or TallyTaxClassification.RcmInputCGST or TallyTaxClassification.RcmOutputCGST => "CGST",
        TallyTaxClassification.InputSGST or TallyTaxClassification.OutputSGST or TallyTaxClassification.RcmInputSGST or TallyTaxClassification.RcmOutputSGST => "SGST",
        TallyTaxClassification.InputIGST or TallyTaxClassification.OutputIGST or TallyTaxClassification.RcmInputIGST or TallyTaxClassification.RcmOutputIGST => "IGST",
        TallyTaxClassification.InputCess or TallyTaxClassification.OutputCess => "Cess",
        _ => null
    };

    /// <summary>
    /// Checks run from cheapest evidence to weakest: the explicit applicable flag, then any
    /// non-blank GSTIN or registration name, then any ledger classified as a real tax type, then
    /// any tax line carrying a value. Empty ledgers and tax lines with blank context give false.
    /// </summary>
    private static bool DetermineGstRelevance(TallyVoucherDto voucher, IReadOnlyCollection<TallyGSTTransactionLedger> ledgers, IReadOnlyCollection<TallyGSTTransactionTaxLine> taxLines)
    {
        if (voucher.GSTContext.GSTStatusApplicable == true) return true;
        if (!string.IsNullOrWhiteSpace(voucher.GSTContext.CompanyGSTIN) || !string.IsNullOrWhiteSpace(voucher.GSTContext.PartyGSTIN) || !string.IsNullOrWhiteSpace(voucher.GSTContext.GSTRegistration)) return true;
        if (ledgers.Any(x => x.TaxClassification != TallyTaxClassification.Unknown && x.TaxClassification != TallyTaxClassification.NotTax)) return true;
        return taxLines.Any(x => x.TaxableValue.HasValue || x.CGST.HasValue || x.SGST.HasValue || x.IGST.HasValue || x.Cess.HasValue);
    }

    /// <summary>
    /// The journal check comes first, so even a cancelled journal is AdjustmentOrNonGst; a
    /// cancelled voucher of any other type is Classified whatever its lines hold. Classified also
    /// needs at least one Classified tax line, no Unknown or PartiallyClassified line, and no
    /// Unknown ledger. NotTax counts as mapped. Example: CGST and SGST ledgers mapped but the sales
    /// ledger unmapped gives a PartiallyClassified derived line, so the result is
    /// PartiallyClassified. With no ledgers and no tax lines, the result is Unknown only when GST
    /// is flagged applicable.
    /// </summary>
    private static TallyGSTClassificationStatus CalculateStatus(
        TallyVoucherDto voucher,
        TallyGSTDocumentType documentType,
        IReadOnlyCollection<TallyGSTTransactionLedger> ledgers,
        IReadOnlyCollection<TallyGSTTransactionTaxLine> taxLines)
    {
        if (documentType == TallyGSTDocumentType.JournalAdjustment) return TallyGSTClassificationStatus.AdjustmentOrNonGst;
        if (voucher.IsCancelled) return TallyGSTClassificationStatus.Classified;
        var hasUnknownLedger = ledgers.Any(x => x.TaxClassification == TallyTaxClassification.Unknown);
        var hasMappedLedger = ledgers.Any(x => x.TaxClassification != TallyTaxClassification.Unknown);
        var hasUsableTaxLine = taxLines.Any(x => x.ClassificationStatus == TallyGSTClassificationStatus.Classified);
        var hasTaxLineGap = taxLines.Any(x => x.ClassificationStatus == TallyGSTClassificationStatus.Unknown || x.ClassificationStatus == TallyGSTClassificationStatus.PartiallyClassified);
        if (hasUsableTaxLine && !hasTaxLineGap && !hasUnknownLedger) return TallyGSTClassificationStatus.Classified;
        if (hasMappedLedger || hasUsableTaxLine || hasTaxLineGap) return TallyGSTClassificationStatus.PartiallyClassified;
        return voucher.GSTContext.GSTStatusApplicable == true ? TallyGSTClassificationStatus.Unknown : TallyGSTClassificationStatus.AdjustmentOrNonGst;
    }

    /// <summary>
    /// Cancelled outranks Modified, and both outrank the journal check, so a cancelled journal
    /// reports Cancelled rather than AdjustmentOnly.
    /// </summary>
    private static TallyGSTSourceState CalculateSourceState(TallyVoucherDto voucher, TallyGSTDocumentType documentType)
    {
        if (voucher.IsCancelled) return TallyGSTSourceState.Cancelled;
        if (voucher.IsModified) return TallyGSTSourceState.Modified;
        return documentType == TallyGSTDocumentType.JournalAdjustment ? TallyGSTSourceState.AdjustmentOnly : TallyGSTSourceState.Normal;
    }

    /// <summary>
    /// Matching is exact after trimming and upper-casing: " Sales Invoice " maps to Invoice, while
    /// "Sales - GST" or "Receipt" maps to Unknown.
    /// </summary>
    private static TallyGSTDocumentType MapDocumentType(string voucherType)
    {
        var normalized = voucherType.Trim().ToUpperInvariant();
        return normalized switch
        {
            "CREDIT NOTE" => TallyGSTDocumentType.CreditNote,
            "DEBIT NOTE" => TallyGSTDocumentType.DebitNote,
            "JOURNAL" => TallyGSTDocumentType.JournalAdjustment,
            "PURCHASE" or "SALES" or "SALES INVOICE" or "PURCHASE INVOICE" => TallyGSTDocumentType.Invoice,
            "ADVANCE" => TallyGSTDocumentType.Advance,
            _ => TallyGSTDocumentType.Unknown
        };
    }
}
