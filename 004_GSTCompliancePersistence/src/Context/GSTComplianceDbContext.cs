using GSTCompliance.Application.Common.Interfaces;
using GSTCompliance.Persistence.Configurations;
using Microsoft.EntityFrameworkCore;
using GSTCompliance.Domain.Entities;
using GSTCompliance.Domain.Entities.Base;
using GSTCompliance.Domain.Enums;
using System.Text.Json;

namespace GSTCompliance.Persistence.Context;

/// <summary>
/// Main database context for GST Compliance Management System.
/// Uses SQLite for offline-first local database.
/// </summary>
public class GSTComplianceDbContext : DbContext
{
    /// <summary>
    /// Null when the options-only constructor is used, as at design time. Audit stamping then falls
    /// back to DateTime.UtcNow and "System".
    /// </summary>
    private readonly ICurrentUserService? _currentUserService;
    private readonly IDateTimeService? _dateTimeService;

    #region DbSets

    /// <summary>
    /// Companies table — stores clients/businesses being managed.
    /// </summary>
    public DbSet<Company> Companies => Set<Company>();

    /// <summary>
    /// Financial Years table — stores fiscal year periods.
    /// </summary>
    public DbSet<FinancialYear> FinancialYears => Set<FinancialYear>();

    /// <summary>
    /// Import Profiles table — stores reusable Excel import column mappings.
    /// </summary>
    public DbSet<ImportProfile> ImportProfiles => Set<ImportProfile>();

    /// <summary>
    /// Import Mappings table — individual column mapping details per profile.
    /// </summary>
    public DbSet<ImportMapping> ImportMappings => Set<ImportMapping>();

    /// <summary>
    /// Import History table — audit trail of all import operations.
    /// </summary>
    public DbSet<ImportHistory> ImportHistories => Set<ImportHistory>();

    /// <summary>
    /// Import Errors table — validation errors from import operations.
    /// </summary>
    public DbSet<ImportError> ImportErrors => Set<ImportError>();

    /// <summary>
    /// Import Batches table — tracks grouped import operations for preview, confirm, and rollback.
    /// </summary>
    public DbSet<ImportBatch> ImportBatches => Set<ImportBatch>();

    /// <summary>
    /// Import Staging Rows table — holds data previewed, validated, and edited before final import.
    /// </summary>
    public DbSet<ImportStagingRow> ImportStagingRows => Set<ImportStagingRow>();

    /// <summary>
    /// Vendors table — master for suppliers claiming Input Tax Credit.
    /// </summary>
    public DbSet<Vendor> Vendors => Set<Vendor>();

    /// <summary>
    /// Purchase Invoices table — tracks supplier bills and GST values.
    /// </summary>
    public DbSet<PurchaseInvoice> PurchaseInvoices => Set<PurchaseInvoice>();

    /// <summary>
    /// Purchase Invoice Items table — granular tax breakdowns per invoice.
    /// </summary>
    public DbSet<PurchaseInvoiceItem> PurchaseInvoiceItems => Set<PurchaseInvoiceItem>();
    public DbSet<PurchaseProcessingRun> PurchaseProcessingRuns => Set<PurchaseProcessingRun>();
    public DbSet<PurchaseProcessingError> PurchaseProcessingErrors => Set<PurchaseProcessingError>();

    /// <summary>
    /// Customers table — master for buyers receiving GST invoices.
    /// </summary>
    public DbSet<Customer> Customers => Set<Customer>();

    /// <summary>
    /// Sales Invoices table — tracks outgoing sales bills and GST collected values.
    /// </summary>
    public DbSet<SalesInvoice> SalesInvoices => Set<SalesInvoice>();

    /// <summary>
    /// Sales Invoice Items table — granular tax breakdowns per output invoice.
    /// </summary>
    public DbSet<SalesInvoiceItem> SalesInvoiceItems => Set<SalesInvoiceItem>();

    /// <summary>
    /// GST Portal Credentials table — encrypted session auth details for portal integration.
    /// </summary>
    public DbSet<GstPortalCredential> GstPortalCredentials => Set<GstPortalCredential>();

    /// <summary>
    /// GST Sync Jobs table — queue and historical job statuses.
    /// </summary>
    public DbSet<GstSyncJob> GstSyncJobs => Set<GstSyncJob>();

    /// <summary>
    /// GST Sync History table — audit trail of API pulls/pushes.
    /// </summary>
    public DbSet<GstSyncHistory> GstSyncHistories => Set<GstSyncHistory>();

