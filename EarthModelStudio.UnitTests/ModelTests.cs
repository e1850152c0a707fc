/*
 * Tests the built model assemblies through the launcher's ModelHost, plus the celestial and
 * geography rules inside them. The extern aliases earth and geo let both model assemblies be
 * referenced side by side, and the using aliases pick each type from the right one. ModelPlayTests
 * load packages from the repository's model folder, show them in headless windows and read their
 * controls through reflection. CelestialRuleTests and GeometryRuleTests call the runtime types
 * directly, with no launcher involved.
 */
extern alias earth;
extern alias geo;
using System.Numerics;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
using EarthModelStudio.Models;
using EarthModelStudio.Services;
using Xunit;
using CelestialView = earth::QuabeTec.EarthModels.CelestialView;
using EarthRuntime = earth::QuabeTec.EarthModels.EarthModelRuntime;
using Geometry = geo::QuabeTec.EarthModels.Geometry;
using GeographyRuntime = geo::QuabeTec.EarthModels.GeographyRuntime;
using GeographyView = geo::QuabeTec.EarthModels.GeographyView;
using GeoMode = geo::QuabeTec.EarthModels.GeoMode;
using ModelStrings = earth::QuabeTec.EarthModels.ModelStrings;
using SceneView = earth::QuabeTec.EarthModels.SceneView;

namespace EarthModelStudio.UnitTests;

/// <summary>The built models, loaded the way the launcher loads them (ModelHost, own load context).</summary>
public class ModelPlayTests
{
    /// <summary>
    /// Finds the package by id among the built models under the repository root and loads it
    /// through a ModelHost with a fresh MemoryBudget. Each reported stage string is collected into
    /// Stages.
    /// </summary>
    private static (ModelPackage Package, LoadedModel Model, List<string> Stages) Load(TempHome home, string id)
    {
        var package = ModelScanner.Scan(Path.Combine(TempHome.RepoRoot, "model")).Single(p => p.Id == id);
        var settings = new SettingsService(home.Paths);
        settings.Load();
        var stages = new List<string>();
        // Models get the launcher's language; the checks below read the Chinese texts.
        L.I.Initialize("zh-CN");
        var model = new ModelHost(home.Paths, settings, new MemoryBudget()).Load(package, () => { }, (_, stage) => stages.Add(stage));
        return (package, model, stages);
    }

    /// <summary>
    /// Also puts the model's view into a 1240×820 window and shows it, so the visual tree exists
    /// before tests search it.
    /// </summary>
    private static (LoadedModel Model, List<string> Stages) Play(TempHome home, string id)
    {
        var (_, model, stages) = Load(home, id);
        var window = new Window { Width = 1240, Height = 820, Content = model.View };
        window.Show();
        return (model, stages);
    }

    /// <summary>
    /// Returns the root first, then every visual descendant that is a Control.
    /// </summary>
    private static List<Control> Tree(Control root) => root.GetVisualDescendants().OfType<Control>().Prepend(root).ToList();

    /// <summary>
    /// Reads a public property by name through reflection, so it works whichever load context
    /// supplied the type. It throws if the property does not exist.
    /// </summary>
    private static object? Prop(object target, string name) => target.GetType().GetProperty(name)!.GetValue(target);

    [AvaloniaFact]
    public void Revolution_PlaysWithTheOrbitViewAndSeasonButtons()
    {
        using var home = new TempHome();
        var (model, stages) = Play(home, "earth-revolution");
        Assert.Equal("EarthModelView", model.View.GetType().Name);
        Assert.Contains("准备就绪", stages);
        // The main canvas is the CelestialView whose InsetMode is false; any others are insets.
        var canvas = Tree(model.View).First(c => c.GetType().Name == "CelestialView" && !(bool)Prop(c, "InsetMode")!);
        Assert.Equal("Revolution", Prop(canvas, "View")!.ToString());

        var summer = Tree(model.View).OfType<Button>().First(b => (b.Content as TextBlock)?.Text == "夏至");
        summer.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        // Clicking 夏至 jumps the orbit to 90° and pauses playback.
        Assert.Equal(90d, (double)Prop(canvas, "OrbitAngle")!, 6);
        Assert.False((bool)Prop(canvas, "IsPlaying")!);

        // The layer toggles start on, like the layers: one click hides the labels.
        Tree(model.View).OfType<Button>().First(b => (b.Content as TextBlock)?.Text == "标注").RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        Assert.False((bool)Prop(canvas, "ShowLabels")!);
        model.Dispose();
    }

