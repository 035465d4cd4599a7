/*
 * Builds in-memory synthetic Tally setups for five scenarios. The scenarios vary only in which
 * source company names are used, whether a Gujarat company and registrations are added, and
 * whether sample GST vouchers are generated. Every source is attached to one shared connection
 * profile and gets one GST registration per company, each with a mapping back to that company and
 * four ledger mappings. All Ids are fresh Guids, so they differ between calls.
 */
using GSTCompliance.Domain.Constants;
using GSTCompliance.Domain.Entities;
using GSTCompliance.Domain.Enums;

namespace GSTCompliance.Infrastructure.Tally.POC;

public static class TallySyntheticScenarioFactory
{
    /// <summary>
    /// Only ComplexFiveCompanyTwoGstin asks for transactions; the other scenarios return an empty
    /// transaction list.
    /// </summary>
    public static TallySyntheticScenario SimpleOneTallyOneGstin() =>
        BuildScenario(["Corporate Division"], includeGujarat: false, includeTransactions: false);

    public static TallySyntheticScenario OneTallyMultipleGstin() =>
        BuildScenario(["Corporate Division"], includeGujarat: true, includeTransactions: false);

    public static TallySyntheticScenario MultipleTallySameGstin() =>
        BuildScenario(
            ["Corporate Division", "Manufacturing Division", "Commercial Division"],
            includeGujarat: false,
            includeTransactions: false);

    public static TallySyntheticScenario MultipleTallyMultipleGstin() =>
        BuildScenario(
            ["Corporate Division", "Manufacturing Division", "Commercial Division"],
            includeGujarat: true,
            includeTransactions: false);

    public static TallySyntheticScenario ComplexFiveCompanyTwoGstin() =>
        BuildScenario(
            [
                "Corporate Division",
                "Manufacturing Division",
                "Commercial Division",
                "Housing Division",
                "ECS/Mall Division"
            ],
            includeGujarat: true,
            includeTransactions: true);

    private static TallySyntheticScenario BuildScenario(
        IReadOnlyList<string> sourceNames,
        bool includeGujarat,
        bool includeTransactions)
    {
        // A single profile serves every source, linked through ConnectionProfileId.
        var profile = new TallyConnectionProfile
        {
            Id = Guid.NewGuid(),
            Name = "Office RDP Server",
            Host = "localhost",
            Port = 9000,
            Protocol = TallyConnectionProtocol.XmlHttp,
            IsActive = true
        };

        // The Maharashtra company is always at index 0 and Gujarat, when included, at index 1; the
        // loop below relies on these positions.
        var companies = new List<Company> { CreateCompany(
                "CMP-MH",
                "Sample Industries Limited - Maharashtra",
                "27AAACZ1234Q1ZS",
                "27",
                "Maharashtra") };

        if (includeGujarat)
        {
            companies.Add(CreateCompany(
                "CMP-GJ",
                "Sample Industries Limited - Gujarat",
                "24AAACZ1234Q1ZT",
                "24",
                "Gujarat"));
        }

        var sources = new List<TallySourceCompany>();
        var registrations = new List<TallyGSTRegistration>();
        var mappings = new List<TallySourceGSTMapping>();
        var ledgerMappings = new List<TallyLedgerMapping>();
        var transactions = new List<TallyPocGstTransaction>();

        // Per source there is one registration and mapping per company and four ledger mappings
        // per registration. The five-source, two-company scenario therefore yields 10
        // registrations, 10 mappings and 40 ledger mappings.
        for (var sourceIndex = 0; sourceIndex < sourceNames.Count; sourceIndex++)
        {
            var source = new TallySourceCompany
            {
                Id = Guid.NewGuid(),
                ConnectionProfileId = profile.Id,
                TallyCompanyName = sourceNames[sourceIndex],
                StableTallyCompanyIdentifier = $"UNVERIFIED-SYNTH-{sourceIndex + 1:00}",
                IsActive = true
            };
            sources.Add(source);

            AddRegistration(source, companies[0], "Maharashtra Registration", registrations, mappings);
            if (includeGujarat)
            {
                AddRegistration(source, companies[1], "Gujarat Registration", registrations, mappings);
            }

            // The registrations list accumulates across sources, so it is filtered to this
            // source's entries; without the filter, earlier sources' registrations would get
            // ledger mappings again.
            AddLedgerMappings(
                source,
                registrations.Where(x => x.TallySourceCompanyId == source.Id).ToList(),
                ledgerMappings,
                sourceIndex);
        }

        if (includeTransactions)
        {
            // Runs after the loop because it looks up registrations of the first two sources,
            // which needs at least two sources and a Gujarat registration for the first.
            AddComplexTransactions(sources, registrations, transactions);
        }

        return new TallySyntheticScenario(
            companies,
            [profile],
            sources,
            registrations,
            mappings,
            ledgerMappings,
            transactions);
    }

