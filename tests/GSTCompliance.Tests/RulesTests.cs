/*
 * Pins the pure GST rule helpers with fixed inputs and the exact results they must give. The cases
 * cover return-period scope, document signs and numbering, RCM credit eligibility and cash, return
 * worksheet classification, the ITC ledger balance and status, and the GSTR-3B reclaim flow. Each
 * test calls static rule methods directly, so no database, services or shared state are involved
 * and the tests can run in any order.
 */
using GSTCompliance.Application.Services;
using GSTCompliance.Domain.Entities;
using GSTCompliance.Domain.Enums;

namespace GSTCompliance.Tests;

/// <summary>The pure rules that the reconciliation, ITC and GSTR-3B jobs rest on.</summary>
public class RulesTests
{
    /// <summary>
    /// One April-to-March financial year; every scope case below is judged against this range.
    /// </summary>
    private static readonly DateTime Start = new(2025, 4, 1), End = new(2026, 3, 31);

    /// <summary>
    /// In InvoiceDate mode the invoice date decides, and the crossYear flag does not bring a date
    /// after the year back into scope. In ReturnPeriod mode the MMyyyy period decides: an invoice
    /// dated before the year is in scope through an April period inside it, with the text after the
    /// pipe not stopping it, while an in-year invoice filed in a period a year later is out.
    /// </summary>
    [Theory]
    [InlineData("2025-05-10", "052025", ScopeType.InvoiceDate, false, true)]
    [InlineData("2025-03-10", "", ScopeType.InvoiceDate, false, false)]     // before the year
    [InlineData("2026-04-02", "", ScopeType.InvoiceDate, true, false)]      // after the year, never in scope
    [InlineData("2025-03-10", "042025|B2B", ScopeType.ReturnPeriod, false, true)] // the period decides
    [InlineData("2025-05-10", "042026", ScopeType.ReturnPeriod, false, false)]
    public void Gstr2b_scope_follows_the_date_mode(string invoiceDate, string period, ScopeType mode, bool crossYear, bool expected)
    {
        // Both rule classes get the same inputs and must agree, so the GSTR-2B and GSTR-1 scope
        // rules are held to one behaviour.
        Assert.Equal(expected, Gstr2bReconciliationRules.IsInScope(DateTime.Parse(invoiceDate), period, Start, End, mode, crossYear));
        Assert.Equal(expected, Gstr1AccountingRules.IsInReturnPeriodScope(DateTime.Parse(invoiceDate), period, Start, End, mode, crossYear));
    }

    [Fact]
    public void Credit_notes_are_always_negative_and_nil_rated_documents_need_digit_numbers()
    {
        // A credit note comes back negative whatever sign it arrives with, so an amount already
        // negated upstream is not flipped back to positive; a tax invoice keeps its sign.
        Assert.Equal(-180m, Gstr2bReconciliationRules.GetSignedTax(DocumentCategory.CreditNote, 180m));
        Assert.Equal(-180m, Gstr2bReconciliationRules.GetSignedTax(DocumentCategory.CreditNote, -180m));
        Assert.Equal(180m, Gstr2bReconciliationRules.GetSignedTax(DocumentCategory.TaxInvoice, 180m));
        Assert.Equal(-500m, Gstr1AccountingRules.GetSignedAmount(DocumentCategory.CreditNote, 500m));
        // Nil-rated documents pass only with an all-digit number, and the surrounding spaces are
        // trimmed before the check, while a tax invoice accepts letters and a hyphen.
        Assert.True(Gstr2bReconciliationRules.IsValidPortalDocument(DocumentCategory.NilRated, " 12345 "));
        Assert.False(Gstr2bReconciliationRules.IsValidPortalDocument(DocumentCategory.NilRated, "INV-1"));
        Assert.True(Gstr2bReconciliationRules.IsValidPortalDocument(DocumentCategory.TaxInvoice, "INV-1"));
    }

    /// <summary>
    /// Without RCM a Matched row is Eligible and a row missing on the portal waits for review. With
    /// RCM even a Matched row is Ineligible for current credit, and a row missing in books with no
    /// book entry is Blocked.
    /// </summary>
    [Theory]
    [InlineData("Matched", false, true, ItcEligibility.Eligible)]
    [InlineData("MissingInGST", false, true, ItcEligibility.PendingReview)]
    [InlineData("Matched", true, true, ItcEligibility.Ineligible)]
    [InlineData("MissingInBooks", true, false, ItcEligibility.Blocked)]
    public void Rcm_never_creates_current_credit(string status, bool isRcm, bool hasBook, ItcEligibility expected)
    {
        Assert.Equal(expected, RcmReconciliationPolicy.ResolveEligibility(status, isRcm, hasBook));
    }

    [Fact]
    public void Rcm_is_paid_in_cash_and_credit_offsets_only_the_rest()
    {
        // The credit of 50 can only meet the 70 of liability that is not RCM, leaving 20; adding
        // the 30 RCM and the extras 2 and 1 gives 53. In the second case the credit covers all the
        // rest, so only the 30 RCM is left and the negative extra does not lower it.
        Assert.Equal(53m, RcmReconciliationPolicy.CalculateCashRequired(100m, 30m, 50m, 2m, 1m));
        Assert.Equal(30m, RcmReconciliationPolicy.CalculateCashRequired(100m, 30m, 500m, -5m));
        // For an RCM or import-of-service line the recommendation stays at 40, not the larger 60.
        Assert.Equal(40m, RcmReconciliationPolicy.RecommendedItc(40m, 60m, isRcmOrImportService: true));
        // A claim of 101 against 100 stays within the tolerance of 1; 105 is flagged even when the
        // tolerance passed is negative.
        Assert.True(RcmReconciliationPolicy.ClaimExceedsReportedLiability(105m, 100m, -1m));
        Assert.False(RcmReconciliationPolicy.ClaimExceedsReportedLiability(101m, 100m, 1m));
    }

