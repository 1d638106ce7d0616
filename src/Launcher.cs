/*
 * Keeps one correct desktop shortcut to this executable, runs the game loader from the bin folder,
 * and clears away other desktop shortcuts around the run. Main first calls CleanStale and
 * EnsureShortcut, then records a snapshot of every desktop .lnk path in gSnapshot. It then starts
 * the _lsrv service if it is not already running, and starts loader.exe. While the loader runs,
 * and for about ten seconds after, NormalizeNew deletes any .lnk not in the snapshot and rewrites
 * the main shortcut. Shortcut reads and writes go through WScript.Shell by late-bound reflection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;

// 入口与出口都把桌面的「游龙传奇.lnk」指向主程序：
// 环境准备先行（入口）：清理桌面的多余快捷方式，写好正确快捷方式，记录当前快捷方式快照。
// 随后拉起 bin\_lsrv 下的登录器远程配置服务器（隐藏窗口，已在运行则不重复拉起），再拉起 bin\loader.exe。
// loader 运行期间及退出后，snapshot 后新产生的 .lnk 会被删除，并重新确保正确快捷方式。
// 退出时结束路径含 _lsrv 的登录器远程配置服务器.exe，其它位置的副本保持不动。
public class Launcher
{
    static string gDir, gMainExe, gIcon;
    /// <summary>
    /// Holds lowercased full paths as returned by ListLnk. Because of that, Contains in
    /// NormalizeNew matches paths regardless of case.
    /// </summary>
    static List<string> gSnapshot = new List<string>();
    const string LNK_NAME = "游龙传奇.lnk";
    /// <summary>
    /// Filled once in Main before any shortcut work. Every method that scans or writes shortcuts
    /// depends on it.
    /// </summary>
    static string[] Desks;

    /// <summary>
    /// Returns the per-user and all-users desktop folders that exist, in that order. Errors from
    /// either lookup are swallowed, so the result can be empty.
    /// </summary>
    static string[] CollectDeskDirs()
    {
        var cand = new List<string>();
        try { cand.Add(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)); } catch {}
        try { cand.Add(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory)); } catch {}
        var uniq = new List<string>();
        foreach (var c in cand)
        {
            if (string.IsNullOrEmpty(c) || !Directory.Exists(c)) continue;
            // Trims a trailing backslash and lowercases the path so the same folder reported twice
            // is scanned only once; the unnormalised path is what gets stored.
            string nc = Path.GetFullPath(c).TrimEnd('\\').ToLowerInvariant();
            bool dup = false;
            foreach (var u in uniq) if (u.ToLowerInvariant() == nc) { dup = true; break; }
            if (!dup) uniq.Add(c);
        }
        return uniq.ToArray();
    }

    /// <summary>
    /// A desktop that cannot be listed is skipped silently. An empty Desks array gives an empty
    /// list.
    /// </summary>
    static List<string> ListLnk()
    {
        var set = new List<string>();
        foreach (var d in Desks)
        {
            try { foreach (var f in Directory.GetFiles(d, "*.lnk")) set.Add(Path.GetFullPath(f).ToLowerInvariant()); } catch {}
        }
        return set;
    }

    static object Shell() { try { return Microsoft.VisualBasic.Interaction.CreateObject("WScript.Shell"); } catch { return null; } }
    /// <summary>
    /// Returns null when the COM call fails, so callers treat an unreadable shortcut like one with
    /// no target.
    /// </summary>
    static string ReadTarget(object sh, string lnk)
    {
        try
        {
            var sc = sh.GetType().InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, sh, new object[]{lnk});
            return (string)sh.GetType().InvokeMember("TargetPath", System.Reflection.BindingFlags.GetProperty, null, sc, null);
        } catch { return null; }
    }

    // 写/修复 游龙传奇.lnk（通过 WScript.Shell COM）
    static void EnsureShortcut()
    {
        // Writes to the first collected desktop, which is the per-user one when it exists. It
        // falls back to the user desktop path when none were found.
        string path = Path.Combine(Desks.Length > 0 ? Desks[0] : Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), LNK_NAME);
        object sh = Shell(); if (sh == null) return;
        try
        {
            string tgt = null;
            if (File.Exists(path)) tgt = ReadTarget(sh, path);
            // A shortcut whose target already equals this executable, ignoring case, is left
            // untouched, including its icon and working directory.
            if (tgt != null && tgt.Trim().Equals(gMainExe, StringComparison.OrdinalIgnoreCase)) return;
            if (File.Exists(path)) { try { File.SetAttributes(path, FileAttributes.Normal); File.Delete(path); } catch {} }
            var sc = sh.GetType().InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, sh, new object[]{path});
            sh.GetType().InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null, sc, new object[]{gMainExe});
            sh.GetType().InvokeMember("WorkingDirectory", System.Reflection.BindingFlags.SetProperty, null, sc, new object[]{gDir});
            // The ",0" suffix selects the first icon resource in mir.ico.
            sh.GetType().InvokeMember("IconLocation", System.Reflection.BindingFlags.SetProperty, null, sc, new object[]{gIcon + ",0"});
            sh.GetType().InvokeMember("Description", System.Reflection.BindingFlags.SetProperty, null, sc, new object[]{"游龙传奇"});
            sh.GetType().InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, sc, null);
        }
        catch {}
    }

    // 入口：清理桌面多余快捷方式（目标为空、指向 bin 目录或指向主程序目录下其它文件，且名称含「游龙」/「传奇」或目标在主程序目录下）
    static void CleanStale()
    {
        string gDirLow = gDir.TrimEnd(Path.DirectorySeparatorChar).ToLowerInvariant() + Path.DirectorySeparatorChar;
        string binDir = Path.Combine(gDir, "bin").ToLowerInvariant() + Path.DirectorySeparatorChar;
        object sh = Shell(); if (sh == null) return;
        foreach (var d in Desks)
        {
            try
            {
                foreach (var f in Directory.GetFiles(d, "*.lnk"))
                {
                    try
                    {
                        if (Path.GetFileName(f).Equals(LNK_NAME, StringComparison.OrdinalIgnoreCase)) continue;
                        string tgt = ReadTarget(sh, f); string low = (tgt ?? "").Trim().ToLowerInvariant();
                        // Example: a shortcut to C:\other\app.exe is stale and kept. One to
                        // gDir\bin\loader.exe is not stale, and is deleted only if its name
                        // contains 游龙 or 传奇 or its target lies under gDir. An empty target also
                        // counts as not stale.
                        bool stale = low.Length > 0 && !low.StartsWith(binDir) &&
                            (!low.StartsWith(gDirLow) || low.Equals(gMainExe.ToLowerInvariant()));
                        if (!stale)
                        {
                            string nm = Path.GetFileNameWithoutExtension(f);
                            // Non-stale shortcuts that match neither name fragment and point
                            // outside gDir, such as ones with empty targets, survive.
                            if (nm.IndexOf("游龙") < 0 && nm.IndexOf("传奇") < 0 && !low.StartsWith(gDirLow)) continue;
                            try { File.SetAttributes(f, FileAttributes.Normal); } catch {}
                            File.Delete(f);
                        }
                    }
                    catch {}
                }
            } catch {}
        }
    }

    // 出口：把本次运行期间（snapshot 后）新产生的 .lnk 全部删除，再确保主程序快捷方式
    static void NormalizeNew()
    {
        foreach (var f in ListLnk())
        {
            if (gSnapshot.Contains(f)) continue;
            string name = Path.GetFileName(f);
            // The name is already lowercase from ListLnk, hence the lowercased constant.
            if (name.Equals(LNK_NAME.ToLowerInvariant())) continue; // 我们自己的
            try { File.SetAttributes(f, FileAttributes.Normal); } catch {}
            try { File.Delete(f); } catch {}
        }
        // 重建正确快捷方式（若被删），修复 Icon
        EnsureShortcut();
    }

    /// <summary>
    /// Single-threaded apartment for the WScript.Shell COM calls and the MessageBox.
    /// </summary>
    [STAThread]
    public static void Main()
    {
        gDir = Path.GetDirectoryName(Application.ExecutablePath);
        gMainExe = Application.ExecutablePath;
        gIcon = Path.Combine(gDir, "mir.ico");
        Desks = CollectDeskDirs();
        Process lsrvProc = null;
        try
        {
            // ── 环境准备 先行：先唯一化快捷方式 ──
            CleanStale();
            EnsureShortcut();
            gSnapshot = ListLnk();

            // ── 一切准备完成 → 再拉起主进程 ──
            // 登录器远程配置服务器：若 bin\_lsrv 下的实例未运行则以隐藏窗口拉起，
            // 退出时只结束路径含 _lsrv 的那份，不动其它位置的副本。
            {
                string lsrvDir = Path.Combine(Path.Combine(gDir,"bin"),"_lsrv");
                string lsrvExe = Path.Combine(lsrvDir,"登录器远程配置服务器.exe");
                if (File.Exists(lsrvExe))
                {
                    bool ls_run = false;
                    foreach (var lp in Process.GetProcessesByName("登录器远程配置服务器"))
                    {
                        // Reading MainModule can throw for processes this one cannot inspect. Such
                        // a process is then not counted as the running instance.
                        try { if (lp.MainModule.FileName.StartsWith(lsrvDir, StringComparison.OrdinalIgnoreCase)) { ls_run = true; break; } } catch {}
                    }
                    if (!ls_run)
                    {
                        var lsi = new ProcessStartInfo(lsrvExe);
                        lsi.WorkingDirectory = lsrvDir; lsi.WindowStyle = ProcessWindowStyle.Hidden; lsi.CreateNoWindow = true;
                        // lsrvProc stays null when an instance was already running, so only a service
                        // started here is killed through lsrvProc on exit.
                        lsrvProc = Process.Start(lsi);
                        Thread.Sleep(2000);
                    }
                }
            }
            string loaderExe = Path.Combine(Path.Combine(gDir,"bin"),"loader.exe");
            // Polls once a second, sweeping new shortcuts until the loader exits. A failed sweep
            // is ignored so the wait continues.
            if (File.Exists(loaderExe)) { var si = new ProcessStartInfo(loaderExe); si.WorkingDirectory = gDir; var loader = Process.Start(si); while (!loader.HasExited) { try { NormalizeNew(); } catch {} Thread.Sleep(1000); } }
        }
        catch (Exception e) { MessageBox.Show(e.Message, "启动失败"); }
        finally { for (int i=0;i<20;i++) { try{NormalizeNew();}catch{} try{Thread.Sleep(500);}catch{} }
            // Runs after 20 sweeps of 500 ms each, about ten seconds. It then also kills every
            // instance whose path contains _lsrv, including ones not started here.
            try { if (lsrvProc != null && !lsrvProc.HasExited) lsrvProc.Kill();
                  // 只结束路径含 _lsrv 目录的「登录器远程配置服务器.exe」，其它位置的副本不动
                  foreach (var lp in Process.GetProcessesByName("登录器远程配置服务器"))
                  { try { if (lp.MainModule.FileName.IndexOf("_lsrv", StringComparison.OrdinalIgnoreCase)>=0) lp.Kill(); } catch {} } } catch {}
        }
    }
}
