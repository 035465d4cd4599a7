using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using GSTCompliance.Application.Features.GstSync.DTOs;
using GSTCompliance.Domain.Enums;
using GSTCompliance.Persistence.Context;
using GSTCompliance.Stubs.GstPortal;
using Microsoft.Extensions.DependencyInjection;

namespace GSTCompliance.Tests;

/// <summary>
/// The stand-in portal on loopback with the tests' own data file, the start pointed at it and at
/// Debian's Chromium, and an Xvfb display of its own for the visible browser when none is set.
/// </summary>
public sealed class PortalFixture : IDisposable
{
    public const string Gstin = "29AAGCB7383J1Z4";
    public const string User = "test.taxpayer";
    public const string Password = "Portal@123";
    private readonly Process? _xvfb;

    public PortalFixture()
    {
        static object Invoice(string number, string date, decimal taxable, decimal igst) =>
            new { gstin = "27AAPFU0939F1ZV", name = "Alpha Traders", number, date, taxable, igst, cgst = 0m, sgst = 0m, cess = 0m };
        var dataFile = Path.Combine(TestHost.Root, "portal-data.json");
        File.WriteAllText(dataFile, JsonSerializer.Serialize(new
        {
            users = new[] { new { username = User, password = Password, gstin = Gstin } },
            returns = new[]
            {
                new { gstin = Gstin, period = "042025", sales = new[] { Invoice("S-1", "10-04-2025", 10000m, 1800m) },
                    purchases = new[] { Invoice("P-1", "03-04-2025", 4000m, 720m), Invoice("P-2", "21-04-2025", 2000m, 360m) } },
                new { gstin = Gstin, period = "052025", sales = Array.Empty<object>(),
                    purchases = new[] { Invoice("P-3", "02-05-2025", 3000m, 540m), Invoice("P-4", "26-05-2025", 1000m, 180m) } },
            }
        }));
        Portal = new GstPortalServer(0, dataFile);
        Portal.Start();
        Environment.SetEnvironmentVariable("GSTC_PORTAL_URL", Portal.BaseUrl);
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("GSTC_CHROMIUM_PATH")))
            Environment.SetEnvironmentVariable("GSTC_CHROMIUM_PATH", "/usr/bin/chromium");
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")))
        {
            // -displayfd: Xvfb takes a free display number and writes it once it is ready.
            _xvfb = Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1 -screen 0 1366x768x24 -nolisten tcp") { RedirectStandardOutput = true })!;
            Environment.SetEnvironmentVariable("DISPLAY", ":" + _xvfb.StandardOutput.ReadLine());
        }
    }

    public GstPortalServer Portal { get; }

    public void Dispose()
    {
        Portal.Dispose();
        if (_xvfb is null) return;
        _xvfb.Kill();
        _xvfb.WaitForExit();
        Environment.SetEnvironmentVariable("DISPLAY", null);
    }
}

/// <summary>
/// The portal download from the start against the stand-in portal: the test plays the user at the visible
/// browser (reads the captcha off the login page, types it into the window with xdotool) and at
/// the console (answers the OTP prompt with the SMS the stand-in sent).
/// </summary>
public class PortalTests(PortalFixture fixture) : IClassFixture<PortalFixture>
{
    private const string Gstin = PortalFixture.Gstin;
    private GstPortalServer Portal => fixture.Portal;

    [Fact]
    public async Task Portal_job_tests_the_login_and_imports_gstr2b_gstr3b_and_gstr1_into_the_raw_tables()
    {
        var (company, fy) = TestHost.SeedCompany(Gstin);
        var credential = await TestHost.Run<Guid>("portal-credential-save", "--company", $"{company}", "--gstin", Gstin,
            "--username", PortalFixture.User, "--portal-password", PortalFixture.Password);
        var tested = await AsUser(() => TestHost.Run<GstPortalCredentialDto>("portal-credential-test", "--id", $"{credential}"));
        Assert.True(tested.LastTestSucceeded, tested.LastTestMessage);

        var gstr2b = await AsUser(() => RunJob(company, fy, credential, "Gstr2B", "042025", "052025"));
        var gstr3b = await AsUser(() => RunJob(company, fy, credential, "Gstr3B", "042025", "042025"));
        var gstr1 = await AsUser(() => RunJob(company, fy, credential, "Gstr1", "042025", "042025", "--direct"));

        Assert.Equal([GstSyncJobStatus.Completed, GstSyncJobStatus.Completed, GstSyncJobStatus.Completed], new[] { gstr2b.Status, gstr3b.Status, gstr1.Status });
        using var scope = TestHost.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<GSTComplianceDbContext>();
        Assert.NotEqual(PortalFixture.Password, db.GstPortalCredentials.Single(x => x.Id == credential).EncryptedPassword);
        var purchases = db.Gstr2bRawData.Where(x => x.CompanyId == company).ToList().OrderBy(x => x.Period)
            .Select(x => (x.Period, Records: JsonNode.Parse(x.RawJson)!["records"]!.AsArray()))
            .Select(x => (x.Period, x.Records.Count, x.Records.Sum(r => (decimal)r!["IGST"]!)));
        Assert.Equal([("042025", 2, 1080m), ("052025", 2, 720m)], purchases);
        var figures = JsonNode.Parse(db.Gstr3bRawData.Single(x => x.CompanyId == company).RawJson)!;
        Assert.Equal((1800m, 1080m), ((decimal)figures["outward_igst"]!, (decimal)figures["itc_igst"]!));
        var summary = db.Gstr3bSummaries.Single(x => x.CompanyId == company && x.IsCurrentVersion);
        Assert.Equal(("042025", 1800m, 1080m), (summary.TaxPeriod, summary.OutputIGST, summary.ClaimedIGST));
        var sale = Assert.Single(JsonNode.Parse(db.Gstr1RawData.Single(x => x.CompanyId == company).RawJson)!["records"]!.AsArray())!;
        Assert.Equal(("S-1", "27AAPFU0939F1ZV", 1800m), ((string)sale["InvoiceNumber"]!, (string)sale["CustomerGSTIN"]!, (decimal)sale["IGST"]!));
        var history = await TestHost.Run<IReadOnlyList<GstSyncHistoryDto>>("portal-history", "--company", $"{company}");
        Assert.Equal(3, history.Count(x => x.Status == GstSyncJobStatus.Completed && x.ErrorMessage is null));
    }

