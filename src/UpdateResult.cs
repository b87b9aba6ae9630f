// Outcome of an update check.
internal enum UpdateResult {
    /// <summary>
    /// No explicit values, so reordering members changes their underlying integers.
    /// </summary>
    UpToDate, Updated, Offline, GameRunning, BadSignature, Older,
    DownloadFailed, ApplyFailed, Cancelled,
}
