/*
 * Creates a database backup and returns a string. It also verifies a backup or stages it for
 * restore, both by path, and enforces retention, returning an integer count.
 */
namespace GSTCompliance.Application.Services;

public interface IDatabaseBackupService
{
    Task<string> CreateBackupAsync(CancellationToken cancellationToken = default);
    Task<BackupVerificationResult> VerifyBackupAsync(string backupPath, CancellationToken cancellationToken = default);
    Task StageRestoreAsync(string backupPath, CancellationToken cancellationToken = default);
    Task<int> EnforceRetentionAsync(CancellationToken cancellationToken = default);
}
