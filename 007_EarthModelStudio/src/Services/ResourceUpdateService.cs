namespace EarthModelStudio.Services;

public enum UpdateOutcome
{
    /// <summary>
    /// Zero member, so default(UpdateOutcome) is NoChange.
    /// </summary>
    NoChange,
    Applied,
    Partial,
    Unavailable,
    Disabled
}

public enum UpdateRunState
{
    UpToDate,
    Ready,
    Failed
}

public enum DownloadState
{
    /// <summary>
    /// Zero member, so default(DownloadState) is Queued.
    /// </summary>
    Queued,
    Running,
    Completed,
    Failed,
    Canceled
}