    private static Company CreateCompany(
        string code,
        string name,
        string gstin,
        string stateCode,
        string state) =>
        new()
        {
            Id = Guid.NewGuid(),
            CompanyCode = code,
            CompanyName = name,
            TradeName = name,
            GSTIN = gstin,
            PAN = gstin.Substring(2, DomainConstants.PanLength),
            StateCode = stateCode,
            State = state,
            RegistrationType = GSTRegistrationType.Regular,
            CompanyType = CompanyType.PublicLimited,
            Status = CompanyStatus.Active,
            ConstitutionType = ConstitutionType.Company
        };

    private static void AddRegistration(
        TallySourceCompany source,
        Company company,
        string registrationName,
        List<TallyGSTRegistration> registrations,
        List<TallySourceGSTMapping> mappings)
    {
        // GSTIN and StateCode are copied from the company with the null-forgiving operator;
        // StableSourceIdentifier is left null for every synthetic registration.
        var registration = new TallyGSTRegistration
        {
            Id = Guid.NewGuid(),
            TallySourceCompanyId = source.Id,
            GSTIN = company.GSTIN!,
            StateCode = company.StateCode!,
            StateName = company.State,
            RegistrationName = registrationName,
            StableSourceIdentifier = null,
            IsActive = true
        };
        registrations.Add(registration);

        // The mapping ties the registration to the domain company Id, not to the source.
        mappings.Add(new TallySourceGSTMapping
        {
            Id = Guid.NewGuid(),
            TallyGSTRegistrationId = registration.Id,
            TelneRexCompanyId = company.Id,
            IsActive = true
        });
    }

    private static void AddLedgerMappings(
        TallySourceCompany source,
        IReadOnlyList<TallyGSTRegistration> registrations,
        List<TallyLedgerMapping> mappings,
        int sourceIndex)
    {
        // Naming cycles every four sources: index 3 takes the default arm, and index 4, the fifth
        // source, reuses the index 0 names.
        var variants = (sourceIndex % 4) switch
        {
            0 => ("Input-CGST @ 9%", "Input-SGST @ 9%", "Input-IGST @ 18%"),
            1 => ("ITC CGST", "ITC SGST", "ITC IGST"),
            2 => ("CGST Input", "SGST Input", "IGST Input"),
            _ => ("GST Input CGST", "GST Input SGST", "GST Input IGST")
        };

        // Each registration gets the three input tax ledgers plus a "Suspense GST Ledger" left
        // unmapped.
        foreach (var registration in registrations)
        {
            mappings.Add(CreateLedgerMapping(
                source.Id,
                registration.Id,
                variants.Item1,
                TallyTaxClassification.InputCGST));
            mappings.Add(CreateLedgerMapping(
                source.Id,
                registration.Id,
                variants.Item2,
                TallyTaxClassification.InputSGST));
            mappings.Add(CreateLedgerMapping(
                source.Id,
                registration.Id,
                variants.Item3,
                TallyTaxClassification.InputIGST));
            mappings.Add(CreateLedgerMapping(
                source.Id,
                registration.Id,
                "Suspense GST Ledger",
                TallyTaxClassification.Unmapped));
        }
    }

    private static TallyLedgerMapping CreateLedgerMapping(
        Guid sourceId,
        Guid registrationId,
        string ledgerName,
        TallyTaxClassification classification) =>
        new()
        {
            Id = Guid.NewGuid(),
            TallySourceCompanyId = sourceId,
            TallyGSTRegistrationId = registrationId,
            TallyLedgerName = ledgerName,
            TaxClassification = classification,
            MappingStatus = classification == TallyTaxClassification.Unmapped
                ? TallyLedgerMappingStatus.Unmapped
                : TallyLedgerMappingStatus.UserMapped,
            IsUserOverride = classification != TallyTaxClassification.Unmapped
        };

