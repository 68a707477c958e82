/*
 * Runs the stub Rhino host with scripted command lines and checks its captured output and the
 * files it leaves behind, covering the diagnostics switches, the feedback report, the registration
 * dialog and trial expiry. Most checks split that output on the "Command: " marker, so each
 * command's text is asserted on its own. The register test starts its own Xvfb display and drives
 * the real dialog with xdotool from a background task while the host runs. The tests share the
 * host's base directory and, for trial expiry, a machine-wide trial file whose earlier contents
 * are restored afterward.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace TelteVel.Tests
{
    public class DiagTests
    {
        /// <summary>
        /// Counts run headers instead of checking that the file exists, because the log keeps
        /// growing across runs. A missing file counts as zero, so the before/after comparison also
        /// works on a clean directory.
        /// </summary>
        private static int RunLogs(string log) =>
            File.Exists(log) ? Regex.Matches(File.ReadAllText(log), "=== TelteVel 命令启动 ===").Count : 0;

        /// <summary>宿主输出里某条命令那一段（从 "Command: name" 到下一个 "Command: "）。</summary>
        private static string Segment(string o, string name) =>
            o.Split(new[] { "Command: " }, StringSplitOptions.None).First(s => s.StartsWith(name + "\n") || s.StartsWith(name + "\r"));

        // VaDiagOn 之后 TelteVel 的运行日志落到插件目录；VaDiagOff 之后不再写。
        [Fact]
        public void DiagOnWritesTheRunLogAndDiagOffStopsIt()
        {
            var m = new Model();
            m.Box("墙", 0, 0, 6000, 200);
            // The log sits in the shared base directory and earlier runs may already have written
            // to it, so the test measures a change from the count taken before the run.
            string log = Path.Combine(Host.Dir, "_va_run_diag.txt");
            int before = RunLogs(log);
            // Each toggle is followed by a TelteVel run that is cancelled with two Esc presses.
            // Only the run made while diagnostics are on should add a header, so the count must
            // rise by exactly one; it would rise by two if VaDiagOff did not stop logging.
            string o = Host.Run(m.Save(), "VaDiagOn", "-TelteVel", "Esc", "Esc", "VaDiagOff", "-TelteVel", "Esc", "Esc");
            Assert.Contains("TelteVel 诊断已打开", o);
            Assert.Contains("TelteVel 诊断已关闭", o);
            Assert.Equal(before + 1, RunLogs(log));
        }

        // 诊断开着载入（TELTEVEL_DIAG=on）：OnLoad 写 _diag.txt，约 1.5 秒后写命令表自检，已注册的命令查得到 Id。
        [Fact]
        public void DiagAtLoadWritesLoadAndCommandTableDiagnostics()
        {
            // The window starts one second early so that a file written at launch still passes the
            // strict greater-than comparison when timestamps are coarse.
            DateTime start = DateTime.UtcNow.AddSeconds(-1);
            // There is no model and no command, only a 2.5 s wait, which leaves room for the
            // command-table check expected about 1.5 s after load. The environment variable turns
            // diagnostics on from the start.
            Host.RunWith(null, null, new[] { "TELTEVEL_DIAG=on" }, "Wait 2500");
            string diag = Path.Combine(Host.Dir, "_diag.txt"), cmd = Path.Combine(Host.Dir, "_diag_cmd.txt");
            Assert.True(File.GetLastWriteTimeUtc(diag) > start && File.GetLastWriteTimeUtc(cmd) > start);
            Assert.Matches(@"TelteVel\.VaDiagOnCommand\s+EnglishName='VaDiagOn'\s+cctor=ok\s+base=OK", File.ReadAllText(diag));
            // The pattern only matches the first eight lowercase hex digits of a GUID, which is
            // enough to show that an Id was found.
            Assert.Matches(@"TelteVel\s+IsCommand=True\s+LookupCommandId=[0-9a-f]{8}-", File.ReadAllText(cmd));
        }

        // VaReport：备注、版本、VisualARQ、系统与 .NET 写进桌面上的反馈文件，命令行给出路径；直接回车也生成；
        // VisualARQ 没载入时说未检测到。
        [Fact]
        public void ReportWritesTheNoteAndVersionsToADesktopFile()
        {
            // Host.Temp makes a fresh unique folder, and that folder becomes a throwaway HOME, so
            // the report lands on a Desktop that the test owns.
            string home = Path.GetDirectoryName(Host.Temp("x"));
            Directory.CreateDirectory(Path.Combine(home, "Desktop"));
            // The first VaReport gets an empty line (plain Enter) and the second gets a note. Both
            // are expected to create a file, hence exactly two matches.
            string o = Host.RunWith(null, null, new[] { "HOME=" + home }, "VaReport", "", "VaReport", "门窗标注偏了");
            var made = Regex.Matches(o, @"\[VaReport\] 反馈文件已生成：(\S+\.txt)");
            Assert.Equal(2, made.Count);
            // The second match belongs to the run with the note.
            Match path = made[1];
            Assert.StartsWith(Path.Combine(home, "Desktop"), path.Groups[1].Value);
            string text = File.ReadAllText(path.Groups[1].Value);
            // Carriage returns are removed so the check holds with either line ending.
            Assert.Contains("--- 用户描述 ---\n门窗标注偏了", text.Replace("\r", ""));
            Assert.Contains("Rhino     : 8.32", text);
            Assert.Contains("VisualARQ : VisualARQ.Script（v", text);
            Assert.Matches(@"OS        : \S+[\s\S]*\.NET      : Mono", text);
            // The --no-varq host argument runs the host without VisualARQ. Here the note follows
            // the dashed command on the same input line.
            Assert.Contains("VisualARQ : 未检测到", Host.RunWith(null, "--no-varq", new[] { "HOME=" + home }, "-VaReport 楼层不对"));
        }

        // Esc 取消；桌面写不进时只说写入失败，不谎称已生成。
        [Fact]
        public void ReportCancelsOnEscAndSaysSoWhenTheFileCannotBeWritten()
        {
            // Unlike the previous test, no Desktop folder is created under this HOME, so the
            // second run's write has nowhere to go.
            string home = Path.GetDirectoryName(Host.Temp("x"));
            string o = Host.RunWith(null, null, new[] { "HOME=" + home }, "VaReport", "Esc", "VaReport", "备注");
            // runs[0] is the host output before the first VaReport; runs[1] and runs[2] are the
            // two invocations.
            string[] runs = o.Split(new[] { "Command: VaReport" }, StringSplitOptions.None);
            Assert.Contains("Result: Cancel", runs[1]);
            Assert.DoesNotContain("用户反馈", runs[1]);
            Assert.Contains("[VaReport] 写入桌面文件失败：", runs[2]);
            Assert.DoesNotContain("反馈文件已生成", runs[2]);
        }

        /// <summary>
        /// Runs one xdotool command against the given Xvfb display and returns its trimmed stdout.
        /// Stdout is read to the end before WaitForExit, so a full pipe cannot block the child
        /// process.
        /// </summary>
        private static string Xdo(int display, string args)
        {
            var psi = new ProcessStartInfo("xdotool", args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            psi.EnvironmentVariables["DISPLAY"] = ":" + display;
            using (var p = Process.Start(psi))
            {
                string s = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return s.Trim();
            }
        }

        // TelteVelRegister 弹出真的 Windows Forms 对话框（Xvfb 上，xdotool 像用户一样键入/按键）：
        // 错的注册码被拒，空的提示为空，取消则不改动。
        [Fact]
        public async Task RegisterDialogRefusesWrongAndEmptyKeysAndCancels()
        {
            // Display numbers start at 90 and skip any number that has an X lock file, so a
            // display already in use is never taken.
            int n = 90;
            while (File.Exists("/tmp/.X" + n + "-lock")) n++;
            using (var x = Process.Start(new ProcessStartInfo("Xvfb", ":" + n + " -screen 0 1280x1024x24 -nolisten tcp") { UseShellExecute = false }))
            {
                try
                {
                    // Waits up to 10 s (100 × 100 ms) for the display's socket to appear before
                    // the host is started.
                    for (int i = 0; i < 100 && !File.Exists("/tmp/.X11-unix/X" + n); i++) Thread.Sleep(100);
                    // The simulated user runs alongside the host. For each dialog it waits for a
                    // new visible window whose name starts with TelteVel, focuses it, types the
                    // text if there is any, and presses the key.
                    var user = Task.Run(() =>
                    {
                        var done = new System.Collections.Generic.List<string>();
                        // There are three actions in order: a wrong key then Return, nothing then
                        // Return, and nothing then Escape. They match the three TelteVelRegister
                        // runs below.
                        foreach (string[] act in new[] { new[] { new string('A', 86) + "==", "Return" }, new[] { "", "Return" }, new[] { "", "Escape" } })
                        {
                            string win = "";
                            // Polls for up to 60 s. The done list excludes windows already
                            // handled, so a dialog that is still closing is not picked a second
                            // time.
                            for (int i = 0; i < 600 && win.Length == 0; i++)
                            {
                                Thread.Sleep(100);
                                win = Xdo(n, "search --onlyvisible --name ^TelteVel").Split('\n').FirstOrDefault(w => w.Length > 0 && !done.Contains(w)) ?? "";
                            }
                            done.Add(win);
                            Xdo(n, "windowfocus --sync " + win);
                            if (act[0].Length > 0) Xdo(n, "type --delay 5 " + act[0]);
                            Xdo(n, "key " + act[1]);
                        }
                    });
                    // RunWith blocks until the host exits, while the user task answers each dialog
                    // as it appears.
                    string o = Host.RunWith(null, null, new[] { "DISPLAY=:" + n }, "TelteVelRegister", "TelteVelRegister", "TelteVelRegister");
                    // The wait is bounded, so a stuck user task adds at most 10 s before the
                    // assertions run.
                    await Task.WhenAny(user, Task.Delay(10000));
                    string[] runs = o.Split(new[] { "Command: TelteVelRegister" }, StringSplitOptions.None);
                    Assert.Matches(@"本机机器码：\w{4}-\w{4}-\w{4}-\w{4}", runs[1]);
                    Assert.Contains("× 注册失败：注册码无效（与本机机器码不匹配", runs[1]);
                    Assert.Contains("× 注册失败：注册码为空。", runs[2]);
                    Assert.Contains("已取消，未做更改。\nResult: Cancel", runs[3].Replace("\r", ""));
                }
                finally
                {
                    // Xvfb is stopped with SIGTERM and given up to 5 s to exit. Because this runs
                    // in finally, it happens even when an assertion fails.
                    using (var kill = Process.Start("kill", "-TERM " + x.Id)) kill.WaitForExit();
                    x.WaitForExit(5000);
                }
            }
        }

        // 试用过期（trial.dat 记为 16 天前）：TelteVel、TelteVelArc 与 VADimSheet 打出到期说明并失败，其他命令照常；
        // TelteVel 的说明带本机机器码 XXXX-XXXX-XXXX-XXXX，且不进标注方式菜单。
        [Fact]
        public void ExpiredTrialStopsTelteVelArcAndSheetWhileOtherCommandsRun()
        {
            // The trial file lives in the machine-wide application data folder, so whatever it
            // held before is saved and put back in finally.
            string trial = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TelteVel", "trial.dat");
            string kept = File.Exists(trial) ? File.ReadAllText(trial) : null;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(trial));
                // Stores the ticks of a UTC time 16 days ago, one day past the 15-day trial named
                // in the expected message.
                File.WriteAllText(trial, DateTime.UtcNow.AddDays(-16).Ticks.ToString());
                string o = Host.Run(null, "TelteVel", "TelteVelArc", "VADimSheet", "TelteVelRKind", "构件样式记忆查看");
                // The machine code is expected on its own line with a two-space indent, in four
                // groups drawn only from 2–9 and A–Z.
                Assert.Matches(@"\n  [2-9A-Z]{4}-[2-9A-Z]{4}-[2-9A-Z]{4}-[2-9A-Z]{4}\r?\n", Segment(o, "TelteVel"));
                Assert.DoesNotContain("标注方式", Segment(o, "TelteVel"));
                foreach (string name in new[] { "TelteVel", "TelteVelArc", "VADimSheet" })
                {
                    Assert.Contains("TelteVel 15天试用期已结束，标注命令已停用。", Segment(o, name));
                    Assert.Contains("Result: Failure", Segment(o, name));
                }
                // TelteVelRKind stands in for the commands that must keep working after expiry.
                Assert.Contains("本图已学的构件样式：", Segment(o, "TelteVelRKind"));
                Assert.Contains("Result: Success", Segment(o, "TelteVelRKind"));
            }
            finally
            {
                // Restores the earlier state: the file is deleted if it did not exist before,
                // otherwise its old text is written back.
                if (kept == null) File.Delete(trial);
                else File.WriteAllText(trial, kept);
            }
        }

        // VaReport 所依：捕获的环形缓冲只留最新 120 条；异常记类型、消息与一层内部异常。
        [Fact]
        public void CaptureKeepsTheNewest120EntriesWithOneInnerException()
        {
            // A unique tag keeps entries that other tests left in the shared static buffer from
            // matching these assertions.
            string tag = Guid.NewGuid().ToString("N");
            // 130 captures into a 120-entry buffer drop the oldest 10, so index 0 holds entry 10
            // and index 119 holds entry 129.
            for (int i = 0; i < 130; i++) VaDiag.Capture(tag + " " + i);
            var recent = VaDiag.Recent;
            Assert.Equal(120, recent.Count);
            Assert.EndsWith(tag + " 10", recent[0]);
            Assert.EndsWith(tag + " 129", recent[119]);
            // A three-level exception chain: only the outer exception and the first inner one
            // should appear in the captured line.
            VaDiag.Capture(new InvalidOperationException("外层", new ArgumentException("内层", new Exception("第三层"))));
            string last = VaDiag.Recent.Last();
            Assert.Contains("System.InvalidOperationException: 外层 | 内部: System.ArgumentException: 内层", last);
            Assert.DoesNotContain("第三层", last);
        }
    }
}
