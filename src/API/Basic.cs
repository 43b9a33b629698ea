/*
 * Sends the launcher's HTTP requests through one HttpClient and turns the replies into result
 * objects or downloaded files. Posted API calls go from CallPostAPI to PostToJsonFormatResult,
 * which posts the parameter content, parses a 200 reply as JSON in HttpResponseToJsonResult and
 * reports other statuses through OnApiFailed. A 419 reply leads to RefreshToken, which stores new
 * tokens in Global when it succeeds, and then to one repeat of the call; posts repeat only after a
 * successful refresh. CallSendAPI handles raw streamed requests the same way, and DownloadFile
 * builds on it to resume, hash-check and retry downloads, while DownloadGameData tries a diff
 * patch before the whole file.
 */
using AllaTor;
using AllaTor.Environment;
using NisWO;
using NisWO.API;
using System.Net;
using System.Text.Json;

namespace AllaTor.API
{
    internal class Basic
    {
        /// <summary>
        /// A reply with this status is read as an expired access token and leads to one refresh and
        /// a repeat of the request.
        /// </summary>
        const int TokenTimeoutStatus = 419;

        LauncherAPI _launcherAPI;

        internal LauncherAPI LauncherAPI => _launcherAPI;

        const int ApiLogLevel = 0;

        /// <summary>
        /// Starts as an empty delegate, so it can be invoked with no handler attached; assigning to
        /// the field replaces the handler rather than adding one.
        /// </summary>
        public System.EventHandler<FailedRequestArgs> OnApiFailed = delegate { };

        /// <summary>
        /// Carries either the failed response or a text reason, depending on which constructor made
        /// it; the other member stays null or empty.
        /// </summary>
        public class FailedRequestArgs : EventArgs
        {
            HttpResponseMessage? _httpResponse = null;
            string _reasonMessage = string.Empty;
            public FailedRequestArgs(HttpResponseMessage httpResponse)
            {
                this._httpResponse = httpResponse;
            }
            public FailedRequestArgs(string reasonMessage)
            {
                this._reasonMessage = reasonMessage;
            }

            /// <summary>
            /// Null when the args carry a reason text.
            /// </summary>
            public HttpResponseMessage? HttpResponse { get => _httpResponse; }
            public string ReasonMessage { get => _reasonMessage ?? ""; }
        }


        /// <summary>
        /// Blocks on SetBasic, so constructing this class waits for that call to finish.
        /// </summary>
        public Basic()
        {
            _httpClient = new HttpClient();

            string exeName = System.Reflection.Assembly.GetExecutingAssembly().GetName().Name;
            // Example: an assembly named "App" with product version "1.0.0" sends the user agent
            // "App/1.0.0".
            string productName = exeName + "/" + Application.ProductVersion;

            _httpClient.DefaultRequestHeaders.UserAgent.ParseAdd(productName);

            // 接続最大待ち時間
            _httpClient.Timeout = TimeSpan.FromSeconds(20);

            // The launcher API shares this HttpClient and user agent, and gets its log hook before
            // Initialize runs.
            _launcherAPI = new LauncherAPI();
            LauncherAPI.AddAppLog = Global.AddLog;
            _launcherAPI.Initialize(_httpClient, productName, Const.EnvironmentHost);
            _launcherAPI.SetBasic().Wait();
        }


        /// <summary>jsonの読み込み・基本情報の格納</summary>
        private async Task<T?> HttpResponseToJsonResult<T>(HttpResponseMessage response, Func<HttpResponseMessage, bool>? IliegalStatusCallback) where T : JsonDocumentResult, new()
        {
            // Every reply yields a T carrying its status code. Only a 200 reply is parsed; a
            // non-200 reply returns T with just its status, and OnApiFailed fires unless the
            // callback returns true for it. A 200 reply that fails to parse raises OnApiFailed
            // with the raw body and returns null, so null means unreadable data, not a bad status.
            var result = new T();
            result.StatusCode = response.StatusCode;
            if (response.StatusCode == HttpStatusCode.OK)
            {
                try
                {
                    using (var stream = response.Content.ReadAsStream())
                    using (var jsonObj = await JsonDocument.ParseAsync(stream))
                        result.ParseToResult(jsonObj);
                }
                catch (Exception ex)
                {
                    //Excetionでくるとか特殊なケース
                    //サーバレスポンスをそのまま出す
                    Global.AddLogApiException(ex);
                    var responseBody = await response.Content.ReadAsStringAsync();

                    string raw = "サーバーとの通信が正常に終了できませんでした。(Httpは成功だがデータを処理できなかった）\n\n" + responseBody;
                    OnApiFailed(this, new FailedRequestArgs(raw));
                    return null;
                }
            }
            else
            {
                // With no callback, every non-200 status is reported.
                IliegalStatusCallback ??= (HttpResponseMessage res) => false;

                if (IliegalStatusCallback?.Invoke(response) != true)
                    OnApiFailed(this, new FailedRequestArgs(response));
            }
            return result;
        }

