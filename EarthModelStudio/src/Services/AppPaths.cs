/*
 * Works out where the application runs from and where its data, cache, update and model folders
 * go, then creates them. Discover decides on development mode from EMS_HOME, or from a search
 * upward from the base directory for the solution file. Otherwise it uses the running executable's
 * folder, stepping out of a .app bundle. The data home comes from EMS_DATA, else a .GC folder
 * beside the install if it is writable, else a per-user application data folder. EnsureCreated is
 * meant to run after Discover, and in development it copies repository models into the model root.
 */
namespace EarthModelStudio.Services;

public sealed class AppPaths
{
    // 兼容旧调用：DataRoot 即用户目录
    public string DataRoot => HomeRoot;
    public string AppRoot { get; private init; } = "";
    public string InstallDirectory { get; private init; } = "";
    public string HomeRoot { get; private init; } = "";
    public string ModelRoot { get; private init; } = "";
    /// <summary>
    /// These are derived from HomeRoot on each read, so they follow whatever home Discover chose;
    /// ModelRoot is stored on its own because EMS_MODELS can put it elsewhere.
    /// </summary>
    public string CacheRoot => Path.Combine(HomeRoot, "cache");
    public string UpdateRoot => Path.Combine(HomeRoot, "update");
    public string SettingsFile => Path.Combine(HomeRoot, "settings.json");
    public bool IsDevelopment { get; private init; }
    /// <summary>
    /// True when EMS_MODELS was blank, so ModelRoot is the model folder under HomeRoot.
    /// </summary>
    public bool IsPortableModelRoot { get; private init; }

    public static AppPaths Discover()
    {
        // The trimmed base directory is both the fallback app root and the starting point of the
        // repository search.
        var start = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        var envRoot = Environment.GetEnvironmentVariable("EMS_HOME");
        // EMS_HOME is used only if it names an existing folder; otherwise the search runs, and it
        // may return null.
        if (string.IsNullOrWhiteSpace(envRoot) || !Directory.Exists(envRoot))
            envRoot = FindRepoRoot(start);

        // The solution file must sit directly in the chosen root, so an EMS_HOME without it falls
        // through to the installed path.
        bool dev = !string.IsNullOrEmpty(envRoot) && File.Exists(Path.Combine(envRoot, "EarthModelStudio.sln"));

        string appRoot;
        if (dev)
        {
            appRoot = envRoot!;
        }
        else
        {
            appRoot = start;
            // Any failure while reading the process path leaves appRoot at the base directory.
            try
            {
                var procPath = Environment.ProcessPath;
                if (!string.IsNullOrWhiteSpace(procPath))
                {
                    var host = Path.GetFileNameWithoutExtension(procPath) ?? "";
                    var procDir = Path.GetDirectoryName(procPath);
                    // Under the dotnet host, ProcessPath is dotnet itself, so its folder is
                    // ignored and the base directory is kept.
                    if (!string.Equals(host, "dotnet", StringComparison.OrdinalIgnoreCase)
                        && !string.IsNullOrWhiteSpace(procDir)
                        && Directory.Exists(procDir))
                    {
                        appRoot = ResolveRunDirectory(procDir);
                    }
                }
            }
            catch { }
        }

        var installDir = appRoot;
        var installData = Path.Combine(installDir, ".GC");
        var userHome = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EarthModelStudio", ".GC");

        var home = Environment.GetEnvironmentVariable("EMS_DATA");
        if (string.IsNullOrWhiteSpace(home))
        {
            // Example: if the install folder is read-only, the write probe fails and data goes to
            // the .GC folder under the user's application data.
            home = CanWrite(installData) ? installData : userHome;
        }

        var modelsEnv = Environment.GetEnvironmentVariable("EMS_MODELS");
        var modelRoot = !string.IsNullOrWhiteSpace(modelsEnv)
            ? modelsEnv
            : Path.Combine(home, "model");

        return new AppPaths
        {
            AppRoot = appRoot,
            InstallDirectory = installDir,
            HomeRoot = home,
            ModelRoot = modelRoot,
            IsDevelopment = dev,
            IsPortableModelRoot = string.IsNullOrWhiteSpace(modelsEnv),
        };
    }

