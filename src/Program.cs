/*
 * Starts the launcher as a single instance: a named auto-reset event detects a second launch and
 * lets that launch signal the running one, which then shows and activates its main window. Main
 * initializes Global, refuses a failed initialization or an elevated run, prunes old crash dumps,
 * routes unhandled exceptions to OnFatalError, then runs MainForm. A background task polls the
 * event through WaitEventAsync until exitFlag_ is set at shutdown, and Main waits for that task
 * before disposing the event.
 */
using NisWO;
using AllaTor.API;
using AllaTor.Forms;
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AllaTor
{
    internal static class Program
    {
        /// <summary>
        /// The first instance keeps this handle open and waits on it; a later instance only Sets it
        /// and exits.
        /// </summary>
        private static EventWaitHandle duplicateBootEventFlag;

        private static bool IsElevated()
        {
            using (var identity = WindowsIdentity.GetCurrent())
            {
                var p = new WindowsPrincipal(identity);
                
                // 管理者であるかどうか
                return p.IsInRole(WindowsBuiltInRole.Administrator);
            }
        }

        /// <summary>
        /// Replaces the file's content; if the write throws, the message and the write exception
        /// are shown in message boxes instead.
        /// </summary>
        private static void Log(string file, string msg)
        {
            try
            {
                File.WriteAllText( file, msg );
            }
            catch (Exception ex)
            {
                MessageBox.Show(msg);
                MessageBox.Show(ex.ToString());
            }
        }

        [STAThread]
        static void Main(string[] args)
        {
            bool createNew;
            // createNew is false when another process already created an event with this name,
            // which marks a second launch.
            duplicateBootEventFlag = new EventWaitHandle(false, EventResetMode.AutoReset, "Nis_E6810513-4D47-4A41-82A4-E72C7F4AB173", out createNew);
            if(!createNew)
            {
                // すでに起動済み
                duplicateBootEventFlag.Set(); // 二重起動を起こした知らせのためイベント発行
                // Set leaves the auto-reset event signalled until one wait in the first instance
                // consumes it; this process then ends without touching Global.
                duplicateBootEventFlag.Dispose();
                return;
            }
            Global.Initialize();
            
            // On failure an error box is shown and Main returns before any handler or form is set
            // up.
            if (Global.basicAPI.LauncherAPI.IsInvalidBasic)
            {
                // 初期化に失敗したので終了
                MessageBox.Show("初期化に失敗しました。\nネットーワークの接続を確認してください。", Application.ProductName ?? "", MessageBoxButtons.OK, MessageBoxIcon.Error);
                duplicateBootEventFlag.Dispose();
                return;
            }
            
            // CrashDumpDirectory
            // 1週間以上たったやつを消しておく。
            if( System.IO.Directory.Exists(Global.CrashDumpDirectory) )
            {
                // One timestamp serves the whole pass; entries whose creation time is over seven
                // days old are deleted, folders recursively. Example: 7.5 days gives TotalDays 7.5
                // > 7 and is removed, while exactly 7.0 is kept.
                DateTime now = DateTime.Now;
                var entries = Directory.EnumerateFileSystemEntries(Global.CrashDumpDirectory) ;
                foreach( var ent in entries )
                {
                    if( File.Exists( ent ) )
                    {
                        TimeSpan sp = now - File.GetCreationTime( ent );
                        if( sp.TotalDays > 7 )
                        {
                            File.Delete( ent );
                        }
                    }
                    else if( Directory.Exists( ent ) )
                    {
                        TimeSpan sp = now - Directory.GetCreationTime( ent );
                        if( sp.TotalDays > 7 )
                        {
                            Directory.Delete( ent, true );
                        }
                    }
                }
            }
            
            if (IsElevated())
            {
                // 管理者権限での起動はエラー
                MessageBox.Show( "管理者権限での実行は行えません" , "MeltaDex");
                return;
            }
            
            // WinForms requires this before any control is created, so it must stay ahead of
            // MainForm; CatchException routes UI-thread exceptions to Application.ThreadException.
            Application.SetUnhandledExceptionMode( UnhandledExceptionMode.CatchException );
            
            // For exceptions on other threads; after OnFatalError returns, the runtime still ends
            // the process.
            AppDomain.CurrentDomain.UnhandledException += ( s, e ) =>
            {
                if( e.ExceptionObject is Exception ex )
                {
                    OnFatalError( ex );
                }
            };
            
            Application.ThreadException += ( s, e ) =>
            {
                if( e.Exception is Exception ex )
                {
                    OnFatalError( ex );
                }
            };

            // To customize application configuration such as set high DPI settings or default font,
            // see https://aka.ms/applicationconfiguration.
            ApplicationConfiguration.Initialize();
            CngKsp.Initialize();

            
            // Install information and settings load before MainForm is created and are saved after
            // Application.Run returns.
            Global.LoadInstallInfomation();
            Global.Setting.Load();
            var mainForm = new MainForm();
            bool exitFlag_ = false;

            Global.MainForm = mainForm;
            Global.AuthIpcServer = new AppCertification.IpcServer();

            // Invoke runs the dialog on the UI thread whatever thread raises the event; ShowDialog
            // is modal to mainForm, and the raising thread waits until it closes.
            Global.basicAPI.OnApiFailed += (s,e)=>{
                mainForm.Invoke( () => {
                    ApiFailedForm f = new ApiFailedForm();
                    f.Alt = e.ReasonMessage;
                    f.HttpResponse = e.HttpResponse;
                    f.ShowDialog( mainForm );
                });
            };

            Action? onDuplicateBoot = null;

            // Started before Application.Run: each pass waits up to 1000 ms, a signal (0) brings
            // the form forward, and a timeout (-1) checks exitFlag_, so the loop ends about one
            // second after it is set.
            var task = Task.Run( async () =>
            {
                while( true )
                {
                    int result = await WaitEventAsync( duplicateBootEventFlag, 1000 );
                    if( result == 0 && !mainForm.IsDisposed )
                    {
                        // 二重起動のイベント発行
                        onDuplicateBoot ??= () =>
                            {
                                if( !mainForm.Visible )
                                {
                                    mainForm.Show();
                                }

                                mainForm.Activate();
                            };
                        
                        // Invoke blocks this task until the UI thread runs the delegate. A signal
                        // that arrives after the form is disposed is passed over.
                        mainForm.Invoke( onDuplicateBoot );
                    }
                    else
                    {
                        // 起動してる間は常にイベントを検知し続ける
                        if( exitFlag_ )
                        {
                            break;
                        }
                    }
                }
            } );
            // 古いCrashDumpDirectory内のディレクトリを削除。
            // 7日以上経ったものは削除する。
            if( System.IO.Directory.Exists(Global.CrashDumpDirectory) )
            {
                // This pass covers only subfolders, judged by last-write time; a folder that fails
                // is skipped by the empty catch and the rest are still tried.
                var entries = Directory.EnumerateDirectories(Global.CrashDumpDirectory) ;
                foreach(string path in entries)
                {
                    try
                    {
                        DirectoryInfo info = new DirectoryInfo( path );
                        if( (DateTime.Now - info.LastWriteTime).TotalDays > 7 )
                        {
                            info.Delete(true);
                        }
                    }
                    catch{}
                }
            }
            Application.Run( mainForm );
            Global.SaveInstallInfomation();
            Global.Setting.Save();
            Global.PlayInfoDatas?.Save();
            Global.AuthIpcServer?.Terminate();
            CngKsp.Terminate();
            // Set after saving and terminating; task.Wait then blocks until the loop sees it, up
            // to one 1000 ms wait.
            exitFlag_ = true;
            task.Wait();
            duplicateBootEventFlag.Dispose();
        }

        /// <summary>
        /// Writes the exception chain to a fatal_error_yyyyMMdd_HHmmss.log file in the crash-dump
        /// folder and shows its path; two errors in the same second share one name, and the later
        /// write replaces the earlier.
        /// </summary>
        internal static void OnFatalError(Exception ex)
        {
            StringBuilder msg = new StringBuilder();
            LogException( ex, msg );
            DateTime now = DateTime.Now;
            string log_path = Path.Combine(Global.CrashDumpDirectory, $"fatal_error_{now:yyyyMMdd_HHmmss}.log");
            Log( log_path, msg.ToString() );
            MessageBox.Show(
                "例外エラーが発生しました。\nCatched unhandled exception!!\ndetail message : " + log_path,
                "MeltaDex",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error
            );
        }

        /// <summary>
        /// Recurses until InnerException is null; because ToString already includes inner
        /// exceptions, deeper ones appear more than once.
        /// </summary>
        internal static void LogException(Exception ex, StringBuilder msg)
        {
            msg.AppendLine( ex.Message );
            msg.AppendLine( ex.StackTrace );
            msg.AppendLine( ex.ToString() );
            Exception? innerEx = ex.InnerException;
            if( innerEx != null )
            {
                LogException( innerEx, msg );
            }
        }



        /// <summary>
        /// The thread pool waits on evt once without blocking a caller thread; the callback
        /// completes the task with 0 when evt is signalled or -1 on timeout, then unregisters. For
        /// an auto-reset event a successful wait consumes the signal.
        /// </summary>
        internal static Task<int> WaitEventAsync(EventWaitHandle evt, int timeoutMsec)
        {
            var tcs = new TaskCompletionSource<int>();

            RegisteredWaitHandle? reg = null;
            reg = ThreadPool.RegisterWaitForSingleObject(
                evt,
                (state, to) =>
                {
                    var _tcs = state as TaskCompletionSource<int>;
                    if( _tcs != null )
                    {
                        if( to )
                        {
                            _tcs.SetResult(-1);
                        }
                        else
                        {
                            _tcs.SetResult(0);
                        }

                        reg?.Unregister( null );
                    }
                },
                tcs,
                timeoutMsec,
                executeOnlyOnce: true
            );

            return tcs.Task;
        }
    }
}
