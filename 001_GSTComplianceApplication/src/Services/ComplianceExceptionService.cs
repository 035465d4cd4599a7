/*
 * Builds compliance exceptions for one company, financial year and return period from problem ITC
 * ledger entries and from import runs with failed rows. Each finding gets a source key,
 * "ITC:{id}:{category}" or "IMPORT:{id}", and is stored only if no record with that key already
 * exists for the period. Existing records of any status count, so a resolved finding is not
 * created again. Other methods list unresolved records, and resolve or assign a single record,
 * each saving through the unit of work.
 */
using GSTCompliance.Application.Common.Interfaces;
using GSTCompliance.Domain.Entities;
using GSTCompliance.Domain.Interfaces.Repositories;

namespace GSTCompliance.Application.Services;

/// <summary>Materializes the shared exception engine from ITC and Import signals without duplicating resolved findings.</summary>
public sealed class ComplianceExceptionService(
    IRepository<ComplianceExceptionRecord> exceptions,
    IItcLedgerRepository ledgers,
    IImportHistoryRepository imports,
    ICurrentUserService currentUser,
    IDateTimeService dateTime,
    IUnitOfWork unitOfWork) : IComplianceExceptionService
{
    /// <summary>
    /// Returns how many new records were added; when that is zero, nothing is saved.
    /// </summary>
    public async Task<int> RefreshAsync(Guid companyId, Guid financialYearId, string returnPeriod, CancellationToken cancellationToken = default)
    {
        var candidates = new List<ComplianceExceptionRecord>();

        // Every ITC entry that is expired, not eligible, or carries a reconciliation exception becomes a candidate.
        var ledger = await ledgers.GetByCompanyAsync(companyId, financialYearId, cancellationToken);
        // An entry matches when the period equals any of its three period fields, and it is still
        // visited only once.
        foreach (var item in ledger.Where(x => x.Gstr2bReturnPeriod == returnPeriod || x.ClaimPeriod == returnPeriod || x.ReversalPeriod == returnPeriod))
        {
            // Expiry takes precedence, then the reconciliation exception name, then the
            // eligibility name. For example, an entry that has not expired, has no exception and
            // is Blocked gets category "Blocked", severity Critical, and the section 17(5) action.
            // A BalanceItc of -5000 gives a tax impact of 5000.
            var category = item.IsExpired ? "ExpiredITC" : item.ExceptionType != Domain.Enums.ReconciliationExceptionType.None ? item.ExceptionType.ToString() : item.Eligibility.ToString();
            if (item.ExceptionType != Domain.Enums.ReconciliationExceptionType.None || item.IsExpired || item.Eligibility != Domain.Enums.ItcEligibility.Eligible)
                candidates.Add(NewRecord(companyId, financialYearId, returnPeriod, "ITC Tracking", $"ITC:{item.Id}:{category}", category, item.IsExpired || item.Eligibility == Domain.Enums.ItcEligibility.Blocked ? "Critical" : "Warning", $"{item.SupplierGSTIN} / {item.InvoiceNumber}: {category}", SuggestedAction(category), Math.Abs(item.BalanceItc)));
        }

        // Imports with failed rows become data quality exceptions.
        var importFailures = imports.Query().Where(x => x.CompanyId == companyId && x.FinancialYearId == financialYearId && x.ReturnPeriod == returnPeriod && x.RecordsFailed > 0).ToList();
        // A run whose status is Failed is Critical, and any other run with failed rows is Warning.
        // Import findings carry zero tax impact, so they sort after ITC findings of the same
        // severity that have a positive impact.
        candidates.AddRange(importFailures.Select(x => NewRecord(companyId, financialYearId, returnPeriod, "Import Engine", $"IMPORT:{x.Id}", "ImportValidation", x.Status == Domain.Enums.ImportStatus.Failed ? "Critical" : "Warning", $"{x.RecordsFailed} row(s) failed in {x.FileName}.", "Open Import Error Details, correct the source or mapping, and import a revised version.", 0)));

        var persisted = 0;
        // The key set is read once before the loop and compares keys case-insensitively. It
        // includes resolved records, which is what stops a resolved finding from reappearing.
        var existingKeys = exceptions.Query().Where(x => x.CompanyId == companyId && x.FinancialYearId == financialYearId && x.ReturnPeriod == returnPeriod).Select(x => x.SourceKey).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var candidate in candidates)
        {
            if (existingKeys.Contains(candidate.SourceKey)) continue;
            await exceptions.AddAsync(candidate, cancellationToken);
            persisted++;
        }

        if (persisted > 0) await unitOfWork.SaveChangesAsync(cancellationToken);
        return persisted;
    }

    /// <summary>
    /// Filters in the query, then sorts in memory: Critical first, then every other severity, and
    /// higher TaxImpact first within each group. The work runs synchronously, and Task.FromResult
    /// only wraps the result.
    /// </summary>
    public async Task<IReadOnlyList<ComplianceExceptionRecord>> GetOpenAsync(Guid companyId, Guid financialYearId, string returnPeriod, CancellationToken cancellationToken = default)
        => await Task.FromResult<IReadOnlyList<ComplianceExceptionRecord>>(exceptions.Query().Where(x => x.CompanyId == companyId && x.FinancialYearId == financialYearId && x.ReturnPeriod == returnPeriod && x.Status != "Resolved").ToList().OrderBy(x => x.Severity == "Critical" ? 0 : 1).ThenByDescending(x => x.TaxImpact).ToList());

    public async Task ResolveAsync(Guid exceptionId, string remarks, CancellationToken cancellationToken = default)
    {
        // The record is looked up before the remarks are checked, so an unknown id throws
        // InvalidOperationException even when the remarks are blank.
        var exception = await exceptions.GetByIdAsync(exceptionId, cancellationToken) ?? throw new InvalidOperationException("Compliance exception was not found.");
        if (string.IsNullOrWhiteSpace(remarks)) throw new ArgumentException("Resolution remarks are required.", nameof(remarks));
        exception.Status = "Resolved";
        exception.ResolutionRemarks = remarks.Trim();
        // If there is no current username, the resolution is attributed to "System".
        exception.ResolvedBy = currentUser.Username ?? "System";
        exception.ResolvedOn = dateTime.UtcNow;
        await exceptions.UpdateAsync(exception, cancellationToken);
        await unitOfWork.SaveChangesAsync(cancellationToken);
    }

    public async Task AssignAsync(Guid exceptionId, string user, CancellationToken cancellationToken = default)
    {
        var exception = await exceptions.GetByIdAsync(exceptionId, cancellationToken) ?? throw new InvalidOperationException("Compliance exception was not found.");
        // A blank or whitespace user clears the assignment by storing null; any other name is
        // stored trimmed.
        exception.AssignedTo = string.IsNullOrWhiteSpace(user) ? null : user.Trim();
        await exceptions.UpdateAsync(exception, cancellationToken);
        await unitOfWork.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// DetectedOn is set to the current UTC time. Status is not set here, so a new record starts
    /// with the entity's default status.
    /// </summary>
    private ComplianceExceptionRecord NewRecord(Guid companyId, Guid financialYearId, string period, string module, string key, string type, string severity, string description, string action, decimal impact) => new()
    {
        CompanyId = companyId,
        FinancialYearId = financialYearId,
        ReturnPeriod = period,
        SourceModule = module,
        SourceKey = key,
        ExceptionType = type,
        Severity = severity,
        Description = description,
        SuggestedAction = action,
        TaxImpact = impact,
        DetectedOn = dateTime.UtcNow
    };

    /// <summary>
    /// Matches on the category string. "BlockedCredit" and "Blocked" share the same text, and any
    /// unlisted category gets the generic action.
    /// </summary>
    private static string SuggestedAction(string type) => type switch
    {
        "ExpiredITC" => "Do not claim. Review Section 16(4) treatment and document the write-off.",
        "MissingInBooks" => "Book the invoice or document why the portal record does not belong to the company.",
        "MissingInGstr2B" => "Follow up with the supplier and temporarily reverse or defer the claim.",
        "BlockedCredit" or "Blocked" => "Review Section 17(5), mark permanent reversal, and attach evidence.",
        "RCMTransaction" => "Verify RCM liability payment in cash before taking corresponding ITC.",
        _ => "Open the source transaction, verify evidence, and record a reasoned resolution."
    };
}