    /// <summary>
    /// Creates the folder, then writes and deletes a small file; any exception counts as not
    /// writable, and a good probe leaves the folder in place.
    /// </summary>
    private static bool CanWrite(string dir)
    {
        try
        {
            Directory.CreateDirectory(dir);
            var t = Path.Combine(dir, ".write-test");
            File.WriteAllText(t, "ok");
            File.Delete(t);
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Walks up at most ten levels looking for the solution file. It returns null inside a .app
    /// bundle, on reaching a folder named dist, or when start is under dist, publish or Release.
    /// Example: repo/src/bin/Release/net8.0 reaches repo, but its relative path holds Release, so
    /// null.
    /// </summary>
    private static string? FindRepoRoot(string start)
    {
        if (IsInsideAppBundle(start)) return null;

        var dir = new DirectoryInfo(start);
        for (var i = 0; i < 10 && dir is not null; i++, dir = dir.Parent)
        {
            if (string.Equals(dir.Name, "dist", StringComparison.OrdinalIgnoreCase))
                return null;

            if (!File.Exists(Path.Combine(dir.FullName, "EarthModelStudio.sln"))) continue;
            if (IsUnderPublishOutput(start, dir.FullName))
                return null;
            return dir.FullName;
        }
        return null;
    }

    /// <summary>
    /// Looks from the executable's folder up to the root for a folder ending in .app. Example:
    /// X.app/Contents/MacOS inside Applications yields the Applications folder, or the bundle
    /// itself if that parent is missing; with no bundle, exeDir is returned.
    /// </summary>
    private static string ResolveRunDirectory(string exeDir)
    {
        var dir = new DirectoryInfo(exeDir);
        string? appBundle = null;
        for (var d = dir; d is not null; d = d.Parent)
        {
            if (d.Name.EndsWith(".app", StringComparison.OrdinalIgnoreCase))
            {
                appBundle = d.FullName;
                break;
            }
            if (d.Parent is null) break;
        }

        if (appBundle is not null)
        {
            var parent = Path.GetDirectoryName(appBundle);
            if (!string.IsNullOrWhiteSpace(parent) && Directory.Exists(parent))
                return parent;
            return appBundle;
        }

        return exeDir;
    }

    private static bool IsInsideAppBundle(string path)
    {
        // Backslashes are normalised so either separator style matches; a path that ends in .app
        // with no slash after it does not.
        var normalized = path.Replace('\\', '/');
        return normalized.IndexOf(".app/", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private static bool IsUnderPublishOutput(string start, string repoRoot)
    {
        try
        {
            var relative = Path.GetRelativePath(repoRoot, start);
            var parts = relative.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
            foreach (var part in parts)
            {
                if (string.Equals(part, "dist", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(part, "publish", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(part, "Release", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
        }
        catch { }
        return false;
    }

    public void EnsureCreated()
    {
        Directory.CreateDirectory(HomeRoot);
        Directory.CreateDirectory(CacheRoot);
        Directory.CreateDirectory(ModelRoot);
        Directory.CreateDirectory(UpdateRoot);

        // Only in development and with EMS_MODELS unset, so a model root set through that variable
        // is not written here.
        if (IsDevelopment && string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("EMS_MODELS")))
            SyncDevelopmentModels();
    }

    /// <summary>
    /// Copies each repository model folder named id that holds both id.json and an id.model folder,
    /// overwriting existing files; names starting with an underscore are skipped. The first
    /// exception stops the whole sync and is only written to standard error.
    /// </summary>
    private void SyncDevelopmentModels()
    {
        try
        {
            var repoModel = Path.Combine(AppRoot, "model");
            if (!Directory.Exists(repoModel)) return;

            foreach (var dir in Directory.GetDirectories(repoModel))
            {
                var id = Path.GetFileName(dir);
                if (id.StartsWith('_')) continue;

                var jsonSrc = Path.Combine(dir, id + ".json");
                var modelSrc = Path.Combine(dir, id + ".model");
                if (!File.Exists(jsonSrc) || !Directory.Exists(modelSrc)) continue;

                var dstDir = Path.Combine(ModelRoot, id);
                Directory.CreateDirectory(dstDir);
                File.Copy(jsonSrc, Path.Combine(dstDir, id + ".json"), overwrite: true);
                CopyTree(modelSrc, Path.Combine(dstDir, id + ".model"));
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"同步开发模型失败: {ex.Message}");
        }
    }

    /// <summary>
    /// Keeps the relative layout and overwrites; only files whose own name starts with a dot are
    /// skipped, and files already in dst but absent from src stay.
    /// </summary>
    private static void CopyTree(string src, string dst)
    {
        Directory.CreateDirectory(dst);
        foreach (var file in Directory.GetFiles(src, "*", SearchOption.AllDirectories))
        {
            if (Path.GetFileName(file).StartsWith('.')) continue;
            var rel = Path.GetRelativePath(src, file);
            var target = Path.Combine(dst, rel);
            var dir = Path.GetDirectoryName(target);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.Copy(file, target, overwrite: true);
        }
    }
}
