/*
 * Avalonia user control whose constructor only loads its markup-defined layout.
 */
using Avalonia.Controls;
using EarthModelStudio.Views;

namespace EarthModelStudio.Views;

public partial class DownloadView : UserControl
{
    public DownloadView()
    {
        // Without this call the control has no child content.
        InitializeComponent();
    }
}
