/*
 * Describes model packages. ModelManifest carries the manifest data. ModelPackage pairs a manifest
 * with an installed directory and derives the data, scene, assembly and preview paths from
 * optional manifest fields, with fallbacks. RemoteModel pairs the same manifest with a location in
 * a source repository, and SourceIndex groups the remote models listed for one source. Display
 * names and descriptions go through L.I.Pick with the i18n dictionaries, and a plain fallback
 * value is passed in.
 */
using EarthModelStudio.Services;

namespace EarthModelStudio.Models;

public sealed class ModelManifest
{
    public int SchemaVersion { get; set; } = 1;
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Version { get; set; } = "1.0.0";
    public string Author { get; set; } = "";
    public string Description { get; set; } = "";
    public Dictionary<string, string>? NameI18n { get; set; }
    public Dictionary<string, string>? DescriptionI18n { get; set; }
    public int ApiVersion { get; set; } = 1;
    public List<string>? Tags { get; set; }
    public string? Entry { get; set; }
    public string? Assembly { get; set; }
    public string? Type { get; set; }
    public string? Preview { get; set; }
    public string? License { get; set; }
    public string? UpdatedAt { get; set; }
    public string? MinAppVersion { get; set; }
    /// <summary>
    /// Optional per-model window colors; when null, no chrome values are supplied.
    /// </summary>
    public WindowChrome? Chrome { get; set; }
}

/// <summary>模型自身的窗口外观颜色。</summary>
public sealed class WindowChrome
{
    public string? TitleBar { get; set; }     // 标题栏背景
    public string? TitleBorder { get; set; }  // 标题栏边线
    public string? TitleText { get; set; }    // 标题文字
    public string? Button { get; set; }       // 窗口按钮
    public string? Frame { get; set; }        // 窗口外框
}

public sealed class ModelPackage
{
    public ModelManifest Manifest { get; init; } = new();
    public string Directory { get; init; } = "";
    public long SizeBytes { get; set; }
    public string Id => Manifest.Id;
    /// <summary>
    /// Data lives in a subfolder named "&lt;Id&gt;.model"; e.g. Directory "models/foo" with Id
    /// "foo" gives "models/foo/foo.model".
    /// </summary>
    public string DataDirectory => Path.Combine(Directory, Id + ".model");
    public string ScenePath
    {
        get
        {
            // Entry defaults to scene.json. An entry already starting with "<Id>.model" is
            // resolved against Directory, and anything else against DataDirectory; e.g. Id "foo"
            // with "foo.model/s.json" or with "s.json" both end at Directory/foo.model/s.json.
            var entry = string.IsNullOrWhiteSpace(Manifest.Entry) ? "scene.json" : Manifest.Entry;
            return entry.StartsWith(Id + ".model")
                ? Path.Combine(Directory, entry)
                : Path.Combine(DataDirectory, entry);
        }
    }
    public string AssemblyPath
    {
        get
        {
            // Assembly defaults to "<Id>.dll"; a rooted path is used as is, and any other path is
            // resolved under DataDirectory.
            var assembly = string.IsNullOrWhiteSpace(Manifest.Assembly) ? Id + ".dll" : Manifest.Assembly;
            return Path.IsPathRooted(assembly) ? assembly : Path.Combine(DataDirectory, assembly);
        }
    }
    public string PreviewPath
    {
        get
        {
            // Same rule as AssemblyPath, with preview.png as the default.
            var preview = string.IsNullOrWhiteSpace(Manifest.Preview) ? "preview.png" : Manifest.Preview;
            return Path.IsPathRooted(preview) ? preview : Path.Combine(DataDirectory, preview);
        }
    }
    /// <summary>
    /// A blank manifest Name falls back to Id before the localized lookup.
    /// </summary>
    public string LocalizedName => L.I.Pick(Manifest.NameI18n, string.IsNullOrWhiteSpace(Manifest.Name) ? Id : Manifest.Name);
    public string LocalizedDescription => L.I.Pick(Manifest.DescriptionI18n, Manifest.Description);
}

public sealed class RemoteModel
{
    /// <summary>远端模型的清单（与 ModelPackage.Manifest 同型）。</summary>
    public ModelManifest Manifest { get; init; } = new();
    public long SizeBytes { get; init; }            // 仓库中模型目录约大小
    public string Directory { get; init; } = "";    // 模型相对路径
    public string SourceId { get; init; } = "";     // 来自哪个 ModelSource

    public string Id => Manifest.Id;
    public string LocalizedName => L.I.Pick(Manifest.NameI18n, string.IsNullOrWhiteSpace(Manifest.Name) ? Id : Manifest.Name);
    public string LocalizedDescription => L.I.Pick(Manifest.DescriptionI18n, Manifest.Description);
}

/// <summary>
/// Listing for one source: its id, local root and remote models, with FromCache, Error and
/// ResolvedFrom carried alongside for the caller.
/// </summary>
public sealed class SourceIndex
{
    public string SourceId { get; init; } = "";
    public string Root { get; init; } = "";        // 本地根目录
    public List<RemoteModel> Models { get; init; } = new();
    public bool FromCache { get; init; }
    public string? Error { get; init; }
    public string ResolvedFrom { get; init; } = "";
}