    [Fact]
    public async Task Wrong_captcha_or_otp_is_refused_and_the_test_and_job_fail_with_their_error_kept()
    {
        var (company, fy) = TestHost.SeedCompany(Gstin);
        var credential = await TestHost.Run<Guid>("portal-credential-save", "--company", $"{company}", "--gstin", Gstin,
            "--username", PortalFixture.User, "--portal-password", PortalFixture.Password);
        var refused = Portal.RefusedLogins;

        var job = await AsUser(() => RunJob(company, fy, credential, "Gstr3B", "042025", "042025"), wrongCaptcha: true);
        var otpTest = await AsUser(() => TestHost.Run<GstPortalCredentialDto>("portal-credential-test", "--id", $"{credential}"), wrongOtp: "000000");
        var otpJob = await AsUser(() => RunJob(company, fy, credential, "Gstr3B", "042025", "042025"), wrongOtp: "000000");

        Assert.Equal((GstSyncJobStatus.Failed, refused + 1), (job.Status, Portal.RefusedLogins));
        Assert.False(otpTest.LastTestSucceeded, otpTest.LastTestMessage);
        Assert.Equal(GstSyncJobStatus.Failed, otpJob.Status);
        var history = (await TestHost.Run<IReadOnlyList<GstSyncHistoryDto>>("portal-history", "--company", $"{company}")).ToDictionary(x => x.GstSyncJobId);
        Assert.Contains("closed", history[job.Id].ErrorMessage);
        Assert.Equal("The GST portal refused the OTP 000000.", history[otpJob.Id].ErrorMessage);
        using var scope = TestHost.Services.CreateScope();
        Assert.False(scope.ServiceProvider.GetRequiredService<GSTComplianceDbContext>().Gstr3bRawData.Any(x => x.CompanyId == company));
    }

    private static async Task<GstSyncJobDto> RunJob(Guid company, Guid fy, Guid credential, string type, string from, string to, params string[] options)
    {
        var job = await TestHost.Run<Guid>("portal-queue", "--company", $"{company}", "--credential", $"{credential}", "--fy", $"{fy}",
            "--type", type, "--from", from, "--to", to, "--auto-import");
        return await TestHost.Run<GstSyncJobDto>("portal-run", ["--job", $"{job}", .. options]);
    }

    /// <summary>
    /// Runs a portal command while playing the user: once the login page is up and the start has
    /// filled in the username and password, the captcha it shows is typed into the browser window
    /// and Enter pressed; the OTP prompt on the console is answered with the SMS. With a wrong
    /// captcha the user sees the refusal and closes the window; with a wrong OTP it is typed instead of the SMS.
    /// </summary>
    private async Task<T> AsUser<T>(Func<Task<T>> command, bool wrongCaptcha = false, string? wrongOtp = null)
    {
        var console = Console.In;
        try
        {
            var shown = Portal.Captcha;
            var run = Task.Run(command);
            await Until(() => Portal.Captcha is { } captcha && captcha != shown || run.IsCompleted);
            await Task.Delay(TimeSpan.FromSeconds(10));
            var refused = Portal.RefusedLogins;
            Xdotool("search --onlyvisible --class chromium windowfocus");
            Xdotool($"type --delay 80 {(wrongCaptcha ? "000000" : Portal.Captcha)}");
            Xdotool("key Return");
            // Set only now: starting Playwright resets Console.In (it sets Console.InputEncoding).
            Console.SetIn(new SmsReader(Portal, wrongOtp));
            if (wrongCaptcha)
            {
                await Until(() => Portal.RefusedLogins > refused || run.IsCompleted);
                Xdotool("key ctrl+w");
            }

            return await run;
        }
        finally
        {
            Console.SetIn(console);
        }
    }

    private static async Task Until(Func<bool> condition)
    {
        for (var i = 0; i < 600 && !condition(); i++) await Task.Delay(100);
    }

    private static void Xdotool(string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo("xdotool", arguments) { RedirectStandardOutput = true, RedirectStandardError = true })!;
        process.WaitForExit();
    }

    /// <summary>The console the OTP prompt reads: the user types the OTP (or a wrong one) once the SMS has come.</summary>
    private sealed class SmsReader(GstPortalServer portal, string? wrongOtp) : TextReader
    {
        public override string? ReadLine()
        {
            SpinWait.SpinUntil(() => portal.SentOtp is not null, TimeSpan.FromMinutes(1));
            return wrongOtp ?? portal.SentOtp;
        }
    }
}