    /// <summary>
    /// Sheet names are matched however they are cased or spaced, and "4B1" maps to the bracketed
    /// code 4B(1). A GSTR-3B sheet that matches nothing falls back to 4A(5) as a fresh claim, and a
    /// purchase register sheet gets no section at all.
    /// </summary>
    [Theory]
    [InlineData(ImportType.Gstr3B, "4D(1) Reclaim", "4A(5)/4D(1)", ReturnMovementType.Reclaim)]
    [InlineData(ImportType.Gstr3B, "4B1 permanent reversal", "4B(1)", ReturnMovementType.PermanentReversal)]
    [InlineData(ImportType.Gstr3B, "4B2 Reversal", "4B(2)", ReturnMovementType.Reversal)]
    [InlineData(ImportType.Gstr3B, "3.1 Outward", "3.1", ReturnMovementType.Liability)]
    [InlineData(ImportType.Gstr3B, "Anything else", "4A(5)", ReturnMovementType.FreshClaim)]
    [InlineData(ImportType.Gstr1, "B2BA", "B2BA", ReturnMovementType.Amendment)]
    [InlineData(ImportType.Gstr1, "b2cs", "B2CS", ReturnMovementType.Liability)]
    [InlineData(ImportType.PurchaseRegister, "Sheet1", null, ReturnMovementType.NotApplicable)]
    public void Return_worksheets_are_classified_into_sections(ImportType type, string sheet, string? section, ReturnMovementType movement)
    {
        var result = ReturnSectionClassifier.Classify(type, sheet);
        Assert.Equal(section, result.SectionCode);
        Assert.Equal(movement, result.MovementType);
    }

    [Fact]
    public void Itc_ledger_balance_expiry_and_status()
    {
        // Balance is 1000 less the 600 claimed plus the 100 reversed, which gives 500; because a
        // reversal is recorded, the status is Reversed.
        var entry = new ItcLedgerEntry { DocumentCategory = DocumentCategory.TaxInvoice, TotalItc = 1000m, ClaimedAmount = 600m, ReversedAmount = 100m, InvoiceDate = new DateTime(2024, 2, 10) };
        Assert.Equal(500m, ItcLedgerAccountingPolicy.CalculateBalance(entry));
        Assert.Equal(new DateTime(2024, 11, 20), ItcLedgerAccountingPolicy.CalculateExpiryDate(entry));
        Assert.Equal(ItcStatus.Reversed, ItcLedgerAccountingPolicy.ResolveStatus(entry));
        // Claiming more than the total does not drive the balance negative: it stops at zero.
        entry.ClaimedAmount = 2000m;
        Assert.Equal(0m, ItcLedgerAccountingPolicy.CalculateBalance(entry));

        // A credit note carries its ITC as a negative balance, has no expiry date and stays
        // Available.
        var credit = new ItcLedgerEntry { DocumentCategory = DocumentCategory.CreditNote, TotalItc = 200m, InvoiceDate = new DateTime(2024, 5, 1) };
        Assert.Equal(-200m, ItcLedgerAccountingPolicy.CalculateBalance(credit));
        Assert.Null(ItcLedgerAccountingPolicy.CalculateExpiryDate(credit));
        Assert.Equal(ItcStatus.Available, ItcLedgerAccountingPolicy.ResolveStatus(credit));
    }

    [Fact]
    public void Gstr3b_itc_flow_adds_reclaims_and_warns_when_they_exceed_what_is_open()
    {
        // Only the two Eligible rows count towards the open reclaim balance: 300 + 200 = 500. The
        // Reclaimed and Pending rows are ignored even though they still hold a balance.
        var open = new List<Gstr3bReclaimLedger>
        {
            new() { Status = "Eligible", RemainingBalance = 300m, Amount = 300m, OriginalReturnPeriod = "052025" },
            new() { Status = "Eligible", RemainingBalance = 200m, Amount = 200m, OriginalReturnPeriod = "042025" },
            new() { Status = "Reclaimed", RemainingBalance = 50m, OriginalReturnPeriod = "032025" },
            new() { Status = "Pending", RemainingBalance = 70m, OriginalReturnPeriod = "032025" },
        };
        // The reclaim of 400 is added to the 1000 fresh credit, so 4A(5) reports 1400. The
        // negative temporary reversal of -10 is proposed as 0, and the open balance drops from 500
        // to 100.
        var flow = Gstr3bItcFlowCalculator.Calculate(1000m, 400m, 150m, -10m, open);
        Assert.Equal(1400m, flow.Reported4A5);
        Assert.Equal(400m, flow.Reported4D1);
        Assert.Equal(150m, flow.Reported4B2);
        Assert.Equal(0m, flow.ProposedCurrentPeriodTemporaryReversal);
        Assert.Equal(500m, flow.EligibleReclaimBalance);
        Assert.Equal(100m, flow.EligibleReclaimBalanceAfterCurrentReclaim);
        // Eligible reclaims come back ordered by their original return period, not in the order
        // they were listed.
        Assert.Equal(["042025", "052025"], flow.EligibleReclaims.Select(x => x.OriginalReturnPeriod));
        Assert.Empty(flow.ValidationErrors);

        // A reclaim of 600 is more than the 500 that is open, so the flow returns validation
        // errors instead of throwing.
        Assert.NotEmpty(Gstr3bItcFlowCalculator.Calculate(0m, 600m, 0m, 0m, open).ValidationErrors);
    }
}
