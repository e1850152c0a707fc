/*
 * Builds a fixed 560 by 340 dialog showing a title and a wrapping message on a rounded dark panel,
 * with one button that closes it. The window itself is transparent, so only the rounded panel is
 * painted.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
namespace EarthModelStudio.Views;

/// <summary>
/// Minimal error window.
/// </summary>
public sealed class ModelErrorWindow : Window
{
    public ModelErrorWindow(string title, string message)
    {
        Title = title;
        Width = 560;
        Height = 340;
        Background = Brushes.Transparent;
        // Transparency is asked for so that the area outside the panel's rounded corners is not
        // filled in.
        TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var okButton = new Button { Content = "确定", HorizontalAlignment = HorizontalAlignment.Right, Padding = new Avalonia.Thickness(18, 6) };
        // App's onDark style keeps the button readable on the dark panel.
        okButton.Classes.Add("onDark");
        // Close is called with no result, so the dialog hands no value back to its caller.
        okButton.Click += (_, _) => Close();

        var panel = new StackPanel { Margin = new Avalonia.Thickness(24), Spacing = 14 };
        // The order here sets the stacking from top to bottom: heading, then message, then the
        // right-aligned button.
        foreach (Control child in new Control[]
        {
            new TextBlock { Text = title, Foreground = new SolidColorBrush(Color.Parse("#F2F6FF")), FontSize = 16, FontWeight = Avalonia.Media.FontWeight.SemiBold },
            new TextBlock { Text = message, Foreground = new SolidColorBrush(Color.Parse("#8CA0C4")), FontSize = 12, TextWrapping = Avalonia.Media.TextWrapping.Wrap },
            okButton
        })
        {
            panel.Children.Add(child);
        }

        // This Border supplies the only visible fill and the 12-pixel rounded corners over the
        // transparent window.
        Content = new Border { CornerRadius = new Avalonia.CornerRadius(12), Background = new SolidColorBrush(Color.Parse("#0B1226")), Child = panel };
    }
}
