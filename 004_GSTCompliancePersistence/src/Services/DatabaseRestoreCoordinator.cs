/*
 * Swaps a staged .restore-pending file into the database path. Any current database and its -wal
 * file are first moved aside to a timestamped pre-restore copy, whose path is returned; the result
 * is null when nothing was pending or no database existed. If a move fails, the copy is moved back
 * before the exception is rethrown.
 */
using GSTCompliance.Shared.Constants;

namespace GSTCompliance.Persistence.Services;

public static class DatabaseRestoreCoordinator
{
    public static string? ApplyPendingRestore()
    {
        var databasePath = DatabaseConstants.GetDatabasePath();
        var pendingPath = databasePath + ".restore-pending";
        if (!File.Exists(pendingPath)) return null;

        Directory.CreateDirectory(Path.GetDirectoryName(databasePath)!);
        string? safetyCopy = null;
        if (File.Exists(databasePath))
        {
            safetyCopy = databasePath + $".pre-restore-{DateTime.UtcNow:yyyyMMdd-HHmmss}";
            File.Move(databasePath, safetyCopy);
        }
        try
        {
            if (safetyCopy is not null && File.Exists(databasePath + "-wal")) File.Move(databasePath + "-wal", safetyCopy + "-wal");
            File.Move(pendingPath, databasePath);
            // Leftover sidecar files belong to the old database and must not be applied to the
            // restored file.
            DeleteSidecar(databasePath + "-wal");
            DeleteSidecar(databasePath + "-shm");
            return safetyCopy;
        }
        catch
        {
            if (safetyCopy is not null && File.Exists(safetyCopy) && !File.Exists(databasePath))
            {
                File.Move(safetyCopy, databasePath);
                if (File.Exists(safetyCopy + "-wal") && !File.Exists(databasePath + "-wal")) File.Move(safetyCopy + "-wal", databasePath + "-wal");
            }
            throw;
        }
    }

    private static void DeleteSidecar(string path) { if (File.Exists(path)) File.Delete(path); }
}
