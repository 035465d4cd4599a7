/*
 * Reads and removes imported data for a company. The three read methods load an import history,
 * with its errors, batches and staging rows, through the history repository and project it into
 * DTOs for listing, error display and row review. The two delete paths, for one import or for a
 * whole company, each run inside a single unit-of-work transaction. DeleteImportCoreAsync unwinds
 * one import's claim effects, ledger entries, invoices and staging data, and the company-wide path
 * then also sweeps portal sync rows, leftover ITC data and compliance working rows. Both paths
 * finish by removing vendors and customers that no live invoice references, and a private
 * accumulator tallies every removal for the result.
 */
using GSTCompliance.Application.Common.Interfaces;
using GSTCompliance.Application.Common.Security;
using GSTCompliance.Application.Features.Imports.DTOs;
using GSTCompliance.Domain.Entities;
using GSTCompliance.Domain.Interfaces.Repositories;
using GSTCompliance.Domain.Enums;

namespace GSTCompliance.Application.Services;

/// <summary>
/// Every repository is injected rather than reached through navigation properties, because the
/// delete paths query each table directly by company, import or parent id and remove rows table by
/// table in a fixed order.
/// </summary>
public class ImportHistoryService : IImportHistoryService
{
    /// <summary>
    /// Source of import history graphs; GetDetailsAsync is the one call that brings back Errors and
    /// Batches with their StagingRows, which the read and delete methods walk in memory.
    /// </summary>
    private readonly IImportHistoryRepository _historyRepository;
    /// <summary>
    /// Owns the transaction that both delete paths open, save into twice and then commit or roll
    /// back as one unit.
    /// </summary>
    private readonly IUnitOfWork _unitOfWork;
    private readonly IRepository<ItcClaimHistory> _claimHistoryRepository;
    private readonly IRepository<Gstr3bClaimDetail> _claimDetailRepository;
    /// <summary>
    /// Typed ledger repository, used both for the by-id lookups that rewind claim amounts and for
    /// the company-wide and per-invoice ledger queries.
    /// </summary>
    private readonly IItcLedgerRepository _itcLedgerRepository;
    private readonly IRepository<SalesInvoice> _salesInvoiceRepository;
    private readonly IRepository<SalesInvoiceItem> _salesInvoiceItemRepository;
    private readonly IRepository<PurchaseInvoice> _purchaseInvoiceRepository;
    private readonly IRepository<PurchaseInvoiceItem> _purchaseInvoiceItemRepository;
    private readonly IRepository<PurchaseProcessingRun> _purchaseProcessingRunRepository;
    private readonly IRepository<PurchaseProcessingError> _purchaseProcessingErrorRepository;
    private readonly IRepository<Gstr3bReclaimLedger> _reclaimLedgerRepository;
    private readonly IRepository<GstSyncJob> _gstSyncJobRepository;
    private readonly IRepository<GstSyncHistory> _gstSyncHistoryRepository;
    private readonly IRepository<GstSyncError> _gstSyncErrorRepository;
    private readonly IRepository<Gstr1RawData> _gstr1RawRepository;
    private readonly IRepository<Gstr2bRawData> _gstr2bRawRepository;
    private readonly IRepository<Gstr3bRawData> _gstr3bRawRepository;
    private readonly IRepository<EinvoiceRawData> _einvoiceRawRepository;
    private readonly IRepository<Gstr3bSummary> _gstr3bSummaryRepository;
    private readonly IRepository<Gstr3bManualAdjustment> _gstr3bManualAdjustmentRepository;
    private readonly IRepository<Gstr3bApprovalStep> _gstr3bApprovalStepRepository;
    private readonly IRepository<Gstr3bReviewerNote> _gstr3bReviewerNoteRepository;
    private readonly IRepository<Gstr3bFilingHistory> _gstr3bFilingHistoryRepository;
    private readonly IRepository<Gstr3bReconciliationRun> _gstr3bReconciliationRunRepository;
    private readonly IRepository<Gstr3bReconciliationResult> _gstr3bReconciliationResultRepository;
    private readonly IRepository<ComplianceExceptionRecord> _complianceExceptionRepository;
    private readonly IRepository<PaymentLedgerEvidence> _paymentLedgerEvidenceRepository;
    private readonly IRepository<Vendor> _vendorRepository;
    private readonly IRepository<Customer> _customerRepository;
    /// <summary>
    /// Consulted only for the Import:Delete permission check at the start of each delete path.
    /// </summary>
    private readonly ICurrentUserService _currentUser;

