using EarthModelStudio.Models;

namespace EarthModelStudio.Services;

/// <summary>
/// 读取下载源的模型列表。本地源（目录或 file: 地址）原地读取；GitCode 源按 version.json
/// 把各模型的清单与数据拉到 CacheRoot/sources/&lt;源 id&gt;/，断网时用上次的缓存。
/// </summary>
public sealed class ModelSourceClient
{
    private readonly AppPaths _paths;

    public ModelSourceClient(AppPaths paths)
    {
        _paths = paths;
    }

    /// <summary>The folder a local source names (a rooted path or a file: URL), else null.</summary>
    public static string? LocalPath(string address)
    {
        var url = address.Trim();
        // file: URLs go through Uri. Any other text counts only if it is a rooted path; a relative
        // one returns null and is treated as remote.
        if (url.StartsWith("file:", StringComparison.OrdinalIgnoreCase) && Uri.TryCreate(url, UriKind.Absolute, out var uri))
            return uri.LocalPath;
        return Path.IsPathRooted(url) ? url : null;
    }

    public async Task<SourceIndex> LoadAsync(ModelSource source, CancellationToken ct)
    {
        var local = LocalPath(source.Url);
        if (local != null)
        {
            if (!Directory.Exists(local))
                return new SourceIndex { SourceId = source.Id, Root = local, ResolvedFrom = local, Error = "目录不存在: " + local };
            // A "model" subfolder, when present, is scanned instead of the folder itself.
            var root = Directory.Exists(Path.Combine(local, "model")) ? Path.Combine(local, "model") : local;
            return Index(source, root, local, fromCache: false, error: null);
        }

        var cache = Path.Combine(_paths.CacheRoot, "sources", source.Id);
        var remote = new GitCodeRemote(null, source.Url);
        try
        {
            await FetchAsync(remote, cache, ct);
            // Set only after a successful fetch, in round-trip format.
            source.LastSynced = DateTime.UtcNow.ToString("O");
            return Index(source, cache, remote.DisplayName, fromCache: false, error: null);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("读取下载源失败 " + source.Url + ": " + ex.Message);
            // Falls back to the last cache. Scan returns an empty list when no cache folder
            // exists, and the error is kept on the index.
            return Index(source, cache, remote.DisplayName, fromCache: Directory.Exists(cache), error: ex.Message);
        }
    }

    private static SourceIndex Index(ModelSource source, string root, string from, bool fromCache, string? error) => new()
    {
        SourceId = source.Id,
        Root = root,
        ResolvedFrom = from,
        FromCache = fromCache,
        Error = error,
        Models = ModelScanner.Scan(root).Select(p => new RemoteModel
        {
            Manifest = p.Manifest,
            SizeBytes = p.SizeBytes,
            Directory = p.Directory,
            SourceId = source.Id,
        }).ToList(),
    };

    /// <summary>
    /// Downloads into a fresh folder and swaps it in only when every model arrived, so a failed
    /// refresh leaves the previous cache intact.
    /// </summary>
    private static async Task FetchAsync(IModelRemote remote, string cache, CancellationToken ct)
    {
        var version = await remote.GetVersionAsync(ct)
            ?? throw new InvalidOperationException("下载源缺少 version.json");
        var fresh = cache + ".download";
        if (Directory.Exists(fresh)) Directory.Delete(fresh, recursive: true);
        Directory.CreateDirectory(fresh);
        var freshFull = Path.GetFullPath(fresh) + Path.DirectorySeparatorChar;
        try
        {
            foreach (var model in version.Models.Where(m => !string.IsNullOrWhiteSpace(m.Id)))
            {
                // Without an explicit dir the model is read from model/<id>.
                var dir = string.IsNullOrWhiteSpace(model.Dir) ? "model/" + model.Id : model.Dir;
                var files = (await remote.ListTreeAsync(dir, ct))
                    .Where(e => !e.IsDirectory && UpdateService.IsPayload(model.Id, e.RelativePath));
                foreach (var entry in files)
                {
                    // A null download is written as an empty file.
                    var bytes = await remote.DownloadAsync(entry, ct) ?? Array.Empty<byte>();
                    var target = Path.GetFullPath(Path.Combine(fresh, model.Id, entry.RelativePath));
                    // Keeps every file under the fresh folder. The trailing separator stops a
                    // sibling such as "x.download2" from passing the check.
                    if (!target.StartsWith(freshFull, StringComparison.Ordinal))
                        throw new InvalidOperationException("非法的模型文件路径: " + entry.RelativePath);
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    await File.WriteAllBytesAsync(target, bytes, ct);
                }
            }
            // The old cache is deleted only after every model has downloaded.
            if (Directory.Exists(cache)) Directory.Delete(cache, recursive: true);
            Directory.Move(fresh, cache);
        }
        catch
        {
            // The partial download is discarded. The previous cache is left as it was, unless the
            // failure happened after its deletion.
            try { Directory.Delete(fresh, recursive: true); } catch { }
            throw;
        }
    }
}
