namespace EarthModelStudio.Services;

/// <summary>
/// States a download job can be in.
/// </summary>
public enum DownloadState
{
    Queued,
    Running,
    Completed,
    Failed,
    Canceled,
}

/// <summary>
/// Outcomes an update run can report.
/// </summary>
public enum UpdateOutcome
{
    NoChange,

    Applied,

    Partial,

    Unavailable,

    Disabled,
}

public enum UpdateRunState
{
    UpToDate,
    Ready,
    Failed,
}