    public ImportHistoryService(
        IImportHistoryRepository historyRepository,
        IUnitOfWork unitOfWork,
        IRepository<ItcClaimHistory> claimHistoryRepository,
        IRepository<Gstr3bClaimDetail> claimDetailRepository,
        IItcLedgerRepository itcLedgerRepository,
        IRepository<SalesInvoice> salesInvoiceRepository,
        IRepository<SalesInvoiceItem> salesInvoiceItemRepository,
        IRepository<PurchaseInvoice> purchaseInvoiceRepository,
        IRepository<PurchaseInvoiceItem> purchaseInvoiceItemRepository,
        IRepository<PurchaseProcessingRun> purchaseProcessingRunRepository,
        IRepository<PurchaseProcessingError> purchaseProcessingErrorRepository,
        IRepository<Gstr3bReclaimLedger> reclaimLedgerRepository,
        IRepository<GstSyncJob> gstSyncJobRepository,
        IRepository<GstSyncHistory> gstSyncHistoryRepository,
        IRepository<GstSyncError> gstSyncErrorRepository,
        IRepository<Gstr1RawData> gstr1RawRepository,
        IRepository<Gstr2bRawData> gstr2bRawRepository,
        IRepository<Gstr3bRawData> gstr3bRawRepository,
        IRepository<EinvoiceRawData> einvoiceRawRepository,
        IRepository<Gstr3bSummary> gstr3bSummaryRepository,
        IRepository<Gstr3bManualAdjustment> gstr3bManualAdjustmentRepository,
        IRepository<Gstr3bApprovalStep> gstr3bApprovalStepRepository,
        IRepository<Gstr3bReviewerNote> gstr3bReviewerNoteRepository,
        IRepository<Gstr3bFilingHistory> gstr3bFilingHistoryRepository,
        IRepository<Gstr3bReconciliationRun> gstr3bReconciliationRunRepository,
        IRepository<Gstr3bReconciliationResult> gstr3bReconciliationResultRepository,
        IRepository<ComplianceExceptionRecord> complianceExceptionRepository,
        IRepository<PaymentLedgerEvidence> paymentLedgerEvidenceRepository,
        IRepository<Vendor> vendorRepository,
        IRepository<Customer> customerRepository,
        ICurrentUserService currentUser)
    {
        // Each dependency is checked here, so a missing registration fails when the service is
        // built instead of partway through a delete transaction.
        _historyRepository = historyRepository ?? throw new ArgumentNullException(nameof(historyRepository));
        _unitOfWork = unitOfWork ?? throw new ArgumentNullException(nameof(unitOfWork));
        _claimHistoryRepository = claimHistoryRepository ?? throw new ArgumentNullException(nameof(claimHistoryRepository));
        _claimDetailRepository = claimDetailRepository ?? throw new ArgumentNullException(nameof(claimDetailRepository));
        _itcLedgerRepository = itcLedgerRepository ?? throw new ArgumentNullException(nameof(itcLedgerRepository));
        _salesInvoiceRepository = salesInvoiceRepository ?? throw new ArgumentNullException(nameof(salesInvoiceRepository));
        _salesInvoiceItemRepository = salesInvoiceItemRepository ?? throw new ArgumentNullException(nameof(salesInvoiceItemRepository));
        _purchaseInvoiceRepository = purchaseInvoiceRepository ?? throw new ArgumentNullException(nameof(purchaseInvoiceRepository));
        _purchaseInvoiceItemRepository = purchaseInvoiceItemRepository ?? throw new ArgumentNullException(nameof(purchaseInvoiceItemRepository));
        _purchaseProcessingRunRepository = purchaseProcessingRunRepository ?? throw new ArgumentNullException(nameof(purchaseProcessingRunRepository));
        _purchaseProcessingErrorRepository = purchaseProcessingErrorRepository ?? throw new ArgumentNullException(nameof(purchaseProcessingErrorRepository));
        _reclaimLedgerRepository = reclaimLedgerRepository ?? throw new ArgumentNullException(nameof(reclaimLedgerRepository));
        _gstSyncJobRepository = gstSyncJobRepository ?? throw new ArgumentNullException(nameof(gstSyncJobRepository));
        _gstSyncHistoryRepository = gstSyncHistoryRepository ?? throw new ArgumentNullException(nameof(gstSyncHistoryRepository));
        _gstSyncErrorRepository = gstSyncErrorRepository ?? throw new ArgumentNullException(nameof(gstSyncErrorRepository));
        _gstr1RawRepository = gstr1RawRepository ?? throw new ArgumentNullException(nameof(gstr1RawRepository));
        _gstr2bRawRepository = gstr2bRawRepository ?? throw new ArgumentNullException(nameof(gstr2bRawRepository));
        _gstr3bRawRepository = gstr3bRawRepository ?? throw new ArgumentNullException(nameof(gstr3bRawRepository));
        _einvoiceRawRepository = einvoiceRawRepository ?? throw new ArgumentNullException(nameof(einvoiceRawRepository));
        _gstr3bSummaryRepository = gstr3bSummaryRepository ?? throw new ArgumentNullException(nameof(gstr3bSummaryRepository));
        _gstr3bManualAdjustmentRepository = gstr3bManualAdjustmentRepository ?? throw new ArgumentNullException(nameof(gstr3bManualAdjustmentRepository));
        _gstr3bApprovalStepRepository = gstr3bApprovalStepRepository ?? throw new ArgumentNullException(nameof(gstr3bApprovalStepRepository));
        _gstr3bReviewerNoteRepository = gstr3bReviewerNoteRepository ?? throw new ArgumentNullException(nameof(gstr3bReviewerNoteRepository));
        _gstr3bFilingHistoryRepository = gstr3bFilingHistoryRepository ?? throw new ArgumentNullException(nameof(gstr3bFilingHistoryRepository));
        _gstr3bReconciliationRunRepository = gstr3bReconciliationRunRepository ?? throw new ArgumentNullException(nameof(gstr3bReconciliationRunRepository));
        _gstr3bReconciliationResultRepository = gstr3bReconciliationResultRepository ?? throw new ArgumentNullException(nameof(gstr3bReconciliationResultRepository));
        _complianceExceptionRepository = complianceExceptionRepository ?? throw new ArgumentNullException(nameof(complianceExceptionRepository));
        _paymentLedgerEvidenceRepository = paymentLedgerEvidenceRepository ?? throw new ArgumentNullException(nameof(paymentLedgerEvidenceRepository));
        _vendorRepository = vendorRepository ?? throw new ArgumentNullException(nameof(vendorRepository));
        _customerRepository = customerRepository ?? throw new ArgumentNullException(nameof(customerRepository));
        _currentUser = currentUser ?? throw new ArgumentNullException(nameof(currentUser));
    }

