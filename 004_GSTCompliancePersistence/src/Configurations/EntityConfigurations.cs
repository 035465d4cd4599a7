using GSTCompliance.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace GSTCompliance.Persistence.Configurations;

/// <summary>
/// The ITC ledger table is named ItcLedger, not after the DbSet, because the maintenance SQL
/// deletes from it by that name.
/// </summary>
public class ItcLedgerEntryConfiguration : IEntityTypeConfiguration<ItcLedgerEntry>
{
    public void Configure(EntityTypeBuilder<ItcLedgerEntry> builder)
    {
        builder.ToTable("ItcLedger");
    }
}

/// <summary>
/// The claim history table is named ItcClaimHistory, the name the maintenance SQL uses.
/// </summary>
public class ItcClaimHistoryConfiguration : IEntityTypeConfiguration<ItcClaimHistory>
{
    public void Configure(EntityTypeBuilder<ItcClaimHistory> builder)
    {
        builder.ToTable("ItcClaimHistory");
    }
}