    [AvaloniaFact]
    public void Space_PlaysAndPausesInThePlayerAtOnceAndAfterAButtonClick()
    {
        using var home = new TempHome();
        // The launcher's window keeps the focus on the button that opened the model.
        var launches = 0;
        var launch = new Button { Content = "启动" };
        launch.Click += (_, _) => launches++;
        new Window { Content = launch }.Show();
        launch.Focus();

        var (package, model, _) = Load(home, "earth-revolution");
        var player = new EarthModelStudio.Views.PlayerWindow(package, model);
        player.Show();
        var canvas = Tree(model.View).First(c => c.GetType().Name == "CelestialView" && !(bool)Prop(c, "InsetMode")!);
        // Sends one Space press and release to the player window, then reports whether the canvas
        // is playing.
        bool Space()
        {
            player.KeyPressQwerty(PhysicalKey.Space, RawInputModifiers.None);
            player.KeyReleaseQwerty(PhysicalKey.Space, RawInputModifiers.None);
            return (bool)Prop(canvas, "IsPlaying")!;
        }
        // The model starts out playing, so the first Space pauses it. The launcher's focused
        // button in the other window is not clicked.
        Assert.False(Space());
        Assert.Equal(0, launches);

        // A click on 秋分 focuses that button and stops the orbit there; Space plays on.
        var autumn = Tree(model.View).OfType<Button>().First(b => (b.Content as TextBlock)?.Text == "秋分");
        // The point (6, 6) inside the button is translated into player coordinates so the headless
        // mouse lands on the button.
        var at = Avalonia.VisualExtensions.TranslatePoint(autumn, new Avalonia.Point(6, 6), player)!.Value;
        player.MouseDown(at, MouseButton.Left);
        player.MouseUp(at, MouseButton.Left);
        // An OrbitAngle of 180 confirms the click landed. Space still toggles the canvas even
        // though that button now has focus.
        Assert.Equal(180d, (double)Prop(canvas, "OrbitAngle")!, 6);
        Assert.True(Space());
        player.Close();
    }

    [AvaloniaFact]
    public void Rotation_PlaysTheSpinningGlobeFirst()
    {
        using var home = new TempHome();
        var (model, _) = Play(home, "earth-rotation");
        var canvas = Tree(model.View).First(c => c.GetType().Name == "CelestialView" && !(bool)Prop(c, "InsetMode")!);
        Assert.Equal("Rotation", Prop(canvas, "View")!.ToString());
        var spin = (double)Prop(canvas, "SpinAngle")!;
        // DragBy is invoked through reflection with a horizontal drag of 20, which turns the spin
        // in the Rotation view.
        canvas.GetType().GetMethod("DragBy")!.Invoke(canvas, new object[] { 20.0, 0.0 });
        Assert.NotEqual(spin, (double)Prop(canvas, "SpinAngle")!);
        model.Dispose();
    }

    [AvaloniaFact]
    public void Geography_PlaysWithItsGlobeAndZoneFooter()
    {
        using var home = new TempHome();
        var (model, _) = Play(home, "geography");
        var tree = Tree(model.View);
        var view = tree.First(c => c.GetType().Name == "GeographyView");
        // Geography opens in Sphere3D. The 平面 button, whose Content is a plain string, switches it
        // to Flat2D.
        Assert.Equal("Sphere3D", Prop(view, "Mode")!.ToString());
        tree.OfType<Button>().First(b => b.Content as string == "平面").RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        Assert.Equal("Flat2D", Prop(view, "Mode")!.ToString());
        // Exactly five zone labels should be present in the tree.
        Assert.Equal(5, tree.OfType<TextBlock>().Count(t => t.Text is "热带" or "北温带" or "南温带" or "北寒带" or "南寒带"));
        model.Dispose();
    }

