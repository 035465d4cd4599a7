/*
 * Maps each portal command to a call on the GST portal sync service, or on the auto-import
 * pipeline for portal-reprocess-2b, and reads its options from the parsed arguments. Ids and
 * filters go straight to the service, and the service's return value becomes the command's output.
 * Commands whose call returns nothing answer with a fixed confirmation instead. A download queued
 * here is always created with the Portal provider type, and portal-run later runs that job by its
 * id.
 */
using GSTCompliance.Application.Features.GstSync.DTOs;
using GSTCompliance.Application.Services;
using GSTCompliance.Domain.Enums;

namespace GSTCompliance.Cli;

public static partial class Commands
{
    // GST portal credentials, test, downloads and auto-import
    private static IEnumerable<Command> Portal() =>
    [
        new("portal-credentials", "--company ID", true, async (a, sp) => await S<IGstPortalSyncService>(sp).GetCredentialsAsync(a.Id("company"))),
        new("portal-credential-save", "--company ID --gstin G --username U [--portal-password P] [--id ID] [--inactive]", true, async (a, sp) =>
            await S<IGstPortalSyncService>(sp).SaveCredentialAsync(new SaveGstPortalCredentialRequest(a.OptId("id"), a.Id("company"),
                a.Get("gstin"), a.Get("username"), a.Opt("portal-password"), !a.Flag("inactive")))),
        new("portal-credential-delete", "--id ID", true, async (a, sp) =>
        {
            // Deletion gives no result to show, so the confirmation text is returned only after
            // the awaited call completes without throwing.
            await S<IGstPortalSyncService>(sp).DeleteCredentialAsync(a.Id("id"));
            return "Credential deleted.";
        }),
        new("portal-credential-activate", "--id ID [--inactive]", true, async (a, sp) =>
        {
            // The active state passed to the service is the negation of --inactive: without the
            // flag the credential is activated, and with it the credential is deactivated.
            await S<IGstPortalSyncService>(sp).ActivateCredentialAsync(a.Id("id"), !a.Flag("inactive"));
            // The message reads the same flag as the call above, so it always matches the state
            // that was requested.
            return a.Flag("inactive") ? "Credential deactivated." : "Credential activated.";
        }),
        new("portal-credential-test", "--id ID", true, async (a, sp) => await S<IGstPortalSyncService>(sp).TestCredentialAsync(a.Id("id"))),
        new("portal-queue", "--company ID --credential ID --fy ID --type Gstr2B|Gstr1|Gstr3B|Einvoice --from MMYYYY --to MMYYYY [--auto-import]", true, async (a, sp) =>
            await S<IGstPortalSyncService>(sp).QueueDownloadAsync(new CreateGstSyncJobRequest(a.Id("company"), a.Id("credential"), a.Id("fy"),
                a.Enum<GstReturnType>("type"), a.Get("from"), a.Get("to"), GstSyncProviderType.Portal, a.Flag("auto-import")))),
        // No console progress: the service reports steps from pool threads, and a write to stderr that
        // races Playwright's start (it sets the console encodings) deadlocks the console.
        new("portal-run", "--job ID [--direct]", true, async (a, sp) =>
            await S<IGstPortalSyncService>(sp).RunJobAsync(a.Id("job"), null, a.Flag("direct"))),
        new("portal-jobs", "--company ID", true, async (a, sp) => await S<IGstPortalSyncService>(sp).GetJobsAsync(a.Id("company"))),
        new("portal-dashboard", "--company ID", true, async (a, sp) => await S<IGstPortalSyncService>(sp).GetDashboardAsync(a.Id("company"))),
        new("portal-history", PortalHistoryUsage, true, async (a, sp) =>
            await S<IGstPortalSyncService>(sp).SearchHistoryAsync(a.Id("company"), a.Opt("search"),
                a.Opt("type") is null ? null : a.Enum<GstReturnType>("type"), a.Opt("status") is null ? null : a.Enum<GstSyncJobStatus>("status"))),
        new("portal-history-export", PortalHistoryUsage, true, async (a, sp) =>
            await S<IGstPortalSyncService>(sp).ExportHistoryAsync(a.Id("company"), a.Opt("search"),
                a.Opt("type") is null ? null : a.Enum<GstReturnType>("type"), a.Opt("status") is null ? null : a.Enum<GstSyncJobStatus>("status"))),
        new("portal-clear", "--company ID", true, async (a, sp) => await S<IGstPortalSyncService>(sp).ClearPortalSyncDataAsync(a.Id("company"))),
        new("portal-reprocess-2b", "--company ID [--fy ID] --from MMYYYY --to MMYYYY", true, async (a, sp) =>
            await S<IGstAutoImportPipeline>(sp).ReprocessLocalGstr2bAsync(a.Id("company"), a.OptId("fy"), a.Get("from"), a.Get("to"))),
    ];

    /// <summary>
    /// Shared by portal-history and portal-history-export, which read the same filters. Type and
    /// status are parsed into enums only when they are given; when they are absent, null goes to
    /// the service.
    /// </summary>
    private const string PortalHistoryUsage = "--company ID [--search TEXT] [--type Gstr2B] [--status Completed]";
}
