/*
 * Tests for the launcher's services and view models, each run against a disposable TempHome whose
 * Paths send settings, models and update files into a temporary folder. The settings and
 * repository tests cover loading, saving, change events and folder scanning. The update chain
 * tests drive UpdateService against a local DirectoryRemote and an unreachable GitCodeRemote, and
 * cover the pending-update and apply-script handoff. The download tests push a local source
 * through ModelSourceClient, DownloadCenter and ModelInstaller, while the page tests drive
 * MainViewModel under Avalonia's headless platform. Some tests start real processes through
 * /bin/sh and dotnet and wait on their results.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using EarthModelStudio.Models;
using EarthModelStudio.Services;
using EarthModelStudio.ViewModels;
using Xunit;

namespace EarthModelStudio.UnitTests;

/// <summary>
/// Checks SettingsService persistence and ModelRepository scanning against files written into a
/// fresh TempHome.
/// </summary>
public class SettingsAndRepositoryTests
{
    [Fact]
    public void Load_WritesFileSeedsBuiltInSourceAndSurvivesACorruptFile()
    {
        using var home = new TempHome();
        var settings = new SettingsService(home.Paths);
        // Loading an empty home writes the settings file and seeds exactly one built-in source,
        // whose Url equals UpdateRepository.
        settings.Load();
        Assert.True(File.Exists(home.Paths.SettingsFile));
        var builtIn = Assert.Single(settings.Current.Sources, s => s.BuiltIn);
        Assert.Equal(settings.Current.UpdateRepository, builtIn.Url);

        // Apply raises Changed exactly once and saves the change. A second service that reloads
        // the same file sees the language and still only one built-in source, so reloading does
        // not seed a duplicate.
        var changed = 0;
        settings.Changed += () => changed++;
        settings.Apply(s => s.Language = "en");
        Assert.Equal(1, changed);
        var reloaded = new SettingsService(home.Paths);
        reloaded.Load();
        Assert.Equal("en", reloaded.Current.Language);
        Assert.Single(reloaded.Current.Sources, s => s.BuiltIn);

        // A settings file that is not valid JSON does not make Load throw; the service falls back
        // to defaults, where Language is "auto".
        File.WriteAllText(home.Paths.SettingsFile, "{ not json");
        var broken = new SettingsService(home.Paths);
        broken.Load();
        Assert.Equal("auto", broken.Current.Language);
    }

    [Fact]
    public void Scan_OrdersByIdSkipsLeftoversAndDeleteRemoves()
    {
        using var home = new TempHome();
        var root = home.Paths.ModelRoot;
        TempHome.WriteModel(root, "b-model");
        TempHome.WriteModel(root, "a-model");
        TempHome.WriteModel(root, "_draft");
        Directory.CreateDirectory(Path.Combine(root, "no-manifest", "no-manifest.model"));
        // WriteModel returns the folder it wrote, so moving it yields a complete model under a
        // name ending in .old.
        Directory.Move(TempHome.WriteModel(root, "old"), Path.Combine(root, "c.old"));
        var repository = new ModelRepository(home.Paths);

        var models = repository.Scan();
        Assert.Equal(new[] { "a-model", "b-model" }, models.Select(m => m.Id));
        Assert.True(Path.IsPathRooted(models[0].Directory));
        Assert.True(models[0].SizeBytes > 0);

        // The test calls NotifyChanged itself after Delete, then checks that a rescan no longer
        // finds a-model.
        var notified = false;
        repository.Changed += () => notified = true;
        repository.Delete("a-model");
        repository.NotifyChanged();
        Assert.True(notified);
        Assert.Equal(new[] { "b-model" }, repository.Scan().Select(m => m.Id));
    }
}

/// <summary>
/// Runs UpdateService end to end. The remote's version list is read, changed models are copied into
/// ModelRoot and their versions are recorded in the settings.
/// </summary>
public class UpdateChainTests
{
    [Fact]
    public async Task Update_InstallsChangedModelsThenNothingAndKeepsModelsOffline()
    {
        using var home = new TempHome();
        var remote = home.Dir("remote");
        TempHome.WriteRemote(remote, ("alpha", "1.0"), ("beta", "1.0"));
        var settings = new SettingsService(home.Paths);
        settings.Load();
        var update = new UpdateService(home.Paths, settings, new DirectoryRemote(remote));

        // Passing true requests a manual run. The first run installs both models and records 1.0
        // for each in InstalledModelVersions.
        var first = await update.RunAsync(true);
        Assert.Equal(UpdateOutcome.Applied, first.Outcome);
        Assert.Equal(new[] { "alpha", "beta" }, first.ModelNames.Order());
        Assert.True(File.Exists(Path.Combine(home.Paths.ModelRoot, "beta", "beta.model", "scene.json")));
        Assert.Equal("1.0", settings.Current.InstalledModelVersions["alpha"]);

        // The recorded versions now equal the remote ones, so a second run installs nothing and
        // reports UpToDate.
        var second = await update.RunAsync(true);
        Assert.Equal(UpdateOutcome.UpToDate, second.Outcome);
        Assert.Equal(0, second.UpdatedModels);

        // No server answers at this loopback address, so the version request fails. The installed
        // models keep the outcome at OfflineUsable, and both models are still found by a scan.
        var offline = new UpdateService(home.Paths, settings, new GitCodeRemote("http://127.0.0.1:1/version.json", null));
        var third = await offline.RunAsync(true);
        Assert.Equal(UpdateOutcome.OfflineUsable, third.Outcome);
        Assert.Equal(2, new ModelRepository(home.Paths).Scan().Count);
    }

    [Fact]
    public async Task Update_ABrokenModelIsPartialAndTheOthersStillInstall()
    {
        using var home = new TempHome();
        var remote = home.Dir("remote");
        TempHome.WriteRemote(remote, ("good", "1.0"), ("broken", "1.0"));
        // Deleting broken.model leaves a version list that still names broken but has no files to
        // copy for it.
        Directory.Delete(Path.Combine(remote, "model", "broken", "broken.model"), true);
        var settings = new SettingsService(home.Paths);
        settings.Load();

        var result = await new UpdateService(home.Paths, settings, new DirectoryRemote(remote)).RunAsync(true);
        // One failed model does not stop the run: good is installed, the outcome is Partial, Error
        // names broken and no version is recorded for broken.
        Assert.Equal(UpdateOutcome.Partial, result.Outcome);
        Assert.Equal(new[] { "good" }, result.ModelNames);
        Assert.Contains("broken", result.Error);
        Assert.False(settings.Current.InstalledModelVersions.ContainsKey("broken"));
    }

    [Fact]
    public async Task Update_OnStartIsSkippedWhenTurnedOffButCheckNowRuns()
    {
        using var home = new TempHome();
        var remote = home.Dir("remote");
        TempHome.WriteRemote(remote, ("alpha", "1.0"));
        var settings = new SettingsService(home.Paths);
        settings.Load();
        settings.Current.AutoUpdateOnStartup = false;
        var update = new UpdateService(home.Paths, settings, new DirectoryRemote(remote));

        // The startup path, RunAsync(false), returns Disabled while AutoUpdateOnStartup is off,
        // but the manual path still installs.
        Assert.Equal(UpdateOutcome.Disabled, (await update.RunAsync(false)).Outcome);
        Assert.Equal(UpdateOutcome.Applied, (await update.RunAsync(true)).Outcome);
    }

    [Fact]
    public void PendingUpdate_WritesTheApplyScriptOnlyForAnotherVersion()
    {
        using var home = new TempHome();
        var update = home.Paths.UpdateRoot;
        // A pending.json for a version other than CurrentLauncherVersion, with a payload folder
        // present, makes TryApplyPending write apply-update.sh pointing at the payload. With
        // launch set to false, the test runs that script itself below.
        Directory.CreateDirectory(Path.Combine(update, "payload"));
        Json.Write(Path.Combine(update, "pending.json"), new PendingUpdate { Version = "9.9.9" });
        Assert.True(LauncherUpdate.TryApplyPending(home.Paths, launch: false));
        Assert.Contains("payload", File.ReadAllText(Path.Combine(update, "apply-update.sh")));

        // A copy that fails (here the install folder is a file) keeps the manifest for the next start.
        var blocked = Path.Combine(home.Root, "not-a-folder");
        File.WriteAllText(blocked, "");
        Json.Write(Path.Combine(update, "pending.json"), new PendingUpdate { Version = "9.9.9", InstallDirectory = blocked });
        Assert.True(LauncherUpdate.TryApplyPending(home.Paths, launch: false));
        // The script runs to completion before the check, so the assertion sees its final state.
        Process.Start("/bin/sh", new[] { Path.Combine(update, "apply-update.sh") })!.WaitForExit();
        Assert.True(File.Exists(Path.Combine(update, "pending.json")));

        // A pending update for the running version is stale: TryApplyPending returns false and
        // deletes pending.json.
        Json.Write(Path.Combine(update, "pending.json"), new PendingUpdate { Version = UpdateService.CurrentLauncherVersion });
        Assert.False(LauncherUpdate.TryApplyPending(home.Paths, launch: false));
        Assert.False(File.Exists(Path.Combine(update, "pending.json")));
    }

    [Fact]
    public async Task ApplyScript_FindsThePackageInTheInstallFolderWhenTheDataFolderIsElsewhere()
    {
        // The data folder is the temporary one; the install folder is where the tests run.
        using var home = new TempHome();
        Assert.NotEqual(home.Root, home.Paths.InstallDirectory);
        // Packages are named GC-{version}-{PlatformLabel}.exe inside the install folder; the test
        // creates versions 0.0.1 and 0.0.2 there.
        string Package(string version) => Path.Combine(home.Paths.InstallDirectory, $"GC-{version}-{LauncherUpdater.PlatformLabel}.exe");
        File.WriteAllText(Package("0.0.1"), "");
        File.WriteAllText(Package("0.0.2"), "");
        // update.txt is the marker the scheduled script acts on, holding NAME, VERSION and
        // PLATFORM lines.
        var marker = Path.Combine(home.Paths.UpdateRoot, "update.txt");
        File.WriteAllText(marker, $"NAME={Path.GetFileName(Package("0.0.2"))}\nVERSION=0.0.2\nPLATFORM={LauncherUpdater.PlatformLabel}\n");
        // The packages are written into the real install folder, not the temporary home, so the
        // finally block removes them whether or not the assertions pass.
        try
        {
            Assert.True(LauncherUpdater.ScheduleApply(home.Paths, Path.GetFileName(Package("0.0.2"))));
            // The script waits two seconds for the launcher to exit, then clears the older package.
            for (var i = 0; i < 100 && File.Exists(marker); i++) await Task.Delay(100);
            Assert.False(File.Exists(marker));
            Assert.False(File.Exists(Package("0.0.1")));
            Assert.True(File.Exists(Package("0.0.2")));
        }
        finally
        {
            File.Delete(Package("0.0.1"));
            File.Delete(Package("0.0.2"));
        }
    }

    [Fact]
    public void ReleaseNames_MapToRuntimeIds()
    {
        // RidFromName turns the platform words in an asset name into runtime identifiers, with or
        // without a version in the name: mac becomes osx and amd64 becomes x64. A name with no
        // platform gives null.
        var asset = new ReleaseAsset();
        Assert.Equal("linux-x64", asset.RidFromName("GC-linux-x64.zip"));
        Assert.Equal("osx-arm64", asset.RidFromName("GC-1.0.13-mac-arm64.zip"));
        Assert.Equal("win-x64", asset.RidFromName("GC-2.0.0-win-amd64.zip"));
        Assert.Null(asset.RidFromName("GC-source.zip"));
        // Version drops a leading v from TagName, and when there is no tag it falls back to Name.
        Assert.Equal("1.0.13", new ReleaseInfo { TagName = "v1.0.13" }.Version);
        Assert.Equal("1.2", new ReleaseInfo { Name = "1.2" }.Version);
    }
}

/// <summary>
/// Covers model sources, the download queue and the installer against local folders.
/// </summary>
public class DownloadTests
{
    [Fact]
    public async Task LocalSource_ThroughTheQueue_LandsInTheModelFolder()
    {
        using var home = new TempHome();
        var source = home.Dir("source");
        TempHome.WriteModel(Path.Combine(source, "model"), "alpha");
        var client = new ModelSourceClient(home.Paths);
        // A plain folder path used as Url acts as a local source. Its model subfolder holds alpha,
        // and the index lists alpha with no error.
        var index = await client.LoadAsync(new ModelSource { Url = source }, CancellationToken.None);
        var remote = Assert.Single(index.Models);
        Assert.Null(index.Error);

        var repository = new ModelRepository(home.Paths);
        var center = new DownloadCenter(home.Paths, repository);
        // The queue installs in the background. Completing a TaskCompletionSource from Installed
        // lets the test wait up to ten seconds.
        var installed = new TaskCompletionSource();
        center.Installed += () => installed.TrySetResult();
        var job = center.Enqueue(remote);
        // Enqueueing the same remote model while its job exists returns that job, not a second
        // one.
        Assert.Same(job, center.Enqueue(remote));
        await installed.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(DownloadState.Completed, job.State);
        Assert.Equal("alpha", Assert.Single(repository.Scan()).Id);

        // A source folder that does not exist yields an index with an Error and no models, not an
        // exception.
        var missing = await client.LoadAsync(new ModelSource { Url = Path.Combine(source, "nope") }, CancellationToken.None);
        Assert.NotNull(missing.Error);
        Assert.Empty(missing.Models);
    }

    [Fact]
    public async Task Install_CanceledKeepsTheOldInstall()
    {
        using var home = new TempHome();
        TempHome.WriteModel(home.Paths.ModelRoot, "alpha", data: "old");
        var source = TempHome.WriteModel(home.Dir("source"), "alpha", data: "new");
        var remote = new RemoteModel { Manifest = new ModelManifest { Id = "alpha" }, Directory = source };
        using var cts = new CancellationTokenSource();
        // The token is canceled before the call, so InstallAsync throws OperationCanceledException
        // or a subclass. The earlier install, with data "old", stays in place and can still be
        // scanned.
        cts.Cancel();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => ModelInstaller.InstallAsync(remote, home.Paths.ModelRoot, null, cts.Token));
        Assert.Equal("old", File.ReadAllText(Path.Combine(home.Paths.ModelRoot, "alpha", "alpha.model", "scene.json")));
        Assert.Equal("alpha", Assert.Single(ModelScanner.Scan(home.Paths.ModelRoot)).Id);

        // Without cancellation the same call replaces the installed data with "new".
        await ModelInstaller.InstallAsync(remote, home.Paths.ModelRoot, null, CancellationToken.None);
        Assert.Equal("new", File.ReadAllText(Path.Combine(home.Paths.ModelRoot, "alpha", "alpha.model", "scene.json")));
    }
}

/// <summary>
/// Drives MainViewModel built by AppServices.Create. That method takes no arguments, yet the Home
/// page lists models from the TempHome made just before it, so the services resolve to that home.
/// </summary>
public class LauncherPageTests
{
    [AvaloniaFact]
    public async Task DownloadPage_ImportsAFolderAndInstallsIntoHome()
    {
        using var home = new TempHome();
        var source = home.Dir("source");
        TempHome.WriteModel(source, "alpha");
        TempHome.WriteModel(source, "beta");
        var vm = new MainViewModel(AppServices.Create());
        vm.GoDownload();
        var page = vm.Download;

        // Input made only of whitespace is refused with the dl.importEmpty message.
        page.ImportUrl = "  ";
        page.ImportCommand.Execute(null);
        Assert.Equal(L.I["dl.importEmpty"], page.StatusMessage);

        page.ImportUrl = source;
        page.ImportCommand.Execute(null);
        // Importing runs asynchronously. WaitFor polls until both models are listed and the page
        // is idle, and the imported folder becomes the selected source.
        Assert.True(await TempHome.WaitFor(() => page.Models.Count == 2 && !page.IsBusy));
        Assert.Equal(source, page.SelectedSource!.Model.Url);
        // Importing the same path again is refused with dl.importExists.
        page.ImportUrl = source;
        page.ImportCommand.Execute(null);
        Assert.Equal(L.I["dl.importExists"], page.StatusMessage);

        var row = page.Models.First(m => m.Model.Id == "beta");
        Assert.False(row.Installed);
        // Downloading a row installs it into the home. The Home page then lists beta too, and the
        // page reports that it has jobs.
        page.DownloadCommand.Execute(row);
        Assert.True(await TempHome.WaitFor(() => row.Installed));
        Assert.Contains(vm.Home.Models, m => m.Package.Id == "beta");
        Assert.True(page.HasJobs);
    }

    [AvaloniaFact]
    public async Task DownloadPage_LetsGoOfTheSelectedSourceRemovedInSettings()
    {
        using var home = new TempHome();
        var source = home.Dir("source");
        TempHome.WriteModel(source, "alpha");
        var vm = new MainViewModel(AppServices.Create());
        vm.GoDownload();
        var page = vm.Download;
        page.ImportUrl = source;
        page.ImportCommand.Execute(null);
        Assert.True(await TempHome.WaitFor(() => page.Models.Count == 1 && !page.IsBusy));

        vm.GoSettings();
        // The selected source is removed on the settings page. Back on Download, the page must
        // pick another source rather than stay null, and drop alpha from its list.
        vm.Settings.Sources.First(s => s.Model.Url == source).RemoveCommand.Execute(null);
        vm.GoDownload();
        Assert.NotNull(page.SelectedSource);
        Assert.NotEqual(source, page.SelectedSource!.Model.Url);
        Assert.DoesNotContain(page.Models, m => m.Model.Id == "alpha");
    }

    [AvaloniaFact]
    public async Task Home_DeletesOnlyAfterConfirming()
    {
        using var home = new TempHome();
        TempHome.WriteModel(home.Paths.ModelRoot, "alpha");
        var vm = new MainViewModel(AppServices.Create());
        var card = Assert.Single(vm.Home.Models);

        // ConfirmHandler gives the answer to the delete confirmation: false keeps the card, and
        // true deletes it and leaves Home empty.
        vm.ConfirmHandler = _ => Task.FromResult(false);
        await vm.Home.DeleteAsync(card);
        Assert.Single(vm.Home.Models);

        vm.ConfirmHandler = _ => Task.FromResult(true);
        await vm.Home.DeleteAsync(card);
        Assert.True(vm.Home.IsEmpty);
    }

    [AvaloniaFact]
    public void Language_SwitchesLiveIsSavedAndFallsBack()
    {
        using var home = new TempHome();
        var vm = new MainViewModel(AppServices.Create());
        // Choosing English through the settings page is expected to take effect at once and to
        // write Language "en" to the settings file.
        vm.Settings.SelectedLanguage = vm.Settings.Languages.First(l => l.Code == "en");
        Assert.Equal("Home", L.I["nav.home"]);
        Assert.Equal("en", Json.Read<AppSettings>(home.Paths.SettingsFile)!.Language);
        Assert.Equal("no.such.key", L.I["no.such.key"]);
        Assert.Equal("中文", L.I.Pick(new() { ["zh-CN"] = "中文" }, "x"));

        // The window is shown before the collection, so its bound button texts are checked as well
        // as direct lookups.
        var window = new EarthModelStudio.Views.MainWindow { DataContext = vm };
        window.Show();
        // The window's texts follow the switch even after a collection.
        GC.Collect();
        GC.WaitForPendingFinalizers();
        vm.Settings.SelectedLanguage = vm.Settings.Languages.First(l => l.Code == "zh-CN");
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        Assert.Equal("首页", L.I["nav.home"]);
        // Searches the window's buttons for the switched text, proving the bindings updated after
        // the forced garbage collection.
        Assert.Contains(window.GetVisualDescendants().OfType<Avalonia.Controls.Button>(), b => Equals(b.Content, "首页"));
        Assert.Equal("共 3 个", L.I.F("home.count", 3));
    }
}

public class VersionStampTests
{
    /// <summary>
    /// Runs the Debug net10.0 build of the VersionStamp tool with dotnet, passing the tree root.
    /// Returns its exit code together with stdout followed by stderr; the tool must already be
    /// built under the repository root.
    /// </summary>
    private static (int Code, string Output) Stamp(string root)
    {
        var dll = Path.Combine(TempHome.RepoRoot, "VersionStamp", "bin", "Debug", "net10.0", "VersionStamp.dll");
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add(dll);
        psi.ArgumentList.Add(root);
        using var process = Process.Start(psi)!;
        var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    /// <summary>
    /// Copies every file under from into to, keeping relative paths and creating folders as needed,
    /// and returns to. Only files are enumerated, so empty folders such as lonely are not copied.
    /// </summary>
    private static string CopyTree(string from, string to)
    {
        foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(to, Path.GetRelativePath(from, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
        return to;
    }

    [Fact]
    public void Stamp_WritesVersionJsonAndAContentBuildHash()
    {
        using var home = new TempHome();
        var tree = home.Dir("tree");
        TempHome.WriteModel(Path.Combine(tree, "model"), "zeta", "2.0");
        TempHome.WriteModel(Path.Combine(tree, "model"), "alpha");
        // lonely has no manifest and must not appear in the stamped list.
        Directory.CreateDirectory(Path.Combine(tree, "model", "lonely"));

        // Stamping writes version.json at the root with models sorted by Id, alpha before zeta. It
        // also writes a version.json under model and copies each build hash into the model's own
        // json file.
        Assert.Equal(0, Stamp(tree).Code);
        var version = Json.Read<RepoVersion>(Path.Combine(tree, "version.json"))!;
        Assert.Equal(new[] { "alpha", "zeta" }, version.Models.Select(m => m.Id));
        Assert.Equal("2.0", version.Models[1].Version);
        Assert.True(File.Exists(Path.Combine(tree, "model", "version.json")));
        var build = JsonNode.Parse(File.ReadAllText(Path.Combine(tree, "model", "zeta", "zeta.json")))!["build"]!.GetValue<string>();
        Assert.Equal(version.Models[1].Build, build);

        // The same input stamps the same build anywhere; a changed data file stamps another.
        string BuildOf(string copy) => Json.Read<RepoVersion>(Path.Combine(copy, "version.json"))!.Models[1].Build!;
        var same = CopyTree(tree, home.Dir("same"));
        var again = CopyTree(tree, home.Dir("again"));
        var changed = CopyTree(tree, home.Dir("changed"));
        // In this copy only zeta's scene data changes, so only its build should differ.
        File.WriteAllText(Path.Combine(changed, "model", "zeta", "zeta.model", "scene.json"), "{ \"changed\": 1 }");
        Stamp(same);
        Stamp(again);
        Stamp(changed);
        Assert.Equal(BuildOf(same), BuildOf(again));
        // Stamping an already stamped tree keeps its build.
        Assert.Equal(version.Models[1].Build, BuildOf(same));
        Assert.NotEqual(BuildOf(same), BuildOf(changed));

        // A folder with nothing to stamp makes the tool exit with code 1.
        Assert.Equal(1, Stamp(home.Dir("empty")).Code);
    }
}
