/*
 * Draws a world map as an Avalonia control, either as a flat equirectangular map or as a globe
 * that can be rotated, using zone, coastline, plate, continent, border and label data passed in at
 * construction. Render picks the flat path or the sphere path from the mode, and both paths share
 * the pen, brush, text, name-picking and midpoint helpers. The Show* properties, Mode, ResetView
 * and the zoom calls change state, then repaint and raise StateChanged. Pointer drags change yaw
 * and pitch, and the wheel sets a zoom target that a 16 ms dispatcher timer eases toward.
 * Projected work is cached at three levels: unit vectors per line for the life of the view, sphere
 * geometry until the rounded view key changes, and flat geometry until the rounded canvas size
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Numerics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using EarthModelStudio.ModelSdk;

namespace QuabeTec.EarthModels
{
    /// <summary>
    /// 地理图景主视图：平面等经纬投影 / 球面地球仪（拖拽 + 滚轮缩放）。
    /// 绘制：海洋 → 气候带色带 → 回/极归线 → 海岸线 → 板块 → 大陆轮廓 → 国界 → 标注。
    /// 全部为向量绘制，无图片资源。
    /// </summary>
    public sealed class GeographyView : Control
    {
        /// <summary>
        /// Raised after every visible state change: layer toggles, mode, drag, each zoom-animation
        /// tick and reset. A listener therefore hears it about every 16 ms while a zoom is easing.
        /// </summary>
        public event Action? StateChanged;

        /// <summary>
        /// Set once in the constructor. The unit-vector cache is keyed by list position (for
        /// example "coast:3") and is never cleared, so these lists must keep their contents for the
        /// life of the view.
        /// </summary>
        private readonly GeoScene _scene;
        private readonly GeoData _coast;
        private readonly PlateData _plates;
        private readonly ContinentData _continents;
        private readonly BorderData _borders;
        private readonly LabelData _labels;

        // ---------- 状态 ----------
        private double _yawDeg = 10d;     // 绕 Y 轴（东西旋转）
        private double _pitchDeg = 15d;   // 绕 X 轴（南北倾角）
        private double _zoom = 1.0;       // 球面缩放倍率
        private double _zoomTarget = 1.0;      // 缩放目标（平滑追赶）
        private DispatcherTimer? _zoomTimer;   // 本地缩放动画定时器（非模型时间）
        private bool _showZones = true;
        private bool _showCoast = true;
        private bool _showPlates;       // 板块分区图层
        private bool _showContinents = true;
        private bool _showBorders = true;
        private bool _showLabels = true;
        /// <summary>
        /// Position of the previous press or move. Each move measures its rotation delta from here
        /// and then overwrites it.
        /// </summary>
        private Point _lastPointer;
        /// <summary>
        /// Set only by a left-button press and cleared by any release.
        /// </summary>
        private bool _dragging;
        private GeoMode _mode;

        /// <summary>
        /// Shared by every instance and built once in the static constructor. Per-call pens and
        /// brushes, such as zone fills and border pens, are created inside the draw methods
        /// instead.
        /// </summary>
        private static readonly IBrush BgBrush;
        private static readonly IPen CoastPen;
        private static readonly IPen ContinentPen;
        private static readonly IBrush MainlandBrush;
        private static readonly IPen TropicPen;
        private static readonly IPen PolarPen;
        private static readonly IPen ZoneEdgePen;
        private static readonly IPen EquatorPen;
        private static readonly IPen GridPen;
        private static readonly IBrush ContinentBrush;
        private static readonly IBrush OceanBrush;

        static GeographyView()
        {
            // Vertical gradient from the top edge to the bottom edge, darkening downward.
            var bg = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
            };
            bg.GradientStops.Add(new GradientStop(Color.Parse("#0B1726"), 0.0));
            bg.GradientStops.Add(new GradientStop(Color.Parse("#060D18"), 1.0));
            BgBrush = bg;

            // Round joins and caps stop short coastline segments from showing notches or spikes at
            // sharp turns.
            CoastPen = new Pen(new SolidColorBrush(Color.FromArgb(250, 236, 246, 255)), 1.75)
            {
                LineJoin = PenLineJoin.Round,
                LineCap = PenLineCap.Round
            };
            ContinentPen = new Pen(new SolidColorBrush(Color.FromArgb(240, 255, 210, 74)), 2)
            {
                LineJoin = PenLineJoin.Round,
                LineCap = PenLineCap.Round
            };
            MainlandBrush = new SolidColorBrush(Color.FromRgb(255, 218, 110));
            TropicPen = new Pen(new SolidColorBrush(Color.FromArgb(220, 255, 190, 100)), 1.3);
            PolarPen = new Pen(new SolidColorBrush(Color.FromArgb(210, 150, 205, 255)), 1.3);
            ZoneEdgePen = new Pen(new SolidColorBrush(Color.FromArgb(110, 200, 225, 255)), 0.9);
            // Dashed 6 on, 4 off, so the equator stands apart from the solid tropic and polar
            // lines.
            EquatorPen = new Pen(new SolidColorBrush(Color.FromArgb(240, 120, 226, 255)), 1.8,
                new DashStyle(new[] { 6d, 4 }, 0));
            GridPen = new Pen(new SolidColorBrush(Color.FromArgb(46, 150, 190, 240)), 0.8);
            ContinentBrush = new SolidColorBrush(Color.FromArgb(248, 236, 245, 255));
            OceanBrush = new SolidColorBrush(Color.FromArgb(220, 130, 190, 245));
        }

        /// <summary>
        /// Stores the data sources and sets no view state. ClipToBounds keeps the globe halo, which
        /// reaches 1.14 times the radius, and any labels near the edge inside the control.
        /// Focusable lets the control take focus.
        /// </summary>
        public GeographyView(IModelContext context, GeoScene scene, GeoData coast, PlateData plates, ContinentData continents, BorderData borders, LabelData labels)
        {
            _scene = scene;
            _coast = coast;
            _plates = plates;
            _continents = continents;
            _borders = borders;
            _labels = labels;
            ClipToBounds = true;
            Focusable = true;
        }

        // ---------- 外部可调 ----------
        public bool ShowZones
        {
            get => _showZones;
            // Each layer setter repaints and raises StateChanged even when the new value equals
            // the old one.
            set { _showZones = value; Redraw(); }
        }

        public bool ShowCoast
        {
            get => _showCoast;
            set { _showCoast = value; Redraw(); }
        }

        /// <summary>板块分区图层（开启后叠加板块边界）。</summary>
        public bool ShowPlates
        {
            get => _showPlates;
            set { _showPlates = value; Redraw(); }
        }

        public bool ShowContinents
        {
            get => _showContinents;
            set { _showContinents = value; Redraw(); }
        }

        public bool ShowBorders
        {
            get => _showBorders;
            set { _showBorders = value; Redraw(); }
        }

        public bool ShowLabels
        {
            get => _showLabels;
            set { _showLabels = value; Redraw(); }
        }

        public GeoMode Mode
        {
            get => _mode;
            // Yaw, pitch and zoom are left untouched, so switching back to the globe restores the
            // last orientation.
            set { _mode = value; InvalidateVisual(); StateChanged?.Invoke(); }
        }

        public double Zoom
        {
            // Returns the target rather than the animated _zoom. Reading Zoom mid-animation
            // therefore gives where the view is heading, and the wheel handler multiplies this
            // value so quick notches accumulate.
            get => _zoomTarget;
            // Out-of-range values are clamped: setting 5 stores 4, and 0.2 stores 0.55. The timer
            // then eases _zoom toward the clamped value.
            set { _zoomTarget = Math.Clamp(value, 0.55, 4d); EnsureAnimating(); }
        }

        /// <summary>外部直接定值（如重置到 1.0），跳过动画。</summary>
        public void SetZoomImmediate(double value)
        {
            _zoomTarget = Math.Clamp(value, 0.55, 4d);
            // Sets both values equal. If the timer is still running, its next tick sees a zero
            // gap, snaps and stops the timer.
            _zoom = _zoomTarget;
            Redraw();
        }

        /// <summary>
        /// Common path for any state change: schedules a repaint, then notifies listeners.
        /// </summary>
        private void Redraw()
        {
            InvalidateVisual();
            StateChanged?.Invoke();
        }

        private void EnsureAnimating()
        {
            // Created on first use and reused afterward. It ticks every 16 ms at Render priority,
            // and each tick calls StepZoom.
            _zoomTimer ??= new DispatcherTimer(TimeSpan.FromMilliseconds(16), DispatcherPriority.Render, (_, _) => StepZoom());
            // Started only when idle, so a burst of wheel events keeps a single timer running.
            if (!_zoomTimer.IsEnabled) _zoomTimer.Start();
        }

        private void StepZoom()
        {
            // Eases exponentially: each tick closes 28% of the remaining gap. Going from 1 to 2
            // gives 1.28, 1.4816, 1.6268 and so on. The gap falls below 0.0015 after about 20
            // ticks, roughly 320 ms.
            var d = _zoomTarget - _zoom;
            if (Math.Abs(d) < 0.0015)
            {
                // Snaps to the exact target so the final value has no leftover fraction, then
                // stops the timer.
                _zoom = _zoomTarget;
                _zoomTimer?.Stop();
                Redraw();
                return;
            }
            _zoom += d * 0.28;
            Redraw();
        }

        /// <summary>停止缩放动画计时器。</summary>
        public void StopAnimation()
        {
            // Leaves _zoom wherever the easing had reached. A later Zoom set starts the timer
            // again.
            _zoomTimer?.Stop();
        }

        /// <summary>文字缩放倍率（随缩放变化）。</summary>
        private double TextScale => Math.Clamp(_zoom, 0.85, 2.4);

        /// <summary>
        /// Does not stop a running zoom timer. Its next tick finds no gap and stops itself.
        /// </summary>
        public void ResetView()
        {
            _yawDeg = 10d;
            _pitchDeg = 15d;
            _zoom = 1.0;
            _zoomTarget = 1.0;
            Redraw();
        }

        // ---------- 交互 ----------
        protected override void OnPointerPressed(PointerPressedEventArgs e)
        {
            base.OnPointerPressed(e);
            // Only the left button starts a drag. Other buttons still reach the base handler.
            if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
            _lastPointer = e.GetPosition(this);
            _dragging = true;
            // Capture keeps move and release events arriving while the pointer is outside the
            // control.
            e.Pointer.Capture(this);
        }

        protected override void OnPointerMoved(PointerEventArgs e)
        {
            base.OnPointerMoved(e);
            // In flat mode a drag is recorded but changes nothing, so yaw and pitch keep their
            // globe values.
            if (!_dragging || _mode == GeoMode.Flat2D) return;
            var p = e.GetPosition(this);
            var dx = p.X - _lastPointer.X;
            var dy = p.Y - _lastPointer.Y;
            _lastPointer = p;
            // 0.42 degrees per pixel, so a 100 px drag to the right adds 42° of yaw. Yaw itself is
            // unbounded and is folded only for the readout.
            _yawDeg += dx * 0.42;
            // Screen Y grows downward, so dragging down lowers pitch. Pitch is clamped to ±85°, so
            // the view never tips over a pole.
            _pitchDeg = Math.Clamp(_pitchDeg - dy * 0.42, -85d, 85d);
            InvalidateVisual();
            StateChanged?.Invoke();
        }

        protected override void OnPointerReleased(PointerReleasedEventArgs e)
        {
            base.OnPointerReleased(e);
            _dragging = false;
            // Any release ends the drag and frees the capture, whichever button is involved.
            e.Pointer.Capture(null);
        }

        protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
        {
            base.OnPointerWheelChanged(e);
            // 目标倍率：支持连续滚轮累积（连续滚动平滑叠加）
            Zoom = _zoomTarget * (1d + e.Delta.Y * 0.12);
            // Marking the event handled keeps the wheel from also scrolling an enclosing control.
            e.Handled = true;
        }

        // ---------- 绘制 ----------
        public override void Render(DrawingContext ctx)
        {
            var size = Bounds.Size;
            // Below 40 px in either dimension nothing is drawn at all, not even the background.
            if (size.Width < 40 || size.Height < 40) return;

            // 背景
            ctx.FillRectangle(BgBrush, new Rect(size));

            if (_mode == GeoMode.Flat2D)
            {
                RenderFlat(ctx, size);
            }
            else
            {
                RenderSphere(ctx, size);
            }
        }

        // ================= 球面模式 =================
        private void RenderSphere(DrawingContext ctx, Size size)
        {
            // The centre sits at 52% of the height rather than 50%.
            var cx = (float)(size.Width * 0.5);
            var cy = (float)(size.Height * 0.52);
            // The radius stops growing at zoom 1.6. On an 800×600 control, zoom 1 gives r = 240
            // and zoom 3 gives 600×0.4×1.6 = 384. Zoom above 1.6 still enlarges text through
            // TextScale.
            var r = (float)(Math.Min(size.Width, size.Height) * 0.4 * Math.Min(_zoom, 1.6));
            // The globe is skipped when the radius is under 12 px, after the background has
            // already been filled.
            if (r < 12f) return;

            // Pitch is negated so that dragging down tilts the view as described in
            // OnPointerMoved. With System.Numerics row vectors, Multiply(rotY, rotX) applies yaw
            // first, then pitch.
            var rotX = Matrix4x4.CreateRotationX((float)(-_pitchDeg * Math.PI / 180d));
            var rotY = Matrix4x4.CreateRotationY((float)(_yawDeg * Math.PI / 180d));
            var m = Matrix4x4.Multiply(rotY, rotX);

            // 1) 海洋球体（径向渐变 + 外辉光）
            DrawOceanDisc(ctx, cx, cy, r);

            // 1.5) 几何缓存：仅视角/缩放/尺寸/图层开关变化时重建
            var key = FormattableString.Invariant($"{Math.Round(_yawDeg * 2) / 2}|{Math.Round(_pitchDeg * 2) / 2}|{Math.Round(_zoom, 3)}|{Math.Round(size.Width)}|{Math.Round(size.Height)}|{(_showZones ? 1 : 0)}{(_showCoast ? 1 : 0)}{(_showPlates ? 1 : 0)}{(_showContinents ? 1 : 0)}");
            // Yaw and pitch are rounded to half degrees, zoom to 3 decimals and size to whole
            // pixels, and the key also carries four layer flags. For example, yaw 10.1 and 10.2
            // both give "10", so small drags reuse geometry built at the earlier angle. Borders,
            // plates and labels are not in the key because they are reprojected every frame.
            var stale = key != _sphereKey;
            if (stale)
            {
                _sphereKey = key;
                _sphereCoast = null;
                _sphereContinents = null;
                // A stale key drops every cached sphere geometry at once. Only the unit vectors in
                // _unitCache survive.
                _sphereBands.Clear();
                _spherePlates.Clear();
            }

            // 2) 气候带（各带一条 3D 几何，缓存）
            if (_showZones)
            {
                foreach (var z in _scene.Zones)
                {
                    var bandKey = "band:" + z.Id;
                    // Each band is rebuilt when the key changed or when it is not yet cached, for
                    // example after zones were switched on under an unchanged key.
                    if (stale || !_sphereBands.TryGetValue(bandKey, out var band))
                    {
                        var sg = new StreamGeometry();
                        using (var c = sg.Open())
                        {
                            AppendBand(c, m, cx, cy, r, z.LatMin, z.LatMax);
                        }
                        band = sg;
                        _sphereBands[bandKey] = band;
                    }
                    // ZoneFill creates a new brush on every call, so only the geometry is cached
                    // here.
                    ctx.DrawGeometry(ZoneFill(z.Id), null, band);
                }
                // Edge, equator, tropic and polar lines are projected fresh each frame, not
                // cached.
                DrawZoneLines3D(ctx, m, cx, cy, r);
            }

            // 3) 海岸线（3D 投影；缓存）
            if (_showCoast)
            {
                // The coast outline is built once per key as one geometry, then stroked with a
                // single pen.
                if (stale || _sphereCoast == null)
                    _sphereCoast = BuildCoast(m, cx, cy, r);
                ctx.DrawGeometry(null, CoastPen, _sphereCoast);
            }

            // 4.5) 板块分区
            if (_showPlates) DrawPlates3D(ctx, m, cx, cy, r);

            // 4) 大陆轮廓（3D 投影；缓存）
            if (_showContinents)
            {
                // Drawn after plates, so continent outlines sit above plate boundaries and plate
                // labels.
                if (stale || _sphereContinents == null)
                    _sphereContinents = BuildContinents(m, cx, cy, r);
                ctx.DrawGeometry(null, ContinentPen, _sphereContinents);
            }

            // 5) 国界（含中途接缝点）
            if (_showBorders) DrawBorders3D(ctx, m, cx, cy, r);

            // 6) 标注
            if (_showLabels) DrawLabels3D(ctx, m, cx, cy, r);

            // 外轮廓高光
            ctx.DrawEllipse(null, new Pen(new SolidColorBrush(Color.FromArgb(200, 150, 200, 255)), 1.4),
                new Point(cx, cy), r, r);

            // Norm folds yaw into the range 0–180, so yaw 200 reads as 160 and -30 reads as 30.
            // Pitch is printed as is.
            DrawReadout(ctx, size, $"球面 · {Norm(_yawDeg):0}°E {_pitchDeg:0}°");
        }

        /// <summary>
        /// Paints three ellipses, all with brushes built on each call: an outer halo ring, the
        /// shaded ocean body and a soft highlight.
        /// </summary>
        private static void DrawOceanDisc(DrawingContext ctx, float cx, float cy, float r)
        {
            var halo = new RadialGradientBrush
            {
                Center = new RelativePoint(0.5, 0.5, RelativeUnit.Relative),
                GradientOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative),
                RadiusX = new RelativeScalar(0.5, RelativeUnit.Relative),
                RadiusY = new RelativeScalar(0.5, RelativeUnit.Relative),
            };
            halo.GradientStops.Add(new GradientStop(Color.FromArgb(0, 90, 160, 255), 0.82));
            halo.GradientStops.Add(new GradientStop(Color.FromArgb(70, 90, 170, 255), 0.94));
            halo.GradientStops.Add(new GradientStop(Color.FromArgb(0, 90, 170, 255), 1.0));
            // The halo is transparent out to 0.82 of 1.14r (about 0.93r). It peaks at 0.94 of
            // 1.14r (about 1.07r) and fades again at 1.14r, which leaves a glowing ring around the
            // rim.
            ctx.DrawEllipse(halo, null, new Point(cx, cy), r * 1.14, r * 1.14);

            // The gradient centre is offset to the upper left at (0.34, 0.30) with a 0.95 radius,
            // so the disc darkens toward the lower right.
            var body = new RadialGradientBrush
            {
                Center = new RelativePoint(0.34, 0.30, RelativeUnit.Relative),
                GradientOrigin = new RelativePoint(0.34, 0.30, RelativeUnit.Relative),
                RadiusX = new RelativeScalar(0.95, RelativeUnit.Relative),
                RadiusY = new RelativeScalar(0.95, RelativeUnit.Relative),
            };
            body.GradientStops.Add(new GradientStop(Color.Parse("#1B4A78"), 0.0));
            body.GradientStops.Add(new GradientStop(Color.Parse("#123A5E"), 0.35));
            body.GradientStops.Add(new GradientStop(Color.Parse("#0B2440"), 0.68));
            body.GradientStops.Add(new GradientStop(Color.Parse("#05121F"), 1.0));
            ctx.DrawEllipse(body, null, new Point(cx, cy), r, r);

            // A small highlight of radius 0.30 near the upper left, fading to transparent.
            var glow = new RadialGradientBrush
            {
                Center = new RelativePoint(0.30, 0.26, RelativeUnit.Relative),
                GradientOrigin = new RelativePoint(0.30, 0.26, RelativeUnit.Relative),
                RadiusX = new RelativeScalar(0.30, RelativeUnit.Relative),
                RadiusY = new RelativeScalar(0.30, RelativeUnit.Relative),
            };
            glow.GradientStops.Add(new GradientStop(Color.FromArgb(70, 180, 220, 255), 0.0));
            glow.GradientStops.Add(new GradientStop(Color.FromArgb(0, 180, 220, 255), 1.0));
            ctx.DrawEllipse(glow, null, new Point(cx, cy), r, r);
        }

        private void DrawZoneLines3D(DrawingContext ctx, Matrix4x4 m, float cx, float cy, float r)
        {
            foreach (var z in _scene.Zones)
            {
                // Both edges of every zone are drawn, so a latitude shared by two neighbouring
                // zones is stroked twice.
                DrawParallel3D(ctx, m, cx, cy, r, z.LatMin, ZoneEdgePen);
                DrawParallel3D(ctx, m, cx, cy, r, z.LatMax, ZoneEdgePen);
            }
            DrawParallel3D(ctx, m, cx, cy, r, 0, EquatorPen);
            DrawParallel3D(ctx, m, cx, cy, r, _scene.TropicDeg, TropicPen);
            DrawParallel3D(ctx, m, cx, cy, r, -_scene.TropicDeg, TropicPen);
            // Polar circles sit at 90 minus the tropic latitude. A TropicDeg of 23.44 puts them at
            // ±66.56.
            DrawParallel3D(ctx, m, cx, cy, r, 90d - _scene.TropicDeg, PolarPen);
            DrawParallel3D(ctx, m, cx, cy, r, -(90d - _scene.TropicDeg), PolarPen);
        }

        private static void DrawParallel3D(DrawingContext ctx, Matrix4x4 m, float cx, float cy, float r, double lat, IPen pen)
        {
            var pts = new List<double[]>(145);
            // 145 points spaced 2.5° apart from -180 to 180. The first and last points share a
            // position, so the open polyline still closes into a full circle.
            for (var i = 0; i <= 144; i++)
            {
                pts.Add(new[] { -180d + 360d * i / 144, lat });
            }
            DrawGeo3D(ctx, pts, m, cx, cy, r, pen, false);
        }

        /// <summary>海岸线 3D 投影几何（视角/缩放不变则复用）。</summary>
        private Avalonia.Media.Geometry BuildCoast(Matrix4x4 m, float cx, float cy, float r)
        {
            // Appends every coast line into one StreamGeometry. Each line's unit vectors come from
            // the cache under "coast:index".
            var g = new StreamGeometry();
            using (var c = g.Open())
            {
                for (var i = 0; i < _coast.Lines.Count; i++)
                    AppendCached(c, $"coast:{i}", _coast.Lines[i], m, r, cx, cy, true);
            }
            return g;
        }

        /// <summary>
        /// Keys take the form "cont:id:index", so lines of different continents never share a cache
        /// entry as long as continent ids differ.
        /// </summary>
        private Avalonia.Media.Geometry BuildContinents(Matrix4x4 m, float cx, float cy, float r)
        {
            var g = new StreamGeometry();
            using (var c = g.Open())
            {
                foreach (var pc in _continents.Continents)
                    for (var i = 0; i < pc.Lines.Count; i++)
                        AppendCached(c, $"cont:{pc.Id}:{i}", pc.Lines[i], m, r, cx, cy, true);
            }
            return g;
        }

        /// <summary>
        /// Fills a latitude band as 180 quads, each 2° of longitude wide, between latMin and
        /// latMax.
        /// </summary>
        private static void AppendBand(StreamGeometryContext g, Matrix4x4 m, float cx, float cy, float r, double latMin, double latMax)
        {
            for (var j = 0; j < 180; j++)
            {
                var lon0 = -180d + 2d * j;
                var lon1 = lon0 + 2d;
                var a = Geometry.ToCamera(Geometry.LatLonToUnit(latMin, lon0), Matrix4x4.Identity, m);
                var b = Geometry.ToCamera(Geometry.LatLonToUnit(latMin, lon1), Matrix4x4.Identity, m);
                var d = Geometry.ToCamera(Geometry.LatLonToUnit(latMax, lon1), Matrix4x4.Identity, m);
                var e = Geometry.ToCamera(Geometry.LatLonToUnit(latMax, lon0), Matrix4x4.Identity, m);
                // A quad is dropped whole if any corner has camera Z ≤ 0. Near the rim the fill
                // therefore stops at the last fully visible cell and can fall short of the limb by
                // up to one cell.
                if (a.Z <= 0f || b.Z <= 0f || d.Z <= 0f || e.Z <= 0f) continue;
                // Each quad is its own filled, closed figure with corners in order a→b→d→e around
                // the cell.
                g.BeginFigure(Pt(Geometry.Project(a, r, cx, cy)), true);
                g.LineTo(Pt(Geometry.Project(b, r, cx, cy)));
                g.LineTo(Pt(Geometry.Project(d, r, cx, cy)));
                g.LineTo(Pt(Geometry.Project(e, r, cx, cy)));
                g.EndFigure(true);
            }
        }

        /// <summary>将 latLon 折线投影后累加到已打开的几何上下文 g。</summary>
        private void AppendCached(StreamGeometryContext g, string key, IReadOnlyList<double[]> latLon, Matrix4x4 m, float r, float cx, float cy, bool closed)
        {
            // Unit vectors are looked up or built once per key. Only the projection for the
            // current matrix, radius and centre is redone.
            var cached = GetUnit(key, latLon);
            var pieces = Geometry.ProjectUnitPolyline(cached.units, cached.valid, Matrix4x4.Identity, m, r, cx, cy, closed);
            foreach (var piece in pieces)
            {
                // Pieces with fewer than two points cannot form a segment and are skipped. Each
                // remaining piece becomes an open figure; the closed flag is passed to the
                // projection only.
                if (piece.Count < 2) continue;
                g.BeginFigure(Pt(piece[0]), false);
                for (var i = 1; i < piece.Count; i++) g.LineTo(Pt(piece[i]));
                g.EndFigure(false);
            }
        }

        /// <summary>按键缓存 lat/lon → 单位球向量。</summary>
        private (Vector3[] units, bool[] valid) GetUnit(string key, IReadOnlyList<double[]> latLon)
        {
            // A hit returns the stored arrays without checking latLon again, so the first list
            // seen under a key is kept for the life of the view.
            if (_unitCache.TryGetValue(key, out var cached)) return cached;
            var units = new Vector3[latLon.Count];
            var valid = new bool[latLon.Count];
            for (var i = 0; i < latLon.Count; i++)
            {
                var ll = latLon[i];
                // Points are stored as [lon, lat], but LatLonToUnit takes latitude first, hence
                // the swapped indices. Entries with fewer than two numbers keep a zero vector and
                // are marked invalid.
                if (ll.Length >= 2) { units[i] = Geometry.LatLonToUnit(ll[1], ll[0]); valid[i] = true; }
            }
            var value = (units, valid);
            _unitCache[key] = value;
            return value;
        }

        /// <summary>板块分区：每板块一条 3D 几何。</summary>
        private void DrawPlates3D(DrawingContext ctx, Matrix4x4 m, float cx, float cy, float r)
        {
            foreach (var pl in _plates.Plates)
            {
                var pen = PlatePenFor(pl.Id);
                // Plate geometry is rebuilt every frame, with one geometry and pen per plate. Only
                // the unit vectors are cached.
                var g = new StreamGeometry();
                using (var c = g.Open())
                {
                    for (var i = 0; i < pl.Lines.Count; i++)
                        AppendCached(c, $"plate:{pl.Id}:{i}", pl.Lines[i], m, r, cx, cy, true);
                }
                ctx.DrawGeometry(null, pen, g);
            }

            // Plate labels follow the global label switch and are drawn here, before continents,
            // so continent outlines can cross them.
            if (_showLabels) DrawPlateLabels3D(ctx, m, cx, cy, r);
        }

        private void DrawPlateLabels3D(DrawingContext ctx, Matrix4x4 m, float cx, float cy, float r)
        {
            foreach (var pl in _plates.Plates)
            {
                // An explicit [lon, lat] label point with at least two entries wins. Otherwise the
                // spherical centroid of all plate points is used. A plate with no usable points
                // gets no label.
                var center = pl.Label is { Length: >= 2 } ? pl.Label : Centroid(pl.Lines);
                if (center is null) continue;
                var v = Geometry.ToCamera(Geometry.LatLonToUnit(center[1], center[0]), Matrix4x4.Identity, m);
                // The 0.2 threshold hides labels on the outer edge of the visible hemisphere,
                // where text would crowd the rim.
                if (v.Z <= 0.2f) continue;
                var p = Geometry.Project(v, r, cx, cy);
                DrawText(ctx, Pick(pl.NameI18n, pl.Id), p.X, p.Y, 10.5 * TextScale, PlateBrushFor(pl.Id), TextAlignment.Center);
            }
        }

        private void DrawBorders3D(DrawingContext ctx, Matrix4x4 m, float cx, float cy, float r)
        {
            foreach (var b in _borders.Borders)
            {
                // A border gets its colours from its Between text. Unknown values fall back to the
                // first palette colour.
                var pen = BorderPenFor(b.Between);

                // A border with segments draws only those segments, each with its own dot and
                // label. Its own Lines are ignored.
                if (b.Segments is { Count: > 0 })
                {
                    for (var si = 0; si < b.Segments.Count; si++)
                    {
                        var segment = b.Segments[si];
                        if (segment.Lines.Count == 0) continue;

                        var segmentPen = BorderSegmentPen(pen, si);
                        // All glow strokes are drawn before any line strokes, so no wide glow
                        // covers a neighbouring dashed line.
                        foreach (var line in segment.Lines)
                            DrawGeo3D(ctx, line, m, cx, cy, r, segmentPen.glow, false);
                        foreach (var line in segment.Lines)
                            DrawGeo3D(ctx, line, m, cx, cy, r, segmentPen.line, false);

                        // The dot and label go at the midpoint of the segment's first line only.
                        var mid = MidPoint(segment.Lines[0]);
                        if (mid is not null)
                        {
                            var v = Geometry.ToCamera(Geometry.LatLonToUnit(mid[1], mid[0]), Matrix4x4.Identity, m);
                            // The 0.05 threshold is lower than the label thresholds, so border
                            // dots stay visible closer to the rim.
                            if (v.Z > 0.05f)
                            {
                                var p = Geometry.Project(v, r, cx, cy);
                                ctx.DrawEllipse(segmentPen.dot, null, new Point(p.X, p.Y), 3, 3);
                                if (_showLabels)
                                    DrawText(ctx, Pick(segment.NameI18n, segment.Name), p.X + 8, p.Y - 5, 10 * TextScale, segmentPen.dot, TextAlignment.Left);
                            }
                        }
                    }
                    continue;
                }

                // The whole border is skipped when it has no lines or when its first line has
                // fewer than two points.
                if (b.Lines.Count == 0 || b.Lines[0].Count < 2) continue;
                foreach (var line in b.Lines)
                    DrawGeo3D(ctx, line, m, cx, cy, r, pen.glow, false);
                foreach (var line in b.Lines)
                    DrawGeo3D(ctx, line, m, cx, cy, r, pen.line, false);
                // 标注：取线束中点
                var borderMid = MidPoint(b.Lines[0]);
                if (borderMid is not null)
                {
                    var v = Geometry.ToCamera(Geometry.LatLonToUnit(borderMid[1], borderMid[0]), Matrix4x4.Identity, m);
                    if (v.Z > 0.05f)
                    {
                        var p = Geometry.Project(v, r, cx, cy);
                        ctx.DrawEllipse(pen.dot, null, new Point(p.X, p.Y), 3.4, 3.4);
                        if (_showLabels)
                        {
                            // The label shows the name followed by the Between text in full-width
                            // brackets, for example "Name（亚洲-欧洲）".
                            var label = Pick(b.NameI18n, b.Name) + "（" + b.Between + "）";
                            DrawText(ctx, label, p.X + 9, p.Y - 6, 10.5 * TextScale, pen.dot, TextAlignment.Left);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the base tuple unchanged for every index, so all segments of a border share its
        /// colours.
        /// </summary>
        private static (IPen glow, IPen line, IBrush dot) BorderSegmentPen((IPen glow, IPen line, IBrush dot) basePen, int index)
        {
            return basePen;
        }

        private void DrawLabels3D(DrawingContext ctx, Matrix4x4 m, float cx, float cy, float r)
        {
            foreach (var l in _labels.Labels)
            {
                var v = Geometry.ToCamera(Geometry.LatLonToUnit(l.Lat, l.Lon), Matrix4x4.Identity, m);
                // Place labels hide at Z ≤ 0.12, between the border-dot and plate-label
                // thresholds.
                if (v.Z <= 0.12f) continue;
                var p = Geometry.Project(v, r, cx, cy);
                var isOcean = l.Kind == "ocean";
                var brush = isOcean ? OceanBrush : ContinentBrush;
                var size = isOcean ? 11 : 12.5;
                // The fallback is empty, and DrawText skips blank text, so a label with no usable
                // name draws nothing.
                DrawText(ctx, Pick(l.NameI18n, ""), p.X, p.Y, size * TextScale, brush, TextAlignment.Center,
                    isOcean ? FontStyle.Italic : FontStyle.Normal);
            }
        }

        // ---------------- 3D 辅助 ----------------
        private static void DrawGeo3D(DrawingContext ctx, IReadOnlyList<double[]> latLon, Matrix4x4 m,
            float cx, float cy, float r, IPen pen, bool closed)
        {
            // Projects raw [lon, lat] points with no caching. Each visible piece becomes its own
            // geometry and draw call.
            var pieces = Geometry.ProjectPolyline(latLon, Matrix4x4.Identity, m, r, cx, cy, closed);
            foreach (var piece in pieces)
            {
                if (piece.Count < 2) continue;
                var g = new StreamGeometry();
                using (var c = g.Open())
                {
                    c.BeginFigure(Pt(piece[0]), false);
                    for (var i = 1; i < piece.Count; i++) c.LineTo(Pt(piece[i]));
                    c.EndFigure(false);
                }
                ctx.DrawGeometry(null, pen, g);
            }
        }

        /// <summary>缓存版 3D 线：单位球向量按键缓存，每次重新投影绘制。</summary>
        private void DrawCached3D(DrawingContext ctx, string key, IReadOnlyList<double[]> latLon, Matrix4x4 m,
            float cx, float cy, float r, IPen pen, bool closed)
        {
            // Same drawing as DrawGeo3D, but the unit vectors come from _unitCache under the given
            // key.
            var cached = GetUnit(key, latLon);
            var pieces = Geometry.ProjectUnitPolyline(cached.units, cached.valid, Matrix4x4.Identity, m, r, cx, cy, closed);
            foreach (var piece in pieces)
            {
                if (piece.Count < 2) continue;
                var g = new StreamGeometry();
                using (var c = g.Open())
                {
                    c.BeginFigure(Pt(piece[0]), false);
                    for (var i = 1; i < piece.Count; i++) c.LineTo(Pt(piece[i]));
                    c.EndFigure(false);
                }
                ctx.DrawGeometry(null, pen, g);
            }
        }

        // ================= 平面模式 =================
        /// <summary>
        /// 平面视窗布局（绘制区域 + 经纬度→屏幕坐标）。
        /// </summary>
        private sealed class FlatLayout
        {
            /// <summary>
            /// Top-left corner and size of the map box in control pixels, filled in by RenderFlat.
            /// </summary>
            public double x0, w, y0, h;
            /// <summary>
            /// Longitude maps linearly across the width and latitude down the height, with 90 at
            /// the top. Lon 0, lat 0 lands at the box centre, and lon -180, lat -90 at the
            /// bottom-left corner.
            /// </summary>
            public Point Map(double lon, double lat) => new(x0 + (lon + 180d) / 360d * w, y0 + (90d - lat) / 180d * h);
        }

        private void RenderFlat(DrawingContext ctx, Size size)
        {
            var lay = new FlatLayout();
            var pad = 26d; // 视窗到画布边缘的内边距
            // On a 1000×600 control, w starts at 948 and h at 600−52−18 = 530. The ratio 1.79 is
            // below 2, so h becomes 474. That gives x0 = 26 and y0 = (600−474)/2−6 = 57.
            lay.w = size.Width - pad * 2;
            lay.h = size.Height - pad * 2 - 18;   // 给底部状态文字留白
            if (lay.w < 40 || lay.h < 40) return;

            // 投影比例 2:1，按受限的一边取景，整图不溢出视窗
            if (lay.w / lay.h > 2.0) lay.w = lay.h * 2.0;
            else lay.h = lay.w / 2.0;

            // 计算完尺寸后居中：Y 轴整体略上移 6px 让底部状态文字更好看。
            lay.x0 = (size.Width - lay.w) / 2;
            lay.y0 = (size.Height - lay.h) / 2 - 6;

            // Local copies plus a delegate, so lambdas and helpers can map points without touching
            // the layout object.
            double x0 = lay.x0, w = lay.w, y0 = lay.y0, h = lay.h;
            var map = lay.Map;
            var box = new Rect(x0, y0, w, h);

            // 海洋底色（盒子边框由最后的 DrawRectangle 统一收口，避免底色填充边缘柔化后的"发毛感"）
            ctx.FillRectangle(new SolidColorBrush(Color.Parse("#0A1E33")), box);

            // 气候带底色
            if (_showZones)
            {
                foreach (var z in _scene.Zones)
                {
                    var p1 = map(-180, z.LatMax);
                    var p2 = map(180, z.LatMin);
                    // LatMax maps to the smaller Y, so the rectangle's height is positive when
                    // LatMax lies north of LatMin.
                    ctx.FillRectangle(ZoneFill(z.Id), new Rect(x0, p1.Y, w, p2.Y - p1.Y));
                    foreach (var lat in new[] { z.LatMin, z.LatMax })
                        ctx.DrawLine(ZoneEdgePen, map(-180, lat), map(180, lat));
                }
                // Equator, tropics and polar circles span the full box width here, matching the
                // globe's DrawZoneLines3D.
                ctx.DrawLine(EquatorPen, map(-180, 0), map(180, 0));
                foreach (var lat in new[] { _scene.TropicDeg, -_scene.TropicDeg })
                    ctx.DrawLine(TropicPen, map(-180, lat), map(180, lat));
                foreach (var lat in new[] { 90 - _scene.TropicDeg, -(90 - _scene.TropicDeg) })
                    ctx.DrawLine(PolarPen, map(-180, lat), map(180, lat));
            }

            // 海岸线（缓存路径：画布尺寸不变则复用几何）
            if (_showCoast)
            {
                var cw = Math.Round(size.Width);
                var ch = Math.Round(size.Height);
                // The flat layout depends only on the control size, so the rounded width and
                // height are enough to decide on a rebuild. The -1 starting values force a first
                // build.
                if (Math.Abs(cw - _coastCacheW) > 0.5 || Math.Abs(ch - _coastCacheH) > 0.5 || _coastGeo is null)
                {
                    var g = new StreamGeometry();
                    using (var c = g.Open())
                    {
                        foreach (var line in _coast.Lines)
                        {
                            if (line.Count < 2) continue;
                            // The first point starts the figure. Later points with fewer than two
                            // numbers are skipped, and the line joins the next valid point.
                            c.BeginFigure(map(line[0][0], line[0][1]), false);
                            for (var i = 1; i < line.Count; i++)
                            {
                                var ll = line[i];
                                if (ll.Length >= 2) c.LineTo(map(ll[0], ll[1]));
                            }
                            c.EndFigure(false);
                        }
                    }
                    _coastGeo = g;
                    _coastCacheW = cw;
                    _coastCacheH = ch;
                }
                ctx.DrawGeometry(null, CoastPen, _coastGeo);
            }

            // 板块分区
            if (_showPlates)
            {
                // Plates are not cached in flat mode. Every line is mapped and stroked on each
                // render.
                foreach (var pl in _plates.Plates)
                {
                    var pen = PlatePenFor(pl.Id);
                    foreach (var line in pl.Lines)
                        DrawFlatPolyline(ctx, line, map, pen);
                    if (_showLabels)
                    {
                        var c = pl.Label is { Length: >= 2 } ? pl.Label : Centroid(pl.Lines);
                        if (c is not null)
                        {
                            var p = map(c[0], c[1]);
                            DrawText(ctx, Pick(pl.NameI18n, pl.Id), p.X, p.Y, 10.5 * TextScale, PlateBrushFor(pl.Id), TextAlignment.Center);
                        }
                    }
                }
            }

            // 大陆轮廓（缓存路径）
            if (_showContinents)
            {
                var cw = Math.Round(size.Width);
                var ch = Math.Round(size.Height);
                // A size change clears every cached continent outline. An empty cache also
                // re-records the size.
                if (Math.Abs(cw - _flatCacheW) > 0.5 || Math.Abs(ch - _flatCacheH) > 0.5 || _flatCache.Count == 0)
                {
                    _flatCache.Clear();
                    _flatCacheW = cw;
                    _flatCacheH = ch;
                }
                foreach (var pc in _continents.Continents)
                {
                    // One cached geometry per continent id, holding all of its lines.
                    var ck = $"cont:{pc.Id}";
                    if (!_flatCache.TryGetValue(ck, out var g))
                    {
                        var sg = new StreamGeometry();
                        using (var c = sg.Open())
                        {
                            foreach (var line in pc.Lines)
                            {
                                if (line.Count < 2) continue;
                                c.BeginFigure(map(line[0][0], line[0][1]), false);
                                for (var i = 1; i < line.Count; i++)
                                {
                                    var ll = line[i];
                                    if (ll.Length >= 2) c.LineTo(map(ll[0], ll[1]));
                                }
                                c.EndFigure(false);
                            }
                        }
                        g = sg;
                        _flatCache[ck] = g;
                    }
                    ctx.DrawGeometry(null, ContinentPen, g);

                    if (_showLabels)
                    {
                        // Label placement follows the plate rule: an explicit label point if
                        // present, otherwise the spherical centroid of the outline points.
                        var c = pc.Label is { Length: >= 2 } ? pc.Label : Centroid(pc.Lines);
                        if (c is not null)
                        {
                            var p = map(c[0], c[1]);
                            DrawText(ctx, Pick(pc.NameI18n, pc.Id), p.X, p.Y, 12 * TextScale, MainlandBrush, TextAlignment.Center);
                        }
                    }
                }
            }

            // 国界
            if (_showBorders)
            {
                foreach (var b in _borders.Borders)
                {
                    var pen = BorderPenFor(b.Between);
                    // As on the globe, a border with Segments draws only those, each with its own dot and label.
                    if (b.Segments is { Count: > 0 })
                    {
                        for (var si = 0; si < b.Segments.Count; si++)
                        {
                            var segment = b.Segments[si];
                            if (segment.Lines.Count == 0) continue;
                            var segmentPen = BorderSegmentPen(pen, si);
                            foreach (var line in segment.Lines)
                                DrawFlatPolyline(ctx, line, map, segmentPen.glow);
                            foreach (var line in segment.Lines)
                                DrawFlatPolyline(ctx, line, map, segmentPen.line);
                            var mid = MidPoint(segment.Lines[0]);
                            // A segment whose first line has no valid point gets no dot or label,
                            // and the loop moves on to the next segment.
                            if (mid is null) continue;
                            var p = map(mid[0], mid[1]);
                            ctx.DrawEllipse(segmentPen.dot, null, p, 3, 3);
                            if (_showLabels)
                                DrawText(ctx, Pick(segment.NameI18n, segment.Name), p.X + 8, p.Y - 5, 10 * TextScale, segmentPen.dot, TextAlignment.Left);
                        }
                        continue;
                    }
                    foreach (var line in b.Lines)
                        DrawFlatPolyline(ctx, line, map, pen.glow);
                    foreach (var line in b.Lines)
                        DrawFlatPolyline(ctx, line, map, pen.line);
                    // Unlike the globe path, a plain border is drawn whenever it has lines. Only
                    // the dot and label need a valid midpoint.
                    if (b.Lines.Count > 0)
                    {
                        var mid = MidPoint(b.Lines[0]);
                        if (mid is not null)
                        {
                            var p = map(mid[0], mid[1]);
                            ctx.DrawEllipse(pen.dot, null, p, 3.4, 3.4);
                            if (_showLabels)
                            {
                                var label = Pick(b.NameI18n, b.Name) + "（" + b.Between + "）";
                                DrawText(ctx, label, p.X + 9, p.Y - 6, 10.5 * TextScale, pen.dot, TextAlignment.Left);
                            }
                        }
                    }
                }
            }

            // 区域标签（自动大小：zoom 越大字越大）
            if (_showLabels)
            {
                // All place labels are drawn, because the flat map has no hidden side.
                foreach (var l in _labels.Labels)
                {
                    var p = map(l.Lon, l.Lat);
                    var isOcean = l.Kind == "ocean";
                    var brush = isOcean ? OceanBrush : ContinentBrush;
                    var fontSize = isOcean ? 11 : 12.5;
                    DrawText(ctx, Pick(l.NameI18n, ""), p.X, p.Y, fontSize * TextScale, brush, TextAlignment.Center,
                        isOcean ? FontStyle.Italic : FontStyle.Normal);
                }
            }

            // 经纬网（整度，淡）
            for (var lon = -180; lon <= 180; lon += 30)
                ctx.DrawLine(GridPen, map(lon, -90), map(lon, 90));
            // Meridians run every 30° from -180 to 180 (13 lines) and parallels from -60 to 60 (5
            // lines). The ±90 lines would lie on the box edges. The grid is drawn after the
            // labels, so it lies over them.
            for (var lat = -60; lat <= 60; lat += 30)
                ctx.DrawLine(GridPen, map(-180, lat), map(180, lat));

            // 边框（最外层绘制，干净直角压实区域）
            ctx.DrawRectangle(null, new Pen(new SolidColorBrush(Color.FromArgb(180, 150, 200, 255)), 1.3), box);

            // The readout text is drawn last, in the strip the layout leaves below the box.
            DrawReadout(ctx, size, "平面等经纬投影");
        }

        /// <summary>
        /// Strokes one [lon, lat] polyline through the given mapping, skipping points with fewer
        /// than two numbers.
        /// </summary>
        private static void DrawFlatPolyline(DrawingContext ctx, IReadOnlyList<double[]> latLon,
            Func<double, double, Point> proj, IPen pen)
        {
            if (latLon.Count < 2) return;
            var g = new StreamGeometry();
            using (var c = g.Open())
            {
                var first = latLon[0];
                // If the first point is invalid, the method returns before DrawGeometry, so that
                // line draws nothing at all.
                if (first.Length < 2) return;
                c.BeginFigure(proj(first[0], first[1]), false);
                for (var i = 1; i < latLon.Count; i++)
                {
                    var ll = latLon[i];
                    if (ll.Length < 2) continue;
                    c.LineTo(proj(ll[0], ll[1]));
                }
                c.EndFigure(false);
            }
            ctx.DrawGeometry(null, pen, g);
        }

        private static IBrush ZoneFill(string id)
        {
            // "torrid" gets a warm tint and the two temperate ids share a green tint. Every other
            // id falls back to blue. Each call creates a new brush.
            return id switch
            {
                "torrid" => new SolidColorBrush(Color.FromArgb(34, 255, 150, 60)),
                "north-temperate" or "south-temperate" => new SolidColorBrush(Color.FromArgb(30, 90, 210, 130)),
                _ => new SolidColorBrush(Color.FromArgb(34, 140, 195, 255))
            };
        }

        private static (IPen glow, IPen line, IBrush dot) BorderPenFor(string between)
        {
            // Matches the exact Between string. Any unmatched value gets the same gold as the
            // first entry.
            var baseColor = between switch
            {
                "亚洲-非洲" => Color.FromRgb(255, 214, 92),
                "亚洲-欧洲" => Color.FromRgb(120, 226, 255),
                "欧洲-非洲" => Color.FromRgb(168, 148, 255),
                "北美-南美" => Color.FromRgb(120, 255, 176),
                "南美-南极" => Color.FromRgb(96, 232, 222),
                "亚洲-北美" => Color.FromRgb(255, 140, 220),
                "亚洲-大洋洲" => Color.FromRgb(255, 160, 96),
                "南极洲" => Color.FromRgb(200, 225, 255),
                _ => Color.FromRgb(255, 214, 92)
            };
            // Each border is drawn in three parts that share one base colour: a wide faint glow (5
            // px, alpha 70), a thin dashed line (6 on, 3 off) and a nearly opaque dot brush.
            var glow = new Pen(new SolidColorBrush(Color.FromArgb(70, baseColor.R, baseColor.G, baseColor.B)), 5);
            var line = new Pen(new SolidColorBrush(Color.FromArgb(240, baseColor.R, baseColor.G, baseColor.B)), 1.7,
                new DashStyle(new[] { 6d, 3 }, 0))
            {
                LineCap = PenLineCap.Round
            };
            var dot = new SolidColorBrush(Color.FromArgb(245, baseColor.R, baseColor.G, baseColor.B));
            return (glow, line, dot);
        }

        private static IPen PlatePenFor(string id)
        {
            // Unknown plate ids fall back to an orange tone. A new dashed pen (8 on, 4 off) is
            // created on each call.
            var color = id switch
            {
                "eurasian" => Color.FromRgb(110, 214, 230),
                "african" => Color.FromRgb(150, 230, 110),
                "american" => Color.FromRgb(255, 176, 84),
                "pacific" => Color.FromRgb(255, 110, 110),
                "indian-ocean" => Color.FromRgb(126, 160, 255),
                "antarctic" => Color.FromRgb(208, 190, 255),
                _ => Color.FromRgb(255, 150, 100)
            };
            return new Pen(new SolidColorBrush(Color.FromArgb(225, color.R, color.G, color.B)), 1.55,
                new DashStyle(new[] { 8d, 4 }, 0));
        }

        private static IBrush PlateBrushFor(string id)
        {
            // Reuses the pen's brush so a plate's label matches its boundary colour. White is used
            // only if the pen has no brush.
            return PlatePenFor(id).Brush ?? Brushes.White;
        }

        private static Point Pt(Vector2 v) => new(v.X, v.Y);

        /// <summary>
        /// Draws semi-bold text at a point with simple horizontal alignment.
        /// </summary>
        private static void DrawText(DrawingContext ctx, string text, double x, double y, double size, IBrush brush,
            TextAlignment align, FontStyle style = FontStyle.Normal)
        {
            // Null, empty or whitespace text is skipped, which lets callers pass an empty fallback
            // safely.
            if (string.IsNullOrWhiteSpace(text)) return;
            var ft = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                new Typeface(FontFamily.Default, style, FontWeight.SemiBold), size, brush);
            // Center shifts left by half the measured width and Right by the full width. Any other
            // alignment leaves x unchanged.
            var px = align switch
            {
                TextAlignment.Center => x - ft.Width / 2,
                TextAlignment.Right => x - ft.Width,
                _ => x
            };
            // y is the top of the text box, not a baseline or centre. Callers offset labels by a
            // few pixels to sit beside their dots.
            ctx.DrawText(ft, new Point(px, y));
        }

        private static void DrawReadout(DrawingContext ctx, Size size, string text)
        {
            // Fixed at 11 px and not scaled by zoom, 18 px from the left and 24 px above the
            // bottom.
            DrawText(ctx, text, 18, size.Height - 24, 11, new SolidColorBrush(Color.FromArgb(150, 160, 190, 230)), TextAlignment.Left);
        }

        /// <summary>将角度折算到 [-180,180] 后取绝对值。</summary>
        private static double Norm(double deg)
        {
            // C# % keeps the sign of the dividend. So 370 gives 10, 200 gives 200−360 = -160 →
            // 160, and -200 gives -200+360 = 160.
            var v = deg % 360;
            if (v > 180) v -= 360;
            if (v < -180) v += 360;
            return Math.Abs(v);
        }

        private static double[]? MidPoint(List<double[]> line)
        {
            // Starts at the middle index and walks forward to the first valid point. For 5 points
            // it checks index 2, then 3, then 4. If none of those is valid, it falls back to the
            // first point, or null for an empty list.
            var idx = line.Count / 2;
            for (var i = idx; i < line.Count; i++)
                if (line[i].Length >= 2) return line[i];
            return line.Count > 0 && line[0].Length >= 2 ? line[0] : null;
        }

        /// <summary>首选 zh-CN，回退 en，再回退任意有值，最后用 fallback。</summary>
        private static string Pick(Dictionary<string, string>? dict, string fallback)
        {
            // The order is: zh-CN, then en, then the first non-blank value in dictionary
            // enumeration order, then the fallback. Blank values are passed over at every step.
            if (dict is null || dict.Count == 0) return fallback;
            foreach (var k in new[] { "zh-CN", "en" })
                if (dict.TryGetValue(k, out var v) && !string.IsNullOrWhiteSpace(v)) return v;
            foreach (var kv in dict)
                if (!string.IsNullOrWhiteSpace(kv.Value)) return kv.Value;
            return fallback;
        }

        /// <summary>求多条 [lon, lat] 折线全部点的球面质心，返回 [lon, lat]。</summary>
        private static double[]? Centroid(List<List<double[]>> lines)
        {
            // Sums the unit vectors of every valid point, normalises the sum and converts it back
            // with lon = atan2(x, z) and lat = asin(y).
            double sx = 0, sy = 0, sz = 0;
            var n = 0;
            foreach (var l in lines)
                foreach (var p in l)
                {
                    if (p.Length < 2) continue;
                    var u = Geometry.LatLonToUnit(p[1], p[0]);
                    sx += u.X; sy += u.Y; sz += u.Z; n++;
                }

            // null when there are no valid points.
            if (n == 0) return null;
            var len = Math.Sqrt(sx * sx + sy * sy + sz * sz);
            // Also null when the points cancel out. Two antipodal points, for example, sum to a
            // zero vector that has no direction.
            if (len < 1e-9) return null;
            // y is clamped to [-1, 1] before asin, so rounding just past 1 cannot produce NaN.
            return new[] { Math.Atan2(sx / len, sz / len) * 180 / Math.PI, Math.Asin(Math.Clamp(sy / len, -1, 1)) * 180 / Math.PI };
        }

        /// <summary>
        /// Flat-mode coast cache, valid for the rounded canvas size stored beside it. The -1 sizes
        /// force a first build.
        /// </summary>
        private Avalonia.Media.Geometry? _coastGeo; private double _coastCacheW = -1, _coastCacheH = -1;
        /// <summary>
        /// Flat-mode continent outlines keyed by "cont:id", cleared whenever the rounded canvas
        /// size changes.
        /// </summary>
        private readonly Dictionary<string, Avalonia.Media.Geometry> _flatCache = new(); private double _flatCacheW = -1, _flatCacheH = -1;
        /// <summary>
        /// Unit vectors per line key, shared by both sphere caching paths and never cleared.
        /// </summary>
        private readonly Dictionary<string, (Vector3[] units, bool[] valid)> _unitCache = new();
        /// <summary>
        /// One filled band geometry per "band:id", cleared when the sphere key changes.
        /// </summary>
        private readonly Dictionary<string, Avalonia.Media.Geometry> _sphereBands = new();
        private readonly Dictionary<string, Avalonia.Media.Geometry> _spherePlates = new();
        private Avalonia.Media.Geometry? _sphereCoast;
        private Avalonia.Media.Geometry? _sphereContinents;
        /// <summary>
        /// Compared against the key built on each sphere render. A mismatch clears the sphere
        /// geometry caches.
        /// </summary>
        private string _sphereKey = "";
    }
}
