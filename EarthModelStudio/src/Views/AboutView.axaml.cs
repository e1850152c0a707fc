/*
 * Builds a user control whose content comes from its paired XAML markup, loaded at construction.
 */
#pragma warning disable 1591
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace EarthModelStudio.Views;

public partial class AboutView : UserControl
{
    public AboutView() => InitializeComponent();

    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);
}
