/*
 * Plain data holders for file manifests. It has per-file entries, their diff and removal variants,
 * and a GameDataFileInfo that groups them into arrays and builds each file's download URL.
 */
namespace AllaTor.API
{
    class LauncherFileInfo
    {
        public long FileSize = 0;
        public string Url = "";
        public string MD5 = "";
    }

    class GameDataOneFileInfo
    {
        public UInt64 ID = 0;
        public UInt64 DiffVID = 0;
        public Int64 FileSize = 0;
        public string Dest = "";
        public string MD5 = "";

        /// <summary>
        /// Copies all five fields, so a diff entry can start from an existing entry.
        /// </summary>
        internal GameDataOneFileInfo(GameDataOneFileInfo other) { 
            ID = other.ID;
            DiffVID = other.DiffVID;
            FileSize = other.FileSize;
            Dest = other.Dest;
            MD5 = other.MD5;
        }

        internal GameDataOneFileInfo() { 
        }
    }

    class GameDataOneDiffFileInfo : GameDataOneFileInfo
    {
        public Int64 DiffFileSize = 0;
        public Int64 PreviousFileSize = 0;
        public string DiffMD5 = "";
        public string PreviousMD5 = "";
        /// <summary>
        /// Takes the five base fields from the other entry. The diff sizes and hashes stay empty or
        /// zero until they are set.
        /// </summary>
        internal GameDataOneDiffFileInfo(GameDataOneFileInfo other) : base(other)
        {
        }
    }

    class GameDataOneRemoveFileInfo
    {
        public string Path = "";
    }
    class GameDataFileInfo
    {
        /// <summary>
        /// Adds nothing between BaseUrl and DiffVID, so BaseUrl must end with its own separator.
        /// With DiffVID 3 and ID 42 the result is BaseUrl followed by 3/42.
        /// </summary>
        public string GetFullUrl(GameDataOneFileInfo file)
        {
            return $"{BaseUrl}{file.DiffVID}/{file.ID}";
        }

        public string BaseUrl = "";
        public GameDataOneFileInfo[] fileInfos = Array.Empty<GameDataOneFileInfo>();
        public GameDataOneDiffFileInfo[] update = Array.Empty<GameDataOneDiffFileInfo>();
        public GameDataOneFileInfo[] additional = Array.Empty<GameDataOneFileInfo>();
        public GameDataOneRemoveFileInfo[] remove = Array.Empty<GameDataOneRemoveFileInfo>();
    }
}
