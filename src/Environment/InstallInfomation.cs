/*
 * Holds one installed game's ID, version, install date, directory and launch flag, and can
 * estimate an install date from the newest file write time under the install directory. The
 * estimate walks the whole directory tree each time it is read.
 */
namespace AllaTor.Environment;

public class InstallInfomation
{
    public string GameID = string.Empty;
    public string Version = string.Empty;

    /// <summary>
    /// Tick zero in UTC acts as the unset value.
    /// </summary>
    public DateTime InstallDate = new(0, DateTimeKind.Utc);

    public string InstallDirectory = string.Empty;
    public bool IsExistDirectory { get { return Directory.Exists(InstallDirectory); } }

    public string FileInfo = string.Empty;

    public bool BootFromLauncher = false;

    /// <summary>
    /// ファイル更新日時を使用して推測値を返す
    /// </summary>
    public DateTime StrictInstallDateOnFiles
    {
        get
        {
            // Without the directory, the stored InstallDate is returned unchanged.
            if (!IsExistDirectory) return InstallDate;

            // Recursively keeps the latest time across all subdirectories and files; a tree with
            // no files yields tick zero.
            DateTime checkLastestUpdateTime(string directory)
            {
                DateTime chk = new DateTime(0, DateTimeKind.Utc);
                foreach (var dir in Directory.EnumerateDirectories(directory)) 
                {
                    DateTime lst_dir = checkLastestUpdateTime(dir);
                    chk = chk < lst_dir ? lst_dir : chk;
                }
                foreach (var file in Directory.EnumerateFiles(directory))
                {
                    // Converted to UTC so it compares consistently with the UTC starting value.
                    var fileTime = (new FileInfo(file)).LastWriteTime.ToUniversalTime();
                    chk = chk < fileTime ? fileTime : chk;
                }
                return chk;
            }
            return checkLastestUpdateTime(InstallDirectory);
        }
            
    }


}
