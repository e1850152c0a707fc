/*
 * Loads, normalizes and stores the application settings, and tells listeners when they change.
 * Load fills the gaps left by a missing or partial file and writes the result straight back.
 * Callers persist an edit either with Apply or with Save followed by Notify; both raise Changed.
 * Read and write failures are logged to standard error and are never thrown.
 */
using EarthModelStudio.Models;

namespace EarthModelStudio.Services;

/// <summary>
/// settings.json 的读写。Current 始终可用：文件缺失或损坏时回落到默认设置。
/// </summary>
public sealed class SettingsService
{
    private readonly AppPaths _paths;

    public SettingsService(AppPaths paths)
    {
        _paths = paths;
    }

    public AppSettings Current { get; private set; } = new();

    /// <summary>设置被修改并保存后触发（如下载源增删）。</summary>
    public event Action? Changed;

    public void Load()
    {
        AppSettings? loaded = null;
        try
        {
            loaded = Json.Read<AppSettings>(_paths.SettingsFile);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("读取设置失败，使用默认设置: " + ex.Message);
        }
        // After this, Current and its three lists are non-null whatever the file held.
        Current = loaded ?? new AppSettings();
        Current.Sources ??= new();
        Current.RecentModels ??= new();
        Current.InstalledModelVersions ??= new();

        // The update repository is always offered as the built-in source on the Download page.
        if (!Current.Sources.Any(s => s.BuiltIn) && !string.IsNullOrWhiteSpace(Current.UpdateRepository))
        {
            Current.Sources.Insert(0, new ModelSource
            {
                Id = "builtin",
                Name = SourceName(Current.UpdateRepository),
                Url = Current.UpdateRepository,
                BuiltIn = true,
            });
        }
        // Writing back at once stores the defaults and any built-in source that was just inserted.
        Save();
    }

    public void Save()
    {
        try
        {
            Json.Write(_paths.SettingsFile, Current);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("保存设置失败: " + ex.Message);
        }
    }

    public void Apply(Action<AppSettings> change)
    {
        // The change runs before Save and Notify, so Changed handlers already see the edited
        // settings.
        change(Current);
        Save();
        Notify();
    }

    public void Notify() => Changed?.Invoke();

    /// <summary>源的显示名：本地目录取文件夹名，网址取 owner/repo。</summary>
    public static string SourceName(string url)
    {
        var value = url.Trim().TrimEnd('/', '\\');
        if (ModelSourceClient.LocalPath(value) is { } local) return Path.GetFileName(local) is { Length: > 0 } name ? name : local;
        if (Uri.TryCreate(value, UriKind.Absolute, out var uri))
        {
            var path = uri.AbsolutePath.Trim('/');
            return path.Length > 0 ? path : uri.Host;
        }
        return value;
    }
}