    /// <summary>
    /// GST Sync Errors table — tracks connection or validation issues.
    /// </summary>
    public DbSet<GstSyncError> GstSyncErrors => Set<GstSyncError>();

    /// <summary>
    /// Raw GSTR-2B response data tables.
    /// </summary>
    public DbSet<Gstr2bRawData> Gstr2bRawData => Set<Gstr2bRawData>();
    public DbSet<Gstr1RawData> Gstr1RawData => Set<Gstr1RawData>();
    public DbSet<Gstr3bRawData> Gstr3bRawData => Set<Gstr3bRawData>();
    public DbSet<EinvoiceRawData> EinvoiceRawData => Set<EinvoiceRawData>();

    /// <summary>
    /// ITC ledger tables.
    /// </summary>
    public DbSet<ItcLedgerEntry> ItcLedgerEntries => Set<ItcLedgerEntry>();
    public DbSet<ItcClaimHistory> ItcClaimHistories => Set<ItcClaimHistory>();
    public DbSet<Gstr3bSummary> Gstr3bSummaries => Set<Gstr3bSummary>();
    public DbSet<Gstr3bManualAdjustment> Gstr3bManualAdjustments => Set<Gstr3bManualAdjustment>();
    public DbSet<Gstr3bReclaimLedger> Gstr3bReclaimLedgers => Set<Gstr3bReclaimLedger>();
    public DbSet<Gstr3bApprovalStep> Gstr3bApprovalSteps => Set<Gstr3bApprovalStep>();
    public DbSet<Gstr3bReviewerNote> Gstr3bReviewerNotes => Set<Gstr3bReviewerNote>();
    public DbSet<Gstr3bFilingHistory> Gstr3bFilingHistories => Set<Gstr3bFilingHistory>();
    public DbSet<Gstr3bReconciliationRun> Gstr3bReconciliationRuns => Set<Gstr3bReconciliationRun>();
    public DbSet<Gstr3bReconciliationResult> Gstr3bReconciliationResults => Set<Gstr3bReconciliationResult>();
    public DbSet<VendorComplianceStatus> VendorComplianceStatuses => Set<VendorComplianceStatus>();
    public DbSet<ReasonCodeMaster> ReasonCodeMasters => Set<ReasonCodeMaster>();
    public DbSet<InvoiceLifecycleEvent> InvoiceLifecycleEvents => Set<InvoiceLifecycleEvent>();
    public DbSet<SourceDocumentReference> SourceDocumentReferences => Set<SourceDocumentReference>();
    public DbSet<ComplianceAuditEvent> ComplianceAuditEvents => Set<ComplianceAuditEvent>();
    public DbSet<Gstr3bClaimDetail> Gstr3bClaimDetails => Set<Gstr3bClaimDetail>();
    public DbSet<AnnualAdjustment> AnnualAdjustments => Set<AnnualAdjustment>();
    public DbSet<AnnualComplianceApproval> AnnualComplianceApprovals => Set<AnnualComplianceApproval>();
    public DbSet<AnnualFilingHistory> AnnualFilingHistories => Set<AnnualFilingHistory>();
    public DbSet<AnnualAuditEntry> AnnualAuditEntries => Set<AnnualAuditEntry>();
    public DbSet<ReturnPeriodReopenRequest> ReturnPeriodReopenRequests => Set<ReturnPeriodReopenRequest>();
    public DbSet<PaymentLedgerEvidence> PaymentLedgerEvidence => Set<PaymentLedgerEvidence>();
    public DbSet<ComplianceExceptionRecord> ComplianceExceptionRecords => Set<ComplianceExceptionRecord>();

    // Tally / Busy GST Compliance Module
    public DbSet<TallyConnectionProfile> TallyConnectionProfiles => Set<TallyConnectionProfile>();
    public DbSet<TallySourceCompany> TallySourceCompanies => Set<TallySourceCompany>();
    public DbSet<TallyGSTRegistration> TallyGSTRegistrations => Set<TallyGSTRegistration>();
    public DbSet<TallySourceGSTMapping> TallySourceGSTMappings => Set<TallySourceGSTMapping>();
    public DbSet<TallyLedgerMapping> TallyLedgerMappings => Set<TallyLedgerMapping>();
    public DbSet<TallyGSTTransaction> TallyGSTTransactions => Set<TallyGSTTransaction>();
    public DbSet<TallyGSTTransactionLedger> TallyGSTTransactionLedgers => Set<TallyGSTTransactionLedger>();
    public DbSet<TallyGSTTransactionTaxLine> TallyGSTTransactionTaxLines => Set<TallyGSTTransactionTaxLine>();
    public DbSet<TallySyncSession> TallySyncSessions => Set<TallySyncSession>();
    public DbSet<TallySyncBatch> TallySyncBatches => Set<TallySyncBatch>();
    public DbSet<TallySyncCheckpoint> TallySyncCheckpoints => Set<TallySyncCheckpoint>();

