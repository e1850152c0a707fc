/*
 * Hosts a loaded model's view in a borderless, transparent window. Its rounded frame and
 * hand-built title bar are colored from the package's chrome settings, and blank or unparsable
 * values fall back to built-in colors. The constructor builds the title bar through
 * MakeTitleBarButton, which records each button, badge and glyph in lists that ApplyChromeScale
 * later resizes in proportion to the window width. Window-state changes flow into
 * UpdateMaximizeVisual to swap the maximize glyph and tooltip, and OnKeyDown handles Escape and
 * F11. ShowHelp reads optional per-language notes from help.json into a separate owned window, and
 * OnClosed detaches and disposes the model when the window closes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using EarthModelStudio.Models;
using EarthModelStudio.Services;

namespace EarthModelStudio.Views;

public sealed class PlayerWindow : Window
{
    /// <summary>
    /// Nullable because OnClosed disposes the model and clears this reference, so a later call
    /// finds nothing to dispose.
    /// </summary>
    private LoadedModel? _model;
    private Button? _maximizeButton;
    private Border? _frame;
    private TextBlock? _titleText;
    private Border? _titleBar;
    /// <summary>
    /// Buttons registered here are resized on each ApplyChromeScale pass; the glyph and badge lists
    /// below are filled in the same MakeTitleBarButton call.
    /// </summary>
    private readonly List<Button> _titleButtons = new();
    private readonly List<Avalonia.Controls.Shapes.Path> _titleGlyphs = new();
    /// <summary>
    /// The maximize button's path shape; UpdateMaximizeVisual replaces its geometry with one of the
    /// two path strings below.
    /// </summary>
    private Avalonia.Controls.Shapes.Path? _maximizeGlyph;
    private readonly List<Avalonia.Controls.Shapes.Ellipse> _titleBadges = new();
    /// <summary>
    /// Geometry strings are set in the constructor and are read only by UpdateMaximizeVisual after
    /// a window-state change.
    /// </summary>
    private string _maximizeGlyphPath = "";
    private string _restoreGlyphPath = "";
    private Button? _helpButton;

    // The minimum window (1000x680) is tuned for regular 100% displays. On high-DPI screens the
    // fixed logical pixels leave the title bar under-sized unless the chrome scales with the
    // window. Base sizes below correspond to a 1240-wide window → ApplyChromeScale scales the
    // title bar, window buttons, help-button font/pills, and title text by window width
    // (clamped 85%–190%).
    private const double BaseWidth = 1240;
    private const double BaseTitleBarHeight = 34;
    private const double BaseButtonWidth = 38;
    private const double BaseButtonHeight = 28;
    private const double BaseTitleFont = 11.5;
    private const double BaseHelpFont = 11.5;

    /// <summary>
    /// Builds all the chrome before the window is shown. The model's view is placed into the dock
    /// panel as it is, and OnClosed disposes the model when this window closes.
    /// </summary>
    public PlayerWindow(ModelPackage package, LoadedModel model)
    {
        _model = model;
        Title = package.LocalizedName;
        Width = BaseWidth;
        Height = 820;
        MinWidth = 1000;
        MinHeight = 680;
        // A transparent background, no system decorations and the clipped rounded frame below
        // together give the window a visible shape of a 16-pixel rounded border instead of a plain
        // rectangle.
        Background = Brushes.Transparent;
        TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SystemDecorations = SystemDecorations.None;

        // Each of the five colors comes from the manifest's chrome block when present and
        // parseable; a null block, a blank value or a malformed one falls back to the hex default
        // beside it.
        var chrome = package.Manifest.Chrome;
        var barBg = ParseColor(chrome?.TitleBar, "#0C1828");
        var barBorder = ParseColor(chrome?.TitleBorder, "#1B2740");
        var barText = ParseColor(chrome?.TitleText, "#EAF2FF");
        var btnText = ParseColor(chrome?.Button, "#9FB4D4");
        var frameBg = ParseColor(chrome?.Frame, "#0A1524");

        _titleText = new TextBlock
        {
            Text = package.LocalizedName,
            Foreground = new SolidColorBrush(barText),
            FontSize = BaseTitleFont,
            Margin = new Thickness(14, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            [Grid.ColumnProperty] = 0
        };

        // The label text is picked once at construction, so a later language change does not
        // relabel this button.
        var helpButton = new Button
        {
            Content = IsEnglish() ? "How to use?" : "如何使用?",
            Height = 26,
            Padding = new Thickness(12, 0),
            Background = Brushes.Transparent,
            Foreground = new SolidColorBrush(btnText),
            BorderThickness = new Thickness(0),
            FontSize = BaseHelpFont,
            CornerRadius = new CornerRadius(7),
            Margin = new Thickness(0, 0, 6, 0),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand),
            [Grid.ColumnProperty] = 1
        };
        // The resolved chrome colors are passed on so the help window matches this window's theme.
        helpButton.Click += (_, _) => ShowHelp(package, barBg, barBorder, barText, btnText, frameBg);

        // Custom glyph buttons: minimize, maximize/restore toggle (glyph swapped in
        // UpdateMaximizeVisual), and themed-red close.
        var (minimizeButton, _, _) = MakeTitleBarButton(
            2, "M1.5,5 L8.5,5",
            Color.Parse("#FFD166"), Color.Parse("#7A4E00"), Color.Parse("#FFE08A"), barBg);
        // The third tuple element is kept as the glyph whose geometry toggles between the maximize
        // and restore shapes.
        var (maxButton, _, maximizeGlyph) = MakeTitleBarButton(
            3, "M2.2,2.2 L7.8,2.2 L7.8,7.8 L2.2,7.8 Z",
            Color.Parse("#6EE7A7"), Color.Parse("#0B5B33"), Color.Parse("#8DF0BC"), barBg);
        var (closeButton, _, _) = MakeTitleBarButton(
            4, "M2,2 L8,8 M8,2 L2,8",
            Color.Parse("#FF7B7B"), Color.Parse("#7A1F1F"), Color.Parse("#FF9B9B"), barBg);
        minimizeButton.Click += (_, _) => WindowState = WindowState.Minimized;
        maxButton.Click += (_, _) => ToggleMaximize();
        closeButton.Click += (_, _) => Close();
        _maximizeGlyph = maximizeGlyph;
        // The restore shape is two offset squares. The maximize string repeats the one passed to
        // MakeTitleBarButton, so switching back reproduces the original icon.
        _restoreGlyphPath = "M2.6,3.6 L7.4,3.6 L7.4,8.4 L2.6,8.4 Z M2.6,3.6 L2.6,1.6 L7.4,1.6 L7.4,6.4";
        _maximizeGlyphPath = "M2.2,2.2 L7.8,2.2 L7.8,7.8 L2.2,7.8 Z";

        var titleBar = new Border
        {
            Height = BaseTitleBarHeight,
            Background = new SolidColorBrush(barBg),
            BorderBrush = new SolidColorBrush(barBorder),
            BorderThickness = new Thickness(0, 0, 0, 1)
        };
        // The star column lets the title text take the remaining width, which pushes the help
        // button and the three window buttons to the right edge.
        var titleGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto,Auto,Auto"),
            // Right inset so the minimize/maximize/close cluster isn't flush with the window corner.
            Margin = new Thickness(0, 0, 10, 0),
            Children = { _titleText, helpButton, minimizeButton, maxButton, closeButton }
        };
        titleBar.Child = titleGrid;
        // With system decorations off, this handler is the only way to move the window by
        // dragging.
        titleBar.PointerPressed += OnTitleBarPointerPressed;
        // A double-click on empty bar space toggles maximize. For example, double-clicking the
        // title text toggles the state, while double-clicking the close button does not.
        titleBar.DoubleTapped += (_, e) =>
        {
            if ((e.Source as Visual)?.FindAncestorOfType<Button>(true) is not null) return; // child buttons handle their own clicks
            ToggleMaximize();
        };
        _maximizeButton = maxButton;
        _titleBar = titleBar;
        _helpButton = helpButton;
        _titleButtons.Add(minimizeButton);
        _titleButtons.Add(maxButton);
        _titleButtons.Add(closeButton);

        // The title bar docks on top, and with LastChildFill the model's view takes all the
        // remaining space.
        var root = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(titleBar, Dock.Top);
        root.Children.Add(titleBar);
        root.Children.Add(model.View);

        // ClipToBounds keeps the model's view and the title bar inside the rounded corners.
        _frame = new Border
        {
            CornerRadius = new CornerRadius(16),
            Background = new SolidColorBrush(frameBg),
            ClipToBounds = true,
            Child = root
        };
        Content = _frame;
        // Any window-state change refreshes the maximize glyph and tooltip, whether it comes from
        // the buttons, a double-click or F11.
        PropertyChanged += (_, e) =>
        {
            if (e.Property == WindowStateProperty) UpdateMaximizeVisual();
        };
        // Both SizeChanged and a bounds update route to ApplyChromeScale. It recomputes everything
        // from the current bounds, so running it twice for one resize gives the same result.
        SizeChanged += (_, _) => ApplyChromeScale();
        PropertyChanged += (_, e) =>
        {
            if (e.Property == BoundsProperty) ApplyChromeScale();
        };
        // This call returns early while the window is still unmeasured; the first real rescale
        // then follows from the size events.
        ApplyChromeScale();
        KeyDown += OnKeyDown;
        // Keys go to the focused element, whichever window it is in: the player takes the focus
        // from the launcher's button that opened it.
        Focusable = true;
        Opened += (_, _) => Focus();
        // OnClosed runs however the window closes, whether through the close button, Escape or a
        // close from outside.
        Closed += OnClosed;
    }

    /// <summary>
    /// Scales each chrome size by t, which is the window width over the 1240 base, clamped to
    /// 0.85–1.9. For example, a 2000-wide window gives t ≈ 1.613, so the bar becomes round(34 ×
    /// 1.613) = 55 and the buttons round(38 × 1.613) = 61 by round(28 × 1.613) = 45. At the 1000
    /// minimum width t would be 0.806 and is clamped to 0.85, giving a 29-pixel bar. The upper
    /// clamp is reached at 2356 wide.
    /// </summary>
    private void ApplyChromeScale()
    {
        // Before layout Bounds.Width is 0, so t would clamp to 0.85 and shrink the chrome for a
        // moment; returning here keeps the base sizes until a real width exists.
        if (Bounds.Width < 100) return; // window just shown / not yet measured
        var t = Math.Clamp(Bounds.Width / BaseWidth, 0.85, 1.9);

        if (_titleBar != null) _titleBar.Height = Math.Round(BaseTitleBarHeight * t);
        foreach (var b in _titleButtons)
        {
            b.Width = Math.Round(BaseButtonWidth * t);
            b.Height = Math.Round(BaseButtonHeight * t);
            // Font sizes and corner radii keep one decimal, while widths and heights are rounded
            // to whole pixels.
            b.FontSize = Math.Round(13 * t, 1);
            b.CornerRadius = new CornerRadius(Math.Round(7 * t, 1));
        }
        if (_helpButton != null)
        {
            _helpButton.Height = Math.Round(26 * t);
            _helpButton.FontSize = Math.Round(BaseHelpFont * t, 1);
            _helpButton.Padding = new Thickness(Math.Round(12 * t), 0);
            _helpButton.CornerRadius = new CornerRadius(Math.Round(7 * t, 1));
        }
        // The glyph box and stroke grow with the badge, so the icon keeps its proportion inside
        // the circle at every scale.
        foreach (var g in _titleGlyphs)
        {
            g.Width = Math.Round(9 * t, 1);
            g.Height = Math.Round(9 * t, 1);
            g.StrokeThickness = Math.Round(1.7 * t, 2);
        }
        foreach (var badge in _titleBadges)
        {
            badge.Width = Math.Round(18 * t, 1);
            badge.Height = Math.Round(18 * t, 1);
        }
        if (_titleText != null)
        {
            _titleText.FontSize = Math.Round(BaseTitleFont * t, 1);
            _titleText.Margin = new Thickness(Math.Round(14 * t), 0, 0, 0);
        }
    }

    /// <summary>
    /// Weights the color channels and calls the color light above 0.6. For example, white scores
    /// 1.0 (light), while mid grey 128/128/128 scores about 0.50 (dark), which selects the dark
    /// hover background.
    /// </summary>
    private static bool IsLight(Color c)
    {
        // Perceived brightness — keep the hover tint legible on both light and dark chrome.
        double lum = (0.299 * c.R + 0.587 * c.G + 0.114 * c.B) / 255.0;
        return lum > 0.6;
    }

    /// <summary>
    /// Any state other than maximized goes to maximized, so from full screen (entered with F11)
    /// this toggle leads to maximized, not to normal.
    /// </summary>
    private void ToggleMaximize()
    {
        WindowState = WindowState == WindowState.Maximized
            ? WindowState.Normal
            : WindowState.Maximized;
    }

    /// <summary>
    /// Full screen counts as maximized here, so after F11 the button shows the restore glyph and
    /// tooltip. The geometry is reparsed from the stored strings on each call.
    /// </summary>
    private void UpdateMaximizeVisual()
    {
        bool maximized = WindowState == WindowState.Maximized
            || WindowState == WindowState.FullScreen;
        if (_maximizeGlyph != null)
        {
            _maximizeGlyph.Data = Avalonia.Media.Geometry.Parse(maximized ? _restoreGlyphPath : _maximizeGlyphPath);
        }
        if (_maximizeButton != null)
        {
            ToolTip.SetTip(_maximizeButton, maximized
                ? (IsEnglish() ? "Restore" : "还原")
                : (IsEnglish() ? "Maximize" : "最大化"));
        }
        if (_frame != null)
        {
            _frame.CornerRadius = new CornerRadius(16);
        }
    }

    /// <summary>
    /// Color.Parse throws on malformed input, and the catch turns a bad manifest value into the
    /// fallback instead of failing window construction. The fallback literal is parsed without a
    /// guard.
    /// </summary>
    private static Color ParseColor(string? hex, string fallback)
    {
        if (!string.IsNullOrWhiteSpace(hex))
        {
            try { return Color.Parse(hex); }
            catch { /* fall back below */ }
        }
        return Color.Parse(fallback);
    }

    /// <summary>
    /// This is a case-insensitive prefix test, so "en", "EN-us" and "en-GB" all count as English,
    /// and any other language value selects the Chinese strings.
    /// </summary>
    private static bool IsEnglish() =>
        L.I.Language.StartsWith("en", StringComparison.OrdinalIgnoreCase);

    /// <summary>Convenience wrapper around the hoverable title-bar glyph button. Returns the
    /// button itself (so the caller can wire its click) plus the badge/path children so the
    /// caller can reference the maximize/restore glyph.</summary>
    private (Button Button, Avalonia.Controls.Shapes.Ellipse Badge, Avalonia.Controls.Shapes.Path Glyph) MakeTitleBarButton(
        int column, string iconPath, Color fill, Color ink, Color hoverFill, Color barBg)
    {
        // The badge circle and glyph are stacked in one grid cell with the badge first, so the
        // stroke draws on top of the filled circle.
        var badge = new Avalonia.Controls.Shapes.Ellipse { Width = 18, Height = 18, Fill = new SolidColorBrush(fill),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        var glyph = new Avalonia.Controls.Shapes.Path { Data = Avalonia.Media.Geometry.Parse(iconPath),
            Stroke = new SolidColorBrush(ink), StrokeThickness = 1.7, StrokeLineCap = PenLineCap.Round, StrokeJoin = PenLineJoin.Round,
            Fill = null, Stretch = Avalonia.Media.Stretch.None, Width = 9, Height = 9,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        var icon = new Grid { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        icon.Children.Add(badge);
        icon.Children.Add(glyph);
        // The button is created at base sizes; ApplyChromeScale resizes it later through the lists
        // it is added to at the end.
        var button = new Button
        {
            Width = BaseButtonWidth,
            Height = BaseButtonHeight,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(9),
            Padding = new Thickness(0),
            Margin = new Thickness(2, 0, 0, 0),
            Content = icon,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand),
            [Grid.ColumnProperty] = column
        };
        // The hover background is chosen once from the title-bar color: a pale tint on light bars
        // and a dark tint on dark ones.
        var hoverBg = IsLight(barBg)
            ? new SolidColorBrush(Color.Parse("#EEF1F7"))
            : new SolidColorBrush(Color.Parse("#1E2C46"));
        // Hovering brightens the badge and shows the background; leaving restores the original
        // fill and a transparent background, so the button returns to its resting look.
        button.PointerEntered += (_, _) =>
        {
            badge.Fill = new SolidColorBrush(hoverFill);
            button.Background = hoverBg;
        };
        button.PointerExited += (_, _) =>
        {
            badge.Fill = new SolidColorBrush(fill);
            button.Background = Brushes.Transparent;
        };
        button.Classes.Add("model-titlebtn");
        // Registering in these three lists is what lets ApplyChromeScale resize this button, its
        // badge and its glyph.
        _titleButtons.Add(button);
        _titleBadges.Add(badge);
        _titleGlyphs.Add(glyph);
        return (button, badge, glyph);
    }

    /// <summary>
    /// Builds and shows a new borderless help window on each call. It loads notes for the current
    /// language and falls back to a one-line default note when nothing usable is found. The notes
    /// are then laid out under a draggable header with close and confirm buttons.
    /// </summary>
    private void ShowHelp(ModelPackage package, Color barBg, Color barBorder, Color barText, Color btnText, Color frameBg)
    {
        // Help text from the model's data directory (help.json)
        // { "en": { "title": "...", "lines": ["...", "..."] }, "zh-CN": { ... } }
        var lang = IsEnglish() ? "en" : "zh-CN";
        // Only two language keys are looked up: "en" for English and "zh-CN" for every other
        // language.
        var helpPath = Path.Combine(package.DataDirectory, "help.json");
        var helpTitle = IsEnglish() ? "How to use" : "如何使用";
        // sections: list of (heading or empty, lines[])
        var help = new List<(string? heading, List<string> lines)>();
        // A missing file is not treated as an error; it leaves the list empty, so the default note
        // below is shown.
        if (File.Exists(helpPath))
        {
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(helpPath));
                var root = doc.RootElement;
                // The lookup order is the current language key, then "zh-CN", then the root object
                // itself. A file with title and lines at the top level and no language keys
                // therefore also works.
                var node = root.TryGetProperty(lang, out var byLang)
                    ? byLang
                    : (root.TryGetProperty("zh-CN", out var zh) ? zh : root);
                // A null title string keeps the default title.
                if (node.TryGetProperty("title", out var t)) helpTitle = t.GetString() ?? helpTitle;
                // When a sections array is present it takes precedence, and any flat lines array
                // on the same node is ignored. A missing heading becomes empty.
                if (node.TryGetProperty("sections", out var ss) && ss.ValueKind == JsonValueKind.Array)
                {
                    foreach (var section in ss.EnumerateArray())
                    {
                        var heading = section.TryGetProperty("h", out var hv) ? hv.GetString() ?? "" : "";
                        var lines = new List<string>();
                        if (section.TryGetProperty("lines", out var arr) && arr.ValueKind == JsonValueKind.Array)
                            foreach (var item in arr.EnumerateArray())
                                if (item.ValueKind == JsonValueKind.String) lines.Add(item.GetString() ?? "");
                        // Non-string entries are skipped, so a lines array of [1, "a"] yields one
                        // line and the section is kept, while [] or [1] drops the section.
                        if (lines.Count > 0) help.Add((heading, lines));
                    }
                }
                else if (node.TryGetProperty("lines", out var arr) && arr.ValueKind == JsonValueKind.Array)
                {
                    // In the flat form, one untitled section is built from the lines array.
                    var lines = new List<string>();
                    foreach (var item in arr.EnumerateArray())
                        if (item.ValueKind == JsonValueKind.String) lines.Add(item.GetString() ?? "");
                    if (lines.Count > 0) help.Add(("", lines));
                }
            }
            catch (Exception ex)
            {
                // Read or parse failures are logged to standard error, and any sections collected
                // before the failure are kept; if there are none, the default note below applies.
                Console.Error.WriteLine("读取模型帮助失败 " + helpPath + ": " + ex.Message);
            }
        }
        // This guarantees at least one line, so the dialog never opens empty.
        if (help.Count == 0)
        {
            help.Add(("", new List<string>
            {
                IsEnglish() ? "This model has no usage notes yet." : "该模型暂未提供使用说明。"
            }));
        }

        // Build the help content: optional heading + simple wrapped bullet lines.
        var stack = new StackPanel { Spacing = 6 };
        // Blank or whitespace headings are not drawn. Each line gets a bullet prefix and wraps
        // within the dialog width.
        foreach (var (heading, lines) in help)
        {
            if (!string.IsNullOrWhiteSpace(heading))
            {
                stack.Children.Add(new TextBlock
                {
                    Text = heading,
                    Foreground = new SolidColorBrush(barText),
                    FontSize = 13.5,
                    FontWeight = FontWeight.SemiBold,
                    Margin = new Thickness(0, 12, 0, 2)
                });
            }
            foreach (var line in lines)
            {
                stack.Children.Add(new TextBlock
                {
                    Text = "•  " + line,
                    Foreground = new SolidColorBrush(btnText),
                    FontSize = 12.5,
                    TextWrapping = TextWrapping.Wrap,
                    LineHeight = 19
                });
            }
        }

        // Help-close uses the red badge '✕' pill (BaseTitleBarHeight×26).
        var helpBadgeShape = new Avalonia.Controls.Shapes.Ellipse {
            Width = 18, Height = 18, Fill = new SolidColorBrush(Color.Parse("#FF7B7B")),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
        };
        // This uses the same badge and cross glyph as the main close button, built at fixed sizes
        // because nothing rescales this dialog.
        var helpGlyph = new Avalonia.Controls.Shapes.Path {
            Data = Avalonia.Media.Geometry.Parse("M2,2 L8,8 M8,2 L2,8"),
            Stroke = new SolidColorBrush(Color.Parse("#7A1F1F")), StrokeThickness = 1.7,
            StrokeLineCap = PenLineCap.Round, Fill = null, Stretch = Avalonia.Media.Stretch.None, Width = 9, Height = 9,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
        };
        var helpIcon = new Grid { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        helpIcon.Children.Add(helpBadgeShape);
        helpIcon.Children.Add(helpGlyph);
        var helpClose = new Button
        {
            Content = helpIcon,
            Width = BaseTitleBarHeight,
            Height = 26,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(9),
            Padding = new Thickness(0),
            Margin = new Thickness(6, 0, 0, 0),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        // The hover tint here is chosen from the frame color, not from the title-bar color that
        // the main window's buttons use.
        helpClose.PointerEntered += (_, _) =>
        {
            helpBadgeShape.Fill = new SolidColorBrush(Color.Parse("#FF9B9B"));
            helpClose.Background = new SolidColorBrush(IsLight(frameBg) ? Color.Parse("#EEF1F7") : Color.Parse("#1E2C46"));
        };
        helpClose.PointerExited += (_, _) =>
        {
            helpBadgeShape.Fill = new SolidColorBrush(Color.Parse("#FF7B7B"));
            helpClose.Background = Brushes.Transparent;
        };

        var helpText = new TextBlock
        {
            Text = helpTitle,
            Foreground = new SolidColorBrush(barText),
            FontSize = 16,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        var helpHeader = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(22, 0, 14, 0)
        };
        helpHeader.Children.Add(helpText);
        Grid.SetColumn(helpClose, 1);
        helpHeader.Children.Add(helpClose);
        var helpTitleBar = new Border
        {
            Height = 48,
            Background = new SolidColorBrush(barBg),
            BorderBrush = new SolidColorBrush(barBorder),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = helpHeader
        };
        // A left-button press on the header drags the help window. The window is found as the
        // close button's ancestor at press time, when the dialog is already shown.
        helpTitleBar.PointerPressed += (_, e) =>
        {
            if (e.GetCurrentPoint(helpTitleBar).Properties.IsLeftButtonPressed)
                helpClose.FindAncestorOfType<Window>()?.BeginMoveDrag(e);
        };

        var okButton = new Button
        {
            Content = IsEnglish() ? "Got it" : "知道了",
            HorizontalAlignment = HorizontalAlignment.Right,
            Padding = new Thickness(20, 8),
            Background = new SolidColorBrush(Color.Parse("#2F6BFF")),
            Foreground = new SolidColorBrush(Colors.White),
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(8),
            Cursor = new Cursor(StandardCursorType.Hand)
        };

        var bottomBar = new Border
        {
            Padding = new Thickness(24, 10, 24, 14),
            BorderBrush = new SolidColorBrush(barBorder),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Child = okButton
        };

        var contentRoot = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(helpTitleBar, Dock.Top);
        contentRoot.Children.Add(helpTitleBar);
        DockPanel.SetDock(bottomBar, Dock.Bottom);
        contentRoot.Children.Add(bottomBar);
        var scroller = new ScrollViewer
        {
            Content = new Border { Margin = new Thickness(24, 14, 24, 10), Child = stack },
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled
        };
        contentRoot.Children.Add(scroller);

        // The height grows with the content: 230, plus 24 per line and 40 per section, capped at
        // 760. For example, one section of 3 lines gives 230 + 72 + 40 = 342. One section of 22
        // lines would give 798, so it is capped and the scroller holds the rest.
        var win = new Window
        {
            Title = helpTitle,
            Width = 660,
            Height = (int)Math.Min(760, 230 + help.Sum(s => s.lines.Count * 24 + 40)),
            MinWidth = 480,
            MinHeight = 320,
            Background = Brushes.Transparent,
            TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent },
            SystemDecorations = SystemDecorations.None,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new Border
            {
                CornerRadius = new CornerRadius(16),
                Background = new SolidColorBrush(frameBg),
                BorderBrush = new SolidColorBrush(barBorder),
                BorderThickness = new Thickness(1),
                ClipToBounds = true,
                Child = contentRoot
            }
        };
        // Both buttons close only the help window; the player and its model stay open.
        okButton.Click += (_, _) => win.Close();
        helpClose.Click += (_, _) => win.Close();
        // The help window is shown non-modally with this window as owner, so CenterOwner places it
        // over the player and the player still accepts input.
        win.Show(this);
    }

    /// <summary>
    /// Only the left button starts a move drag; right or middle presses on the bar do nothing.
    /// </summary>
    private void OnTitleBarPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            BeginMoveDrag(e);
        }
    }

    /// <summary>
    /// Escape closes the player, which runs OnClosed and disposes the model. F11 goes to full
    /// screen from normal or maximized and returns to normal from full screen. Marking either key
    /// handled stops it from reaching other handlers.
    /// </summary>
    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Escape:
                Close();
                e.Handled = true;
                break;
            case Key.F11:
                WindowState = WindowState == WindowState.FullScreen
                    ? WindowState.Normal
                    : WindowState.FullScreen;
                e.Handled = true;
                break;
        }
    }

    /// <summary>
    /// Clearing the field after Dispose makes a later call a no-op instead of a second disposal.
    /// </summary>
    private void OnClosed(object? sender, EventArgs e)
    {
        // Tear the model down on window close so a model never lingers.
        Content = null; // detach the model's view before it is disposed
        _model?.Dispose();
        _model = null;
    }
}
