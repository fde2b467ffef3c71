/*
 * Resumes a pending roof-faces job stored on a height table by polling a fetch delegate. It stops
 * when the server returns the package, reports failure or an unknown status, or the job passes 28
 * days from its fetch time. ResumeAsync re-checks CanResume before every fetch, retries transient
 * errors with backoff, and waits the server's interval between pending replies. Apply then copies
 * the resulting face fields into every table of an image carrying the same job.
 */
namespace SybeRa.Core;

public static class RoofFacesContinuation
{
    public const int TtlDays = 28;
    public static string PendingNote => UiText.Get("RoofFacesContinuation.Text002");
    public static string StoppedNote => UiText.Get("RoofFacesContinuation.Text003");
    public static string MissingNote => UiText.Get("RoofFacesContinuation.Text004");

    /// <summary>
    /// Keeps only 1 to 256 ASCII letters, digits, underscores or hyphens; anything else yields
    /// null.
    /// </summary>
    public static string? SafeJob(string? job) => job is { Length: > 0 and <= 256 } && job.All(c => char.IsAsciiLetterOrDigit(c) || c == '_' || c == '-') ? job : null;

    public static bool IsPending(HeightTable table) => table.Slopes == null && SafeJob(table.FacesJob) != null;
    public static bool IsPending(FetchedImage? image) => image?.Heights?.Any(IsPending) == true;

    public static bool CanResume(HeightTable table, DateTimeOffset now)
    {
        // A fetch time later than now is rejected. Fetched at day 0, a check at day 27.9 passes
        // and one at day 28 fails.
        if (!IsPending(table) || table.FacesFetchedAt is not { } fetched || fetched > now) return false;
        return now < fetched.AddDays(TtlDays);
    }

    public static HeightTable Missing(HeightTable table) => table with { FacesJob = null, SlopesMissing = "job-not-found" };

    public static async Task<RoofFacesResult> ResumeAsync(
        HeightTable table,
        Func<HeightTable, CancellationToken, Task<RoofFacesReply>> fetch,
        Action<double?>? progress = null,
        CancellationToken cancellationToken = default,
        Func<TimeSpan, CancellationToken, Task>? delay = null,
        Func<DateTimeOffset>? clock = null
    )
    {
        delay ??= Task.Delay; clock ??= () => DateTimeOffset.UtcNow;
        int failures = 0; RoofFacesReply reply;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!CanResume(table, clock())) return new(Missing(table), false, null);
            try
            {
                reply = await fetch(table, cancellationToken).ConfigureAwait(false);
                // A successful reply resets the counter, so only consecutive transient failures
                // count.
                cancellationToken.ThrowIfCancellationRequested(); failures = 0;
            }
            catch (ServerException failure) when (failure.StatusCode == 404 && failure.Code == "faces-job-not-found") { return new(Missing(table), false, null); }
            catch (Exception failure) when (!cancellationToken.IsCancellationRequested && IsTransient(failure))
            {
                if (++failures > 3) return new(table, true, null);
                // Waits 2, 4, then 8 seconds; a fourth consecutive failure returns the table
                // unchanged.
                await delay(TimeSpan.FromSeconds(1 << failures), cancellationToken).ConfigureAwait(false);
                continue;
            }
            catch (ServerException) { return new(table, true, null); }

            if (reply.Status == "included" && reply.Package is { } bytes) return new(RoofHeightPackage.AddFaces(bytes, table), false, bytes);
            if (reply.Status == "failed") return new(table with { FacesJob = null, SlopesMissing = "error" }, false, null);
            if (reply.Status != "pending") return new(table, true, null);
            progress?.Invoke(reply.Progress);
            // Waits at least 1 ms even when RetryAfterMs is zero or negative.
            await delay(TimeSpan.FromMilliseconds(Math.Max(1, reply.RetryAfterMs)), cancellationToken).ConfigureAwait(false);
            reply = null!;
        }
    }

    private static bool IsTransient(Exception exception) => exception is HttpRequestException or TimeoutException || exception is ServerException { StatusCode: >= 500 or 0 };

    /// <summary>
    /// When Heights is null, the result's Heights stays null.
    /// </summary>
    public static FetchedImage Apply(FetchedImage image, string job, HeightTable result) => image with
    {
        Heights = image.Heights?.Select(table => table.FacesJob == job ? table with { Slopes = result.Slopes, Planes = result.Planes, SlopesMissing = result.SlopesMissing, FacesJob = result.FacesJob } : table).ToArray(),
    };
}
