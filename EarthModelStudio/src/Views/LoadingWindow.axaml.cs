/*
 * Builds a small borderless progress window in code, showing a model name, a progress bar, a stage
 * message and a percentage. The bar stays indeterminate until the first Report call. Report can be
 * called from any thread: it moves itself onto the UI thread, clamps the value to 0–1, switches
 * the bar to determinate and lets a transition animate the change.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using System;

namespace EarthModelStudio.Views;

/// <summary>
/// 进度窗口：在模型主入口执行期间播报阶段。
/// </summary>
public sealed class LoadingWindow : Window
{
    private readonly ProgressBar _bar;
    private readonly TextBlock _stage;
    private readonly TextBlock _percent;

    public LoadingWindow(string modelName)
    {
        Title = modelName;
        Width = 460;
        Height = 172;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.Parse("#0B1226"));
        SystemDecorations = SystemDecorations.BorderOnly;

        var title = new TextBlock
        {
            Text = modelName,
            Foreground = new SolidColorBrush(Color.Parse("#F2F6FF")),
            FontSize = 15,
            FontWeight = FontWeight.SemiBold,
        };
        _stage = new TextBlock
        {
            Text = "正在准备模型…",
            Foreground = new SolidColorBrush(Color.Parse("#8CA0C4")),
            FontSize = 12,
        };
        // Maximum is 1, so the clamped fraction from Report maps directly onto the bar.
        _bar = new ProgressBar
        {
            Minimum = 0,
            Maximum = 1,
            Value = 0,
            Height = 6,
            IsIndeterminate = true,
            CornerRadius = new CornerRadius(3),
            Foreground = new SolidColorBrush(Color.Parse("#3B7BFF")),
            Background = new SolidColorBrush(Color.Parse("#1B2740")),
        };
        // Eases each change of Value over 240 ms instead of letting the bar jump.
        _bar.Transitions = new Transitions
        {
            new DoubleTransition
            {
                Property = ProgressBar.ValueProperty,
                Duration = TimeSpan.FromMilliseconds(240),
                Easing = new CubicEaseOut(),
            },
        };
        _percent = new TextBlock
        {
            Text = "",
            Foreground = new SolidColorBrush(Color.Parse("#6E86AD")),
            FontSize = 11,
            HorizontalAlignment = HorizontalAlignment.Right,
        };

        Content = new StackPanel
        {
            Margin = new Avalonia.Thickness(22, 20),
            Spacing = 12,
            Children = { title, _bar, _stage, _percent },
        };
    }

    /// <summary>更新进度（value 0-1）与阶段文案。线程安全，自动切到 UI 线程。</summary>
    public void Report(double value, string message)
    {
        // Off the UI thread the call is queued with Post and returns at once, so the caller does
        // not wait for the update.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => Report(value, message));
            return;
        }

        // Example: 1.3 becomes 1 and shows "100%"; 0.456 shows "46%", since the "0" format rounds
        // to whole numbers.
        var clamped = Math.Clamp(value, 0, 1);
        _bar.IsIndeterminate = false;
        _bar.Value = clamped;
        _percent.Text = $"{clamped * 100:0}%";
        // A null, empty or whitespace message keeps the previous stage text, so callers can update
        // only the value.
        if (!string.IsNullOrWhiteSpace(message))
        {
            _stage.Text = message;
        }
    }
}
