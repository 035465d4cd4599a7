/*
 * Defines the CLI commands for companies and for imports: reading worksheets and previews, mapping
 * columns, validating, running an import, templates, saved mapping profiles and import history.
 * Every import command first reads the file through Preview and then, where it needs columns,
 * resolves them through Mappings. Mappings starts from a saved profile or the auto-map and applies
 * --map overrides on top. The preview size depends on the command: 100 rows for auto-map and
 * profile save, and the whole file for validation and the import itself. Company create and update
 * share the same option parsing in ToCreate.
 */
using GSTCompliance.Application.Common.Interfaces;
using GSTCompliance.Application.Features.Companies.Commands;
using GSTCompliance.Application.Features.Companies.Queries;
using GSTCompliance.Application.Features.Imports.DTOs;
using GSTCompliance.Application.Services;
using GSTCompliance.Domain.Enums;

namespace GSTCompliance.Cli;

public static partial class Commands
{
    // Companies and financial years
    private static IEnumerable<Command> Companies() =>
    [
        new("company-create", CompanyUsage, true, async (a, sp) => await S<ICompanyService>(sp).CreateCompanyAsync(ToCreate(a))),
        new("company-update", "--id ID " + CompanyUsage, true, async (a, sp) =>
        {
            // Update reuses the create parsing, so it needs the same mandatory options as create.
            // Optional fields that are omitted are sent as their defaults, such as empty address
            // fields or type Trading, rather than being left unchanged.
            var c = ToCreate(a);
            await S<ICompanyService>(sp).UpdateCompanyAsync(new UpdateCompanyCommand(a.Id("id"), c.CompanyCode, c.CompanyName,
                c.TradeName, c.GSTIN, c.PAN, c.StateCode, c.State, c.RegistrationType, c.CompanyType, c.Status, c.ConstitutionType,
                c.AddressLine1, c.AddressLine2, c.City, c.Pincode, c.Email, c.Mobile, c.AuthorizedPerson, c.GSTUsername));
            // Returns the company as read back after the update, not the command that was sent.
            return await S<ICompanyService>(sp).GetCompanyByIdAsync(a.Id("id"));
        }),
        new("company-delete", "--id ID", true, async (a, sp) =>
        {
            // Deletes by --id and returns a fixed confirmation instead of the service's result.
            await S<ICompanyService>(sp).DeleteCompanyAsync(a.Id("id"));
            return "Company deleted.";
        }),
        new("company", "--id ID", true, async (a, sp) => await S<ICompanyService>(sp).GetCompanyByIdAsync(a.Id("id"))),
        new("companies", "[--search TEXT] [--status S] [--type T]", true, async (a, sp) =>
            await S<ICompanyService>(sp).SearchCompaniesAsync(new SearchCompaniesQuery(a.Opt("search"), a.OptEnum<CompanyStatus>("status"), a.OptEnum<CompanyType>("type")))),
        new("companies-detail", "", true, async (a, sp) => await S<ICompanyService>(sp).GetAllCompaniesWithDetailsAsync()),
    ];

    /// <summary>
    /// Usage text shared by company-create and company-update, which prefixes it with --id.
    /// </summary>
    private const string CompanyUsage = "--code C --name N --gstin G --pan P --state-code 27 --state S [--type Trading] [--constitution PrivateLimited]";

    /// <summary>
    /// Arguments are positional and must follow the order of CreateCompanyCommand. Defaults are
    /// registration Regular, type Trading, status Active and constitution PrivateLimited. Trade
    /// name comes from Opt, and contact and address fields fall back to empty strings.
    /// </summary>
    private static CreateCompanyCommand ToCreate(CliArgs a) => new(
        a.Get("code"), a.Get("name"), a.Opt("trade-name"), a.Get("gstin"), a.Get("pan"), a.Get("state-code"), a.Get("state"),
        a.Enum("registration", GSTRegistrationType.Regular), a.Enum("type", CompanyType.Trading), a.Enum("status", CompanyStatus.Active),
        a.Enum("constitution", ConstitutionType.PrivateLimited), a.Get("address1", ""), a.Get("address2", ""), a.Get("city", ""),
        a.Get("pincode", ""), a.Get("email", ""), a.Get("mobile", ""), a.Get("authorized", ""), a.Get("gst-user", ""));

