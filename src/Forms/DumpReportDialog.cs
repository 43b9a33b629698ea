/*
 * Shows a modal dialog that lets the user send a crash, authentication-timeout or log report for a
 * launched game process. CrashReportCheck picks the newest dump directory that matches the process
 * and opens the dialog, whose constructor starts CrashDumpReady on a worker thread. That task runs
 * dxdiag, zips the dump directory with the install log and the global log, hashes the executable,
 * parses exception details from dump.txt into apiParam, and then enables the buttons on the UI
 * thread. Sending adds the optional dxdiag text, finishes the zip, base64-encodes it and posts
 * apiParam; closing the form cancels the token that the dxdiag wait observes.
 */
using AllaTor.Environment;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Unicode;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AllaTor.Forms
{
	public class DumpReportDialog : Form
    {
		Process _process;
		/// <summary>
		/// dxdiag text output; it stays empty until CrashDumpReady reads it, and while it is empty
		/// the dxdiag checkbox and view button stay disabled.
		/// </summary>
		string _dxdiagResult = "";
		/// <summary>
		/// True while txtAddInfo shows the dxdiag text; _addInfoBackup holds the user's own text
		/// during that time.
		/// </summary>
		bool _dxDiagView;
		string _addInfoBackup = "";
		string _crashDumpPath;
		string _gameId;
		string _exepath;
		DumpReportType _type;
		/// <summary>
		/// Both are created by CrashDumpReady and stay null if it is cancelled early; SendReport
		/// does nothing while either is null.
		/// </summary>
		MemoryStream? reportMs = null;
		ZipArchive? reportZip = null;
		/// <summary>
		/// Filled in stages: the game id in the constructor, hash and exception fields in
		/// CrashDumpReady, the message in btnSend_Click, and data and version in SendReport.
		/// </summary>
		API.CrashReportParam apiParam;
		Task _pickupInfo;
		CancellationTokenSource _cts = new CancellationTokenSource();

		private IContainer components;
		private Button btnCancel;
		private Button btnSend;
		private Panel panel2;
		private Label lblInfo;
		private Button btnShowDxdiag;
		private CheckBox chkAddDxdiag;
		private TextBox txtAddInfo;
		private LinkLabel lnkPrivacyProtection;
		private LinkLabel lnkDump;

		/// <summary>
		/// Logged before log.txt is written, so these lines end up inside the report.
		/// </summary>
		private void UserInfoLog()
		{
			using WindowsIdentity identity = WindowsIdentity.GetCurrent();
			WindowsPrincipal principal = new WindowsPrincipal(identity);
			//rem昇格しているかをIsInRole(WindowsBuiltInRole.Administrator)で確認
			bool elevated = principal.IsInRole(WindowsBuiltInRole.Administrator);
			//Administrator権限を所有しているかを確認
			bool isAdministrator = principal.IsInRole(WindowsBuiltInRole.Administrator);
			//Power User権限を所有しているかを確認
			bool isPowerUser = principal.IsInRole(WindowsBuiltInRole.PowerUser);
			//Standard User権限を所有しているかを確認
			bool isStandardUser = principal.IsInRole(WindowsBuiltInRole.User);
			//Guest権限を所有しているかを確認
			bool isGuest = principal.IsInRole(WindowsBuiltInRole.Guest);

			Global.AddLog(1, "User", "Name = " + identity.Name);
			Global.AddLog(1, "User", $"Elevated = {elevated}");
			Global.AddLog(1, "User", $"IsAdministrator = {isAdministrator}");
			Global.AddLog(1, "User", $"IsPowerUser = {isPowerUser}");
			Global.AddLog(1, "User", $"IsStandardUser = {isStandardUser}");
			Global.AddLog(1, "User", $"IsGuest = {isGuest}");
		}

		private async Task CrashDumpReady()
        {
			string dxdiagResultPath = "";
			int retry = 0;
			// Tries dxdiag up to four times and stops at the first zero exit code; an attempt
			// where Process.Start returns null still counts.
			while(retry < 4)
            {
				// GetTempFileName creates an empty file, which is deleted at once so that only its
				// unique name is reused for the dxdiag output.
				string tempFile = Path.GetTempFileName();
				File.Delete(tempFile);
				dxdiagResultPath = Path.Combine(
					Path.GetTempPath(),
					"dxdiagresult_" + Path.GetFileName(tempFile));

				using (var dxdiagProc = Process.Start("dxdiag", $"/t \"{dxdiagResultPath}\""))
                {
					if(dxdiagProc != null)
                    {
						// Waits on the shared token so that closing the dialog can end the wait.
						await dxdiagProc.WaitForExitAsync(_cts.Token);
						if(_cts.Token.IsCancellationRequested)
                        {
							dxdiagProc.Kill();
							break;
						}

						if(dxdiagProc.ExitCode == 0)
                        {
							break;
						}
					}
				}
				++retry;
			}

			// On cancellation, removes any partial dxdiag output and returns before the archive is
			// built, so reportZip stays null and sending does nothing.
			if(_cts.Token.IsCancellationRequested)
            {
				if(File.Exists(dxdiagResultPath))
                {
					File.Delete(dxdiagResultPath);
				}
				return;
			}

			string exceptionLog = "";

			reportMs = new MemoryStream();
			// leaveOpen true keeps reportMs readable after SendReport disposes the archive.
			reportZip = new ZipArchive(reportMs, ZipArchiveMode.Create, true);
			// Each file in the dump directory goes into the archive root under its own name.
			foreach (string path in Directory.EnumerateFiles(_crashDumpPath))
			{
				string fileName = Path.GetFileName(path);
				reportZip.CreateEntryFromFile(path, fileName);

				// dum.txtは取得済みなのでここでまとめて取得しておく
				if (fileName == "dump.txt")
                {
					exceptionLog = File.ReadAllText(path);
				}
			}

			// install.log取得
			try
			{
				// The text comes from the main form's post-script object, or is empty when either
				// is null; a failure is logged and the report goes on.
				ZipArchiveEntry archiveEntry = reportZip.CreateEntry("install.log");
				using Stream stream = archiveEntry.Open();
				using var writer = new StreamWriter(stream);
				writer.Write(Global.MainForm?.postScript?.InstallLogString() ?? "");
			}
			catch(Exception ex)
            {
				Global.AddLogApiException(ex);
            }

			// ダイレクトリ情報を生成
			Global.AddDirectoryInfomationLog();

			// ユーザー情報を生成
			UserInfoLog();

			// ログを生成
			try
			{
				// Written after the directory and user entries are logged, so log.txt contains
				// them; any failure here is ignored.
				ZipArchiveEntry archiveEntry = reportZip.CreateEntry("log.txt");
				using Stream stream = archiveEntry.Open();
				using var writer = new StreamWriter(stream);
				writer.Write(Global.LogString());
			}
			catch { }

			// ハッシュ値取得
			try
			{
				using FileStream exeFs = new FileStream(_exepath, FileMode.Open, FileAccess.Read);
				// If the executable cannot be opened or read, Hash keeps its previous value.
				byte[] hash = await SHA256.HashDataAsync(exeFs);
				string hashStr = Convert.ToHexString(hash);
				apiParam.Hash = hashStr;
			}
			catch
			{
				// 失敗しても何もしない
			}

			// Exception details are parsed only for crash reports whose dump.txt had content.
			if (exceptionLog.Length > 0 && _type == DumpReportType.Crash)
            {
				// ダンプ情報を作っておく
				static string GetString(string logString, string name)
				{
					// Takes the rest of the line after the first occurrence of name, trimmed, and
					// drops everything up to and including the first "0x";
					// "ExceptionAddress:\t0x7FF61234\r\n" yields "7FF61234", and a missing name
					// yields "".
					int _pos = logString.IndexOf(name);
					if (_pos >= 0)
					{
						_pos += name.Length;
						int lfpos = logString.IndexOf('\n', _pos);
						if (lfpos < 0)
							lfpos = logString.Length;
						string param = logString.Substring(_pos, lfpos - _pos).Trim('\t', ' ', '\r', '\n');
						int _pos2 = param.IndexOf("0x");
						if (_pos2 >= 0)
						{
							param = param.Substring(_pos2 + 2);
						}
						return param;
					}
					return "";
				}


				// Parsed as hex; a failed parse sets the field to 0.
				UInt64.TryParse(GetString(exceptionLog, "ExceptionAddress:"),
					System.Globalization.NumberStyles.HexNumber, null, out apiParam.IP);
				Int32.TryParse(GetString(exceptionLog, "ExceptionCode:"),
					System.Globalization.NumberStyles.HexNumber, null, out apiParam.ExceptionCode);
				Int32.TryParse(GetString(exceptionLog, "ExceptionFlags:"),
					System.Globalization.NumberStyles.HexNumber, null, out apiParam.Flags);
				// Used unless the [ExecModule] block below resolves a module.
				apiParam.ModuleName = _exepath + "?";
				// Takes the first "0x" token after [ExecModule] up to the end of its line, finds
				// that same text later in the log, and uses whatever precedes it on that later
				// line as the module name. With IP 0x7FF61234 and base 0x7FF60000 the result is
				// "name+0x1234".
				int execModulePos = exceptionLog.IndexOf("[ExecModule]");
				if (execModulePos >= 0)
				{
					execModulePos = exceptionLog.IndexOf("0x", execModulePos);
					if (execModulePos >= 0)
					{
						int lfpos = exceptionLog.IndexOf('\n', execModulePos);
						if (lfpos >= 0)
						{
							string tmpStr = exceptionLog.Substring(execModulePos, lfpos - execModulePos).Trim('\t', ' ', '\r', '\n');
							int tmpStart = exceptionLog.IndexOf(tmpStr, lfpos);
							if (tmpStart >= 0)
							{
								int strStart = exceptionLog.LastIndexOf('\n', tmpStart);
								if (strStart >= 0)
								{
									++strStart;

									apiParam.ModuleName = exceptionLog.Substring(strStart, tmpStart - strStart).Trim('\t', ' ', '\r', '\n');

									UInt64 offset;
									// The offset is appended only when both the base address
									// parses and both values are nonzero.
									if (UInt64.TryParse(tmpStr.Substring(2), System.Globalization.NumberStyles.HexNumber, null, out offset) &&
										apiParam.IP > 0 && offset > 0)
									{
										apiParam.ModuleName = $"{apiParam.ModuleName}+0x{(apiParam.IP - offset):x}";
									}
								}
							}
						}
					}
				}
			}

			// dxdiagの取得を待ち終えた
			if (File.Exists(dxdiagResultPath))
			{
				// 日本語環境ならShjis(932)以外扱わないようにしておく
				// 他環境では自動判別しようにも怪しいので仕方ない
				Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
				// If code page 932 cannot be obtained or the read throws, the file is read again
				// with the default encoding detection.
				try
				{
					_dxdiagResult = await File.ReadAllTextAsync(dxdiagResultPath, Encoding.GetEncoding(932));
				}
				catch
                {
					_dxdiagResult = await File.ReadAllTextAsync(dxdiagResultPath);
				}

				// The temporary output is removed once its text is held in _dxdiagResult.
				File.Delete(dxdiagResultPath);
			}

			// UIに反映
			Invoke(() => {
				if (_dxdiagResult.Length > 0)
				{
					chkAddDxdiag.Checked = true;
					chkAddDxdiag.Enabled = true;
					btnShowDxdiag.Enabled = true;
				}
				lnkDump.Enabled = true;
				btnSend.Enabled = true;
				btnCancel.Enabled = true;

				// Replaces the "please wait" message with the final message for the report type.
				if (_type == DumpReportType.Crash)
				{
					lblInfo.Text = $"ご迷惑をおかけし、申し訳ございません。\n" +
						$"{Path.GetFileName(_exepath)} は 異常終了いたしました。\n\n" +
						$"送信ボタンを押すことで、弊社サーバーへ状況を報告することができます。\n" +
						$"この問題の解決のためエラー報告を、お願いいたします。\n";
				}
				else if (_type == DumpReportType.Timeout)
				{
					lblInfo.Text = $"ご迷惑をおかけし、申し訳ございません。\n" +
						$"{Path.GetFileName(_exepath)}の認証がタイムアウトいたしました。\n\n" +
						$"送信ボタンを押すことで、弊社サーバーへ状況を報告することができます。\n" +
						$"この問題の解決のため報告を、お願いいたします。\n";
				}
				else if (_type == DumpReportType.Log)
				{
					lblInfo.Text = $"ご迷惑をおかけし、申し訳ございません。\n\n" +
						$"送信ボタンを押すことで、弊社サーバーへ状況を報告することができます。\n" +
						$"ログ報告にご協力いただき、ありがとうございます。\n";
				}
				Focus();
			});
		}

		/// <summary>
		/// Private; instances come only from CrashReportCheck. The token passed to Task.Run only
		/// prevents the start if it is already cancelled.
		/// </summary>
		private DumpReportDialog(Process process, string exepath, string gameId, string crashDump, DumpReportType type)
        {
			this._crashDumpPath = crashDump;
			this._process = process;
			this._gameId = gameId;
			this._exepath = exepath;
			this._type = type;
			this.apiParam = new AllaTor.API.CrashReportParam(_gameId);

			InitializeComponent();

			if (type == DumpReportType.Crash)
			{
				this.Text = "クラッシュ報告";
				lblInfo.Text = $"ご迷惑をおかけし、申し訳ございません。\n" +
					$"{Path.GetFileName(_exepath)}に問題が発生し、異常終了いたしました。\n\n" +
					$"ただいま情報取得中です、暫くお待ちください。\n" +
					$"この問題の解決のためエラー報告を、お願いいたします。";
			}
			else if (type == DumpReportType.Timeout)
			{
				this.Text = "認証エラー報告";
				lblInfo.Text = $"ご迷惑をおかけし、申し訳ございません。\n" +
					$"{Path.GetFileName(_exepath)}の認証がタイムアウトいたしました。\n\n" +
					$"ただいま情報取得中です、暫くお待ちください。\n" +
					$"この問題の解決のため報告を、お願いいたします。";
			}
			else if (type == DumpReportType.Log)
			{
				this.Text = "ログ送信";
				lblInfo.Text = $"ご迷惑をおかけし、申し訳ございません。\n\n" +
					$"ただいま情報取得中です、暫くお待ちください。\n" +
					$"ログ報告にご協力いただき、ありがとうございます。";
			}

			_pickupInfo = Task.Run(CrashDumpReady, _cts.Token);
		}


		/// <summary>
		/// A crash report is skipped while the process is still running. Directory names are an
		/// optional "T" (timeout) or "R" (log) prefix, 15 date-time characters, an underscore and
		/// the process id.
		/// </summary>
		public static void CrashReportCheck(Process process, string exepath, string gameId,
			Control parent, DumpReportType type)
		{
			if(process.HasExited == false && type == DumpReportType.Crash)
            {
				return;
            }

			string matchCond = "";
			switch (type)
			{
				case DumpReportType.Crash:
					// IsMatch is unanchored. For a prefixed name under the crash pattern, parsing
					// from offset 0 fails, dt stays at its default, and the time filter drops the
					// name.
					matchCond = @"[0-9]{8}_[0-9]{6}_[0-9]*";
					break;
				case DumpReportType.Timeout:
					matchCond = @"T[0-9]{8}_[0-9]{6}_[0-9]*";
					break;
				case DumpReportType.Log:
					matchCond = @"R[0-9]{8}_[0-9]{6}_[0-9]*";
					break;
			}

			// The prefix letter shifts the date start from 0 to 1 and the id start from 16 to 17.
			int indexOfOffset = type == DumpReportType.Crash ? 0 : 1;

			DateTime startTime = process.StartTime;
			// Mono can't tell when a process it did not start exited (it gives year 1601): now stands in.
			DateTime endTime   = process.HasExited && process.ExitTime >= startTime ? process.ExitTime : DateTime.Now;
			int procId = process.Id;
			var dumpDirs = Directory.EnumerateDirectories(Global.CrashDumpDirectory).Where(x =>
				{
					return Regex.IsMatch(Path.GetFileName(x), matchCond);
				}).Select(x =>
				{
					DateTime dt = new DateTime(0);
					int id = 0;
					string fileName = Path.GetFileName(x);
					// A failed parse leaves dt at its default, which falls before any start time,
					// so the range check removes that entry.
					DateTime.TryParseExact(fileName.Substring(indexOfOffset, 15), "yyyyMMdd_HHmmss", null, System.Globalization.DateTimeStyles.None, out dt);
					int.TryParse(fileName.Substring(16 + indexOfOffset), out id);
					return (dt, id, x);
				}).Where(x => x.id == procId &&
					x.dt >= startTime && x.dt <= endTime).ToList();

			// Newest first, so First picks the latest dump of this process within its run.
			dumpDirs.Sort((x, y) =>
			{
				return y.dt.CompareTo(x.dt);
			});

			if (dumpDirs.Count > 0)
            {
				string path = dumpDirs.First().x;
				var dialog = new DumpReportDialog(process, exepath, gameId, path, type);
				// Shown modally on the main form's thread; nothing is shown if MainForm is null.
				Global.MainForm?.Invoke(() =>
				{
					return dialog.ShowDialog(parent);
				});
			}
		}

		private void lnkPrivacyProtection_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
			// The link is opened through shell execute, so it goes to the default browser.
			lnkPrivacyProtection.LinkVisited = true;
			Process.Start(new ProcessStartInfo()
			{
				FileName = "https://publisher.example/privacy/",
				UseShellExecute = true
			});
			
		}

		private void btnCancel_Click(object sender, EventArgs e)
        {
			DialogResult = DialogResult.Cancel;
			Close();
		}

		private void btnShowDxdiag_Click(object sender, EventArgs e)
        {
			// While the dxdiag text is shown, the box is read-only and Send is disabled so that
			// this text cannot become the message; toggling back restores the user's text.
			if(_dxDiagView)
            {
				btnSend.Enabled = true;
				txtAddInfo.ReadOnly = false;
				txtAddInfo.Text = _addInfoBackup;
				_dxDiagView = false;
				btnShowDxdiag.Text = "表示";
			}
            else
            {
				btnSend.Enabled = false;
				txtAddInfo.ReadOnly = true;
				_addInfoBackup = txtAddInfo.Text;
				txtAddInfo.Text = _dxdiagResult;
				_dxDiagView = true;
				btnShowDxdiag.Text = "非表示";
			}
		}

		private void lnkDump_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			// Shell-opens the dump directory so the user can inspect what will be sent.
			Process.Start(new ProcessStartInfo()
			{
				FileName = _crashDumpPath,
				UseShellExecute = true
			});
		}

		async Task SendReport()
        {
			// Both objects are null if gathering was cancelled or a previous send already finished
			// the archive.
			if (reportZip != null && reportMs != null)
			{
				if (chkAddDxdiag.Checked)
				{
					ZipArchiveEntry? archiveEntry = reportZip.CreateEntry("dxdiag.txt");
					if (archiveEntry != null)
					{
						using Stream stream = archiveEntry.Open();
						using var writer = new StreamWriter(stream, Encoding.UTF8);
						await writer.WriteAsync(_dxdiagResult);
					}
				}
				// Disposing the archive writes the zip's central directory into reportMs; setting
				// it to null makes a repeated send do nothing.
				reportZip.Dispose();
				reportZip = null;

				//送信する文字列
#pragma warning disable CA1416 //プラットフォームの互換性
				byte[] bs = reportMs.GetBuffer();
				// GetBuffer returns the whole internal array, which can be longer than the data,
				// so only Length bytes are encoded.
				int end = (int)reportMs.Length;
				string sPost = Convert.ToBase64String(bs, 0, end);
#pragma warning restore CA1416 //プラットフォームの互換性

				apiParam.Data = sPost;
				// The version comes from the installed game with the same id, or stays unchanged
				// if none matches; an empty id uses this application's version instead.
				if (_gameId != "")
				{
					var game = Global.InstallGames.Find((x) =>
					{
						return x.GameID == _gameId;
					}
					);

					if (game != null)
					{
						apiParam.GameVersion = game.Version;
					}
				}
				else
				{
					// うまく取れないため自力
					apiParam.GameVersion = Application.ProductVersion;
				}

				await Global.basicAPI.CrashReportSet(apiParam);

				Invoke(() =>
				{
					DialogResult = DialogResult.OK;
					Close();
				});
			}
		}

		//送信ボタン
		private void btnSend_Click(object sender, EventArgs e)
		{
			// Read on the UI thread before SendReport moves off it; one send per report.
			btnSend.Enabled = false;
			apiParam.Message = txtAddInfo.Text;
			Task.Run(SendReport);
		}

		private void DumpReportDialog_FormClosing(object sender, FormClosingEventArgs e)
		{
			// Cancels the shared token; CrashDumpReady checks it around the dxdiag runs.
			_cts.Cancel();
		}

		protected override void Dispose(bool disposing)
		{
			// The report stream and archive are released along with the designer components.
			if (disposing && (components != null))
			{
				components.Dispose();
				reportMs?.Dispose();
				reportZip?.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows フォーム デザイナーで生成されたコード

		/// <summary>
		/// デザイナー サポートに必要なメソッドです。このメソッドの内容を
		/// コード エディターで変更しないでください。
		/// </summary>
		private void InitializeComponent()
		{
			Panel panel1;
			Panel panel3;
			Label label1;
			ComponentResourceManager resources = new ComponentResourceManager(typeof(DumpReportDialog));
			lnkDump = new LinkLabel();
			lnkPrivacyProtection = new LinkLabel();
			btnShowDxdiag = new Button();
			chkAddDxdiag = new CheckBox();
			panel1 = new Panel();
			btnCancel = new Button();
			btnSend = new Button();
			panel2 = new Panel();
			lblInfo = new Label();
			panel3 = new Panel();
			txtAddInfo = new TextBox();
			label1 = new Label();
			panel1.SuspendLayout();
			panel2.SuspendLayout();
			panel3.SuspendLayout();
			this.SuspendLayout();
			// 
			// panel1
			// 
			panel1.Controls.Add(lnkDump);
			panel1.Controls.Add(lnkPrivacyProtection);
			panel1.Controls.Add(btnShowDxdiag);
			panel1.Controls.Add(chkAddDxdiag);
			panel1.Controls.Add(btnCancel);
			panel1.Controls.Add(btnSend);
			panel1.Dock = DockStyle.Bottom;
			panel1.Location = new Point(0, 354);
			panel1.Name = "panel1";
			panel1.Padding = new Padding(10);
			panel1.Size = new Size(484, 57);
			panel1.TabIndex = 0;
			// 
			// lnkDump
			// 
			lnkDump.AutoSize = true;
			lnkDump.Enabled = false;
			lnkDump.Location = new Point(142, 32);
			lnkDump.Name = "lnkDump";
			lnkDump.Size = new Size(98, 15);
			lnkDump.TabIndex = 4;
			lnkDump.TabStop = true;
			lnkDump.Text = "クラッシュ情報確認";
			lnkDump.LinkClicked += lnkDump_LinkClicked;
			// 
			// lnkPrivacyProtection
			// 
			lnkPrivacyProtection.AutoSize = true;
			lnkPrivacyProtection.Location = new Point(10, 32);
			lnkPrivacyProtection.Name = "lnkPrivacyProtection";
			lnkPrivacyProtection.Size = new Size(116, 15);
			lnkPrivacyProtection.TabIndex = 4;
			lnkPrivacyProtection.TabStop = true;
			lnkPrivacyProtection.Text = "個人情報保護について";
			lnkPrivacyProtection.LinkClicked += lnkPrivacyProtection_LinkClicked;
			// 
			// btnShowDxdiag
			// 
			btnShowDxdiag.Enabled = false;
			btnShowDxdiag.Location = new Point(131, 3);
			btnShowDxdiag.Name = "btnShowDxdiag";
			btnShowDxdiag.Size = new Size(75, 23);
			btnShowDxdiag.TabIndex = 3;
			btnShowDxdiag.Text = "表示";
			btnShowDxdiag.UseVisualStyleBackColor = true;
			btnShowDxdiag.Click += btnShowDxdiag_Click;
			// 
			// chkAddDxdiag
			// 
			chkAddDxdiag.AutoSize = true;
			chkAddDxdiag.Enabled = false;
			chkAddDxdiag.Location = new Point(13, 6);
			chkAddDxdiag.Name = "chkAddDxdiag";
			chkAddDxdiag.Size = new Size(122, 19);
			chkAddDxdiag.TabIndex = 2;
			chkAddDxdiag.Text = "dxdiag情報をつける";
			chkAddDxdiag.UseVisualStyleBackColor = true;
			// 
			// btnCancel
			// 
			btnCancel.Dock = DockStyle.Right;
			btnCancel.Enabled = false;
			btnCancel.Location = new Point(290, 10);
			btnCancel.Margin = new Padding(10);
			btnCancel.Name = "btnCancel";
			btnCancel.Size = new Size(92, 37);
			btnCancel.TabIndex = 1;
			btnCancel.Text = "キャンセル";
			btnCancel.UseVisualStyleBackColor = true;
			btnCancel.Click += btnCancel_Click;
			// 
			// btnSend
			// 
			btnSend.Dock = DockStyle.Right;
			btnSend.Enabled = false;
			btnSend.Location = new Point(382, 10);
			btnSend.Margin = new Padding(10);
			btnSend.Name = "btnSend";
			btnSend.Size = new Size(92, 37);
			btnSend.TabIndex = 0;
			btnSend.Text = "送信";
			btnSend.UseVisualStyleBackColor = true;
			btnSend.Click += btnSend_Click;
			// 
			// panel2
			// 
			panel2.Controls.Add(lblInfo);
			panel2.Dock = DockStyle.Top;
			panel2.Location = new Point(0, 0);
			panel2.Name = "panel2";
			panel2.Padding = new Padding(10);
			panel2.Size = new Size(484, 96);
			panel2.TabIndex = 1;
			// 
			// lblInfo
			// 
			lblInfo.Dock = DockStyle.Fill;
			lblInfo.Location = new Point(10, 10);
			lblInfo.Name = "lblInfo";
			lblInfo.Size = new Size(464, 76);
			lblInfo.TabIndex = 0;
			// 
			// panel3
			// 
			panel3.Controls.Add(txtAddInfo);
			panel3.Controls.Add(label1);
			panel3.Dock = DockStyle.Fill;
			panel3.Location = new Point(0, 96);
			panel3.Name = "panel3";
			panel3.Padding = new Padding(10);
			panel3.Size = new Size(484, 258);
			panel3.TabIndex = 2;
			// 
			// txtAddInfo
			// 
			txtAddInfo.Dock = DockStyle.Fill;
			txtAddInfo.Location = new Point(10, 25);
			txtAddInfo.Multiline = true;
			txtAddInfo.Name = "txtAddInfo";
			txtAddInfo.ScrollBars = ScrollBars.Both;
			txtAddInfo.Size = new Size(464, 223);
			txtAddInfo.TabIndex = 2;
			// 
			// label1
			// 
			label1.AutoSize = true;
			label1.Dock = DockStyle.Top;
			label1.Location = new Point(10, 10);
			label1.Name = "label1";
			label1.Size = new Size(238, 15);
			label1.TabIndex = 1;
			label1.Text = "発生状況等、追記事項があればご記入ください。";
			// 
			// DumpReportDialog
			// 
			AutoScaleDimensions = new SizeF(7F, 15F);
			AutoScaleMode = AutoScaleMode.Font;
			ClientSize = new Size(484, 411);
			Controls.Add(panel3);
			Controls.Add(panel2);
			Controls.Add(panel1);
			Icon = (Icon)resources.GetObject("$this.Icon");
			MaximizeBox = false;
			MinimumSize = new Size(500, 450);
			Name = "DumpReportDialog";
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.CenterParent;
			Text = "報告";
			TopMost = true;
			FormClosing += DumpReportDialog_FormClosing;
			panel1.ResumeLayout(false);
			panel1.PerformLayout();
			panel2.ResumeLayout(false);
			panel3.ResumeLayout(false);
			panel3.PerformLayout();
			ResumeLayout(false);
		}
		#endregion

	}
}