    private static void AddComplexTransactions(
        IReadOnlyList<TallySourceCompany> sources,
        IReadOnlyList<TallyGSTRegistration> registrations,
        List<TallyPocGstTransaction> transactions)
    {
        // Indexing and First both throw when fewer than two sources exist or a requested state
        // registration is absent. Callers must therefore pass at least two sources, with the first
        // holding a Gujarat registration.
        var first = sources[0];
        var second = sources[1];
        var maharashtraFirst = RegistrationFor(first, registrations, "27");
        var maharashtraSecond = RegistrationFor(second, registrations, "27");
        var gujaratFirst = RegistrationFor(first, registrations, "24");

        // The trailing flags are RCM, cancelled and modified, in that order.
        transactions.Add(CreateTransaction(
            first.Id,
            maharashtraFirst.Id,
            "Purchase",
            "INV-1001",
            "27AAAAA0000A1Z5",
            false,
            false,
            false));
        // Same voucher number INV-1001 as the previous voucher, but on the second source and with
        // a different party GSTIN.
        transactions.Add(CreateTransaction(
            second.Id,
            maharashtraSecond.Id,
            "Purchase",
            "INV-1001",
            "27BBBBB0000B1Z5",
            false,
            false,
            false));
        // The only voucher flagged as modified.
        transactions.Add(CreateTransaction(
            first.Id,
            maharashtraFirst.Id,
            "Sales",
            "S-2001",
            "27CCCCC0000C1Z5",
            false,
            false,
            true));
        transactions.Add(CreateTransaction(
            first.Id,
            maharashtraFirst.Id,
            "Credit Note",
            "CN-3001",
            "27DDDDD0000D1Z5",
            false,
            false,
            false));
        transactions.Add(CreateTransaction(
            first.Id,
            maharashtraFirst.Id,
            "Debit Note",
            "DN-4001",
            "27EEEEE0000E1Z5",
            false,
            false,
            false));
        // The only RCM voucher, so its CGST and SGST allocations take the RCM input
        // classifications.
        transactions.Add(CreateTransaction(
            first.Id,
            maharashtraFirst.Id,
            "Journal",
            "JV-5001",
            "27FFFFF0000F1Z5",
            true,
            false,
            false));
        // The extra false turns off tax, leaving no tax lines, zero totals and a single Bank
        // allocation; the party GSTIN is null here.
        transactions.Add(CreateTransaction(
            first.Id,
            maharashtraFirst.Id,
            "Payment",
            "PAY-6001",
            null,
            false,
            false,
            false,
            false));
        // Uses the first source's Gujarat registration and is the only cancelled voucher.
        transactions.Add(CreateTransaction(
            first.Id,
            gujaratFirst.Id,
            "Purchase",
            "GJ-7001",
            "24GGGGG0000G1Z5",
            false,
            true,
            false));
    }

    private static TallyGSTRegistration RegistrationFor(
        TallySourceCompany source,
        IReadOnlyList<TallyGSTRegistration> registrations,
        string stateCode) =>
        registrations.First(x => x.TallySourceCompanyId == source.Id && x.StateCode == stateCode);

    private static TallyPocGstTransaction CreateTransaction(
        Guid sourceCompanyId,
        Guid registrationId,
        string voucherType,
        string voucherNumber,
        string? partyGstin,
        bool isRcm,
        bool isCancelled,
        bool isModified,
        bool includeTax = true)
    {
        // The totals passed below are sums over these lines, so a voucher without tax has every
        // total at zero.
        var lines = includeTax
            ? new[]
            {
                new TallyPocTaxLine(18, 100000, 9000, 9000, 0, 0),
                new TallyPocTaxLine(12, 50000, 3000, 3000, 0, 0)
            }
            : Array.Empty<TallyPocTaxLine>();

        // Allocation amounts are literals, not derived from the tax lines, so editing a tax line
        // leaves them unchanged; each taxed voucher also carries a small unmapped allocation.
        var allocations = includeTax
            ? new[]
            {
                new TallyPocLedgerAllocation(
                    "Source Specific CGST",
                    12000,
                    isRcm ? TallyTaxClassification.RcmInputCGST : TallyTaxClassification.InputCGST),
                new TallyPocLedgerAllocation(
                    "Source Specific SGST",
                    12000,
                    isRcm ? TallyTaxClassification.RcmInputSGST : TallyTaxClassification.InputSGST),
                new TallyPocLedgerAllocation("Unreviewed GST Ledger", 10, TallyTaxClassification.Unmapped)
            }
            : new[]
            {
                new TallyPocLedgerAllocation(
                    "Bank",
                    150000,
                    TallyTaxClassification.Unknown)
            };

        // The party name depends only on whether a GSTIN was given. The two identifiers are the
        // voucher number with a prefix, so both INV-1001 vouchers share "MID-INV-1001" and
        // "AID-INV-1001".
        return new TallyPocGstTransaction(
            sourceCompanyId,
            registrationId,
            voucherType,
            voucherNumber,
            new DateOnly(2026, 4, 1),
            partyGstin,
            partyGstin is null ? "Unregistered Party" : "Registered Party",
            lines.Sum(x => x.TaxableValue),
            lines.Sum(x => x.Cgst),
            lines.Sum(x => x.Sgst),
            lines.Sum(x => x.Igst),
            lines.Sum(x => x.Cess),
            isRcm,
            isCancelled,
            isModified,
            "MID-" + voucherNumber,
            "AID-" + voucherNumber,
            lines,
            allocations);
    }
}