    /// <summary>
    /// Maps the repository's most recent histories for the company, capped by take (50 unless
    /// given), into list DTOs. The skipped count comes from counting staging rows in memory, so it
    /// depends on the batches loaded with each history.
    /// </summary>
    public async Task<IReadOnlyList<ImportHistoryDto>> GetRecentAsync(Guid companyId, int take = 50, CancellationToken cancellationToken = default)
    {
        // The cap and ordering are applied by the repository; this method keeps its order as
        // returned.
        var items = await _historyRepository.GetRecentAsync(companyId, take, cancellationToken);
        return items.Select(x => new ImportHistoryDto(
            x.Id,
            x.FinancialYearId,
            x.FinancialYear?.FYName,
            x.FileName,
            x.ImportType,
            x.SourceType,
            x.ImportDate,
            x.ImportedBy,
            x.TotalRecords,
            x.RecordsImported,
            x.RecordsFailed,
            CountRows(x, ImportRowStatus.Skipped),
            0,
            x.Status,
            x.ReturnPeriod,
            x.SectionCode,
            x.ReturnMovementType,
            x.SectionVersion,
            x.IsCurrentSectionVersion,
            x.PostingStatus)).ToList();
    }

    /// <summary>
    /// Returns null when the history does not exist, so callers can tell "not found" apart from "no
    /// errors".
    /// </summary>
    public async Task<ImportErrorDetailsDto?> GetErrorDetailsAsync(Guid importHistoryId, CancellationToken cancellationToken = default)
    {
        var history = await _historyRepository.GetDetailsAsync(importHistoryId, cancellationToken);
        if (history is null)
        {
            return null;
        }

        // Errors with a row number of zero or below are left out of this row-level list. The rest
        // are sorted by row, then column, then field, so errors on one row stay grouped in a
        // stable order.
        var errors = history.Errors
            .Where(x => x.RowNumber > 0)
            .OrderBy(x => x.RowNumber)
            .ThenBy(x => x.ColumnName)
            .ThenBy(x => x.FieldName)
            .Select(x => new ImportErrorDto(
                ToDisplayRowNumber(x.RowNumber),
                x.ColumnName,
                x.FieldName,
                x.RawValue,
                x.ErrorCode,
                ToDisplayError(x.ErrorCode, x.ErrorMessage),
                x.Severity))
            .ToList();

        return new ImportErrorDetailsDto(
            history.Id,
            history.FileName,
            history.ImportType,
            history.SourceType,
            history.ImportDate,
            history.TotalRecords,
            history.RecordsImported,
            history.RecordsFailed,
            CountRows(history, ImportRowStatus.Skipped),
            0,
            history.Status,
            errors);
    }

    /// <summary>
    /// Passes the stored row number through unchanged; every error row shown goes through this
    /// single point.
    /// </summary>
    private static int ToDisplayRowNumber(int storedRowNumber)
    {
        return storedRowNumber;
    }

    /// <summary>
    /// Turns known validation codes into short labels and falls back to the stored message for any
    /// other code. For example, "GSTIN_CHECKSUM" shows "Invalid GSTIN checksum", while an unlisted
    /// code such as "DUPLICATE" shows its own ErrorMessage. Matching is exact and case-sensitive.
    /// </summary>
    private static string ToDisplayError(string errorCode, string errorMessage)
    {
        return errorCode switch
        {
            "REQUIRED" => "Required",
            "DATE_FORMAT" => "Invalid date",
            "DECIMAL_FORMAT" => "Invalid number",
            "GSTIN_FORMAT" => "Invalid GSTIN format",
            "GSTIN_CHECKSUM" => "Invalid GSTIN checksum",
            "PAN_FORMAT" => "Invalid PAN format",
            _ => errorMessage
        };
    }

    /// <summary>
    /// Returns null for an unknown id; otherwise it returns the batch list together with every
    /// staging row, in raw and mapped JSON form, for side-by-side review.
    /// </summary>
    public async Task<ImportDataReviewDto?> GetDataReviewAsync(Guid importHistoryId, CancellationToken cancellationToken = default)
    {
        var history = await _historyRepository.GetDetailsAsync(importHistoryId, cancellationToken);
        if (history is null)
        {
            return null;
        }

        // Batches are listed in batch-number order, whatever order the repository loaded them in.
        var batches = history.Batches
            .OrderBy(x => x.BatchNumber)
            .Select(x => new ImportBatchDto(x.Id, x.BatchNumber, x.StartRowNumber, x.EndRowNumber, x.TotalRecords, x.RecordsImported, x.RecordsFailed, x.Status))
            .ToList();

        // Rows are flattened batch by batch and then by row number, each tagged with its batch id
        // and number. For example, batch 1 holding rows 5 and 3 and batch 2 holding row 1 come out
        // as (1,3), (1,5), (2,1).
        var rows = history.Batches
            .OrderBy(x => x.BatchNumber)
            .SelectMany(batch => batch.StagingRows
                                     .OrderBy(row => row.RowNumber)
                                     .Select(row => new ImportStagingRowDto(
                                         row.Id,
                                         batch.Id,
                                         batch.BatchNumber,
                                         row.RowNumber,
                                         row.Status,
                                         row.RawDataJson,
                                         row.MappedDataJson,
                                         row.ValidationSummary)))
            .ToList();

        return new ImportDataReviewDto(history.Id, history.FileName, batches, rows);
    }

