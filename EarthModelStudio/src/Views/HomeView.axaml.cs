/*
 * Avalonia user control whose constructor only loads the layout defined in its markup.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using EarthModelStudio.ViewModels;

namespace EarthModelStudio.Views;

public partial class HomeView : UserControl
{
    public HomeView() { InitializeComponent(); }
}
