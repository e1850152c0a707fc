/*
 * Holds the process-wide localisation table and current language, reached through the shared
 * instance I. Initialize or SetLanguage resolves a preference to zh-CN or en. LoadLanguage then
 * reads JSON tables from application assets, fills missing keys from the Chinese table and swaps
 * in the new map. After that it notifies XAML bindings through PropertyChanged, every live
 * LocalizedString created by For, and code listeners on LanguageChanged. The indexer, F and
 * LocalizedString.Value all read the same current map, and Pick applies a similar fallback order
 * to dictionaries that come with downloaded data.
 */
using System.ComponentModel;
using System.Globalization;
using System.Text.Json;
using Avalonia.Platform;

namespace EarthModelStudio.Services;

/// <summary>
/// 全局多语言服务（单例绑定源）。用法：
///   XAML:  &lt;TextBlock Text="{loc:Loc installButton}"/&gt;
///   代码:  L.I["quit"]   /   L.I.F("exitConfirm", packages)）
///
/// 设计要点：
/// - key→文本表随语言切换整体替换；切换只刷新已订阅的字符串，绝不重建界面，
///   所以不会丢掉当前浏览的模型/下载状态。
/// - 订阅用 LocalizedString（WeakReference），模型 UI 持有它也不会内存泄漏。
/// - 当前语言缺某个 key 时用中文补；仍取不到时显示 key 本身。
/// </summary>
public sealed class L : INotifyPropertyChanged
{
    private static readonly L _instance = new();
    public static L I => _instance;

    /// <summary>支持的语言：(代码, 显示名)。</summary>
    public static readonly (string Code, string Name)[] Supported =
    {
        ("zh-CN", "简体中文"),
        ("en", "English")
    };

    /// <summary>
    /// Replaced as a whole by LoadLanguage rather than edited in place, so readers always see one
    /// complete table.
    /// </summary>
    private Dictionary<string, string> _map = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Weak references, so registering through For does not keep a LocalizedString alive; dead
    /// entries are pruned on each effective language change.
    /// </summary>
    private readonly List<WeakReference<LocalizedString>> _watchers = new();

    public string Language { get; private set; } = "zh-CN";

    /// <summary>任一文本变化都通知 Item[] / Language（窗口标题等需要重算）。</summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>供代码侧（如托盘菜单）订阅语言切换。</summary>
    public event Action? LanguageChanged;

    /// <summary>启动：preference 为 "auto" 或具体语言码；立即生效。</summary>
    public void Initialize(string preference)
    {
        var lang = Resolve(preference);
        // force makes the first load raise notifications even when the resolved code equals the
        // default "zh-CN".
        LoadLanguage(lang, force: true);
    }

    /// <summary>把偏好（auto = 跟随系统）解析成 zh-CN/en。</summary>
    public static string Resolve(string? pref)
    {
        // Null, blank or "auto" follows the OS UI culture: a two-letter name of "zh" gives zh-CN,
        // and any other culture gives en.
        if (string.IsNullOrWhiteSpace(pref) ||
            pref.Equals("auto", StringComparison.OrdinalIgnoreCase))
        {
            var sys = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            return sys.Equals("zh", StringComparison.OrdinalIgnoreCase) ? "zh-CN" : "en";
        }
        // Any explicit value starting with "en" (e.g. "en-GB") maps to en; every other string,
        // including "fr", maps to zh-CN.
        return pref.StartsWith("en", StringComparison.OrdinalIgnoreCase) ? "en" : "zh-CN";
    }

    /// <summary>切换语言；已绑定的界面字符串立刻刷新，不重建窗口。</summary>
    public void SetLanguage(string code)
    {
        code = Resolve(code);
        // Compared after Resolve, so asking for "en-US" while English is active does nothing.
        if (code == Language)
            return;
        LoadLanguage(code, force: false);
    }

