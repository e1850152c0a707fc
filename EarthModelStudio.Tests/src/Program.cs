/*
 * Serves as a headless test harness with two modes, picked by the first argument. With
 * "--update-test", it builds a local remote from the repository's version.json and model folder
 * and points the environment variables at a temporary directory. It then runs UpdateService and
 * LauncherUpdater through first download, no-change, version bump, launcher self-update and
 * offline cases, and returns 1 if any check failed. Otherwise it points EMS_HOME at the repository
 * and starts Avalonia headless with Skia. It then drives MainWindow through its pages, saving PNGs
 * into _outDir and printing what reflection finds on the player canvases.
 */
using System.Diagnostics;
using System.IO.Compression;

namespace EarthModelStudio.Tests;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using EarthModelStudio.Models;
using EarthModelStudio.Services;
using EarthModelStudio.ViewModels;
using EarthModelStudio.Views;

internal static class Program
{
    /// <summary>
    /// Output folder shared by Main and Capture; Main overwrites it from the first argument before
    /// any capture runs.
    /// </summary>
    private static string _outDir = "screenshots";

    [STAThread]
    public static int Main(string[] args)
    {
        // --update-test <仓库根目录>：离线自动更新链路验证
        if (args.Length >= 1 && args[0] == "--update-test")
        {
            // The repository root comes from the second argument when given, otherwise from the
            // search up from the test binary.
            var repoRoot = args.Length >= 2 ? args[1] : FindRepoRoot();
            return RunUpdateTest(repoRoot);
        }

        // 截图输出目录：命令行参数 → 当前工作目录
        _outDir = args.Length > 0 ? args[0] : "screenshots";
        // Any first argument other than "--update-test" is taken as the screenshot folder; it is
        // created here so every later Save has a target, and a relative path resolves against the
        // working directory.
        Directory.CreateDirectory(_outDir);

        // 指向仓库里的 model/（模型位于仓库而非 bin，按正式使用方式验证）
        Environment.SetEnvironmentVariable("EMS_HOME", FindRepoRoot());
        // 设置目录放进输出目录，避免污染仓库
        Environment.SetEnvironmentVariable("EMS_DATA", Path.Combine(_outDir, ".data"));

        // UseHeadlessDrawing is false so Skia really renders frames, which CaptureRenderedFrame
        // needs for real pixels; SetupWithoutStarting runs no main loop, so the code below pumps
        // the dispatcher itself with RunJobs.
        AppBuilder.Configure<App>()
            .UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
            .SetupWithoutStarting();

        // The two environment variables are set above before this call; moving them after it would
        // leave them unset while the services are built.
        var services = AppServices.Create();
        RenderPages(services);
        Console.WriteLine("截图输出: " + Path.GetFullPath(_outDir));
        return 0;
    }

