using GSTCompliance.Application.Services;

namespace GSTCompliance.Cli;

public static partial class Commands
{
    // Jobs 23-26: monthly compliance workspace, exception register, annual compliance, audit/charts/exports
    private static IEnumerable<Command> Compliance() => [];

    // Job 27: backup, verify, staged restore (applied at the next start), maintenance
    private static IEnumerable<Command> Backups() =>
    [
        new("backup", "", true, async (a, sp) => await S<IDatabaseBackupService>(sp).CreateBackupAsync()),
        new("backup-verify", "--file PATH", true, async (a, sp) => await S<IDatabaseBackupService>(sp).VerifyBackupAsync(a.Get("file"))),
        new("restore-stage", "--file PATH", true, async (a, sp) =>
        {
            await S<IDatabaseBackupService>(sp).StageRestoreAsync(a.Get("file"));
            return "Restore staged; it is applied at the next start.";
        }),
        new("backup-retention", "", true, async (a, sp) => await S<IDatabaseBackupService>(sp).EnforceRetentionAsync()),
        new("maintenance", "", true, async (a, sp) =>
        {
            await S<IDatabaseMaintenanceService>(sp).DeduplicateAsync();
            await S<IDatabaseMaintenanceService>(sp).VacuumAsync();
            return "Deduplicated and vacuumed.";
        }),
    ];
}
