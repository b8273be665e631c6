/*
 * Finishes a pending install from one handoff file that must sit directly in the update cache
 * under a fixed name pattern. It reads the file's JSON, checks the signed envelope against the
 * release and artifact name, waits for the recorded process to exit, verifies again, then starts
 * the installer while holding a lock on it. A named mutex stops a second copy from running at the
 * same time. On success the handoff is deleted and 0 is returned; any exception shows a message
 * box and returns 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
namespace RalveLorUpdates {
  static class Apply {
    /// <summary>
    /// A missing pid counts as already exited. Comparing UTC start ticks catches a pid reused by
    /// another process; under a second apart counts as equal, as Mono derives StartTime from the boot
    /// time anew in each process. Timeout is in milliseconds.
    /// </summary>
    internal static void WaitForNormalExit(int pid, long start, int timeout) {
      Process old = null;
      try { old = Process.GetProcessById(pid); } catch (ArgumentException) {}
      if (old != null) {
        using (old) {
          DateTime t = old.StartTime;
          if (Math.Abs(t.ToUniversalTime().Ticks - start) >= TimeSpan.TicksPerSecond) throw new UpdateProblem("原程序进程已变化，请重新检查更新。");
          // Mono's WaitForExit returns at once for a process that is not its child, so the process
          // list is then polled until the pid is gone, for what is left of the same timeout.
          var clock = Stopwatch.StartNew();
          if (!old.WaitForExit(timeout) && !SpinWait.SpinUntil(() => { Thread.Sleep(200); return Array.TrueForAll(Process.GetProcesses(), p => p.Id != pid); }, Math.Max(0, timeout - (int)clock.ElapsedMilliseconds))) throw new UpdateProblem("当前程序尚未退出，本次安装已取消。请保存内容后重新更新。");
        }
      }
    }
    [STAThread] static int Main(string[] args) {
      bool created; string cache, handoff;
      try {
        using (new Mutex(true, @"Local\RalveLorPublicUpdateApplyV1", out created)) {
          if (!created) throw new UpdateProblem("已有安装交接正在等待当前程序正常退出，请勿重复更新。");
          if (args.Length != 1) throw new UpdateProblem("请从电脑版的检查更新页面开始。");
          cache = Path.GetFullPath(UpdateSettings.Cache); handoff = Path.GetFullPath(args[0]);
          // Comparing full directory paths rejects files in subfolders of the cache.
          if (Path.GetDirectoryName(handoff) != cache || !Regex.IsMatch(Path.GetFileName(handoff), @"^install-[a-f0-9]{32}\.json$")) throw new UpdateProblem("更新交接路径无效。");
          UpdateClient.NoLinks(handoff);
          if (new FileInfo(handoff).Length > 400000) throw new UpdateProblem("更新交接文件过大。");
          var serializer = new JavaScriptSerializer { MaxJsonLength = 400000 };
          var item = Policy.Obj(serializer.DeserializeObject(File.ReadAllText(handoff)));
          var policy = UpdateSettings.Read();
          var envelope = Convert.FromBase64String(Policy.Text(item, "envelope"));
          var release = UpdateClient.VerifyPending(policy, envelope, cache);
          if (release == null || Policy.Text(item, "artifact") != release.Sha256 + ".exe") throw new UpdateProblem("待安装版本与发布记录不一致。");
          // checked makes an out-of-range pid throw OverflowException, which gets the generic
          // message.
          int pid = checked((int)Policy.Number(item, "pid"));
          long start = Policy.Number(item, "start_ticks");
          WaitForNormalExit(pid, start, 300000);
          // Verifying again covers cache changes during the wait of up to 300000 ms.
          release = UpdateClient.VerifyPending(policy, envelope, cache);
          var promotedInstaller = Path.Combine(cache, release.Sha256 + ".exe");
          using (var installerLock = UpdateClient.LockVerified(promotedInstaller, release))
            Process.Start(new ProcessStartInfo { FileName = promotedInstaller, UseShellExecute = false, WorkingDirectory = cache });
          File.Delete(handoff); return 0;
        }
      } catch (Exception exc) {
        // Only UpdateProblem text is shown; any other exception gets a fixed message.
        MessageBox.Show(exc is UpdateProblem ? exc.Message : "更新未开始，原版本与资料保持。请重新打开电脑版后检查更新。", "边聊边译更新", MessageBoxButtons.OK, MessageBoxIcon.Information);
        return 1;
      }
    }
  }
}