    [AvaloniaFact]
    public void MissingAssemblyOrScene_FailsTheLoad()
    {
        using var home = new TempHome();
        var settings = new SettingsService(home.Paths);
        settings.Load();
        var host = new ModelHost(home.Paths, settings, new MemoryBudget());
        var empty = new ModelPackage { Manifest = new ModelManifest { Id = "ghost" }, Directory = TempHome.WriteModel(home.Paths.ModelRoot, "ghost") };
        // A folder written by WriteModel is not loadable by ModelHost, and Load throws
        // FileNotFoundException.
        Assert.Throws<FileNotFoundException>(() => host.Load(empty, () => { }));

        var noScene = new EarthRuntime();
        var context = new ModelContext(empty, "zh-CN", 512, () => { }, null);
        // Once scene.json is removed from the data folder, the earth runtime's Prepare throws
        // InvalidOperationException.
        File.Delete(Path.Combine(empty.DataDirectory, "scene.json"));
        Assert.Throws<InvalidOperationException>(() => noScene.Prepare(context));
    }

    [AvaloniaFact]
    public void Geography_WithoutDataFilesIsEmptyButDrawable()
    {
        using var home = new TempHome();
        var package = new ModelPackage { Manifest = new ModelManifest { Id = "bare" }, Directory = home.Dir("bare") };
        Directory.CreateDirectory(package.DataDirectory);
        using var runtime = new GeographyRuntime();
        var context = new ModelContext(package, "zh-CN", 512, () => { }, null);
        // Prepare succeeds on an empty data folder, and the view still renders a frame.
        runtime.Prepare(context);
        var window = new Window { Width = 800, Height = 600, Content = runtime.CreateView(context) };
        window.Show();
        Assert.NotNull(window.CaptureRenderedFrame());
    }

    [AvaloniaFact]
    public void Geography_FlatMapDrawsABorderGivenOnlyBySegments()
    {
        using var home = new TempHome();
        var package = new ModelPackage { Manifest = new ModelManifest { Id = "bare" }, Directory = home.Dir("bare") };
        Directory.CreateDirectory(package.DataDirectory);
        // The border's only geometry is one two-point line inside a segment.
        File.WriteAllText(Path.Combine(package.DataDirectory, "borders.json"),
            """{ "borders": [ { "name": "b", "between": "亚洲-欧洲", "segments": [ { "name": "s", "lines": [ [ [20, 10], [80, 50] ] ] } ] } ] }""");
        using var runtime = new GeographyRuntime();
        var context = new ModelContext(package, "zh-CN", 512, () => { }, null);
        runtime.Prepare(context);
        var window = new Window { Width = 800, Height = 600, Content = runtime.CreateView(context) };
        window.Show();
        var view = Tree(window).OfType<GeographyView>().Single();
        view.Mode = GeoMode.Flat2D;
        // Copies the captured frame's pixels, RowBytes × height bytes including any row padding,
        // so frames can be compared byte for byte.
        byte[] Frame()
        {
            using var frame = window.CaptureRenderedFrame()!;
            using var buffer = frame.Lock();
            var bytes = new byte[buffer.RowBytes * buffer.Size.Height];
            System.Runtime.InteropServices.Marshal.Copy(buffer.Address, bytes, 0, bytes.Length);
            return bytes;
        }
        var withBorders = Frame();
        view.ShowBorders = false;
        var without = Frame();
        view.ShowBorders = true;
        // Turning borders back on reproduces the first frame exactly, and the frame without
        // borders differs, so the segment line was drawn.
        Assert.Equal(withBorders, Frame());
        Assert.NotEqual(withBorders, without);
    }
}

