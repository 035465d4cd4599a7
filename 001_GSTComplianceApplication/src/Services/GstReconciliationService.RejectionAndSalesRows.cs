/*
 * Records a user's rejection of a suggested reconciliation match, and provides helpers for
 * building sales reconciliation rows and classifying sales invoices. RejectMatchAsync upserts one
 * compliance exception per company, return period and source key, then commits it through the unit
 * of work. DefaultParserConfigs names, for each GSTR-2B section, the field keys to read, and the
 * private invoice classes carry portal-side data. The tax-total and rate helpers feed
 * CreateBookSalesRow and the place-of-supply matching in GetFunctionalPos, while
 * GetFunctionalDocType classifies an invoice from its GSTIN or place of supply.
 */
using GSTCompliance.Application.Features.Reconciliation.DTOs;
using GSTCompliance.Domain.Constants;
using GSTCompliance.Domain.Entities;
using GSTCompliance.Domain.Enums;
using GSTCompliance.Domain.Interfaces.Repositories;

namespace GSTCompliance.Application.Services
{
    public partial class GstReconciliationService : IGstReconciliationService
    {
        /// <summary>
        /// Writes the rejection as a resolved exception record rather than deleting anything, so a
        /// later reconciliation run can see the decision under the same source key.
        /// </summary>
        public async Task RejectMatchAsync(
            Guid companyId,
            Guid? financialYearId,
            string returnPeriod,
            string sourceKey,
            string? remarks,
            CancellationToken cancellationToken = default)
        {
            // A null key becomes an empty string, so the lookup and normalization below never
            // receive null.
            var rawSourceKey = (sourceKey ?? string.Empty).Trim();
            var manualSourceKey = NormalizeManualDecisionSourceKey(rawSourceKey);
            // The lookup accepts either the normalized or the raw key, so a record saved under the
            // raw form is found and rewritten under the normalized one. financialYearId is not
            // part of the lookup.
            var existingException = _exceptionsRepository.Query()
                .FirstOrDefault(x => x.CompanyId == companyId
                    && x.ReturnPeriod == returnPeriod
                    && (x.SourceKey == manualSourceKey || x.SourceKey == rawSourceKey));

            // Rejecting the same match again overwrites the existing record's decision fields
            // instead of adding a duplicate. The remarks are replaced even when the new value is
            // null. FinancialYearId, AssignedTo and DetectedOn keep their earlier values.
            if (existingException is not null)
            {
                existingException.SourceModule = ManualDecisionSourceModule;
                existingException.SourceKey = manualSourceKey;
                existingException.ExceptionType = "ManualReject";
                existingException.Severity = "Warning";
                existingException.Description = "Suggested reconciliation match manually rejected";
                existingException.SuggestedAction = "Review the invoice against the correct portal/book record.";
                existingException.TaxImpact = 0m;
                existingException.Status = "Rejected";
                existingException.ResolutionRemarks = remarks;
                existingException.ResolvedBy = "User";
                existingException.ResolvedOn = DateTime.UtcNow;
                await _exceptionsRepository.UpdateAsync(existingException, cancellationToken);
            }
            else
            {
                // A new record also sets AssignedTo and DetectedOn, which the update branch leaves
                // untouched.
                var decision = new ComplianceExceptionRecord
                {
                    CompanyId = companyId,
                    FinancialYearId = financialYearId,
                    ReturnPeriod = returnPeriod,
                    SourceModule = ManualDecisionSourceModule,
                    SourceKey = manualSourceKey,
                    ExceptionType = "ManualReject",
                    Severity = "Warning",
                    Description = "Suggested reconciliation match manually rejected",
                    SuggestedAction = "Review the invoice against the correct portal/book record.",
                    TaxImpact = 0m,
                    Status = "Rejected",
                    AssignedTo = "User",
                    ResolutionRemarks = remarks,
                    ResolvedBy = "User",
                    ResolvedOn = DateTime.UtcNow,
                    DetectedOn = DateTime.UtcNow
                };

                await _exceptionsRepository.AddAsync(decision, cancellationToken);
            }

            // A single save follows either branch, so nothing is persisted until it completes.
            await _unitOfWork.SaveChangesAsync(cancellationToken);
        }

