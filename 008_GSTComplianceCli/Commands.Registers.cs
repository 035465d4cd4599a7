/*
 * Maps purchase and sales register commands, manual return posting and payment ledger evidence
 * onto their services. Imports are posted by id. Invoices are searched, read, saved, deleted and
 * exported, and vendors and customers are looked up. Save commands build a request record from
 * many options, where only the id, year and some party fields are optional. For payment-import,
 * the file path is passed to the service and is also parsed by PaymentLedgerEvidenceParser first,
 * so the service receives both the path and the parsed content.
 */
using GSTCompliance.Application.Features.Purchases.DTOs;
using GSTCompliance.Application.Features.Sales.DTOs;
using GSTCompliance.Application.Services;
using GSTCompliance.Domain.Enums;

namespace GSTCompliance.Cli;

public static partial class Commands
{
    // Purchase and sales registers, manual returns, payment evidence
    private static IEnumerable<Command> Registers() =>
    [
        // Purchase register
        new("purchase-post", "--import ID", true, async (a, sp) => await S<IPurchaseRegisterService>(sp).ProcessImportAsync(a.Id("import"))),
        new("purchase-runs", "--company ID [--fy ID]", true, async (a, sp) =>
            await S<IPurchaseRegisterService>(sp).GetProcessingRunsAsync(a.Id("company"), a.OptId("fy"))),
        new("purchase-run", "--id ID", true, async (a, sp) => await S<IPurchaseRegisterService>(sp).GetProcessingRunDetailsAsync(a.Id("id"))),
        new("purchases", RegisterFilterUsage, true, async (a, sp) =>
            await S<IPurchaseRegisterService>(sp).SearchInvoicesAsync(a.Id("company"), a.OptId("fy"), a.Opt("search"), a.OptEnum<PurchaseInvoiceStatus>("status"))),
        new("purchase", "--id ID", true, async (a, sp) => await S<IPurchaseRegisterService>(sp).GetInvoiceAsync(a.Id("id"))),
        new("purchase-save", "[--id ID] --company ID [--fy ID] --number N --date D [--gstin G] [--supplier NAME] " + AmountsUsage
            + " [--category TaxInvoice] [--supply ForwardCharge] [--port P] [--boe N] [--boe-date D] [--parent N] [--parent-date D]", true, async (a, sp) =>
            await S<IPurchaseRegisterService>(sp).SaveInvoiceAsync(new SavePurchaseInvoiceRequest(a.OptId("id"), a.Id("company"), a.OptId("fy"),
                a.Date("date"), a.Get("number"), a.Get("gstin", ""), a.Get("supplier", ""), a.Dec("taxable", 0), a.Dec("cgst", 0), a.Dec("sgst", 0),
                a.Dec("igst", 0), a.Dec("cess", 0), a.Dec("value", 0), a.Enum("category", DocumentCategory.TaxInvoice),
                a.Enum("supply", SupplyCategory.ForwardCharge), a.Opt("port"), a.Opt("boe"), a.OptDate("boe-date"), a.Opt("parent"),
                a.OptDate("parent-date")))),
        new("purchase-delete", "--id ID", true, async (a, sp) =>
        {
            // Deletion returns no value, so the command reports a fixed message once the awaited
            // call has completed.
            await S<IPurchaseRegisterService>(sp).DeleteInvoiceAsync(a.Id("id"));
            return "Purchase invoice deleted.";
        }),
        new("purchase-export", RegisterFilterUsage, true, async (a, sp) =>
            await S<IPurchaseRegisterService>(sp).ExportInvoicesAsync(a.Id("company"), a.OptId("fy"), a.Opt("search"), a.OptEnum<PurchaseInvoiceStatus>("status"))),
        new("vendors", "--company ID [--search TEXT]", true, async (a, sp) =>
            await S<IPurchaseRegisterService>(sp).SearchVendorsAsync(a.Id("company"), a.Opt("search"))),
        new("vendor", "--id ID", true, async (a, sp) => await S<IPurchaseRegisterService>(sp).GetVendorAsync(a.Id("id"))),
        new("purchase-dashboard", DashboardUsage, true, async (a, sp) =>
            await S<IPurchaseRegisterService>(sp).GetDashboardAsync(a.Id("company"), a.OptId("fy"), a.OptDate("from"), a.OptDate("to"))),

        // Sales register
        new("sales-post", "--import ID", true, async (a, sp) => await S<ISalesRegisterService>(sp).ProcessImportAsync(a.Id("import"))),
        new("sales", RegisterFilterUsage, true, async (a, sp) =>
            await S<ISalesRegisterService>(sp).SearchInvoicesAsync(a.Id("company"), a.OptId("fy"), a.Opt("search"), a.OptEnum<SalesInvoiceStatus>("status"))),
        new("sale", "--id ID", true, async (a, sp) => await S<ISalesRegisterService>(sp).GetInvoiceAsync(a.Id("id"))),
        new("sales-save", "[--id ID] --company ID [--fy ID] --number N --date D [--gstin G] [--customer NAME] " + AmountsUsage
            + " [--supply B2B] [--pos 27] [--type T]", true, async (a, sp) =>
            await S<ISalesRegisterService>(sp).SaveInvoiceAsync(new SaveSalesInvoiceRequest(a.OptId("id"), a.Id("company"), a.OptId("fy"),
                a.Date("date"), a.Get("number"), a.Get("customer", ""), a.Opt("gstin"), a.Dec("taxable", 0), a.Dec("cgst", 0), a.Dec("sgst", 0),
                a.Dec("igst", 0), a.Dec("cess", 0), a.Dec("value", 0), a.Enum("supply", SalesSupplyType.B2B), a.Opt("pos"), a.Opt("type")))),
        new("sales-delete", "--id ID", true, async (a, sp) =>
        {
            await S<ISalesRegisterService>(sp).DeleteInvoiceAsync(a.Id("id"));
            // Sales deletion mirrors purchase deletion: the service is called by id, and a fixed
            // message follows.
            return "Sales invoice deleted.";
        }),
        new("sales-export", RegisterFilterUsage, true, async (a, sp) =>
            await S<ISalesRegisterService>(sp).ExportInvoicesAsync(a.Id("company"), a.OptId("fy"), a.Opt("search"), a.OptEnum<SalesInvoiceStatus>("status"))),
        new("customers", "--company ID [--search TEXT]", true, async (a, sp) =>
            await S<ISalesRegisterService>(sp).SearchCustomersAsync(a.Id("company"), a.Opt("search"))),
        new("customer", "--id ID", true, async (a, sp) => await S<ISalesRegisterService>(sp).GetCustomerAsync(a.Id("id"))),
        new("customers-export", "--company ID [--search TEXT]", true, async (a, sp) =>
            await S<ISalesRegisterService>(sp).ExportCustomersAsync(a.Id("company"), a.Opt("search"))),
        new("sales-dashboard", DashboardUsage, true, async (a, sp) =>
            await S<ISalesRegisterService>(sp).GetDashboardAsync(a.Id("company"), a.OptId("fy"), a.OptDate("from"), a.OptDate("to"))),

        // Post a manual GSTR-2B, GSTR-1 or GSTR-3B import into the return tables
        new("return-post", "--import ID", true, async (a, sp) =>
        {
            // A manual return import is posted through the reconciliation service, not through a
            // register service, and the import id is its only input.
            await S<IGstReconciliationService>(sp).ProcessManualImportAsync(a.Id("import"));
            // The message names no return type, since the same command posts GSTR-2B, GSTR-1 and
            // GSTR-3B imports.
            return "Return import posted.";
        }),

        // Payment ledger evidence
        new("payment-import", PeriodUsage + " --type ElectronicCashLedger|ElectronicCreditLedger|ElectronicLiabilityLedger|PMT06 --file PATH", true, async (a, sp) =>
            await S<IPaymentLedgerEvidenceService>(sp).ImportAsync(a.Id("company"), a.Id("fy"), a.Get("period"), a.Get("type"), a.Get("file"),
                PaymentLedgerEvidenceParser.Parse(a.Get("file")))),
        new("payment-verify", "--id ID --remarks TEXT", true, async (a, sp) =>
        {
            // The evidence id and the remarks are passed through as read, and the command answers
            // with a fixed message.
            await S<IPaymentLedgerEvidenceService>(sp).VerifyAsync(a.Id("id"), a.Opt("remarks"));
            return "Payment evidence verified.";
        }),
        new("payment-evidence", "--company ID --fy ID [--period MMYYYY]", true, async (a, sp) =>
            await S<IPaymentLedgerEvidenceService>(sp).GetAsync(a.Id("company"), a.Id("fy"), a.Opt("period"))),
    ];

    /// <summary>
    /// Shared by the search and export commands of both registers. The status text is parsed into
    /// that register's own enum, PurchaseInvoiceStatus or SalesInvoiceStatus.
    /// </summary>
    private const string RegisterFilterUsage = "--company ID [--fy ID] [--search TEXT] [--status S]";
    /// <summary>
    /// Both dashboards get the from and to dates as nullable values, so either end of the range may
    /// be left open.
    /// </summary>
    private const string DashboardUsage = "--company ID [--fy ID] [--from DATE] [--to DATE]";
    /// <summary>
    /// Appended to both save usages. Both request constructors take the amounts in the order
    /// taxable, CGST, SGST, IGST, cess, value, and each is read with 0 as its fallback argument.
    /// The party fields are ordered differently: the purchase request takes GSTIN before the
    /// supplier name, and the sales request takes the customer name before the GSTIN.
    /// </summary>
    private const string AmountsUsage = "--taxable X [--cgst X] [--sgst X] [--igst X] [--cess X] [--value X]";
}
