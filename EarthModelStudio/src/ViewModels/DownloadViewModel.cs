/*
 * Drives the download page. Source rows mirror the enabled sources in the settings and are kept in
 * step through Settings.Changed. Choosing a source loads its model index through the Sources
 * service and builds rows, each marked installed or not by a local scan. Download buttons hand
 * models to the shared Downloads queue, whose Installed event re-marks the rows. Refreshes may
 * overlap: each new one cancels the previous token, and a result is applied only while its source
 * is still selected.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EarthModelStudio.Models;
using EarthModelStudio.Services;

namespace EarthModelStudio.ViewModels;

/// <summary>下载页：下载源列表、所选源的模型、后台安装队列。</summary>
public partial class DownloadViewModel : ObservableObject
{
    private readonly AppServices _services;
    /// <summary>
    /// Token of the newest refresh; it also decides which refresh may clear IsBusy.
    /// </summary>
    private CancellationTokenSource? _loadCts;

    public ObservableCollection<SourceItemViewModel> Sources { get; } = new();
    public ObservableCollection<RemoteModelRowViewModel> Models { get; } = new();
    /// <summary>
    /// This is the queue's own collection, so the page shows the same jobs as the Downloads
    /// service.
    /// </summary>
    public ObservableCollection<DownloadJob> Jobs => _services.Downloads.Jobs;

    [ObservableProperty] private string _importUrl = "";
    [ObservableProperty] private SourceItemViewModel? _selectedSource;
    [ObservableProperty] private string _statusMessage = "";
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private bool _isBackgroundOpen;

    public bool HasJobs => Jobs.Count > 0;
    public string JobSummary => L.I.F("dl.jobs", _services.Downloads.ActiveCount, Jobs.Count);

    public IRelayCommand<RemoteModelRowViewModel> DownloadCommand { get; }

    public DownloadViewModel(AppServices services, MainViewModel main)
    {
        _services = services;
        DownloadCommand = new RelayCommand<RemoteModelRowViewModel>(Download);
        Jobs.CollectionChanged += (_, e) =>
        {
            // Each job's state changes also move the summary (running → done).
            foreach (DownloadJob job in e.NewItems ?? Array.Empty<DownloadJob>())
                job.PropertyChanged += (_, _) => OnPropertyChanged(nameof(JobSummary));
            // HasJobs and JobSummary are computed properties, so they are raised by hand on every
            // add or remove.
            OnPropertyChanged(nameof(HasJobs));
            OnPropertyChanged(nameof(JobSummary));
        };
        _services.Downloads.Installed += MarkInstalled;
        _services.Settings.Changed += LoadSources;
        L.I.LanguageChanged += () =>
        {
            foreach (var row in Models) row.RefreshLanguage();
            OnPropertyChanged(nameof(JobSummary));
        };
        LoadSources();
    }

    /// <summary>页面显示时：按设置更新源列表（源可能在设置页被停用），首次进入读取所选源。</summary>
    public void OnShown()
    {
        LoadSources();
        // Setting the first source triggers OnSelectedSourceChanged, which loads it. An already
        // selected source is reloaded only when its list is empty and no load is running.
        if (SelectedSource is null) SelectedSource = Sources.FirstOrDefault();
        else if (Models.Count == 0 && !IsBusy) _ = RefreshAsync();
    }

    /// <summary>
    /// 源列表 = 设置里启用的源。Rows are added and removed in place, so the selected source and
    /// its model list survive unrelated settings changes.
    /// </summary>
    private void LoadSources()
    {
        var enabled = _services.Settings.Current.Sources.Where(s => s.Enabled).ToList();
        // ToList takes a snapshot so rows can be removed while iterating. Rows are matched through
        // their ModelSource.
        foreach (var gone in Sources.Where(s => !enabled.Contains(s.Model)).ToList())
            Sources.Remove(gone);
        // A selected source that was removed or turned off is let go, so OnShown picks another.
        if (SelectedSource is not null && !Sources.Contains(SelectedSource)) SelectedSource = null;
        // New rows are appended, so a source enabled later appears after the existing rows.
        foreach (var source in enabled.Where(s => Sources.All(i => i.Model != s)))
            Sources.Add(new SourceItemViewModel(source, this));
    }

    partial void OnSelectedSourceChanged(SourceItemViewModel? value)
    {
        // The old list is cleared at once; with no selection, nothing is loaded.
        Models.Clear();
        if (value is not null) _ = RefreshAsync();
    }

    [RelayCommand]
    private void Import()
    {
        var url = (ImportUrl ?? "").Trim();
        if (url.Length == 0)
        {
            StatusMessage = L.I["dl.importEmpty"];
            return;
        }
        var sources = _services.Settings.Current.Sources;
        var existing = sources.FirstOrDefault(s => string.Equals(s.Url.Trim().TrimEnd('/'), url.TrimEnd('/'), StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
        {
            StatusMessage = L.I["dl.importExists"];
            return;
        }
        var source = new ModelSource { Name = SettingsService.SourceName(url), Url = url };
        sources.Add(source);
        _services.Settings.Save();
        // Notify runs LoadSources through Changed, which adds a row for the new source if it is
        // enabled. The lookup below can then select it; otherwise it finds nothing and selects
        // null.
        _services.Settings.Notify();
        ImportUrl = "";
        SelectedSource = Sources.FirstOrDefault(s => s.Model == source);
    }

    [RelayCommand]
    private Task Refresh() => RefreshAsync();

    private async Task RefreshAsync()
    {
        var source = SelectedSource;
        if (source is null)
        {
            StatusMessage = L.I["dl.noSource"];
            return;
        }
        _loadCts?.Cancel();
        // The local copy keeps this refresh's token after later calls replace the field.
        var cts = _loadCts = new CancellationTokenSource();
        IsBusy = true;
        StatusMessage = L.I["dl.loading"];
        try
        {
            var index = await _services.Sources.LoadAsync(source.Model, cts.Token);
            // A newer refresh (another source selected meanwhile) owns the list now.
            if (cts.IsCancellationRequested || !ReferenceEquals(source, SelectedSource)) return;
            var installed = InstalledIds();
            Models.Clear();
            foreach (var model in index.Models)
                Models.Add(new RemoteModelRowViewModel(model, source, installed.Contains(model.Id), DownloadCommand));
            // With no error the count is shown. An error with cached data shows the count and the
            // error. An error without a cache shows only the error.
            StatusMessage = index.Error is null
                ? L.I.F("dl.count", Models.Count)
                : index.FromCache
                    ? L.I.F("dl.cached", Models.Count, index.Error)
                    : L.I.F("dl.error", index.Error);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            StatusMessage = L.I.F("dl.error", ex.Message);
        }
        finally
        {
            // An older refresh that finishes late leaves IsBusy to the refresh that replaced it.
            if (ReferenceEquals(cts, _loadCts)) IsBusy = false;
        }
    }

    /// <summary>
    /// Each call scans afresh. Ids compare ignoring case, so an installed "Foo" marks a remote
    /// "foo".
    /// </summary>
    private HashSet<string> InstalledIds() =>
        _services.Models.Scan().Select(p => p.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);

    private void Download(RemoteModelRowViewModel? row)
    {
        if (row is null) return;
        _services.Downloads.Enqueue(row.Model);
        // Opens the background panel so the new job is visible.
        IsBackgroundOpen = true;
    }

    private void MarkInstalled()
    {
        var installed = InstalledIds();
        // Handler for Downloads.Installed. It rescans and resets every row's flag, not only the
        // new model's.
        foreach (var row in Models) row.Installed = installed.Contains(row.Model.Id);
    }

    [RelayCommand] private void ToggleBackground() => IsBackgroundOpen = !IsBackgroundOpen;
    [RelayCommand] private void ClearFinished() => _services.Downloads.ClearFinished();
    [RelayCommand] private void CancelJob(DownloadJob? job) { if (job is not null) _services.Downloads.Cancel(job); }
    [RelayCommand] private void RetryJob(DownloadJob? job) { if (job is not null) _services.Downloads.Retry(job); }
    [RelayCommand] private void RemoveJob(DownloadJob? job) { if (job is not null) _services.Downloads.Remove(job); }

    internal void RemoveSource(SourceItemViewModel item)
    {
        // Built-in sources cannot be removed. For any other source, Notify reloads the rows and
        // drops the selection if this source was selected.
        if (item.Model.BuiltIn) return;
        _services.Settings.Current.Sources.Remove(item.Model);
        _services.Settings.Save();
        _services.Settings.Notify();
    }
}

/// <summary>下载页左侧的一个下载源。</summary>
public sealed class SourceItemViewModel
{
    public SourceItemViewModel(ModelSource model, DownloadViewModel owner)
    {
        Model = model;
        RemoveCommand = new RelayCommand(() => owner.RemoveSource(this));
    }

    public ModelSource Model { get; }
    /// <summary>
    /// The name falls back to the id when blank.
    /// </summary>
    public string Name => string.IsNullOrWhiteSpace(Model.Name) ? Model.Id : Model.Name;
    /// <summary>
    /// A DisplayHost of "local" shows the full URL instead.
    /// </summary>
    public string HostText => Model.DisplayHost == "local" ? Model.Url : Model.DisplayHost;
    public bool CanRemove => !Model.BuiltIn;
    public System.Windows.Input.ICommand RemoveCommand { get; }
}
