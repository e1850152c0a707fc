using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using EarthModelStudio.Services;
using EarthModelStudio.ViewModels;
using EarthModelStudio.Views;

namespace EarthModelStudio;

public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    /// <summary>
    /// Only a desktop start builds the services and the main window; a host that sets the app up
    /// without starting it (the harness) creates what it needs itself.
    /// </summary>
    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var services = AppServices.Create();
            // An update left by an earlier run replaces this launcher: nothing else starts.
            if (LauncherUpdater.TryApplyPending(services.Paths) || LauncherUpdate.TryApplyPending(services.Paths))
            {
                desktop.Shutdown();
                return;
            }

            var window = new MainWindow();
            var vm = new MainViewModel(services)
            {
                ConfirmHandler = message => new ConfirmWindow(message).ShowDialog<bool>(window),
                LauncherUpdateHandler = version => new ConfirmWindow(
                    L.I["update.launcherTitle"], L.I.F("update.launcherAsk", version, UpdateService.CurrentLauncherVersion),
                    L.I["update.launcherNow"], L.I["update.launcherLater"]).ShowDialog<bool>(window),
            };
            window.DataContext = vm;
            window.Opened += async (_, _) => await vm.RunStartupUpdateAsync();
            desktop.MainWindow = window;
        }
        base.OnFrameworkInitializationCompleted();
    }
}
