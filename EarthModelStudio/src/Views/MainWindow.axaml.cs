/*
 * Hosts the launcher's page area and opens each model in its own player window, several at a time.
 * Assigning a MainViewModel as DataContext subscribes its page changes, which fade the page host
 * back in, and its player requests, which start an async load behind a loading window. A
 * successful load adds a PlayerWindow to a shared list; a failed one shows an error window.
 * Closing the main window sets a flag that discards loads still in flight and closes every open
 * player.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Input.Platform;
using Avalonia.Threading;
using EarthModelStudio.Models;
using EarthModelStudio.ViewModels;
using EarthModelStudio.Services;

namespace EarthModelStudio.Views;

/// <summary>
/// 启动器主窗口：持有左侧边栏导航 + 右侧内容区。
/// 管理模型窗口（支持同时打开多个模型且互不阻塞）。
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// The view model currently subscribed to, kept so its handlers can be detached when the
    /// DataContext changes or the window closes.
    /// </summary>
    private MainViewModel? _viewModel;
    private ContentControl? _pageHost;
    private readonly List<PlayerWindow> _players = new();
    /// <summary>
    /// Set only in OnClosed; checked before and after a load so nothing opens once the main window
    /// is gone.
    /// </summary>
    private bool _isClosing;

    public MainWindow()
    {
        InitializeComponent();

        _pageHost = this.FindControl<ContentControl>("PageHost");
        if (_pageHost is not null)
        {
            // Any Opacity change on the page host animates over 200 ms, which the page-change
            // handler uses for its fade-in.
            _pageHost.Transitions = new Transitions
            {
                new DoubleTransition
                {
                    Property = OpacityProperty,
                    Duration = TimeSpan.FromMilliseconds(200),
                    Easing   = new CubicEaseOut()
                }
            };
        }

        DataContextChanged += OnDataContextChanged;
        Closed += OnClosed;
    }

    /// <summary>当前打开的模型窗口。</summary>
    public IReadOnlyList<PlayerWindow> PlayerWindows => _players;

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // Detaching from the previous view model first keeps a reassigned DataContext from leaving
        // duplicate handlers that would open each model twice.
        if (_viewModel is not null)
        {
            _viewModel.PlayerRequested -= OpenPlayerWindow;
            _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
        }

        _viewModel = DataContext as MainViewModel;

        if (_viewModel is not null)
        {
            _viewModel.PlayerRequested += OpenPlayerWindow;
            _viewModel.PropertyChanged += OnViewModelPropertyChanged;
        }
    }

    private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(MainViewModel.Current) || _pageHost is null)
        {
            return;
        }

        // Drops to 0.55, then a Render-priority post sets 1.0, so the transition fades the new
        // page in from partly transparent.
        _pageHost.Opacity = 0.55;
        Dispatcher.UIThread.Post(
            () =>
            {
                if (_pageHost is not null)
                {
                    _pageHost.Opacity = 1.0;
                }
            },
            DispatcherPriority.Render);
    }

    private void OpenPlayerWindow(ModelPackage package)
    {
        // Fire-and-forget; the wrapper writes any exception to stderr so a failure is not left
        // unobserved.
        _ = OpenPlayerWindowSafeAsync(package);
    }

    private async Task OpenPlayerWindowSafeAsync(ModelPackage package)
    {
        try
        {
            await OpenPlayerWindowAsync(package);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"打开模型窗口失败: {ex}");
        }
    }

    private async Task OpenPlayerWindowAsync(ModelPackage package)
    {
        if (_viewModel is null || _isClosing)
        {
            return;
        }

        var loading = new LoadingWindow(package.LocalizedName);
        loading.Show(this);
        loading.Report(0.0, "正在加载模型…");

        // Awaiting an empty Render-priority callback yields long enough for the loading window to
        // draw before loading begins.
        await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Render);

        PlayerWindow? window = null;
        LoadedModel? loaded = null;
        Exception? error = null;
        try
        {
            loaded = await _viewModel.Models.LoadAsync(
                package,
                () => Dispatcher.UIThread.Post(
                    () =>
                    {
                        // window is captured by reference and assigned after the load, so this
                        // callback closes the player window once it exists and the loading window
                        // before that.
                        var wnd = (Window?)window ?? loading;
                        wnd?.Close();
                    }),
                (value, message) => loading.Report(value, message));
        }
        catch (Exception ex)
        {
            error = ex;
        }

        // 一定关闭加载窗
        loading.Close();

        // If the main window closed during loading, the model is disposed and no window opens.
        if (_isClosing)
        {
            loaded?.Dispose();
            return;
        }

        if (loaded is null || error is not null)
        {
            // Example: a thrown exception gives its message, a blank line, then the hint; a null
            // result with no exception gives the hint alone.
            var message = error is null ? L.I["player.errorHint"] : error.Message + "\n\n" + L.I["player.errorHint"];
            new ModelErrorWindow(
                    L.I.F("player.errorTitle", package.LocalizedName),
                    message)
                .Show(this);
            return;
        }

        window = new PlayerWindow(package, loaded);
        // Removing on Closed keeps the list limited to open players.
        window.Closed += (_, _) => _players.Remove(window);
        _players.Add(window);
        window.Show(this);
        window.Activate();
    }

    private void OnTitleBarPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            BeginMoveDrag(e);
        }
    }

    private void OnMinimizeClick(object? sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    private async void OnCloseClick(object? sender, RoutedEventArgs e)
    {
        if (_isClosing)
        {
            return;
        }

        Opacity = 1.0;
        Transitions = new Transitions
        {
            new DoubleTransition
            {
                Property = OpacityProperty,
                Duration = TimeSpan.FromMilliseconds(180),
                Easing = new CubicEaseIn()
            }
        };
        // Fades out over 180 ms; the 190 ms wait lets the animation finish before Close.
        Opacity = 0.0;
        await Task.Delay(190);
        Close();
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        _isClosing = true;

        if (_viewModel is not null)
        {
            _viewModel.PlayerRequested -= OpenPlayerWindow;
            _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
        }

        // Iterates a copy because each Close fires the Closed handler that removes that window
        // from _players.
        foreach (var wnd in _players.ToList())
        {
            wnd.Close();
        }

        _players.Clear();
    }
}
