namespace SybeRa.Updater;

/// <summary>
///     Something offered to the updater (a manifest, its signature, a package, a stored file) was refused. The message
///     says why, in the log's words; the caller logs it and goes on with what it had.
/// </summary>
public sealed class UpdateRejectedException : Exception
{
    /// <summary>
    /// The message alone carries the reason and is meant for the log as it is.
    /// </summary>
    public UpdateRejectedException(string message)
        : base(message)
    {
    }
}
