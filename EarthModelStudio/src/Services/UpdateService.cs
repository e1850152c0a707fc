/*
 * Checks a remote for model versions and installs each model whose local copy is missing or
 * outdated. RunAsync reads the repository version and records the check time. It filters models
 * through NeedsModel and installs each one with InstallModelAsync, saving the version only after
 * that install succeeds. Errors are collected per model so the others continue, while cancellation
 * propagates. InstallModelAsync filters the remote file list with IsPayload, downloads the files
 * concurrently into a staging folder, and SwapIn renames that folder into place. ZipSafety
 * separately validates every archive entry path before extracting.
 */
using System.Reflection;
using System.Runtime;
using System.Runtime.InteropServices;
using System.IO.Compression;
using EarthModelStudio.Models;
// 自更新：检查仓库版本 → 按需下载模型 → staging → 原子替换。
// 失败始终回退到已安装版本；开发态不覆盖模型源码。
namespace EarthModelStudio.Services;

public sealed class UpdateResult
{
    public UpdateOutcome Outcome { get; init; }
    public string Message { get; init; } = "";
    public int UpdatedModels { get; init; }
    public List<string> ModelNames { get; init; } = new();
    public string? LauncherMessage { get; init; }
    public string? Error { get; init; }
}

public sealed class UpdateService
{
    private readonly AppPaths _paths;
    private readonly SettingsService _settings;
    private readonly IModelRemote _remote;
    public IModelRemote Remote => _remote;

    public UpdateService(AppPaths paths, SettingsService settings, IModelRemote remote)
    {
        _paths = paths;
        _settings = settings;
        _remote = remote;
    }

    /// <summary>
    /// Formats the entry assembly version as major.minor.build, clamping undefined parts (reported
    /// as -1) to 0, or returns "0.0.0" when no version is available.
    /// </summary>
    public static string CurrentLauncherVersion
    {
        get
        {
            var assembly = Assembly.GetEntryAssembly()?.GetName().Version;
            if (assembly is null) return "0.0.0";
            return $"{Math.Max(0, assembly.Major)}.{Math.Max(0, assembly.Minor)}.{Math.Max(0, assembly.Build)}";
        }
    }

    public static string CurrentRid
    {
        get
        {
            // Architectures other than X86 and Arm64, including Arm, map to x64.
            var arch = RuntimeInformation.OSArchitecture switch
            {
                Architecture.X86 => "x86",
                Architecture.Arm64 => "arm64",
                _ => "x64"
            };
            if (OperatingSystem.IsWindows()) return $"win-{arch}";
            if (OperatingSystem.IsMacOS()) return $"osx-{arch}";
            if (OperatingSystem.IsLinux()) return $"linux-{arch}";
            // On other operating systems, the runtime's own identifier is returned.
            return RuntimeInformation.RuntimeIdentifier;
        }
    }

    /// <summary>
    /// The local root wins only when it is set and the directory exists; otherwise a release remote
    /// is built from the manifest URL and the repository setting.
    /// </summary>
    public static IModelRemote CreateRemote(AppSettings settings)
    {
        if (!string.IsNullOrWhiteSpace(settings.UpdateLocalRoot) && Directory.Exists(settings.UpdateLocalRoot))
            return new DirectoryRemote(settings.UpdateLocalRoot);
        return new GitCodeReleaseRemote(settings.UpdateManifestUrl, settings.UpdateRepository);
    }