    // Import a file into staging, templates and saved mappings, import history
    private static IEnumerable<Command> Imports() =>
    [
        new("import-worksheets", "--file PATH", true, async (a, sp) => await S<IImportService>(sp).GetWorksheetsAsync(a.Get("file"))),
        new("import-preview", "--file PATH [--sheet NAME] [--rows 100]", true, async (a, sp) => await Preview(a, sp, int.Parse(a.Get("rows", "100")))),
        new("import-fields", "--type ImportType", true, async (a, sp) => S<IImportMappingService>(sp).GetTargetFields(a.Enum<ImportType>("type"))),
        new("import-automap", "--type ImportType --file PATH [--sheet NAME] [--company ID --profile ID] [--map FIELD=COLUMN,...]", true, async (a, sp) =>
            await Mappings(a, sp, a.Enum<ImportType>("type"), await Preview(a, sp, 100))),
        new("import-validate", "--type ImportType --file PATH [--sheet NAME] [--company ID --profile ID] [--map FIELD=COLUMN,...]", true, async (a, sp) =>
        {
            // Validation reads every row (int.MaxValue), so errors anywhere in the file are
            // reported, not just those in a sample.
            var type = a.Enum<ImportType>("type");
            var preview = await Preview(a, sp, int.MaxValue);
            return S<IImportService>(sp).Validate(type, preview, await Mappings(a, sp, type, preview));
        }),
        new("import", "--company ID --fy ID --type ImportType --file PATH [--sheet NAME] [--period MMYYYY] [--section CODE] [--profile ID] [--map FIELD=COLUMN,...]", true, async (a, sp) =>
        {
            var type = a.Enum<ImportType>("type");
            var preview = await Preview(a, sp, int.MaxValue);
            // Reads the full file and takes the source type and sheet name from the preview, so
            // the sheet the preview resolved is the one that gets imported. --profile, --period
            // and --section are optional.
            return await S<IImportService>(sp).ExecuteAsync(new ExecuteImportRequest(a.Id("company"), a.Id("fy"), a.OptId("profile"), type,
                preview.SourceType, preview.SheetName, a.Get("file"), await Mappings(a, sp, type, preview), a.Opt("period"), a.Opt("section")));
        }),
        new("import-template", "--type ImportType [--out PATH.xlsx]", true, async (a, sp) =>
        {
            var templates = S<IImportTemplateService>(sp);
            var type = a.Enum<ImportType>("type");
            // When --out is omitted, the file name comes from the template service's default for
            // that import type.
            return await templates.ExportAsync(type, a.Get("out", templates.GetDefaultFileName(type)));
        }),
        new("import-profile-save", "--company ID --name N --type ImportType --file PATH [--sheet NAME] [--map FIELD=COLUMN,...] [--default] [--duplicates Skip]", true, async (a, sp) =>
        {
            var type = a.Enum<ImportType>("type");
            // A 100-row preview is enough here because only the column names feed the mappings.
            // Duplicate handling defaults to Skip, and --default marks the profile as the default.
            var preview = await Preview(a, sp, 100);
            return await S<IImportProfileService>(sp).SaveTemplateAsync(new SaveImportProfileRequest(a.Id("company"), a.Get("name"), type,
                preview.SourceType, a.Enum("duplicates", DuplicateHandlingMode.Skip), a.Flag("default"), await Mappings(a, sp, type, preview)));
        }),
        new("import-profiles", "--company ID --type ImportType [--source Excel|Csv]", true, async (a, sp) =>
            await S<IImportProfileService>(sp).LoadTemplatesAsync(a.Id("company"), a.Enum<ImportType>("type"), a.Enum("source", ImportSourceType.Excel))),
        new("import-profile-default", "--company ID --type ImportType [--source Excel|Csv]", true, async (a, sp) =>
            await S<IImportProfileService>(sp).LoadDefaultTemplateAsync(a.Id("company"), a.Enum<ImportType>("type"), a.Enum("source", ImportSourceType.Excel))),
        new("import-profile-set-default", "--id ID", true, async (a, sp) =>
        {
            // Marks the profile with --id as the default and returns a fixed confirmation.
            await S<IImportProfileService>(sp).SetDefaultTemplateAsync(a.Id("id"));
            return "Default profile set.";
        }),
        new("import-history", "--company ID [--take 50]", true, async (a, sp) =>
            await S<IImportHistoryService>(sp).GetRecentAsync(a.Id("company"), int.Parse(a.Get("take", "50")))),
        new("import-errors", "--id ID", true, async (a, sp) => await S<IImportHistoryService>(sp).GetErrorDetailsAsync(a.Id("id"))),
        new("import-review", "--id ID", true, async (a, sp) => await S<IImportHistoryService>(sp).GetDataReviewAsync(a.Id("id"))),
        new("import-error-report", "--id ID", true, async (a, sp) =>
        {
            // Throws KeyNotFoundException when no history record exists, so the report generator
            // never receives null details.
            var details = await S<IImportHistoryService>(sp).GetErrorDetailsAsync(a.Id("id"))
                ?? throw new KeyNotFoundException("Import history record was not found.");
            return await S<IImportErrorReportService>(sp).GenerateAsync(details.ImportHistoryId, details.Errors);
        }),
        new("import-data-export", "--id ID", true, async (a, sp) =>
        {
            // Same missing-record rule as the error report. The export takes its history id and
            // rows from the review data.
            var review = await S<IImportHistoryService>(sp).GetDataReviewAsync(a.Id("id"))
                ?? throw new KeyNotFoundException("Import history record was not found.");
            return await S<IImportDataExportService>(sp).ExportAsync(review.ImportHistoryId, review.Rows);
        }),
        new("import-delete", "--id ID", true, async (a, sp) =>
        {
            // Deletes the import history record given by --id and returns a fixed confirmation.
            await S<IImportHistoryService>(sp).DeleteAsync(a.Id("id"));
            return "Import deleted.";
        }),
        new("import-clear", "--company ID", true, async (a, sp) => await S<IImportHistoryService>(sp).ClearCompanyImportedDataAsync(a.Id("company"))),
    ];

