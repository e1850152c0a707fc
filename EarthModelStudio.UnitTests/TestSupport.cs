using System.Text.Json;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Threading;
using EarthModelStudio.Services;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(EarthModelStudio.UnitTests.TestAppBuilder))]
// The services read their folders from process-wide environment variables.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EarthModelStudio.UnitTests;

public static class TestAppBuilder
{
    /// <summary>
    /// UseHeadlessDrawing = false renders through Skia, so CaptureRenderedFrame returns real pixels
    /// for the frame comparisons.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}

/// <summary>
/// A throw-away installed layout: EMS_HOME (no solution file, so not development), EMS_DATA and
/// EMS_MODELS under one temporary folder.
/// </summary>
public sealed class TempHome : IDisposable
{
    public TempHome()
    {
        // A new folder per instance, so nothing left by an earlier run is reused.
        Root = Path.Combine(Path.GetTempPath(), "ems-test-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(Root);
        // Set before AppPaths.Discover, which reads these variables.
        Environment.SetEnvironmentVariable("EMS_HOME", Root);
        Environment.SetEnvironmentVariable("EMS_DATA", Path.Combine(Root, ".GC"));
        Environment.SetEnvironmentVariable("EMS_MODELS", Path.Combine(Root, ".GC", "model"));
        Paths = AppPaths.Discover();
        Paths.EnsureCreated();
    }

    public string Root { get; }
    public AppPaths Paths { get; }

    public string Dir(string name) => Directory.CreateDirectory(Path.Combine(Root, name)).FullName;

    public void Dispose()
    {
        // EMS_GITCODE_API is cleared too, so a later test does not reach a stopped server.
        foreach (var name in new[] { "EMS_HOME", "EMS_DATA", "EMS_MODELS", "EMS_GITCODE_API" })
            Environment.SetEnvironmentVariable(name, null);
        // Delete failures are ignored. A file still in use leaves the folder behind instead of
        // failing the test.
        try { Directory.Delete(Root, true); } catch { }
    }

    /// <summary>A model folder &lt;root&gt;/&lt;id&gt;/ with its manifest and one data file.</summary>
    public static string WriteModel(string root, string id, string version = "1.0.0", string data = "{}")
    {
        var dir = Path.Combine(root, id);
        Directory.CreateDirectory(Path.Combine(dir, id + ".model"));
        File.WriteAllText(Path.Combine(dir, id + ".json"), JsonSerializer.Serialize(new { id, name = id, version, tags = new[] { "t" } }));
        File.WriteAllText(Path.Combine(dir, id + ".model", "scene.json"), data);
        return dir;
    }

    /// <summary>A remote folder laid out like the repository: version.json + model/&lt;id&gt;/.</summary>
    public static void WriteRemote(string remote, params (string Id, string Version)[] models)
    {
        foreach (var (id, version) in models) WriteModel(Path.Combine(remote, "model"), id, version);
        Json.Write(Path.Combine(remote, "version.json"), new RepoVersion
        {
            Launcher = new RepoLauncher { Version = "1.0.0" },
            Models = models.Select(m => new RepoModel { Id = m.Id, Version = m.Version, Dir = "model/" + m.Id }).ToList(),
        });
    }

    public static string RepoRoot
    {
        get
        {
            // Walks up from the test binaries to the folder holding the solution file.
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
                if (File.Exists(Path.Combine(dir.FullName, "EarthModelStudio.sln"))) return dir.FullName;
            throw new InvalidOperationException("repository root not found");
        }
    }

    /// <summary>Pumps the dispatcher until the condition holds (for work the UI thread finishes).</summary>
    public static async Task<bool> WaitFor(Func<bool> condition, int timeoutMs = 15000)
    {
        // The condition is checked once more after the deadline, so one met during the last delay
        // still counts.
        var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (DateTime.UtcNow < end)
        {
            // Runs the queued UI work on this thread. Work posted to the dispatcher would
            // otherwise never run while the test waits.
            Dispatcher.UIThread.RunJobs();
            if (condition()) return true;
            await Task.Delay(20);
        }
        return condition();
    }
}