    /// <summary>
    /// 离线自动更新链路验证。
    /// 把仓库 model/ 打成远端目录（version.json + 模型），对运行目录起真实服务跑一轮，
    /// 然后断言：模型实际落地、版本已记录、改版会覆盖、启动器可自更新、断网可用。
    /// 这是没有 GitCode 网络时唯一能验证"自动更新"是否真的生效的办法。
    /// </summary>
    private static int RunUpdateTest(string repoRoot)
    {
        Console.WriteLine("=== 离线自动更新链路验证 ===");
        // Same Skia-backed headless setup as the screenshot path, written as explicit static
        // extension calls.
        AvaloniaHeadlessPlatformExtensions.UseHeadless(
            SkiaApplicationExtensions.UseSkia(AppBuilder.Configure<App>()),
            new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
            .SetupWithoutStarting();
        // The steps below wait on the services synchronously; without the dispatcher's context
        // their continuations run on the thread pool instead of waiting for a dispatcher pump.
        SynchronizationContext.SetSynchronizationContext(null);
        L.I.Initialize("zh-CN");

        // Incremented by Check for every failed assertion; the method returns 1 when it is
        // non-zero.
        int failures = 0;

        var stampFile = Path.Combine(repoRoot, "version.json");
        // Without the stamp file there is nothing to publish, so the test stops before creating
        // any temporary folder.
        if (!File.Exists(stampFile))
        {
            Console.WriteLine("FAIL: 缺少 version.json，请先执行 ./build.sh stamp");
            return 1;
        }

        // Each run gets its own temp folder named from the first 8 hex digits of a Guid: "remote"
        // acts as the server, ".GC" as the data root and ".GC/model" as the download target.
        var work = Path.Combine(Path.GetTempPath(), "ems-update-" + Guid.NewGuid().ToString("N")[..8]);
        var remote = Path.Combine(work, "remote");
        var home = Path.Combine(work, ".GC");
        var modelRoot = Path.Combine(home, "model");
        Directory.CreateDirectory(modelRoot);
        Directory.CreateDirectory(Path.Combine(remote, "model"));

        // 远端 = 清单 + 仓库 model/ 里真实的模型文件（跳过 _ 开头的目录，只拷贝清单和 .model 数据）
        File.Copy(stampFile, Path.Combine(remote, "version.json"), true);
        // A model folder is published only if its name does not start with '_' and it has both
        // <name>.json and a <name>.model directory; for example, model/earth-rotation needs
        // earth-rotation.json and earth-rotation.model/. Nothing else, such as a src folder, is
        // copied, which the later "no source" check relies on.
        foreach (var dir in Directory.GetDirectories(Path.Combine(repoRoot, "model")))
        {
            var name = Path.GetFileName(dir);
            if (name.StartsWith('_')) continue;
            var manifest = Path.Combine(dir, name + ".json");
            var modelData = Path.Combine(dir, name + ".model");
            if (!File.Exists(manifest) || !Directory.Exists(modelData)) continue;
            var modelDir = Path.Combine(remote, "model", name);
            Directory.CreateDirectory(modelDir);
            File.Copy(manifest, Path.Combine(modelDir, name + ".json"), true);
            CopyTree(modelData, Path.Combine(modelDir, name + ".model"));
        }

        // 把 HOME 全部走临时目录：settings 也要一起隔离，否则会写进用户真实配置
        Environment.SetEnvironmentVariable("EMS_HOME", work);
        // EMS_MODELS is set to the same modelRoot that the first check below compares against the
        // discovered ModelRoot.
        Environment.SetEnvironmentVariable("EMS_DATA", home);
        Environment.SetEnvironmentVariable("EMS_MODELS", modelRoot);
        Environment.SetEnvironmentVariable("EMS_NO_SELF_UPDATE", "1");

        // The two checks just below confirm that discovery honoured the variables: the model root
        // equals the temp model folder, and a settings file exists after EnsureCreated and Load.
        var paths = AppPaths.Discover();
        paths.EnsureCreated();
        var settings = new SettingsService(paths);
        settings.Load();

        // DirectoryRemote serves the local "remote" folder, so the whole update run works without
        // network access.
        var update = new UpdateService(paths, settings, new DirectoryRemote(remote));

        Console.WriteLine("运行目录: " + paths.HomeRoot);
        Console.WriteLine("模型库:   " + paths.ModelRoot);
        Check(paths.ModelRoot == modelRoot, ".GC/model 是下载目标", ref failures);
        Check(File.Exists(paths.SettingsFile), ".GC/settings.json 已创建", ref failures);

        // ── 1. 首次启动：无需登录，应下载两个模型 ──
        var run1 = update.RunAsync(true).GetAwaiter().GetResult();
        Console.WriteLine($"首次启动: {run1.Message} 更新数={run1.UpdatedModels}");
        // The count of 3 assumes the repository publishes exactly three models (the two ids listed
        // below and geography); adding a model to model/ changes this expectation.
        Check(run1.UpdatedModels == 3, "首次启动下载 3 个模型", ref failures);

        // For each listed id, the checks require the manifest, the scene.json inside the .model
        // folder, no src folder, and an entry in InstalledModelVersions.
        string[] ids = ["earth-rotation", "earth-revolution"];
        foreach (var id in ids)
        {
            var modelDir = Path.Combine(modelRoot, id);
            Check(File.Exists(Path.Combine(modelDir, id + ".json")), id + " 清单已落地", ref failures);
            Check(File.Exists(Path.Combine(modelDir, id + ".model", "scene.json")), id + " 场景数据已落地", ref failures);
            // 源码不应出现在运行目录里
            Check(!Directory.Exists(Path.Combine(modelDir, "src")), id + " 源码没有下到运行目录", ref failures);
            Check(settings.Current.InstalledModelVersions.ContainsKey(id), id + " 版本已记录到 settings", ref failures);
        }

        // ── 2. 再次启动：版本未变，不应重复下载 ──
        var run2 = update.RunAsync(true).GetAwaiter().GetResult();
        Console.WriteLine($"二次检查: {run2.Message} 更新数={run2.UpdatedModels}");
        // Run 2 sees the same remote versions as the ones just recorded, so it should download
        // nothing.
        Check(run2.UpdatedModels == 0, "版本未变时不重复下载", ref failures);

        // ── 3. 模型改版：改清单版本号，应只更新该模型 ──
        var newStamp = Json.Read<RepoVersion>(Path.Combine(remote, "version.json"))!;
        // Read back from the copied stamp; the first model needs a non-blank version so that the
        // bump below produces a real change.
        Check(newStamp.Models.Count == 3 && !string.IsNullOrWhiteSpace(newStamp.Models[0].Version),
            "version.json 里模型版本由构建自动生成", ref failures);
        // The first model's entry is changed in place, so a version "v" becomes "v-changed" and
        // differs from what settings recorded.
        var bumped = newStamp.Models[0];
        bumped.Version += "-changed";
        // 在远端模型数据里放一个新文件，用来验证改版后文件被替换
        var marker = "_version-stamp.txt";
        // The marker is written into the remote data before version.json is rewritten; finding it
        // locally after run 3 proves files were fetched during this same run.
        File.WriteAllText(Path.Combine(remote, "model", bumped.Id, bumped.Id + ".model", marker), "new content");
        Json.Write(Path.Combine(remote, "version.json"), newStamp);

        // Only the bumped model's version differs, so exactly one update is expected.
        var run3 = update.RunAsync(true).GetAwaiter().GetResult();
        Console.WriteLine($"模型改版: {run3.Message} 更新数={run3.UpdatedModels}");
        Check(run3.UpdatedModels == 1, "模型版本变化只更新 1 个模型", ref failures);
        // 核心语义：本次更新完成后模型立即可用，不用等下次启动
        Check(File.Exists(Path.Combine(modelRoot, bumped.Id, bumped.Id + ".model", marker)),
            "新版本本次启动立即生效", ref failures);

        // ── 4. 启动器自更新链路（下载 → 落地 → 替换脚本）──
        var rid = UpdateService.CurrentRid;
        Console.WriteLine("当前平台: " + rid + "，启动器版本: " + UpdateService.CurrentLauncherVersion);

        // 构造"远端的新版"：打一个比当前版本更新的启动器包
        var newerDir = Path.Combine(work, "launcher-stage");
        Directory.CreateDirectory(newerDir);
        // The file name carries version 9.9.9 and the platform label; it is zipped as
        // GC-<rid>.zip, and the zip's local path is used as the package URL.
        var newerLauncher = "GC-9.9.9-" + LauncherUpdater.PlatformLabel + ".exe";
        File.WriteAllText(Path.Combine(newerDir, newerLauncher), "new launcher");
        var newerZip = Path.Combine(work, "GC-" + rid + ".zip");
        ZipFile.CreateFromDirectory(newerDir, newerZip);

        // Raising the launcher version and assigning the package for this rid (the indexer adds or
        // replaces the entry) makes the remote offer a newer launcher.
        newStamp.Launcher.Version = "9.9.9";
        newStamp.Launcher.Packages[rid] = new RepoPackage { Url = newerZip };
        Json.Write(Path.Combine(remote, "version.json"), newStamp);

        // 把"当前正在运行的旧启动器"摆进运行目录，模拟真实环境
        var oldLauncher = "GC-1.0.0-" + LauncherUpdater.PlatformLabel + ".exe";
        File.WriteAllText(Path.Combine(paths.InstallDirectory, oldLauncher), "old launcher");

        // The download goes through the same DirectoryRemote, so it reads the rewritten
        // version.json and the local zip.
        var launcher = LauncherUpdater.DownloadAsync(paths, update.Remote).GetAwaiter().GetResult();
        Console.WriteLine("启动器下载: " + launcher.Message);
        Check(launcher.State == UpdateRunState.Ready, "启动器下载成功", ref failures);
        Check(!string.IsNullOrWhiteSpace(launcher.PackageName), "得到新版包名", ref failures);
        // "?? \"\"" keeps Path.Combine from throwing on a null name; an empty name yields the
        // directory path itself, which fails File.Exists.
        Check(File.Exists(Path.Combine(paths.InstallDirectory, launcher.PackageName ?? "")), "新版已存到当前目录", ref failures);
        Check(File.Exists(Path.Combine(paths.InstallDirectory, oldLauncher)), "旧版仍在（删除由替换脚本在重启后做）", ref failures);
        var lnMark = Path.Combine(paths.UpdateRoot, "update.txt");
        Check(File.Exists(lnMark), "写出更新标记 update.txt", ref failures);

        // 替换脚本：用我们刚生成的 update.txt
        var applied = LauncherUpdater.ScheduleApply(paths, launcher.PackageName ?? "");
        var script = Path.Combine(paths.UpdateRoot, OperatingSystem.IsWindows() ? "apply.bat" : "apply.sh");
        Check(applied && File.Exists(script), "替换脚本可生成", ref failures);
        if (File.Exists(script))
        {
            var body = File.ReadAllText(script);
            // The script must not embed the temporary work path; it is checked for a GC-* delete
            // pattern instead.
            Check(!body.Contains(work), "脚本不含绝对路径", ref failures);
            Check(body.Contains("GC-*.app") || body.Contains("GC-*"), "脚本按 GC-* 匹配删除", ref failures);
        }

        // ── 5. 断网时应保留本地模型，不清空模型库 ──
        var offline = new UpdateService(paths, settings,
            new GitCodeRemote("http://127.0.0.1:1/nope", null));
        // Snapshot taken before the offline run, so the check can prove that no installed model
        // was forgotten.
        var beforeCount = settings.Current.InstalledModelVersions.Count;
        var run4 = offline.RunAsync(true).GetAwaiter().GetResult();
        Check(run4.Outcome == UpdateOutcome.OfflineUsable
            && settings.Current.InstalledModelVersions.Count == beforeCount
            && Directory.Exists(Path.Combine(modelRoot, ids[0])),
            "断网时保留本地模型、不清空模型库", ref failures);

        // Best-effort cleanup: a locked or missing file must not change the test result.
        try { Directory.Delete(work, true); } catch { }

        // The exit code mirrors the summary line: 0 only when no check failed.
        Console.WriteLine(failures == 0 ? "=== 自动更新链路全部通过 ===" : $"=== 有 {failures} 项失败 ===");
        return failures == 0 ? 0 : 1;
    }

    /// <summary>把模型目录复制到远端目录，保持幂等（可重复执行）。</summary>
    private static void CopyTree(string src, string dst)
    {
        // Copies recursively, keeping relative paths and overwriting existing files, so a rerun
        // gives the same tree. Only a file's own name is tested for a leading '.', so a name such
        // as ".hidden" is skipped, but normal files inside dot-named folders are still copied.
        Directory.CreateDirectory(dst);
        foreach (var f in Directory.GetFiles(src, "*", SearchOption.AllDirectories))
        {
            // 跳过 . 开头的文件
            if (Path.GetFileName(f).StartsWith('.')) continue;
            var target = Path.Combine(dst, Path.GetRelativePath(src, f));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(f, target, true);
        }
    }

    private static void Check(bool ok, string label, ref int failures)
    {
        // "OK  " is padded to the width of "FAIL" so the labels line up.
        Console.WriteLine("  " + (ok ? "OK  " : "FAIL") + " " + label);
        if (!ok) failures++;
    }

    private static string FindRepoRoot()
    {
        // 从测试程序向上找仓库根（含 EarthModelStudio.sln）
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks at most 10 levels up from the binary's folder looking for EarthModelStudio.sln; if
        // none is found, falls back to the current working directory.
        for (int i = 0; i < 10 && dir != null; i++, dir = dir.Parent)
        {
            if (File.Exists(Path.Combine(dir.FullName, "EarthModelStudio.sln"))) return dir.FullName;
        }
        return Directory.GetCurrentDirectory();
    }

    /// <summary>构建页面并截图，用于视觉验证。</summary>
    private static void RenderPages(AppServices services)
    {
        // Each navigation step is followed by RunJobs so that bindings, layout and rendering
        // finish before the frame is captured.
        var vm = new MainViewModel(services);
        var window = new MainWindow { DataContext = vm };
        window.Show();
        Dispatcher.UIThread.RunJobs();

        Capture(window, "page-home.png");

        vm.GoDownloadCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();
        Capture(window, "page-download.png");

        vm.GoSettingsCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();
        Capture(window, "page-settings.png");

        // 播放页上方的小加载进度窗口（不全屏遮挡播放画面）
        var loader = new LoadingWindow("地球自转");
        loader.Show(window);
        loader.Report(0.42, "生成地表纹理");
        Dispatcher.UIThread.RunJobs();
        Capture(loader, "page-loading.png");
        loader.Close();

        // Lists each scanned model and whether its assembly and preview files exist on disk.
        var models = services.Models.Scan();
        Console.WriteLine($"模型数: {models.Count}");
        foreach (var m in models) Console.WriteLine($"  {m.Id}: 程序集={Path.GetFileName(m.AssemblyPath)} 存在={File.Exists(m.AssemblyPath)} 封面={File.Exists(m.PreviewPath)}");

        // 逐个播放（限制前两个，避免截图太多）
        for (int i = 0; i < models.Count && i < 2; i++)
        {
            // The count before playing is the baseline; WaitFor polls until a new player window is
            // added, for up to 20 s.
            int before = window.PlayerWindows.Count;
            vm.PlayModel(models[i]);

            // 播放窗口是异步创建的，必须等窗口真正出现，否则下面的检查永远命中不到。
            bool appeared = WaitFor(() => window.PlayerWindows.Count > before);
            var player = window.PlayerWindows.LastOrDefault();
            Console.WriteLine($"player windows = {window.PlayerWindows.Count} ({models[i].Id}) appeared={appeared}");
            if (player == null) continue;

            // Only the first model gets an extra dispatcher pump before its capture.
            if (i == 0)
            {
                Dispatcher.UIThread.RunJobs();
                Capture(player, "page-player.png");
            }
            else
            {
                Capture(player, "page-player-rotation.png");
            }

            // 交互设计验证
            var tree = Descendants(player).ToList();
            bool daysPresent = tree.OfType<TextBlock>().Any(t => (t.Text ?? "").Contains("节气定位") && ShownInTree(t));
            bool viewPresent = tree.OfType<Button>().Any(b => b.Tag is "rotation" or "revolution" && ShownInTree(b));
            Console.WriteLine($"  {models[i].Id}: 节气定位={daysPresent} 视图切换={viewPresent}");

            // 画布交互：缩放按钮与拖动
            // 优先选全屏画布：课堂特写窗口会内嵌第二个画布（InsetMode），
            // CelestialView 是生成程序集里的类型，按类名匹配而不是固定类型实例。
            var canvases = tree.Where(c => c.GetType().Name == "CelestialView").ToList();
            // A canvas whose InsetMode is false is preferred; if none matches, the first canvas
            // found is used.
            var canvas = canvases.FirstOrDefault(c => Prop(c, "InsetMode") is bool inset && !inset)
                         ?? canvases.FirstOrDefault();
            // A model counts as rotation unless its id contains "revolution" in any case;
            // "earth-revolution" gives false, so OrbitAngle is read instead of SpinAngle.
            bool rotation = models[i].Id.Contains("revolution", StringComparison.OrdinalIgnoreCase) == false;
            Console.WriteLine($"  {models[i].Id}: 画布数={canvases.Count}（含课堂特写）");
            if (canvas != null)
            {
                var ct = canvas.GetType();
                var zoomProp = ct.GetProperty("Zoom");
                var zoomBy = ct.GetMethod("ZoomBy");
                var reset = ct.GetMethod("ResetView");

                // Zoom is read before ZoomBy(1.25), after it, and after ResetView; a missing
                // member prints 0 instead of throwing.
                double z0 = (double)(zoomProp?.GetValue(canvas) ?? 0d);
                zoomBy?.Invoke(canvas, new object[] { 1.25 });
                double z1 = (double)(zoomProp?.GetValue(canvas) ?? 0d);
                reset?.Invoke(canvas, null);
                double z2 = (double)(zoomProp?.GetValue(canvas) ?? 0d);

                // 拖动：画布是否处理指针移动
                bool hasMove = ct.GetMethod("OnPointerMoved", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance) != null;
                // 多指跟踪：_pointers 字典
                bool multiTouch = ct.GetField("_pointers", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance) != null;
                Console.WriteLine($"  {models[i].Id}: 缩放={z0:0.00}→{z1:0.00}→{z2:0.00} 拖动={hasMove} 多指跟踪={multiTouch}");

                // 捏合：两指间距 100→150px 时的缩放比
                var pinch = ct.GetMethod("PinchZoom", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
                // Calls the static PinchZoom with arguments 1.0, 100 and 150; if the method is
                // absent the printout shows 0.00.
                double pz = (double)(pinch?.Invoke(null, new object[] { 1.0, 100.0, 150.0 }) ?? 0d);
                Console.WriteLine($"  {models[i].Id}: 捏合 100→150px = {pz:0.00}×");

                // 模型拖动实测：拖动不应改变摄影机视角
                object? elev0 = Field(canvas, "_camElevTarget");
                double ang0 = (double)(Prop(canvas, rotation ? "SpinAngle" : "OrbitAngle") ?? 0d);
                // Drags by (40, 300); the printout then shows whether the camera elevation stayed
                // the same while the Earth's angle moved.
                ct.GetMethod("DragBy")?.Invoke(canvas, new object[] { 40.0, 300.0 });
                object? elev1 = Field(canvas, "_camElevTarget");
                double ang1 = (double)(Prop(canvas, rotation ? "SpinAngle" : "OrbitAngle") ?? 0d);
                Console.WriteLine($"  {models[i].Id}: 拖动 视角={elev0}→{elev1} 地球角度={ang0:0.0}→{ang1:0.0} 平面不变={Equals(elev0, elev1)}");

                // 公转模型：直射点必须精确落在规范纬度上
                if (!rotation)
                {
                    // Pairs orbit angles with expected subsolar latitudes: 0°→0, 90°→23.5, 180°→0,
                    // 270°→-23.5. A missing property reads as NaN.
                    foreach (var (target, expect) in new[] { (0.0, 0.0), (90.0, 23.5), (180.0, 0.0), (270.0, -23.5) })
                    {
                        ct.GetMethod("JumpToOrbit")?.Invoke(canvas, new object[] { target });
                        double sub = (double)(Prop(canvas, "SubsolarLatitude") ?? double.NaN);
                        Console.WriteLine($"  直射点 {target:0}° => {sub:0.00}° （应 {expect:0.0}°，误差 {Math.Abs(sub - expect):0.000}）");
                    }

                    // 夏至按钮：点击后应定格在夏至位置，课堂卡显示 23.5°N
                    var solstice = Descendants(player).OfType<Button>().FirstOrDefault(b => (b.Content as TextBlock)?.Text == "夏至" && ShownInTree(b));
                    // Raises the button's Click event directly, as a real click would; RunJobs
                    // then lets the handlers settle before IsPlaying, OrbitAngle and the 23.5°N
                    // label are read.
                    solstice?.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
                    Dispatcher.UIThread.RunJobs();
                    bool stopped = Prop(canvas, "IsPlaying") is bool p && !p;
                    double atSolstice = (double)(Prop(canvas, "OrbitAngle") ?? -1d);
                    bool latShown = Descendants(player).OfType<TextBlock>().Any(t => (t.Text ?? "") == "23.5°N" && ShownInTree(t));
                    Console.WriteLine($"  夏至按钮: 已定格={stopped} 角度={atSolstice:0} 课堂卡显示 23.5°N={latShown}");
                    Capture(player, "page-player-solstice.png");
                }
            }

            // 课堂提示面板 + 视角控制的卡片化
            bool saysTip = Descendants(player).OfType<TextBlock>().Any(t => (t.Text ?? "").Contains("课堂演示") && ShownInTree(t));
            bool saysHint = Descendants(player).OfType<TextBlock>().Any(t => (t.Text ?? "").Contains("拖动") && ShownInTree(t));
            Console.WriteLine($"  {models[i].Id}: 课堂演示卡={saysTip} 交互提示={saysHint}");
        }

        // 工程化：关闭后播放窗口应消失
        var closing = window.PlayerWindows.LastOrDefault();
        // Closes only the last player window, then prints how many remain.
        if (closing != null) closing.Close();
        Dispatcher.UIThread.RunJobs();
        Console.WriteLine($"window after closing second = {window.PlayerWindows.Count}");

        // 用户演示场景：边播放边浏览主界面
        Capture(window, "page-main-while-playing.png");

        // Iterates a copy, so the loop is unaffected if closing a window changes PlayerWindows.
        foreach (var w in window.PlayerWindows.ToList()) w.Close();
        Dispatcher.UIThread.RunJobs();
        window.Close();
    }

    /// <summary>
    /// Prop reads a public instance property and Field a non-public instance field; both return
    /// null when the member does not exist.
    /// </summary>
    private static object? Prop(Control control, string name) => control.GetType().GetProperty(name)?.GetValue(control);
    private static object? Field(Control control, string name) => control.GetType().GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.GetValue(control);

    private static bool WaitFor(Func<bool> condition, int timeoutMs = 20000)
    {
        // Pumps the dispatcher, tests the condition and sleeps 15 ms per round; after the timeout,
        // one last check decides the result.
        var timer = System.Diagnostics.Stopwatch.StartNew();
        while (timer.ElapsedMilliseconds < timeoutMs)
        {
            Dispatcher.UIThread.RunJobs();
            if (condition()) return true;
            System.Threading.Thread.Sleep(15);
        }
        return condition();
    }

    private static bool ShownInTree(Control control)
    {
        // Climbs visual parents from the control itself; any control with IsVisible false along
        // the way hides it.
        for (Avalonia.Visual? v = control; v != null; v = v.GetVisualParent())
            if (v is Control c && !c.IsVisible) return false;
        return true;
    }

    /// <summary>
    /// 遍历控件树：手工下钻 Panel/Border/ScrollViewer/ContentControl 的内容，
    /// 因为这里要验证的恰恰是窗口正文里的业务 UI。
    /// </summary>
    private static IEnumerable<Control> Descendants(Control root)
    {
        // Depth-first walk on an explicit stack; children are popped in reverse order. It follows
        // only Panel children, a Border's child, and the Content of a ScrollViewer or
        // ContentControl when that content is a Control, so template parts and non-control content
        // such as plain strings are not entered.
        var stack = new Stack<Control>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            var c = stack.Pop();
            yield return c;

            switch (c)
            {
                case Panel panel:
                    foreach (var child in panel.Children) stack.Push(child);
                    break;
                case Border b when b.Child != null:
                    stack.Push(b.Child);
                    break;
                case ScrollViewer sv when sv.Content is Control sc:
                    stack.Push(sc);
                    break;
                case ContentControl cc when cc.Content is Control cc2:
                    stack.Push(cc2);
                    break;
            }
        }
    }

    private static void Capture(Window window, string fileName)
    {
        try
        {
            // A null frame or any exception is only printed and never counted as a failure, so
            // capture problems do not change the exit code.
            var bmp = window.CaptureRenderedFrame();
            if (bmp == null)
            {
                Console.WriteLine("capture failed: " + fileName);
                return;
            }
            var path = Path.Combine(_outDir, fileName);
            bmp.Save(path);
            Console.WriteLine("page -> " + path);
        }
        catch (Exception ex)
        {
            Console.WriteLine("capture error " + fileName + ": " + ex.Message);
        }
    }
}
