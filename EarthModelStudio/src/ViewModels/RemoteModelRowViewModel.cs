/*
 * Shows one model offered by a remote source as a row in the download list. The caller supplies
 * the download command and whether the model is already installed. Installed selects the button
 * label between download and reinstall. RowHeight and RowOpacity are observable and start at 92
 * and 1.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;

using CommunityToolkit.Mvvm.ComponentModel;

using EarthModelStudio.Models;
using EarthModelStudio.Services;

namespace EarthModelStudio.ViewModels;

/// <summary>单个远程模型的列表行。</summary>
public partial class RemoteModelRowViewModel : ObservableObject
{
    /// <summary>
    /// The same downloadCommand instance is kept as given, so the caller decides what it does with
    /// each row.
    /// </summary>
    public RemoteModelRowViewModel(RemoteModel model, SourceItemViewModel source, bool installed, ICommand downloadCommand)
    {
        Model          = model;
        Source         = source;
        Installed      = installed;
        DownloadCommand = downloadCommand;
    }

    public RemoteModel Model { get; }
    public SourceItemViewModel Source { get; }

    [ObservableProperty] private bool _installed;

    [ObservableProperty] private double _rowHeight = 92;
    [ObservableProperty] private double _rowOpacity = 1;

    public string Name        => Model.LocalizedName;
    public string Description => Model.LocalizedDescription;
    public string VersionText => "v" + Model.Manifest.Version;
    public string SizeText    => ModelScanner.HumanSize(Model.SizeBytes);
    public string MetaText    => VersionText + "  ·  " + SizeText;
    public string TagsText    => string.Join("  ·  ", Model.Manifest.Tags ?? new List<string>());
    public bool HasTags       => !string.IsNullOrWhiteSpace(TagsText);

    /// <summary>
    /// This has no backing field, so both RefreshLanguage and OnInstalledChanged must raise it by
    /// hand.
    /// </summary>
    public string ButtonText => Installed ? L.I["dl.reinstall"] : L.I["dl.download"];

    public ICommand DownloadCommand { get; }

    public void RefreshLanguage()
    {
        OnPropertyChanged(nameof(Name));
        OnPropertyChanged(nameof(Description));
        OnPropertyChanged(nameof(MetaText));
        OnPropertyChanged(nameof(TagsText));
        OnPropertyChanged(nameof(ButtonText));
    }

    /// <summary>
    /// Generated hook that runs after Installed changes. It keeps the button label in step with the
    /// installed state.
    /// </summary>
    partial void OnInstalledChanged(bool value)
    {
        OnPropertyChanged(nameof(ButtonText));
    }
}
