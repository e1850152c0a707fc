/*
 * Checks a release manifest for a newer launcher, then downloads, verifies and installs the
 * platform package beside the running launcher. Removing old versions is left to a generated
 * script. DownloadAsync stages the zip under CacheRoot, flattens a single wrapper folder, moves
 * the entries into InstallDirectory, and records NAME, VERSION and PLATFORM in
 * UpdateRoot/update.txt. ScheduleApply writes apply.sh or apply.bat into UpdateRoot and starts it;
 * the script launches the new package, deletes same-platform GC-* packages of other versions, then
 * removes the marker. TryApplyPending runs the same scheduling at startup when an earlier marker
 * is still present.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using EarthModelStudio.Models;

namespace EarthModelStudio.Services;

/// <summary>
/// 启动器自更新。
/// 一个下载按钮把发布包里的启动器原封不动铺进安装目录（包里的 .GC 目录不动）；
/// 清理同平台旧版本由更新目录（默认安装目录的 .GC/update/）里的 apply.sh|bat 完成，脚本先启动新版。
/// 启动时也收编更新目录里未执行的更新。
/// </summary>
public static class LauncherUpdater
{
    /// <summary>正在运行的启动器版本，唯一来源。</summary>
    public static string RunningVersion => UpdateService.CurrentLauncherVersion;

    /// <summary>当前平台发布包标识。</summary>
    public static string CurrentRid => UpdateService.CurrentRid;

    /// <summary>Release 发布包的平台名。</summary>
    public static string PlatformLabel => LabelFor(CurrentRid);

    /// <summary>发布包标识对应的平台名。</summary>
    public static string LabelFor(string rid) => rid switch
    {
        "win-x64" => "win-amd64",
        "win-arm64" => "win-arm64",
        "osx-arm64" => "mac-arm64",
        "osx-x64" => "mac-x64",
        "linux-x64" => "linux-amd64",
        _ => rid
    };

    /// <summary>读 Release 清单，有比当前更新的版本返回版本号。</summary>
    public static async Task<string?> CheckAsync(IModelRemote remote, CancellationToken ct = default)
    {
        try
        {
            var v = await remote.GetVersionAsync(ct);
            if (v == null) return null;
            var latest = (v.Launcher.Version ?? "").Trim();
            if (latest.Length == 0) return null;
            // Only a strictly positive comparison counts as newer; an equal version returns null.
            if (GitCodeReleaseRemote.CompareVersion(latest, RunningVersion) <= 0)
                return null;
            return latest;
        }
        catch (Exception e)
        {
            // Any failure, including cancellation, is logged and reported the same way as "no
            // update".
            Console.Error.WriteLine("检查更新失败: " + e.Message);
            return null;
        }
    }

    /// <summary>下载 Release 里的启动器包，一个按钮全做完。</summary>
    public static async Task<UpdateRunResult> DownloadAsync(AppPaths paths,
        IModelRemote remote, IProgress<UpdateProgressInfo>? progress = null, CancellationToken ct = default)
    {
        try
        {
            // Progress values are fractions from 0 to 1, each paired with a stage label.
            progress?.Report(new UpdateProgressInfo { Value = 0.05, Stage = "正在读取最新版本" });
            var v = await remote.GetVersionAsync(ct);
            if (v == null)
                return Fail("无法读取 Release 版本清单");
            var latest = (v.Launcher.Version ?? "").Trim();
            var rid = CurrentRid;
            // Picks the exact runtime id first, e.g. "osx-arm64", and only then a "default" entry.
            if (!v.Launcher.Packages.TryGetValue(rid, out var pkg) &&
                !v.Launcher.Packages.TryGetValue("default", out pkg))
                return Fail("该平台（" + rid + "）没有对应发布包");
            progress?.Report(new UpdateProgressInfo { Value = 0.20, Stage = "正在下载 v" + latest });
            var zip = await remote.DownloadPackageAsync(pkg, ct);
            if (zip == null || zip.Length == 0)
                return Fail("下载失败：发布包为空");
            // Verified only when the manifest gives a checksum; the trimmed value is compared
            // ignoring case, so an upper-case hex digest also matches.
            if (!string.IsNullOrWhiteSpace(pkg.Sha256))
            {
                var digest = Convert.ToHexString(SHA256.HashData(zip)).ToLowerInvariant();
                if (!string.Equals(digest, pkg.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                    return Fail("下载文件校验失败（sha256 不符）");
            }
            progress?.Report(new UpdateProgressInfo { Value = 0.60, Stage = "正在解压到当前目录" });
            var installDir = paths.InstallDirectory;
            Directory.CreateDirectory(installDir);
            // 解包到 CacheRoot/launcher-staging
            var staging = Path.Combine(paths.CacheRoot, "launcher-staging");
            // Leftovers from an earlier attempt are removed, so stale files cannot be moved into
            // the install directory.
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
            Directory.CreateDirectory(staging);
            // Safe turns the version into a file-name part, e.g. "1.0 beta" becomes "1.0-beta".
            var zipFile = Path.Combine(paths.CacheRoot, "launcher-" + Safe(latest) + ".zip");
            await File.WriteAllBytesAsync(zipFile, zip, ct);
            try
            {
                ZipSafety.ExtractToDirectory(zipFile, staging);
            }
            finally
            {
                try
                {
                    // The downloaded zip is deleted whether extraction succeeds or throws; a
                    // failed delete is ignored.
                    File.Delete(zipFile);
                }
                catch
                {
                }
            }
            // Runs before the move, so a package wrapped in one folder still lands at the top of
            // the install directory.
            FlattenStaging(staging);
            progress?.Report(new UpdateProgressInfo { Value = 0.80, Stage = "正在安装新版本" });
            var newApp = MoveToInstallDir(staging, installDir, latest);
            try
            {
                // Discards whatever MoveToInstallDir did not move, including entries enumerated
                // after the first launcher it found.
                Directory.Delete(staging, true);
            }
            catch
            {
            }
            // 解压结果里没有合法启动器（空包）-> 明确报错，不写 marker
            if (newApp == null)
                return Fail("解压结果里没有找到新版启动器");
            // 写下一次启动要执行的脚本标记，.sh/.bat 放到更新目录
            Directory.CreateDirectory(paths.UpdateRoot);
            // One KEY=value per line; ReadMarker and both scripts look for exactly these prefixes,
            // e.g. NAME=GC-1.0.13-mac-arm64.app, VERSION=1.0.13, PLATFORM=mac-arm64.
            File.WriteAllText(Path.Combine(paths.UpdateRoot, "update.txt"),
                "NAME=" + newApp + "\nVERSION=" + latest + "\nPLATFORM=" + PlatformLabel + "\n");
            progress?.Report(new UpdateProgressInfo { Value = 1, Stage = "下载完成" });
            return new UpdateRunResult
            {
                State = UpdateRunState.Ready, Version = latest,
                Message = "v" + latest + " 已下载到当前目录",
                PackageName = newApp,
                NewAppPath = Path.Combine(installDir, newApp)
            };
        }
        catch (OperationCanceledException)
        {
            // Cancellation from the download or the zip write ends here as a Failed result.
            return Fail("已取消");
        }
        catch (Exception e)
        {
            return Fail(e.Message);
        }
    }

    private static UpdateRunResult Fail(string msg)
    {
        // A failed result carries only the message; Version, PackageName and NewAppPath stay
        // unset.
        return new UpdateRunResult { State = UpdateRunState.Failed, Message = msg };
    }

    /// <summary>写出替换脚本并在后台启动它；源码目录里拒绝执行。</summary>
    public static bool ScheduleApply(AppPaths paths, string packageName)
    {
        var marker = Path.Combine(paths.UpdateRoot, "update.txt");
        // Nothing is scheduled without a marker written by DownloadAsync.
        if (!File.Exists(marker)) return false;
        // A solution file in the install directory marks a source checkout, so the script and its
        // deletion pass are not run there.
        var isDevWork = File.Exists(Path.Combine(paths.InstallDirectory, "EarthModelStudio.sln"));
        if (isDevWork)
        {
            Console.Error.WriteLine("源码版：新版已下载，但拒绝在源码目录执行替换");
            return false;
        }
        try
        {
            var isWindows = OperatingSystem.IsWindows();
            var scriptPath = Path.Combine(paths.UpdateRoot, isWindows ? "apply.bat" : "apply.sh");
            var content = isWindows ? WindowsScript(paths.InstallDirectory) : UnixScript(paths.InstallDirectory);
            // Written without a byte-order mark, so "#!" or "@echo off" are the first bytes the
            // shell reads.
            File.WriteAllText(scriptPath, content, new UTF8Encoding(false));
            if (!isWindows)
            {
                try
                {
                    // Best effort only; the script is passed to /bin/sh as an argument, so it
                    // still runs if setting the mode fails.
                    File.SetUnixFileMode(scriptPath,
                        UnixFileMode.UserExecute | UnixFileMode.UserWrite | UnixFileMode.UserRead);
                }
                catch
                {
                }
            }
            // The script is started and not awaited, which lets the launcher exit during the
            // script's two-second wait.
            var psi = new ProcessStartInfo(isWindows ? "cmd.exe" : "/bin/sh")
            {
                UseShellExecute = false,
                CreateNoWindow = true
            };
            if (isWindows) psi.ArgumentList.Add("/c");
            psi.ArgumentList.Add(scriptPath);
            Process.Start(psi);
            // true means the script was started, not that the replacement finished.
            return true;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("启动替换脚本失败: " + e.Message);
            return false;
        }
    }

    /// <summary>Shell 启动时调用；存在未执行的 update.txt 就收编执行。</summary>
    public static bool TryApplyPending(AppPaths paths)
    {
        // Development runs, self-test runs and the opt-out variable all leave a pending marker
        // untouched.
        if (paths.IsDevelopment) return false;
        if (Environment.GetEnvironmentVariable("EMS_SELFTEST") == "1") return false;
        if (Environment.GetEnvironmentVariable("EMS_NO_SELF_UPDATE") == "1") return false;
        var mk = Path.Combine(paths.UpdateRoot, "update.txt");
        if (!File.Exists(mk)) return false;
        var name = ReadMarker(mk, "NAME");
        if (string.IsNullOrWhiteSpace(name)) return false;
        // The named package must still exist as a file or a directory; a .app bundle is a
        // directory.
        if (!File.Exists(Path.Combine(paths.InstallDirectory, name)) &&
            !Directory.Exists(Path.Combine(paths.InstallDirectory, name))) return false;
        return ScheduleApply(paths, name);
    }

    private static string UnixScript(string installDir)
    {
        var sb = new StringBuilder();
        sb.AppendLine("#!/bin/sh");
        sb.AppendLine("# script lives in the update folder; the launcher writes the install dir in");
        sb.AppendLine("HERE=$(CDPATH= cd -- \"$(dirname -- \"$0\")\" && pwd)");
        // The path is single-quoted and each embedded ' becomes '\'' so a path containing quotes
        // stays one literal word.
        sb.AppendLine("DST='" + installDir.Replace("'", "'\\''") + "'");
        sb.AppendLine("MARKER=\"$HERE/update.txt\"");
        sb.AppendLine();
        sb.AppendLine("# read marker");
        // head -1 keeps only the first matching line of each key.
        sb.AppendLine("NEWNAME=$(sed -n 's/^NAME=//p' \"$MARKER\" 2>/dev/null | head -1)");
        sb.AppendLine("NEWVER=$(sed -n 's/^VERSION=//p' \"$MARKER\" 2>/dev/null | head -1)");
        sb.AppendLine("NEWPLAT=$(sed -n 's/^PLATFORM=//p' \"$MARKER\" 2>/dev/null | head -1)");
        sb.AppendLine("if [ -z \"$NEWNAME\" ] || [ -z \"$NEWVER\" ]; then");
        // On abort the script deletes itself but keeps the marker, so TryApplyPending tries again
        // on the next start.
        sb.AppendLine("  echo \"marker incomplete, abort\"; rm -f \"$HERE\"/*.sh 2>/dev/null; exit 1");
        sb.AppendLine("fi");
        sb.AppendLine("NEW=\"$DST/$NEWNAME\"");
        sb.AppendLine("if [ ! -e \"$NEW\" ]; then");
        sb.AppendLine("  echo \"new package missing, abort\"; rm -f \"$HERE\"/*.sh 2>/dev/null; exit 1");
        sb.AppendLine("fi");
        sb.AppendLine();
        sb.AppendLine("# wait for old process to exit (this script is started by it)");
        sb.AppendLine("sleep 2");
        sb.AppendLine();
        sb.AppendLine("# launch new version first");
        // A directory (.app bundle) is opened with open, and an executable file is run directly;
        // both are backgrounded.
        sb.AppendLine("if [ -d \"$NEW\" ]; then open \"$NEW\" 2>/dev/null &");
        sb.AppendLine("elif [ -x \"$NEW\" ]; then \"$NEW\" >/dev/null 2>&1 &");
        sb.AppendLine("fi");
        sb.AppendLine();
        sb.AppendLine("# delete old GC-* files: SAME platform only, version != latest");
        sb.AppendLine("# files of OTHER platforms are NEVER touched");
        sb.AppendLine("for item in \"$DST\"/GC-*.app \"$DST\"/GC-*.exe; do");
        sb.AppendLine("  [ -e \"$item\" ] || continue");
        sb.AppendLine("  [ \"$item\" = \"$NEW\" ] && continue");
        sb.AppendLine("  base=$(basename \"$item\")");
        sb.AppendLine("  stem=${base#GC-}");
        sb.AppendLine("  case \"$base\" in");
        sb.AppendLine("    *.app) stem=${stem%.app} ;;");
        sb.AppendLine("    *.exe) stem=${stem%.exe} ;;");
        sb.AppendLine("    *) continue ;;");
        sb.AppendLine("  esac");
        // Example for GC-1.0.12-mac-arm64.app: stem is 1.0.12-mac-arm64, ver is 1.0.12, rest is
        // mac-arm64 and plat is mac-arm64; it matches NEWPLAT mac-arm64 and differs from NEWVER
        // 1.0.13, so it is removed.
        sb.AppendLine("  ver=${stem%%-*}");
        sb.AppendLine("  rest=${stem#*-}");
        sb.AppendLine("  plat=\"${rest%-*}-${rest##*-}\"");
        sb.AppendLine("  # skip other platforms entirely");
        sb.AppendLine("  [ \"$plat\" != \"$NEWPLAT\" ] && continue");
        sb.AppendLine("  # same platform: keep only latest version");
        sb.AppendLine("  if [ \"$ver\" = \"$NEWVER\" ]; then");
        sb.AppendLine("    echo \"keep: $base\"");
        sb.AppendLine("  else");
        sb.AppendLine("    echo \"remove (version $ver != $NEWVER): $base\"");
        sb.AppendLine("    rm -rf \"$item\" 2>/dev/null");
        sb.AppendLine("  fi");
        sb.AppendLine("done");
        sb.AppendLine();
        // The marker is deleted only at the end of a full run, so a completed update is not
        // applied again.
        sb.AppendLine("rm -f \"$MARKER\"");
        sb.AppendLine("rm -f \"$HERE\"/*.sh 2>/dev/null");
        return sb.ToString();
    }

    private static string WindowsScript(string installDir)
    {
        var sb = new StringBuilder();
        sb.AppendLine("@echo off");
        // Switches the console to the UTF-8 code page so non-ASCII paths in the marker and DST
        // survive.
        sb.AppendLine("chcp 65001 >nul 2>&1");
        sb.AppendLine("set \"HERE=%~dp0\"");
        // Percent signs are doubled because cmd would otherwise expand them as variable
        // references.
        sb.AppendLine("set \"DST=" + installDir.Replace("%", "%%") + "\"");
        sb.AppendLine("set \"MARKER=%~dp0update.txt\"");
        // Unlike the shell version, this one waits before reading the marker.
        sb.AppendLine("timeout /t 2 /nobreak >nul");
        sb.AppendLine();
        sb.AppendLine("set \"NEWNAME=\"");
        sb.AppendLine("set \"NEWVER=\"");
        sb.AppendLine("set \"NEWPLAT=\"");
        // tokens=2 with '=' as delimiter keeps the text after the key, e.g.
        // NAME=GC-1.0.13-win-amd64.exe gives GC-1.0.13-win-amd64.exe.
        sb.AppendLine("for /f \"tokens=2 delims==\" %%A in ('findstr /b \"NAME=\" \"%MARKER%\" 2^>nul') do set \"NEWNAME=%%A\"");
        sb.AppendLine("for /f \"tokens=2 delims==\" %%A in ('findstr /b \"VERSION=\" \"%MARKER%\" 2^>nul') do set \"NEWVER=%%A\"");
        sb.AppendLine("for /f \"tokens=2 delims==\" %%A in ('findstr /b \"PLATFORM=\" \"%MARKER%\" 2^>nul') do set \"NEWPLAT=%%A\"");
        // Only NAME is required here, whereas the shell version also requires VERSION.
        sb.AppendLine("if \"%NEWNAME%\"==\"\" (echo marker incomplete, abort & del /Q \"%~f0\" >nul 2>&1 & exit /b 1)");
        sb.AppendLine("if not exist \"%DST%\\%NEWNAME%\" (echo new package missing, abort & del /Q \"%~f0\" >nul 2>&1 & exit /b 1)");
        sb.AppendLine();
        sb.AppendLine("rem launch new version");
        // The empty "" is the window title argument of start, so the quoted path is treated as the
        // program.
        sb.AppendLine("start \"\" \"%DST%\\%NEWNAME%\"");
        sb.AppendLine();
        sb.AppendLine("rem delete old GC-* files: SAME platform only, version != latest");
        // cmd substitutes %DST%, %NEWNAME%, %NEWVER% and %NEWPLAT% before PowerShell runs;
        // PowerShell then sees them as single-quoted literals.
        sb.Append("powershell -NoProfile -ExecutionPolicy Bypass -Command \"");
        sb.Append("$dst='%DST%'; $new='%NEWNAME%'; $ver='%NEWVER%'; $plat='%NEWPLAT%';");
        sb.Append("Get-ChildItem -LiteralPath $dst -Filter 'GC-*' | ForEach-Object {");
        sb.Append("  $n=$_.Name; if($n -eq $new){return};");
        // Example: GC-1.0.13-rc-win-amd64.exe gives version 1.0.13-rc and platform win + amd64,
        // because the two trailing groups exclude '-' and the lazy version group takes the rest.
        sb.Append("  $m=[regex]::Match($n,'^GC-(.+?)-([^-]+)-([^-]+)\\.(app|exe)$');");
        sb.Append("  if(-not $m.Success){return};");
        sb.Append("  $fver=$m.Groups[1].Value; $fplat=$m.Groups[2].Value+'-'+$m.Groups[3].Value;");
        sb.Append("  if($fplat -ne $plat){return};");
        sb.Append("  if($fver -eq $ver){ Write-Host \\\"keep: $n\\\" }");
        sb.Append("  else { Write-Host \\\"remove: $n\\\"; Remove-Item -LiteralPath $_.FullName -Recurse -Force -ErrorAction SilentlyContinue }");
        sb.AppendLine("}\"");
        sb.AppendLine();
        sb.AppendLine("del /Q \"%MARKER%\" >nul 2>&1");
        // %~f0 is the script's own full path, so the script removes itself as its last step.
        sb.AppendLine("del /Q \"%~f0\" >nul 2>&1");
        return sb.ToString();
    }

    /// <summary>压缩包有嵌套目录就拉平。</summary>
    private static void FlattenStaging(string dir)
    {
        var entries = Directory.GetFileSystemEntries(dir);
        // Only a staging folder whose sole entry is a directory is flattened, e.g.
        // staging/pkg/GC-1.0.13-win-amd64.exe becomes staging/GC-1.0.13-win-amd64.exe.
        if (entries.Length != 1 || !Directory.Exists(entries[0])) return;
        var only = entries[0];
        // .app 是目录包本体（命名形如 GC-1.0.13-mac-arm64.app），不是噪声壳，不能拉平
        if (Path.GetFileName(only).EndsWith(".app", StringComparison.OrdinalIgnoreCase)) return;
        // The child cannot take its parent's place directly, so it is moved to a sibling, the
        // parent deleted, and the sibling renamed back.
        var tmp = dir + "-flat";
        if (Directory.Exists(tmp)) Directory.Delete(tmp, true);
        Directory.Move(only, tmp);
        Directory.Delete(dir, true);
        Directory.Move(tmp, dir);
    }

    /// <summary>把 zip 解压结果里的启动器原封不动搬进安装目录，返回新启动器的文件名。</summary>
    private static string? MoveToInstallDir(string staging, string installDir, string latest)
    {
        try
        {
            foreach (var item in Directory.GetFileSystemEntries(staging))
            {
                var name = Path.GetFileName(item);
                // The package's own .GC folder is skipped, so the .GC folder already in the
                // install directory is left as is.
                if (string.Equals(name, ".GC", StringComparison.OrdinalIgnoreCase))
                    continue;
                var dst = Path.Combine(installDir, name);
                // A file or directory of the same name in the install directory is replaced.
                if (Directory.Exists(dst)) Directory.Delete(dst, true);
                else if (File.Exists(dst)) File.Delete(dst);
                // Directory.Move 在同一卷里是 rename —— .app 不拆包、目录权限保留
                if (Directory.Exists(item)) Directory.Move(item, dst);
                else File.Move(item, dst);
                // .app 没有可执行权限下一步就是"已损坏"/跳安全警告
                if (name.EndsWith(".app", StringComparison.OrdinalIgnoreCase) && Directory.Exists(dst))
                {
                    // .app bundle：Contents/MacOS/<exe> 必须有 +x
                    var macos = Path.Combine(dst, "Contents", "MacOS");
                    if (Directory.Exists(macos))
                    {
                        try
                        {
                            // Adds user execute to each top-level file in Contents/MacOS; errors,
                            // such as the Unix mode calls throwing on Windows, are ignored.
                            foreach (var f in Directory.GetFiles(macos, "*", SearchOption.TopDirectoryOnly))
                            {
                                var mode = File.GetUnixFileMode(f);
                                File.SetUnixFileMode(f, mode | UnixFileMode.UserExecute);
                            }
                        }
                        catch
                        {
                        }
                    }
                    // The first .app or .exe ends the loop; entries enumerated after it stay in
                    // staging. If neither kind appears, every entry is moved and null is returned.
                    return name;
                }
                if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                    return name;
            }
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("安装新版失败: " + e.Message);
            // Rethrown after logging, so DownloadAsync's catch turns it into a Failed result.
            throw;
        }
        return null;
    }

    private static string? ReadMarker(string file, string key)
    {
        try
        {
            // Returns the first line with the exact "KEY=" prefix, trimmed; read errors or no
            // match give null.
            foreach (var line in File.ReadAllLines(file))
                if (line.StartsWith(key + "=", StringComparison.Ordinal))
                    return line.Substring(key.Length + 1).Trim();
        }
        catch
        {
        }
        return null;
    }

    private static string Safe(string value)
    {
        foreach (var c in Path.GetInvalidFileNameChars())
            value = value.Replace(c, '-');
        // The invalid-character set depends on the OS, so '/' and spaces are replaced explicitly
        // as well.
        return value.Replace('/', '-').Replace(' ', '-');
    }
}
