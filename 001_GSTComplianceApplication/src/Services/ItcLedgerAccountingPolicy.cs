/*
 * Static rules that derive an input tax credit ledger entry's signed amounts, remaining balance,
 * expiry date and status. Credit notes follow their own path throughout: their amounts are forced
 * negative, their balance is not clamped, they get no expiry and they always resolve as Available.
 * ResolveStatus reads the entry's stored IsExpired and BalanceItc, so those must be set before
 * calling it.
 */
using GSTCompliance.Domain.Entities;
using GSTCompliance.Domain.Enums;

namespace GSTCompliance.Application.Services;

public static class ItcLedgerAccountingPolicy
{
    public static decimal GetSignedComponent(ItcLedgerEntry entry, decimal amount) =>
        entry.DocumentCategory == DocumentCategory.CreditNote
            ? -Math.Abs(amount)
            : amount;

    public static decimal GetSignedPortalItc(ItcLedgerEntry entry) =>
        GetSignedComponent(entry, entry.TotalItc);

    public static decimal CalculateBalance(ItcLedgerEntry entry)
    {
        var balance = GetSignedPortalItc(entry) - entry.ClaimedAmount + entry.ReversedAmount - entry.ReclaimedAmount;

        return entry.DocumentCategory == DocumentCategory.CreditNote
            ? balance
            : Math.Max(balance, 0m);
    }

    public static DateTime? CalculateExpiryDate(ItcLedgerEntry entry)
    {
        if (entry.DocumentCategory == DocumentCategory.CreditNote)
        {
            return null;
        }

        // Fiscal years start in April, so a February 2024 invoice belongs to the year starting
        // 2023 and expires on 20 November 2024.
        var fiscalYearStart = entry.InvoiceDate.Month >= 4
            ? entry.InvoiceDate.Year
            : entry.InvoiceDate.Year - 1;

        return new DateTime(fiscalYearStart + 1, 11, 20);
    }

    public static ItcStatus ResolveStatus(ItcLedgerEntry entry)
    {
        if (entry.DocumentCategory == DocumentCategory.CreditNote)
        {
            return ItcStatus.Available;
        }

        // Checks run in priority order, so an expired entry reports Expired even when it was also
        // reclaimed or reversed.
        if (entry.IsExpired)
        {
            return ItcStatus.Expired;
        }

        if (entry.ReclaimedAmount > 0)
        {
            return ItcStatus.Reclaimed;
        }

        if (entry.ReversedAmount > 0)
        {
            return ItcStatus.Reversed;
        }

        if (entry.BalanceItc <= 0)
        {
            return ItcStatus.Claimed;
        }

        return entry.ClaimedAmount > 0 ? ItcStatus.PartiallyClaimed : ItcStatus.Available;
    }
}
