/*
 * Summarises a cleanup pass: deleted files, failed and overdue exports, and whether scanning hit
 * its limit.
 */
using System.Text.Json.Serialization;

namespace SybeRa.Fetch;

public sealed record CleanupReport(
    int DeletedFiles, int FailedExports, int OverdueExports, bool ScanLimitReached)
{
    [JsonIgnore]
    public int MissingOverdueExports { get; init; }
}
