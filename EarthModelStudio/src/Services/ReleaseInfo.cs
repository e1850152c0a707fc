/*
 * Holds one published release and its downloadable files. Version turns the tag into a bare
 * version string. Each asset picks a download address and maps its file name to a runtime id from
 * a fixed list.
 */
namespace EarthModelStudio.Services;

/// <summary>GitCode Release 的一条发布。</summary>
public sealed class ReleaseInfo
{
    public string TagName { get; set; } = "";
    public string Name { get; set; } = "";
    public bool Draft { get; set; }
    public bool Prerelease { get; set; }
    public string? PublishedAt { get; set; }
    public List<ReleaseAsset> Assets { get; } = new();

    /// <summary>
    /// The tag without a leading "v" ("v1.0.13" → "1.0.13"); the release name when there is no
    /// tag.
    /// </summary>
    public string Version
    {
        get
        {
            var tag = TagName.Trim();
            if (tag.Length == 0) return Name.Trim();
            // Only one leading v or V is cut, so "V2" gives "2" and "vv1" gives "v1". A blank tag
            // falls back to the trimmed name, which may itself be empty.
            return tag.StartsWith('v') || tag.StartsWith('V') ? tag[1..] : tag;
        }
    }
}

/// <summary>发布附件（安装包）。</summary>
public sealed class ReleaseAsset
{
    public string Name { get; set; } = "";
    public string? BrowserDownloadUrl { get; set; }
    public string? DownloadUrl { get; set; }
    public long Size { get; set; }
    public string? Sha256 { get; set; }
    public string? Type { get; set; }

    /// <summary>
    /// The browser address is preferred. A null, empty or whitespace one falls back to DownloadUrl,
    /// which may also be null.
    /// </summary>
    public string? Url => !string.IsNullOrWhiteSpace(BrowserDownloadUrl) ? BrowserDownloadUrl : DownloadUrl;

    /// <summary>
    /// Order matters: RidFromName returns the first id whose name or label matches.
    /// </summary>
    private static readonly string[] Rids = { "win-x64", "win-arm64", "osx-arm64", "osx-x64", "linux-x64" };

    /// <summary>
    /// 附件名 → 平台标识：GC-linux-x64.zip 与 GC-1.0.13-mac-arm64.zip 都能识别（rid 或平台名结尾）；
    /// 无法识别返回 null。
    /// </summary>
    public string? RidFromName(string name)
    {
        var stem = Path.GetFileNameWithoutExtension(name ?? "");
        foreach (var rid in Rids)
        {
            foreach (var token in new[] { rid, LauncherUpdater.LabelFor(rid) })
            {
                // A token matches the whole stem, or its end after a hyphen, ignoring case. For
                // example, "GC-linux-x64.zip" has stem "GC-linux-x64", which ends with
                // "-linux-x64".
                if (stem.Equals(token, StringComparison.OrdinalIgnoreCase)
                    || stem.EndsWith("-" + token, StringComparison.OrdinalIgnoreCase))
                    return rid;
            }
        }
        return null;
    }
}