        /// <summary>
        /// Each entry overrides only the keys where its section differs from the Gstr2bParserConfig
        /// defaults, and B2B uses all of them. CDNR reads note number and date keys and defaults to
        /// credit notes. ISD reads documents from doclist. IMPG and IMPS take the port code in
        /// place of a supplier GSTIN, override the invoice-array key, and read bill-of-entry number
        /// and date keys.
        /// </summary>
        private static readonly List<Gstr2bParserConfig> DefaultParserConfigs = new()
        {
            new Gstr2bParserConfig { SectionName = "B2B", GroupPath = "b2b" },
            new Gstr2bParserConfig 
            { 
                SectionName = "CDNR", 
                GroupPath = "cdnr",
                InvoiceNumberKey = "nt_num",
                InvoiceDateKey = "nt_dt",
                DefaultDocumentCategory = DocumentCategory.CreditNote
            },
            new Gstr2bParserConfig
            {
                SectionName = "ISD",
                GroupPath = "isd",
                InvoiceArrayKey = "doclist",
                InvoiceNumberKey = "docnum",
                InvoiceDateKey = "docdt",
                DefaultSupplyCategory = SupplyCategory.ISD,
                DefaultDocumentCategory = DocumentCategory.ISD
            },
            new Gstr2bParserConfig
            {
                SectionName = "IMPG",
                GroupPath = "impg",
                GstinKey = "portcode",
                InvoiceArrayKey = "",
                InvoiceNumberKey = "boenum",
                InvoiceDateKey = "boedt",
                DefaultSupplyCategory = SupplyCategory.ImportGoods,
                DefaultDocumentCategory = DocumentCategory.BillOfEntry
            },
            new Gstr2bParserConfig
            {
                SectionName = "IMPS",
                GroupPath = "imps",
                GstinKey = "portcode",
                InvoiceArrayKey = "",
                InvoiceNumberKey = "boenum",
                InvoiceDateKey = "boedt",
                DefaultSupplyCategory = SupplyCategory.ImportServices,
                DefaultDocumentCategory = DocumentCategory.ImportServices
            }
        };

        /// <summary>
        /// The tax components are preferred, and the stored TotalTax is used only when they sum to
        /// exactly zero. For example, CGST 9 + SGST 9 gives 18, while all-zero components with
        /// TotalTax 50 give 50. Components that cancel to zero also fall back.
        /// </summary>
        internal static decimal GetSalesInvoiceTotalTax(SalesInvoice invoice)
        {
            var calculated = invoice.CGST + invoice.SGST + invoice.IGST + invoice.Cess;
            return calculated == 0m ? invoice.TotalTax : calculated;
        }

        /// <summary>
        /// There is no stored-total fallback here, because Gstr1Invoice carries no total-tax field.
        /// </summary>
        private static decimal GetGstr1TotalTax(Gstr1Invoice invoice)
        {
            return invoice.CGST + invoice.SGST + invoice.IGST + invoice.Cess;
        }

        /// <summary>
        /// The default key values are the B2B field names. Sections that differ replace only the
        /// keys they need in DefaultParserConfigs.
        /// </summary>
        private class Gstr2bParserConfig
        {
            public string SectionName { get; set; } = string.Empty;
            public string GroupPath { get; set; } = string.Empty;
            public string GstinKey { get; set; } = "ctin";
            public string TradeNameKey { get; set; } = "trdNm";
            public string InvoiceArrayKey { get; set; } = "inv";
            public string InvoiceNumberKey { get; set; } = "inum";
            public string InvoiceDateKey { get; set; } = "idt";
            public string InvoiceValueKey { get; set; } = "val";
            public string ItemsArrayKey { get; set; } = "itms";
            public string ItemDetailsKey { get; set; } = "itmdtls";
            public string TaxableValueKey { get; set; } = "txval";
            public string CgstKey { get; set; } = "camt";
            public string SgstKey { get; set; } = "samt";
            public string IgstKey { get; set; } = "iamt";
            public string CessKey { get; set; } = "csamt";
            public string IsRcmKey { get; set; } = "rcm";
            public SupplyCategory DefaultSupplyCategory { get; set; } = SupplyCategory.ForwardCharge;
            public DocumentCategory DefaultDocumentCategory { get; set; } = DocumentCategory.TaxInvoice;
        }