    public async Task<UpdateResult> RunAsync(bool force, IProgress<UpdateProgress>? progress = null, CancellationToken ct = default)
    {
        // In development mode, model replacement is skipped unless EMS_DEV_UPDATE is exactly "1".
        var devMode = _paths.IsDevelopment && Environment.GetEnvironmentVariable("EMS_DEV_UPDATE") != "1";
        // force bypasses the AutoUpdateOnStartup switch.
        if (!force && !_settings.Current.AutoUpdateOnStartup)
            return new UpdateResult { Outcome = UpdateOutcome.Disabled, Message = L.I["update.disabled"] };
        progress?.Report(new UpdateProgress { Value = 0.02, Message = L.I["update.checking"], Detail = _remote.DisplayName });

        RepoVersion? repo;
        // Cancellation is rethrown. Any other failure to read the version becomes an OfflineUsable
        // result carrying the exception message, and installed models are left untouched.
        try { repo = await _remote.GetVersionAsync(ct); }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { return new UpdateResult { Outcome = UpdateOutcome.OfflineUsable, Message = L.I["update.offline"], Error = ex.Message }; }
        if (repo is null) return new UpdateResult { Outcome = UpdateOutcome.Unavailable, Message = L.I["update.noManifest"] };
        // The check time is saved only after a non-null version arrives, as a round-trip ("O") UTC
        // string.
        _settings.Current.LastUpdateCheck = DateTime.UtcNow.ToString("O");
        _settings.Save();

        string? launcherMessage = null;
        // 模型：按需逐个安装，逐模型回退
        var needed = devMode ? new List<RepoModel>() : repo.Models.Where(NeedsModel).ToList();
        var updated = new List<string>();
        var errors = new List<string>();
        for (int i = 0; i < needed.Count; i++)
        {
            var model = needed[i];
            progress?.Report(new UpdateProgress
            {
                Value = 0.05 + 0.72 * i / Math.Max(1, needed.Count),
                Message = L.I.F("update.downloadingModel", model.Id), Detail = model.Version
            });
            try
            {
                await InstallModelAsync(model, progress, i, needed.Count, ct);
                // The version is recorded and saved after each successful install, so a later
                // failure or cancellation does not lose models already installed.
                _settings.Current.InstalledModelVersions[model.Id] = model.Version;
                _settings.Save();
                updated.Add(model.Id);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                errors.Add(model.Id + ": " + ex.Message);
                Console.Error.WriteLine("模型更新失败 " + model.Id + ": " + ex.Message);
            }
        }
        progress?.Report(new UpdateProgress { Value = 1, Message = L.I["update.done"] });
        // Any error yields Partial even if some models updated; otherwise the result is Applied
        // when something changed, or UpToDate.
        var outcome = errors.Count > 0 ? UpdateOutcome.Partial : (updated.Count > 0 || launcherMessage is not null ? UpdateOutcome.Applied : UpdateOutcome.UpToDate);
        var message = updated.Count > 0
            ? L.I.F("update.applied", updated.Count)
            : launcherMessage is not null ? L.I["update.modelsLatest"]
            : devMode ? "开发态：已检查启动器，模型替换已跳过（保护仓库源码）" : L.I["update.noChange"];
        // The failure count is appended to whichever message was chosen.
        if (errors.Count > 0) message += L.I.F("update.partial", errors.Count);
        return new UpdateResult
        {
            Outcome = outcome,
            Message = message,
            UpdatedModels = updated.Count,
            ModelNames = updated,
            LauncherMessage = launcherMessage,
            Error = errors.Count > 0 ? string.Join("; ", errors) : null
        };
    }

