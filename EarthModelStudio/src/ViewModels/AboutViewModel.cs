/*
 * Backs the About window by exposing the app name, launcher version, platform and configured
 * update repository, and by fetching that repository's contributors into a bindable collection.
 * OnShown starts a one-time load once the window is visible, and LoadCommand forces a reload. Both
 * paths go through LoadAsync, which drives IsLoading, StatusText and HasContributors around the
 * fetch and turns errors into a status message. ReinstallLauncher hands off to the shared launcher
 * update flow unless that flow is already running.
 */
using System;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EarthModelStudio.Services;

namespace EarthModelStudio.ViewModels;

public partial class AboutViewModel : ObservableObject
{
    private readonly AppServices _services;
    private bool _loaded;

    public ObservableCollection<ContributorItem> Contributors { get; } = new();

    [ObservableProperty]
    private bool _isLoading = true;

    [ObservableProperty]
    private string _statusText = "";

    [ObservableProperty]
    private bool _hasContributors;

    public AboutViewModel(AppServices services)
    {
        _services = services;
        LoadCommand = new AsyncRelayCommand(() => LoadAsync(force: true));
    }

    public string AppName => "Lanlalix GC";

    public string VersionText => "v" + UpdateService.CurrentLauncherVersion;

    public string PlatformText => UpdateService.CurrentRid;

    public string RepositoryText => _services.Settings.Current.UpdateRepository;

    /// <summary>区块标题目前只有开发者。</summary>
    public string ContributorsTitle => "开发者";

    public IAsyncRelayCommand LoadCommand { get; }

    /// <summary>窗口显示后再加载，避免网络耗时阻塞打开动作。</summary>
    public void OnShown()
    {
        if (_loaded)
        {
            return;
        }

        _ = LoadAsync(force: false);
    }

    private async System.Threading.Tasks.Task LoadAsync(bool force)
    {
        if (_loaded && !force)
        {
            return;
        }

        // Set before the await, so further OnShown calls during an in-flight fetch return early.
        // It stays set after a failure, so only LoadCommand retries.
        _loaded = true;
        IsLoading = true;
        StatusText = "正在读取贡献者…";

        try
        {
            var list = await ContributorsService.FetchAsync(_services.Settings.Current.UpdateRepository);
            // Cleared only after the fetch returns, so a failed refresh keeps the previously shown
            // list.
            Contributors.Clear();
            foreach (var c in list)
            {
                Contributors.Add(new ContributorItem(c));
            }

            HasContributors = Contributors.Count > 0;
            // For example, three fetched contributors give "3 位贡献者" and an empty result gives the
            // no-data text.
            StatusText = HasContributors ? $"{Contributors.Count} 位贡献者" : "暂无贡献者信息";
        }
        catch (Exception ex)
        {
            StatusText = "读取失败：" + ex.Message;
        }
        finally
        {
            // Runs on both success and failure, so the loading indicator always clears.
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void OpenRepository() => Shell.OpenUrl(RepositoryText);

    /// <summary>更新坏了的自救入口：重新下载启动器。</summary>
    [RelayCommand]
    private async System.Threading.Tasks.Task ReinstallLauncher()
    {
        // Prevents a second download from starting while an update is already in progress.
        if (LauncherUpdateFlow.IsRunning)
        {
            return;
        }

        await LauncherUpdateFlow.RunAsync(_services, "正在重新下载启动器");
    }
}

/// <summary>
/// Immutable per-row snapshot of a Contributor for binding, with preformatted display text.
/// </summary>
public sealed class ContributorItem
{
    public ContributorItem(Contributor c)
    {
        Name = c.DisplayName;
        Contributions = c.Contributions;
        AvatarUrl = c.AvatarUrl;
    }

    public string Name { get; }

    public int Contributions { get; }

    public string? AvatarUrl { get; }

    public string ContributionsText => $"{Contributions} 次提交";

    /// <summary>
    /// False for a null, empty or whitespace URL, so the view can fall back to a placeholder
    /// avatar.
    /// </summary>
    public bool HasAvatar => !string.IsNullOrWhiteSpace(AvatarUrl);
}