        /// <summary>
        /// Holds one portal-side inward invoice, with optional import (port code, bill of entry)
        /// and parent-invoice fields alongside the common tax amounts.
        /// </summary>
        private class Gstr2BInvoice
        {
            public string SupplierGstin { get; set; } = string.Empty;
            public string SupplierName { get; set; } = string.Empty;
            public string InvoiceNumber { get; set; } = string.Empty;
            public DateTime InvoiceDate { get; set; }
            public decimal TaxableValue { get; set; }
            public decimal CGST { get; set; }
            public decimal SGST { get; set; }
            public decimal IGST { get; set; }
            public decimal Cess { get; set; }
            public decimal InvoiceValue { get; set; }
            public bool IsRcm { get; set; }
            public SupplyCategory SupplyCategory { get; set; } = SupplyCategory.ForwardCharge;
            public DocumentCategory DocumentCategory { get; set; } = DocumentCategory.TaxInvoice;
            public Guid? FinancialYearId { get; set; }
            public string ReturnPeriod { get; set; } = string.Empty;
            public string? PortCode { get; set; }
            public string? BillOfEntryNumber { get; set; }
            public DateTime? BillOfEntryDate { get; set; }
            public string? ParentInvoiceNumber { get; set; }
            public DateTime? ParentInvoiceDate { get; set; }
        }

        /// <summary>
        /// Holds one outward invoice as reported in GSTR-1. Section records which return section it
        /// came from.
        /// </summary>
        private class Gstr1Invoice
        {
            public string CustomerGstin { get; set; } = string.Empty;
            public string CustomerName { get; set; } = string.Empty;
            public string InvoiceNumber { get; set; } = string.Empty;
            public DateTime InvoiceDate { get; set; }
            public decimal TaxableValue { get; set; }
            public decimal CGST { get; set; }
            public decimal SGST { get; set; }
            public decimal IGST { get; set; }
            public decimal Cess { get; set; }
            public decimal InvoiceValue { get; set; }
            public DocumentCategory DocumentCategory { get; set; } = DocumentCategory.TaxInvoice;
            public string ReturnPeriod { get; set; } = string.Empty;
            public string Section { get; set; } = string.Empty;
        }

        /// <summary>
        /// Derives an effective whole-number rate that includes cess. For example, taxable 1000
        /// with CGST 90 and SGST 90 gives 180 / 1000 × 100 = 18. A zero taxable value returns 18
        /// instead of dividing by zero.
        /// </summary>
        internal static decimal GetGstRateFromSales(SalesInvoice inv)
        {
            if (inv.TaxableValue == 0) return 18m;
            var gstAmt = inv.CGST + inv.SGST + inv.IGST + inv.Cess;
            // Math.Round on a decimal rounds halves to even, so 12.5 becomes 12 and 13.5 becomes
            // 14.
            return Math.Round((gstAmt / inv.TaxableValue) * 100);
        }

        /// <summary>
        /// Uses the same formula as GetGstRateFromSales so the two rates can be compared directly
        /// in GetFunctionalPos.
        /// </summary>
        private static decimal GetGstRateFromGstr1(Gstr1Invoice inv)
        {
            if (inv.TaxableValue == 0) return 18m;
            var gstAmt = inv.CGST + inv.SGST + inv.IGST + inv.Cess;
            return Math.Round((gstAmt / inv.TaxableValue) * 100);
        }

        /// <summary>
        /// Returns "27" unless the GSTIN splits on a space into at least two parts, in which case
        /// the second part is returned. A GSTIN with no space therefore always yields "27".
        /// </summary>
        private static string GetStateCodeFromGstr1(Gstr1Invoice inv)
        {
            var stateCode = "27";
            if (!string.IsNullOrEmpty(inv.CustomerGstin))
            {
                var split = inv.CustomerGstin.Split(new[] { ' ' });
                if (split.Length > 1)
                    stateCode = split[1];
            }
            return stateCode;
        }

        /// <summary>
        /// Either side may be null, for a book-only or portal-only row. Missing amounts become zero
        /// and missing text becomes empty. The row Id is the book invoice's Id when present,
        /// otherwise a fresh Guid, so portal-only rows get a new Id on each call.
        /// </summary>
        private static SalesReconciliationRowDto CreateBookSalesRow(
            SalesInvoice? book,
            Gstr1Invoice? portal,
            string status,
            string explanation)
        {
            return new SalesReconciliationRowDto
            {
                Id = book?.Id ?? Guid.NewGuid(),
                BookInvoiceNumber = book?.InvoiceNumber ?? string.Empty,
                BookInvoiceDate = book?.InvoiceDate,
                BookCustomerGSTIN = book?.CustomerGSTIN ?? string.Empty,
                BookCustomerName = book?.CustomerName ?? string.Empty,
                BookTaxableValue = book?.TaxableValue ?? 0m,
                BookCGST = book?.CGST ?? 0m,
                BookSGST = book?.SGST ?? 0m,
                BookIGST = book?.IGST ?? 0m,
                BookCess = book?.Cess ?? 0m,
                BookTotalTax = book is null ? 0m : GetSalesInvoiceTotalTax(book),
                BookInvoiceValue = book?.InvoiceValue ?? 0m,
                BookDocumentCategory = book is not null ? GetSalesDocumentCategory(book) : DocumentCategory.TaxInvoice,
                GstInvoiceNumber = portal?.InvoiceNumber ?? string.Empty,
                GstInvoiceDate = portal?.InvoiceDate,
                GstCustomerGSTIN = portal?.CustomerGstin ?? string.Empty,
                GstCustomerName = portal?.CustomerName ?? string.Empty,
                GstTaxableValue = portal?.TaxableValue ?? 0m,
                GstCGST = portal?.CGST ?? 0m,
                GstSGST = portal?.SGST ?? 0m,
                GstIGST = portal?.IGST ?? 0m,
                GstCess = portal?.Cess ?? 0m,
                GstTotalTax = portal is null ? 0m : GetGstr1TotalTax(portal),
                GstInvoiceValue = portal?.InvoiceValue ?? 0m,
                GstReturnPeriod = portal?.ReturnPeriod ?? string.Empty,
                GstSection = portal?.Section ?? "EINV",
                GstDocumentCategory = portal?.DocumentCategory ?? DocumentCategory.TaxInvoice,
                MatchStatus = status,
                Explanation = explanation
            };
        }

