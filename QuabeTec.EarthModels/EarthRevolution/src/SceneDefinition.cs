using System.Collections.Generic;

namespace QuabeTec.EarthModels;

/// <summary>The two ways the sky is drawn: the spinning globe, or the earth on its orbit.</summary>
public enum SceneView
{
    Rotation,
    Revolution
}

/// <summary>scene.json: what one earth model shows (views, seasons, lessons, axial tilt).</summary>
public sealed class SceneDefinition
{
    public Dictionary<string, string>? NameI18n { get; set; }
    public Dictionary<string, string>? DescriptionI18n { get; set; }
    /// <summary>View names in order; the first one opens.</summary>
    public List<string> Views { get; set; } = new();
    public string DefaultView { get; set; } = "rotation";
    public double AxialTiltDeg { get; set; } = 23.5;
    public OrbitDefinition Orbit { get; set; } = new();
    public List<Lesson> Lessons { get; set; } = new();
}

public sealed class OrbitDefinition
{
    public List<SeasonPoint> Seasons { get; set; } = new();
}

/// <summary>A marked point of the orbit: 0 = March equinox, 90 = June solstice, …</summary>
public sealed class SeasonPoint
{
    /// <summary>Text key of its name in strings.json.</summary>
    public string Key { get; set; } = "";
    public double AngleDeg { get; set; }
    public double? DeclinationDeg { get; set; }
    public Dictionary<string, string>? TeachingI18n { get; set; }
}

/// <summary>A classroom step: a title, a text and optionally the view and orbit angle it shows.</summary>
public sealed class Lesson
{
    public Dictionary<string, string>? TitleI18n { get; set; }
    public Dictionary<string, string>? BodyI18n { get; set; }
    public string? View { get; set; }
    public double? AngleDeg { get; set; }
}
