using System.Collections.Generic;

namespace QuabeTec.EarthModels
{
    /// <summary>How the geography view draws the earth; the globe comes first.</summary>
    public enum GeoMode
    {
        Sphere3D,
        Flat2D
    }

    /// <summary>scene.json: names and the climate zones bounded by the tropics and polar circles.</summary>
    public sealed class GeoScene
    {
        public Dictionary<string, string>? NameI18n { get; set; }
        public Dictionary<string, string>? DescriptionI18n { get; set; }
        public List<GeoZone> Zones { get; set; } = new();
        public double TropicDeg { get; set; } = 23.5;
    }

    public sealed class GeoZone
    {
        public string Id { get; set; } = "";
        public double LatMin { get; set; }
        public double LatMax { get; set; }
        public Dictionary<string, string>? NameI18n { get; set; }
    }

    /// <summary>coastline.json: outlines as lines of [lon, lat] points.</summary>
    public sealed class GeoData
    {
        public List<List<double[]>> Lines { get; set; } = new();
    }

    /// <summary>plates.json: the tectonic plates.</summary>
    public sealed class PlateData
    {
        public List<Plate> Plates { get; set; } = new();
    }

    public sealed class Plate
    {
        public string Id { get; set; } = "";
        public Dictionary<string, string>? NameI18n { get; set; }
        public List<List<double[]>> Lines { get; set; } = new();
        /// <summary>[lon, lat] of the name; null puts it at the outline's centroid.</summary>
        public double[]? Label { get; set; }
    }

    /// <summary>continents.json: continent outlines.</summary>
    public sealed class ContinentData
    {
        public List<Continent> Continents { get; set; } = new();
    }

    public sealed class Continent
    {
        public string Id { get; set; } = "";
        public Dictionary<string, string>? NameI18n { get; set; }
        public List<List<double[]>> Lines { get; set; } = new();
        public double[]? Label { get; set; }
    }

    /// <summary>borders.json: the dividing lines between continents.</summary>
    public sealed class BorderData
    {
        public List<ContinentBorder> Borders { get; set; } = new();
    }

    public sealed class ContinentBorder
    {
        public string Name { get; set; } = "";
        public Dictionary<string, string>? NameI18n { get; set; }
        /// <summary>The two sides, e.g. 亚洲-欧洲; it picks the border's colour.</summary>
        public string Between { get; set; } = "";
        public List<List<double[]>> Lines { get; set; } = new();
        public List<BorderSegment>? Segments { get; set; }
    }

    public sealed class BorderSegment
    {
        public string Name { get; set; } = "";
        public Dictionary<string, string>? NameI18n { get; set; }
        public List<List<double[]>> Lines { get; set; } = new();
    }

    /// <summary>labels.json: names of continents and oceans.</summary>
    public sealed class LabelData
    {
        public List<GeoLabel> Labels { get; set; } = new();
    }

    public sealed class GeoLabel
    {
        public double Lon { get; set; }
        public double Lat { get; set; }
        /// <summary>"ocean" draws the name in italics; anything else is land.</summary>
        public string? Kind { get; set; }
        public Dictionary<string, string>? NameI18n { get; set; }
    }
}