public class CelestialRuleTests
{
    /// <summary>
    /// Builds a CelestialView over a scene with just two seasons, summer at 90° and winter at 270°,
    /// in either the revolution or the rotation view.
    /// </summary>
    private static CelestialView Sky(string view = "revolution")
    {
        var scene = new earth::QuabeTec.EarthModels.SceneDefinition
        {
            Orbit = { Seasons = { new() { Key = "summer", AngleDeg = 90 }, new() { Key = "winter", AngleDeg = 270 } } },
        };
        return new CelestialView
        {
            Scene = new earth::QuabeTec.EarthModels.SceneRuntime(scene),
            View = view == "revolution" ? SceneView.Revolution : SceneView.Rotation,
        };
    }

    [AvaloniaFact]
    public void SubsolarLatitude_FollowsTheOrbitBetweenTheTropics()
    {
        var sky = Sky();
        // The sun is over the equator at 0° and 180°, and at +23.5 and −23.5 at 90° and 270°. An
        // angle of −90° gives the same value as 270°.
        foreach (var (angle, expect) in new[] { (0.0, 0.0), (90.0, 23.5), (180.0, 0.0), (270.0, -23.5), (-90.0, -23.5) })
        {
            sky.JumpToOrbit(angle);
            Assert.Equal(expect, sky.SubsolarLatitude, 9);
        }
        // NearestSeason takes a tolerance in degrees. At 92 the orbit is 2° from summer, which is
        // inside 6 but outside 1. At 358 it is 88° from winter and 92° from summer, so the result
        // is null.
        sky.JumpToOrbit(92);
        Assert.Equal("summer", sky.NearestSeason(6)?.Key);
        Assert.Null(sky.NearestSeason(1));
        sky.JumpToOrbit(358);
        Assert.Null(sky.NearestSeason(6));
        sky.JumpToOrbit(90);
        Assert.Equal("6月19日", sky.CurrentDate);
    }

    [AvaloniaFact]
    public void Drag_TurnsTheEarthButNeverTheCamera()
    {
        var sky = Sky();
        // The private camera elevation target is read through reflection to show that a vertical
        // drag of 300 leaves the camera alone.
        var elevation = typeof(CelestialView).GetField("_camElevTarget", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!;
        var before = elevation.GetValue(sky);
        sky.DragBy(40, 300);
        // In the revolution view a horizontal drag of 40 turns the orbit by −12°, which wraps from
        // 0 to 348.
        Assert.Equal(348, sky.OrbitAngle, 6);
        Assert.Equal(before, elevation.GetValue(sky));

        sky.View = SceneView.Rotation;
        sky.DragBy(40, 300);
        // In the rotation view the same drag adds 20 to SpinAngle and leaves the orbit at 348.
        Assert.Equal(20, sky.SpinAngle, 6);
        Assert.Equal(348, sky.OrbitAngle, 6);
    }

    [AvaloniaFact]
    public void Zoom_StepsPinchesAndResetsWithinLimits()
    {
        var sky = Sky();
        var reported = new List<double>();
        sky.ZoomChanged += reported.Add;
        sky.ZoomBy(1.25);
        Assert.Equal(1.25, sky.Zoom, 9);
        // Each step multiplies the zoom: 1 × 1.25 = 1.25, then 1.25 × 100 is capped at 3.
        // ResetView returns to 1, and ZoomChanged reported all three values in order.
        sky.ZoomBy(100);
        Assert.Equal(3, sky.Zoom);
        sky.ResetView();
        Assert.Equal(1, sky.Zoom);
        Assert.Equal(new[] { 1.25, 3, 1 }, reported);
        // PinchZoom scales the start zoom by the ratio of finger distances: 1 × 150/100 = 1.5. For
        // 1 × 10/100 = 0.1 the result is clamped to 0.5, and a start distance of 0 leaves the zoom
        // of 2 unchanged.
        Assert.Equal(1.5, CelestialView.PinchZoom(1, 100, 150), 9);
        Assert.Equal(0.5, CelestialView.PinchZoom(1, 100, 10));
        Assert.Equal(2, CelestialView.PinchZoom(2, 0, 150));
    }

    [Fact]
    public void Strings_FallBackToChineseThenTheKey()
    {
        var dir = Directory.CreateTempSubdirectory("ems-strings").FullName;
        File.WriteAllText(Path.Combine(dir, "strings.json"), "{ \"zh-CN\": { \"a\": \"甲\", \"b\": \"乙\" }, \"en\": { \"a\": \"A\" } }");
        // With en requested, a text is taken from en first, then from zh-CN, then the key itself
        // is returned. Pick follows the same order ending at the fallback, and a missing folder
        // returns every key unchanged.
        var texts = ModelStrings.Load(dir, "en");
        Assert.Equal("A", texts["a"]);
        Assert.Equal("乙", texts["b"]);
        Assert.Equal("c", texts["c"]);
        Assert.Equal("B", texts.Pick(new() { ["zh-CN"] = "乙", ["en"] = "B" }, "x"));
        Assert.Equal("乙", texts.Pick(new() { ["zh-CN"] = "乙" }, "x"));
        Assert.Equal("x", texts.Pick(null, "x"));
        Assert.Equal("key", ModelStrings.Load(Path.Combine(dir, "missing"), "zh-CN")["key"]);
    }
}

public class GeometryRuleTests
{
    /// <summary>
    /// Identity view matrix, so the globe is projected without rotation.
    /// </summary>
    private static readonly Matrix4x4 Front = Matrix4x4.Identity;