    /// <summary>
    /// Removes one import and everything derived from it, then drops masters left orphaned. The
    /// counts are gathered but not returned by this path.
    /// </summary>
    public async Task DeleteAsync(Guid importHistoryId, CancellationToken cancellationToken = default)
    {
        // The permission is demanded before anything is read, so a caller without Import:Delete
        // learns nothing about whether the id exists.
        Permissions.Demand(_currentUser, "Import:Delete");

        // A missing history throws before any transaction is opened, so nothing needs rolling back
        // in that case.
        var history = await _historyRepository.GetDetailsAsync(importHistoryId, cancellationToken)
            ?? throw new InvalidOperationException("Import history record was not found.");
        var counts = new ImportClearAccumulator();

        await _unitOfWork.BeginTransactionAsync(cancellationToken);
        try
        {
            await DeleteImportCoreAsync(history, counts, cancellationToken);
            // Flushing the import's removals before the orphan scan lets that scan's queries,
            // which read through Query(), see this import's invoices as gone. Vendors and
            // customers used only by this import then count as orphaned.
            await _unitOfWork.SaveChangesAsync(cancellationToken);
            await DeleteOrphanedMastersAsync(history.CompanyId, counts, cancellationToken);
            await _unitOfWork.SaveChangesAsync(cancellationToken);
            await _unitOfWork.CommitTransactionAsync(cancellationToken);
        }
        catch
        {
            // Any failure in either phase rolls back both saves together and rethrows, so a
            // partial delete is never committed.
            await _unitOfWork.RollbackTransactionAsync(cancellationToken);
            throw;
        }
    }

    /// <summary>
    /// Removes all imported and derived data for a company in one transaction and returns how many
    /// rows of each kind were removed.
    /// </summary>
    public async Task<ImportClearResultDto> ClearCompanyImportedDataAsync(Guid companyId, CancellationToken cancellationToken = default)
    {
        Permissions.Demand(_currentUser, "Import:Delete");

        var counts = new ImportClearAccumulator();
        await _unitOfWork.BeginTransactionAsync(cancellationToken);
        try
        {
            // Live history ids are gathered first, newest import first. Each import is then
            // unwound in that order, so claim reversals run against the ledger newest first.
            var historyIds = _historyRepository.Query()
                .Where(x => x.CompanyId == companyId && !x.IsDeleted)
                .OrderByDescending(x => x.ImportDate)
                .Select(x => x.Id)
                .ToList();

            foreach (var historyId in historyIds)
            {
                // Each history is reloaded with its full graph because DeleteImportCoreAsync walks
                // its errors, batches and staging rows. An id that no longer loads is skipped
                // rather than failing the whole clear.
                var entity = await _historyRepository.GetDetailsAsync(historyId, cancellationToken);
                if (entity is not null)
                    await DeleteImportCoreAsync(entity, counts, cancellationToken);
            }

            // Legacy and partial browser-sync rows can exist without a surviving history row.
            await DeletePortalSyncDataAsync(companyId, counts, cancellationToken);
            // This runs after the per-import loop, so it only finds ledger and claim rows that no
            // import's delete reached.
            await DeleteResidualItcLedgerDataAsync(companyId, counts, cancellationToken);
            // Compliance working data is keyed only by company, so it is cleared wholesale here
            // and never in the single-import path.
            await DeleteComplianceWorkingDataAsync(companyId, counts, cancellationToken);
            // Same flush-before-scan order as the single-import path: after this save, every
            // invoice of the company is gone, so every vendor and customer counts as orphaned.
            await _unitOfWork.SaveChangesAsync(cancellationToken);
            await DeleteOrphanedMastersAsync(companyId, counts, cancellationToken);
            await _unitOfWork.SaveChangesAsync(cancellationToken);
            await _unitOfWork.CommitTransactionAsync(cancellationToken);
            return counts.ToDto();
        }
        catch
        {
            await _unitOfWork.RollbackTransactionAsync(cancellationToken);
            throw;
        }
    }

