using EarthModelStudio.Models;

namespace EarthModelStudio.Services;

/// <summary>
/// 模型目录扫描：一个模型 = 文件夹 &lt;id&gt;/，内含 &lt;id&gt;.json 清单与 &lt;id&gt;.model/ 数据目录。
/// 本地模型库与下载源共用。
/// </summary>
public static class ModelScanner
{
    public static string HumanSize(long bytes)
    {
        if (bytes < 1024) return $"{Math.Max(0, bytes)} B";
        string[] units = { "KB", "MB", "GB", "TB" };
        double value = bytes;
        var unit = -1;
        do
        {
            value /= 1024;
            unit++;
        } while (value >= 1024 && unit < units.Length - 1);
        return $"{value:0.#} {units[unit]}";
    }

    /// <summary>
    /// Folders starting with '_' or '.', staging leftovers (*.old, *.installing) and folders
    /// without a readable manifest are skipped. Results are ordered by id (ordinal).
    /// </summary>
    public static List<ModelPackage> Scan(string root)
    {
        var result = new List<ModelPackage>();
        if (!Directory.Exists(root)) return result;
        foreach (var dir in Directory.GetDirectories(root))
        {
            var id = Path.GetFileName(dir);
            if (id.StartsWith('_') || id.StartsWith('.')
                || id.EndsWith(".old", StringComparison.OrdinalIgnoreCase)
                || id.EndsWith(".installing", StringComparison.OrdinalIgnoreCase)) continue;
            var manifestPath = Path.Combine(dir, id + ".json");
            // Absolute, because the model assembly is loaded by path.
            var fullDir = Path.GetFullPath(dir);
            if (!File.Exists(manifestPath) || !Directory.Exists(Path.Combine(dir, id + ".model"))) continue;
            ModelManifest? manifest;
            try
            {
                manifest = Json.Read<ModelManifest>(manifestPath);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("读取模型清单失败 " + manifestPath + ": " + ex.Message);
                continue;
            }
            if (manifest is null) continue;
            // The folder name is the model's identity; a manifest without an id takes it.
            if (string.IsNullOrWhiteSpace(manifest.Id)) manifest.Id = id;
            result.Add(new ModelPackage { Manifest = manifest, Directory = fullDir, SizeBytes = FolderSize(dir) });
        }
        result.Sort((a, b) => string.CompareOrdinal(a.Id, b.Id));
        return result;
    }

    public static long FolderSize(string dir)
    {
        try
        {
            return Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length);
        }
        catch
        {
            return 0;
        }
    }
}
