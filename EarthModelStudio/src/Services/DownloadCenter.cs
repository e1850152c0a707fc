/*
 * Runs model installations as a bindable queue. Enqueue puts a new DownloadJob at the top of Jobs
 * and starts RunAsync without awaiting it. RunAsync waits for one of two slots, calls
 * ModelInstaller.InstallAsync and moves the job from Queued through Running to a final state,
 * which DownloadJob turns into status text and flags. Cancel, Retry, Remove and ClearFinished work
 * on the collection and on each job's own cancellation source.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using EarthModelStudio.Models;

namespace EarthModelStudio.Services;

/// <summary>一个安装任务的可视状态（绑定到界面）。</summary>
public sealed partial class DownloadJob : ObservableObject
{
    public RemoteModel Model { get; }
    public string Id => Model.Id;
    public string Name => Model.LocalizedName;
    public string Version => Model.Manifest.Version;
    /// <summary>
    /// Once cancelled it stays cancelled, so Retry creates a new job rather than reusing this one.
    /// </summary>
    public CancellationTokenSource Cts { get; } = new();

    [ObservableProperty] private DownloadState _state = DownloadState.Queued;
    [ObservableProperty] private double _progress;
    [ObservableProperty] private string _statusText = "";
    [ObservableProperty] private string _detailText = "";
    [ObservableProperty] private string? _error;

    public DownloadJob(RemoteModel model)
    {
        Model = model;
        RefreshText();
    }

    public bool IsActive => State is DownloadState.Queued or DownloadState.Running;
    public bool CanRetry => State is DownloadState.Failed or DownloadState.Canceled;
    public bool IsDone => State == DownloadState.Completed;

    partial void OnStateChanged(DownloadState value) => RefreshText();

    partial void OnErrorChanged(string? value) => RefreshText();

    /// <summary>
    /// Called on every State or Error change. The detail text shows the error only for failed jobs
    /// and otherwise the model size; the derived flags have no field of their own, so their change
    /// notifications are raised here.
    /// </summary>
    public void RefreshText()
    {
        StatusText = State switch
        {
            DownloadState.Queued => L.I["dl.status.queued"],
            DownloadState.Running => L.I["dl.status.downloading"],
            DownloadState.Completed => L.I["dl.status.done"],
            DownloadState.Failed => L.I["dl.status.failed"],
            _ => L.I["dl.status.canceled"],
        };
        DetailText = State == DownloadState.Failed && !string.IsNullOrEmpty(Error)
            ? Error
            : ModelScanner.HumanSize(Model.SizeBytes);
        OnPropertyChanged(nameof(IsActive));
        OnPropertyChanged(nameof(CanRetry));
        OnPropertyChanged(nameof(IsDone));
    }
}

/// <summary>
/// 下载中心：安装队列、并发控制、取消 / 失败重试 / 移除。
/// 同一模型若已在安装中，重复添加会返回已有任务。
/// </summary>
public sealed class DownloadCenter
{
    public ObservableCollection<DownloadJob> Jobs { get; } = new();

    private readonly SemaphoreSlim _slots = new(2);        // 同时安装的模型数
    private readonly ModelRepository _repository;
    private readonly AppPaths _paths;

    public event Action? Installed;

    public DownloadCenter(AppPaths paths, ModelRepository repository)
    {
        _paths = paths;
        _repository = repository;
    }

    public DownloadJob Enqueue(RemoteModel model)
    {
        // Only an active job with the same id, compared ignoring case, is returned; finished jobs
        // do not block a new one.
        var existing = Jobs.FirstOrDefault(j => j.Id.Equals(model.Id, StringComparison.OrdinalIgnoreCase)
                                                && j.IsActive);
        if (existing != null) return existing;

        var job = new DownloadJob(model);
        Jobs.Insert(0, job);
        _ = RunAsync(job);
        return job;
    }

    private async Task RunAsync(DownloadJob job)
    {
        var progress = new Progress<(long Done, long Total)>(p =>
        {
            // Done 512 of Total 2048 gives 0.25; a Total of 0 shows 0.
            job.Progress = p.Total > 0 ? Math.Clamp((double)p.Done / p.Total, 0, 1) : 0;
        });

        try
        {
            // Continuations stay on the captured context, where the job properties are bound.
            // Cancelling while waiting ends here, before any slot is held, so nothing is released.
            await _slots.WaitAsync(job.Cts.Token).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            job.State = DownloadState.Canceled;
            return;
        }

        try
        {
            job.State = DownloadState.Running;
            await ModelInstaller.InstallAsync(job.Model, _paths.ModelRoot, progress, job.Cts.Token)
                                .ConfigureAwait(true);
            job.Progress = 1;
            job.State = DownloadState.Completed;
            _repository.NotifyChanged();
            Installed?.Invoke();
        }
        catch (OperationCanceledException)
        {
            job.State = DownloadState.Canceled;
        }
        catch (Exception ex)
        {
            job.Error = ex.Message;
            job.State = DownloadState.Failed;
        }
        finally
        {
            // Runs only after a slot was taken, so each acquisition is released once.
            _slots.Release();
        }
    }

    public void Cancel(DownloadJob job)
    {
        try { job.Cts.Cancel(); }
        catch { }
        // A queued job is marked at once; a running one turns Canceled when the installer's
        // cancellation reaches RunAsync.
        if (job.State == DownloadState.Queued)
            job.State = DownloadState.Canceled;
    }

    public void Retry(DownloadJob job)
    {
        if (job.IsActive) return;
        Jobs.Remove(job);
        Enqueue(job.Model);
    }

    public void Remove(DownloadJob job)
    {
        Cancel(job);
        Jobs.Remove(job);
    }

    public void ClearFinished()
    {
        // Iterates backwards so RemoveAt does not shift unvisited items; failed jobs stay in the
        // list.
        for (int i = Jobs.Count - 1; i >= 0; i--)
            if (Jobs[i].State is DownloadState.Completed or DownloadState.Canceled)
                Jobs.RemoveAt(i);
    }

    public int ActiveCount => Jobs.Count(j => j.IsActive);
}
