/*
 * Drives the Tally sync commands through the CLI against a local TallyStubServer that serves
 * vouchers from a JSON file. StartAsync writes the voucher file, starts the server, seeds a
 * company and a financial year holding today, runs tally-setup and maps ledgers. The tests then
 * preview and sync a one-day range, read the stored transactions, ledgers, tax lines and
 * checkpoint back through the DbContext, rewrite the data file to simulate an edit in Tally, and
 * check that unreachable endpoints are reported as results.
 */
using System.Text.Json;
using GSTCompliance.Application.Features.Tally.Sync;
using GSTCompliance.Cli;
using GSTCompliance.Domain.Entities;
using GSTCompliance.Domain.Enums;
using GSTCompliance.Infrastructure.Tally.POC;
using GSTCompliance.Persistence.Context;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using TallyStub;

namespace GSTCompliance.Tests;

public class TallyTests
{
    private const string Gstin = "27AAPFU0939F1ZV";
    private const string TallyCompany = "Test Traders Tally";
    /// <summary>
    /// Every voucher is dated today in the yyyyMMdd form of the DATE field, so the one-day sync
    /// range built by SyncArgs always covers them.
    /// </summary>
    private static readonly string Today = DateTime.Today.ToString("yyyyMMdd");

    [Fact]
    public async Task Sync_from_the_start_stores_each_voucher_with_its_ledgers_tax_line_and_checkpoint()
    {
        // The three vouchers have ALTERIDs 10, 11 and 12; the server stays running until the test
        // ends.
        var (stub, setup, _) = await StartAsync(Purchase("10"), Sales(), CessSale());
        using var running = stub;

        // A preview runs before the sync and must see the same three vouchers that the sync then
        // inserts.
        var preview = await TestHost.Run<TallySyncPreviewResult>("tally-preview", SyncArgs(setup));
        var result = await TestHost.Run<TallySyncResult>("tally-sync", SyncArgs(setup));

        Assert.Equal(3, preview.TransactionsFound);
        Assert.Equal((TallySyncStatus.Completed, 3, 3), (result.Status, result.RecordsDiscovered, result.RecordsInserted));
        using var scope = TestHost.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<GSTComplianceDbContext>();
        var stored = await db.TallyGSTTransactions.Include(x => x.Ledgers).Include(x => x.TaxLines)
            .Where(x => x.TallyGSTRegistrationId == setup.TallyGSTRegistrationId).ToDictionaryAsync(x => x.VoucherNumber);
        // The purchase has Input CGST and Input SGST mapped, so its single tax line holds 90 and
        // 90 with IGST left null.
        var purchase = Assert.Single(stored["P-1"].TaxLines);
        Assert.Equal((90m, 90m, (decimal?)null), (purchase.CGST, purchase.SGST, purchase.IGST));
        Assert.Equal(TallyGSTClassificationStatus.Classified, stored["P-1"].ClassificationStatus);
        Assert.Equal((decimal?)360m, Assert.Single(stored["S-1"].TaxLines).IGST);
        Assert.Equal(TallyGSTDocumentType.Invoice, stored["S-1"].DocumentType);
        // The cess ledger has no mapping: the voucher stays partly classified with that ledger unknown.
        Assert.Equal(TallyGSTClassificationStatus.PartiallyClassified, stored["S-2"].ClassificationStatus);
        Assert.Equal(TallyTaxClassification.Unknown, stored["S-2"].Ledgers.Single(x => x.LedgerName == "Cess on Sales").TaxClassification);
        // All four ledger entries of the purchase are stored, not only the tax ledgers.
        Assert.Equal(4, stored["P-1"].Ledgers.Count);
        var checkpoint = await db.TallySyncCheckpoints.SingleAsync(x => x.TallyGSTRegistrationId == setup.TallyGSTRegistrationId);
        // The checkpoint records today as the last synced date and "12", the highest ALTERID among
        // the vouchers.
        Assert.Equal((DateTime.Today, "12"), (checkpoint.LastSuccessfulToDate, checkpoint.LastSuccessfulAlterId));
    }

