/*
 * Holds the main window's state: the page view model currently shown, the update bar's fields, and
 * the dialog hooks the view supplies. Each navigation command refreshes or notifies its page and
 * sets Current, and the change handler then recomputes the four active-page flags. An update run
 * first checks for a newer launcher, and either hands off to the launcher update flow or continues
 * with the model update service. Progress is reported into the bar, which hides itself after a
 * quiet success. The _updateRunning flag keeps a startup check and a manual check from
 * overlapping.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EarthModelStudio.Models;
using EarthModelStudio.Services;
using Avalonia.Threading;

namespace EarthModelStudio.ViewModels;

public partial class MainViewModel : ObservableObject
{
    private readonly AppServices _services;
    /// <summary>
    /// Set for the span of RunUpdateAsync so a second call returns at once. AutoHideAsync also
    /// reads it so it won't hide the bar while a newer run is active.
    /// </summary>
    private bool _updateRunning;

    [ObservableProperty] private ObservableObject _current;
    [ObservableProperty] private bool _isHomeActive = true;
    [ObservableProperty] private bool _isDownloadActive;
    [ObservableProperty] private bool _isSettingsActive;
    [ObservableProperty] private bool _isAboutActive;

    [ObservableProperty] private bool _updateBarVisible;
    [ObservableProperty] private bool _updateBusy;
    [ObservableProperty] private double _updateProgress;
    [ObservableProperty] private string _updateStatus = "";
    [ObservableProperty] private string _updateDetail = "";
    [ObservableProperty] private string _launcherNotice = "";

    public HomeViewModel Home { get; }
    public DownloadViewModel Download { get; }
    public SettingsViewModel Settings { get; }
    public AboutViewModel About { get; }
    public ModelHost Models { get; }

    /// <summary>外观等即时应用时弹窗确认；返回 false 则不改当前操作</summary>
    public Func<string, Task<bool>>? ConfirmHandler { get; set; }

    /// <summary>启动器检测到新版本时询问是否立即更新；true = 立刻更新（会退出当前窗口）</summary>
    public Func<string, Task<bool>>? LauncherUpdateHandler { get; set; }

    public string VersionText => "v" + UpdateService.CurrentLauncherVersion;

    public string PlatformText => UpdateService.CurrentRid;

    /// <summary>
    /// Raised by PlayModel after memory info is refreshed. With no subscriber, the request is
    /// dropped.
    /// </summary>
    public event Action<ModelPackage>? PlayerRequested;

    public MainViewModel(AppServices services)
    {
        _services = services;
        Models = services.ModelHost;
        // Home and Download also receive this instance, while Settings and About get only the
        // services.
        Home = new HomeViewModel(services, this);
        Download = new DownloadViewModel(services, this);
        Settings = new SettingsViewModel(services);
        About = new AboutViewModel(services);
        // Setting Current here runs OnCurrentChanged, so the active flags match the Home page from
        // the start.
        Current = Home;
    }

    [RelayCommand]
    public void GoHome()
    {
        Home.Refresh();
        Current = Home;
    }

    [RelayCommand]
    public void GoDownload()
    {
        // Download becomes current before OnShown runs, whereas the other pages are refreshed
        // first.
        Current = Download;
        Download.OnShown();
    }

    [RelayCommand]
    public void GoSettings()
    {
        Settings.Refresh();
        Current = Settings;
    }

    [RelayCommand]
    public void GoAbout()
    {
        About.OnShown();
        Current = About;
    }

    /// <summary>
    /// Exactly one flag ends up true for the four page types; any other object leaves all four
    /// false.
    /// </summary>
    partial void OnCurrentChanged(ObservableObject value)
    {
        IsHomeActive = value is HomeViewModel;
        IsDownloadActive = value is DownloadViewModel;
        IsSettingsActive = value is SettingsViewModel;
        IsAboutActive = value is AboutViewModel;
    }

    public void PlayModel(ModelPackage package)
    {
        _services.Memory.Refresh();
        PlayerRequested?.Invoke(package);
    }

    public async Task<bool> ConfirmAsync(string message)
    {
        // With no handler set, the action counts as confirmed and no dialog is shown.
        if (ConfirmHandler == null) return true;
        return await ConfirmHandler(message);
    }

    public Task RunStartupUpdateAsync() => RunUpdateAsync(force: false);

    [RelayCommand]
    private Task CheckUpdate() => RunUpdateAsync(force: true);

    private async Task RunUpdateAsync(bool force)
    {
        if (_updateRunning) return;
        _updateRunning = true;
        try
        {
            UpdateBarVisible = true;
            UpdateBusy = true;
            UpdateProgress = 0;
            UpdateStatus = L.I["update.checking"];
            UpdateDetail = "";
            LauncherNotice = "";

            // Progress<T> posts callbacks to the context captured here, so bar fields are set
            // there. Values are clamped, so 1.2 shows as 1.
            var progress = new Progress<UpdateProgress>(p =>
            {
                UpdateProgress = Math.Clamp(p.Value, 0, 1);
                UpdateStatus = p.Message;
                UpdateDetail = p.Detail ?? "";
            });

            // 启动器版本过低或有新版时优先弹窗询问
            var latestLauncher = await LauncherUpdater.CheckAsync(_services.Updates.Remote);
            if (latestLauncher is not null)
            {
                // A missing handler counts as declining, so the model update still runs.
                var doLauncher = LauncherUpdateHandler is not null
                    ? await LauncherUpdateHandler(latestLauncher)
                    : false;
                if (doLauncher)
                {
                    // The flags are cleared before awaiting the launcher flow because the finally
                    // block runs only after that flow returns. The return also skips the model
                    // update.
                    UpdateBusy = false;
                    _updateRunning = false;
                    UpdateBarVisible = false;
                    await LauncherUpdateFlow.RunAsync(_services, "正在更新启动器");
                    return;
                }
                UpdateStatus = "启动器有新版本 v" + latestLauncher + "（已跳过）";
                UpdateDetail = "点击「检查更新」可再次更新，模型仍会同步到最新";
            }

            var result = await _services.Updates.RunAsync(force, progress);
            UpdateStatus = result.Message;
            UpdateDetail = result.Error ?? "";
            LauncherNotice = result.LauncherMessage ?? "";

            if (result.UpdatedModels > 0)
                Home.Refresh();

            // Only up-to-date or applied outcomes auto-hide, and only when no launcher notice is
            // shown; other outcomes keep the bar visible.
            if (result.Outcome is UpdateOutcome.UpToDate or UpdateOutcome.Applied)
            {
                if (string.IsNullOrEmpty(LauncherNotice))
                    _ = AutoHideAsync();
            }
        }
        catch (Exception ex)
        {
            // Any exception, including one from the launcher check, leaves the bar visible with
            // the offline status and the exception message.
            UpdateStatus = L.I["update.offline"];
            UpdateDetail = ex.Message;
        }
        finally
        {
            UpdateBusy = false;
            _updateRunning = false;
        }
    }

    private async Task AutoHideAsync()
    {
        try
        {
            // After 6000 ms the bar hides, but only when no run is in progress and no launcher
            // notice is showing.
            await Task.Delay(6000);
            if (!_updateRunning && string.IsNullOrEmpty(LauncherNotice))
                UpdateBarVisible = false;
        }
        catch
        {
        }
    }
}

/// <summary>
/// ToString returns Label, so a list showing this object displays the label, while Code defaults to
/// "auto".
/// </summary>
public sealed class LanguageOption
{
    public string Code { get; init; } = "auto";
    public string Label { get; set; } = "";
    public override string ToString() => Label;
}