    #endregion

    #region Constructors

    /// <summary>
    /// Constructor for EF Core tooling (migrations).
    /// </summary>
    public GSTComplianceDbContext(DbContextOptions<GSTComplianceDbContext> options)
        : base(options)
    {
    }

    /// <summary>
    /// Constructor for dependency injection.
    /// </summary>
    public GSTComplianceDbContext(
        DbContextOptions<GSTComplianceDbContext> options,
        ICurrentUserService currentUserService,
        IDateTimeService dateTimeService)
        : base(options)
    {
        _currentUserService = currentUserService;
        _dateTimeService = dateTimeService;
    }

    /// <summary>
    /// Applies entity configurations and soft delete query filters.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        base.OnModelCreating(modelBuilder);

        // Apply all entity configurations from this assembly
        modelBuilder.ApplyConfigurationsFromAssembly(typeof(GSTComplianceDbContext).Assembly);

        // Set up global soft delete query filters for all entities inheriting from BaseEntity
        foreach (var entityType in modelBuilder.Model.GetEntityTypes())
        {
            // This runs after the configurations are applied, so any query filter a configuration
            // class sets on a BaseEntity type is replaced by this one.
            if (typeof(BaseEntity).IsAssignableFrom(entityType.ClrType))
            {
                // Soft-deleted rows are hidden from every query on these types, including Include
                // loads. IgnoreQueryFilters() is needed to read them.
                modelBuilder.Entity(entityType.ClrType).HasQueryFilter(GenerateSoftDeleteFilter(entityType.ClrType));
            }
        }
    }

    #endregion

    #region Audit & Soft Delete Handlers

    /// <summary>
    /// Override SaveChangesAsync to intercept entity changes and apply audit information
    /// (CreatedDate, CreatedBy, UpdatedDate, UpdatedBy), compliance trail records,
    /// and automatic soft delete behavior. Fully async — no deadlock risk.
    /// </summary>
    public override async Task<int> SaveChangesAsync(CancellationToken cancellationToken = default)
    {
        // Stamps, soft-delete conversion and audit events must be in place before the base save,
        // so they are written in the same SaveChanges call and transaction as the changes
        // themselves.
        ApplyAuditInformation();

        try
        {
            return await base.SaveChangesAsync(cancellationToken);
        }
        catch
        {
            // Prevent "Attempt to commit failed" cascades by clearing broken change tracker state on DB failure
            ChangeTracker.Clear();
            // By now every entity is detached, including pending audit events and unsaved edits.
            // Callers must re-query and reapply their changes rather than retry the same save. A
            // bare throw keeps the original stack trace.
            throw;
        }
    }

    /// <summary>
    /// Synchronous save — clears tracker on failure to prevent cascading errors.
    /// </summary>
    public override int SaveChanges()
    {
        ApplyAuditInformation();

        try
        {
            return base.SaveChanges();
        }
        catch
        {
            // Prevent "Attempt to commit failed" cascades by clearing broken change tracker state on DB failure
            ChangeTracker.Clear();
            // Same rule as the async path: after a failure the tracker is empty and the work must
            // be redone from fresh queries.
            throw;
        }
    }

    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        // No extra configuration needed - connection string is set from DependencyInjection
        base.OnConfiguring(optionsBuilder);
    }

    /// <summary>
    /// Runs once per save. Every tracked BaseEntity gets created or updated stamps, deletes become
    /// soft deletes, and one ComplianceAuditEvent is queued per changed entity. Entities not
    /// derived from BaseEntity are saved without stamps or audit.
    /// </summary>
    private void ApplyAuditInformation()
    {
        var now = _dateTimeService?.UtcNow ?? DateTime.UtcNow;
        var user = _currentUserService?.Username ?? "System";
        var auditEntities = new List<ComplianceAuditEvent>();

        // Entries() runs change detection first when automatic detection is on, so the states here
        // reflect property edits made since the last save.
        var entries = ChangeTracker.Entries<BaseEntity>();

        foreach (var entry in entries)
        {
            // Audit events get no stamps and no audit of their own. A deleted audit event is also
            // not converted, so it is removed for real.
            if (entry.Entity is ComplianceAuditEvent) continue;

            switch (entry.State)
            {
                case EntityState.Added:
                    // A caller-assigned Id is kept so foreign keys already pointing at it stay
                    // valid; only Guid.Empty is replaced.
                    if (entry.Entity.Id == Guid.Empty) entry.Entity.Id = Guid.NewGuid();
                    // CreatedDate and CreatedBy are always overwritten, even if the caller set
                    // them.
                    entry.Entity.CreatedDate = now;
                    entry.Entity.CreatedBy = user;
                    auditEntities.Add(CreateAuditEvent(entry.Entity, ComplianceAuditAction.Create, now, user, EntityState.Added));
                    break;

                case EntityState.Modified:
                    entry.Entity.UpdatedDate = now;
                    entry.Entity.UpdatedBy = user;
                    auditEntities.Add(CreateAuditEvent(entry.Entity, ComplianceAuditAction.Edit, now, user, EntityState.Modified));
                    break;

                case EntityState.Deleted:
                    // Switching to Modified makes EF issue an UPDATE instead of a DELETE and marks
                    // every property as modified, so all columns are written. The row stays and is
                    // hidden by the query filter. Dependents that are not loaded are left
                    // untouched because no DELETE reaches the database.
                    entry.State = EntityState.Modified;
                    entry.Entity.IsDeleted = true;
                    entry.Entity.UpdatedDate = now;
                    entry.Entity.UpdatedBy = user;

                    if (entry.Entity is AuditableEntity auditable)
                    {
                        auditable.DeletedDate = now;
                        auditable.DeletedBy = user;
                    }
                    // The event records the original Deleted state even though the entry is now
                    // Modified.
                    auditEntities.Add(CreateAuditEvent(entry.Entity, ComplianceAuditAction.Delete, now, user, EntityState.Deleted));
                    break;
            }
        }

        // Added after the loop so the tracker is not changed while its entries are being
        // enumerated. The new events are saved in the same call.
        if (auditEntities.Count > 0)
        {
            ComplianceAuditEvents.AddRange(auditEntities);
        }
    }

    /// <summary>
    /// Details hold only the original state and the stamp fields, read after stamping, not the
    /// entity's business values.
    /// </summary>
    private static ComplianceAuditEvent CreateAuditEvent(BaseEntity entity, ComplianceAuditAction action, DateTime occurredOn, string username, EntityState originalState)
    {
        var auditDetails = new
        {
            State = originalState.ToString(),
            entity.CreatedBy,
            entity.CreatedDate,
            entity.UpdatedBy,
            entity.UpdatedDate,
            entity.IsDeleted
        };

        return new ComplianceAuditEvent
        {
            Id = Guid.NewGuid(),
            CompanyId = TryGetGuidProperty(entity, "CompanyId"),
            FinancialYearId = TryGetGuidProperty(entity, "FinancialYearId"),
            Action = action,
            EntityType = entity.GetType().Name,
            EntityId = entity.Id,
            OccurredOn = occurredOn,
            UserName = username,
            MachineName = Environment.MachineName,
            Reason = action.ToString(),
            DetailsJson = JsonSerializer.Serialize(auditDetails),
            CorrelationId = Guid.NewGuid().ToString("N"),
            CreatedDate = occurredOn,
            CreatedBy = username
        };
    }

    private static Guid? TryGetGuidProperty(object entity, string propertyName)
    {
        var prop = entity.GetType().GetProperty(propertyName);
        if (prop == null) return null;
        var value = prop.GetValue(entity);
        // A Guid? holding a value boxes as a plain Guid, so nullable properties pass this check
        // too. Guid.Empty counts as absent.
        if (value is Guid guid && guid != Guid.Empty) return guid;
        return null;
    }

    /// <summary>
    /// Generates a LINQ expression filter for soft delete support (WHERE IsDeleted == false).
    /// </summary>
    private static System.Linq.Expressions.LambdaExpression GenerateSoftDeleteFilter(Type entityType)
    {
        // Builds e => e.IsDeleted == false for a type known only at runtime, because a typed
        // lambda cannot be written inside the loop.
        var parameter = System.Linq.Expressions.Expression.Parameter(entityType, "e");
        var propertyExpression = System.Linq.Expressions.Expression.Property(parameter, nameof(BaseEntity.IsDeleted));
        var constantExpression = System.Linq.Expressions.Expression.Constant(false);
        var equalExpression = System.Linq.Expressions.Expression.Equal(propertyExpression, constantExpression);

        return System.Linq.Expressions.Expression.Lambda(equalExpression, parameter);
    }

    #endregion
}
