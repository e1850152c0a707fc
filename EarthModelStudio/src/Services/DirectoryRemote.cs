/*
 * Serves model content from a local folder through the IModelRemote interface, answering
 * synchronously with completed tasks. Every relative path passes through SafePath, which resolves
 * it against the fully resolved root and throws for anything outside it. Version lookup, tree
 * listing and entry reads rely on that check, while package downloads may also follow file,
 * rooted-path or HTTP URLs taken from the manifest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace EarthModelStudio.Services;

/// <summary>
/// 用本地目录模拟一个模型软件源，方便离线开发和在自建镜像目录上测试。
/// </summary>
public sealed class DirectoryRemote : IModelRemote
{
    private readonly string _root;
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(5) };

    public DirectoryRemote(string root)
    {
        _root = Path.GetFullPath(root);
    }

    public string DisplayName => _root;

    public Task<RepoVersion?> GetVersionAsync(CancellationToken ct)
    {
        string top = SafePath("version.json");
        string inModel = SafePath(Path.Combine("model", "version.json"));
        // A version.json at the root wins over model/version.json; the result is null when neither
        // exists.
        string file = File.Exists(top) ? top : inModel;
        if (!File.Exists(file)) return Task.FromResult<RepoVersion?>(null);
        return Task.FromResult(Json.Read<RepoVersion>(file));
    }

    public Task<IReadOnlyList<RepoEntry>> ListTreeAsync(string rootPath, CancellationToken ct)
    {
        string start = SafePath(rootPath ?? "model");
        var result = new List<RepoEntry>();
        if (!Directory.Exists(start)) return Task.FromResult<IReadOnlyList<RepoEntry>>(result);
        Walk(start, start, 0, result);
        return Task.FromResult<IReadOnlyList<RepoEntry>>(result);
    }

    private void Walk(string dir, string baseDir, int depth, List<RepoEntry> result)
    {
        // Depth starts at 0, so folders are entered down to depth 8; subfolders found there are
        // listed but not opened. Dot-named entries are skipped along with their contents.
        if (depth > 8) return;
        foreach (var sub in Directory.GetDirectories(dir))
        {
            string name = Path.GetFileName(sub);
            if (name.StartsWith('.')) continue;
            string rel = Relative(baseDir, sub);
            // Path is relative to the source root and RelativePath to the listing start, both with
            // forward slashes: when listing starts at model, model/a/b.bin gets RelativePath
            // a/b.bin.
            result.Add(new RepoEntry { Name = name, Path = Relative(_root, sub), RelativePath = rel, IsDirectory = true });
            Walk(sub, baseDir, depth + 1, result);
        }
        foreach (var file in Directory.GetFiles(dir))
        {
            string name = Path.GetFileName(file);
            if (name.StartsWith('.')) continue;
            result.Add(new RepoEntry
            {
                Name = name,
                Path = Relative(_root, file),
                RelativePath = Relative(baseDir, file),
                IsDirectory = false,
                Size = new FileInfo(file).Length
            });
        }
    }

    public async Task<byte[]?> DownloadAsync(RepoEntry entry, CancellationToken ct)
    {
        // A missing file surfaces as an exception from the read, not as null.
        string file = SafePath(entry.Path);
        return await File.ReadAllBytesAsync(file, ct);
    }

    public async Task<byte[]?> DownloadPackageAsync(RepoPackage package, CancellationToken ct)
    {
        if (!string.IsNullOrWhiteSpace(package.Path))
        {
            string file = SafePath(package.Path);
            if (File.Exists(file))
                return await File.ReadAllBytesAsync(file, ct);
        }
        string? url = package.Url;
        if (string.IsNullOrWhiteSpace(url)) return null;
        if (url.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
            return await File.ReadAllBytesAsync(new Uri(url).LocalPath, ct);
        if (Path.IsPathRooted(url) && File.Exists(url))
            return await File.ReadAllBytesAsync(url, ct);
        if (Uri.TryCreate(url, UriKind.Absolute, out _))
            return await Http.GetByteArrayAsync(url, ct);
        return null;
    }

    private string SafePath(string relative)
    {
        string full = Path.GetFullPath(Path.Combine(_root, relative));
        // The appended separator stops a sibling like C:\mirror2 passing for C:\mirror, and case
        // is ignored. With root C:\mirror, ..\x resolves to C:\x and throws.
        if (!full.Equals(_root, StringComparison.OrdinalIgnoreCase) &&
            !full.StartsWith(_root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
                             StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("路径越界: " + relative);
        }
        return full;
    }

    private static string Relative(string baseDir, string file)
        => Path.GetRelativePath(baseDir, file).Replace('\\', '/');
}
