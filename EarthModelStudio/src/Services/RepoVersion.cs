/*
 * Plain data shapes with no logic. They describe the repository's version manifest (launcher
 * version, per-runtime installer packages, model versions) and the entries of a listed remote
 * directory tree. On a new instance the collections and the launcher object start non-null.
 */
namespace EarthModelStudio.Services;

/// <summary>
/// 仓库根目录的 version.json（由 VersionStamp 生成）：启动器版本与安装包、各模型版本。
/// </summary>
public sealed class RepoVersion
{
    /// <summary>
    /// Schema is 1 when the value is never set.
    /// </summary>
    public int Schema { get; set; } = 1;
    public string? Generated { get; set; }
    public string? Repository { get; set; }
    public string? Branch { get; set; }
    public string? ModelDir { get; set; }
    public RepoLauncher Launcher { get; set; } = new();
    public List<RepoModel> Models { get; set; } = new();
}

public sealed class RepoLauncher
{
    public string? Version { get; set; }
    public string? Revision { get; set; }
    /// <summary>Runtime id (win-x64, linux-x64 …) → installer package.</summary>
    public Dictionary<string, RepoPackage> Packages { get; set; } = new();
}

public sealed class RepoModel
{
    public string Id { get; set; } = "";
    /// <summary>
    /// Id and Version start as empty strings, not null, on a new instance.
    /// </summary>
    public string Version { get; set; } = "";
    public string? Build { get; set; }
    public string? Dir { get; set; }
}

public sealed class RepoPackage
{
    public string? Path { get; set; }
    public string? Url { get; set; }
    public string? Sha256 { get; set; }
    public long Size { get; set; }
    public string? AssetName { get; set; }
}

/// <summary>
/// 远端目录树中的一项：Path 相对仓库根，RelativePath 相对列举起点，均用 / 分隔。
/// </summary>
public sealed class RepoEntry
{
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
    public string RelativePath { get; set; } = "";
    public bool IsDirectory { get; set; }
    public long Size { get; set; }
}
