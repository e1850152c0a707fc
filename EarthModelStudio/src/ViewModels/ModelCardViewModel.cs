/*
 * Presents one scanned local model package as a home-screen card. The constructor creates the
 * commands once. Launch and delete route back to the owning HomeViewModel with this card, while
 * open-folder goes straight to the package directory. Text properties are computed from the
 * package on every read, so RefreshLanguage only raises change notifications. The cover image
 * loads lazily.
 */
using System;
using System.Windows.Input;

using Avalonia.Media.Imaging;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using EarthModelStudio.Models;
using EarthModelStudio.Services;

namespace EarthModelStudio.ViewModels;

/// <summary>首页模型卡的视图模型。</summary>
public partial class ModelCardViewModel : ObservableObject
{
    private readonly AppServices _services;
    private Bitmap? _preview;

    public ModelPackage Package { get; }

    public ModelCardViewModel(ModelPackage package, AppServices services, HomeViewModel home)
    {
        Package = package;
        _services = services;
        LaunchCommand = new RelayCommand(() => home.LaunchModel(this));
        DeleteCommand = new AsyncRelayCommand(() => home.DeleteAsync(this));
        OpenFolderCommand = new RelayCommand(() => Shell.OpenFolder(package.Directory));
    }

    public string Name        => Package.LocalizedName;
    public string Description => Package.LocalizedDescription;
    public string VersionText => "v" + Package.Manifest.Version;
    public string SizeText    => ModelScanner.HumanSize(Package.SizeBytes);
    public string MetaText    => VersionText + "  ·  " + SizeText;
    /// <summary>
    /// A null tag list yields an empty string, which makes HasTags false.
    /// </summary>
    public string TagsText    => string.Join("  ·  ", Package.Manifest.Tags ?? new System.Collections.Generic.List<string>());
    public bool HasTags       => !string.IsNullOrWhiteSpace(TagsText);
    /// <summary>
    /// A whitespace-only author is shown as empty.
    /// </summary>
    public string AuthorText  => string.IsNullOrWhiteSpace(Package.Manifest.Author) ? "" : Package.Manifest.Author;

    /// <summary>封面图；首次用到时才从磁盘加载，没有则为 null。</summary>
    public Bitmap? Preview
    {
        get
        {
            // Only a successful load is cached. If the file is missing or loading failed, _preview
            // stays null and the next read tries the disk again.
            if (_preview is not null) return _preview;
            try
            {
                if (System.IO.File.Exists(Package.PreviewPath))
                    _preview = new Bitmap(Package.PreviewPath);
            }
            catch (Exception ex)
            {
                // The error is logged and swallowed, so a bad image shows as no cover rather than
                // an exception.
                Console.Error.WriteLine("读取模型封面失败 " + Package.Id + ": " + ex.Message);
            }
            return _preview;
        }
    }

    /// <summary>
    /// Reading this goes through Preview, so it can trigger the disk load.
    /// </summary>
    public bool HasPreview => Preview is not null;

    public ICommand LaunchCommand { get; }
    public ICommand DeleteCommand { get; }
    public ICommand OpenFolderCommand { get; }

    /// <summary>
    /// VersionText and SizeText are covered by raising MetaText. HasTags and AuthorText are not
    /// raised.
    /// </summary>
    public void RefreshLanguage()
    {
        OnPropertyChanged(nameof(Name));
        OnPropertyChanged(nameof(Description));
        OnPropertyChanged(nameof(MetaText));
        OnPropertyChanged(nameof(TagsText));
    }
}
