/*
 * Backs the settings screen: Refresh copies stored settings into bindable properties, and each
 * user change is written back through the settings service. Memory changes are also applied to the
 * memory budget at once. A _loading flag stops the change handlers from saving while properties
 * are being filled. Each source row wraps one configured model source; toggling a row saves
 * immediately, and removal goes back through the owner.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EarthModelStudio.Models;
using EarthModelStudio.Services;

namespace EarthModelStudio.ViewModels;

public partial class SettingsViewModel : ObservableObject
{
    public string UpdateSourceText => _services.Updates.Remote.DisplayName;

    public string LastCheckText
    {
        get
        {
            var raw = _services.Settings.Current.LastUpdateCheck;
            if (string.IsNullOrWhiteSpace(raw)) return L.I["update.never"];
            // A stored value that does not parse as a timestamp is shown as it is.
            return DateTimeOffset.TryParse(raw, out var t)
                ? t.ToLocalTime().ToString("yyyy-MM-dd HH:mm")
                : raw;
        }
    }

    public string PendingText => !string.IsNullOrWhiteSpace(_services.Settings.Current.PendingLauncherVersion)
        ? _services.Settings.Current.PendingLauncherVersion!
        : L.I["update.none"];

    private readonly AppServices _services;
    /// <summary>
    /// Starts true so the change handlers fired by the constructor's first Refresh save nothing.
    /// </summary>
    private bool _loading = true;

    public ObservableCollection<SettingsSourceViewModel> Sources { get; } = [];
    public ObservableCollection<LanguageOption> Languages { get; } = [];
    public int[] FrameRates { get; } = [24, 30, 60, 90, 120];

    [ObservableProperty] private LanguageOption? _selectedLanguage;
    [ObservableProperty] private int _selectedFps = 120;
    [ObservableProperty] private double _memoryValue = 2048;
    [ObservableProperty] private bool _memoryAuto = true;
    [ObservableProperty] private string _statusMessage = "";
    [ObservableProperty] private bool _autoUpdate = true;

    /// <summary>
    /// Auto mode shows the budget chosen by the memory service; otherwise the slider is rounded, so
    /// 2047.6 shows 2048 MB.
    /// </summary>
    public string MemoryValueText => MemoryAuto
        ? $"{L.I["set.memory.auto"]} ({_services.Memory.BudgetMb} MB)"
        : $"{(int)Math.Round(MemoryValue)} MB";

    public string UsageText => _services.Memory.UsageText;
    public string ModelRoot => _services.Paths.ModelRoot;
    public string DataRoot => _services.Paths.DataRoot;
    public string PlatformText => System.Runtime.InteropServices.RuntimeInformation.OSDescription + "  ·  " + System.Runtime.InteropServices.RuntimeInformation.RuntimeIdentifier;
    public string VersionText => "v1.0.0";
    public string MemoryHint => L.I["set.memory.hint"];

    public SettingsViewModel(AppServices services)
    {
        _services = services;
        L.I.LanguageChanged += OnLanguageChanged;
        Refresh();
        _loading = false;
    }

    public void Refresh()
    {
        // Set while values are read so OnSelectedFpsChanged and the other handlers don't write
        // back what was just loaded.
        _loading = true;
        BuildLanguages();
        var settings = _services.Settings.Current;
        SelectedFps = settings.RenderFps;
        MemoryValue = settings.MemoryMb;
        MemoryAuto = settings.MemoryAuto;
        AutoUpdate = settings.AutoUpdateOnStartup;

        Sources.Clear();
        foreach (var source in settings.Sources)
            Sources.Add(new SettingsSourceViewModel(source, _services, this));
        _loading = false;

        // Computed properties have no backing field, so their changes are raised by hand.
        OnPropertyChanged(nameof(UsageText));
        OnPropertyChanged(nameof(MemoryValueText));
        OnPropertyChanged(nameof(MemoryHint));
        OnPropertyChanged(nameof(ModelRoot));
        OnPropertyChanged(nameof(DataRoot));
        OnPropertyChanged(nameof(UpdateSourceText));
        OnPropertyChanged(nameof(LastCheckText));
        OnPropertyChanged(nameof(PendingText));
    }

    private void BuildLanguages()
    {
        var current = _services.Settings.Current.Language;
        Languages.Clear();
        Languages.Add(new LanguageOption { Code = "auto", Label = L.I["set.language.auto"] });
        foreach (var (code, label) in L.Supported)
            Languages.Add(new LanguageOption { Code = code, Label = label });
        // A stored code not in the list falls back to the auto entry at index 0.
        SelectedLanguage = Languages.FirstOrDefault(l => l.Code == current) ?? Languages[0];
    }

    /// <summary>
    /// Rebuilds the labels in the new language, then Refresh rebuilds them again and reloads
    /// everything, with saving suppressed both times.
    /// </summary>
    private void OnLanguageChanged() { _loading = true; BuildLanguages(); _loading = false; Refresh(); }

    [RelayCommand] private void OpenModelFolder() => Shell.OpenFolder(_services.Paths.ModelRoot);
    [RelayCommand] private void OpenDataFolder() => Shell.OpenFolder(_services.Paths.DataRoot);
    [RelayCommand]
    private void ClearCache()
    {
        // Clearing here means a forced garbage collection and a wait for finalizers before the
        // usage reading is refreshed.
        GC.Collect(); GC.WaitForPendingFinalizers(); _services.Memory.Refresh();
        StatusMessage = L.I["set.cacheCleared"];
        OnPropertyChanged(nameof(UsageText));
    }
    [RelayCommand]
    private void ApplyMemory()
    {
        // Re-applies the slider value; the setting itself was already saved when the slider moved.
        _services.Memory.Apply((int)Math.Round(MemoryValue));
        StatusMessage = L.I["common.applied"];
        OnPropertyChanged(nameof(UsageText));
    }

    internal void RemoveSource(SettingsSourceViewModel source)
    {
        // Built-in sources are kept; the row's CanRemove mirrors this check.
        if (source.Model.BuiltIn) return;
        _services.Settings.Current.Sources.Remove(source.Model);
        // The source is removed from the stored list and saved before the row goes and Notify
        // runs.
        _services.Settings.Save(); Sources.Remove(source); _services.Settings.Notify();
    }

    partial void OnSelectedLanguageChanged(LanguageOption? value)
    {
        if (_loading || value is null) return;
        _services.Settings.Apply(s => s.Language = value.Code);
        L.I.SetLanguage(value.Code);
    }
    /// <summary>
    /// Stored fps is clamped to 12–120, wider than the offered 24–120; for example 150 is stored as
    /// 120.
    /// </summary>
    partial void OnSelectedFpsChanged(int value) { if (!_loading) _services.Settings.Apply(s => s.RenderFps = Math.Clamp(value, 12, 120)); }
    partial void OnMemoryValueChanged(double value)
    {
        if (_loading) return;
        // The slider's double is rounded to whole megabytes, then both saved and applied.
        var mb = (int)Math.Round(value);
        _services.Settings.Apply(s => s.MemoryMb = mb);
        _services.Memory.Apply(mb);
        OnPropertyChanged(nameof(MemoryValueText)); OnPropertyChanged(nameof(UsageText));
    }
    partial void OnMemoryAutoChanged(bool value)
    {
        if (_loading) return;
        _services.Settings.Apply(s => s.MemoryAuto = value);
        // The manual value is passed along with the flag, as Create does at startup.
        _services.Memory.ApplyAuto(value, (int)Math.Round(MemoryValue));
        OnPropertyChanged(nameof(MemoryValueText)); OnPropertyChanged(nameof(UsageText));
    }
    partial void OnAutoUpdateChanged(bool value)
    {
        if (!_loading) _services.Settings.Apply(s => s.AutoUpdateOnStartup = value);
    }
}

public partial class SettingsSourceViewModel : ObservableObject
{
    public ModelSource Model { get; }
    private readonly AppServices _services;
    private readonly SettingsViewModel _owner;

    /// <summary>
    /// Removal is handed to the owner so the row list and the stored settings change together.
    /// </summary>
    public SettingsSourceViewModel(ModelSource model, AppServices services, SettingsViewModel owner)
    {
        Model = model; _services = services; _owner = owner;
        RemoveCommand = new RelayCommand(() => _owner.RemoveSource(this));
    }

    /// <summary>
    /// Falls back to the source id when the name is blank.
    /// </summary>
    public string Name => string.IsNullOrWhiteSpace(Model.Name) ? Model.Id : Model.Name;
    public string UrlText => string.IsNullOrWhiteSpace(Model.Url) ? L.I["dl.noSource"] : Model.Url;
    public bool CanRemove => !Model.BuiltIn;

    public bool Enabled
    {
        get => Model.Enabled;
        set
        {
            // An unchanged value returns early, so it neither saves nor raises a change.
            if (Model.Enabled == value) return;
            Model.Enabled = value;
            // Saves the whole settings file on each toggle but, unlike removal, does not call
            // Notify.
            _services.Settings.Save();
            OnPropertyChanged();
        }
    }

    public System.Windows.Input.ICommand RemoveCommand { get; }
}
