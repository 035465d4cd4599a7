/*
 * Maps Tally commands: connection test, company and registration discovery, set-up, ledger
 * mapping, preview, sync and an environment check. The test, discovery and diagnose commands pass
 * false as their third argument, unlike the commands that read or write stored rows. Set-up
 * discovers the company and GSTIN in Tally, then stores or reuses the profile, company,
 * registration and mapping rows. It returns their ids, and preview and sync then take the
 * registration id. Ledger mapping stores a user-chosen tax classification for one ledger. Both
 * helpers write through repositories and commit once at the end.
 */
using GSTCompliance.Application.Features.Tally.Sync;
using GSTCompliance.Application.Services;
using GSTCompliance.Domain.Entities;
using GSTCompliance.Domain.Enums;
using GSTCompliance.Domain.Interfaces.Repositories;
using GSTCompliance.Infrastructure.Tally.POC;
using Microsoft.EntityFrameworkCore;

namespace GSTCompliance.Cli;

public static partial class Commands
{
    // Tally connection test, discovery, preview and sync
    private static IEnumerable<Command> Tally() =>
    [
        new("tally-test", "--host H --port P", false, async (a, sp) =>
            await S<ITallyGSTSyncService>(sp).TestConnectionAsync(a.Get("host"), int.Parse(a.Get("port")), CancellationToken.None)),
        new("tally-companies", "--host H --port P", false, async (a, sp) =>
            await S<ITallyGSTVoucherSource>(sp).DiscoverCompaniesAsync(a.Get("host"), int.Parse(a.Get("port")), CancellationToken.None)),
        new("tally-registrations", "--host H --port P --tally-company NAME", false, async (a, sp) =>
            await S<ITallyGSTVoucherSource>(sp).DiscoverGSTRegistrationsAsync(a.Get("host"), int.Parse(a.Get("port")), a.Get("tally-company"), CancellationToken.None)),
        new("tally-setup", "--host H --port P --tally-company NAME --company ID [--gstin G]", true, async (a, sp) => await TallySetupAsync(a, sp)),
        new("tally-ledger-map", "--registration ID|--source-company ID --ledger NAME --classification InputCGST|OutputIGST|NotTax|...", true, async (a, sp) => await TallyLedgerMapAsync(a, sp)),
        new("tally-preview", TallySyncUsage, true, async (a, sp) => await S<ITallyGSTSyncService>(sp).PreviewAsync(ToSyncRequest(a), CancellationToken.None)),
        new("tally-sync", TallySyncUsage, true, async (a, sp) => await S<ITallyGSTSyncService>(sp).SyncAsync(ToSyncRequest(a), null, CancellationToken.None)),
        new("tally-diagnose", "[--endpoints URL1,URL2] [--timeout SECONDS]", false, async (a, sp) =>
            await new TallyPocRunner().RunEnvironmentDiagnosticsAsync(
                a.Get("endpoints", "http://localhost:9000/").Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).Select(x => new Uri(x)),
                TimeSpan.FromSeconds(int.Parse(a.Get("timeout", "5"))), CancellationToken.None)),
    ];

    /// <summary>
    /// Preview and sync both build their request from these options through ToSyncRequest, so both
    /// commands read the options the same way.
    /// </summary>
    private const string TallySyncUsage = "--registration ID [--from yyyy-MM-dd --to yyyy-MM-dd] [--company ID] [--fy ID] [--mode DateRange|IncrementalUnverified|ResyncPeriod|FullRefresh] [--force] [--include-cancelled]";

    /// <summary>
    /// An absent company or year id becomes Guid.Empty, and an absent date becomes its type's
    /// default value, so every field always holds a value. Mode defaults to DateRange, and force
    /// and include-cancelled stay off unless given.
    /// </summary>
    private static TallySyncRequest ToSyncRequest(CliArgs a) => new()
    {
        TallyGSTRegistrationId = a.Id("registration"), CompanyId = a.OptId("company") ?? Guid.Empty, FinancialYearId = a.OptId("fy") ?? Guid.Empty,
        FromDate = a.OptDate("from") ?? default, ToDate = a.OptDate("to") ?? default,
        SyncMode = a.Enum("mode", TallySyncMode.DateRange), ForceRefresh = a.Flag("force"), IncludeCancelled = a.Flag("include-cancelled")
    };

    /// <summary>
    /// What the shell's Tally set-up screen stored before a sync: the connection profile, the
    /// discovered Tally company, its GST registration (the company's GSTIN unless --gstin) and the
    /// link of that registration to the company. Rows already stored are reused.
    /// </summary>
    private static async Task<object?> TallySetupAsync(CliArgs a, IServiceProvider sp)
    {
        // A port that is not a whole number makes int.Parse throw before any lookup.
        var (host, port, name) = (a.Get("host"), int.Parse(a.Get("port")), a.Get("tally-company"));
        var source = S<ITallyGSTVoucherSource>(sp);
        // The company is checked first, so a wrong id fails before Tally is contacted.
        var company = await S<IRepository<Company>>(sp).GetByIdAsync(a.Id("company")) ?? throw new ArgumentException("Company not found.");
        var gstin = a.Get("gstin", company.GSTIN);
        // Names match case-insensitively and the first hit wins. After this, the name as Tally
        // reports it is used, not the typed one.
        var found = (await source.DiscoverCompaniesAsync(host, port, CancellationToken.None)).FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException($"Tally has no company named '{name}'.");
        // The GSTIN is also matched case-insensitively against the registrations Tally reports for
        // that company. A miss throws before any row is added.
        var registration = (await source.DiscoverGSTRegistrationsAsync(host, port, found.Name, CancellationToken.None)).FirstOrDefault(x => string.Equals(x.GSTIN, gstin, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException($"'{found.Name}' shows no vouchers of GSTIN {gstin} in the last 7 days.");

        // Each stage reuses a stored row when one matches and adds one otherwise. The profile
        // matches by exact host and port, the Tally company by profile and name, and the
        // registration by Tally company and GSTIN. A new profile is named host:port, e.g.
        // localhost:9000.
        var profiles = S<IRepository<TallyConnectionProfile>>(sp);
        var profile = await profiles.Query().FirstOrDefaultAsync(x => x.Host == host && x.Port == port)
            ?? await profiles.AddAsync(new TallyConnectionProfile { Name = $"{host}:{port}", Host = host, Port = port, Protocol = TallyConnectionProtocol.XmlHttp });
        var companies = S<IRepository<TallySourceCompany>>(sp);
        var sourceCompany = await companies.Query().FirstOrDefaultAsync(x => x.ConnectionProfileId == profile.Id && x.TallyCompanyName == found.Name)
            ?? await companies.AddAsync(new TallySourceCompany { ConnectionProfileId = profile.Id, TallyCompanyName = found.Name, StableTallyCompanyIdentifier = found.StableIdentifier });
        var registrations = S<IRepository<TallyGSTRegistration>>(sp);
        // State code, state name and registration name are stored as empty text when Tally gives
        // none.
        var stored = await registrations.Query().FirstOrDefaultAsync(x => x.TallySourceCompanyId == sourceCompany.Id && x.GSTIN == registration.GSTIN)
            ?? await registrations.AddAsync(new TallyGSTRegistration
            {
                TallySourceCompanyId = sourceCompany.Id, GSTIN = registration.GSTIN, StateCode = registration.StateCode ?? string.Empty, StateName = registration.StateName ?? string.Empty,
                RegistrationName = registration.RegistrationName ?? string.Empty, StableSourceIdentifier = registration.StableIdentifier
            });
        var mappings = S<IRepository<TallySourceGSTMapping>>(sp);
        // Only an active mapping counts as existing, so an inactive link between the same
        // registration and company leads to a new mapping row being added.
        if (!await mappings.Query().AnyAsync(x => x.TallyGSTRegistrationId == stored.Id && x.TelneRexCompanyId == company.Id && x.IsActive))
            await mappings.AddAsync(new TallySourceGSTMapping { TallyGSTRegistrationId = stored.Id, TelneRexCompanyId = company.Id });
        // All the added rows are committed in this one save. A failed lookup above throws before
        // any row is added.
        await S<IUnitOfWork>(sp).SaveChangesAsync();
        // Returns the ids of the rows, whether they were reused or new, together with the stored
        // GSTIN.
        return new TallySetupResult(profile.Id, sourceCompany.Id, stored.Id, stored.GSTIN, company.Id);
    }

    /// <summary>
    /// What the shell's ledger-mapping screen stored: a Tally ledger's tax classification, chosen by
    /// the user, for one registration (--registration) or company-wide for its Tally company
    /// (--source-company). A ledger already mapped there gets the new classification.
    /// </summary>
    private static async Task<TallyLedgerMapping> TallyLedgerMapAsync(CliArgs a, IServiceProvider sp)
    {
        // With --registration, the source company comes from that stored registration, and
        // --source-company is not read. Without it, --source-company is required, and the mapping
        // is company-wide with a null registration id.
        var registrationId = a.OptId("registration");
        var sourceCompanyId = registrationId is { } id
            ? (await S<IRepository<TallyGSTRegistration>>(sp).GetByIdAsync(id) ?? throw new ArgumentException("Tally registration not found.")).TallySourceCompanyId
            : a.Id("source-company");
        var (ledger, classification) = (a.Get("ledger"), a.Enum<TallyTaxClassification>("classification"));
        var mappings = S<IRepository<TallyLedgerMapping>>(sp);
        // The registration id is compared exactly, so a company-wide mapping and a
        // per-registration mapping of the same ledger are separate rows. Names compare lower-cased
        // on both sides, so "CGST Input" finds a row stored as "cgst input". A new row keeps the
        // name as it was typed.
        var mapping = await mappings.Query().FirstOrDefaultAsync(x => x.TallySourceCompanyId == sourceCompanyId && x.TallyGSTRegistrationId == registrationId
                && x.TallyLedgerName.ToLower() == ledger.ToLower())
            ?? await mappings.AddAsync(new TallyLedgerMapping { TallySourceCompanyId = sourceCompanyId, TallyGSTRegistrationId = registrationId, TallyLedgerName = ledger });
        (mapping.TaxClassification, mapping.MappingStatus, mapping.IsUserOverride) = (classification, TallyLedgerMappingStatus.UserConfirmed, true);
        // The save persists either the added row or the changed fields of the row that was found.
        await S<IUnitOfWork>(sp).SaveChangesAsync();
        return mapping;
    }
}

/// <summary>The ids tally-setup stored; tally-preview and tally-sync take the registration id.</summary>
public sealed record TallySetupResult(Guid ConnectionProfileId, Guid TallySourceCompanyId, Guid TallyGSTRegistrationId, string GSTIN, Guid CompanyId);
