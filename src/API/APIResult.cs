/*
 * Result types for the API's replies: each holds an HTTP status, and the JSON ones fill their own
 * fields in ParseToResult from the root of a JsonDocument. JsonGenericResult reads the shared
 * error and comment keys, and most subclasses call its ParseToResult and then read their own keys
 * through JsonElementHelper. Many parsers throw ExceptionInvalidJsonParam when required values are
 * empty or fail a check, so callers of ParseToResult must handle that exception.
 * GetGameFileInfoParam builds the query string for the game-file request, and DownloadResult
 * carries a stream in place of parsed JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using AllaTor.Util;

namespace AllaTor.API
{
    /// <summary>
    /// Extends the base token query string with optional install fields, each escaped with
    /// Uri.EscapeDataString so an '&amp;' or '=' inside a value can't split the query.
    /// </summary>
    internal class GetGameFileInfoParam : GameIdTokenParam
    {
        public string? UpdateTargetExecuteFileHash;
        public string? Version;
        public string? InstallDate;
        public string? FileInfoBin;

        public GetGameFileInfoParam() : base()
        {
        }

        public override string ParamRawString
        {
            get
            {
                // The appended pairs begin with '&', so they join onto whatever the base getter
                // returns.
                string paramStr = base.ParamRawString;

                // 指定ファイルインストール情報
                if (FileInfoBin != null)
                {
                    paramStr += $"&file_possessed={Uri.EscapeDataString(FileInfoBin)}";
                }

                // 参考ファイルインストール情報
                if (UpdateTargetExecuteFileHash != null && Version != null && InstallDate != null)
                {
                    // The three reference fields are sent only as a set: if any one of hash,
                    // version or date is null, none is added, e.g. a hash and a version without a
                    // date add nothing.
                    paramStr += $"&exe_hash={Uri.EscapeDataString(UpdateTargetExecuteFileHash)}" +
                                $"&display_version={Uri.EscapeDataString(Version)}" +
                                $"&installed_date={Uri.EscapeDataString(InstallDate)}";
                }

                return paramStr;
            }
        }
    }

    /// <summary>
    /// Base for every result; StatusCode starts as Unused, so a result whose status was never set
    /// reads as not successful.
    /// </summary>
    abstract class ApiResult
    {
        public HttpStatusCode StatusCode = HttpStatusCode.Unused;

        public ApiResult()
        {

        }

        /// <summary>
        /// Lets a subclass take over the status of another result.
        /// </summary>
        public ApiResult(ApiResult apiResult)
        {
            StatusCode = apiResult.StatusCode;
        }

        public bool IsSuccess
        {
            get
            {
                // Only 200 OK counts; other 2xx codes such as 201 or 204 make IsSuccess false.
                return this.StatusCode == HttpStatusCode.OK;
            }
        }
    }

    class NoneResult : ApiResult
    {
        public NoneResult() : base()
        {

        }
    }

    /// <summary>
    /// Base for replies parsed from JSON; these defaults report no error and empty text until a
    /// subclass overrides them.
    /// </summary>
    abstract class JsonDocumentResult : ApiResult
    {
        public JsonDocumentResult() : base()
        {

        }

        public JsonDocumentResult(ApiResult apiResult) : base(apiResult)
        {

        }

        /// <summary>
        /// Called with the parsed reply; the implementations here fill fields from the root element
        /// and may throw ExceptionInvalidJsonParam.
        /// </summary>
        public abstract void ParseToResult(JsonDocument jsonDocument);

        public virtual bool IsError
        {
            get
            {
                return false;
            }
        }

        public virtual string Error
        {
            get
            {
                return string.Empty;
            }
        }

        public virtual string Comment
        {
            get
            {
                return string.Empty;
            }
        }
    }

    class JsonNoneResult : JsonDocumentResult
    {
        public JsonNoneResult() : base()
        {

        }

        /// <summary>
        /// Ignores the document entirely, so nothing is read from the reply body.
        /// </summary>
        public override void ParseToResult(JsonDocument jsonDocument)
        {
            // 空のまま
        }
    }

    /// <summary>
    /// Reads the common error and comment keys; a non-empty error string is what marks the reply as
    /// failed.
    /// </summary>
    class JsonGenericResult : JsonDocumentResult
    {
        private string _Error = string.Empty;
        private string _Comment = string.Empty;

        public JsonGenericResult(ApiResult apiResult) : base(apiResult)
        { }

        public JsonGenericResult() : base()
        { }

        public override bool IsError
        {
            get
            {
                // Any non-empty error text counts as an error, even when the HTTP status was OK.
                return _Error.Length > 0;
            }
        }

        public override string Error
        {
            get
            {
                return _Error;
            }
        }

        public override string Comment
        {
            get
            {
                return _Comment;
            }
        }

        public override void ParseToResult(JsonDocument jsonDocument)
        {
            // With a null document both fields keep their empty start values, so IsError stays
            // false.
            if (jsonDocument != null)
            {
                JsonElementHelper helper = new(jsonDocument.RootElement);

                // As out arguments, both fields are overwritten by whatever the helper assigns,
                // even when the key is absent.
                helper.GetPropertyString("error", out this._Error);
                helper.GetPropertyString("comment", out this._Comment);
            }
        }
    }

    /// <summary>
    /// _result starts at -1000, a negative value, so until a result is read the reply counts as an
    /// error.
    /// </summary>
    class GetUrlResult : JsonGenericResult
    {
        private string _url = string.Empty;
        private int _result = -1000;

        public string URL
        {
            get
            {
                return _url;
            }
        }

        public override void ParseToResult(JsonDocument jsonDocument)
        {
            base.ParseToResult(jsonDocument);

            if (jsonDocument != null)
            {
                JsonElementHelper helper = new(jsonDocument.RootElement);

                helper.GetPropertyString("url", out this._url);
                // -1000 is passed as the default, the same as the field's start value.
                helper.GetProperty("result", out this._result, -1000);
            }
        }

        public override bool IsError
        {
            get
            {
                // Fails when the server's result is negative or the error text is non-empty, e.g.
                // result 0 with empty error is success, result -1 is failure.
                return _result < 0 || base.IsError;
            }
        }
    }

    class VersionCheckResult : JsonGenericResult
    {
        public Version Version;

        public VersionCheckResult() : base()
        { }

        public VersionCheckResult(ApiResult apiResult) : base(apiResult)
        { }

        public override string ToString()
        {
            // Interpolation turns a null Version into an empty string, as happens before parsing
            // or when the reply had no version key.
            return $"{Version}";
        }

        /// <summary>
        /// Unlike the other parsers, the version is read before the base error fields, so a bad
        /// version throws before Error and Comment are filled.
        /// </summary>
        public override void ParseToResult(JsonDocument jsonDocument)
        {
            // A missing version key leaves Version at null and raises nothing here.
            if (jsonDocument != null)
            {
                // A part that is not a number throws, and the reply is then reported as failed.
                if (jsonDocument.RootElement.TryGetProperty("version", out JsonElement versionElement))
                {
                    // GetString throws for a non-string JSON kind; text that TryParse rejects
                    // raises ExceptionInvalidJsonParam instead.
                    string version = versionElement.GetString()!;
                    if (!Version.TryParse(version, null, out this.Version))
                        throw new ExceptionInvalidJsonParam();
                }
            }

            base.ParseToResult(jsonDocument);
        }
    }

    /// <summary>
    /// Builds one LauncherFileInfo per entry of the file_info array; a key missing from an entry
    /// leaves that item's default in place.
    /// </summary>
    class GetLauncherInfoResult : JsonGenericResult
    {
        public List<LauncherFileInfo> FileInfos = new();

        public GetLauncherInfoResult() : base()
        { }

        public GetLauncherInfoResult(ApiResult apiResult) : base(apiResult)
        { }

        public override void ParseToResult(JsonDocument jsonDocument)
        {
            base.ParseToResult(jsonDocument);

            if (jsonDocument != null)
            {
                if (jsonDocument.RootElement.TryGetProperty("file_info", out JsonElement fileInfoElement))
                {
                    // EnumerateArray throws InvalidOperationException if file_info is not a JSON
                    // array.
                    foreach (var fileInfo in fileInfoElement.EnumerateArray())
                    {
                        var fileInfoItem = new LauncherFileInfo();

                        if (fileInfo.TryGetProperty("url", out JsonElement urlElement))
                        {
                            fileInfoItem.Url = urlElement.GetString() ?? "";
                        }

                        if (fileInfo.TryGetProperty("file_size", out JsonElement fileSizeElement))
                        {
                            // For a number that isn't a whole value fitting in a long, e.g. 12.5,
                            // this returns false and its out value sets FileSize to 0; a
                            // non-number kind throws instead.
                            fileSizeElement.TryGetInt64(out fileInfoItem.FileSize);
                        }

                        if (fileInfo.TryGetProperty("md5_checksum", out JsonElement md5Element))
                        {
                            fileInfoItem.MD5 = md5Element.GetString() ?? "";
                        }

                        // Each entry is added whether or not its keys were found, so items can
                        // carry empty strings.
                        FileInfos.Add(fileInfoItem);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Holds the reply body as a stream rather than parsed JSON; the parameterless constructor
    /// leaves Stream null.
    /// </summary>
    abstract class DownloadResult : ApiResult
    {
        public System.IO.Stream Stream;

        public DownloadResult()
        {
        }

        /// <summary>
        /// This constructor leaves StatusCode at Unused, so IsSuccess is false until it is set.
        /// </summary>
        public DownloadResult(System.IO.Stream _Stream)
        {
            Stream = _Stream;
        }

        public DownloadResult(ApiResult apiResult, System.IO.Stream _Stream) : base(apiResult)
        {
            Stream = _Stream;
        }
    }

    class DownloadLauncherResult : DownloadResult
    {
        public DownloadLauncherResult() : base()
        { }

        public DownloadLauncherResult(System.IO.Stream _Stream) : base(_Stream)
        { }

        public DownloadLauncherResult(ApiResult apiResult, System.IO.Stream _Stream) : base(apiResult, _Stream)
        { }
    }

    /// <summary>
    /// Unlike the base parser, a null document makes this one throw.
    /// </summary>
    class GetGameVersionResult : JsonGenericResult
    {
        public string Md5 = string.Empty;
        public string Version = string.Empty;
        public DateTime LastestDate;
        public int VersionID;
        public int ReleaseVersion;

        public GetGameVersionResult() : base()
        { }

        public override void ParseToResult(JsonDocument jsonDocument)
        {
            base.ParseToResult(jsonDocument);

            if (jsonDocument != null)
            {
                JsonElementHelper helper = new(jsonDocument.RootElement);

                helper.GetPropertyString("combined_md5_checksum", out this.Md5);
                helper.GetProperty("version_id", out this.VersionID);
                helper.GetPropertyUtc("patched_date", out this.LastestDate);
                helper.GetPropertyString("version_number", out this.Version);
                helper.GetProperty("version_order", out this.ReleaseVersion);
            }
            else
            {
                // The base call above has already run with the null document and left the error
                // fields empty before this throws.
                throw new ExceptionInvalidJsonParam();
            }
        }
    }

    /// <summary>
    /// Both tokens are required: an empty access or refresh token throws ExceptionInvalidJsonParam.
    /// </summary>
    class RefreshTokenResult : JsonGenericResult
    {
        public string AccessToken = string.Empty;
        public string RefreshToken = string.Empty;

        public override void ParseToResult(JsonDocument jsonDocument)
        {
            base.ParseToResult(jsonDocument);

            if (jsonDocument != null)
            {
                JsonElementHelper helper = new(jsonDocument.RootElement);

                helper.GetPropertyString("access_token", out this.AccessToken);
                helper.GetPropertyString("refresh_token", out this.RefreshToken);
            }

            // This check also runs for a null document, where both tokens keep their empty start
            // values, so it throws.
            if (AccessToken == string.Empty || RefreshToken == string.Empty)
            {
                throw new ExceptionInvalidJsonParam();
            }
        }
    }

    /// <summary>
    /// Same token check as RefreshTokenResult, but UserCode is not checked and may stay empty.
    /// </summary>
    class GetTokenResult : JsonGenericResult
    {
        public string AccessToken = string.Empty;
        public string RefreshToken = string.Empty;
        public string UserCode = string.Empty;

        public override void ParseToResult(JsonDocument jsonDocument)
        {
            base.ParseToResult(jsonDocument);

            if (jsonDocument != null)
            {
                JsonElementHelper helper = new(jsonDocument.RootElement);

                helper.GetPropertyString("access_token", out this.AccessToken);
                helper.GetPropertyString("refresh_token", out this.RefreshToken);
                helper.GetPropertyString("user_code", out this.UserCode);
            }

            if (AccessToken == string.Empty || RefreshToken == string.Empty)
            {
                throw new ExceptionInvalidJsonParam();
            }
        }
    }

    /// <summary>
    /// ゲーム更新処理のアップデートリザルト
    /// </summary>
    class GameVersionUpdateResult : JsonGenericResult
    {
        /// <summary>
        /// Starts as IliegalInfo and is reset to it on every parse, so only an update value of 0 or
        /// 1 moves it away.
        /// </summary>
        public UpdateCheckResult UpdateCheckResult = UpdateCheckResult.IliegalInfo;

        public GameVersionUpdateResult() : base()
        { }

        public GameVersionUpdateResult(ApiResult apiResult) : base(apiResult)
        { }

        public override void ParseToResult(JsonDocument jsonDocument)
        {
            // The reset keeps a reused instance from holding a previous answer.
            this.UpdateCheckResult = UpdateCheckResult.IliegalInfo;

            // Base parsing is skipped for a null document, and no exception is thrown in that
            // case.
            if (jsonDocument != null)
            {
                base.ParseToResult(jsonDocument);

                JsonElementHelper helper = new(jsonDocument.RootElement);

                // A key the helper can't read, or any value outside 0 to 2 such as 3, leaves
                // IliegalInfo.
                if (helper.GetProperty("update", out int update))
                {
                    // アップデートなし
                    if (update == 0)
                    {
                        this.UpdateCheckResult = UpdateCheckResult.NoUpdate;
                    }
                    // インストールすべきアップデートあり
                    else if (update == 1)
                    {
                        this.UpdateCheckResult = UpdateCheckResult.HasUpdate;
                    }
                    // ゲームデータのアンインストールが必要と思われる
                    else if (update == 2)
                    {
                        this.UpdateCheckResult = UpdateCheckResult.IliegalInfo;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Parses the full file list plus a delta of updated, added and removed files; parseResult
    /// gathers every check with &amp;=, and any failure throws ExceptionInvalidJsonParam with
    /// GameData left as it was.
    /// </summary>
    class GameFileInfoResult : JsonGenericResult
    {
        public GameDataFileInfo GameData = new();
        public string InstallDirName = string.Empty;
        public string FileInfoBin = string.Empty;

        public GameFileInfoResult() : base()
        { }

        public GameFileInfoResult(ApiResult apiResult) : base(apiResult)
        { }

        public override void ParseToResult(JsonDocument jsonDocument)
        {
            // Starts true, so a null document skips every check and returns without throwing, with
            // the base error fields still empty.
            bool parseResult = true;

            if (jsonDocument != null)
            {
                base.ParseToResult(jsonDocument);

                // Built in a local so GameData is only replaced once every check has passed.
                GameDataFileInfo gameData = new();
                JsonElementHelper helper = new(jsonDocument.RootElement);

                parseResult &= helper.GetPropertyString("base_url", out gameData.BaseUrl);
                // Unlike base_url, these two are written straight to the fields, so they change
                // even when the parse later throws.
                parseResult &= helper.GetPropertyString("install_forlder_name", out this.InstallDirName);
                parseResult &= helper.GetPropertyString("file_possessed", out this.FileInfoBin);

                List<GameDataOneFileInfo> fileInfos = new();
                List<GameDataOneFileInfo> additional = new();
                List<GameDataOneDiffFileInfo> update = new();
                List<GameDataOneRemoveFileInfo> remove = new();

                if (helper.TryGetElement("file_data", out JsonElement fileDataElement))
                {
                    foreach (var fileData in fileDataElement.EnumerateArray())
                    {
                        var fileInfo = new GameDataOneFileInfo();
                        JsonElementHelper oneHelper = new(fileData);

                        // An entry passes only when id, size, path and md5 are read and the path
                        // and md5 are non-empty with a size above zero, e.g. a zero-byte file
                        // fails the whole parse.
                        parseResult &= oneHelper.GetProperty("id", out fileInfo.ID);
                        parseResult &= oneHelper.GetProperty("file_size", out fileInfo.FileSize);
                        parseResult &= oneHelper.GetPropertyString("dest_path", out fileInfo.Dest);
                        parseResult &= oneHelper.GetPropertyString("md5", out fileInfo.MD5);

                        // Trailing CR and LF are stripped before the length check, so an md5 made
                        // only of line breaks counts as empty and fails.
                        fileInfo.MD5 = fileInfo.MD5.TrimEnd('\r', '\n');

                        parseResult &= fileInfo.Dest.Length > 0;
                        parseResult &= fileInfo.MD5.Length > 0;
                        parseResult &= fileInfo.FileSize > 0;

                        // The loop stops at the first failing entry; the delta sections still
                        // start, but each breaks after its first item because parseResult stays
                        // false.
                        if (!parseResult)
                            break;

                        fileInfos.Add(fileInfo);
                    }
                }

                // Delta entries refer back to file_data by id, so file_data has to be parsed
                // first.
                if (helper.TryGetElement("file_delta", out JsonElement fileDeltaElement))
                {
                    JsonElementHelper deltaHelper = new(fileDeltaElement);

                    if (deltaHelper.TryGetElement("update", out JsonElement updateElement))
                    {
                        foreach (var updateFile in updateElement.EnumerateArray())
                        {
                            JsonElementHelper updateHelper = new(updateFile);
                            ulong ID;

                            parseResult &= updateHelper.GetProperty("id", out ID);

                            // An id not found in file_data fails the parse, e.g. update id 7 when
                            // file_data holds only ids 1 to 5; with duplicate ids, Find returns
                            // the first match.
                            var orgFileInfo = fileInfos.Find(x => x.ID == ID);
                            if (orgFileInfo == null)
                            {
                                parseResult = false;
                                break;
                            }

                            var diffFileInfo = new GameDataOneDiffFileInfo(orgFileInfo);

                            parseResult &= updateHelper.GetProperty("diff_vid", out diffFileInfo.DiffVID);
                            parseResult &= updateHelper.GetProperty("diff_file_size", out diffFileInfo.DiffFileSize);
                            parseResult &= updateHelper.GetProperty("previous_file_size", out diffFileInfo.PreviousFileSize);
                            parseResult &= updateHelper.GetPropertyString("diff_md5", out diffFileInfo.DiffMD5);
                            parseResult &= updateHelper.GetPropertyString("previous_md5", out diffFileInfo.PreviousMD5);

                            diffFileInfo.DiffMD5 = diffFileInfo.DiffMD5.TrimEnd('\r', '\n');
                            diffFileInfo.PreviousMD5 = diffFileInfo.PreviousMD5.TrimEnd('\r', '\n');

                            // A diff needs a non-zero diff_vid, both sizes above zero and both
                            // checksums non-empty after trimming.
                            parseResult &= diffFileInfo.DiffVID != 0;
                            parseResult &= diffFileInfo.DiffFileSize > 0;
                            parseResult &= diffFileInfo.PreviousFileSize > 0;
                            parseResult &= diffFileInfo.DiffMD5.Length > 0;
                            parseResult &= diffFileInfo.PreviousMD5.Length > 0;

                            if (!parseResult)
                                break;

                            update.Add(diffFileInfo);
                        }
                    }

                    if (deltaHelper.TryGetElement("addition", out JsonElement addElement))
                    {
                        foreach (var addFile in addElement.EnumerateArray())
                        {
                            JsonElementHelper addHelper = new(addFile);
                            ulong ID;

                            parseResult &= addHelper.GetProperty("id", out ID);

                            // Addition entries carry only an id, and each must match an entry in
                            // file_data.
                            var orgFileInfo = fileInfos.Find(x => x.ID == ID);
                            parseResult &= orgFileInfo != null;

                            if (!parseResult)
                                break;

                            // Reached only when orgFileInfo was found, since a null sets
                            // parseResult false and breaks above.
                            additional.Add(orgFileInfo!);
                        }
                    }

                    if (deltaHelper.TryGetElement("remove", out JsonElement removeElement))
                    {
                        foreach (var removeFile in removeElement.EnumerateArray())
                        {
                            var removeInfo = new GameDataOneRemoveFileInfo();
                            JsonElementHelper removeHelper = new(removeFile);

                            // A removal needs only a non-empty file_name and isn't checked against
                            // file_data.
                            parseResult &= removeHelper.GetPropertyString("file_name", out removeInfo.Path);

                            parseResult &= removeInfo.Path.Length > 0;

                            if (!parseResult)
                                break;

                            remove.Add(removeInfo);
                        }
                    }
                }

                // The lists become arrays only when every check passed.
                if (parseResult)
                {
                    gameData.fileInfos = fileInfos.ToArray();
                    gameData.additional = additional.ToArray();
                    gameData.update = update.ToArray();
                    gameData.remove = remove.ToArray();
                }

                if (parseResult)
                {
                    this.GameData = gameData;
                }
            }

            // Reached with false only from the checks above; a null document keeps parseResult
            // true.
            if (!parseResult)
            {
                throw new ExceptionInvalidJsonParam();
            }
        }
    }

    /// <summary>
    /// Both the server public key and the client private key are required; either one empty, or a
    /// null document, throws.
    /// </summary>
    class AuthRsaKeyResult : JsonGenericResult
    {
        public string PublicKey = string.Empty;
        public string PrivateKey = string.Empty;

        public override void ParseToResult(JsonDocument jsonDocument)
        {
            base.ParseToResult(jsonDocument);

            if (jsonDocument != null)
            {
                JsonElementHelper helper = new(jsonDocument.RootElement);

                helper.GetPropertyString("server_public_key", out this.PublicKey);
                helper.GetPropertyString("client_private_key", out this.PrivateKey);
            }

            if (PublicKey == string.Empty || PrivateKey == string.Empty)
            {
                throw new ExceptionInvalidJsonParam();
            }
        }
    }

    /// <summary>
    /// 本体 exe の定義を取得するリザルト
    /// </summary>
    class AppSettingResult : JsonGenericResult
    {
        public string LaunchFile = string.Empty;
        public string Title = string.Empty;
        public DateTime NewerstDate = DateTime.MinValue;
        /// <summary>
        /// Defaults to 30 seconds and is put back to 30 whenever timeout_sec can't be read.
        /// </summary>
        public int TimeoutSec = 30;

        public override void ParseToResult(JsonDocument jsonDocument)
        {
            base.ParseToResult(jsonDocument);

            if (jsonDocument != null)
            {
                JsonElementHelper helper = new(jsonDocument.RootElement);

                // Title and Launch are read with capitalized keys, unlike the snake_case keys
                // elsewhere.
                helper.GetPropertyString("Title", out this.Title);
                helper.GetPropertyString("Launch", out this.LaunchFile);
                helper.GetPropertyUtc("patched_date", out this.NewerstDate);

                // Needed because the out argument overwrites TimeoutSec even when the helper
                // returns false.
                if (!helper.GetProperty("timeout_sec", out this.TimeoutSec))
                {
                    TimeoutSec = 30;
                }
            }

            // Only the title and launch file are required; a missing timeout or date does not
            // throw.
            if (LaunchFile == string.Empty || Title == string.Empty)
            {
                throw new ExceptionInvalidJsonParam();
            }
        }
    }

    /// <summary>
    /// Thrown by the parsers when a reply lacks required values or fails a check; it carries no
    /// custom message.
    /// </summary>
    class ExceptionInvalidJsonParam : System.Exception
    {
        
    }
}
