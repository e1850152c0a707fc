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
            var window = new MainWindow();
            var vm = new MainViewModel(services)
            {
                ConfirmHandler = message => new ConfirmWindow(message).ShowDialog<bool>(window),
                LauncherUpdateHandler = version => new ConfirmWindow(
                    L.I["update.launcherTitle"], L.I.F("update.launcherAsk", version, UpdateService.CurrentLauncherVersion),
                    L.I["update.launcherNow"], L.I["update.launcherLater"]).ShowDialog<bool>(window),
            };
            window.DataContext = vm;
            // Once per start: the launcher update flow hides and shows the window again.
            async void RunStartupUpdate(object? sender, EventArgs e)
            {
                window.Opened -= RunStartupUpdate;
                await vm.RunStartupUpdateAsync();
            }
            window.Opened += RunStartupUpdate;
            desktop.MainWindow = window;
        }
        base.OnFrameworkInitializationCompleted();
    }
}
