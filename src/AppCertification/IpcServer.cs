/*
 * Runs a local named-pipe server that game processes connect to for authentication. A background
 * thread, started by the constructor, keeps creating an inbound and an outbound pipe and waits
 * until a client has connected to both. It then gives the pair to a new per-connection thread.
 * That thread finds the client process and runs an AuthServer session over the pipes. While the
 * session runs, it kills the game if authentication takes too long and adds up play time. At the
 * end it records boot failures, play time and shutdown. Active sessions live in authServers, which
 * IsRunningGame, RunningGameIDs, ExitProcessRequest and Terminate all read.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using AllaTor.Util;
using AllaTor.Windows;
using NisWO;

namespace AllaTor.AppCertification
{
    internal class IpcServer
    {
        /// <summary>
        /// Base pipe name. The launcher's own process id and a W or R suffix are added to it, so a
        /// client must know that id to connect.
        /// </summary>
        const string pipeName = "71F50354-A97B-4AA7-9597-D73987234D11";

        Thread thread;

        class RunningInfo
        {
            public required Process process;
        }
        /// <summary>
        /// One entry per live session. It is added when the client's main module is known and
        /// removed in that session's finally block. Only the keys are searched by game id.
        /// </summary>
        ConcurrentDictionary<AuthServer, RunningInfo> authServers = new ConcurrentDictionary<AuthServer, RunningInfo>();
        /// <summary>
        /// Game IDs of sessions that ended without successful authentication. An ID can appear more
        /// than once.
        /// </summary>
        public ThreadSafeList<string> BootFaileds = new ThreadSafeList<string>();

        public bool IsRunningGame => (authServers.Count > 0);
        /// <summary>
        /// Returns null when no session has this game id. Otherwise it returns that session's auth
        /// state, taking the first match in a snapshot of the keys.
        /// </summary>
        public bool? IsRunningGameByID(string gameid)
        {
            
            var authServer = authServers.Keys.ToList().Find(x => x.GameID == gameid);
            if (authServer != null) {
                return authServer.IsAuthSuccussed();
            } else {
                return null;
            }
        }

        public List<string> RunningGameIDs => authServers.Keys.Select(x => x.GameID).ToList();

        /// <summary>
        /// Read by the connect loop roughly every one to two seconds. Terminate sets it and clears
        /// it again at the end.
        /// </summary>
        bool toTermFlag_ = false;
        /// <summary>
        /// Holds the pipes of live connections so Terminate can close them.
        /// </summary>
        ThreadSafeList<NamedPipeServerStream> pipes_ = new ();

        public IpcServer()
        {
            thread = new Thread(this.PipeConnectThread);
            thread.Start();
        }

        /// <summary>
        /// The order of steps matters. Asking games to exit blocks until they are gone, and the
        /// one-second polling then waits for each session's finally block to drop its entry.
        /// Closing the pipes comes next, and only then is the connect thread joined.
        /// </summary>
        internal void Terminate()
        {
            toTermFlag_ = true;

            ExitProcessRequest();
            while (authServers.Count > 0) {
                Thread.Sleep(1000);
            }

            pipes_.ForEach(pipe => { pipe.Close(); pipe.Dispose(); });

            thread.Join();

            toTermFlag_ = false;
        }

        internal void ExitProcessRequest()
        {
            ExitProcessRequest(null);
        }

        /// <summary>
        /// A null gameId matches every session. The call blocks with no time limit until each
        /// matching process has exited.
        /// </summary>
        internal void ExitProcessRequest(string? gameId)
        {
            List<Process> procs = new List<Process>();
            foreach (var pair in authServers) {
                if (gameId == null || string.Compare(gameId, pair.Key.GameID) == 0) {
                    pair.Key.ExitProcess();
                    procs.Add(pair.Value.process);
                }
            }
            foreach (var proc in procs)
            {
                proc.WaitForExit();
            }
        }

        /// <summary>
        /// Each pass creates a new pipe pair. MaxAllowedServerInstances lets a new pair be created
        /// while earlier pairs still serve games.
        /// </summary>
        void PipeConnectThread()
        {
            var cts = new CancellationTokenSource();
            while (true)
            {
                var currentProcess = Process.GetCurrentProcess();
                int thisPid = currentProcess.Id;

                var pipeInName = $"{pipeName}-{thisPid}W";
                var pipeOutName = $"{pipeName}-{thisPid}R";

                NamedPipeServerStream newPipeIn = new NamedPipeServerStream(pipeInName, PipeDirection.In, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte);
                NamedPipeServerStream newPipeOut = new NamedPipeServerStream(pipeOutName, PipeDirection.Out, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte);

                Task inConnectTask = newPipeIn.WaitForConnectionAsync(cts.Token);
                Task outConnectTask = newPipeOut.WaitForConnectionAsync(cts.Token);
                bool connected = false;
                // Waits on each pending connect for at most one second, so the termination flag
                // and faults are checked between waits.
                while (true) {
                    if (!inConnectTask.IsCompleted) {
                        inConnectTask.Wait(1000);
                    }
                    if (!outConnectTask.IsCompleted) {
                        outConnectTask.Wait(1000);
                    }
                    if (inConnectTask.IsCompleted && outConnectTask.IsCompleted)
                    {
                        pipes_.Add(newPipeIn);
                        pipes_.Add(newPipeOut);
                        // The client process id comes from the inbound pipe's handle and is passed
                        // to the session thread.
                        var clientHandle = newPipeIn.SafePipeHandle.DangerousGetHandle();
                        uint clientProcessId;
                        AllaTor.Windows.API.GetNamedPipeClientProcessId(clientHandle, out clientProcessId);
                        // After the session ends, the thread removes the pair from pipes_ and
                        // disposes both pipes.
                        Thread newthread = new Thread(() => { PipeProcessThread(newPipeIn, newPipeOut, clientProcessId); pipes_.Remove(newPipeIn); pipes_.Remove(newPipeOut); newPipeIn.Dispose(); newPipeOut.Dispose(); });
                        newthread.Start();
                        connected = true;
                        break;
                    }
                    if (inConnectTask.IsFaulted || outConnectTask.IsFaulted || toTermFlag_) {
                        break;
                    }
                }

                if (connected) {
                    continue;
                }

                // If shutdown stops a pending wait, a throwaway client connects to each pipe still
                // waiting so its pending connect completes before the pipe is disposed.
                if (!inConnectTask.IsCompleted) {
                    using (var dummyIn = new NamedPipeClientStream(".", pipeInName, PipeDirection.Out)) {
                        dummyIn.Connect();
                    }
                }
                if (!outConnectTask.IsCompleted) {
                    using (var dummyOut = new NamedPipeClientStream(".", pipeOutName, PipeDirection.In)) {
                        dummyOut.Connect();
                    }
                }

                // Reached only on a fault or on termination. The pair is discarded and, unless
                // terminating, a new pair is made.
                newPipeIn.Close();
                newPipeIn.Dispose();
                newPipeOut.Close();
                newPipeOut.Dispose();

                if (toTermFlag_) {
                    break;
                }
            }
        }

        /// <summary>
        /// Sends the given milliseconds to the server as added play time for the game.
        /// </summary>
        async Task<AllaTor.API.JsonNoneResult> UpdatePlaytime(UInt64 time, string gameid)
        {
            return await Global.basicAPI.AddPlayTime(new API.GamePlayTimeParam { AddTimeMs = time, GameId = gameid });
        }

        /// <summary>
        /// Runs one client connection to the end. Every exception is caught and logged at the
        /// bottom, so a failing session never ends the process.
        /// </summary>
        void PipeProcessThread(
            NamedPipeServerStream pipeInStream,
            NamedPipeServerStream pipeOutStream,
            uint clientProcessId
            )
        {
            string fullpath = "";
            string gameid = "";

            try
            {
                // If the client has already exited, GetProcessById throws, and the outer catch
                // only logs it.
                using (var clientProc = Process.GetProcessById((int)clientProcessId))
                {
                    UInt64 stackedTime = 0;

                    CancellationTokenSource? timeoutCts = null;
                    try
                    {
                        // Without a main module no session starts, but the pipes below are still
                        // shut down.
                        if (clientProc.MainModule != null)
                        {
                            fullpath = clientProc.MainModule.FileName;
                            var authServer = new AuthServer(Global.basicAPI.LauncherAPI);
                            authServers.TryAdd(authServer, new RunningInfo { process = clientProc });
                            stackedTime = 0;

                            // timeout thread
                            try
                            {
                                timeoutCts = new CancellationTokenSource();
                                // A watchdog checks every 50 ms. It stops when authentication
                                // succeeds, when the process exits, or when the installed game is
                                // marked as booted from the launcher. If the time since the
                                // process started passes the timeout (60 s to begin with), it
                                // kills the game and notifies the post script.
                                _ = Task.Run(async () =>
                                {
                                    try
                                    {
                                        var timeout = TimeSpan.FromSeconds(60);
                                        while (true)
                                        {
                                            if (authServer.IsAuthSuccussed() || clientProc.HasExited)
                                            {
                                                break;
                                            }

                                            var gameid = authServer.GameID;
                                            if (gameid != "") {
                                                var installInfo = Global.InstallGames.Find(x => x.GameID == gameid);
                                                if (installInfo != null) {
                                                    if (installInfo.BootFromLauncher) {
                                                        break;
                                                    }
                                                    if (timeout.Days >= 1) {
                                                        var appSetting = await Global.basicAPI.GetAppSetting(new API.GameIdTokenParam(gameid));
                                                        if (appSetting != null) {
                                                            timeout = TimeSpan.FromSeconds(appSetting.TimeoutSec);
                                                        } else {
                                                            timeout = TimeSpan.FromSeconds(30);
                                                        }
                                                    }
                                                }
                                            }

                                            if ((DateTime.Now - clientProc.StartTime) > timeout)
                                            {
                                                clientProc.Kill();
                                                await (Global.MainForm?.postScript.CallTimeOut(authServer.GameID) ?? Task.CompletedTask);
                                                break;
                                            }

                                            // Cancelling after Run returns makes this delay throw
                                            // TaskCanceledException, which ends the watchdog
                                            // quietly.
                                            await Task.Delay(50, timeoutCts.Token);
                                        }
                                    }
                                    catch(TaskCanceledException)
                                    {

                                    }
                                }, timeoutCts.Token);

                                // Adds the session's current PlayTime to stackedTime. Both the
                                // timer and the end of the session call it.
                                void finalize_process()
                                {
                                    var onlineTime = authServer.PlayTime();
                                    stackedTime += onlineTime;
                                }

                                // periodic callback call
                                var updateTpTimer = new System.Threading.Timer((o) =>
                                {
                                    Global.AddLog(100, "TmpDbg", "callチェックタイマー");

                                    if (!authServer.IsAuthSuccussed())
                                    {
                                        return;
                                    }

                                    finalize_process();
                                }, null, 60 * 1024, 60 * 1024);

                                gameid = authServer.GameID;

                                // Values below 1000 are saved as the game's boot progress. Exactly
                                // 1000 reports the first alive message to the server without
                                // waiting for it. Larger values are ignored.
                                void authProgress(int authProgress)
                                {
                                    if (authProgress < 1000)
                                    {
                                        Global.AddLog(100, "TmpDbg", $"auth native callback{authProgress}");
                                        Global.PlayInfoDatas?.SetProgress(authServer.GameID, authProgress);
                                        Global.PlayInfoDatas?.Save();
                                    }
                                    else if (authProgress == 1000)
                                    {
                                        Task.Run(async () =>
                                        {
                                            await Global.basicAPI.GameAuthFailedSet(new API.GameAuthFailedParam(authServer.GameID, "Received 1st Alive."));
                                        });
                                    }
                                }
                                // Blocks for the whole session. Each time the token is requested,
                                // the delegate gives an unmanaged UTF-16 copy of the current
                                // access token.
                                bool authRunResult = authServer.Run(pipeInStream, pipeOutStream, clientProc, Global.UserCode, () => Marshal.StringToHGlobalUni(Global.AccessToken), authProgress);

                                timeoutCts.Cancel();

                                gameid = authServer.GameID;
                                // Stops the periodic addition before the final call below.
                                updateTpTimer.Dispose();

                                Global.AddLog(100, "TmpDbg", "exit run loop");

                                // A session that ended without successful authentication counts as
                                // a boot failure, whatever Run returned.
                                if (!authServer.IsAuthSuccussed())
                                {
                                    Global.AddLog(100, "TmpDbg", "call boot failed");
                                    BootFaileds.Add(authServer.GameID);
                                }

                                // Play time is stored, saved and uploaded only when Run returns
                                // true.
                                if (authRunResult) {
                                    Global.AddLog(100, "TmpDbg", "exit run ok finalize process");
                                    finalize_process();
                                    Global.PlayInfoDatas?.AddPlayTime(authServer.GameID, stackedTime);

                                    Global.PlayInfoDatas?.Save();
                                    Global.PlayInfoDatas?.UploadPlayTime();

                                    Global.SaveInstallInfomation();
                                }
                                
                                Global.AddLog(100, "TmpDbg", "call shutdowned");
                                // The main form is told the game has shut down in every case that
                                // reaches here, successful or not.
                                Global.MainForm?.GameShutdowned(authServer.GameID);
                            }
                            finally
                            {
                                timeoutCts?.Dispose();
                                // Removing the entry ends IsRunningGame for this game and lets
                                // Terminate stop waiting, also when the session threw.
                                authServers.Remove(authServer, out _);
                            }
                        }

                        // Each pipe is torn down on its own, and failures are logged. Dispose runs
                        // even if Disconnect or Close throws.
                        try {
                            pipeInStream.Disconnect();
                            pipeInStream.Close();
                        } catch (Exception ex) {
                            Global.AddLogApiException(ex);
                        } finally {
                            try {
                                pipeInStream.Dispose();
                            } catch (Exception ex) {
                                Global.AddLogApiException(ex);
                            }
                        }

                        try {
                            pipeOutStream.Disconnect();
                            pipeOutStream.Close();
                        } catch (Exception ex) {
                            Global.AddLogApiException(ex);
                        } finally {
                            try {
                                pipeOutStream.Dispose();
                            } catch (Exception ex) {
                                Global.AddLogApiException(ex);
                            }
                        }
                    }
                    finally
                    {
                        // Runs even after a failure, using whatever path and game id were set.
                        // Both may still be empty.
                        Forms.DumpReportDialog.CrashReportCheck(clientProc, fullpath, gameid, Global.MainForm, Forms.DumpReportType.Crash);
                    }
                }
            }
            catch (Exception ex)
            {
                Global.AddLogApiException(ex);
            }
        }
    }
}
