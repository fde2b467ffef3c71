namespace SybeRa.Core;

/// <summary>A mosaic that could not be built, and whether trying again may help.</summary>
public sealed class MosaicException : Exception
{
    public MosaicException(string message, bool canRetry = false)
        : base(message)
    {
        CanRetry = canRetry;
    }

    /// <summary>
    /// False unless the thrower passes true, so a failure is treated as final by default.
    /// </summary>
    public bool CanRetry { get; }
}
