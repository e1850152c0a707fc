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

    UpToDate,

    OfflineUsable,
}

public enum UpdateRunState
{
    UpToDate,
    Ready,
    Failed,
}

/// <summary>
/// One step of a model update run, shown in the update bar.
/// </summary>
public sealed class UpdateProgress
{
    public double Value { get; init; }
    public string Message { get; init; } = "";
    public string? Detail { get; init; }
}

/// <summary>
/// One step of the launcher download, shown in the updater window.
/// </summary>
public sealed class UpdateProgressInfo
{
    public double Value { get; init; }
    public string Stage { get; init; } = "";
}

/// <summary>
/// Result of a launcher download: Ready carries the new package's file name and path.
/// </summary>
public sealed class UpdateRunResult
{
    public UpdateRunState State { get; init; }
    public string? Version { get; init; }
    public string Message { get; init; } = "";
    public string? PackageName { get; init; }
    public string? NewAppPath { get; init; }
}
