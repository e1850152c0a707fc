using System;
using Avalonia.Data;
using Avalonia.Markup.Xaml;

namespace EarthModelStudio.Services;

/// <summary>
/// XAML 标记扩展。用法：
///   &lt;TextBlock Text="{loc:Loc installButton}"/&gt;
///   &lt;Button ToolTip.Tip="{loc:Loc openAppHint}"/&gt;
/// 绑定到 LocalizedString.Value，语言切换由 LocalizedString 的通知驱动。
/// </summary>
public sealed class LocExtension : MarkupExtension
{
    public string Key { get; set; } = "";

    public LocExtension()
    {
    }

    public LocExtension(string key)
    {
        Key = key;
    }

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        return new Binding(nameof(LocalizedString.Value), BindingMode.Default)
        {
            Source = L.I.For(Key)
        };
    }
}
