using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace EarthModelStudio.Views;

public partial class SettingsView : UserControl
{
    public SettingsView() => InitializeComponent();
}
