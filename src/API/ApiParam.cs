/*
 * Builds the form-encoded bodies that the API calls post, plus a four-part version value. Each
 * parameter class gives its text through ParamRawString, and a subclass extends it by appending
 * "&key=value" to its base class's string, so GameIdTokenParam gives "code=<access
 * token>&game_id=<id>". The token is read from Global.AccessToken each time the string is built,
 * so content created after a token refresh carries the new token. GetParameterContent wraps the
 * string as UTF-8 form content, except in the base class, which returns the shared empty content.
 */
using NisWO.WinAPI;
using System.Diagnostics.CodeAnalysis;
using System.Text;

namespace AllaTor.API
{


    /// <summary>API対応のバージョン表記</summary>
    struct Version : IParsable<Version>
    {
        /// <summary>
        /// A part that is missing from the parsed text stays 0.
        /// </summary>
        public int Major;
        public int Minor;
        public int Revision;
        public int Build;
        public override string ToString()
        {
            return $"{Major}.{Minor}.{Revision}.{Build}";
        }

        /// <summary>
        /// Returns whatever TryParse filled in, even when it reported failure. int.TryParse leaves
        /// a part it cannot read at 0, so "1.x.3" gives 1.0.3.0.
        /// </summary>
        public static Version Parse(string s, IFormatProvider? provider)
        {
            var tryVer = new Version();
            TryParse(s, provider, out tryVer);
            return tryVer;
        }

        public static bool TryParse([NotNullWhen(true)] string? s, IFormatProvider? provider, [MaybeNullWhen(false)] out Version result)
        {
            result = new Version();
            var numbers = (s ?? "0").Split('.');
            bool parsed = true;

            if (numbers.Length > 0)
                parsed &= int.TryParse(numbers[0], out result.Major);
            if (numbers.Length > 1)
                parsed &= int.TryParse(numbers[1], out result.Minor);
            if (numbers.Length > 2)
                parsed &= int.TryParse(numbers[2], out result.Revision);
            if (numbers.Length > 3)
                parsed &= int.TryParse(numbers[3], out result.Build);

            // False when a part is not a number, such as an empty string.
            return parsed;
        }
    }

    /// <summary>APIに送るパラメーター</summary>
    internal abstract class ApiParam
    {
        /// <summary>送信するパラメーター文字列</summary>
        public abstract string ParamRawString { get; }

        /// <summary>
        /// One shared instance: the base GetParameterContent returns it, and it is also the posted
        /// body of launcher file downloads.
        /// </summary>
        public static StringContent EmptyContent = new StringContent("", Encoding.UTF8, "text/plain");

        /// <summary>
        /// Only overrides send ParamRawString; the base ignores it.
        /// </summary>
        public virtual HttpContent GetParameterContent()
        {
            return EmptyContent;
        }

    }

    internal abstract class ApiParamNoToken : ApiParam
    {
        public override HttpContent GetParameterContent()
        {
            return new StringContent(ParamRawString, Encoding.UTF8, "application/x-www-form-urlencoded");
        }
    }
    internal abstract class ApiParamToken : ApiParam
    {

        /// <summary>
        /// Read on each access rather than captured, so a string built after RefreshToken has
        /// stored a new token uses the new value.
        /// </summary>
        public string Token { get => Global.AccessToken; }

        public override HttpContent GetParameterContent()
        {
            return new StringContent(ParamRawString, Encoding.UTF8, "application/x-www-form-urlencoded");
        }
    }

    internal class NoneParam : ApiParamNoToken
    {
        public override string ParamRawString => "";
    }


    /// <summary>最新のランチャー情報</summary>
    internal class GetLauncherFileParam : ApiParamNoToken
    {
        public Version Version;
        public override string ParamRawString => $"version_number={Version.Major}.{Version.Minor}.{Version.Revision}";
    }

    /// <summary>認証コードからトークンを取得する</summary>
    internal class GetTokenParam : ApiParamNoToken
    {
        /// <summary>
        /// Uri.EscapeDataString percent-encodes characters such as '&amp;' and '=', so a value
        /// cannot split into extra form fields.
        /// </summary>
        public override string ParamRawString => $"auth_code=" + Uri.EscapeDataString(AuthCode);
        public string AuthCode = "";
    }

    /// <summary>リフレッシュトークンによる再認証</summary>
    internal class RefreshTokenParam : ApiParamNoToken
    {
        /// <summary>
        /// Uses the refresh token stored by the last successful refresh or token fetch.
        /// </summary>
        public override string ParamRawString => $"refresh_token=" + Uri.EscapeDataString(Global.RefreshToken);
    }

