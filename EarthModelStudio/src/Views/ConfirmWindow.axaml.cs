/*
 * A confirmation dialog that loads its layout from markup, wraps it in a rounded bordered panel on
 * a transparent window, fills in the message and any given title or button labels, then closes
 * with true on confirm or false on cancel, which the caller receives as the dialog result.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace EarthModelStudio.Views;

public partial class ConfirmWindow : Window
{
    public ConfirmWindow()
        : this(string.Empty)
    {
    }

    public ConfirmWindow(string message)
        : this(null, message, null, null)
    {
    }

    public ConfirmWindow(string? title, string message, string? confirmText, string? cancelText)
    {
        AvaloniaXamlLoader.Load(this);

        // The window itself is transparent, so only the rounded border drawn below is visible.
        TransparencyLevelHint = new WindowTransparencyLevel[] { WindowTransparencyLevel.Transparent };
        Background = Brushes.Transparent;

        if (Content is Control content)
        {
            // Detach the loaded content first, because a control can have only one parent and
            // assigning it as the border's child would otherwise fail.
            Content = null;

            Content = new Border
            {
                CornerRadius = new CornerRadius(14),
                BorderBrush = this.FindResource("Line") as IBrush ?? Brushes.Gray,
                BorderThickness = new Thickness(1),
                Background = this.FindResource("Surface") as IBrush ?? Brushes.White,
                ClipToBounds = true,
                Child = content,
            };
        }

        var msg = this.FindControl<TextBlock>("MessageText");
        if (msg is not null) msg.Text = message;

        // A null or blank title, confirm label or cancel label leaves the text set in markup.
        if (!string.IsNullOrWhiteSpace(title))
        {
            var t = this.FindControl<TextBlock>("TitleText");
            if (t is not null) t.Text = title;
        }

        if (!string.IsNullOrWhiteSpace(confirmText))
        {
            var btn = this.FindControl<Button>("ConfirmButton");
            if (btn is not null) btn.Content = confirmText;
        }

        if (!string.IsNullOrWhiteSpace(cancelText))
        {
            var btn = this.FindControl<Button>("CancelButton");
            if (btn is not null) btn.Content = cancelText;
        }
    }

    private void OnCancel(object? sender, RoutedEventArgs e) => Close(false);
    private void OnConfirm(object? sender, RoutedEventArgs e) => Close(true);
}
