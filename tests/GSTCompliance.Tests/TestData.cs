using GSTCompliance.Application.Features.GstSync.DTOs;
using GSTCompliance.Application.Features.Imports.DTOs;
using GSTCompliance.Application.Services;
using GSTCompliance.Domain.Entities.Base;
using GSTCompliance.Domain.Interfaces.Repositories;
using Microsoft.Extensions.DependencyInjection;
using UglyToad.PdfPig;

namespace GSTCompliance.Tests;

/// <summary>Input files the tests make for the import jobs, and the ways those inputs reach the store.</summary>
public static class TestData
{
    /// <summary>Writes a CSV file (first line the header) under the test data folder and returns its path.</summary>
    public static string Csv(params string[] lines)
    {
        var path = Path.Combine(TestHost.Root, "input-" + Guid.NewGuid().ToString("N")[..8] + ".csv");
        File.WriteAllLines(path, lines);
        return path;
    }

    /// <summary>The --company and --fy arguments of a company's financial year.</summary>
    public static string[] Ids(Guid company, Guid fy) => ["--company", company.ToString(), "--fy", fy.ToString()];

    /// <summary>Imports the file into staging for the scope (--company, --fy) through the start's import command.</summary>
    public static Task<ImportExecutionResultDto> Import(string[] scope, string type, string file, params string[] more) =>
        TestHost.Run<ImportExecutionResultDto>("import", [.. scope, "--type", type, "--file", file, .. more]);

    /// <summary>
    /// Imports the CSV lines (first the header) with no row failing, then posts the import with the
    /// posting command (purchase-post, sales-post or return-post); returns the import's id.
    /// </summary>
    public static async Task<Guid> Post(string[] scope, string type, string post, string[] lines, params string[] more)
    {
        var import = await Import(scope, type, Csv(lines), more);
        Assert.Equal(0, import.RecordsFailed);
        await TestHost.Run(post, "--import", import.ImportHistoryId.ToString());
        return import.ImportHistoryId;
    }

    /// <summary>
    /// A portal download reaches the store as the portal job leaves it: kept as a raw row for its
    /// period (or, with no row given, added by the pipeline itself), then handed to the
    /// auto-import pipeline, which parses it into the rows the reconciliation reads.
    /// </summary>
    public static async Task Downloaded<T>(Guid company, Guid fy, T? raw, GstPortalDownloadedFile file) where T : BaseEntity
    {
        using var scope = TestHost.Services.CreateScope();
        if (raw is not null)
            await scope.ServiceProvider.GetRequiredService<IRepository<T>>().AddAsync(raw);
        await scope.ServiceProvider.GetRequiredService<IUnitOfWork>().SaveChangesAsync();
        var result = await scope.ServiceProvider.GetRequiredService<IGstAutoImportPipeline>().ExecuteAsync(company, fy, [file]);
        Assert.True(result.Success, result.Message);
    }

    /// <summary>The words of every page of a PDF the jobs wrote.</summary>
    public static List<string> PdfWords(string path)
    {
        using var pdf = PdfDocument.Open(path);
        return pdf.GetPages().SelectMany(x => x.GetWords()).Select(x => x.Text).ToList();
    }
}
