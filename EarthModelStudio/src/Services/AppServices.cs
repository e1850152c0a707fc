/*
 * Builds the shared services and publishes them through the static Current. Create finds and
 * creates the folders, then the constructor loads settings before building the services. Create
 * then applies the language and memory budget from those settings and stores the instance last.
 */
namespace EarthModelStudio.Services;

public sealed class AppServices
{
    public static AppServices? Current { get; private set; }

    public AppPaths Paths { get; }
    public SettingsService Settings { get; }
    public ModelRepository Models { get; }
    public DownloadCenter Downloads { get; }
    public MemoryBudget Memory { get; }
    public ModelSourceClient Sources { get; }
    public ModelHost ModelHost { get; }
    public UpdateService Updates { get; }

    private AppServices(AppPaths paths)
    {
        Paths = paths;
        Settings = new SettingsService(paths);
        // Settings must be loaded here, because the update remote below is chosen from
        // Settings.Current.
        Settings.Load();
        Models = new ModelRepository(paths);
        Sources = new ModelSourceClient(paths);
        Downloads = new DownloadCenter(paths, Models);
        Memory = new MemoryBudget();
        ModelHost = new ModelHost(paths, Settings, Memory);
        Updates = new UpdateService(paths, Settings, UpdateService.CreateRemote(Settings.Current));
    }

    public static AppServices Create()
    {
        var paths = AppPaths.Discover();
        paths.EnsureCreated();
        var svc = new AppServices(paths);
        L.I.Initialize(svc.Settings.Current.Language);
        svc.Memory.ApplyAuto(svc.Settings.Current.MemoryAuto, svc.Settings.Current.MemoryMb);
        Current = svc;
        return svc;
    }

    /// <summary>获取现有实例；未创建时自动创建。</summary>
    public static AppServices Ensure() => Current ?? Create();
}