    internal class GameIdParam : ApiParamNoToken
    {
        public string GameId = "";
        public GameIdParam() { }
        public GameIdParam(string _GameId) { GameId = _GameId; }
        public override string ParamRawString => $"game_id=" + Uri.EscapeDataString(GameId);
    }

    internal class DlcIdParam : GameIdParam
    {
        public string DlcId = "";
        public DlcIdParam() { }
        public DlcIdParam(string _GameId, string _DlcId) : base(_GameId) { DlcId = _DlcId; }
        /// <summary>
        /// Example: new DlcIdParam("g1", "d2") gives "game_id=g1&amp;dlc_id=d2".
        /// </summary>
        public override string ParamRawString => base.ParamRawString + $"&dlc_id=" + Uri.EscapeDataString(DlcId);
    }


    internal class GameAuthFailedParam : GameIdTokenParam
    {
        public GameAuthFailedParam() { }
        string _info = string.Empty;
        /// <summary>
        /// The info text can be set only through this constructor; the parameterless one sends an
        /// empty info value.
        /// </summary>
        public GameAuthFailedParam(string gameId, string info) : base(gameId) { _info = info; }
        public override string ParamRawString => base.ParamRawString + $"&info=" + Uri.EscapeDataString(_info);

    }

    internal class CrashReportParam : GameIdTokenParam
    {
        public CrashReportParam() { }
        public CrashReportParam(string gameId) : base(gameId) { }

        public string ModuleName = string.Empty;
        public ulong IP;
        public int ExceptionCode;
        public string Data = String.Empty;
        public string Message = string.Empty;

        public string Hash = string.Empty;
        public string GameVersion = string.Empty;
        public int Flags;

        /// <summary>
        /// IP is written as a decimal number, and ExceptionCode and Flags as integers.
        /// </summary>
        public override string ParamRawString => $"{base.ParamRawString}&address={IP}&module={Uri.EscapeDataString(ModuleName)}&ex_code={ExceptionCode}&flags={Flags}&data={Uri.EscapeDataString(Data)}&message={Uri.EscapeDataString(Message)}&exe_hash={Hash}&display_version={GameVersion}";
    }


    /// <summary>アクセストークンのみ</summary>
    internal class TokenCodeParam : ApiParamToken
    {
        public TokenCodeParam() : base() { }
        /// <summary>
        /// The access token goes in the form field named code.
        /// </summary>
        public override string ParamRawString => $"code=" + Uri.EscapeDataString(Token);
    }

    /// <summary>ゲームごとのtoken </summary>
    internal class GameIdTokenParam : TokenCodeParam
    {
        public string GameId = "";
        public GameIdTokenParam() : base() { }
        public GameIdTokenParam(string _GameId) : base() { GameId = _GameId; }
        public override string ParamRawString => base.ParamRawString + $"&game_id=" + Uri.EscapeDataString(GameId);
    }



    internal class GameIdTokenMachineIDParam : GameIdTokenParam
    {
        /// <summary>
        /// The machine value is fetched again each time the string is built.
        /// </summary>
        public override string ParamRawString => base.ParamRawString + $"&machine_sid=" + Uri.EscapeDataString(SID.GetMachineSid());
    }


    internal class GamePlayTimeParam : GameIdTokenParam
    {
        public ulong AddTimeMs;
        /// <summary>
        /// Example: an AddTimeMs of 90000 appends "&amp;time=90000".
        /// </summary>
        public override string ParamRawString => $"{base.ParamRawString}&time={AddTimeMs}";
    }
    internal class DownloadStatusParam : GameIdTokenParam
    {
        public DownloadProgressState State = DownloadProgressState.Complete;
        /// <summary>
        /// The enum is sent as its integer value; a new instance reports Complete unless State is
        /// set.
        /// </summary>
        public override string ParamRawString => $"{base.ParamRawString}&process_code={(int)State}";

    }



    /// <summary>更新が必要かをサーバに聞く</summary>
    internal class GameVersionUpdateCheckParam : GameIdTokenParam
    {
        /// <summary>
        /// When null, the field is left out entirely; an empty string still sends "file_possessed="
        /// with no value.
        /// </summary>
        public string? FileInfoBin;

        public override string ParamRawString
        {
            get
            {
                var p = base.ParamRawString;
                if (FileInfoBin != null)
                    p += $"&file_possessed=" + Uri.EscapeDataString(FileInfoBin ?? "");
                return p;
            }
        }
    }
}