    /// <summary>
    /// Catch-all cleanup that removes residual ITC ledger entries, claim-history
    /// and claim-detail rows of the company that the per-import delete loop missed.
    /// </summary>
    private async Task DeleteResidualItcLedgerDataAsync(Guid companyId, ImportClearAccumulator counts, CancellationToken cancellationToken)
    {
        // Loaded into memory because the ids feed the claim-history filter below, and the same
        // entries are deleted last.
        var ledgerEntries = _itcLedgerRepository.Query()
            .Where(x => x.CompanyId == companyId && !x.IsDeleted)
            .ToList();
        var ledgerIds = ledgerEntries.Select(x => x.Id).ToHashSet();

        // When the company has no ledger entries there is no claim history to match, so the
        // Contains query is skipped.
        if (ledgerIds.Count > 0)
        {
            // Claim-history rows have no company column in this filter; they are reached only
            // through the company's ledger entry ids.
            var claimHistory = _claimHistoryRepository.Query()
                .Where(x => ledgerIds.Contains(x.ItcLedgerEntryId) && !x.IsDeleted)
                .ToList();
            foreach (var row in claimHistory)
            {
                // Claim history is flagged as deleted rather than passed to DeleteAsync, matching
                // how the per-import path treats these rows.
                row.IsDeleted = true;
                await _claimHistoryRepository.UpdateAsync(row, cancellationToken);
                counts.ClaimRowsDeleted++;
            }
        }

        // Claim details are matched by company directly, so details with no ledger link are caught
        // too.
        var claimDetails = _claimDetailRepository.Query()
            .Where(x => x.CompanyId == companyId && !x.IsDeleted)
            .ToList();
        foreach (var detail in claimDetails)
        {
            detail.IsDeleted = true;
            await _claimDetailRepository.UpdateAsync(detail, cancellationToken);
            counts.ClaimRowsDeleted++;
        }

        // Ledger entries go last, after every claim row pointing at them has been flagged.
        foreach (var entry in ledgerEntries)
        {
            await _itcLedgerRepository.DeleteAsync(entry, cancellationToken);
            counts.ItcLedgerEntriesDeleted++;
        }
    }

    /// <summary>
    /// Deletes every live vendor of the company with no live purchase invoice, and every live
    /// customer with no live sales invoice. The scan covers the whole company, not just one import,
    /// so a single-import delete also sweeps masters that were orphaned earlier.
    /// </summary>
    private async Task DeleteOrphanedMastersAsync(Guid companyId, ImportClearAccumulator counts, CancellationToken cancellationToken)
    {
        // For example, if live invoices reference vendors A, A and C, the set is {A, C}, and a
        // vendor B of the same company is deleted below.
        var activeVendorIds = _purchaseInvoiceRepository.Query()
            .Where(x => x.CompanyId == companyId && !x.IsDeleted)
            .Select(x => x.VendorId)
            .Distinct()
            .ToHashSet();

        var vendors = _vendorRepository.Query()
            .Where(x => x.CompanyId == companyId && !x.IsDeleted)
            .ToList();

        // The filtered list is materialised before the loop, so deleting a vendor does not alter
        // the sequence being enumerated.
        foreach (var vendor in vendors.Where(x => !activeVendorIds.Contains(x.Id)).ToList())
        {
            await _vendorRepository.DeleteAsync(vendor, cancellationToken);
            counts.VendorsDeleted++;
        }

        var activeCustomerIds = _salesInvoiceRepository.Query()
            .Where(x => x.CompanyId == companyId && !x.IsDeleted)
            .Select(x => x.CustomerId)
            .Distinct()
            .ToHashSet();

        var customers = _customerRepository.Query()
            .Where(x => x.CompanyId == companyId && !x.IsDeleted)
            .ToList();

        // The same rule applies to customers, using sales invoices as the only reference checked.
        foreach (var customer in customers.Where(x => !activeCustomerIds.Contains(x.Id)).ToList())
        {
            await _customerRepository.DeleteAsync(customer, cancellationToken);
            counts.CustomersDeleted++;
        }
    }

