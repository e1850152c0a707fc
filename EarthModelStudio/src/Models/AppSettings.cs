/*
 * Holds the user's JSON-serialized preferences and update bookkeeping as settable properties with
 * defaults, plus the list of model sources; JsonIgnore keeps the computed host label out of the
 * saved data.
 */
using System.Text.Json.Serialization;

namespace EarthModelStudio.Models;

public sealed class AppSettings
{
    public string Language { get; set; } = "auto";
    public string Theme { get; set; } = "light";
    public int RenderFps { get; set; } = 120;
    public int MemoryMb { get; set; } = 2048;
    public bool MemoryAuto { get; set; } = true;
    public bool CheckSourceOnStartup { get; set; }
    public bool AutoUpdateOnStartup { get; set; } = true;
    public string? ModelRootOverride { get; set; }
    public string UpdateRepository { get; set; } = "https://gitcode.com/example-user/example-models";
    public string? UpdateManifestUrl { get; set; }
    public string? UpdateLocalRoot { get; set; }
    public string? LauncherVersion { get; set; }
    public string? PendingLauncherVersion { get; set; }
    public string? LastUpdateCheck { get; set; }
    public List<ModelSource> Sources { get; set; } = new();
    public List<string> RecentModels { get; set; } = new();
    /// <summary>
    /// Maps a model id to the version string last installed; UpdateService compares it
    /// case-insensitively against the remote version to decide whether to reinstall.
    /// </summary>
    public Dictionary<string, string> InstalledModelVersions { get; set; } = new();
}

public sealed class ModelSource
{
    /// <summary>
    /// Default id is the first 8 hex characters of a new GUID in "N" format (no hyphens), so each
    /// new source gets a short random id unless deserialization sets one.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..8];
    public string Name { get; set; } = "";
    public string Url { get; set; } = "";
    public string? Branch { get; set; }
    public bool Enabled { get; set; } = true;
    public bool BuiltIn { get; set; }
    public string? LastSynced { get; set; }
    /// <summary>
    /// Computed label: empty for a blank Url, "local" for file: URLs or rooted paths, the host for
    /// an absolute URI, otherwise the raw Url.
    /// </summary>
    [JsonIgnore]
    public string DisplayHost => string.IsNullOrWhiteSpace(Url) ? "" :
        (Url.StartsWith("file:", StringComparison.OrdinalIgnoreCase) || Path.IsPathRooted(Url)) ? "local"
        : (Uri.TryCreate(Url, UriKind.Absolute, out var u) ? u.Host : Url);
}
