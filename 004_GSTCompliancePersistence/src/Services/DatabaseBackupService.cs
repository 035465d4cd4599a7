/*
 * Makes encrypted backups of the SQLite database and stages restores from them. A backup copies
 * the live database with SQLite's online backup into a temporary snapshot and checks its
 * integrity. It then stores the bytes as base64 in a JSON envelope, encrypts that with
 * IEncryptionService, writes a timestamped .gcrsbak file and prunes old ones. Verifying and
 * staging reverse this: decrypt, deserialize, decode, write a database file and run
 * integrity_check. Staging writes the .restore-pending file that DatabaseRestoreCoordinator swaps
 * in.
 */
using System.Data.Common;
using Microsoft.Data.Sqlite;
using GSTCompliance.Application.Services;
using GSTCompliance.Domain.Constants;
using GSTCompliance.Shared.Constants;

namespace GSTCompliance.Persistence.Services;

public sealed class DatabaseBackupService : IDatabaseBackupService
{
    private const string BackupExtension = ".gcrsbak";
    private readonly IEncryptionService _encryption;

    public DatabaseBackupService(IEncryptionService encryption) => _encryption = encryption;

    public async Task<string> CreateBackupAsync(CancellationToken cancellationToken = default)
    {
        var sourcePath = DatabaseConstants.GetDatabasePath();
        if (!File.Exists(sourcePath)) throw new FileNotFoundException("GST Compliance database was not found.", sourcePath);

        var backupDirectory = GetBackupDirectory();
        Directory.CreateDirectory(backupDirectory);
        var tempDatabase = Path.Combine(backupDirectory, $".snapshot-{Guid.NewGuid():N}.db");
        try
        {
            var password = DatabaseConstants.GetDatabasePassword();
            // Pooling is off so that disposing the connections really closes the handles, which
            // lets the snapshot be deleted in the finally block.
            await using (var source = new SqliteConnection(DatabaseConstants.GetConnectionString() + ";Pooling=False"))
            await using (var destination = new SqliteConnection($"Data Source={tempDatabase};Password={password};Pooling=False"))
            {
                await source.OpenAsync(cancellationToken);
                await destination.OpenAsync(cancellationToken);
                source.BackupDatabase(destination);
            }
            // This runs after both connections are disposed, so the check and the byte read see a
            // closed, complete snapshot.
            await EnsureIntegrityAsync(tempDatabase, cancellationToken);

            var databaseBytes = await File.ReadAllBytesAsync(tempDatabase, cancellationToken);
            var envelope = new BackupEnvelope(1, DateTime.UtcNow, Environment.MachineName, Convert.ToBase64String(databaseBytes));
            var encrypted = _encryption.Encrypt(System.Text.Json.JsonSerializer.Serialize(envelope));
            // The name carries UTC time to the second, so two backups in the same second share a
            // path and the later write replaces the earlier file.
            var backupPath = Path.Combine(backupDirectory, $"GCRS-{DateTime.UtcNow:yyyyMMdd-HHmmss}{BackupExtension}");
            await File.WriteAllTextAsync(backupPath, encrypted, cancellationToken);
            // Pruning after the write makes the new backup count toward the retention limit.
            await EnforceRetentionAsync(cancellationToken);
            return backupPath;
        }
        finally
        {
            SqliteConnection.ClearAllPools();
            if (File.Exists(tempDatabase)) File.Delete(tempDatabase);
        }
    }

    /// <summary>
    /// This never throws: any exception, cancellation included, becomes an invalid result carrying
    /// its message. On success the reported size is the decoded database length in bytes.
    /// </summary>
    public async Task<BackupVerificationResult> VerifyBackupAsync(string backupPath, CancellationToken cancellationToken = default)
    {
        try
        {
            var envelope = await ReadEnvelopeAsync(backupPath, cancellationToken);
            var bytes = Convert.FromBase64String(envelope.DatabaseBase64);
            var temp = Path.Combine(Path.GetTempPath(), $"gcrs-verify-{Guid.NewGuid():N}.db");
            try
            {
                await File.WriteAllBytesAsync(temp, bytes, cancellationToken);
                await EnsureIntegrityAsync(temp, cancellationToken);
                return new BackupVerificationResult(true, "Backup decrypted and SQLite integrity_check passed.", envelope.CreatedOn, bytes.LongLength);
            }
            finally
            {
                SqliteConnection.ClearAllPools();
                if (File.Exists(temp)) File.Delete(temp);
            }
        }
        catch (Exception ex)
        {
            return new BackupVerificationResult(false, ex.Message, null, 0);
        }
    }