    [Fact]
    public async Task A_second_sync_after_a_voucher_changes_updates_it_rather_than_adding_it_again()
    {
        var (stub, setup, data) = await StartAsync(Purchase("10"), Sales());
        using var running = stub;
        await TestHost.Run<TallySyncResult>("tally-sync", SyncArgs(setup));
        // The data file is rewritten with the purchase at ALTERID 20 and CGST 180, while the sale
        // is unchanged at ALTERID 11.
        WriteData(data, Purchase("20", cgst: 180), Sales());

        var result = await TestHost.Run<TallySyncResult>("tally-sync", SyncArgs(setup));

        // The changed purchase is updated, and the sale with an unchanged ALTERID is skipped
        // rather than inserted again.
        Assert.Equal((1, 0, 1), (result.RecordsUpdated, result.RecordsInserted, result.RecordsSkipped));
        using var scope = TestHost.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<GSTComplianceDbContext>();
        var purchase = await db.TallyGSTTransactions.Include(x => x.Ledgers).Include(x => x.TaxLines)
            .SingleAsync(x => x.TallyGSTRegistrationId == setup.TallyGSTRegistrationId && x.MasterId == "1");
        Assert.Equal(("20", 180m), (purchase.AlterId, Assert.Single(purchase.TaxLines).CGST));
        Assert.Equal(4, purchase.Ledgers.Count);
        // After two syncs the registration still holds only two transactions, keyed by MasterId.
        Assert.Equal(2, await db.TallyGSTTransactions.CountAsync(x => x.TallyGSTRegistrationId == setup.TallyGSTRegistrationId));
    }

    [Fact]
    public async Task A_refused_connection_is_reported_not_thrown_and_diagnostics_tell_it_from_a_listening_port()
    {
        // A free port is taken but nothing listens on it, so connecting to it is refused.
        var closed = TestHost.FreePort();
        // The server listens on a second free port with an empty voucher list, to give diagnostics
        // one port that answers.
        using var stub = new TallyStubServer(TestHost.FreePort(), WriteData(Path.Combine(TestHost.Root, "tally-empty.json")));
        stub.Start();

        var test = await TestHost.Run<TallyConnectionTestResult>("tally-test", "--host", "127.0.0.1", "--port", closed.ToString());
        var diagnosis = await TestHost.Run<TallyPocEnvironmentResult>("tally-diagnose",
            "--endpoints", $"http://127.0.0.1:{stub.Port}/,http://127.0.0.1:{closed}/", "--timeout", "5");

        Assert.False(test.Success);
        Assert.Equal($"http://127.0.0.1:{closed}", test.Endpoint);
        // Diagnostics keep the endpoints in the given order: the served one is reachable and
        // connected, and the closed one is neither.
        Assert.Equal(new[] { (true, true), (false, false) }, diagnosis.EndpointDiagnostics.Select(x => (x.PortReachable, x.HttpResult.Connected)));
    }

    /// <summary>
    /// Starts the stand-in on the vouchers, seeds a company whose financial year holds today, runs
    /// tally-setup from discovery, and maps every ledger of the test data except the cess one through
    /// tally-ledger-map: tax ledgers for the registration, the others company-wide.
    /// </summary>
    private static async Task<(TallyStubServer Stub, TallySetupResult Setup, string Data)> StartAsync(params Dictionary<string, object>[] vouchers)
    {
        // A GUID in the file name gives each test its own data file under the shared root.
        var data = WriteData(Path.Combine(TestHost.Root, $"tally-{Guid.NewGuid():N}.json"), vouchers);
        var stub = new TallyStubServer(TestHost.FreePort(), data);
        stub.Start();
        var (companyId, _) = TestHost.SeedCompany(Gstin);
        // Sync needs a financial year that covers the vouchers' date, which is today.
        TestHost.SeedFinancialYear(companyId, DateTime.Today);

        // Setup discovers the Tally company by name on the server and links it to the seeded
        // company, giving the registration and source-company ids used below.
        var setup = await TestHost.Run<TallySetupResult>("tally-setup", "--host", "127.0.0.1", "--port", stub.Port.ToString(),
            "--tally-company", TallyCompany, "--company", companyId.ToString());
        // Input CGST is first mapped wrongly and then put right: the second mapping updates the row.
        foreach (var (ledger, classification) in new[]
        {
            ("Input CGST", "InputIGST"), ("Purchase @ 18%", "NotTax"), ("Input CGST", "InputCGST"), ("Input SGST", "InputSGST"),
            ("Supplier", "NotTax"), ("Sales", "NotTax"), ("Output IGST", "OutputIGST"), ("Customer", "NotTax")
        })
            await TestHost.Run("tally-ledger-map", classification == "NotTax" ? "--source-company" : "--registration",
                (classification == "NotTax" ? setup.TallySourceCompanyId : setup.TallyGSTRegistrationId).ToString(), "--ledger", ledger, "--classification", classification);

        return (stub, setup, data);
    }