        /// <summary>APIと結果構造を造ったのでテンプレにした</summary>
        private async Task<T?> PostToJsonFormatResult<T>(string url, ApiParam param, bool NoUseRefresh, Func<HttpResponseMessage, bool>? IliegalStatusCallback, bool postConfigureAwait) where T : JsonDocumentResult, new()
        {
            // Returns null after logging when the request throws, for example on a network error
            // or the client timeout; otherwise it returns the result, whose StatusCode may be
            // non-OK.
            try
            {
                var content = param.GetParameterContent();
                using (var response = await _httpClient.PostAsync(url, content).ConfigureAwait(postConfigureAwait))
                {

                    // Reads as (status != 419 || NoUseRefresh) ? IsSuccessStatusCode : true. A 419
                    // that will be refreshed counts as handled and is not reported, because the
                    // retry below follows. Any other status, or a 419 when refresh is off, is
                    // reported unless it is a success status such as 204. The retry receives this
                    // same callback.
                    IliegalStatusCallback ??= (a => a.StatusCode != (HttpStatusCode)TokenTimeoutStatus || NoUseRefresh ? a.IsSuccessStatusCode : true);

                    T? res = await HttpResponseToJsonResult<T>(response, IliegalStatusCallback);

                    // On token timeout, refresh once and repeat the same call; the repeated call
                    // does not refresh again, so a server that keeps returning 419 ends it.
                    if (!NoUseRefresh && res?.StatusCode == (HttpStatusCode)TokenTimeoutStatus)
                    {
                        // If the refresh fails or returns null, the original 419 result is
                        // returned.
                        var ret = await RefreshToken();
                        if (ret?.IsSuccess == true)
                            return await PostToJsonFormatResult<T>(url, param, true, IliegalStatusCallback, postConfigureAwait);
                    }

                    return res;
                }
            }
            catch (Exception ex)
            {
                Global.AddLogApiException(ex);
            }
            return null;
        }


        /// <summary>
        /// One client serves all requests of this instance, including the launcher API's, with the
        /// 20-second timeout set in the constructor.
        /// </summary>
        HttpClient _httpClient;

        /// <summary>
        /// This overload always allows the refresh on 419, even though the parameter carries no
        /// token; url is appended to Const.EnvironmentURL.
        /// </summary>
        public async Task<T?> CallPostAPI<T>(string url, ApiParamNoToken param, Func<HttpResponseMessage, bool>? IliegalStatusCallback = null, bool postConfigureAwait = true) where T : JsonDocumentResult, new()
            => await PostToJsonFormatResult<T>(Const.EnvironmentURL + url, param, false, IliegalStatusCallback, postConfigureAwait);

        /// <summary>
        /// NoUseRefresh lets the caller turn off the refresh-and-repeat on 419.
        /// </summary>
        public async Task<T?> CallPostAPI<T>(string url, ApiParamToken param, bool NoUseRefresh = false, Func<HttpResponseMessage, bool>? IliegalStatusCallback = null, bool postConfigureAwait = true) where T : JsonDocumentResult, new()
        {
            return await PostToJsonFormatResult<T>(Const.EnvironmentURL + url, param, NoUseRefresh, IliegalStatusCallback, postConfigureAwait);
        }