    private bool NeedsModel(RepoModel model)
    {
        // Entries lacking an id or version are never installed. A model is needed when its folder
        // or its "<id>.json" manifest is missing, or when the recorded version is absent or
        // differs, ignoring case.
        if (string.IsNullOrWhiteSpace(model.Id) || string.IsNullOrWhiteSpace(model.Version)) return false;
        var dir = Path.Combine(_paths.ModelRoot, model.Id);
        if (!Directory.Exists(dir)) return true;
        if (!File.Exists(Path.Combine(dir, model.Id + ".json"))) return true;
        return !_settings.Current.InstalledModelVersions.TryGetValue(model.Id, out var v) || !string.Equals(v, model.Version, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>只下载"清单 json + 同名 .model 目录"，拒绝绝对路径与含 .. 的路径。</summary>
    internal static bool IsPayload(string id, string relative)
    {
        // Backslashes are normalized first, so "foo.model\a.bin" is accepted for id "foo"; any
        // ".." substring rejects the path, even inside a file name.
        var path = relative.Replace('\\', '/');
        if (path.StartsWith('/') || path.Contains("..", StringComparison.Ordinal)) return false;
        return path.Equals(id + ".json", StringComparison.OrdinalIgnoreCase)
               || path.StartsWith(id + ".model/", StringComparison.OrdinalIgnoreCase);
    }

    private async Task InstallModelAsync(RepoModel model, IProgress<UpdateProgress>? progress, int index, int count, CancellationToken ct)
    {
        // The remote folder defaults to "model/<id>" when the repository entry gives no Dir.
        var dir = string.IsNullOrWhiteSpace(model.Dir) ? "model/" + model.Id : model.Dir;
        var files = (await _remote.ListTreeAsync(dir, ct)).Where(e => !e.IsDirectory && IsPayload(model.Id, e.RelativePath)).ToList();
        // Both the manifest file and at least one file under "<id>.model/" must pass the filter,
        // or the install fails before anything is written.
        if (!files.Any(e => e.RelativePath.Equals(model.Id + ".json", StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException("远端缺少模型清单 " + model.Id + ".json");
        if (!files.Any(e => e.RelativePath.StartsWith(model.Id + ".model/", StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException("远端缺少模型数据 " + model.Id + ".model/");

        // The staging folder name joins the id and the sanitized version under the cache; a
        // leftover folder from an earlier run is deleted first.
        var staging = Path.Combine(_paths.CacheRoot, "models", model.Id + "-" + Safe(model.Version));
        if (Directory.Exists(staging)) Directory.Delete(staging, recursive: true);
        Directory.CreateDirectory(staging);
        try
        {
            // Each file counts as at least 1 byte, so zero-size files still add weight and total
            // is never 0.
            long total = files.Sum(f => Math.Max(1, f.Size));
            long done = 0;
            // The trailing separator makes the prefix check reject sibling folders whose names
            // merely begin with the staging name.
            var stagingFull = Path.GetFullPath(staging).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // At most 6 downloads run at once; each waits for a slot and always releases it in
            // finally.
            using var gate = new SemaphoreSlim(6);
            await Task.WhenAll(files.Select(async entry =>
            {
                await gate.WaitAsync(ct);
                try
                {
                    ct.ThrowIfCancellationRequested();
                    var bytes = await _remote.DownloadAsync(entry, ct);
                    // The resolved full path must stay inside staging, which checks containment
                    // again after the IsPayload filter.
                    var target = Path.GetFullPath(Path.Combine(staging, entry.RelativePath.Replace('/', Path.DirectorySeparatorChar)));
                    if (!target.StartsWith(stagingFull, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("非法的模型文件路径: " + entry.RelativePath);
                    var parent = Path.GetDirectoryName(target);
                    if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
                    await File.WriteAllBytesAsync(target, bytes, ct);
                    // done is shared by the concurrent downloads, so it is added atomically. The
                    // in-model fraction is capped at 1; e.g. index 1 of 4 models, half downloaded,
                    // gives 0.05+0.72*1.5/4 = 0.32.
                    var downloaded = Interlocked.Add(ref done, bytes.Length);
                    progress?.Report(new UpdateProgress
                    {
                        Value = 0.05 + 0.72 * (index + Math.Min(1, (double)downloaded / Math.Max(1, total))) / Math.Max(1, count),
                        Message = L.I.F("update.downloadingModel", model.Id),
                        Detail = entry.RelativePath
                    });
                }
                finally { gate.Release(); }
            }));

            // 原子替换：旧目录改名 → staging 改名 → 成功后回收旧目录（失败则回滚）
            Directory.CreateDirectory(_paths.ModelRoot);
            var finalDir = Path.Combine(_paths.ModelRoot, model.Id);
            if (Directory.Exists(Path.Combine(finalDir, "src"))) // 防御：绝不覆盖含源码的目录
                throw new InvalidOperationException("目标目录含模型源码 src/，拒绝覆盖: " + finalDir);
            SwapIn(staging, finalDir);
        }
        catch
        {
            // Any failure, including cancellation, removes the staging folder while ignoring
            // cleanup errors, then rethrows so RunAsync records or propagates it.
            try { if (Directory.Exists(staging)) Directory.Delete(staging, recursive: true); } catch { }
            throw;
        }
    }

    /// <summary>原子替换：旧目录改名 → staging 改名 → 成功后回收旧目录（失败则放回旧目录）。</summary>
    internal static void SwapIn(string staging, string finalDir)
    {
        // A stale ".old" folder from an earlier swap is removed first so the rename target is
        // free.
        var oldDir = finalDir + ".old";
        if (Directory.Exists(oldDir)) Directory.Delete(oldDir, recursive: true);
        if (Directory.Exists(finalDir)) Directory.Move(finalDir, oldDir);
        try { Directory.Move(staging, finalDir); }
        catch { if (Directory.Exists(oldDir) && !Directory.Exists(finalDir)) Directory.Move(oldDir, finalDir); throw; }
        // Deleting the old copy is best effort, since the new one is already in place.
        if (Directory.Exists(oldDir)) { try { Directory.Delete(oldDir, recursive: true); } catch { } }
    }

    private static string Safe(string value)
    {
        // e.g. "1.0 beta" becomes "1.0-beta"; slashes and spaces are replaced on every platform.
        foreach (var c in Path.GetInvalidFileNameChars()) value = value.Replace(c, '-');
        return value.Replace('/', '-').Replace(' ', '-');
    }
}

/// <summary>安全解压（防 Zip Slip）。</summary>
public static class ZipSafety
{
    public static void ExtractToDirectory(string zipPath, string destination)
    {
        // The destination root gets a trailing separator so the prefix check cannot match a
        // sibling folder.
        var root = Path.GetFullPath(destination).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        using (var zip = ZipFile.OpenRead(zipPath))
        {
            foreach (var entry in zip.Entries)
            {
                var normalized = entry.FullName.Replace('\\', '/');
                // Entries with a leading slash, any "..", or a drive prefix such as "C:" are
                // rejected before the resolved-path check.
                if (normalized.StartsWith('/') || normalized.Contains("..", StringComparison.Ordinal)
                    || (normalized.Length >= 2 && normalized[1] == ':'))
                    throw new InvalidOperationException("压缩包含非法路径条目: " + entry.FullName);
                var target = Path.GetFullPath(Path.Combine(root, normalized));
                if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("压缩包条目越界: " + entry.FullName);
            }
        }

        // Extraction starts only after every entry passes both checks, so a bad entry stops the
        // method before anything is written; existing files are overwritten.
        ZipFile.ExtractToDirectory(zipPath, destination, overwriteFiles: true);
    }
}
