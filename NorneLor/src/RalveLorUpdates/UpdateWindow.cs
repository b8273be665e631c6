/*
 * Drives the update window's user actions. Check and Download each run through a single busy guard
 * that owns a cancellation source linked to the window's lifetime. Check stores the release it
 * finds, and Download stores the verified file path; each result enables the next button through
 * ControlsState. Install needs both: it locks the verified file, writes a JSON request for the
 * apply program, starts that program, then closes the window and calls the normal-quit action.
 * Closing the window cancels any step still running.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace RalveLorUpdates
{
    internal sealed partial class UpdateWindow : Form
    {
		private async void check_Click(object s, EventArgs e) {await Check();}
		private async void download_Click(object s, EventArgs e) {await Download();}
		private void install_Click(object s, EventArgs e) {Install();}
		private void cancel_Click(object s, EventArgs e) {if (operation != null) operation.Cancel();}
		/// <summary>
		/// Cancelling lifetime also cancels any running operation, because each operation token is
		/// linked to it.
		/// </summary>
		private void Window_FormClosed(object s, FormClosedEventArgs e) {lifetime.Cancel(); client.Dispose();}
		private void Window_Shown(object s, EventArgs e) {notes.SelectionStart = 0; notes.SelectionLength = 0; check.Focus();}

		/// <summary>
		/// Recomputed after every state change: while busy only Cancel works, and once the install
		/// is handed off no button works.
		/// </summary>
		void ControlsState() {
			check.Enabled = !busy && !handedOff;
			download.Enabled = !busy && !handedOff && selected != null;
			install.Enabled = !busy && !handedOff && downloaded != null;
			cancel.Enabled = busy;
		}
		async System.Threading.Tasks.Task Run(Func<System.Threading.CancellationToken, System.Threading.Tasks.Task> action) {
			// Rejects re-entry, so at most one check or download runs at a time.
			if (busy || handedOff) return;
			busy = true;
			operation = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
			ControlsState();
			// Every failure ends here as a status message; IsDisposed is checked because the
			// window may have closed during the await.
			try {await action(operation.Token);}
			catch (OperationCanceledException) {if (!IsDisposed) state.Text = "更新已取消或连接超时，原版本可继续使用。";}
			catch (UpdateProblem problem) {if (!IsDisposed) state.Text = problem.Message;}
			catch {if (!IsDisposed) state.Text = "连接或本机文件操作未完成，请重试；原版本保持。";}
			finally {
				operation.Dispose(); operation = null; busy = false;
				if (!IsDisposed) {progress.Style = ProgressBarStyle.Continuous; ControlsState();}
			}
		}
		async System.Threading.Tasks.Task Check() {
			selected = null; downloaded = null;
			await Run(async ct => {
				state.Text = "正在检查官方发布记录…"; progress.Style = ProgressBarStyle.Marquee;
				Release result = await client.Check(ct);
				// A cancel that arrives after the result still discards the result instead of
				// showing it.
				ct.ThrowIfCancellationRequested();
				if (IsDisposed) return;
				selected = result;
				state.Text = result == null ? "当前渠道没有可用的更高版本。" : "发现新版本 " + result.Version + "，可下载更新。";
				notes.Text = result == null ? "已核对签名及当前账号模式。没有把测试候选当作正式更新。" : result.Notes;
			});
		}
		async System.Threading.Tasks.Task Download() {
			Release release = selected;
			if (release == null) return;
			await Run(async ct => {
				state.Text = "正在下载更新…"; progress.Style = ProgressBarStyle.Continuous; progress.Value = 0;
				bool receiving = true;
				// Progress posts reports to the UI thread; receiving drops any report still queued
				// after the download call returned. For 5 MB of 20 MB the bar shows 25.
				IProgress<Tuple<long, long>> ui = new Progress<Tuple<long, long>>(p => {
					if (IsDisposed || ct.IsCancellationRequested || !receiving) return;
					progress.Value = (int)Math.Min(100, p.Item1 * 100 / p.Item2);
					state.Text = "正在下载 " + (p.Item1 / 1048576.0).ToString("0.0") + " / " + (p.Item2 / 1048576.0).ToString("0.0") + " MB";
				});
				Action<long, long> notify = (a, b) => ui.Report(Tuple.Create(a, b));
				string path; try {path = await client.Download(release, notify, ct);} finally {receiving = false;}
				ct.ThrowIfCancellationRequested();
				if (IsDisposed) return;
				downloaded = path;
				progress.Value = 100;
				state.Text = "下载与校验完成。保存未发送内容后，点击“退出并安装”。";
			});
		}
		void Install() {
			if (downloaded == null || selected == null || busy || handedOff) return;
			if (MessageBox.Show(this, "请确认已保存未发送内容。将正常退出电脑版，再打开官方安装程序；如退出被取消，安装不会继续。",
				"准备更新", MessageBoxButtons.OKCancel, MessageBoxIcon.Information) != DialogResult.OK) return;
			try {
				// 持有同一只锁进入安装器；退出交接前对方不能替换或删除已核验文件。
				using (FileStream locked = UpdateClient.LockVerified(downloaded, selected)) {
				string applier = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RalveLorUpdateApply.exe");
				if (!File.Exists(applier)) throw new UpdateProblem("更新组件缺失，尚未退出，请联系维护人员。");
				UpdateClient.NoLinks(UpdateSettings.Cache);
				Directory.CreateDirectory(UpdateSettings.Cache);
				// A fresh GUID in N form gives each request file a unique name.
				string request = Path.Combine(UpdateSettings.Cache, "install-" + Guid.NewGuid().ToString("N") + ".json");
				// The start time in UTC ticks is stored next to the process id; together they tell
				// this process apart from a later one that reuses the same id.
				using (Process current = Process.GetCurrentProcess()) File.WriteAllText(request,
					new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(new {
					envelope = Convert.ToBase64String(client.LastEnvelope), pid = current.Id,
					start_ticks = current.StartTime.ToUniversalTime().Ticks, artifact = Path.GetFileName(downloaded) }));
				Process.Start(new ProcessStartInfo(applier, "\"" + request + "\"") {UseShellExecute = false,
					CreateNoWindow = true, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory}); }
				// Reached only if the apply program started; handedOff keeps every button disabled
				// while the window closes and the app quits.
				handedOff = true; ControlsState(); Close(); quit();
			} catch (UpdateProblem problem) {state.Text = problem.Message;}
			catch {state.Text = "安装交接未完成，当前程序保持打开。请重试。";}
		}
    }
}
