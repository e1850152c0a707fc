/*
 * Decides at startup whether a downloaded launcher update in the update folder should be
 * installed, and if so writes a platform-specific script that the current process hands off to
 * before it exits. The manifest is read and checked against the running version, then defaults
 * fill in its blank fields. The script later copies the payload over the install folder, deletes
 * the manifest only when the copy succeeds, and relaunches the launcher. The launcher version
 * recorded in the settings file is kept in step whenever a manifest is discarded.
 */
using System.Diagnostics;
using System.Text;
using EarthModelStudio.Models;

namespace EarthModelStudio.Services;

/// <summary>下载好的启动器热更新清单（launcher/pending.json）。</summary>
public sealed class PendingUpdate
{
    /// <summary>
    /// Compared case-insensitively with the running launcher's version, so an equal or blank value
    /// means there is nothing to apply.
    /// </summary>
    public string Version { get; set; } = "";
    public string Rid { get; set; } = "";
    /// <summary>
    /// A blank value falls back to the install folder in AppPaths.
    /// </summary>
    public string InstallDirectory { get; set; } = "";
    public string Executable { get; set; } = "";
    /// <summary>
    /// A path relative to UpdateRoot, so the default resolves to UpdateRoot/payload.
    /// </summary>
    public string Payload { get; set; } = "payload";
    public string? DownloadedAt { get; set; }
}

/// <summary>
/// 启动器热更新。
/// 流程分两步：
///  1. 正常进程启动时，若 pending.json 存在且版本与当前不同，则写一个脚本：
///     先 sleep 2 秒（等当前进程退出），再把 payload 拷回安装目录，拷贝成功才删除
///     pending.json（失败则保留，下次启动再试），最后拉起启动器。
///  2. 脚本被启动后，当前进程立即退出。
///
/// Unix 上单文件可执行自身无法被覆盖，因此用 shell 脚本实现。
/// </summary>
public static class LauncherUpdate
{
    public static bool TryApplyPending(AppPaths paths) => TryApplyPending(paths, launch: true);

