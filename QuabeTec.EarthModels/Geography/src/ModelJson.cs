using System;
using System.IO;
using System.Text.Json;

namespace QuabeTec.EarthModels
{
    /// <summary>
    /// Model data reader shared by the earth and geography models (linked into each project):
    /// camelCase files, case-insensitive names.
    /// </summary>
    public static class ModelJson
    {
        private static readonly JsonSerializerOptions Options = new()
        {
            PropertyNameCaseInsensitive = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
        };

        /// <summary>
        /// Returns null when the file is missing or cannot be read as T, so a caller can fall back
        /// to an empty instance.
        /// </summary>
        public static T? Read<T>(string path) where T : class
        {
            try
            {
                return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), Options) : null;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("读取模型数据失败 " + path + ": " + ex.Message);
                return null;
            }
        }
    }
}