    private void LoadLanguage(string code, bool force)
    {
        // 当前语言表优先，读不到整表时用英文表；缺失项用中文补
        var map = ReadTable(code) ?? ReadTable("en") ?? new Dictionary<string, string>();
        // For en, keys missing from en.json are filled from zh-CN.json; TryAdd never overwrites
        // text already in the table.
        if (code != "zh-CN")
        {
            foreach (var kv in ReadTable("zh-CN") ?? new Dictionary<string, string>())
                map.TryAdd(kv.Key, kv.Value);
        }
        _map = map;
        // Must be computed before Language is overwritten on the next line.
        var changed = force || code != Language;
        Language = code;
        if (!changed)
            return;
        // "Item[]" makes indexer bindings such as L.I[key] re-read every key at once.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Language)));
        // 整窗刷新 + 刷新各订阅方（过期订阅丢弃，避免泄漏与无谓刷新）
        _watchers.RemoveAll(w => !w.TryGetTarget(out _));
        foreach (var w in _watchers)
            if (w.TryGetTarget(out var s)) s.Refresh();
        LanguageChanged?.Invoke();
    }

    /// <summary>读语言资源；不存在返回 null。</summary>
    private static Dictionary<string, string>? ReadTable(string code)
    {
        try
        {
            var uri = new Uri($"avares://EarthModelStudio/Assets/i18n/{code}.json");
            using var s = AssetLoader.Open(uri);
            using var r = new StreamReader(s);
            // Comments and trailing commas in the JSON are tolerated; a missing asset or bad JSON
            // lands in the catch and yields null, so LoadLanguage falls back to another table.
            return JsonSerializer.Deserialize<Dictionary<string, string>>(
                r.ReadToEnd(),
                new JsonSerializerOptions { ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
        }
        catch
        {
            return null;
        }
    }

    /// <summary>按 key 取文案；缺失时返回 key 本身（便于发现漏翻）。</summary>
    public string this[string key] =>
        string.IsNullOrEmpty(key) ? "" : _map.TryGetValue(key, out var v) ? v : key;

    /// <summary>带格式化文案，如 L.I.F("downloading", "App1", "App2")。</summary>
    public string F(string key, params object[] args)
    {
        // Comes from the indexer, so a missing key yields the key itself as the template.
        var template = this[key];
        try
        {
            return string.Format(template, args);
        }
        catch (FormatException)
        {
            // Placeholders the arguments cannot satisfy, e.g. "{1}" with one argument, throw
            // FormatException, and the unformatted text is shown instead.
            return template;
        }
    }

    /// <summary>XAML/代码绑定用：帮你订阅当前选中语言的某条文本。</summary>
    public LocalizedString For(string key)
    {
        // Each call creates a new instance and watcher entry, even for a key already requested.
        var s = new LocalizedString(key);
        _watchers.Add(new WeakReference<LocalizedString>(s));
        return s;
    }

    /// <summary>
    /// 按当前语言取下载源提供的文案字典：当前语言 -> 英文 -> 中文 -> 任意一个非空值；
    /// 都取不到时返回 fallback（通常是内置名称）。
    /// </summary>
    public string Pick(Dictionary<string, string>? dict, string fallback)
    {
        if (dict == null || dict.Count == 0)
            return fallback;
        // Example: with Language en and {zh-CN:"地球", en:" "}, the blank en value is skipped, the
        // en step below is skipped because Language is en, and "地球" is returned.
        if (dict.TryGetValue(Language, out var v) && !string.IsNullOrWhiteSpace(v))
            return v;
        if (Language != "en" && dict.TryGetValue("en", out var en) && !string.IsNullOrWhiteSpace(en))
            return en;
        if (dict.TryGetValue("zh-CN", out var zh) && !string.IsNullOrWhiteSpace(zh))
            return zh;
        // Last resort: the first non-blank value in the dictionary's enumeration order.
        foreach (var kv in dict)
            if (!string.IsNullOrWhiteSpace(kv.Value))
                return kv.Value;
        return fallback;
    }
}
