/*
 * Stamps each model under model/ with a build id made from a SHA-256 content fingerprint, then
 * writes one version.json index to both the root and the model folder. Arguments give the root
 * directory and launcher version. Each model's manifest and data files are hashed with build and
 * updatedAt left out, so the id depends only on content; the manifest is then rewritten with the
 * new fields. The src/ files are hashed the same way for the launcher revision, and installer zips
 * under dist/ add their own hash and size. Rel, IsHashable and Combine give every hash the same
 * paths, filters and byte order.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>
/// Generate version.json for both the launcher and every installed model.
///
/// 模型 build 号由内容指纹**自动计算**（CI 双平台产物一致的铁律：同一组文件无论在哪台机器
/// 算都得出同一个号）：
///
///   - <b>模型 build</b>（manifest 去掉 build 与 updatedAt 字段后的内容 + model/&lt;id&gt;/&lt;id&gt;.model 下各文件的
///     相对路径与内容，SHA-256 开头 10 位，写进 manifest 的 build 字段）
///   - <b>模型版本</b>（manifest 的 version 字段，缺省为 1.0）
///   - <b>启动器 revision</b>（src/ 下 .cs / .axaml / .csproj / .json / .props 的 SHA-256 开头 10 位）
///
/// 隐藏文件、.user 文件与 bin/obj 下的构建产物不参与指纹。
/// 用法: dotnet run --project VersionStamp/VersionStamp.csproj [-c Release] [根目录] [启动器主版本号]
///   启动器主版本号省略时默认 1.0.0
/// </summary>
string baseDir   = args.Length > 0 ? Path.GetFullPath(args[0]) : Directory.GetCurrentDirectory();
string launcherVer = args.Length > 1 && !string.IsNullOrWhiteSpace(args[1]) ? args[1] : "1.0.0";
string modelsRoot  = Path.Combine(baseDir, "model");

// Exits with code 1 before anything is written.
if (!Directory.Exists(modelsRoot)) { Console.Error.WriteLine($"找不到模型库: {modelsRoot}"); return 1; }

var jsonOptions = new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
Console.WriteLine("==> 自动计算模型版本（按模型包内容指纹）");

var models = new List<Dictionary<string, string>>();
// Ordinal sorting by folder name keeps the models list in the same order on every machine.
foreach (var dir in Directory.GetDirectories(modelsRoot).OrderBy(p => Path.GetFileName(p), StringComparer.Ordinal))
{
    string id = Path.GetFileName(dir);
    // Folders whose names start with an underscore are not treated as models.
    if (id.StartsWith('_')) continue;
    string manifest = Path.Combine(dir, id + ".json");
    string dataDir  = Path.Combine(dir, id + ".model");
    // A folder without both the manifest and the data directory is skipped without any message.
    if (!File.Exists(manifest) || !Directory.Exists(dataDir)) continue;

    var mf = JsonNode.Parse(File.ReadAllText(manifest))?.AsObject();
    if (mf is null) continue;
    string? manifestVersion = mf["version"]?.GetValue<string>();
    string modelVersion = string.IsNullOrWhiteSpace(manifestVersion) ? "1.0" : manifestVersion.Trim();

    // Strip build and updatedAt before hashing, otherwise writing them back would change the next
    // run's input.
    mf.Remove("build");                                            // build 不参与指纹（它是结果，不是输入）
    mf.Remove("updatedAt");

    // The fingerprint uses compact JSON with the default encoder, so whitespace edits to the
    // manifest keep the build, but changing key order or values gives a new one.
    var chunks = new List<byte[]> { Encoding.UTF8.GetBytes(mf.ToJsonString(new JsonSerializerOptions { WriteIndented = false })) };
    foreach (string file in Directory.GetFiles(dataDir, "*", SearchOption.AllDirectories)
                                     .Where(IsHashable)
                                     .OrderBy(f => Rel(dataDir, f), StringComparer.Ordinal))
    {
        // The path is framed by newlines, so moving bytes from one file to another or renaming a
        // file changes the hash.
        chunks.Add(Encoding.UTF8.GetBytes("\n" + Rel(dataDir, file) + "\n"));
        chunks.Add(File.ReadAllBytes(file));
    }
    // Keeps the first 10 of the 64 lowercase hex characters, i.e. 40 bits.
    string package = Combine(chunks).Substring(0, 10);

    mf["version"] = modelVersion;                                  // 模型版本 = manifest 中的基础版本（缺省 1.0）
    mf["build"]   = package;                                       // 包身份写进 manifest，例如 0830f2ca73
    // updatedAt changes on every run but is stripped before hashing, so the build stays stable.
    mf["updatedAt"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
    File.WriteAllText(manifest, mf.ToJsonString(jsonOptions) + "\n");

    models.Add(new Dictionary<string, string> { ["id"] = id, ["version"] = modelVersion, ["build"] = package, ["dir"] = "model/" + id });
    Console.WriteLine($"    {id,-20} {modelVersion,-8} (build {package})");
}

// -- 本体源码：src/ 下用户自有内容（每个文件: 相对路径 + 换行 + 字节），按路径排序再折叠 --
string srcRoot = Path.Combine(baseDir, "src");
var srcChunks = new List<byte[]>();
if (Directory.Exists(srcRoot))
    foreach (string file in Directory.GetFiles(srcRoot, "*", SearchOption.AllDirectories)
                                     .Where(IsHashable)
                                     .Where(f => f.EndsWith(".cs",    StringComparison.OrdinalIgnoreCase)
                                              || f.EndsWith(".axaml", StringComparison.OrdinalIgnoreCase)
                                              || f.EndsWith(".csproj", StringComparison.OrdinalIgnoreCase)
                                              || f.EndsWith(".json",  StringComparison.OrdinalIgnoreCase)
                                              || f.EndsWith(".props", StringComparison.OrdinalIgnoreCase))
                                     .OrderBy(f => Rel(srcRoot, f), StringComparer.Ordinal))
    {
        // Unlike the model hash, there is no leading newline here, so the two schemes are not
        // interchangeable.
        srcChunks.Add(Encoding.UTF8.GetBytes(Rel(srcRoot, file) + "\n"));
        srcChunks.Add(File.ReadAllBytes(file));
    }
// With no matching src files, the revision is an empty string.
string launcherRevision = srcChunks.Count > 0 ? Combine(srcChunks).Substring(0, 10) : "";

// -- 安装包：下载地址，以及 dist/ 下已有安装包的 sha256 与大小 --
const string releaseBase = "https://gitcode.com/example-owner/GC/releases/download/v";
var installers = new Dictionary<string, Dictionary<string, object?>>();
foreach (string rid in new[] { "win-x64", "win-arm64", "osx-arm64", "osx-x64", "linux-x64" })
{
    // path and url are always written, but sha256 and size only appear when the zip exists
    // locally.
    var item = new Dictionary<string, object?> { ["path"] = $"dist/GC-{rid}.zip", ["url"] = $"{releaseBase}{launcherVer}/GC-{rid}.zip" };
    string zip = Path.Combine(baseDir, "dist", $"GC-{rid}.zip");
    if (File.Exists(zip))
    {
        byte[] bytes = File.ReadAllBytes(zip);
        item["sha256"] = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        item["size"]   = bytes.LongLength;
    }
    installers[rid] = item;
}

// Because of the generated timestamp, version.json differs on every run even when all builds and
// the revision stay the same.
string versionJson = JsonSerializer.Serialize(new Dictionary<string, object?>
{
    ["schema"]     = 1,
    ["generated"]  = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"),
    ["repository"] = "https://gitcode.com/example-owner/GC",
    ["branch"]     = "main",
    ["modelDir"]   = "model",
    ["launcher"]   = new Dictionary<string, object?> { ["version"] = launcherVer, ["revision"] = launcherRevision, ["packages"] = installers },
    ["models"]     = models,
}, jsonOptions) + "\n";

File.WriteAllText(Path.Combine(baseDir, "version.json"), versionJson);
// The same bytes are also written inside the model folder.
File.WriteAllText(Path.Combine(modelsRoot, "version.json"), versionJson);
Console.WriteLine($"==> version.json 已生成（启动器 {launcherVer}，模型 {models.Count} 个）");
return 0;

// Forward slashes make relative paths, and therefore hashes and sort order, match on Windows and
// Unix.
static string Rel(string baseDir, string file) => Path.GetRelativePath(baseDir, file).Replace('\\', '/');

/// <summary>versionable 的范围 = “随发布分发的用户自有内容”。构建产物 (bin/obj) 与隐藏文件必须排除：
/// 否则 CI 在任何一步编过一次之后哈希就会漂移 ——内容与机器无关的内容指纹就不存在了。
/// .user 文件与 .installing 文件同样被排除。</summary>
static bool IsHashable(string file)
{
    string name = Path.GetFileName(file);
    if (name.StartsWith('.')) return false;                                 // .DS_Store / .git* …
    if (name.EndsWith(".user", StringComparison.OrdinalIgnoreCase)) return false;

    // The bin and obj checks run on the full path, so such a directory anywhere above the root
    // also excludes the file.
    string p = file.Replace('\\', '/');
    return !p.Contains("/bin/",  StringComparison.OrdinalIgnoreCase)
        && !p.Contains("/obj/",  StringComparison.OrdinalIgnoreCase)
        && !p.EndsWith(".installing", StringComparison.OrdinalIgnoreCase);
}

// Feeds the chunks into one SHA-256 in order without joining them, and returns lowercase hex;
// callers cut it to 10 characters.
static string Combine(IEnumerable<byte[]> chunks)
{
    using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
    foreach (var c in chunks) hash.AppendData(c);
    return Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
}
