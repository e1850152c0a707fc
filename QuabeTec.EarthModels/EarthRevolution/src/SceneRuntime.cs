/*
 * Wraps a loaded scene with values the constructor derives from it once: a tilt kept inside 0–90°,
 * its sine, the season points in orbit order, and the globe's meridians, parallels, equator,
 * tropics and polar circles as arrays of unit vectors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace QuabeTec.EarthModels;

/// <summary>
/// The loaded scene plus what the sky needs computed once from it: the tilt, the seasons in
/// orbit order and the globe's line work as unit vectors (Y = polar axis).
/// </summary>
public sealed class SceneRuntime
{
    public SceneRuntime(SceneDefinition scene)
    {
        Scene = scene;
        // A tilt of 0 or less, 90 or more, or NaN falls back to 23.5°.
        TiltDeg = scene.AxialTiltDeg is > 0 and < 90 ? scene.AxialTiltDeg : 23.5;
        SinTilt = Math.Sin(TiltDeg * Math.PI / 180);
        // Sorting on the normalised angle puts a point at -90 at 270, after one at 180.
        SeasonsByAngle = scene.Orbit.Seasons.OrderBy(s => Normalize(s.AngleDeg)).ToList();
        for (var lon = 0; lon < 360; lon += 30) Meridians.Add(Meridian(lon));
        for (var lat = -60; lat <= 60; lat += 30) if (lat != 0) Parallels.Add(Parallel(lat));
        Equator = Parallel(0);
        Tropics = new[] { Parallel(TiltDeg), Parallel(-TiltDeg) };
        PolarCircles = new[] { Parallel(90 - TiltDeg), Parallel(-(90 - TiltDeg)) };
    }

    public SceneDefinition Scene { get; }
    public double TiltDeg { get; }
    public double SinTilt { get; }
    public List<SeasonPoint> SeasonsByAngle { get; }
    public List<Vector3[]> Meridians { get; } = new();
    public List<Vector3[]> Parallels { get; } = new();
    public Vector3[] Equator { get; }
    public Vector3[][] Tropics { get; }
    public Vector3[][] PolarCircles { get; }

    /// <summary>
    /// C# % keeps the sign of the dividend, so -90 % 360 is -90, and adding 360 gives 270; 450
    /// gives 90.
    /// </summary>
    public static double Normalize(double deg) => ((deg % 360) + 360) % 360;

    public static Vector3 Unit(double latDeg, double lonDeg)
    {
        var lat = latDeg * Math.PI / 180;
        var lon = lonDeg * Math.PI / 180;
        return new Vector3((float)(Math.Cos(lat) * Math.Sin(lon)), (float)Math.Sin(lat), (float)(Math.Cos(lat) * Math.Cos(lon)));
    }

    /// <summary>
    /// 73 points at 5° steps run from 0 to 360, so the last point repeats the first and the ring
    /// closes; meridians take 37 points from pole to pole.
    /// </summary>
    private static Vector3[] Parallel(double lat) =>
        Enumerable.Range(0, 73).Select(i => Unit(lat, i * 5)).ToArray();

    private static Vector3[] Meridian(double lon) =>
        Enumerable.Range(0, 37).Select(i => Unit(-90 + i * 5, lon)).ToArray();
}
