namespace GSTCompliance.Application.Features.GstSync.DTOs
{
    /// <summary>Outcome of a connection test against the GST portal.</summary>
    public record GstPortalConnectionTestResult(bool Success, string Message, string Details);

    /// <summary>One JSON file downloaded for a period (file name + raw content).</summary>
    public record GstPortalDownloadedFile(
        string Period,
        string FileName,
        string RawJson,
        int RecordsDownloaded);

    /// <summary>Aggregate outcome of a portal download session.</summary>
    public record GstPortalAutomationResult(
        bool Success,
        bool WaitingForOtp,
        string? Message,
        IReadOnlyList<GstPortalDownloadedFile> Files,
        IReadOnlyList<GstSyncErrorDto> Errors);

    /// <summary>KPI payload for the portal dashboard summary cards.</summary>
    public record GstPortalDashboardDto(
        int ActiveCredentials,
        int QueuedJobs,
        int CompletedJobs,
        int FailedJobs,
        int PendingOtpJobs,
        int DownloadCount,
        DateTime? LastSyncAt);

    /// <summary>
    /// Rows removed per kind when synced portal data is cleared.
    /// </summary>
    public record GstPortalClearResultDto(
        int JobsDeleted,
        int HistoryDeleted,
        int ErrorsDeleted,
        int RawRecordsDeleted,
        int ItcLedgerEntriesDeleted,
        int ItcLifecycleRowsDeleted)
    {
        /// <summary>
        /// Computed on each read rather than stored, so it always matches the six counts; e.g. 3
        /// jobs, 10 history, 0 errors, 120 raw records, 5 ledger entries and 2 lifecycle rows give
        /// 140.
        /// </summary>
        public int TotalDeleted => JobsDeleted + HistoryDeleted + ErrorsDeleted + RawRecordsDeleted + ItcLedgerEntriesDeleted + ItcLifecycleRowsDeleted;
    }
}
