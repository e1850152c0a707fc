/*
 * Draws an animated earth–sun scene as vector graphics in an Avalonia control. A DispatcherTimer
 * running at FrameRate calls Tick. Tick advances OrbitAngle and SpinAngle by the real elapsed time
 * while playing, eases the camera elevation toward its target and asks for a repaint. Render then
 * draws either the revolution scene or the rotation globe, both through DrawGlobe. Drag, pinch and
 * wheel input change the same angles and Zoom that the timer and public methods use. Nothing is
 * drawn until Scene is set, and the timer runs only while the control is attached and not
 * disposed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Numerics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;

namespace QuabeTec.EarthModels;

/// <summary>
/// 绘制的天空：公转视图（太阳、轨道、轴向固定的地球）与自转视图（倾斜地轴的地球、经纬网、
/// 回归线与极圈、昼夜），课堂近观图以 InsetMode 复用自转视图。全部为向量绘制。
/// </summary>
public sealed class CelestialView : Control, IDisposable
{
    /// <summary>Seconds of one orbit (a year) and one spin (a day) at speed 1.</summary>
    private const double YearSeconds = 60;
    /// <summary>
    /// At speed 1 the orbit moves 360/60 = 6° and the spin 360/6 = 60° per second.
    /// </summary>
    private const double DaySeconds = 6;
    /// <summary>
    /// Both the Zoom setter and PinchZoom clamp to this range.
    /// </summary>
    private const double MinZoom = 0.5, MaxZoom = 3;

    private static readonly IBrush NightBrush = new SolidColorBrush(Color.Parse("#0B1B34"));
    private static readonly IBrush DayBrush = new SolidColorBrush(Color.Parse("#3B7DD8"));
    private static readonly IPen RimPen = new Pen(new SolidColorBrush(Color.FromArgb(170, 150, 200, 255)), 1.2);
    private static readonly IPen GridPen = new Pen(new SolidColorBrush(Color.FromArgb(80, 200, 225, 255)), 0.8);
    private static readonly IPen EquatorPen = new Pen(new SolidColorBrush(Color.FromArgb(235, 255, 120, 90)), 1.6);
    private static readonly IPen TropicPen = new Pen(new SolidColorBrush(Color.FromArgb(230, 255, 200, 90)), 1.3, new DashStyle(new[] { 5d, 3 }, 0));
    private static readonly IPen PolarPen = new Pen(new SolidColorBrush(Color.FromArgb(220, 150, 210, 255)), 1.3, new DashStyle(new[] { 5d, 3 }, 0));
    private static readonly IPen AxisPen = new Pen(new SolidColorBrush(Color.FromArgb(230, 235, 240, 255)), 1.5);
    private static readonly IPen OrbitPen = new Pen(new SolidColorBrush(Color.FromArgb(120, 160, 190, 240)), 1.2, new DashStyle(new[] { 4d, 4 }, 0));
    private static readonly IBrush LabelBrush = new SolidColorBrush(Color.Parse("#DCE7FA"));
    private static readonly IBrush HudBrush = new SolidColorBrush(Color.FromArgb(200, 170, 195, 235));
    private static readonly IBrush SunSpotBrush = new SolidColorBrush(Color.Parse("#FFC46B"));
    private static readonly IBrush MarkerBrush = new SolidColorBrush(Color.Parse("#FF6B6B"));
    private static readonly IBrush SeasonBrush = new SolidColorBrush(Color.Parse("#FFD98A"));

    private readonly DispatcherTimer _timer;
    private readonly Stopwatch _clock = new();
    /// <summary>
    /// Position of each pressed pointer; the count chooses drag (one) or pinch (two).
    /// </summary>
    private readonly Dictionary<IPointer, Point> _pointers = new();
    /// <summary>
    /// Star positions as fractions of width and height, scaled to the control at draw time.
    /// </summary>
    private readonly List<Point> _stars = new();
    private double _pinchStartDistance, _pinchStartZoom = 1;
    /// <summary>
    /// Camera elevation in degrees. _camElevTarget is where the camera heads, _camElev is the eased
    /// value that is drawn, and _cameraElevation is the caller's setting, or NaN for the view
    /// default.
    /// </summary>
    private double _camElevTarget = double.NaN;
    private double _camElev = double.NaN;
    private double _cameraElevation = double.NaN;
    private SceneView _view = SceneView.Rotation;
    private int _frameRate = 60;
    private double _zoom = 1;
    private bool _disposed;

    public CelestialView()
    {
        ClipToBounds = true;
        // A fixed seed gives every instance the same star field.
        var random = new Random(7);
        for (var i = 0; i < 140; i++) _stars.Add(new Point(random.NextDouble(), random.NextDouble()));
        // At 60 frames the interval is 1000/60 ≈ 16.7 ms.
        _timer = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(1000.0 / _frameRate) };
        _timer.Tick += (_, _) => Tick();
        _camElevTarget = _camElev = DefaultElevation;
        AttachedToVisualTree += (_, _) =>
        {
            if (_disposed) return;
            // Restarting the clock keeps time spent detached out of the first tick's step.
            _clock.Restart();
            _timer.Start();
        };
        DetachedFromVisualTree += (_, _) => _timer.Stop();
    }

    public event Action<double>? ZoomChanged;

    public SceneRuntime? Scene { get; set; }
    public ModelStrings? Texts { get; set; }
    public bool IsPlaying { get; set; } = true;
    public double Speed { get; set; } = 1;
    public bool ShowLabels { get; set; }
    public bool ShowOrbit { get; set; }
    public bool ShowGraticule { get; set; }
    public bool ShowKeyLatitudes { get; set; }
    public bool ShowHud { get; set; } = true;
    public bool InsetMode { get; set; }
    public bool ExaggerateTilt { get; set; }

    /// <summary>Width at the right that a panel covers (the classroom card); the orbit stays left of it.</summary>
    public double RightInset { get; set; }

    public SceneView View
    {
        get => _view;
        set
        {
            _view = value;
            // _view is set first, so a NaN setting picks the new view's default (24° for
            // revolution, 14° for rotation). The camera then eases there from its current height.
            _camElevTarget = double.IsNaN(_cameraElevation) ? DefaultElevation : _cameraElevation;
            InvalidateVisual();
        }
    }

    public int FrameRate
    {
        get => _frameRate;
        set
        {
            // For example, 300 becomes 240 with a ≈4.2 ms interval, and 5 becomes 12 at ≈83 ms.
            _frameRate = Math.Clamp(value, 12, 240);
            _timer.Interval = TimeSpan.FromMilliseconds(1000.0 / _frameRate);
        }
    }

    /// <summary>Degrees above the orbital plane; NaN = the view's own default.</summary>
    public double CameraElevation
    {
        get => _cameraElevation;
        set
        {
            _cameraElevation = value;
            // Only the target is clamped to 0–89°; the drawn elevation follows it in Tick.
            _camElevTarget = double.IsNaN(value) ? DefaultElevation : Math.Clamp(value, 0, 89);
            InvalidateVisual();
        }
    }

    private double DefaultElevation => _view == SceneView.Revolution ? 24 : 14;

    /// <summary>Orbit angle in degrees: 0 = March equinox, 90 = June solstice, …</summary>
    public double OrbitAngle { get; private set; }

    public double SpinAngle { get; private set; }

    /// <summary>The latitude the close-up lights (InsetMode); the full view follows the orbit.</summary>
    public double DeclinationDeg { get; set; }

    private double TiltDeg => Scene?.TiltDeg ?? 23.5;

    /// <summary>
    /// sin(latitude) = sin(tilt) · sin(orbit angle). With a tilt of 23.5° this gives 0° at angle 0,
    /// 23.5° at 90° and about 16.4° at 45°.
    /// </summary>
    public double SubsolarLatitude =>
        Math.Asin(Math.Sin(TiltDeg * Math.PI / 180) * Math.Sin(OrbitAngle * Math.PI / 180)) * 180 / Math.PI;

    private double LitLatitude => InsetMode ? DeclinationDeg : SubsolarLatitude;

    /// <summary>The calendar day of the orbit angle, counted from the March equinox (20 March).</summary>
    public string CurrentDate
    {
        get
        {
            // The angle's share of a 365.2422-day year is added as days. For example, 90° lands
            // 91.3 days after the start date, shown as month and day.
            var date = new DateTime(2025, 3, 20).AddDays(SceneRuntime.Normalize(OrbitAngle) / 360 * 365.2422);
            return Texts?.IsEnglish == true
                ? date.ToString("MMM d", CultureInfo.InvariantCulture)
                : $"{date.Month}月{date.Day}日";
        }
    }

    /// <summary>
    /// Without Texts the label is the latitude to one decimal, such as "16.4°".
    /// </summary>
    public string DeclinationLabel => Texts?.Latitude(SubsolarLatitude) ?? $"{SubsolarLatitude:0.0}°";

    public double Zoom
    {
        get => _zoom;
        private set
        {
            var z = Math.Clamp(value, MinZoom, MaxZoom);
            // Unchanged values return early, so ZoomChanged fires only on a real change; zooming
            // in while already at 3 does nothing.
            if (Math.Abs(z - _zoom) < 1e-9) return;
            _zoom = z;
            ZoomChanged?.Invoke(z);
            InvalidateVisual();
        }
    }

    public void JumpToOrbit(double deg)
    {
        OrbitAngle = SceneRuntime.Normalize(deg);
        InvalidateVisual();
    }

    public void JumpToSpin(double deg)
    {
        SpinAngle = SceneRuntime.Normalize(deg);
        InvalidateVisual();
    }

    /// <summary>
    /// Steps go through the jump methods, so the result is normalized the same way.
    /// </summary>
    public void StepOrbit(double deltaDeg) => JumpToOrbit(OrbitAngle + deltaDeg);

    public void StepSpin(double deltaDeg) => JumpToSpin(SpinAngle + deltaDeg);

    /// <summary>Back to the start of the year and the day; the caller picks the orbit angle after.</summary>
    public void ResetAnimation()
    {
        OrbitAngle = 0;
        SpinAngle = 0;
        // Restarting the clock stops the next tick from adding time that passed before the reset.
        _clock.Restart();
        InvalidateVisual();
    }

    public void ZoomBy(double factor) => Zoom = _zoom * factor;

    public void ResetView()
    {
        Zoom = 1;
        // Only zoom and camera return to their defaults; the angles stay.
        _camElevTarget = double.IsNaN(_cameraElevation) ? DefaultElevation : _cameraElevation;
    }

    /// <summary>The season whose orbit angle lies within windowDeg of the current one, else null.</summary>
    public SeasonPoint? NearestSeason(double windowDeg)
    {
        SeasonPoint? best = null;
        var bestDistance = double.MaxValue;
        // Without a Scene the list is empty and the result is null. On a tie the earlier season is
        // kept, because only a strictly smaller distance replaces it.
        foreach (var season in Scene?.SeasonsByAngle ?? new List<SeasonPoint>())
        {
            var distance = Math.Abs(SceneRuntime.Normalize(season.AngleDeg - OrbitAngle + 180) - 180);
            if (distance <= windowDeg && distance < bestDistance)
            {
                best = season;
                bestDistance = distance;
            }
        }
        return best;
    }

    /// <summary>
    /// A drag turns the earth: the spin in the rotation view (and the close-up), the orbit in the
    /// revolution view. The camera elevation is never touched.
    /// </summary>
    public void DragBy(double dx, double dy)
    {
        // In the revolution view, 10 px to the right moves the orbit back 3°. Otherwise, 10 px
        // turns the spin forward 5°.
        if (_view == SceneView.Revolution && !InsetMode) StepOrbit(-dx * 0.3);
        else StepSpin(dx * 0.5);
    }

    /// <summary>Two-finger zoom: proportional to the change of the fingers' distance.</summary>
    public static double PinchZoom(double startZoom, double startDistance, double distance)
    {
        // A start distance of 1 px or less would give a near-zero divisor, so the zoom stays put.
        // Otherwise, for example, zoom 1.2 with the fingers going from 100 to 150 px apart gives
        // 1.8.
        if (startDistance <= 1) return startZoom;
        return Math.Clamp(startZoom * distance / startDistance, MinZoom, MaxZoom);
    }

    public void Dispose()
    {
        // The flag stops a later attach from restarting the timer.
        _disposed = true;
        _timer.Stop();
        _pointers.Clear();
    }

    private void Tick()
    {
        // The step is capped at 0.1 s, so after a stall at speed 1 the orbit moves at most 0.6°
        // and the spin at most 6°.
        var dt = Math.Min(0.1, _clock.Elapsed.TotalSeconds);
        _clock.Restart();
        if (IsPlaying)
        {
            OrbitAngle = SceneRuntime.Normalize(OrbitAngle + dt * Speed * 360 / YearSeconds);
            SpinAngle = SceneRuntime.Normalize(SpinAngle + dt * Speed * 360 / DaySeconds);
        }
        // The camera eases toward its target elevation.
        var gap = _camElevTarget - _camElev;
        // Each tick closes 15% of the gap and snaps once the gap is under 0.05°; going from 14°
        // toward 24°, the first tick gives 15.5°. The easing is per tick, so a higher FrameRate
        // settles faster.
        _camElev = Math.Abs(gap) < 0.05 ? _camElevTarget : _camElev + gap * 0.15;
        InvalidateVisual();
    }

    // ------------------------------------------------------------------ pointer input

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        _pointers[e.Pointer] = e.GetPosition(this);
        // Capture keeps moves arriving after the finger leaves the control.
        e.Pointer.Capture(this);
        // A second pointer sets the pinch baseline from the current distance and zoom.
        if (_pointers.Count == 2) StartPinch();
        e.Handled = true;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        // Moves of pointers that were not pressed here, such as a hovering mouse, are ignored.
        if (!_pointers.TryGetValue(e.Pointer, out var last)) return;
        var position = e.GetPosition(this);
        _pointers[e.Pointer] = position;
        // One pointer drags by its step since its last position, and two pointers pinch against
        // the baseline. With three or more, nothing happens.
        if (_pointers.Count == 1) DragBy(position.X - last.X, position.Y - last.Y);
        else if (_pointers.Count == 2) Zoom = PinchZoom(_pinchStartZoom, _pinchStartDistance, PointerDistance());
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        _pointers.Remove(e.Pointer);
        e.Pointer.Capture(null);
        // Going from three pointers to two resets the baseline so the zoom does not jump. A single
        // remaining pointer drags on from its stored position.
        if (_pointers.Count == 2) StartPinch();
    }

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        // Each wheel event zooms by one fixed factor of 1.1, whatever the size of the delta.
        ZoomBy(e.Delta.Y > 0 ? 1.1 : 1 / 1.1);
        e.Handled = true;
    }

    private void StartPinch()
    {
        _pinchStartDistance = PointerDistance();
        _pinchStartZoom = _zoom;
    }

    private double PointerDistance()
    {
        // Uses the first two tracked pointers. Fewer than two give 0, which PinchZoom treats as no
        // change.
        using var it = _pointers.Values.GetEnumerator();
        if (!it.MoveNext()) return 0;
        var a = it.Current;
        if (!it.MoveNext()) return 0;
        var b = it.Current;
        return Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
    }

    // ------------------------------------------------------------------ drawing

    public override void Render(DrawingContext ctx)
    {
        var size = Bounds.Size;
        // A control smaller than 20 px either way, or one without a Scene, draws nothing at all.
        if (size.Width < 20 || size.Height < 20 || Scene is null) return;
        ctx.FillRectangle(new SolidColorBrush(Color.Parse(InsetMode ? "#081020" : "#05070F")), new Rect(size));
        if (!InsetMode) DrawStars(ctx, size);

        // Elevation turns the scene about the screen's x axis.
        var camera = Matrix4x4.CreateRotationX((float)(_camElev * Math.PI / 180));
        // The exaggerated 40° tilt applies only to the full view; the close-up always uses the
        // scene's tilt.
        var tilt = (ExaggerateTilt && !InsetMode ? 40 : TiltDeg) * Math.PI / 180;
        // The close-up always uses the rotation drawing, even when View is Revolution.
        if (_view == SceneView.Revolution && !InsetMode) DrawRevolution(ctx, size, camera, tilt);
        else DrawRotation(ctx, size, camera, tilt);

        if (ShowHud && !InsetMode) DrawHud(ctx, size);
    }

    private void DrawStars(DrawingContext ctx, Size size)
    {
        var brush = new SolidColorBrush(Color.FromArgb(120, 210, 225, 255));
        // Every seventh star is drawn larger.
        for (var i = 0; i < _stars.Count; i++)
            ctx.DrawEllipse(brush, null, new Point(_stars[i].X * size.Width, _stars[i].Y * size.Height), i % 7 == 0 ? 1.3 : 0.7, i % 7 == 0 ? 1.3 : 0.7);
    }

    /// <summary>The globe alone, its axis leaning toward the sun on the left.</summary>
    private void DrawRotation(DrawingContext ctx, Size size, Matrix4x4 camera, double tilt)
    {
        var center = new Point(size.Width / 2, size.Height / 2);
        // For example, 800×600 at zoom 1 gives a radius of 600 · 0.34 = 204 px.
        var radius = Math.Min(size.Width, size.Height) * (InsetMode ? 0.36 : 0.34) * _zoom;
        var tiltMatrix = Matrix4x4.CreateRotationZ((float)tilt);
        // With System.Numerics row vectors the leftmost matrix acts first: the spin about the
        // earth's axis, then the tilt about z, then the camera.
        var earth = Matrix4x4.CreateRotationY((float)(SpinAngle * Math.PI / 180)) * tiltMatrix * camera;
        // The sun comes from the left and a little from the front, at the lit latitude.
        var lat = LitLatitude * Math.PI / 180;
        const double toward = 20 * Math.PI / 180;
        // A unit vector at latitude lat, on the left and 20° out of the screen plane. It gets the
        // tilt and camera but not the spin, so the lit side stays put while the globe turns.
        var sunPre = new Vector3((float)(-Math.Cos(lat) * Math.Cos(toward)), (float)Math.Sin(lat), (float)(Math.Cos(lat) * Math.Sin(toward)));
        var sun = Vector3.Transform(sunPre, tiltMatrix * camera);
        DrawGlobe(ctx, center, radius, earth, sun, detailed: true);
    }

    /// <summary>The sun in the middle, the orbit around it and the earth with its axis fixed in space.</summary>
    private void DrawRevolution(DrawingContext ctx, Size size, Matrix4x4 camera, double tilt)
    {
        // Centred in the width the panel leaves free, so the earth is never under the panel.
        var width = size.Width - RightInset;
        var center = new Point(width / 2, size.Height / 2);
        // For example, with a free width of 1000 and a height of 600 at zoom 1, the orbit radius
        // is min(400, 510) = 400, the sun radius 52 and the earth radius 48.
        var orbitRadius = Math.Min(width * 0.40, size.Height * 0.85) * _zoom;
        var sunRadius = Math.Max(10, orbitRadius * 0.13);

        // Maps an orbit angle to a point on the unit circle in the x–z plane, turned by the
        // camera. Its z is returned as depth to decide whether the earth or the sun is drawn
        // first.
        Point OnOrbit(double deg, out float depth)
        {
            var a = deg * Math.PI / 180;
            var p = Vector3.Transform(new Vector3((float)Math.Sin(a), 0, (float)Math.Cos(a)), camera);
            depth = p.Z;
            return new Point(center.X + p.X * orbitRadius, center.Y - p.Y * orbitRadius);
        }

        if (ShowOrbit)
        {
            var orbit = new StreamGeometry();
            using (var g = orbit.Open())
            {
                g.BeginFigure(OnOrbit(0, out _), false);
                // 120 steps of 3° walk the full circle before the figure is closed.
                for (var i = 1; i <= 120; i++) g.LineTo(OnOrbit(i * 3, out _));
                g.EndFigure(true);
            }
            ctx.DrawGeometry(null, OrbitPen, orbit);
        }

        foreach (var season in Scene!.SeasonsByAngle)
        {
            var p = OnOrbit(season.AngleDeg, out _);
            ctx.DrawEllipse(SeasonBrush, null, p, 3.5, 3.5);
            if (ShowLabels) DrawText(ctx, Text(season.Key), p.X, p.Y + 8, 11.5, SeasonBrush, center: true);
        }

        var earthCenter = OnOrbit(OrbitAngle, out var earthDepth);
        var earthRadius = Math.Max(12, orbitRadius * 0.12);
        var a0 = OrbitAngle * Math.PI / 180;
        // The sun lies opposite the earth's place on the orbit, so its direction seen from the
        // earth is the negated orbit vector.
        var sunWorld = new Vector3((float)-Math.Sin(a0), 0, (float)-Math.Cos(a0));
        var sunCam = Vector3.Transform(sunWorld, camera);
        var earth = Matrix4x4.CreateRotationY((float)(SpinAngle * Math.PI / 180)) * Matrix4x4.CreateRotationZ((float)tilt) * camera;

        // Whichever is farther from the viewer is drawn first.
        if (earthDepth < 0) DrawGlobe(ctx, earthCenter, earthRadius, earth, sunCam, detailed: false);
        DrawSun(ctx, center, sunRadius);
        if (earthDepth >= 0) DrawGlobe(ctx, earthCenter, earthRadius, earth, sunCam, detailed: false);
        if (ShowLabels) DrawText(ctx, Text("sun"), center.X, center.Y + sunRadius + 6, 12, SunSpotBrush, center: true);
    }

    private static void DrawSun(DrawingContext ctx, Point center, double radius)
    {
        var glow = new RadialGradientBrush();
        glow.GradientStops.Add(new GradientStop(Color.FromArgb(120, 255, 196, 90), 0.35));
        glow.GradientStops.Add(new GradientStop(Color.FromArgb(0, 255, 160, 60), 1));
        ctx.DrawEllipse(glow, null, center, radius * 2.4, radius * 2.4);
        var body = new RadialGradientBrush();
        body.GradientStops.Add(new GradientStop(Color.Parse("#FFF6D0"), 0));
        body.GradientStops.Add(new GradientStop(Color.Parse("#FFB640"), 1));
        ctx.DrawEllipse(body, null, center, radius, radius);
    }

    /// <summary>
    /// A globe: night disc, the sunlit part (bounded by the limb and the projected terminator),
    /// then graticule, key latitudes, axis and the marker of a place that turns with the spin.
    /// earth maps earth-fixed unit vectors to camera space; sun is the camera-space sun direction.
    /// </summary>
    private void DrawGlobe(DrawingContext ctx, Point c, double r, Matrix4x4 earth, Vector3 sun, bool detailed)
    {
        // The night disc goes first and the lit area on top, so whatever LitRegion leaves out
        // stays dark.
        ctx.DrawEllipse(NightBrush, null, c, r, r);
        ctx.DrawGeometry(DayBrush, null, LitRegion(c, r, sun));

        var runtime = Scene!;
        if (ShowGraticule)
        {
            foreach (var line in runtime.Meridians) DrawCurve(ctx, c, r, earth, line, GridPen);
            foreach (var line in runtime.Parallels) DrawCurve(ctx, c, r, earth, line, GridPen);
        }
        if (ShowKeyLatitudes)
        {
            DrawCurve(ctx, c, r, earth, runtime.Equator, EquatorPen, detailed && ShowLabels ? Text("lat.equator") : null);
            DrawCurve(ctx, c, r, earth, runtime.Tropics[0], TropicPen, detailed && ShowLabels ? Text("lat.tropicN") : null);
            DrawCurve(ctx, c, r, earth, runtime.Tropics[1], TropicPen, detailed && ShowLabels ? Text("lat.tropicS") : null);
            DrawCurve(ctx, c, r, earth, runtime.PolarCircles[0], PolarPen, detailed && ShowLabels ? Text("lat.arctic") : null);
            DrawCurve(ctx, c, r, earth, runtime.PolarCircles[1], PolarPen, detailed && ShowLabels ? Text("lat.antarctic") : null);
        }
        ctx.DrawEllipse(null, RimPen, c, r, r);

        // The earth-fixed y axis is the north pole; the axis line runs 1.3 radii each way from the
        // centre.
        var pole = Vector3.Transform(Vector3.UnitY, earth);
        var north = new Point(c.X + pole.X * r * 1.3, c.Y - pole.Y * r * 1.3);
        ctx.DrawLine(AxisPen, new Point(c.X - pole.X * r * 1.3, c.Y + pole.Y * r * 1.3), north);
        if (ShowLabels) DrawText(ctx, Text("northShort"), north.X, north.Y - 16, 12, LabelBrush, center: true);

        // A fixed earth-fixed point that turns with the spin; it is drawn only while on the near
        // side (z > 0).
        var place = Vector3.Transform(SceneRuntime.Unit(40, 116), earth);
        if (place.Z > 0) ctx.DrawEllipse(MarkerBrush, null, Project(c, r, place), detailed ? 4 : 2.2, detailed ? 4 : 2.2);
        // The subsolar spot appears only on the detailed globe, and only when the sun faces the
        // viewer.
        if (detailed && sun.Z > 0) ctx.DrawEllipse(SunSpotBrush, null, Project(c, r, sun), 5, 5);
    }

    private static Point Project(Point c, double r, Vector3 v) => new(c.X + v.X * r, c.Y - v.Y * r);

    /// <summary>
    /// The lit part of the visible disc. In a frame whose u axis points to the sun on screen it
    /// is the limb's half on the sun side closed by the terminator, the half-ellipse
    /// u = −sun.Z · r · sin t, v = r · cos t.
    /// </summary>
    private static StreamGeometry LitRegion(Point c, double r, Vector3 sun)
    {
        // su is the length of the sun direction on screen. ux, uy is its unit vector, with y
        // flipped for screen coordinates; it falls back to +x when the sun points straight at or
        // away from the viewer.
        var su = Math.Sqrt(sun.X * sun.X + sun.Y * sun.Y);
        var ux = su > 1e-6 ? sun.X / su : 1;
        var uy = su > 1e-6 ? -sun.Y / su : 0;
        // Map turns (u, v) into screen points, with v at right angles to u.
        Point Map(double u, double v) => new(c.X + u * ux - v * uy, c.Y + u * uy + v * ux);
        var geometry = new StreamGeometry();
        using (var g = geometry.Open())
        {
            // The first loop walks the sun-side half of the limb from v = −r to v = +r.
            g.BeginFigure(Map(0, -r), true);
            for (var i = 1; i <= 36; i++)
            {
                var phi = -Math.PI / 2 + Math.PI * i / 36;
                g.LineTo(Map(r * Math.Cos(phi), r * Math.Sin(phi)));
            }
            // The second loop returns along the terminator, and the sun vector is unit length.
            // With sun.Z = 0 the terminator is the straight line u = 0 and half the disc is lit.
            // With sun.Z = 1 it bulges to the far side and the whole disc is lit. With sun.Z = −1
            // it lies on the limb and nothing is lit.
            for (var i = 1; i <= 36; i++)
            {
                var t = Math.PI * i / 36;
                g.LineTo(Map(-sun.Z * r * Math.Sin(t), r * Math.Cos(t)));
            }
            g.EndFigure(true);
        }
        return geometry;
    }

    /// <summary>Draws the visible (front-facing) runs of a line on the globe, labelled at its rightmost point.</summary>
    private static void DrawCurve(DrawingContext ctx, Point c, double r, Matrix4x4 earth, Vector3[] line, IPen pen, string? label = null)
    {
        var geometry = new StreamGeometry();
        Point? labelAt = null;
        using (var g = geometry.Open())
        {
            var open = false;
            foreach (var unit in line)
            {
                var v = Vector3.Transform(unit, earth);
                // Points behind the globe (z < 0) end the current run, so hidden stretches are
                // left out.
                if (v.Z < 0)
                {
                    if (open) g.EndFigure(false);
                    open = false;
                    continue;
                }
                var p = Project(c, r, v);
                if (labelAt is null || p.X > labelAt.Value.X) labelAt = p;
                if (!open) g.BeginFigure(p, false);
                else g.LineTo(p);
                open = true;
            }
            if (open) g.EndFigure(false);
        }
        ctx.DrawGeometry(null, pen, geometry);
        // The label sits 6 px right of and 8 px above that point, in the pen's colour.
        if (label != null && labelAt is { } at) DrawText(ctx, label, at.X + 6, at.Y - 8, 11, pen.Brush ?? LabelBrush, center: false);
    }

    private void DrawHud(DrawingContext ctx, Size size)
    {
        var lines = new[]
        {
            Text("hud.date") + "  " + CurrentDate,
            Text("hud.orbit") + $"  {OrbitAngle:0}°",
            Text("hud.spin") + $"  {SpinAngle:0}°",
            Text("hud.subsolar") + "  " + DeclinationLabel,
        };
        // Four lines start at x 18, y 14, and are 19 px apart.
        for (var i = 0; i < lines.Length; i++) DrawText(ctx, lines[i], 18, 14 + i * 19, 11.5, HudBrush, center: false);
    }

    /// <summary>
    /// A null Texts, or a null result from it, shows the key itself.
    /// </summary>
    private string Text(string key) => Texts?[key] ?? key;

    private static void DrawText(DrawingContext ctx, string text, double x, double y, double fontSize, IBrush brush, bool center)
    {
        // Blank text is skipped; centred text is shifted left by half its measured width.
        if (string.IsNullOrWhiteSpace(text)) return;
        var ft = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, Typeface.Default, fontSize, brush);
        ctx.DrawText(ft, new Point(center ? x - ft.Width / 2 : x, y));
    }
}
