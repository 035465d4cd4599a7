using GSTCompliance.Application.Features.Companies.Commands;
using GSTCompliance.Application.Features.Companies.Queries;
using GSTCompliance.Application.Features.Imports.DTOs;
using GSTCompliance.Application.Services;
using GSTCompliance.Domain.Enums;

namespace GSTCompliance.Cli;

public static partial class Commands
{
    // Job 4: companies and financial years
    private static IEnumerable<Command> Companies() =>
    [
        new("company-create", CompanyUsage, true, async (a, sp) => await S<ICompanyService>(sp).CreateCompanyAsync(ToCreate(a))),
        new("company-update", "--id ID " + CompanyUsage, true, async (a, sp) =>
        {
            var c = ToCreate(a);
            await S<ICompanyService>(sp).UpdateCompanyAsync(new UpdateCompanyCommand(a.Id("id"), c.CompanyCode, c.CompanyName,
                c.TradeName, c.GSTIN, c.PAN, c.StateCode, c.State, c.RegistrationType, c.CompanyType, c.Status, c.ConstitutionType,
                c.AddressLine1, c.AddressLine2, c.City, c.Pincode, c.Email, c.Mobile, c.AuthorizedPerson, c.GSTUsername));
            return await S<ICompanyService>(sp).GetCompanyByIdAsync(a.Id("id"));
        }),
        new("company-delete", "--id ID", true, async (a, sp) =>
        {
            await S<ICompanyService>(sp).DeleteCompanyAsync(a.Id("id"));
            return "Company deleted.";
        }),
        new("company", "--id ID", true, async (a, sp) => await S<ICompanyService>(sp).GetCompanyByIdAsync(a.Id("id"))),
        new("companies", "[--search TEXT] [--status S] [--type T]", true, async (a, sp) =>
            await S<ICompanyService>(sp).SearchCompaniesAsync(new SearchCompaniesQuery(a.Opt("search"),
                a.Opt("status") is null ? null : a.Enum<CompanyStatus>("status"), a.Opt("type") is null ? null : a.Enum<CompanyType>("type")))),
        new("companies-detail", "", true, async (a, sp) => await S<ICompanyService>(sp).GetAllCompaniesWithDetailsAsync()),
    ];

    private const string CompanyUsage = "--code C --name N --gstin G --pan P --state-code 27 --state S [--type Trading] [--constitution PrivateLimited]";

    private static CreateCompanyCommand ToCreate(CliArgs a) => new(
        a.Get("code"), a.Get("name"), a.Opt("trade-name"), a.Get("gstin"), a.Get("pan"), a.Get("state-code"), a.Get("state"),
        a.Enum("registration", GSTRegistrationType.Regular), a.Enum("type", CompanyType.Trading), a.Enum("status", CompanyStatus.Active),
        a.Enum("constitution", ConstitutionType.PrivateLimited), a.Get("address1", ""), a.Get("address2", ""), a.Get("city", ""),
        a.Get("pincode", ""), a.Get("email", ""), a.Get("mobile", ""), a.Get("authorized", ""), a.Get("gst-user", ""));

    // Jobs 5-7: import a file into staging, templates and saved mappings, import history
    private static IEnumerable<Command> Imports() =>
    [
        new("import", "--company ID --fy ID --type ImportType --file PATH [--sheet NAME] [--period MMYYYY] [--section CODE]", true, async (a, sp) =>
        {
            var imports = S<IImportService>(sp);
            var file = a.Get("file");
            var type = a.Enum<ImportType>("type");
            var source = Path.GetExtension(file).Equals(".csv", StringComparison.OrdinalIgnoreCase) ? ImportSourceType.Csv : ImportSourceType.Excel;
            var preview = await imports.PreviewAsync(file, source, a.Opt("sheet"), int.MaxValue);
            var mappings = S<IImportMappingService>(sp).AutoMap(type, preview.Columns);
            return await imports.ExecuteAsync(new ExecuteImportRequest(a.Id("company"), a.Id("fy"), null, type, source,
                preview.SheetName, file, mappings, a.Opt("period"), a.Opt("section")));
        }),
    ];
}