    [Fact]
    public void LatLonToUnit_IsInvertedByTheCentroidFormula()
    {
        foreach (var (lat, lon) in new[] { (0.0, 0.0), (35.5, 116.4), (-33.9, -70.6), (66.5, 179) })
        {
            // LatLonToUnit puts latitude on Y and measures longitude in the X–Z plane from +Z
            // toward +X, so asin(Y) and atan2(X, Z) invert it. Each vector has length 1.
            var v = Geometry.LatLonToUnit(lat, lon);
            Assert.Equal(1, v.Length(), 5);
            Assert.Equal(lon, Math.Atan2(v.X, v.Z) * 180 / Math.PI, 3);
            Assert.Equal(lat, Math.Asin(v.Y) * 180 / Math.PI, 3);
        }
        // With radius 100 and centre (200, 200), a point at 60° north lands above the centre, so
        // screen Y grows downward.
        var north = Geometry.Project(Geometry.LatLonToUnit(60, 0), 100, 200, 200);
        Assert.True(north.Y < 200);
    }

    [Fact]
    public void Polyline_IsCutWhereItPassesBehindTheGlobe()
    {
        // Along the equator from 0° to 360°: only -90..90 faces the viewer.
        var line = Enumerable.Range(0, 37).Select(i => new[] { i * 10.0 - 180, 0.0 }).ToList();
        var pieces = Geometry.ProjectPolyline(line, Front, Matrix4x4.Identity, 100, 0, 0, false);
        var piece = Assert.Single(pieces);
        Assert.Equal(-100, piece.Min(p => p.X), 2);
        Assert.Equal(100, piece.Max(p => p.X), 2);

        // In this ring the visible longitudes are −20, 20 and −40, and −40 is listed last. Closing
        // the ring links −40 back to −20, so all three end up in one piece.
        var ring = new List<double[]> { new[] { -20.0, 10 }, new[] { 20.0, 10 }, new[] { 150.0, 10 }, new[] { -150.0, 10 }, new[] { -40.0, 10 } };
        var closed = Geometry.ProjectPolyline(ring, Front, Matrix4x4.Identity, 100, 0, 0, true);
        var joined = Assert.Single(closed);
        Assert.Contains(joined, p => Math.Abs(p.X - Geometry.Project(Geometry.LatLonToUnit(10, -20), 100, 0, 0).X) < 1e-3);
    }

    [Fact]
    public void Polyline_SkipsInvalidPoints()
    {
        // The one-element point [5] is invalid and splits the line into two pieces of two points
        // each.
        var line = new List<double[]> { new[] { 0.0, 0 }, new[] { 10.0, 0 }, new[] { 5.0 }, new[] { 20.0, 0 }, new[] { 30.0, 0 } };
        var pieces = Geometry.ProjectPolyline(line, Front, Matrix4x4.Identity, 100, 0, 0, false);
        Assert.Equal(2, pieces.Count);
        Assert.All(pieces, p => Assert.Equal(2, p.Count));
    }
}
