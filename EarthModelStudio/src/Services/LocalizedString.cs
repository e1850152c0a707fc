/*
 * A subscribable UI string: Value always reads Key from the current L table, and Refresh, called
 * by L after a language load, tells bindings to re-read it.
 */
using System.ComponentModel;

namespace EarthModelStudio.Services;

/// <summary>
/// 可订阅的本地化字符串：绑定到界面的 Text/ToolTip，语言切换时自动刷新。
/// Key 不存在时显示 Key 本身，方便发现漏翻的地方。
/// </summary>
public sealed class LocalizedString : INotifyPropertyChanged
{
    public string Key { get; }

    public LocalizedString(string key)
    {
        Key = key;
    }

    public string Value => L.I[Key];

    public event PropertyChangedEventHandler? PropertyChanged;

    internal void Refresh()
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Value)));
    }
}
