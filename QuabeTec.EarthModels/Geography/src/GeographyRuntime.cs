/*
 * Loads the geography model's scene, coastline, plate, continent, border and label JSON from the
 * context's data directory in Prepare, putting an empty object in place of any file that reads
 * back null. CreateView then builds an Avalonia layout around a GeographyView that receives all
 * six data objects. The layout has a header with the title and buttons that write the view's Show
 * flags and Mode, the view with a fixed line legend laid over it, and a footer listing the scene's
 * zones. Prepare is expected to run first, but CreateView fills any field that is still null.
 * Dispose stops the view's animation and drops the view.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Controls.Primitives;
using EarthModelStudio.ModelSdk;

namespace QuabeTec.EarthModels
{
    public sealed class GeographyRuntime : IModelRuntime, IDisposable
    {
        /// <summary>
        /// Model data stays null until Prepare or CreateView assigns it, and CreateView passes
        /// these same instances to the view.
        /// </summary>
        private GeoScene? _scene;
        private GeoData? _coast;
        private PlateData? _plates;
        private ContinentData? _continents;
        private BorderData? _borders;
        private LabelData? _labels;
        /// <summary>
        /// Set by CreateView, then stopped and cleared by Dispose.
        /// </summary>
        private GeographyView? _view;

        public void Prepare(IModelContext context)
        {
            var dataDir = context.DataDirectory;
            context.ReportProgress(0.10, "读取地理数据");

            // When Read returns null, an empty default object is used, so every field is non-null
            // after this block; progress values 0.10, 0.45 and 0.72 lead up to the 1.0 reported in
            // CreateView.
            _scene      = ModelJson.Read<GeoScene>(Path.Combine(dataDir, "scene.json"))       ?? new GeoScene();
            _coast      = ModelJson.Read<GeoData>(Path.Combine(dataDir, "coastline.json"))    ?? new GeoData();
            _plates     = ModelJson.Read<PlateData>(Path.Combine(dataDir, "plates.json"))     ?? new PlateData();
            _continents = ModelJson.Read<ContinentData>(Path.Combine(dataDir, "continents.json")) ?? new ContinentData();
            _borders    = ModelJson.Read<BorderData>(Path.Combine(dataDir, "borders.json"))   ?? new BorderData();

            context.ReportProgress(0.45, "加载名称标注");
            _labels     = ModelJson.Read<LabelData>(Path.Combine(dataDir, "labels.json"))     ?? new LabelData();

            context.ReportProgress(0.72, "构建轮廓");
            // Counts are logged after all reads, so they reflect any empty fallbacks, for example
            // 0 lines when coastline.json reads back null.
            context.Log($"[{context.ModelId}] 海岸线 {_coast.Lines.Count} 条，六大板块 {_plates.Plates.Count} 个，" +
                        $"大陆 {_continents.Continents.Count} 块，洲界 {_borders.Borders.Count} 条");
        }

        public Control CreateView(IModelContext context)
        {
            // Handles a call made without Prepare: missing data becomes empty objects rather than
            // null arguments to GeographyView.
            _scene      ??= new GeoScene();
            _coast      ??= new GeoData();
            _plates     ??= new PlateData();
            _continents ??= new ContinentData();
            _borders    ??= new BorderData();
            _labels     ??= new LabelData();

            // Each call replaces _view with a new view, so Dispose stops only the most recent one.
            _view = new GeographyView(context, _scene, _coast, _plates, _continents, _borders, _labels);
            context.ReportProgress(1.0, "准备就绪");
            return BuildLayout(_scene, _view, context);
        }

        private Control BuildLayout(GeoScene scene, GeographyView view, IModelContext context)
        {
            // Three rows: the header and footer size to their content, and the middle row takes
            // the remaining height for the view.
            var root = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,*,Auto")
            };

            // ---- 顶部标题栏 ----
            var header = new Border
            {
                Background = new SolidColorBrush(Color.Parse("#0C1828")),
                Padding = new Thickness(16, 10),
                Child = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") }
            };
            // The cast holds because Child was assigned a Grid in the initializer just above.
            var headerGrid = (Grid)header.Child!;

            var titlePanel = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
            titlePanel.Children.Add(new TextBlock
            {
                Text = Pick(scene.NameI18n, "地球地理"),
                Foreground = new SolidColorBrush(Color.Parse("#EAF2FF")),
                FontSize = 15,
                FontWeight = FontWeight.SemiBold
            });
            titlePanel.Children.Add(new TextBlock
            {
                Text = Pick(scene.DescriptionI18n, "五带划分 · 七大洲四大洋 · 六大板块与洲界"),
                Foreground = new SolidColorBrush(Color.Parse("#7C93B5")),
                FontSize = 10.5
            });
            // The title panel stays in column 0, while the controls go to the last Auto column so
            // they sit at the right edge with the star column between them.
            headerGrid.Children.Add(titlePanel);

            // 右侧交互开关
            var controls = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalAlignment = VerticalAlignment.Center
            };
            controls.Children.Add(MakeModeSwitch(view));
            // Each toggle starts from the view's current flag and writes the new value back
            // through the view's setter on click.
            controls.Children.Add(MakeToggle("五带", view.ShowZones, on => view.ShowZones = on));
            controls.Children.Add(MakeToggle("大洲轮廓", view.ShowCoast, on => view.ShowCoast = on));
            controls.Children.Add(MakeToggle("六大板块", view.ShowPlates, on => view.ShowPlates = on));
            controls.Children.Add(MakeToggle("五大陆", view.ShowContinents, on => view.ShowContinents = on));
            controls.Children.Add(MakeToggle("洲界", view.ShowBorders, on => view.ShowBorders = on));
            controls.Children.Add(MakeButton("复位", () => view.ResetView()));
            Grid.SetColumn(controls, 2);
            headerGrid.Children.Add(controls);

            root.Children.Add(header);

            // ---- 中央画布 + 图例叠层 ----
            var canvasHost = new Grid();
            // Order matters here: later Grid children draw on top, so the legend, added second,
            // overlays the view in the same cell.
            canvasHost.Children.Add(view);
            canvasHost.Children.Add(BuildLegend(scene));
            Grid.SetRow(canvasHost, 1);
            root.Children.Add(canvasHost);

            // ---- 底部图例栏（五带配色）----
            var footer = new Border
            {
                Background = new SolidColorBrush(Color.Parse("#0A1524")),
                Padding = new Thickness(16, 8),
                Child = BuildZoneLegend(scene)
            };
            Grid.SetRow(footer, 2);
            root.Children.Add(footer);

            return root;
        }

        private static Control BuildLegend(GeoScene scene)
        {
            var legend = new StackPanel { Spacing = 6 };
            // These rows use fixed text and colours and are not built from the loaded data.
            legend.Children.Add(LegendRow(new SolidColorBrush(Color.Parse("#DEEEFF")), "大洲海岸线"));
            legend.Children.Add(LegendRow(new SolidColorBrush(Color.Parse("#FF8A5C")), "六大板块边界"));
            legend.Children.Add(LegendRow(new SolidColorBrush(Color.Parse("#FFD24A")), "五大陆轮廓"));
            legend.Children.Add(LegendRow(new SolidColorBrush(Color.Parse("#FFDC70")), "洲界 / 分界线"));

            // A semi-transparent card pinned to the top-right corner of the canvas cell by its
            // alignment and margin.
            return new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(190, 8, 18, 32)),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(12, 10),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 14, 16, 0),
                Child = legend
            };
        }

        private static Control LegendRow(IBrush brush, string text)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            // A 14 by 2 border acts as a short line sample in the row's colour.
            row.Children.Add(new Border
            {
                Width = 14,
                Height = 2,
                Background = brush,
                VerticalAlignment = VerticalAlignment.Center
            });
            row.Children.Add(new TextBlock
            {
                Text = text,
                Foreground = new SolidColorBrush(Color.Parse("#9FB4D4")),
                FontSize = 10.5
            });
            return row;
        }

        private static Control BuildZoneLegend(GeoScene scene)
        {
            var wrap = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 18 };
            // Adds one swatch and name per zone, in scene order; an empty Zones list leaves the
            // footer empty.
            foreach (var zone in scene.Zones)
            {
                var item = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
                item.Children.Add(new Border
                {
                    Width = 10, Height = 10,
                    CornerRadius = new CornerRadius(2),
                    Background = ZoneBrush(zone.Id),
                    VerticalAlignment = VerticalAlignment.Center
                });
                // The name falls back to the zone id when Pick finds no usable localized name.
                item.Children.Add(new TextBlock
                {
                    Text = Pick(zone.NameI18n, zone.Id),
                    Foreground = new SolidColorBrush(Color.Parse("#C2D4EC")),
                    FontSize = 11
                });
                wrap.Children.Add(item);
            }
            return wrap;
        }

        /// <summary>
        /// The three torrid ids share one colour and the two temperate ids share another; every
        /// other id, including unknown ones, falls to the default case.
        /// </summary>
        private static IBrush ZoneBrush(string id) => id switch
        {
            "torrid" or "torrid-north" or "torrid-south" => new SolidColorBrush(Color.Parse("#FFA84C")),
            "north-temperate" or "south-temperate" => new SolidColorBrush(Color.Parse("#6ED28C")),
            _ => new SolidColorBrush(Color.Parse("#96C8FF"))
        };

        private static Control MakeModeSwitch(GeographyView view)
        {
            // MakeButton gets no-op actions here; the real handlers are attached below, once
            // Refresh exists.
            var sphere = MakeButton("3D 球面", () => { });
            var flat = MakeButton("平面", () => { });
            void Refresh()
            {
                // The highlight is derived from view.Mode rather than from local state, so both
                // buttons show whichever mode the view holds when Refresh runs.
                bool isFlat = view.Mode == GeoMode.Flat2D;
                sphere.Background = new SolidColorBrush(Color.Parse(isFlat ? "#16263C" : "#1F5BD6"));
                sphere.BorderBrush = new SolidColorBrush(Color.Parse(isFlat ? "#263A56" : "#3B7BFF"));
                sphere.Foreground = new SolidColorBrush(Color.Parse(isFlat ? "#9FB4D4" : "#FFFFFF"));
                flat.Background = new SolidColorBrush(Color.Parse(isFlat ? "#1F5BD6" : "#16263C"));
                flat.BorderBrush = new SolidColorBrush(Color.Parse(isFlat ? "#3B7BFF" : "#263A56"));
                flat.Foreground = new SolidColorBrush(Color.Parse(isFlat ? "#FFFFFF" : "#9FB4D4"));
            }
            // Mode is set before Refresh so that the highlight reads the new value.
            sphere.Click += (_, _) => { view.Mode = GeoMode.Sphere3D; Refresh(); };
            flat.Click += (_, _) => { view.Mode = GeoMode.Flat2D; Refresh(); };
            // This first call paints the buttons for the view's starting mode before any click.
            Refresh();
            var sw = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
            sw.Children.Add(sphere);
            sw.Children.Add(flat);
            return sw;
        }

        private static Button MakeButton(string text, Action onClick)
        {
            var button = new Button
            {
                Content = text,
                FontSize = 12,
                Padding = new Thickness(11, 5),
                CornerRadius = new CornerRadius(8),
                Background = new SolidColorBrush(Color.Parse("#16263C")),
                Foreground = new SolidColorBrush(Color.Parse("#D6E4F8")),
                BorderBrush = new SolidColorBrush(Color.Parse("#263A56")),
                BorderThickness = new Thickness(1),
                MinHeight = 30
            };
            button.Click += (_, _) => onClick();
            return button;
        }

        private static Button MakeToggle(string text, bool initial, Action<bool> onChanged)
        {
            // State lives in this closure, not in the view, so the button does not follow changes
            // made to the view's flag from elsewhere.
            bool state = initial;
            var button = new Button
            {
                Content = text,
                FontSize = 12,
                Padding = new Thickness(11, 5),
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(1),
                MinHeight = 30
            };
            void Refresh()
            {
                button.Background = new SolidColorBrush(Color.Parse(state ? "#1F5BD6" : "#16263C"));
                button.BorderBrush = new SolidColorBrush(Color.Parse(state ? "#3B7BFF" : "#263A56"));
                button.Foreground = new SolidColorBrush(Color.Parse(state ? "#FFFFFF" : "#9FB4D4"));
            }
            Refresh();
            // The handler flips the state, repaints, then notifies, and onChanged receives the new
            // state; for example, a toggle that starts true passes false on the first click.
            button.Click += (_, _) => { state = !state; Refresh(); onChanged(state); };
            return button;
        }


        /// <summary>
        /// Tries zh-CN first, then en, and skips blank values; a null or empty dictionary, or one
        /// with no usable entry, returns the fallback. For example, {"zh-CN": " ", "en": "Earth"}
        /// yields "Earth".
        /// </summary>
        private static string Pick(Dictionary<string, string>? dict, string fallback)
        {
            if (dict == null || dict.Count == 0) return fallback;
            foreach (var key in new[] { "zh-CN", "en" })
                if (dict.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value))
                    return value;
            return fallback;
        }

        private readonly List<IDisposable> _disposables = new();

        public void Dispose()
        {
            // Clearing the list and the null-conditional stop let a second Dispose call run
            // without repeating work on the view.
            foreach (var item in _disposables) item.Dispose();
            _disposables.Clear();
            _view?.StopAnimation();
            _view = null;
            System.GC.SuppressFinalize(this);
        }
    }
}