    /// <summary>
    /// Verifies first, then decrypts and decodes the file a second time to write the pending
    /// database, overwriting any earlier one, and checks that written file too.
    /// </summary>
    public async Task StageRestoreAsync(string backupPath, CancellationToken cancellationToken = default)
    {
        var verification = await VerifyBackupAsync(backupPath, cancellationToken);
        if (!verification.IsValid) throw new InvalidOperationException("Backup cannot be restored: " + verification.Message);

        var envelope = await ReadEnvelopeAsync(backupPath, cancellationToken);
        var pendingPath = DatabaseConstants.GetDatabasePath() + ".restore-pending";
        await File.WriteAllBytesAsync(pendingPath, Convert.FromBase64String(envelope.DatabaseBase64), cancellationToken);
        await EnsureIntegrityAsync(pendingPath, cancellationToken);
    }

    /// <summary>
    /// Keeps the newest MaxBackupRetention files by creation time, deletes the rest and returns the
    /// count; with a limit of 5 and 7 backups, the two oldest go and 2 is returned. Cancellation
    /// between deletes can leave some surplus files.
    /// </summary>
    public Task<int> EnforceRetentionAsync(CancellationToken cancellationToken = default)
    {
        var directory = GetBackupDirectory();
        if (!Directory.Exists(directory)) return Task.FromResult(0);
        var deleted = Directory.GetFiles(directory, "*" + BackupExtension).OrderByDescending(File.GetCreationTimeUtc).Skip(DomainConstants.MaxBackupRetention).ToList();
        foreach (var file in deleted) { cancellationToken.ThrowIfCancellationRequested(); File.Delete(file); }
        return Task.FromResult(deleted.Count);
    }

    private async Task<BackupEnvelope> ReadEnvelopeAsync(string path, CancellationToken cancellationToken)
    {
        if (!File.Exists(path)) throw new FileNotFoundException("Backup file was not found.", path);
        var encrypted = await File.ReadAllTextAsync(path, cancellationToken);
        var json = _encryption.Decrypt(encrypted);
        // Empty or whitespace output from Decrypt is treated as a decryption failure before any
        // JSON parsing.
        if (string.IsNullOrWhiteSpace(json)) throw new InvalidOperationException("Backup could not be decrypted for the current Windows user.");
        return System.Text.Json.JsonSerializer.Deserialize<BackupEnvelope>(json) ?? throw new InvalidOperationException("Backup envelope is invalid.");
    }

    private static async Task EnsureIntegrityAsync(string databasePath, CancellationToken cancellationToken)
    {
        var password = DatabaseConstants.GetDatabasePassword();
        SqliteConnection? connection = null;
        try
        {
            connection = new SqliteConnection($"Data Source={databasePath};Password={password};Mode=ReadOnly;Pooling=False");
            await connection.OpenAsync(cancellationToken);
        }
        catch (SqliteException ex) when (ex.SqliteErrorCode == 26)
        {
            // A plaintext SQLite snapshot is not a valid SQLCipher database when supplied a key.
            if (connection is not null) await connection.DisposeAsync();
            connection = new SqliteConnection($"Data Source={databasePath};Mode=ReadOnly;Pooling=False");
            await connection.OpenAsync(cancellationToken);
        }
        try
        {
            await using var command = connection.CreateCommand();
            command.CommandText = "PRAGMA integrity_check;";
            // The scalar is the first output row: a single ok when the database is healthy,
            // otherwise the first reported problem.
            var result = Convert.ToString(await command.ExecuteScalarAsync(cancellationToken));
            if (!string.Equals(result, "ok", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("SQLite integrity check failed: " + result);
        }
        finally { await connection.DisposeAsync(); }
    }

    private static string GetBackupDirectory() => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GSTCompliance", "Backups");
    /// <summary>
    /// MachineName is written but never read in this class.
    /// </summary>
    private sealed record BackupEnvelope(int Version, DateTime CreatedOn, string MachineName, string DatabaseBase64);
}
