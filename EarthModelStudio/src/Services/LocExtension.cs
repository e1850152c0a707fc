using System;
using System.Runtime.CompilerServices;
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

    /// <summary>
    /// Avalonia holds a binding's source weakly, and L watches it weakly too: each target keeps its
    /// strings alive for as long as it lives itself.
    /// </summary>
    private static readonly ConditionalWeakTable<object, List<LocalizedString>> Holders = new();

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        var source = L.I.For(Key);
        if (serviceProvider.GetService(typeof(IProvideValueTarget)) is IProvideValueTarget { TargetObject: { } target })
            Holders.GetOrCreateValue(target).Add(source);
        return new Binding(nameof(LocalizedString.Value), BindingMode.Default)
        {
            Source = source
        };
    }
}
