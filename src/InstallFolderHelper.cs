/*
 * Picks a default folder for a new install. It looks through update query results for installed,
 * non-integrated contents packages and takes the install folder of the one with the newest Windows
 * Installer install date. It then proposes a "超字幕" folder beside that folder. GetInstallDate reads
 * the date through MsiGetProductInfo, and GetEmptyFolderPath turns a proposed path into one that
 * is missing or empty by appending a counter. GetSystemDriveDefaultInstallPath makes the same kind
 * of proposal under Program Files, and AreSameDrivePath checks whether paths share one root.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using UpdateLib;

namespace UpdateExec
{
    public static class InstallFolderHelper
    {
        [System.Runtime.InteropServices.DllImport("msi.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern int MsiGetProductInfo(string product, string property, [System.Runtime.InteropServices.Out] System.Text.StringBuilder valueBuf, ref int len);

        /// <summary>
        /// Returns null when no entry qualifies. Entries are skipped if they are not contents
        /// packages, are integrated versions, or have an install date that cannot be read. The
        /// newest date wins, and a later entry with an equal date does not replace an earlier one.
        /// </summary>
        public static string GetDefaultInstallPath(UpdateLib.QueryUpdateResult[] queryResults)
        {
            // 現在インストールされているバージョンのインストールパスからデフォルト値を取得
            string path = null;
            DateTime? lastInstallDate = null;
            foreach (QueryUpdateResult result in queryResults)
            {
                // パッケージタイプがコンテンツかつインストール済みなら、インストールパスからデフォルトパスを取得して終了
                if (result.Param.PackageType == UpdateParam.PackageTypeName.Contents)
                {
                    ContentsUpdateParam contents = result.Param as ContentsUpdateParam;
                    if (contents != null && !contents.IntegratedVersion)
                    {
                        DateTime installDate;
                        try
                        {
                            installDate = GetInstallDate(contents.ContentsID);
                        }
                        catch (Exception)
                        {
                            continue;
                        }
                        if (!lastInstallDate.HasValue || lastInstallDate < installDate)
                        {
                            lastInstallDate = installDate;
                            path = result.Param.InstallFolder;
                        }
                    }
                }
            }
            if (string.IsNullOrEmpty(path)) { return null; }
            // Pathにバックスラッシュで終わるパス名を渡すとエラー例外が発生する。
            path = path.TrimEnd(new char[] { '\\' });
            // The proposal is a sibling of the installed folder: "C:\A\B\" is trimmed to "C:\A\B",
            // its parent is "C:\A", and the result before the free-folder search is "C:\A\超字幕".
            string prevDir = Path.GetDirectoryName(path);
            string newDir = Path.Combine(prevDir, "超字幕");
            return GetEmptyFolderPath(newDir);
        }

        /// <summary>
        /// The product code is passed as the product. A nonzero return becomes a Win32Exception,
        /// and a value that is not exactly eight characters becomes a FormatException, so the
        /// caller can skip that product. The characters are read as four digits of year, two of
        /// month and two of day; int.Parse or the DateTime constructor throw on anything else.
        /// </summary>
        private static DateTime GetInstallDate(string installerProductCode)
        {
            // Ten characters leave room for the eight-character value and its terminator.
            int bufSize = 10;
            StringBuilder dateBuf = new StringBuilder(bufSize);
            int result = MsiGetProductInfo(installerProductCode, "InstallDate", dateBuf, ref bufSize);
            if (result != 0)
            {
                throw new Win32Exception(result);
            }
            if (dateBuf.Length != 8)
            {
                throw new FormatException();
            }
            string date = dateBuf.ToString();
            DateTime returnValue = new DateTime(int.Parse(date.Substring(0, 4)), int.Parse(date.Substring(4, 2)), int.Parse(date.Substring(6, 2)));
            return returnValue;
        }

        // 全て同じドライブのパスか判定
        public static bool AreSameDrivePath(IEnumerable<string> paths)
        {
            // The first path with a nonempty root sets the reference, and each later root must
            // match it ignoring case. An empty sequence or a single path returns true.
            string curDrivePath = null;
            foreach (string path in paths)
            {
                if (string.IsNullOrEmpty(curDrivePath))
                {
                    curDrivePath = Path.GetPathRoot(path);
                    continue;
                }

                if (!curDrivePath.Equals(Path.GetPathRoot(path),
                        StringComparison.InvariantCultureIgnoreCase))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// A folder counts as empty only when it has no files and no subdirectories at its top
        /// level.
        /// </summary>
        private static bool IsEmptyFolder(string folderPath)
        {
            if (Directory.GetFiles(folderPath).Count() > 0 ||
                    Directory.GetDirectories(folderPath).Count() > 0)
            {
                return false;
            }
            return true;
        }

        // 空き
        private static string GetEmptyFolderPath(string orgPath)
        {
            // Returns the path unchanged if it does not exist or is empty. Otherwise it tries the
            // path with 1 to 999 appended, so an occupied "C:\A\超字幕" yields "C:\A\超字幕1", then
            // "C:\A\超字幕2", and so on. Null means all 999 candidates were occupied.
            if (!Directory.Exists(orgPath) || IsEmptyFolder(orgPath))
            {
                return orgPath;
            }

            // Pathにバックスラッシュで終わるパス名を渡すとエラー例外が発生する。
            orgPath = orgPath.TrimEnd(new char[] { '\\' });

            for (int loop = 1; loop < 1000; loop++)
            {
                string workingPath = orgPath + loop.ToString();

                if (!Directory.Exists(workingPath) || IsEmptyFolder(workingPath))
                {
                    return workingPath;
                }
            }
            return null;
        }

        /// <summary>
        /// Runs the same free-folder search, but starts from a fixed two-level folder under Program
        /// Files instead of an existing install.
        /// </summary>
        public static string GetSystemDriveDefaultInstallPath()
        {
            string folder = Path.Combine(System.Environment.GetFolderPath(
                Environment.SpecialFolder.ProgramFiles), "MELTEVAN");
            string newFolder = Path.Combine(folder, "超字幕");
            return GetEmptyFolderPath(newFolder);
        }
    }
}