    /// <summary>
    /// Unwinds one import in dependency order: first the claim effects it posted, then ledger
    /// entries tied to its purchase invoices, then claim details, staging data, invoice items,
    /// processing runs, invoices, and finally the history itself. Child rows are always removed or
    /// flagged before the rows they point at.
    /// </summary>
    private async Task DeleteImportCoreAsync(ImportHistory history, ImportClearAccumulator counts, CancellationToken cancellationToken)
    {
        var importHistoryId = history.Id;
        // These are claim actions the import itself posted, possibly against ledger entries that
        // other imports created. Their amounts must be backed out of those entries before the rows
        // are flagged.
        var claimHistories = _claimHistoryRepository.Query()
            .Where(x => x.SourceImportHistoryId == importHistoryId && !x.IsDeleted)
            .ToList();

        foreach (var claimHistory in claimHistories)
        {
            var ledger = await _itcLedgerRepository.GetByIdAsync(claimHistory.ItcLedgerEntryId, cancellationToken);
            if (ledger is not null)
            {
                // Action types compare case-insensitively. For example, a ledger with
                // ClaimedAmount 1000 and a "Claim" row of 300 drops to 700. A row of 1200 would
                // clamp it to 0 rather than go negative. An unrecognised action type leaves every
                // amount as it was.
                if (string.Equals(claimHistory.ActionType, "Claim", StringComparison.OrdinalIgnoreCase))
                {
                    ledger.ClaimedAmount = Math.Max(ledger.ClaimedAmount - claimHistory.Amount, 0m);
                }
                else if (string.Equals(claimHistory.ActionType, "Reversal", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(claimHistory.ActionType, "PermanentReversal", StringComparison.OrdinalIgnoreCase))
                {
                    ledger.ReversedAmount = Math.Max(ledger.ReversedAmount - claimHistory.Amount, 0m);
                }
                else if (string.Equals(claimHistory.ActionType, "Reclaim", StringComparison.OrdinalIgnoreCase))
                {
                    ledger.ReclaimedAmount = Math.Max(ledger.ReclaimedAmount - claimHistory.Amount, 0m);
                }

                // Balance and status are recomputed from the adjusted amounts on every pass, even
                // when no amount changed, so they always reflect the ledger's current figures.
                ledger.BalanceItc = ItcLedgerAccountingPolicy.CalculateBalance(ledger);
                ledger.Status = ItcLedgerAccountingPolicy.ResolveStatus(ledger);
                await _itcLedgerRepository.UpdateAsync(ledger, cancellationToken);
            }

            claimHistory.IsDeleted = true;
            await _claimHistoryRepository.UpdateAsync(claimHistory, cancellationToken);
            counts.ClaimRowsDeleted++;
        }

        var purchaseInvoices = _purchaseInvoiceRepository.Query()
            .Where(x => x.ImportHistoryId == importHistoryId && !x.IsDeleted)
            .ToList();

        // The ids are gathered once and reused for the ledger, item and claim-detail lookups. An
        // import with no purchase invoices skips those queries entirely.
        var purchaseInvoiceIds = purchaseInvoices.Select(x => x.Id).ToHashSet();
        // Ledger entries created from this import's purchase invoices are removed outright,
        // whatever import later claimed against them.
        var linkedLedgerEntries = purchaseInvoiceIds.Count == 0
            ? new List<ItcLedgerEntry>()
            : _itcLedgerRepository.Query()
                .Where(x => x.PurchaseInvoiceId != null
                            && purchaseInvoiceIds.Contains(x.PurchaseInvoiceId.Value)
                            && !x.IsDeleted)
                .ToList();
        var linkedLedgerIds = linkedLedgerEntries.Select(x => x.Id).ToHashSet();

        if (linkedLedgerIds.Count > 0)
        {
            // Claim actions posted by other imports against these entries are only flagged,
            // without rewinding amounts, because the entries they changed are deleted just below.
            // Rows from this import were already handled above, hence the source exclusion.
            var linkedClaimHistories = _claimHistoryRepository.Query()
                .Where(x => linkedLedgerIds.Contains(x.ItcLedgerEntryId)
                            && x.SourceImportHistoryId != importHistoryId
                            && !x.IsDeleted)
                .ToList();

            foreach (var linkedClaimHistory in linkedClaimHistories)
            {
                linkedClaimHistory.IsDeleted = true;
                await _claimHistoryRepository.UpdateAsync(linkedClaimHistory, cancellationToken);
                counts.ClaimRowsDeleted++;
            }

            // Reclaim ledger rows tied to these entries are removed before the entries themselves,
            // and they are counted as compliance working rows.
            var linkedReclaims = _reclaimLedgerRepository.Query()
                .Where(x => x.ItcLedgerEntryId != null
                            && linkedLedgerIds.Contains(x.ItcLedgerEntryId.Value)
                            && !x.IsDeleted)
                .ToList();
            foreach (var reclaim in linkedReclaims)
            {
                await _reclaimLedgerRepository.DeleteAsync(reclaim, cancellationToken);
                counts.ComplianceWorkingRowsDeleted++;
            }
        }

        foreach (var ledgerEntry in linkedLedgerEntries)
        {
            await _itcLedgerRepository.DeleteAsync(ledgerEntry, cancellationToken);
            counts.ItcLedgerEntriesDeleted++;
        }

        // Claim details are matched either by this import or by one of its ledger entries.
        // linkedLedgerIds was captured before the entries were deleted, so the match still works
        // after the removals above.
        var claimDetails = _claimDetailRepository.Query()
            .Where(x => (x.ImportHistoryId == importHistoryId
                        || (x.ItcLedgerEntryId != null && linkedLedgerIds.Contains(x.ItcLedgerEntryId.Value)))
                        && !x.IsDeleted)
            .ToList();

        foreach (var claimDetail in claimDetails)
        {
            claimDetail.IsDeleted = true;
            await _claimDetailRepository.UpdateAsync(claimDetail, cancellationToken);
            counts.ClaimRowsDeleted++;
        }

        // Errors, batches and staging rows are flagged directly on the loaded graph, with no
        // repository call of their own; they depend on the unit of work's later save to be stored.
        foreach (var error in history.Errors)
        {
            error.IsDeleted = true;
        }

        foreach (var batch in history.Batches)
        {
            batch.IsDeleted = true;
            foreach (var stagingRow in batch.StagingRows)
            {
                stagingRow.IsDeleted = true;
            }
        }

        // Purchase invoice items are removed before their invoices further down, and they are not
        // counted in any total.
        var purchaseInvoiceItems = purchaseInvoiceIds.Count == 0
            ? new List<PurchaseInvoiceItem>()
            : _purchaseInvoiceItemRepository.Query()
                .Where(x => purchaseInvoiceIds.Contains(x.PurchaseInvoiceId) && !x.IsDeleted)
                .ToList();

        foreach (var item in purchaseInvoiceItems)
        {
            await _purchaseInvoiceItemRepository.DeleteAsync(item, cancellationToken);
        }

        // Processing runs belong to the import directly; their errors are found through the run
        // ids and removed first.
        var processingRuns = _purchaseProcessingRunRepository.Query()
            .Where(x => x.ImportHistoryId == importHistoryId && !x.IsDeleted)
            .ToList();
        var processingRunIds = processingRuns.Select(x => x.Id).ToHashSet();
        var processingErrors = processingRunIds.Count == 0
            ? new List<PurchaseProcessingError>()
            : _purchaseProcessingErrorRepository.Query()
                .Where(x => processingRunIds.Contains(x.PurchaseProcessingRunId) && !x.IsDeleted)
                .ToList();

        foreach (var processingError in processingErrors)
        {
            await _purchaseProcessingErrorRepository.DeleteAsync(processingError, cancellationToken);
            counts.ComplianceWorkingRowsDeleted++;
        }

        foreach (var processingRun in processingRuns)
        {
            await _purchaseProcessingRunRepository.DeleteAsync(processingRun, cancellationToken);
            counts.ComplianceWorkingRowsDeleted++;
        }

        // Sales invoices follow the same pattern: items first (not counted), then the invoices.
        var salesInvoices = _salesInvoiceRepository.Query()
            .Where(x => x.ImportHistoryId == importHistoryId && !x.IsDeleted)
            .ToList();

        var salesInvoiceIds = salesInvoices.Select(x => x.Id).ToHashSet();
        var salesInvoiceItems = salesInvoiceIds.Count == 0
            ? new List<SalesInvoiceItem>()
            : _salesInvoiceItemRepository.Query()
                .Where(x => salesInvoiceIds.Contains(x.SalesInvoiceId) && !x.IsDeleted)
                .ToList();

        foreach (var item in salesInvoiceItems)
        {
            await _salesInvoiceItemRepository.DeleteAsync(item, cancellationToken);
        }

        foreach (var invoice in salesInvoices)
        {
            await _salesInvoiceRepository.DeleteAsync(invoice, cancellationToken);
            counts.SalesInvoicesDeleted++;
        }

        // Purchase invoices are removed only now, after every ledger entry, claim detail and item
        // that refers to them.
        foreach (var invoice in purchaseInvoices)
        {
            await _purchaseInvoiceRepository.DeleteAsync(invoice, cancellationToken);
            counts.PurchaseInvoicesDeleted++;
        }

        // The history row goes last, once nothing else in this pass still points at it.
        await _historyRepository.DeleteAsync(history, cancellationToken);
        counts.ImportHistoriesDeleted++;
    }

    /// <summary>
    /// Removes every browser-sync job, sync history, sync error and raw return download of the
    /// company. All of these count toward GstPortalDownloadsDeleted.
    /// </summary>
    private async Task DeletePortalSyncDataAsync(Guid companyId, ImportClearAccumulator counts, CancellationToken cancellationToken)
    {
        var jobs = _gstSyncJobRepository.Query()
            .Where(x => x.CompanyId == companyId && !x.IsDeleted)
            .ToList();
        var jobIds = jobs.Select(x => x.Id).ToHashSet();

        var histories = _gstSyncHistoryRepository.Query()
            .Where(x => x.CompanyId == companyId && !x.IsDeleted)
            .ToList();
        var historyIds = histories.Select(x => x.Id).ToHashSet();

        // An error is collected if it belongs to one of the company's jobs or to one of its
        // histories. All matches are gathered before anything is deleted.
        var errors = _gstSyncErrorRepository.Query()
            .Where(x => (jobIds.Contains(x.GstSyncJobId) || (x.GstSyncHistoryId != null && historyIds.Contains(x.GstSyncHistoryId.Value))) && !x.IsDeleted)
            .ToList();

        // Raw download tables are cleared purely by company, with no link to any job or history.
        var gstr1 = _gstr1RawRepository.Query().Where(x => x.CompanyId == companyId && !x.IsDeleted).ToList();
        foreach (var row in gstr1) { await _gstr1RawRepository.DeleteAsync(row, cancellationToken); counts.GstPortalDownloadsDeleted++; }
        var gstr2b = _gstr2bRawRepository.Query().Where(x => x.CompanyId == companyId && !x.IsDeleted).ToList();
        foreach (var row in gstr2b) { await _gstr2bRawRepository.DeleteAsync(row, cancellationToken); counts.GstPortalDownloadsDeleted++; }
        var gstr3b = _gstr3bRawRepository.Query().Where(x => x.CompanyId == companyId && !x.IsDeleted).ToList();
        foreach (var row in gstr3b) { await _gstr3bRawRepository.DeleteAsync(row, cancellationToken); counts.GstPortalDownloadsDeleted++; }
        var einvoice = _einvoiceRawRepository.Query().Where(x => x.CompanyId == companyId && !x.IsDeleted).ToList();
        foreach (var row in einvoice) { await _einvoiceRawRepository.DeleteAsync(row, cancellationToken); counts.GstPortalDownloadsDeleted++; }

        // Errors are removed before the histories and jobs they reference.
        foreach (var item in errors)
        {
            await _gstSyncErrorRepository.DeleteAsync(item, cancellationToken);
            counts.GstPortalDownloadsDeleted++;
        }

        foreach (var history in histories)
        {
            await _gstSyncHistoryRepository.DeleteAsync(history, cancellationToken);
            counts.GstPortalDownloadsDeleted++;
        }

        // Jobs go last, since errors point at them through GstSyncJobId.
        foreach (var job in jobs)
        {
            await _gstSyncJobRepository.DeleteAsync(job, cancellationToken);
            counts.GstPortalDownloadsDeleted++;
        }
    }

    /// <summary>
    /// Clears every company-scoped GSTR-3B working table, reclaim ledger, compliance exception and
    /// payment evidence row, counting each into ComplianceWorkingRowsDeleted.
    /// </summary>
    private async Task DeleteComplianceWorkingDataAsync(Guid companyId, ImportClearAccumulator counts, CancellationToken cancellationToken)
    {
        var summaries = _gstr3bSummaryRepository.Query()
            .Where(x => x.CompanyId == companyId && !x.IsDeleted)
            .ToList();
        foreach (var row in summaries) { await _gstr3bSummaryRepository.DeleteAsync(row, cancellationToken); counts.ComplianceWorkingRowsDeleted++; }

        var adjustments = _gstr3bManualAdjustmentRepository.Query()
            .Where(x => x.CompanyId == companyId && !x.IsDeleted)
            .ToList();
        foreach (var row in adjustments) { await _gstr3bManualAdjustmentRepository.DeleteAsync(row, cancellationToken); counts.ComplianceWorkingRowsDeleted++; }

        var approvalSteps = _gstr3bApprovalStepRepository.Query()
            .Where(x => x.CompanyId == companyId && !x.IsDeleted)
            .ToList();
        foreach (var row in approvalSteps) { await _gstr3bApprovalStepRepository.DeleteAsync(row, cancellationToken); counts.ComplianceWorkingRowsDeleted++; }

        var reviewerNotes = _gstr3bReviewerNoteRepository.Query()
            .Where(x => x.CompanyId == companyId && !x.IsDeleted)
            .ToList();
        foreach (var row in reviewerNotes) { await _gstr3bReviewerNoteRepository.DeleteAsync(row, cancellationToken); counts.ComplianceWorkingRowsDeleted++; }

        var filings = _gstr3bFilingHistoryRepository.Query()
            .Where(x => x.CompanyId == companyId && !x.IsDeleted)
            .ToList();
        foreach (var row in filings) { await _gstr3bFilingHistoryRepository.DeleteAsync(row, cancellationToken); counts.ComplianceWorkingRowsDeleted++; }

        var reconciliationRuns = _gstr3bReconciliationRunRepository.Query()
            .Where(x => x.CompanyId == companyId && !x.IsDeleted)
            .ToList();
        var reconciliationRunIds = reconciliationRuns.Select(x => x.Id).ToHashSet();
        // Results hang off runs through RunId, so they are found by run ids and removed before the
        // runs. A company with no runs skips the result query.
        var reconciliationResults = reconciliationRunIds.Count == 0
            ? new List<Gstr3bReconciliationResult>()
            : _gstr3bReconciliationResultRepository.Query()
                .Where(x => reconciliationRunIds.Contains(x.RunId) && !x.IsDeleted)
                .ToList();
        foreach (var row in reconciliationResults) { await _gstr3bReconciliationResultRepository.DeleteAsync(row, cancellationToken); counts.ComplianceWorkingRowsDeleted++; }
        foreach (var row in reconciliationRuns) { await _gstr3bReconciliationRunRepository.DeleteAsync(row, cancellationToken); counts.ComplianceWorkingRowsDeleted++; }

        // Reclaim rows whose ledger entries were already handled are gone by now, so this catches
        // the rest by company alone.
        var loneReclaims = _reclaimLedgerRepository.Query()
            .Where(x => x.CompanyId == companyId && !x.IsDeleted)
            .ToList();
        foreach (var row in loneReclaims) { await _reclaimLedgerRepository.DeleteAsync(row, cancellationToken); counts.ComplianceWorkingRowsDeleted++; }

        var exceptions = _complianceExceptionRepository.Query()
            .Where(x => x.CompanyId == companyId && !x.IsDeleted)
            .ToList();
        foreach (var row in exceptions) { await _complianceExceptionRepository.DeleteAsync(row, cancellationToken); counts.ComplianceWorkingRowsDeleted++; }

        var evidences = _paymentLedgerEvidenceRepository.Query()
            .Where(x => x.CompanyId == companyId && !x.IsDeleted)
            .ToList();
        foreach (var row in evidences) { await _paymentLedgerEvidenceRepository.DeleteAsync(row, cancellationToken); counts.ComplianceWorkingRowsDeleted++; }
    }

    /// <summary>
    /// Flattens staging rows across all loaded batches and counts those with the given status. For
    /// example, batches holding {Skipped, Imported} and {Skipped} yield 2 for Skipped.
    /// </summary>
    private static int CountRows(ImportHistory history, ImportRowStatus status)
    {
        return history.Batches
            .SelectMany(x => x.StagingRows)
            .Count(x => x.Status == status);
    }

    /// <summary>
    /// Mutable tallies, created fresh for each delete call and passed through every helper so one
    /// total covers the whole operation. ClaimRowsDeleted counts both claim-history and
    /// claim-detail rows.
    /// </summary>
    private sealed class ImportClearAccumulator
    {
        public int ImportHistoriesDeleted { get; set; }
        public int PurchaseInvoicesDeleted { get; set; }
        public int SalesInvoicesDeleted { get; set; }
        public int ItcLedgerEntriesDeleted { get; set; }
        public int ClaimRowsDeleted { get; set; }
        public int GstPortalDownloadsDeleted { get; set; }
        public int ComplianceWorkingRowsDeleted { get; set; }
        public int VendorsDeleted { get; set; }
        public int CustomersDeleted { get; set; }

        /// <summary>
        /// The arguments are positional, so their order must match the ImportClearResultDto
        /// constructor exactly.
        /// </summary>
        public ImportClearResultDto ToDto()
        {
            return new ImportClearResultDto(
                ImportHistoriesDeleted,
                PurchaseInvoicesDeleted,
                SalesInvoicesDeleted,
                ItcLedgerEntriesDeleted,
                ClaimRowsDeleted,
                GstPortalDownloadsDeleted,
                ComplianceWorkingRowsDeleted,
                VendorsDeleted,
                CustomersDeleted);
        }
    }
}
