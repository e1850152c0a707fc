using Avalonia;
using EarthModelStudio.Services;

namespace EarthModelStudio;

internal static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        // An update left by an earlier run replaces this launcher: nothing else starts.
        var paths = AppPaths.Discover();
        if (LauncherUpdater.TryApplyPending(paths) || LauncherUpdate.TryApplyPending(paths)) return 0;
        return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace();
}
