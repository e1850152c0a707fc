/*
 * Wraps a repository-backed GitCodeRemote and layers release data over its version manifest.
 * GetVersionAsync reads the manifest from the repository, then fetches the project's releases,
 * picks the highest version that is neither draft nor prerelease, and writes that version and its
 * per-RID installer assets into the manifest's launcher section. If the release step fails, the
 * error is logged and the manifest is still returned. Tree listing and all downloads go straight
 * to the wrapped remote.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace EarthModelStudio.Services;

/// <summary>
/// 发布页 Release 数据源：从 GitCode Release 读取最新正式版本，
/// 解析附件并覆盖启动器各平台安装包信息；
/// 模型内容仍然走 GitCode 仓库的 model/。
/// </summary>
public sealed class GitCodeReleaseRemote : IModelRemote
{
    private readonly GitCodeRemote _content;
    private readonly string _releasesUrl;
    /// <summary>
    /// Holds the chosen release's assets keyed by RID; it is cleared before each refill, so it
    /// reflects only the latest applied release.
    /// </summary>
    private readonly Dictionary<string, (string Url, string Sha256, long Size, string Name)> _assets = new();
    private static readonly HttpClient Http = CreateHttp();

    private static HttpClient CreateHttp()
    {
        var h = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        h.DefaultRequestHeaders.UserAgent.ParseAdd("EarthModelStudio-Updater/1.0");
        h.DefaultRequestHeaders.Accept.ParseAdd("application/json");
        return h;
    }

    public GitCodeReleaseRemote(string manifestUrl, string repository)
    {
        _content = new GitCodeRemote(manifestUrl, repository);
        // The releases endpoint uses the same owner/repo pair as the content source, for example
        // ApiBase/repos/team/globe/releases.
        var (owner, repo) = ParseOwnerRepo(repository);
        _releasesUrl = $"{GitCodeRemote.ApiBase}/repos/{owner}/{repo}/releases";
        DisplayName = (string.IsNullOrWhiteSpace(repository)
            ? "https://gitcode.com/example-owner/example-repo" : repository.TrimEnd('/')) + " (Release)";
    }

    /// <summary>
    /// Takes the first two path segments as owner and repo and strips a trailing .git. An
    /// unparsable address, or one with fewer than two segments, falls back to a fixed default pair.
    /// </summary>
    internal static (string Owner, string Repo) ParseOwnerRepo(string? url)
    {
        if (!Uri.TryCreate(string.IsNullOrWhiteSpace(url) ? "https://gitcode.com/example-owner/example-repo" : url.Trim(),
                           UriKind.Absolute, out Uri? uri))
            return ("example-owner", "example-repo");
        string[] seg = uri.AbsolutePath.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (seg.Length < 2) return ("example-owner", "example-repo");
        string repo = seg[1].EndsWith(".git", StringComparison.OrdinalIgnoreCase)
            ? seg[1][..^4] : seg[1];
        return (seg[0], repo);
    }

    public string DisplayName { get; }

    public async Task<RepoVersion?> GetVersionAsync(CancellationToken ct)
    {
        // Errors reading the manifest itself are not caught and reach the caller; only the release
        // step may fail quietly.
        RepoVersion? version = await _content.GetVersionAsync(ct);
        try
        {
            await ApplyReleaseAsync(version, ct);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("读取 Release 失败，回退仓库清单: " + ex.Message);
        }
        return version;
    }

    private async Task ApplyReleaseAsync(RepoVersion? version, CancellationToken ct)
    {
        if (version == null) return;
        // This 12-second linked timeout bounds the request in addition to the client's own 15
        // seconds.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(12));
        string json = await Http.GetStringAsync(_releasesUrl, timeout.Token).ConfigureAwait(false);
        // A body that is not a JSON array leaves the manifest untouched.
        if (json.TrimStart().Length == 0 || json.TrimStart()[0] != '[') return;

        using var doc = JsonDocument.Parse(json);
        ReleaseInfo? best = null;
        foreach (JsonElement el in doc.RootElement.EnumerateArray())
        {
            ReleaseInfo? r = ParseRelease(el);
            // Skips drafts, prereleases and entries that ParseRelease turned into null; among the
            // rest, the highest version by CompareVersion wins.
            if (r == null || r.Draft || r.Prerelease) continue;
            if (best == null || CompareVersion(r.Version, best.Version) > 0) best = r;
        }
        // With no usable release nothing changes; otherwise the release version replaces the
        // launcher version from the manifest.
        if (best == null || string.IsNullOrWhiteSpace(best.Version)) return;

        // 启动器版本使用 Release 版本号
        version.Launcher.Version = best.Version;

        _assets.Clear();
        foreach (ReleaseAsset a in best.Assets)
        {
            // Assets whose name yields no RID, or that have no URL, are dropped; when two assets
            // map to the same RID, the first one listed is kept.
            string? rid = a.RidFromName(a.Name);
            if (rid == null || string.IsNullOrWhiteSpace(a.Url)) continue;
            if (!_assets.ContainsKey(rid)) _assets[rid] = (a.Url!, a.Sha256, a.Size, a.Name);
        }

        // 用 Release 附件覆盖仓库清单中同 RID 的安装包信息
        foreach ((string id, (string url, string sha, long size, string name)) in _assets)
        {
            // A RID absent from the manifest gets a new package entry. URL and asset name are
            // always overwritten, while an empty hash or a size of 0 keeps the manifest's values.
            if (!version.Launcher.Packages.TryGetValue(id, out RepoPackage? pkg))
            {
                pkg = new RepoPackage();
                version.Launcher.Packages[id] = pkg;
            }
            pkg.Url = url;
            pkg.AssetName = name;
            if (!string.IsNullOrWhiteSpace(sha)) pkg.Sha256 = sha;
            if (size > 0) pkg.Size = size;
        }
    }

    internal static int CompareVersion(string a, string b)
    {
        // Compares numerically when both strings parse as System.Version, so 1.10.0 beats 1.9.0;
        // otherwise it uses case-insensitive ordinal text order, where v1.10 sorts before v1.9.
        if (Version.TryParse(a, out Version? va) && Version.TryParse(b, out Version? vb))
            return va.CompareTo(vb);
        return string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Accepts several field spellings: tag_name or tag, prerelease or pre_release, published_at or
    /// created_at. Attachments are read only when assets gave none. Any exception while reading one
    /// release turns it into null, and the caller skips it.
    /// </summary>
    private static ReleaseInfo? ParseRelease(JsonElement el)
    {
        try
        {
            var r = new ReleaseInfo
            {
                TagName = Str(el, "tag_name") ?? Str(el, "tag") ?? "",
                Name = Str(el, "name") ?? "",
                Draft = Bool(el, "draft") ?? false,
                Prerelease = Bool(el, "prerelease") ?? Bool(el, "pre_release") ?? false,
                PublishedAt = Str(el, "published_at") ?? Str(el, "created_at"),
            };
            if (el.TryGetProperty("assets", out JsonElement assets) &&
                assets.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement a in assets.EnumerateArray())
                {
                    string? type = Str(a, "type");
                    // type: source 为 GitCode 自动生成的源码压缩包，不是安装包
                    if (string.Equals(type, "source", StringComparison.OrdinalIgnoreCase)) continue;
                    r.Assets.Add(new ReleaseAsset
                    {
                        Name = Str(a, "name") ?? Str(a, "file_name") ?? "",
                        BrowserDownloadUrl = Str(a, "browser_download_url"),
                        DownloadUrl = Str(a, "download_url") ?? Str(a, "url"),
                        Size = Num(a, "size"),
                        Sha256 = Str(a, "sha256") ?? Str(a, "digest"),
                        Type = type,
                    });
                }
            }
            // Attachment entries are given only a name, URL and size, so no hash comes from them.
            if (r.Assets.Count == 0 && el.TryGetProperty("attachments", out JsonElement atts) &&
                atts.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement a in atts.EnumerateArray())
                {
                    r.Assets.Add(new ReleaseAsset
                    {
                        Name = Str(a, "name") ?? "",
                        BrowserDownloadUrl = Str(a, "browser_download_url") ?? Str(a, "url"),
                        Size = Num(a, "size"),
                    });
                }
            }
            return r;
        }
        catch { return null; }
    }

    /// <summary>
    /// Str, Bool and Num return null or 0 when a property is missing or has another JSON kind, so a
    /// wrong type reads as absent instead of throwing. Num also gives 0 for numbers outside the
    /// long range.
    /// </summary>
    private static string? Str(JsonElement el, string name)
        => el.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;

    private static bool? Bool(JsonElement el, string name)
        => el.TryGetProperty(name, out JsonElement v) &&
           (v.ValueKind == JsonValueKind.True || v.ValueKind == JsonValueKind.False)
            ? v.GetBoolean() : null;

    private static long Num(JsonElement el, string name)
        => el.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.Number &&
           v.TryGetInt64(out long n) ? n : 0;

    // ---------------------------------------------------------------- 模型内容：委托仓库清单

    public Task<IReadOnlyList<RepoEntry>> ListTreeAsync(string rootPath, CancellationToken ct)
        => _content.ListTreeAsync(rootPath, ct);

    /// <summary>
    /// Launcher packages whose URL was replaced above are still downloaded by the repository
    /// source.
    /// </summary>
    public Task<byte[]?> DownloadAsync(RepoEntry entry, CancellationToken ct)
        => _content.DownloadAsync(entry, ct);

    public Task<byte[]?> DownloadPackageAsync(RepoPackage package, CancellationToken ct)
        => _content.DownloadPackageAsync(package, ct);
}