    /// <summary>Reads the file (.csv by the CSV reader, any other by the Excel reader) as the import screen's preview did.</summary>
    private static Task<ImportPreviewDto> Preview(CliArgs a, IServiceProvider sp, int rows)
    {
        var file = a.Get("file");
        // Chooses the reader by extension, ignoring case: "DATA.CSV" reads as Csv, while ".xlsx",
        // ".txt" or no extension all read as Excel.
        var source = Path.GetExtension(file).Equals(".csv", StringComparison.OrdinalIgnoreCase) ? ImportSourceType.Csv : ImportSourceType.Excel;
        // --sheet is optional, and rows caps how many rows the preview returns.
        return S<IImportService>(sp).PreviewAsync(file, source, a.Opt("sheet"), rows);
    }

    /// <summary>
    /// The column mappings the user confirmed: a saved profile's (--profile) or the auto-map's, with
    /// --map FIELD=COLUMN pairs standing in for edits in the mapping grid.
    /// </summary>
    private static async Task<IReadOnlyList<ImportMappingDto>> Mappings(CliArgs a, IServiceProvider sp, ImportType type, ImportPreviewDto preview)
    {
        // With --profile, loads the company's profiles for this type and source and takes the one
        // with that id; this needs --company. Single throws if none matches, for example when the
        // profile was saved for Csv and the file is Excel. Without --profile, columns are
        // auto-mapped from the preview.
        var mappings = a.OptId("profile") is { } profileId
            ? (await S<IImportProfileService>(sp).LoadTemplatesAsync(a.Id("company"), type, preview.SourceType)).Single(x => x.Id == profileId).Mappings
            : S<IImportMappingService>(sp).AutoMap(type, preview.Columns);
        // Parses --map such as "GSTIN=Col A, Amount = Value" into field-to-column pairs, splitting
        // at the first '=' and ignoring case in field names. An entry without '=' throws on x[1],
        // and a repeated field name throws in ToDictionary.
        var edits = (a.Opt("map") ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(x => x.Split('=', 2, StringSplitOptions.TrimEntries)).ToDictionary(x => x[0], x => x[1], StringComparer.OrdinalIgnoreCase);
        // Overrides only fields already in the mapping list, using a record copy with the new
        // column; a --map field that is not in the list is ignored.
        return mappings.Select(x => edits.TryGetValue(x.TargetFieldName, out var column) ? x with { SourceColumnName = column } : x).ToList();
    }
}
