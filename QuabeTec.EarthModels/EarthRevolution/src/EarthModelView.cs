/*
 * Builds the Avalonia view for an Earth rotation and revolution teaching model: a top bar, an
 * options bar, a stage that stacks the main CelestialView with a zoom pad and a classroom card
 * holding a second inset view, and a bottom bar with a speed slider and season buttons. Buttons,
 * lesson rows and keys caught on the host window all lead to a few actions (SwitchView,
 * SetPlaying, Step, JumpToSeason) that move the main canvas and then call RefreshTeaching to
 * rewrite the card. A 140 ms dispatcher timer also calls RefreshTeaching while the control is
 * attached, which keeps the card text current and eases the inset's declination toward the main
 * canvas. The fields CurrentView, _playing, _showLessons, _showCloseup and _overhead hold the
 * shared state, and ApplyVisibility maps them onto the controls. The constructor must resolve the
 * views before it builds any controls, and the host has to call Dispose itself.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using EarthModelStudio.ModelSdk;
using IO = System.IO;

namespace QuabeTec.EarthModels;

/// <summary>地球自转/公转：自转绕自身极轴转，远观须见公转；近观自转四季不变。</summary>
public sealed class EarthModelView : UserControl, IDisposable
{
    /// <summary>
    /// Eight-digit hex colours are parsed as #AARRGGBB, so the first byte pair is alpha and this
    /// panel brush is translucent over the stage.
    /// </summary>
    private static readonly IBrush PanelBg = new SolidColorBrush(Color.Parse("#C40A1020"));
    private static readonly IBrush ControlBg = new SolidColorBrush(Color.Parse("#16233C"));
    private static readonly IBrush Accent = new SolidColorBrush(Color.Parse("#2E6BE6"));
    private static readonly IBrush TitleBrush = new SolidColorBrush(Color.Parse("#F2F6FF"));
    private static readonly IBrush TextBrush = new SolidColorBrush(Color.Parse("#DCE7FA"));
    private static readonly IBrush MutedBrush = new SolidColorBrush(Color.Parse("#7E93B8"));
    private static readonly IBrush FaintBrush = new SolidColorBrush(Color.Parse("#61779C"));
    private static readonly IBrush BodyBrush = new SolidColorBrush(Color.Parse("#8CA0C4"));
    private static readonly IBrush WarmBrush = new SolidColorBrush(Color.Parse("#FFC46B"));
    /// <summary>
    /// Used by both ModelButton and the lesson rows to animate background changes on hover.
    /// </summary>
    private static readonly TimeSpan HoverDuration = TimeSpan.FromMilliseconds(120);
    /// <summary>
    /// Sets the fade and slide time of the classroom card, and also the delay before
    /// SetLessonsVisible hides it, so IsVisible only turns false after the fade has run.
    /// </summary>
    private static readonly TimeSpan PanelDuration = TimeSpan.FromMilliseconds(190);

    private readonly IModelContext _context;
    private readonly ModelStrings _texts;
    /// <summary>
    /// Both canvases are handed this runtime as their Scene, and the season and lesson lists are
    /// read from its Scene.
    /// </summary>
    private readonly SceneRuntime _runtime;
    /// <summary>
    /// Holds the normalised view keys with no duplicates; the first entry is the starting view, and
    /// a count above one shows the view switch.
    /// </summary>
    private readonly List<string> _views;
    /// <summary>
    /// Filled by MakeViewButton so that SwitchView can recolour every view button when the view
    /// changes.
    /// </summary>
    private readonly List<ModelButton> _viewButtons = new();
    private readonly CelestialView _canvas;
    /// <summary>
    /// A fixed rotation view shown inside the card. It does not play, and RefreshTeaching sets its
    /// DeclinationDeg from the main canvas.
    /// </summary>
    private readonly CelestialView _closeup;
    private readonly DispatcherTimer _uiTimer;

    /// <summary>
    /// These references stay null until the Build* methods run inside the constructor, which is why
    /// RefreshTeaching and ApplyVisibility check them first.
    /// </summary>
    private Border? _viewSwitch;
    private StackPanel? _seasonPanel;
    private Border? _lessons;
    private Border? _closeupHost;
    private TextBlock? _closeupLabel;
    private ModelButton? _playButton;
    private ModelButton? _overheadButton;
    private TextBlock? _zoomText;
    private TextBlock? _cardState, _cardTitle, _cardDate, _cardDirect, _cardNote;
    /// <summary>
    /// Starts true to match the "pause" label set in BuildTopBar; SetPlaying keeps this flag, the
    /// canvas and the label in step.
    /// </summary>
    private bool _playing = true;
    /// <summary>
    /// These starting values match the Show* settings given to _canvas, so each toggle button
    /// begins with the colour that matches what the canvas shows.
    /// </summary>
    private bool _labels = true, _orbit = true, _grid = true, _tilt;
    private bool _showLessons = true;
    private bool _showCloseup;
    private bool _overhead;
    private double _lastDeclination;
    /// <summary>
    /// Set only while the handlers are attached to this window, so whichever of detach or Dispose
    /// runs first removes them.
    /// </summary>
    private Window? _hostWindow;

    public EarthModelView(IModelContext context, SceneRuntime runtime)
    {
        _context = context;
        _runtime = runtime;
        // Text is loaded for the context's language from its data directory; all labels below come
        // from _texts.
        _texts = ModelStrings.Load(context.DataDirectory, context.Language);
        // ResolveViews also sets CurrentView, so it has to run before IsRevolution, StartAngle and
        // the builders are used below.
        _views = ResolveViews(runtime.Scene);
        // The close-up globe belongs to the revolution view; SwitchView updates the flag.
        _showCloseup = IsRevolution;
        Background = new SolidColorBrush(Color.Parse("#05070F"));

        _canvas = new CelestialView
        {
            Scene = runtime,
            Texts = _texts,
            ShowLabels = true,
            ShowOrbit = true,
            ShowGraticule = true,
            ShowKeyLatitudes = true,
            FrameRate = 120,
            View = IsRevolution ? SceneView.Revolution : SceneView.Rotation
        };
        // Puts the orbit at StartAngle for the resolved view (60 for revolution, 0 for rotation);
        // both canvases are then given the same spin value.
        _canvas.JumpToOrbit(StartAngle);
        _canvas.JumpToSpin(20);
        // The zoom factor is shown as a percentage, so 1.25 becomes "125%". The null check covers
        // events raised before BuildZoomPad creates the text.
        _canvas.ZoomChanged += zoom =>
        {
            if (_zoomText != null) _zoomText.Text = $"{zoom * 100:0}%";
        };

        _closeup = new CelestialView
        {
            Scene = runtime,
            Texts = _texts,
            View = SceneView.Rotation,
            IsPlaying = false,
            ShowHud = false,
            ShowLabels = true,
            ShowGraticule = false,
            ShowKeyLatitudes = true,
            InsetMode = true,
            Width = 240,
            Height = 240
        };
        _closeup.JumpToSpin(20);

        // Runs at render priority every 140 ms. It is started only when the control is attached,
        // so a control that is not attached does no refreshes.
        _uiTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(140), DispatcherPriority.Render, (_, _) => RefreshTeaching());

        // The rows, in order: top bar, options bar, the stage taking the remaining height, and the
        // bottom bar.
        var layout = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto") };
        layout.Children.Add(BuildTopBar());
        var options = BuildOptionsBar();
        Grid.SetRow(options, 1);
        layout.Children.Add(options);

        var stage = new Grid();
        // The stage Grid overlays its children in the order they are added, so the zoom pad and
        // then the card are drawn above the canvas.
        stage.Children.Add(_canvas);                      // 底层
        stage.Children.Add(BuildZoomPad());               // 底层内浮层（缩放）
        // 课堂板与近观图同属浮层且成组隐藏；视图切换放 DOM 顶栏而非 canvas 之上
        _lessons = BuildClassroomCard();
        stage.Children.Add(_lessons);
        Grid.SetRow(stage, 2);
        layout.Children.Add(stage);

        var bottom = BuildBottomBar();
        Grid.SetRow(bottom, 3);
        layout.Children.Add(bottom);
        Content = layout;

        // Runs after every builder because it reads the fields they assign. The RefreshTeaching
        // call that follows fills the card before the first timer tick.
        ApplyVisibility();
        RefreshTeaching();
        // The control starts invisible; setting Opacity to 1 on attach runs the 260 ms fade-in
        // declared below.
        Opacity = 0;
        Transitions = new Transitions
        {
            new DoubleTransition
            {
                Property = OpacityProperty,
                Duration = TimeSpan.FromMilliseconds(260),
                Easing = new Avalonia.Animation.Easings.CubicEaseOut()
            }
        };
        // Keys are taken from the host Window rather than this control, so shortcuts work without
        // this control having focus; on the tunnel route, so a focused button does not take Space
        // first. The handlers must be removed again on detach.
        AttachedToVisualTree += (_, _) =>
        {
            Opacity = 1;
            _uiTimer.Start();
            // Only a Window host gets the key handlers; under any other top level the shortcuts
            // are not wired.
            if (TopLevel.GetTopLevel(this) is Window window)
            {
                _hostWindow = window;
                window.AddHandler(KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
                window.AddHandler(KeyUpEvent, OnKeyUp, RoutingStrategies.Tunnel);
            }
        };
        // Detaching stops the timer and removes the window key handlers. Setting _hostWindow to
        // null keeps a later Dispose from removing the handler a second time.
        DetachedFromVisualTree += (_, _) =>
        {
            _uiTimer.Stop();
            if (_hostWindow != null)
            {
                _hostWindow.RemoveHandler(KeyDownEvent, OnKeyDown);
                _hostWindow.RemoveHandler(KeyUpEvent, OnKeyUp);
                _hostWindow = null;
            }
        };
    }

    /// <summary>
    /// 释放自身订阅与子画布。host 直接调用，不能只留在内部 Visual 生命周期里。
    /// </summary>
    public void Dispose()
    {
        // Does the same work as the detach handler, so calling it after a detach or calling it
        // twice does no harm, and it also disposes both child canvases.
        _uiTimer.Stop();
        if (_hostWindow != null)
        {
            _hostWindow.RemoveHandler(KeyDownEvent, OnKeyDown);
            _hostWindow.RemoveHandler(KeyUpEvent, OnKeyUp);
            _hostWindow = null;
        }
        _canvas.Dispose();
        _closeup.Dispose();
        System.GC.SuppressFinalize(this);
    }

    /// <summary>
    /// The "rotation" default is replaced in the constructor by ResolveViews.
    /// </summary>
    private string CurrentView { get; set; } = "rotation";
    private double StartAngle => IsRevolution ? 60 : 0;
    private bool IsRevolution => string.Equals(CurrentView, "revolution", StringComparison.OrdinalIgnoreCase);
    private bool HasViewSwitch => _views.Count > 1;
    /// <summary>
    /// Read from the scene on every use; its order decides which season the keys 1 to 4 pick.
    /// </summary>
    private List<SeasonPoint> Seasons => _runtime.Scene.Orbit.Seasons;

    /// <summary>
    /// Any value other than "revolution" (compared case-insensitively), including null or an
    /// unknown name, becomes "rotation". For example, "Revolution" gives "revolution" and "orbit"
    /// gives "rotation".
    /// </summary>
    private static string NormalizeView(string view) =>
        string.Equals(view, "revolution", StringComparison.OrdinalIgnoreCase)
            ? "revolution"
            : "rotation";

    /// <summary>
    /// Normalises and removes duplicates in order, so ["Rotation", "rotation", "Revolution"] gives
    /// ["rotation", "revolution"]. An empty list falls back to the scene's DefaultView. The method
    /// also sets CurrentView to the first entry.
    /// </summary>
    private List<string> ResolveViews(SceneDefinition scene)
    {
        var result = new List<string>();
        foreach (var view in scene.Views)
        {
            var normalized = NormalizeView(view);
            if (!result.Contains(normalized)) result.Add(normalized);
        }

        if (result.Count == 0) result.Add(NormalizeView(scene.DefaultView));
        CurrentView = result[0];
        return result;
    }

    // ---------------------------------------------------------------------
    // 顶栏 / 选项栏
    // ---------------------------------------------------------------------

    private Control BuildTopBar()
    {
        // DOM 视图开关（放在主舞台之上，永不被画布遮挡）
        _viewSwitch = new Border
        {
            Background = ControlBg,
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(3),
            Margin = new Thickness(16, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 3,
                Children =
                {
                    MakeViewButton("rotation", _texts["view.rotation"]),
                    MakeViewButton("revolution", _texts["view.revolution"])
                }
            }
        };

        // The canvas starts playing, so the label starts as "pause". SetPlaying rewrites it on
        // each toggle.
        _playButton = MakeButton(_texts["pause"], TogglePlay);
        // A minimum width stops the bar from shifting when the label switches between the pause
        // and play texts.
        _playButton.MinWidth = 74;
        var right = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                _playButton,
                MakeButton(_texts["reset"], () =>
                {
                    // Resets the canvas animation and then puts the orbit back at StartAngle. Play
                    // state and zoom are left as they are.
                    _canvas.ResetAnimation();
                    _canvas.JumpToOrbit(StartAngle);
                    RefreshTeaching();
                }),
                MakeButton("◀", () => Step(-5), large: true),
                MakeButton("▶", () => Step(5), large: true),
                MakeButton(_texts["classroom"], () => SetLessonsVisible(!_showLessons)),
                MakeButton("⛶", ToggleFullScreen, large: true)
            }
        };

        // Columns: title, view switch, a stretching spacer, and the action buttons pushed to the
        // right.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto")
        };
        var titleBlock = new StackPanel { Spacing = 1, Margin = new Thickness(14, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        titleBlock.Children.Add(new TextBlock
        {
            Text = _texts.Pick(_runtime.Scene.NameI18n, _texts["title"]),
            Foreground = TitleBrush,
            FontSize = 14,
            FontWeight = FontWeight.SemiBold
        });
        titleBlock.Children.Add(new TextBlock
        {
            Text = _texts.Pick(_runtime.Scene.DescriptionI18n, string.Empty),
            Foreground = MutedBrush,
            FontSize = 10.5,
            MaxWidth = 330,
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        Grid.SetColumn(titleBlock, 0);
        grid.Children.Add(titleBlock);
        Grid.SetColumn(_viewSwitch, 1);
        grid.Children.Add(_viewSwitch);
        Grid.SetColumn(right, 3);
        grid.Children.Add(right);

        return new Border
        {
            Background = PanelBg,
            Padding = new Thickness(16, 9),
            Child = grid
        };
    }

    private Control BuildOptionsBar()
    {
        var left = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 7,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Each toggle callback stores the new flag and pushes it to the matching canvas property
        // right away.
        left.Children.Add(MakeToggle(_texts["labels"], _labels, v => { _labels = v; _canvas.ShowLabels = v; }));
        left.Children.Add(MakeToggle(_texts["orbit"], _orbit, v => { _orbit = v; _canvas.ShowOrbit = v; }));
        left.Children.Add(MakeToggle(_texts["grid"], _grid, v => { _grid = v; _canvas.ShowGraticule = v; }));
        left.Children.Add(MakeToggle(_texts["tilt"], _tilt, v => { _tilt = v; _canvas.ExaggerateTilt = v; }));
        // With overhead on, elevation is 74 in revolution and 62 in rotation, and NaN when off.
        // SwitchView repeats this rule, so the overhead setting survives a view change.
        _overheadButton = MakeToggle(_texts["overhead"], _overhead, v => { _overhead = v; _canvas.CameraElevation = v ? (IsRevolution ? 74 : 62) : double.NaN; });
        left.Children.Add(_overheadButton);

        var hint = new TextBlock
        {
            Text = _texts["shortcutHint"],
            Foreground = FaintBrush,
            FontSize = 10.5,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 0, 0)
        };

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        grid.Children.Add(left);
        Grid.SetColumn(hint, 1);
        grid.Children.Add(hint);
        return new Border
        {
            Background = new SolidColorBrush(Color.Parse("#A00A1020")),
            Padding = new Thickness(16, 7),
            Child = grid
        };
    }

    /// <summary>
    /// Both view buttons are always created; Tag keeps the key that SwitchView compares against,
    /// and a button whose view the scene does not list is hidden.
    /// </summary>
    private ModelButton MakeViewButton(string view, string label)
    {
        var button = MakeButton(label, () => SwitchView(view));
        button.SetBase(string.Equals(CurrentView, view, StringComparison.OrdinalIgnoreCase) ? Accent : ControlBg);
        button.Tag = view;
        button.IsVisible = _views.Contains(view);
        _viewButtons.Add(button);
        return button;
    }

    /// <summary>
    /// The on/off state lives in this closure, not in the class fields, and the button colour
    /// follows that captured state. The button is declared first as null! so that the click lambda
    /// can refer to it.
    /// </summary>
    private ModelButton MakeToggle(string label, bool initial, Action<bool> changed)
    {
        var state = initial;
        ModelButton button = null!;
        button = MakeButton(label, () =>
        {
            state = !state;
            changed(state);
            button.SetBase(state ? Accent : ControlBg);
        });
        button.SetBase(initial ? Accent : ControlBg);
        return button;
    }

    /// <summary>
    /// CurrentView is set first because IsRevolution and StartAngle read it in the steps that
    /// follow. Every switch puts the orbit back at the view's start angle and recomputes the
    /// overhead elevation for the new view.
    /// </summary>
    private void SwitchView(string view)
    {
        CurrentView = NormalizeView(view);
        _canvas.View = IsRevolution ? SceneView.Revolution : SceneView.Rotation;
        _showCloseup = IsRevolution;
        _canvas.JumpToOrbit(StartAngle);
        _canvas.CameraElevation = _overhead
            ? (IsRevolution ? 74 : 62)
            : double.NaN;
        foreach (var button in _viewButtons)
            button.SetBase(string.Equals(button.Tag as string, CurrentView, StringComparison.OrdinalIgnoreCase) ? Accent : ControlBg);
        ApplyVisibility();
        RefreshTeaching();
    }

    private Control BuildZoomPad()
    {
        // The factors 1.25 and 0.8 multiply to 1, so one zoom in followed by one zoom out returns
        // to the same zoom.
        var zoomIn = MakeButton("＋", () => _canvas.ZoomBy(1.25), large: true);
        var zoomOut = MakeButton("－", () => _canvas.ZoomBy(0.8), large: true);
        var resetView = MakeButton("⟲", () => _canvas.ResetView(), large: true);
        foreach (var button in new[] { zoomIn, zoomOut, resetView })
        {
            button.MinWidth = 62;
            button.MinHeight = 48;
            button.HorizontalAlignment = HorizontalAlignment.Stretch;
        }

        _zoomText = new TextBlock
        {
            Text = "100%",
            Foreground = TextBrush,
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 2, 0, 2)
        };
        var panel = new StackPanel { Width = 62, Spacing = 6 };
        panel.Children.Add(new TextBlock { Text = _texts["zoom"], Foreground = MutedBrush, FontSize = 10.5, TextAlignment = TextAlignment.Center });
        panel.Children.Add(zoomIn);
        panel.Children.Add(_zoomText);
        panel.Children.Add(zoomOut);
        panel.Children.Add(resetView);

        // 左下常态浮层。
        return new Border
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(16, 0, 0, 16),
            Background = new SolidColorBrush(Color.Parse("#C00B1226")),
            BorderBrush = new SolidColorBrush(Color.Parse("#26374F")),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(10),
            Child = panel
        };
    }

    // ---------------------------------------------------------------------
    // 底栏（速度 + 四季）
    // ---------------------------------------------------------------------

    private Control BuildBottomBar()
    {
        var speedLabel = new TextBlock
        {
            Text = _texts["speed"],
            Foreground = new SolidColorBrush(Color.Parse("#9DB0D0")),
            VerticalAlignment = VerticalAlignment.Center
        };
        // The range is 0.25 to 4 and the default is 1. The handler is attached after Value is set,
        // so the starting "1×" text is written by hand.
        var slider = new Slider { Minimum = 0.25, Maximum = 4, Value = 1, Margin = new Thickness(12, 0, 0, 0), Width = 180, Height = 38 };
        var speedText = new TextBlock { Text = "1×", Foreground = TextBrush, VerticalAlignment = VerticalAlignment.Center, Width = 46, Margin = new Thickness(6, 0, 0, 0) };
        // The "0.##" format drops trailing zeros: 1.5 shows "1.5×", and 2.333 shows "2.33×".
        slider.ValueChanged += (_, e) =>
        {
            _canvas.Speed = e.NewValue;
            speedText.Text = $"{e.NewValue:0.##}×";
        };

        var hint = new TextBlock
        {
            Text = _texts["hint"],
            Foreground = FaintBrush,
            FontSize = 10.5,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(20, 0, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis
        };

        var seasonRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7, VerticalAlignment = VerticalAlignment.Center };
        // Kept in a field so ApplyVisibility can hide the whole season row outside the revolution
        // view.
        _seasonPanel = seasonRow;
        seasonRow.Children.Add(new TextBlock
        {
            Text = _texts["seasons"],
            Foreground = MutedBrush,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0)
        });
        // One button per scene season, in scene order, each labelled by the text looked up with
        // its Key.
        foreach (var season in Seasons)
            seasonRow.Children.Add(MakeSeasonButton(season));

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto,*,Auto") };
        grid.Children.Add(speedLabel);
        Grid.SetColumn(slider, 1);
        grid.Children.Add(slider);
        Grid.SetColumn(speedText, 2);
        grid.Children.Add(speedText);
        Grid.SetColumn(hint, 3);
        grid.Children.Add(hint);
        Grid.SetColumn(seasonRow, 4);
        grid.Children.Add(seasonRow);

        return new Border
        {
            Background = PanelBg,
            Padding = new Thickness(16, 8),
            Child = grid
        };
    }

    private ModelButton MakeSeasonButton(SeasonPoint season)
    {
        var captured = season;
        var button = MakeButton(_texts[season.Key], () => JumpToSeason(captured));
        button.MinHeight = 44;
        return button;
    }

    // ---------------------------------------------------------------------
    // 教学卡片（右侧）
    // ---------------------------------------------------------------------

    private Border BuildClassroomCard()
    {
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        header.Children.Add(new TextBlock
        {
            Text = _texts["classroom"],
            Foreground = TitleBrush,
            FontWeight = FontWeight.SemiBold,
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center
        });
        // The close button hides the card through the same fade path as the classroom button, on a
        // transparent base.
        var close = MakeButton("✕", () => SetLessonsVisible(false));
        close.SetBase(Brushes.Transparent);
        Grid.SetColumn(close, 1);
        header.Children.Add(close);

        // Only the state text is set here; RefreshTeaching fills the other card lines.
        _cardState = new TextBlock { Text = _texts["running"], Foreground = MutedBrush, FontSize = 11, Margin = new Thickness(0, 6, 0, 0) };
        _cardTitle = new TextBlock { Foreground = TitleBrush, FontSize = 20, FontWeight = FontWeight.Bold };
        _cardDate = new TextBlock { Foreground = MutedBrush, FontSize = 12 };
        _cardDirect = new TextBlock { Foreground = WarmBrush, FontSize = 27, FontWeight = FontWeight.Bold };
        _cardNote = new TextBlock { Foreground = BodyBrush, FontSize = 12, TextWrapping = TextWrapping.Wrap, LineHeight = 18 };

        // The inset canvas is wrapped in a framed host so ApplyVisibility can hide the frame and
        // the view together.
        _closeupHost = new Border
        {
            CornerRadius = new CornerRadius(10),
            BorderBrush = new SolidColorBrush(Color.Parse("#26374F")),
            BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 4, 0, 2),
            Child = _closeup
        };

        var stack = new StackPanel { Spacing = 2 };
        stack.Children.Add(_cardState);
        stack.Children.Add(_cardTitle);
        stack.Children.Add(_cardDate);
        stack.Children.Add(new TextBlock { Text = _texts["directPoint"], Foreground = MutedBrush, FontSize = 11, Margin = new Thickness(0, 8, 0, 0) });
        stack.Children.Add(_cardDirect);
        stack.Children.Add(_cardNote);
        _closeupLabel = new TextBlock { Text = _texts["closeup"], Foreground = MutedBrush, FontSize = 11, Margin = new Thickness(0, 6, 0, 0) };
        stack.Children.Add(_closeupLabel);
        stack.Children.Add(_closeupHost);

        var lessonList = new StackPanel { Spacing = 2 };
        // Lesson rows are plain Buttons rather than ModelButtons, so hover colour is set through
        // pointer events and animated by the row's own BrushTransition.
        foreach (var lesson in _runtime.Scene.Lessons)
        {
            var title = new TextBlock { Text = _texts.Pick(lesson.TitleI18n, string.Empty), Foreground = new SolidColorBrush(Color.Parse("#CFE0FF")), FontSize = 12, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap };
            var bodyText = new TextBlock { Text = _texts.Pick(lesson.BodyI18n, string.Empty), Foreground = BodyBrush, FontSize = 11, TextWrapping = TextWrapping.Wrap };
            var row = new StackPanel { Spacing = 3 };
            row.Children.Add(title);
            row.Children.Add(bodyText);
            var button = new Button
            {
                Content = row,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(8, 9),
                Margin = new Thickness(0, 1),
                MinHeight = 44,
                Cursor = new Cursor(StandardCursorType.Hand),
                Transitions = new Transitions
                {
                    new BrushTransition
                    {
                        Property = Button.BackgroundProperty,
                        Duration = HoverDuration
                    }
                }
            };
            var captured = lesson;
            // The lesson is copied into a local before the click handler uses it.
            button.Click += (_, _) => ApplyLesson(captured);
            button.PointerEntered += (_, _) => button.Background = new SolidColorBrush(Color.Parse("#1B2A47"));
            button.PointerExited += (_, _) => button.Background = Brushes.Transparent;
            lessonList.Children.Add(button);
        }

        var page = new StackPanel { Spacing = 8 };
        page.Children.Add(stack);
        page.Children.Add(new TextBlock { Text = _texts["lessons"], Foreground = TitleBrush, FontWeight = FontWeight.SemiBold, FontSize = 12.5 });
        page.Children.Add(lessonList);
        var scroll = new ScrollViewer { Content = page, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto, Margin = new Thickness(0, 8, 0, 0) };
        var body = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        body.Children.Add(header);
        Grid.SetRow(scroll, 1);
        body.Children.Add(scroll);

        // Width 296 and right margin 16 feed RightInset (296 + 16 = 312). The TranslateTransform
        // has to exist so that the X transition can slide the card.
        return new Border
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Width = 296,
            Margin = new Thickness(0, 12, 16, 12),
            Background = new SolidColorBrush(Color.Parse("#D00B1226")),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(13),
            BorderBrush = new SolidColorBrush(Color.Parse("#26374F")),
            BorderThickness = new Thickness(1),
            Child = body,
            RenderTransform = new TranslateTransform(0, 0),
            Transitions = new Transitions
            {
                new DoubleTransition
                {
                    Property = OpacityProperty,
                    Duration = PanelDuration,
                    Easing = new Avalonia.Animation.Easings.CubicEaseOut()
                },
                new DoubleTransition
                {
                    Property = TranslateTransform.XProperty,
                    Duration = PanelDuration,
                    Easing = new Avalonia.Animation.Easings.CubicEaseOut()
                }
            }
        };
    }

    /// <summary>
    /// Showing takes effect at once. Hiding fades opacity to 0, slides the card 26 to the right
    /// over PanelDuration, and then a one-shot timer sets IsVisible to false. RightInset changes at
    /// once in both cases.
    /// </summary>
    private void SetLessonsVisible(bool visible)
    {
        _showLessons = visible;
        if (_lessons == null) return;
        _canvas.RightInset = visible ? _lessons.Width + _lessons.Margin.Right : 0;
        if (visible)
        {
            _lessons.IsVisible = true;
            _lessons.Opacity = 1;
            if (_lessons.RenderTransform is TranslateTransform o) o.X = 0;
            return;
        }

        _lessons.Opacity = 0;
        if (_lessons.RenderTransform is TranslateTransform transform) transform.X = 26;
        var timer = new DispatcherTimer { Interval = PanelDuration };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            // The flag is checked again on tick, so reopening the card during the fade is not
            // undone by the pending hide.
            if (!_showLessons && _lessons != null) _lessons.IsVisible = false;
        };
        timer.Start();
    }

    // ---------------------------------------------------------------------
    // 教学状态刷新
    // ---------------------------------------------------------------------

    private void RefreshTeaching()
    {
        // Returns early until BuildClassroomCard has created the card text blocks.
        if (_cardTitle == null) return;
        // A nearby season is looked up only in the revolution view; in rotation, season stays null
        // and the generic texts are used.
        var season = IsRevolution ? _canvas.NearestSeason(6) : null;
        var declination = _canvas.SubsolarLatitude;
        _cardState!.Text = _playing ? _texts["running"] : _texts["frozen"];
        _cardState.Foreground = _playing ? MutedBrush : WarmBrush;
        // Title order: the nearby season's name, then the generic seasons label in revolution,
        // then the scene name in rotation.
        _cardTitle.Text = season != null ? _texts[season.Key] : IsRevolution ? _texts["seasons"] : _texts.Pick(_runtime.Scene.NameI18n, _texts["title"]);
        _cardDate!.Text = IsRevolution ? _canvas.CurrentDate : _texts["dayNight"];
        // The property pattern matches only when a season was found and its DeclinationDeg has a
        // value; otherwise the canvas's own declination label is shown.
        _cardDirect!.Text = season is { DeclinationDeg: { } d }
            ? FormatDeclination(d)
            : _canvas.DeclinationLabel;
        _cardNote!.Text = IsRevolution
            ? (season != null ? _texts.Pick(season.TeachingI18n, _texts["orbitTeach"]) : _texts["orbitTeach"])
            : _texts["rotationTeach"];
        // 近观图显示当前直射纬度（随时间平滑追踪）
        if (_showCloseup)
        {
            // Each refresh moves the inset 18% of the remaining gap and snaps to the target once
            // within 0.02°. For example, going from 0 toward 23.44 gives about 4.22, then about
            // 7.68. Refreshes from user actions add to the 140 ms ticks.
            var target = declination;
            var current = _closeup.DeclinationDeg;
            var step = target - current;
            if (Math.Abs(step) < 0.02) _closeup.DeclinationDeg = target;
            else _closeup.DeclinationDeg = current + step * 0.18;
            _lastDeclination = target;
        }
    }

    private string FormatDeclination(double d)
    {
        return _texts.Latitude(d);
    }

    // ---------------------------------------------------------------------
    // 教学操作
    // ---------------------------------------------------------------------

    private void ApplyLesson(Lesson lesson)
    {
        // A lesson without a view stays in the current view. SwitchView runs only when the view
        // really differs, because it resets the orbit to StartAngle.
        if (!string.IsNullOrWhiteSpace(lesson.View))
        {
            var view = NormalizeView(lesson.View);
            if (!string.Equals(view, CurrentView, StringComparison.OrdinalIgnoreCase))
                SwitchView(view);
        }
        // Pausing happens before the jump so the lesson's angle stays put. A lesson with no angle
        // keeps the current orbit, or the start angle if the view just changed.
        SetPlaying(false);
        if (lesson.AngleDeg.HasValue) _canvas.JumpToOrbit(lesson.AngleDeg.Value);
        RefreshTeaching();
    }

    /// <summary>
    /// The label is found through the TextBlock that MakeButton uses as content, and a refresh
    /// updates the running or frozen line on the card.
    /// </summary>
    private void SetPlaying(bool play)
    {
        _playing = play;
        _canvas.IsPlaying = play;
        if (_playButton?.Content is TextBlock block)
            block.Text = play ? _texts["pause"] : _texts["play"];
        RefreshTeaching();
    }

    private void TogglePlay() => SetPlaying(!_playing);

    /// <summary>
    /// Pauses first, then moves the orbit in the revolution view or the spin in the rotation view,
    /// by 5 per press from the buttons or the arrow keys.
    /// </summary>
    private void Step(double deltaDeg)
    {
        SetPlaying(false);
        if (IsRevolution) _canvas.StepOrbit(deltaDeg);
        else _canvas.StepSpin(deltaDeg);
        RefreshTeaching();
    }

    private void JumpToSeason(SeasonPoint season)
    {
        // The switch jumps to StartAngle, and the season's AngleDeg then overwrites it.
        if (!IsRevolution) SwitchView("revolution");
        SetPlaying(false);
        _canvas.JumpToOrbit(season.AngleDeg);
        RefreshTeaching();
    }

    private void JumpToSeasonIndex(int index)
    {
        // Keys 1 to 4 map to indexes 0 to 3; an index the scene has no season for is ignored.
        if (index < 0 || index >= Seasons.Count) return;
        JumpToSeason(Seasons[index]);
    }

    private void ToggleFullScreen()
    {
        try
        {
            // Switches the host window between full screen and normal. A failure is logged through
            // the model context rather than thrown to the caller.
            if (TopLevel.GetTopLevel(this) is Window window)
                window.WindowState = window.WindowState == WindowState.FullScreen
                    ? WindowState.Normal
                    : WindowState.FullScreen;
        }
        catch (Exception ex)
        {
            _context.Log("全屏切换失败: " + ex.Message);
        }
    }

    /// <summary>
    /// Runs on the window's tunnel route, so every key listed here is handled before any child
    /// control sees it, and keys not listed pass through. In Avalonia's Key enum, Add and Subtract
    /// are the keypad plus and minus keys.
    /// </summary>
    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Space:
                TogglePlay();
                e.Handled = true;
                break;
            case Key.Left:
                Step(-5);
                e.Handled = true;
                break;
            case Key.Right:
                Step(5);
                e.Handled = true;
                break;
            case Key.D1:
                JumpToSeasonIndex(0);
                e.Handled = true;
                break;
            case Key.D2:
                JumpToSeasonIndex(1);
                e.Handled = true;
                break;
            case Key.D3:
                JumpToSeasonIndex(2);
                e.Handled = true;
                break;
            case Key.D4:
                JumpToSeasonIndex(3);
                e.Handled = true;
                break;
            case Key.F:
                ToggleFullScreen();
                e.Handled = true;
                break;
            case Key.Add:
                _canvas.ZoomBy(1.25);
                e.Handled = true;
                break;
            case Key.Subtract:
                _canvas.ZoomBy(0.8);
                e.Handled = true;
                break;
            case Key.D0:
                _canvas.ResetView();
                e.Handled = true;
                break;
        }
    }

    /// <summary>A focused button clicks when Space is let go; Space belongs to play / pause.</summary>
    private static void OnKeyUp(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Space) e.Handled = true;
    }

    // ---------------------------------------------------------------------
    // 小件
    // ---------------------------------------------------------------------

    private ModelButton MakeButton(string text, Action onClick, bool large = false)
    {
        var button = new ModelButton
        {
            Content = new TextBlock { Text = text, FontSize = large ? 20 : 12.5 },
            Foreground = TextBrush,
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(9),
            Padding = large ? new Thickness(10, 8) : new Thickness(13, 9),
            MinWidth = large ? 46 : 44,
            MinHeight = 40,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        button.SetBase(ControlBg);
        button.Click += (_, _) => onClick();
        return button;
    }

    /// <summary>
    /// 自绘背景的按钮：悬停时背景提亮，并带颜色过渡。
    /// </summary>
    private sealed class ModelButton : Button
    {
        /// <summary>
        /// _base is the resting brush and _hover its lightened form; the constructor's
        /// BrushTransition animates the switch between them.
        /// </summary>
        private IBrush _base = ControlBg;
        private IBrush _hover = ControlBg;

        public ModelButton()
        {
            Transitions = new Transitions
            {
                new BrushTransition
                {
                    Property = BackgroundProperty,
                    Duration = HoverDuration
                }
            };
        }

        /// <summary>
        /// Recomputes the hover brush and applies the base right away, so a button recoloured while
        /// under the pointer shows its base until the pointer enters again.
        /// </summary>
        public void SetBase(IBrush brush)
        {
            _base = brush;
            _hover = Lighten(brush);
            Background = brush;
        }

        protected override void OnPointerEntered(PointerEventArgs e)
        {
            base.OnPointerEntered(e);
            Background = _hover;
        }

        protected override void OnPointerExited(PointerEventArgs e)
        {
            base.OnPointerExited(e);
            Background = _base;
        }

        /// <summary>
        /// Adds 26 to red and green and 30 to blue, clamped at 255. For example, #16233C becomes
        /// #303D5A, and #2E6BE6 becomes #4885FF with blue clamped. Brushes that are not
        /// SolidColorBrush are returned unchanged.
        /// </summary>
        private static IBrush Lighten(IBrush brush)
        {
            if (brush is not SolidColorBrush solid) return brush;
            var c = solid.Color;
            return new SolidColorBrush(Color.FromArgb(c.A, (byte)Math.Min(255, c.R + 26), (byte)Math.Min(255, c.G + 26), (byte)Math.Min(255, c.B + 30)));
        }
    }

    /// <summary>
    /// Applies the stored flags to the controls in one pass. Unlike SetLessonsVisible, it shows or
    /// hides the card at once with no fade. RightInset uses the same width plus right-margin rule.
    /// </summary>
    private void ApplyVisibility()
    {
        if (_viewSwitch != null) _viewSwitch.IsVisible = HasViewSwitch;
        if (_lessons != null) _lessons.IsVisible = _showLessons;
        if (_lessons != null) _canvas.RightInset = _showLessons ? _lessons.Width + _lessons.Margin.Right : 0;
        if (_seasonPanel != null) _seasonPanel.IsVisible = IsRevolution;
        if (_closeupHost != null) _closeupHost.IsVisible = _showCloseup;
        if (_closeupLabel != null) _closeupLabel.IsVisible = _showCloseup;
    }
}
