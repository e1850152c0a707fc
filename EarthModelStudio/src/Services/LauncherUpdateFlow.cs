using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using EarthModelStudio.Views;

namespace EarthModelStudio.Services;

/// <summary>
/// 启动器更新的界面流程：更新窗口 → 下载校验解压 → 安排替换脚本并退出；
/// 失败时显示原因并把主窗口带回来。
/// </summary>
public static class LauncherUpdateFlow
{
    public static bool IsRunning { get; private set; }

    public static async Task RunAsync(AppServices services, string title)
    {
        // A second call while an update is running returns at once. The flag is cleared in
        // finally, so a failed run can be retried.
        if (IsRunning) return;
        IsRunning = true;
        var lifetime = Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
        var updater = new UpdaterWindow(title);
        // The other windows are hidden, not closed: closing the main window would end the app
        // before a failed download could bring it back.
        var hidden = lifetime?.Windows.Where(w => w.IsVisible).ToList() ?? new List<Window>();
        updater.Show();
        foreach (var window in hidden) window.Hide();
        try
        {
            var progress = new Progress<UpdateProgressInfo>(p => updater.Report(p.Value, p.Stage));
            var result = await LauncherUpdater.DownloadAsync(services.Paths, services.Updates.Remote, progress);
            var message = result.Message;
            if (result.State == UpdateRunState.Ready)
            {
                services.Settings.Apply(s => s.PendingLauncherVersion = result.Version);
                // ScheduleApply returns false when the marker is missing, when this is a source
                // checkout or when the script could not be started. Each of these falls through to
                // the message and restores the windows.
                if (LauncherUpdater.ScheduleApply(services.Paths, result.PackageName ?? ""))
                {
                    updater.Report(1, "正在重启到新版本…", result.PackageName);
                    // Leaves the last progress text on screen briefly. The script waits for this
                    // process to exit before it starts the new version.
                    await Task.Delay(600);
                    lifetime?.Shutdown();
                    return;
                }
                message = "新版已下载，但没能安排替换（源码目录不执行替换）";
            }
            updater.Report(1, message, result.NewAppPath);
            await Task.Delay(3000);
        }
        catch (Exception ex)
        {
            updater.Report(1, "更新失败：" + ex.Message);
            await Task.Delay(3000);
        }
        finally
        {
            IsRunning = false;
        }
        // Reached only when the app did not shut down.
        foreach (var window in hidden) window.Show();
        updater.Close();
    }
}