        /// <summary>
        /// Resolves a numeric place-of-supply code by falling back in order: digits in
        /// PlaceOfSupply, then CGST/SGST present, then IGST matched against a B2CS portal entry,
        /// then fixed defaults.
        /// </summary>
        private static string GetFunctionalPos(SalesInvoice inv, List<Gstr1Invoice> b2csPortalList)
        {
            if (!string.IsNullOrEmpty(inv.PlaceOfSupply))
            {
                // Every digit in the text is concatenated, so "27-Maharashtra" gives "27". Text
                // without any digit falls through to the tax-based rules.
                var digits = new string(inv.PlaceOfSupply.Where(char.IsDigit).ToArray());
                if (!string.IsNullOrEmpty(digits))
                {
                    return digits;
                }
            }

            // CGST/SGST are checked before IGST, so an invoice carrying both kinds of tax is
            // treated as intra-state.
            if (inv.CGST > 0 || inv.SGST > 0)
            {
                // Intra-state: Assume Maharashtra (27)
                return "27";
            }

            if (inv.IGST > 0)
            {
                // Inter-state: try to find a matching B2CS item in GSTR-1 to mirror PoS
                var rate = GetGstRateFromSales(inv);
                // A portal entry matches when it has IGST and its rate is within one percentage
                // point of the book rate, so 18 matches 17, 18 or 19. The first match in list
                // order wins.
                var matchingPortal = b2csPortalList.FirstOrDefault(x => x.IGST > 0 && Math.Abs(GetGstRateFromGstr1(x) - rate) <= 1.0m);
                if (matchingPortal != null)
                {
                     return GetStateCodeFromGstr1(matchingPortal);
                }
                // Default inter-state fallback
                return "15"; 
            }

            // Default to 27 when no tax data or PoS is known
            return "27";
        }

        /// <summary>
        /// Returns one of four codes, from whether the customer looks registered and whether the
        /// supply is intra-state. For example, a full-length GSTIN starting "29" gives "INTRB2B",
        /// and no GSTIN with PlaceOfSupply "27-Maharashtra" gives "INTRACONS".
        /// </summary>
        internal static string GetFunctionalDocType(SalesInvoice inv)
        {
            // The customer is treated as B2B only by GSTIN length. Its content is not checked.
            var isB2B = !string.IsNullOrWhiteSpace(inv.CustomerGSTIN) && inv.CustomerGSTIN.Length >= DomainConstants.GstinLength;
            var isIntraState = true;

            // The GSTIN prefix takes priority over PlaceOfSupply, even for a GSTIN too short to
            // count as B2B. When both are missing, the supply stays intra-state.
            if (!string.IsNullOrWhiteSpace(inv.CustomerGSTIN) && inv.CustomerGSTIN.Length >= 2)
            {
                isIntraState = inv.CustomerGSTIN.StartsWith("27");
            }
            else if (!string.IsNullOrEmpty(inv.PlaceOfSupply))
            {
                // Contains is case-sensitive, so "maharashtra" without "27" counts as inter-state.
                isIntraState = inv.PlaceOfSupply.Contains("27") || inv.PlaceOfSupply.Contains("Maharashtra");
            }

            if (isB2B)
            {
                return isIntraState ? "INTRAB2B" : "INTRB2B";
            }
            else
            {
                return isIntraState ? "INTRACONS" : "INTRCONS";
            }
        }
    }
}
