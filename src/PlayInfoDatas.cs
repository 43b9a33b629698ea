using AllaTor.API;
using AllaTor.Util;
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace AllaTor
{
    /// <summary>
    /// Per-user play time and activation progress, saved in two layers of encoding. Each game's
    /// data is encoded with the user code and game ID, and the whole set is encoded again with game
    /// ID "0".
    /// </summary>
    internal class PlayInfoDatas
    {
        internal class PlayInfo
        {
            public string GameID = string.Empty;
            public ulong PlayTime = 0;

            public int AuthProgress = 0;

            public string Encode(string usercode)
            {
                using (MemoryStream ms = new MemoryStream())
                using (Utf8JsonWriter w = new Utf8JsonWriter(ms))
                {
                    w.WriteStartObject();
                    w.WriteString("PlayTime", $"{PlayTime}");
                    w.WriteString("AuthProgress", $"{AuthProgress}");
                    w.WriteEndObject();
                    w.Flush();
                    ms.Flush();

                    // ms.Length is read only after both flushes, so the buffer holds the full JSON
                    // text.
                    byte[] b = new byte[ms.Length];
                    ms.Seek(0, SeekOrigin.Begin);
                    ms.Read(b);


                    return Global.basicAPI.LauncherAPI.encodeGameInfoData(b, usercode, GameID);
                }
            }

            public bool Decode(string usercode, string encodedData)
            {
                try
                {
                    byte[] decodedData = Global.basicAPI.LauncherAPI.decodeGameInfoData(encodedData, usercode, GameID);

                    using (JsonDocument? doc = JsonDocument.Parse(decodedData))
                    {
                        JsonElementHelper jp = new JsonElementHelper(doc.RootElement);
                        // Missing fields default to 0.
                        jp.GetProperty<ulong>("PlayTime", out PlayTime, 0);
                        jp.GetProperty<int>("AuthProgress", out AuthProgress, 0);
                    }
                }
                catch (Exception)
                {
                    return false;
                }
                return true;
            }
        }

        private string UserCode = "";
        private ThreadSafeList<PlayInfo> playDatas = new ThreadSafeList<PlayInfo>();
        private SemaphoreSlim saveLoadSema = new SemaphoreSlim(1, 1);

        public PlayInfoDatas(string usercode)
        {
            UserCode = usercode;
        }

        /// <summary>
        /// Records are created on demand, so the first call for a game starts its total at 0 before
        /// adding.
        /// </summary>
        public void AddPlayTime(string gameid, ulong ms)
        {
            var targetGame = playDatas.Find(x => x.GameID == gameid);
            if (targetGame == null)
            {
                targetGame = new PlayInfo() { GameID = gameid };
                playDatas.Add(targetGame);
            }
            targetGame.PlayTime += ms;
        }

        internal void SetProgress(string gameid, int authProgress)
        {
            var targetGame = playDatas.Find(x => x.GameID == gameid);
            if (targetGame == null)
            {
                targetGame = new PlayInfo() { GameID = gameid };
                playDatas.Add(targetGame);
            }
            targetGame.AuthProgress = authProgress;
        }

        private string PlayDataFilePath
        {
            get
            {
                return Path.Combine(Global.LocalAppDirectory, UserCode + ".json");
            }
        }

        private string OldPlayDataFilePath
        {
            get
            {
                return Path.Combine(Global.AppDataDirectory, UserCode + ".json");
            }
        }

        public void Save()
        {
            if (UserCode.Length == 0)
            {
                return;
            }

            // The semaphore is not re-entrant. Calling Save or Load while holding it from the same
            // thread deadlocks.
            saveLoadSema.Wait();
            try
            {
                string b;
                using (MemoryStream ms = new MemoryStream())
                using (Utf8JsonWriter w = new Utf8JsonWriter(ms))
                {
                    w.WriteStartObject();

                    playDatas.ForEach((item) =>
                    {
                        // A progress of 200 means complete. It is reset to 0 before saving so that the
                        // next launch does not read back only 200.
                        if (item.AuthProgress == 200) // コンプリート時はリセットしておく（次のプレイ起動時に200しか取れなくなるところを防ぐ）
                        {
                            item.AuthProgress = 0;
                        }
                        w.WriteString(item.GameID, item.Encode(UserCode));
                    });

                    w.WriteEndObject();
                    w.Flush();
                    ms.Flush();

                    ms.Position = 0;
                    byte[] buf = new byte[ms.Length];
                    ms.Read(buf, 0, buf.Length);

                    b = Global.basicAPI.LauncherAPI.encodeGameInfoData(buf, UserCode, "0");
                }

                // FileMode.Create truncates the existing file before the new data is written.
                using (FileStream s = new FileStream(PlayDataFilePath, FileMode.Create, FileAccess.Write))
                using (var w = new Utf8JsonWriter(s))
                {
                    w.WriteStartObject();
                    w.WriteString("PlayData", b);
                    w.WriteEndObject();
                }
            }
            finally
            {
                saveLoadSema.Release();
            }
        }

        public void Load()
        {
            if (UserCode.Length == 0)
            {
                return;
            }

            // Moves a play-data file from the old machine-wide folder into the per-user folder
            // before reading it.
            Global.MoveDataEnvironment(PlayDataFilePath, OldPlayDataFilePath);

            if (File.Exists(PlayDataFilePath))
            {
                saveLoadSema.Wait();

                try
                {
                    using (FileStream s = new FileStream(PlayDataFilePath, FileMode.Open, FileAccess.Read))
                    using (JsonDocument? doc = JsonDocument.Parse(s))
                    {
                        if (doc.RootElement.TryGetProperty("PlayData", out JsonElement playDataElem))
                        {
                            // The list is cleared only when the PlayData key exists. A file
                            // without it leaves the data in memory unchanged.
                            playDatas.Clear();

                            string? b = playDataElem.GetString();

                            byte[] v = Global.basicAPI.LauncherAPI.decodeGameInfoData(b, UserCode, "0");
                            if (v != null)
                            {
                                using (JsonDocument? doc2 = JsonDocument.Parse(v))
                                {
                                    foreach (JsonProperty prop in doc2.RootElement.EnumerateObject())
                                    {
                                        string? jsonString = prop.Value.GetString();
                                        if (jsonString != null)
                                        {
                                            PlayInfo playInfo = new PlayInfo() { GameID = prop.Name };
                                            // Games whose entry fails to decode are dropped from
                                            // memory. They are then lost for good the next time
                                            // Save rewrites the file.
                                            if (playInfo.Decode(UserCode, jsonString))
                                            {
                                                playDatas.Add(playInfo);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Global.AddLogApiError(e.Message);
                }

                saveLoadSema.Release();

                // Runs after the semaphore is released, because both of these calls may call Save,
                // which takes the semaphore again.
                UploadPlayTime();
                UnregisterMashineIDs();
            }
        }

        // データがあったら登録解除
        public void UnregisterMashineIDs()
        {
            bool unregisted = false;
            playDatas.ForEach((item) =>
            {
                // Progress of 100 or more counts as a registered machine. It is reset to 0 only
                // when the API reports success, so failures are retried on the next Load.
                if (item.AuthProgress >= 100)
                {
                    var task = Global.basicAPI.UnregistSid(new GameIdTokenMachineIDParam
                    {
                        GameId = item.GameID,
                    });
                    // Blocks the caller once for each registered game.
                    task.Wait();
                    bool isSuccessCode = task.Result?.IsSuccess ?? false;
                    if (isSuccessCode)
                    {
                        unregisted = true;
                        item.AuthProgress = 0;
                    }
                }

            });
            if (unregisted)
            {
                Save();
            }
        }

        public void UploadPlayTime()
        {
            // Pending time is taken out and zeroed first, then saved before uploading. A crash
            // during the upload then loses that time rather than counting it twice.
            List<Tuple<string, ulong>> uploads = new List<Tuple<string, ulong>>(); // <id, time> 

            playDatas.ForEach((item) =>
            {
                if (item.PlayTime > 0)
                {
                    uploads.Add(new Tuple<string, ulong>(item.GameID, item.PlayTime));
                    item.PlayTime = 0;
                }
            });

            if (uploads.Count == 0)
            {
                return;
            }

            Save();

            foreach (var upload in uploads)
            {
                var task = Global.basicAPI.AddPlayTime(new GamePlayTimeParam
                {
                    AddTimeMs = upload.Item2,
                    GameId = upload.Item1,
                });
                task.Wait();

                var taskResult = task.Result;
                // A failed or null result adds the time back to the game, so it is tried again on
                // the next upload.
                if (taskResult?.IsSuccess != true)
                {
                    playDatas.ForEach((item) =>
                    {
                        if (item.GameID == upload.Item1)
                        {
                            item.PlayTime += upload.Item2;
                        }
                    });
                }
            }

            Save();
        }
    }
}