    /// <summary>
    /// 应用待更新的启动器。返回是否已安排（当前进程应随后退出）。
    /// launch=false 只生成切换脚本而不实际执行 —— 供测试/预览使用。
    /// </summary>
    public static bool TryApplyPending(AppPaths paths, bool launch)
    {
        // Any of these opt-outs leaves the manifest and settings untouched.
        if (paths.IsDevelopment) return false;
        if (Environment.GetEnvironmentVariable("EMS_SELFTEST") == "1") return false;
        // The scripts set this variable after a failed copy, so the relaunched process skips one
        // retry instead of looping.
        if (Environment.GetEnvironmentVariable("EMS_NO_SELF_UPDATE") == "1") return false;

        var pendingFile = Path.Combine(paths.UpdateRoot, "pending.json");
        if (!File.Exists(pendingFile))
        {
            // With no manifest, any pending version left in the settings is stale.
            ClearPendingSetting(paths);
            return false;
        }

        PendingUpdate? pending;
        // An unreadable manifest becomes null and is then deleted by the check below.
        try { pending = Json.Read<PendingUpdate>(pendingFile); }
        catch { pending = null; }

        var payload = Path.Combine(paths.UpdateRoot,
            string.IsNullOrWhiteSpace(pending?.Payload) ? "payload" : pending!.Payload);
        var installDir = string.IsNullOrWhiteSpace(pending?.InstallDirectory)
            ? paths.InstallDirectory
            : pending!.InstallDirectory;

        if (pending is null || string.IsNullOrWhiteSpace(pending.Version) ||
            string.Equals(pending.Version, UpdateService.CurrentLauncherVersion, StringComparison.OrdinalIgnoreCase) ||
            !Directory.Exists(payload))
        {
            // 下载未完成或版本相同：丢弃
            TryDelete(pendingFile);
            ClearPendingSetting(paths);
            return false;
        }

        // For example, a blank Executable on Linux gives installDir/EarthModelStudio.
        var executable = string.IsNullOrWhiteSpace(pending.Executable)
            ? (OperatingSystem.IsWindows() ? "EarthModelStudio.exe" : "EarthModelStudio")
            : pending.Executable;
        var exePath = Path.Combine(installDir, executable);
        var isWindows = OperatingSystem.IsWindows();

        var script = Path.Combine(paths.UpdateRoot, isWindows ? "apply-update.bat" : "apply-update.sh");
        var scriptText = isWindows
            ? WindowsScript(payload, installDir, exePath, pendingFile, script)
            : UnixScript(payload, installDir, exePath, pendingFile, script);

        try
        {
            // Written without a BOM, because a BOM would come before "#!/bin/sh" or "@echo off"
            // and break the first line.
            File.WriteAllText(script, scriptText, new UTF8Encoding(false));

            // The dry run returns true without starting the script, so callers act as if an update
            // were scheduled.
            if (!launch)
            {
                Console.WriteLine("(dry-run) 更新脚本已生成: " + script);
                return true;
            }

            ProcessStartInfo psi;
            if (isWindows)
            {
                psi = new ProcessStartInfo("cmd.exe")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                };
                psi.ArgumentList.Add("/c");
                psi.ArgumentList.Add(script);
            }
            else
            {
                try
                {
                    // If this fails it does not matter, because the script is passed to /bin/sh
                    // rather than executed directly.
                    File.SetUnixFileMode(script,
                        UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
                }
                catch { /* 非关键 */ }

                psi = new ProcessStartInfo("/bin/sh")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                };
                psi.ArgumentList.Add(script);
            }

            // The process is not awaited; the script's two-second sleep gives this process time to
            // exit.
            Process.Start(psi);
            Console.WriteLine("启动器更新 " + pending.Version + " 已安排，重启后生效");
            return true;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("应用启动器更新失败（保留待更新包，下次再试）: " + ex.Message);
            // The manifest is kept here, so the next start tries again.
            return false;
        }
    }

    // ------------------------------------------------------------------
    // 脚本生成
    // ------------------------------------------------------------------

    private static string WindowsScript(string payload, string installDir, string exePath,
                                        string pendingFile, string script)
    {
        // Doubling % stops cmd from expanding percent signs that appear in the paths.
        string B(string value) => value.Replace("%", "%%");

        var sb = new StringBuilder();
        sb.AppendLine("@echo off");
        // Switches the console to UTF-8 so that non-ASCII paths in the script are read correctly.
        sb.AppendLine("chcp 65001 >nul 2>&1");
        sb.AppendLine($"set \"SRC={B(payload)}\"");
        sb.AppendLine($"set \"DST={B(installDir)}\"");
        sb.AppendLine($"set \"EXE={B(exePath)}\"");
        sb.AppendLine($"set \"PENDING={B(pendingFile)}\"");
        sb.AppendLine("timeout /t 2 /nobreak >nul");
        // /E copies subfolders including empty ones, /Y overwrites without prompting, /I treats
        // the destination as a folder, and /Q suppresses file names.
        sb.AppendLine("xcopy /E /Y /I /Q \"%SRC%\\*\" \"%DST%\\\" >nul 2>&1");
        // A failed copy keeps the manifest for the next start; the relaunch below skips it once.
        sb.AppendLine("if errorlevel 1 (set \"EMS_NO_SELF_UPDATE=1\") else if exist \"%PENDING%\" del /Q \"%PENDING%\" >nul 2>&1");
        // 重新启动已更新的启动器
        sb.AppendLine("if exist \"%EXE%\" start \"\" \"%EXE%\"");
        // The script deletes itself last; cmd has already read the line by the time it runs.
        sb.AppendLine($"del /Q \"{B(script)}\" >nul 2>&1");
        return sb.ToString();
    }

    private static string UnixScript(string payload, string installDir, string exePath,
                                     string pendingFile, string script)
    {
        // Escapes the characters that stay special inside sh double quotes; for example, a"b$c
        // becomes "a\"b\$c".
        string Q(string value) => "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"")
                                              .Replace("$", "\\$").Replace("`", "\\`") + "\"";

        var sb = new StringBuilder();
        sb.AppendLine("#!/bin/sh");
        sb.AppendLine("sleep 2");
        // Copying "payload/." merges the payload's contents, including dot files, into the install
        // folder instead of nesting a payload folder inside it.
        // A failed copy keeps the manifest for the next start; the relaunch below skips it once.
        sb.AppendLine($"if cp -R {Q(payload + "/.")} {Q(installDir + "/")}; then rm -f {Q(pendingFile)}; else export EMS_NO_SELF_UPDATE=1; fi");
        // The copy may not preserve the execute bit, so it is restored before the launcher starts.
        sb.AppendLine($"chmod +x {Q(exePath)} 2>/dev/null");
        // Runs in the background with its output discarded, so the script can go on to remove
        // itself.
        sb.AppendLine($"{Q(exePath)} >/dev/null 2>&1 &");
        sb.AppendLine($"rm -f {Q(script)}");
        return sb.ToString();
    }

    /// <summary>pending.json 被丢弃后，把设置里记录的"已准备版本"也清掉。</summary>
    private static void ClearPendingSetting(AppPaths paths)
    {
        try
        {
            var settings = Json.Read<AppSettings>(paths.SettingsFile);
            // Nothing is written when no pending version is recorded.
            if (settings is null || string.IsNullOrEmpty(settings.PendingLauncherVersion)) return;
            settings.PendingLauncherVersion = null;
            // Discarding the manifest means the running version is the current one.
            settings.LauncherVersion = UpdateService.CurrentLauncherVersion;
            Json.Write(paths.SettingsFile, settings);
        }
        catch { /* 非关键 */ }
    }

    private static void TryDelete(string file)
    {
        // Failures are ignored because the manifest is checked again on the next start.
        try { if (File.Exists(file)) File.Delete(file); } catch { }
    }
}
