using System;
using System.Collections.Generic;
using System.IO;

namespace QuabeTec.EarthModels;

/// <summary>
/// strings.json of the model ({ "zh-CN": { key: text }, "en": { … } }): the current language
/// first, then zh-CN, then the key itself.
/// </summary>
public sealed class ModelStrings
{
    private readonly Dictionary<string, Dictionary<string, string>> _tables;

    private ModelStrings(Dictionary<string, Dictionary<string, string>> tables, string language)
    {
        _tables = new Dictionary<string, Dictionary<string, string>>(tables, StringComparer.OrdinalIgnoreCase);
        Language = language;
    }

    public string Language { get; }

    public bool IsEnglish => Language.StartsWith("en", StringComparison.OrdinalIgnoreCase);

    public static ModelStrings Load(string dataDirectory, string language) =>
        new(ModelJson.Read<Dictionary<string, Dictionary<string, string>>>(Path.Combine(dataDirectory, "strings.json"))
            ?? new Dictionary<string, Dictionary<string, string>>(), string.IsNullOrWhiteSpace(language) ? "zh-CN" : language);

    public string this[string key]
    {
        get
        {
            foreach (var lang in new[] { Language, "zh-CN" })
                if (_tables.TryGetValue(lang, out var table) && table.TryGetValue(key, out var text) && !string.IsNullOrWhiteSpace(text))
                    return text;
            return key;
        }
    }

    /// <summary>A latitude as the card and the sky show it: "23.5°N", or the equator near 0.</summary>
    public string Latitude(double deg)
    {
        if (Math.Abs(deg) < 0.05) return "0° " + this["lat.equator"];
        return $"{Math.Abs(deg):0.0}°" + (deg > 0 ? this["northShort"] : this["southShort"]);
    }

    /// <summary>Picks a scene text by language: current, zh-CN, en, any; else the fallback.</summary>
    public string Pick(Dictionary<string, string>? dict, string fallback)
    {
        if (dict is null || dict.Count == 0) return fallback;
        foreach (var lang in new[] { Language, "zh-CN", "en" })
            if (dict.TryGetValue(lang, out var text) && !string.IsNullOrWhiteSpace(text))
                return text;
        foreach (var text in dict.Values)
            if (!string.IsNullOrWhiteSpace(text)) return text;
        return fallback;
    }
}