    /// <summary>
    /// The from and to dates are both today, matching the DATE on every voucher.
    /// </summary>
    private static string[] SyncArgs(TallySetupResult setup) =>
        ["--registration", setup.TallyGSTRegistrationId.ToString(), "--from", DateTime.Today.ToString("yyyy-MM-dd"), "--to", DateTime.Today.ToString("yyyy-MM-dd")];

    /// <summary>
    /// The supplier line is the sum of the purchase, CGST and SGST amounts, so raising CGST changes
    /// the supplier amount with it.
    /// </summary>
    private static Dictionary<string, object> Purchase(string alterId, decimal cgst = 90) =>
        Voucher("1", alterId, "Purchase", "P-1", ("Purchase @ 18%", -1000), ("Input CGST", -cgst), ("Input SGST", -90), ("Supplier", 1000 + cgst + 90));

    private static Dictionary<string, object> Sales() => Voucher("2", "11", "Sales", "S-1", ("Customer", -2360), ("Sales", 2000), ("Output IGST", 360));

    /// <summary>
    /// This sale uses "Cess on Sales", the one ledger StartAsync leaves unmapped.
    /// </summary>
    private static Dictionary<string, object> CessSale() => Voucher("3", "12", "Sales", "S-2", ("Customer", -1050), ("Sales", 1000), ("Cess on Sales", 50));

    /// <summary>
    /// Each ledger amount is written as text with two decimals, alongside the company GSTIN and the
    /// fixed registration fields on every voucher.
    /// </summary>
    private static Dictionary<string, object> Voucher(string masterId, string alterId, string type, string number, params (string Ledger, decimal Amount)[] ledgers) => new()
    {
        ["company"] = TallyCompany, ["DATE"] = Today, ["VOUCHERTYPENAME"] = type, ["VOUCHERNUMBER"] = number, ["MASTERID"] = masterId, ["ALTERID"] = alterId,
        ["CMPGSTIN"] = Gstin, ["GSTREGISTRATION"] = "Maharashtra Registration", ["PLACEOFSUPPLY"] = "Maharashtra", ["RATEOFINVOICETAX"] = "18", ["ISCANCELLED"] = false,
        ["ALLLEDGERENTRIES.LIST"] = ledgers.Select(x => new Dictionary<string, string> { ["LEDGERNAME"] = x.Ledger, ["AMOUNT"] = x.Amount.ToString("0.00") }).ToList()
    };

    /// <summary>Writes the stand-in's data file: one Tally company and the given vouchers.</summary>
    private static string WriteData(string path, params Dictionary<string, object>[] vouchers)
    {
        // The company entry's NAME matches TallyCompany, so tally-setup can find it by that name.
        // The path is returned so the call can be used inline as the server's data file.
        File.WriteAllText(path, JsonSerializer.Serialize(new Dictionary<string, object>
        {
            ["companies"] = new[] { new Dictionary<string, string> { ["NAME"] = TallyCompany, ["GUID"] = "guid-test-traders", ["FINANCIALYEAR"] = "current" } },
            ["vouchers"] = vouchers
        }));
        return path;
    }
}
