/*
 * Builds a small, fixed-size, borderless update window in code rather than markup. It stacks a
 * title, a thin progress bar, a stage line, a percentage and a detail line inside a rounded dark
 * border. Report is the only way to change what it shows, and it can be called from any thread
 * because it re-posts itself to the UI thread. Progress is given as a fraction from 0 to 1.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace EarthModelStudio.Views;

/// <summary>
/// 更新期间的专用极简窗口：单条细进度条 + 阶段中文 + 百分比。
/// </summary>
public sealed class UpdaterWindow : Window
{
    private readonly ProgressBar _bar;
    private readonly TextBlock _stage;
    private readonly TextBlock _detail;
    private readonly TextBlock _percent;

    public UpdaterWindow(string title)
    {
        Title = title;
        Width = 460;
        Height = 210;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = Brushes.Transparent;
        // A transparent window surface lets the rounded Border set as Content define the visible
        // shape, so no rectangular corners show behind it.
        TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };
        // With no system decorations, there is no native title bar, border or close button, so the
        // title is drawn by the header TextBlock instead.
        SystemDecorations = SystemDecorations.None;

        var header = new TextBlock
        {
            Text = title,
            Foreground = new SolidColorBrush(Color.Parse("#F2F6FF")),
            FontSize = 15,
            FontWeight = FontWeight.SemiBold,
        };

        _stage = new TextBlock
        {
            Text = "正在准备…",
            Foreground = new SolidColorBrush(Color.Parse("#8CA0C4")),
            FontSize = 12,
        };

        // The 0–1 range matches the fraction that Report receives, so Value is set directly
        // without scaling.
        _bar = new ProgressBar
        {
            Minimum = 0,
            Maximum = 1,
            Value = 0,
            Height = 6,
            CornerRadius = new CornerRadius(3),
            Foreground = new SolidColorBrush(Color.Parse("#3B7BFF")),
            Background = new SolidColorBrush(Color.Parse("#1B2740")),
        };

        _percent = new TextBlock
        {
            Text = "0%",
            Foreground = new SolidColorBrush(Color.Parse("#6E86AD")),
            FontSize = 11,
            HorizontalAlignment = HorizontalAlignment.Right,
        };

        _detail = new TextBlock
        {
            Text = "",
            Foreground = new SolidColorBrush(Color.Parse("#4F6382")),
            FontSize = 10.5,
        };

        var layout = new StackPanel
        {
            Margin = new Thickness(24, 22),
            Spacing = 12,
            Children =
            {
                header,
                _bar,
                _stage,
                _percent,
                _detail,
            },
        };

        // ClipToBounds keeps the children inside the 16-pixel rounded corners.
        Content = new Border
        {
            CornerRadius = new CornerRadius(16),
            ClipToBounds = true,
            Background = new SolidColorBrush(Color.Parse("#0B1226")),
            BorderBrush = new SolidColorBrush(Color.Parse("#223252")),
            BorderThickness = new Thickness(1),
            Child = layout,
        };
    }

    /// <summary>从任意线程推进度：自动切到 UI 线程。</summary>
    public void Report(double value, string stage, string? detail = null)
    {
        // When called off the UI thread, the same call is queued on the UI thread and this method
        // returns at once, so the caller does not wait for the screen to update.
        if (!Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(
                () => Report(value, stage, detail));
            return;
        }

        // Out-of-range input is pinned: 1.2 shows a full bar and "100%", and 0.456 shows "46%"
        // because the "0" format rounds.
        var clamped = Math.Clamp(value, 0, 1);
        _bar.Value = clamped;
        _percent.Text = $"{clamped * 100:0}%";
        // A blank stage or detail keeps the previous text, so callers can advance only the
        // percentage. For the same reason, Report cannot clear the detail back to empty.
        if (!string.IsNullOrWhiteSpace(stage))
        {
            _stage.Text = stage;
        }
        if (!string.IsNullOrWhiteSpace(detail))
        {
            _detail.Text = detail;
        }
    }
}
