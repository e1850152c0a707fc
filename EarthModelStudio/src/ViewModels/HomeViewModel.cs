/*
 * Builds the home screen's list of local model cards from the model service's scan and keeps it
 * current. The constructor subscribes Refresh to the service's Changed event and RefreshLanguage
 * to language changes, then fills the list once. Refresh rebuilds every card and re-raises the
 * computed text properties. Each card's commands call back into LaunchModel and DeleteAsync, which
 * hand playing and confirmation to the main view model.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

using Avalonia.Media;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using EarthModelStudio.Services;

namespace EarthModelStudio.ViewModels;

/// <summary>首页：启动按钮与本地模型列表。</summary>
public partial class HomeViewModel : ObservableObject
{
    private readonly AppServices _services;
    private readonly MainViewModel _main;

    public ObservableCollection<ModelCardViewModel> Models { get; } = new();

    [ObservableProperty] private ModelCardViewModel? _selected;
    [ObservableProperty] private bool _isEmpty;

    public string CountText       => L.I.F("home.count", Models.Count);
    /// <summary>
    /// Counts only sources that are enabled and have a non-blank URL. It has no backing field, so
    /// RefreshLanguage must raise it by hand.
    /// </summary>
    public string SourceCountText => _services.Settings.Current.Sources.Count(s => s.Enabled && !string.IsNullOrWhiteSpace(s.Url)).ToString();
    public string MemoryText      => $"{_services.Memory.BudgetMb} MB";
    public string SelectedHint    => Selected is null ? L.I["home.recent"] : L.I["home.launchHint"];

    public HomeViewModel(AppServices services, MainViewModel main)
    {
        _services = services;
        _main = main;
        _services.Models.Changed += Refresh;
        L.I.LanguageChanged += RefreshLanguage;
        Refresh();
    }

    public void Refresh()
    {
        // The old cards are thrown away below, so the selection is carried over by package id
        // rather than by object.
        var keepId = Selected?.Package.Id;
        Models.Clear();
        foreach (var package in _services.Models.Scan())
            Models.Add(new ModelCardViewModel(package, _services, this));
        // If the kept id still scans, its new card is reselected. Otherwise the first card is
        // chosen, or null when the scan is empty, which also switches SelectedHint.
        Selected = Models.FirstOrDefault(m => m.Package.Id == keepId) ?? Models.FirstOrDefault();
        IsEmpty = Models.Count == 0;
        RefreshLanguage();
    }

    private void RefreshLanguage()
    {
        OnPropertyChanged(nameof(CountText));
        OnPropertyChanged(nameof(SourceCountText));
        OnPropertyChanged(nameof(MemoryText));
        OnPropertyChanged(nameof(SelectedHint));
        foreach (var m in Models) m.RefreshLanguage();
    }

    public void LaunchModel(ModelCardViewModel card)
    {
        // Set before playing so that a later Refresh keeps this card selected.
        Selected = card;
        _main.PlayModel(card.Package);
    }

    public async Task DeleteAsync(ModelCardViewModel card)
    {
        // Nothing is deleted when the user declines the confirmation.
        if (!await _main.ConfirmAsync(L.I.F("home.deleteConfirm", card.Name))) return;
        _services.Models.Delete(card.Package.Id);
        _services.Models.NotifyChanged();
        Refresh();
    }

    [RelayCommand] private void Launch()
    {
        // Falls back to the first card when nothing is selected, and does nothing when the list is
        // empty.
        var card = Selected ?? Models.FirstOrDefault();
        if (card is not null) _main.PlayModel(card.Package);
    }

    [RelayCommand] private void OpenDownload() => _main.GoDownload();
    [RelayCommand] private void OpenSettings() => _main.GoSettings();
    [RelayCommand] private void OpenFolder() => Shell.OpenFolder(_services.Paths.ModelRoot);
}
