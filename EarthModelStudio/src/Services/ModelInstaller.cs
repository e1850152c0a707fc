using EarthModelStudio.Models;

namespace EarthModelStudio.Services;

/// <summary>
/// 把下载源里的一个模型装进模型库：先复制到 staging，再整体替换（失败或取消都保留旧版本）。
/// </summary>
public static class ModelInstaller
{
    public static async Task InstallAsync(RemoteModel model, string modelRoot,
        IProgress<(long Done, long Total)>? progress, CancellationToken ct)
    {
        var id = model.Id;
        var manifest = Path.Combine(model.Directory, id + ".json");
        var data = Path.Combine(model.Directory, id + ".model");
        if (!File.Exists(manifest) || !Directory.Exists(data))
            throw new InvalidOperationException("下载源缺少模型文件 " + id + ".json / " + id + ".model/");

        var files = new List<string> { manifest };
        files.AddRange(Directory.GetFiles(data, "*", SearchOption.AllDirectories));
        // Total is taken before copying starts, so Done reaches Total only if no source file
        // changes size.
        long total = files.Sum(f => new FileInfo(f).Length);
        long done = 0;
        progress?.Report((0, total));

        Directory.CreateDirectory(modelRoot);
        // Staging sits beside the install (same volume, so the final move is a rename); the
        // scanner skips it by its leading dot.
        var staging = Path.Combine(modelRoot, "." + id + ".installing");
        if (Directory.Exists(staging)) Directory.Delete(staging, recursive: true);
        try
        {
            foreach (var file in files)
            {
                // Checked between files. A file being copied stops through the token passed to
                // CopyToAsync.
                ct.ThrowIfCancellationRequested();
                // Relative paths keep the <id>.json plus <id>.model/ layout the scanner expects.
                var target = Path.Combine(staging, Path.GetRelativePath(model.Directory, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                await using (var src = File.OpenRead(file))
                await using (var dst = File.Create(target))
                    await src.CopyToAsync(dst, ct);
                done += new FileInfo(file).Length;
                progress?.Report((done, total));
            }
            ct.ThrowIfCancellationRequested();

            // The old install is replaced only after every file has been copied.
            UpdateService.SwapIn(staging, Path.Combine(modelRoot, id));
        }
        catch
        {
            // On any failure or cancellation the staging folder goes and the old version stays.
            // The exception still reaches the caller.
            try { if (Directory.Exists(staging)) Directory.Delete(staging, recursive: true); } catch { }
            throw;
        }
    }
}