        /// <summary>
        /// Sends a request to a full URL and returns once the headers arrive (ResponseHeadersRead),
        /// so the body is still unread and the caller must dispose the response. An addRange above
        /// 0 asks for the bytes from that offset to the end; for example, 1000 sends "bytes=1000-".
        /// A logged exception returns null, and exceptions after the token is cancelled propagate
        /// to the caller.
        /// </summary>
        public async Task<HttpResponseMessage?> CallSendAPI(HttpMethod method, string fullUrl, ApiParamToken? bodyParam, Dictionary<string, string>? headerParam, CancellationToken cancellationToken, bool NoUseRefresh = false, long addRange = 0)
        {
            var request = new HttpRequestMessage(method, fullUrl);


            if (bodyParam != null)
                request.Content = bodyParam.GetParameterContent();
            if (headerParam != null)
                foreach (var kv in headerParam)
                    request.Headers.Add(kv.Key, kv.Value);
            if (addRange > 0)
                request.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(addRange, null);

            try
            {
                using (var sendTask = _httpClient.SendAsync(
                        request, HttpCompletionOption.ResponseHeadersRead,
                    cancellationToken))
                {
                    var response = await sendTask;

                    // The outcome of the refresh is not checked: the request is sent once more,
                    // and that second response is returned whatever its status.
                    if (response != null && !NoUseRefresh && response.StatusCode == (HttpStatusCode)TokenTimeoutStatus)
                    {
                        await RefreshToken();
                        // The retry carries the refreshed token, not the one that expired.
                        if (headerParam != null && headerParam.ContainsKey("code"))
                            headerParam["code"] = Global.AccessToken;
                        // HttpClient will not send the same HttpRequestMessage twice, so the
                        // request, its content and its headers are rebuilt from the same inputs.
                        // The updated "code" entry is written into the caller's dictionary, so the
                        // caller sees the new token too.
                        request = new HttpRequestMessage(method, fullUrl);


                        if (bodyParam != null)
                            request.Content = bodyParam.GetParameterContent();
                        if (headerParam != null)
                            foreach (var kv in headerParam)
                                request.Headers.Add(kv.Key, kv.Value);
                        if (addRange > 0)
                            request.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(addRange, null);

                        // The first response is disposed before the new one replaces it.
                        response.Dispose();

                        response = await _httpClient.SendAsync(
                                   request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
                    }

                    return response;
                }
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                Global.AddLogApiException(ex);
                return null;
            }
        }

        public async Task<VersionCheckResult?> LauncherVersionCheck()
        {
            return await CallPostAPI<VersionCheckResult>("public/api/launcherVersionCheck", new NoneParam(), null);
        }

        public async Task<GetLauncherInfoResult?> GetLauncherInfo(GetLauncherFileParam param)
        {
            return await CallPostAPI<GetLauncherInfoResult>("public/api/launcherFileInfo", param);
        }

        public async Task<DownloadLauncherResult> DownloadLauncher(LauncherFileInfo fileInfo, Stream stream)
        {
            return await DownloadFile<DownloadLauncherResult>(fileInfo, stream);
        }


        /// <summary>
        /// Any result that is not a success becomes null, so callers cannot see the failing status
        /// code.
        /// </summary>
        public async Task<GameFileInfoResult?> GetGameFileInfo(GetGameFileInfoParam param)
        {
            var file = await CallPostAPI<GameFileInfoResult>("public/api/gameFileInfoGet", param);
            if (file?.IsSuccess != true)
                return null;
            return file;
        }


        /// <summary>
        /// Downloads url into filepath and checks it against checkMd5, given as hex, with at most
        /// two attempts. The first attempt resumes an existing file: it asks for the bytes after
        /// the file's current length and, on a 206 reply, hashes the bytes already on disk before
        /// appending the rest. A later attempt, or a first one with no file present, starts the
        /// file over. A hash mismatch, a status other than 200 or 206, a null response and other
        /// errors each use up an attempt; an HttpRequestException does not.
        /// </summary>
        private async Task<DownloadResultStatus> DownloadFile(string url, string filepath, string checkMd5, DownloadProgress progress, CancellationToken cancellationToken)
        {
            int hashErrors = 0;
            int tryCount = 0;
            while (tryCount++ < 2)
            {
                try
                {
                    var mode = FileMode.Create;
                    var access = FileAccess.Write;
                    var fileSize = 0L;
                    bool isResume = false;
                    // Only the first attempt resumes; a retry after a failure or a hash mismatch
                    // truncates the file through FileMode.Create.
                    if (File.Exists(filepath))
                        if (tryCount == 1)
                        {
                            mode = FileMode.Open;
                            access = FileAccess.ReadWrite;
                            isResume = true;
                        }
                    using (var fs = new FileStream(filepath, mode, access))
                    {
                        if (isResume)
                            fileSize = fs.Length;
                        Dictionary<string, string> header = new Dictionary<string, string>();
                        // Sent as a request header; CallSendAPI overwrites this entry with the new
                        // token if it has to refresh.
                        header["code"] = Global.AccessToken;
                        try
                        {
                            using (var response = await CallSendAPI(HttpMethod.Get, url, null, header, cancellationToken, false, fileSize))
                                if (response != null)
                                    if (response.StatusCode == HttpStatusCode.OK || response.StatusCode == HttpStatusCode.PartialContent)
                                    {
                                        // If the server ignores the Range and answers 200,
                                        // resumeOk is false and the else branch below rewrites the
                                        // file from the start.
                                        var resumeOk = isResume && response.StatusCode == HttpStatusCode.PartialContent;

                                        // Data moves in 128 KiB chunks.
                                        byte[] buffer = new byte[131072];
                                        int readed = 0;

                                        using (var networkStream = await response.Content.ReadAsStreamAsync())
                                        using (var md5 = System.Security.Cryptography.MD5.Create())
                                        {

                                            progress.Reset();
                                            if (resumeOk)
                                            {
                                                // ディスク上の既存データを hash に流す
                                                fs.Seek(0, SeekOrigin.Begin);
                                                byte[] hashSrc = new byte[131072];
                                                Task<int>? oldReadTask = null;
                                                // int.MaxValue marks that no block has been read
                                                // yet. Each pass starts reading the next block into
                                                // buffer, hashes the previous block held in hashSrc,
                                                // then awaits the read and swaps the two arrays, so
                                                // reading overlaps hashing. Trace: pass 1 reads
                                                // block A with nothing to hash, and pass 2 reads B
                                                // while hashing A. The loop ends after the pass
                                                // whose read returns 0, by which point the last
                                                // block has been hashed.
                                                readed = int.MaxValue;
                                                while (readed > 0 && (oldReadTask = fs.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) != null)
                                                {
                                                    if (readed != int.MaxValue)
                                                    {
                                                        md5.TransformBlock(hashSrc, 0, readed, null, 0);
                                                        progress.AddProgress(readed);
                                                    }
                                                    readed = await oldReadTask;
                                                    var tmp = hashSrc;
                                                    hashSrc = buffer;
                                                    buffer = tmp;
                                                }

                                                // 続きのデータを書き込みつつ hash に流す
                                                try
                                                {
                                                    // The network loop uses the same overlap, writing
                                                    // and hashing one block while the next is read.
                                                    // Reading the disk to its end left the file position
                                                    // at the end, so the new bytes are appended after
                                                    // the existing ones.
                                                    readed = int.MaxValue;
                                                    while (readed > 0 && (oldReadTask = networkStream.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) != null)
                                                    {
                                                        if (readed != int.MaxValue)
                                                        {
                                                            await fs.WriteAsync(hashSrc, 0, readed, cancellationToken);
                                                            md5.TransformBlock(hashSrc, 0, readed, null, 0);
                                                            progress.AddProgress(readed);
                                                        }
                                                        readed = await oldReadTask;

                                                        var tmp = hashSrc;
                                                        hashSrc = buffer;
                                                        buffer = tmp;
                                                    }
                                                    fs.Seek(0, SeekOrigin.Begin);
                                                    // The empty final block completes the hash, so
                                                    // md5.Hash is set for the comparison below.
                                                    md5.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
                                                    await fs.FlushAsync(cancellationToken);
                                                }
                                                catch (TaskCanceledException)
                                                {
                                                    return DownloadResultStatus.Canceled;
                                                }
                                            }
                                            else
                                            {
                                                // Truncates the file so that a download that could
                                                // not resume holds only the new bytes.
                                                fs.Seek(0, SeekOrigin.Begin);
                                                fs.SetLength(0);
                                                // The CryptoStream passes every byte written to the
                                                // file through md5; FlushFinalBlockAsync completes
                                                // the hash.
                                                using (var cryptoStream =
                                                    new System.Security.Cryptography.CryptoStream(fs, md5,
                                                    System.Security.Cryptography.CryptoStreamMode.Write))
                                                {
                                                    try
                                                    {
                                                        while ((readed = await networkStream.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0)
                                                        {
                                                            await cryptoStream.WriteAsync(buffer, 0, readed, cancellationToken);
                                                            progress.AddProgress(readed);
                                                        }
                                                        await cryptoStream.FlushFinalBlockAsync(cancellationToken);
                                                        await fs.FlushAsync();
                                                    }
                                                    catch (TaskCanceledException)
                                                    {
                                                        return DownloadResultStatus.Canceled;
                                                    }
                                                }
                                            }

                                            // A checkMd5 that is not valid hex throws here, and
                                            // the generic catch below counts it as a failed
                                            // attempt.
                                            byte[] expectedHash = Convert.FromHexString(checkMd5);
                                            bool match = md5.Hash?.SequenceEqual(expectedHash) ?? false;

                                            if (match)
                                                // 成功
                                                return DownloadResultStatus.Success;
                                            // hash不一致は即 再ダウンロード
                                            hashErrors++;
                                            continue;
                                        }
                                    }
                                    else
                                        continue;
                        }
                        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                        {
                            return DownloadResultStatus.Canceled;
                        }
                        catch (HttpRequestException ex)
                        {
                            Global.AddLogApiException(ex);
                            // Decrementing tryCount keeps an HttpRequestException from counting as
                            // one of the two attempts.
                            tryCount--; continue;
                        }
                        catch (Exception ex)
                        {
                            Global.AddLogApiException(ex);
                            continue;
                        }
                    }
                }
                catch (IOException ex)
                {
                    // Reached by errors outside the inner try, such as opening the FileStream or
                    // reading its length.
                    Global.AddLogApiException(ex);
                    return DownloadResultStatus.FileIOException;
                }
                catch (UnauthorizedAccessException ex)
                {
                    Global.AddLogApiException(ex);
                    return DownloadResultStatus.FileAccessException;
                }
            }

            // 2回ダウンロードに失敗またはhash値が2回とも一致しない
            if (hashErrors == 2)
            {
                return DownloadResultStatus.InvalidHash;
            }
            // Every other mix of outcomes ends here; for example, one hash mismatch plus one bad
            // status gives RetryOver.
            return DownloadResultStatus.RetryOver;
        }

        /// <summary>
        /// For a diff entry whose final file already exists, the diff is downloaded to filepath
        /// plus ".diff" and applied by BsPatch.Patch with filepath, finalPath and the diff file.
        /// Success needs both a 0 result and a finished progress. Otherwise, or when the diff
        /// download fails, the method falls back to downloading the whole file into filepath.
        /// </summary>
        internal async Task<DownloadResultStatus> DownloadGameData(GameDataFileInfo gameDataInfo, GameDataOneFileInfo file, string filepath, string finalPath, DownloadProgress progress, CancellationToken cancellationToken)
        {
            var url = gameDataInfo.GetFullUrl(file);

            if (file is GameDataOneDiffFileInfo patch && File.Exists(finalPath))
            {
                var patchFile = filepath + ".diff";
                var ret = await DownloadFile(url, patchFile, patch.DiffMD5, progress, cancellationToken);
                if (ret == DownloadResultStatus.Success)
                {
                    var patchResult = BsPatch.Patch(filepath, finalPath, patchFile, (progressValue) => { progress.AddProgress(progressValue); });
                    if (patchResult == 0 && progress.IsFinish == true)
                        return DownloadResultStatus.Success;
                    progress.Reset();
                }
                // Before the fallback, progress is reset and credited with the diff's size.
                progress.Reset();
                progress.AddProgress(patch.DiffFileSize);

                //次のダウンロードへ
            }
            // The whole file is at diff version 0, also for an entry that carries a diff.
            return await DownloadFile(gameDataInfo.GetFullUrl(new GameDataOneFileInfo(file) { DiffVID = 0 }), filepath, file.MD5, progress, cancellationToken);
        }

        /// <summary>
        /// Posts an empty body to the file URL and copies a 200 reply into the caller's stream;
        /// other statuses raise OnApiFailed. Exceptions from the request or the copy are not caught
        /// here and reach the caller. Otherwise the result carries the stream and the status.
        /// </summary>
        private async Task<T?> DownloadFile<T>(LauncherFileInfo fileInfo, Stream stream) where T : DownloadResult, new()
        {
            using (var response = await _httpClient.PostAsync(fileInfo.Url, ApiParam.EmptyContent))
            {
                var result = new T();
                result.Stream = stream;
                result.StatusCode = response.StatusCode;
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    await response.Content.CopyToAsync(stream);
                }
                else
                {
                    OnApiFailed(this, new FailedRequestArgs(response));
                }
                return result;
            }
        }

        public async Task<GetGameVersionResult?> GetGameVersion(GameIdParam gameIdParam)
        {
            return await CallPostAPI<GetGameVersionResult>("public/api/gameVersionGet", gameIdParam);
        }

        public async Task<JsonNoneResult?> UnregistSid(GameIdTokenMachineIDParam gameIdParam)
        {
            return await CallPostAPI<JsonNoneResult>("public/api/machineSidRelease", gameIdParam);
        }

        /// <summary>
        /// Like GetGameFileInfo, any result that is not a success is turned into null.
        /// </summary>
        public async Task<GameVersionUpdateResult?> GameVersionUpdateCheck(GameVersionUpdateCheckParam param)
        {
            var result = await CallPostAPI<GameVersionUpdateResult>("public/api/gameVersionUpdateCheck", param);
            if (result?.IsSuccess != true)
                return null;
            return result;
        }

        public async Task<RefreshTokenResult?> RefreshToken()
        {
            // The refresh itself is never refreshed, so a 419 from it ends the call.
            var result = await PostToJsonFormatResult<RefreshTokenResult>(Const.EnvironmentURL + "public/api/userAuthCodeRefresh", new RefreshTokenParam(), true, null, true);
            // Tokens are stored only from a successful reply, so a refused refresh keeps the session.
            if (result?.IsSuccess == true)
            {
                Global.AccessToken = result.AccessToken;
                Global.RefreshToken = result.RefreshToken;

            }
            return result;
        }

        /// <summary>
        /// The tokens and the user code are stored for any non-null result, not only a successful
        /// one; only a null result leaves Global unchanged.
        /// </summary>
        public async Task<GetTokenResult?> GetToken(GetTokenParam param)
        {
            var result = await CallPostAPI<GetTokenResult>("public/api/accessTokenGet", param);
            if (result != null)
            {
                Global.AccessToken = result.AccessToken;
                Global.RefreshToken = result.RefreshToken;
                Global.UserCode = result.UserCode;
            }
            return result;
        }

        public async Task<AuthRsaKeyResult?> GetAuthRsaKey(GameIdTokenParam gameIdParam)
        {
            return await CallPostAPI<AuthRsaKeyResult>("public/api/authRsaKeyGet", gameIdParam);
        }

        public async Task<JsonNoneResult?> SetDownloadStatus(DownloadStatusParam param, bool postConfigureAwait = true)
        {
            // postConfigureAwait only sets ConfigureAwait on the awaited PostAsync inside
            // PostToJsonFormatResult.
            return await CallPostAPI<JsonNoneResult>("public/api/downloadStatusSet", param, false, null, postConfigureAwait);
        }

        public async Task<GetUrlResult?> GameDlcListPageURL(GameIdParam param)
        {
            return await CallPostAPI<GetUrlResult>("public/api/gameDlcListPageGet", param);
        }

        public async Task<GetUrlResult?> GameDlcDetailPageURL(DlcIdParam param)
        {
            return await CallPostAPI<GetUrlResult>("public/api/gameDlcDetailPageGet", param);
        }

        /// <summary>
        /// The result is discarded; failures show only through the log and OnApiFailed.
        /// </summary>
        public async Task GameAuthFailedSet(GameAuthFailedParam param)
        {
            await CallPostAPI<JsonNoneResult>("public/api/gameAuthFailedSet", param);
        }

        /// <summary>
        /// As with GameAuthFailedSet, the result is discarded.
        /// </summary>
        public async Task CrashReportSet(CrashReportParam param)
        {
            await CallPostAPI<JsonGenericResult>("public/api/crashReportSet", param);
        }



        public async Task<AppSettingResult?> GetAppSetting(GameIdTokenParam param)
        {
            return await CallPostAPI<AppSettingResult>("public/api/appInfoGet", param);
        }

        public async Task<JsonNoneResult?> AddPlayTime(GamePlayTimeParam param)
        {
            return await CallPostAPI<JsonNoneResult>("public/api/gamePlayedTimeAdd", param);
        }


        /// <summary>
        /// Sends the current access token; like other token calls, it may refresh once on a 419.
        /// </summary>
        public async Task<JsonNoneResult?> AccessTokenForceExpired()
        {

            return await CallPostAPI<JsonNoneResult>("public/api/accessTokenForceExpired", new TokenCodeParam());
        }


    }
}
