/*
 * Runs one update package end to end. Download fetches the URL into a temp file whose extension
 * comes from the URL. VerifyAuthCode checks that file's Authenticode signature against a subject
 * through a native library. Install runs the file silently through msiexec or as a setup
 * executable, and DeleteFile removes it. downloadedPath is the state these calls share, so
 * Download has to run first; until it is set, Install returns without doing anything and
 * DeleteFile skips deletion.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Windows;

namespace UpdateExec
{
    class UpdateProcess
    {
        [DllImport("AuthFile.dll", CharSet = CharSet.Unicode, SetLastError = false)]
        private static extern bool AF_VerifyAuthenticode(string filePath, string subject);

        private string name;
        private string url;
        private string downloadedPath;
        private bool canCancel;
        private Window owner;
        private string msiOption;

        /// <summary>
        /// msiOption is appended to the installer command line; canCancel and name are only stored
        /// and exposed.
        /// </summary>
        internal UpdateProcess(Window owner, string name, string url, bool canCancel, string msiOption)
        {
            this.owner = owner;
            this.url = url;
            this.canCancel = canCancel;
            this.name = name;
            this.msiOption = msiOption;
        }
        internal bool CanCancel { get { return canCancel; } }
        internal string Name { get { return name; } }

        /// <summary>
        /// The handler returns false to stop the download.
        /// </summary>
        public delegate bool ProgressHandler(long pos, long total);

        public event ProgressHandler ProgressEvent;

        private bool canceled;
        /// <summary>
        /// Settable from inside the assembly as well; Install sets it when the installer reports a
        /// cancel.
        /// </summary>
        public bool Canceled
        {
            get
            {
                return canceled;
            }
            internal set
            {
                canceled = value;
            }
        }

        public void Download()
        {
            SNLogDotNet.SNLog.WriteLog("START Download");

            string path = CreateTempFilePath();
            SNLogDotNet.SNLog.WriteLog("filePath : {0}", path);

            // ダウンロード元のファイルサイズ取得
            HttpService.HttpAccess http = new HttpService.HttpAccess(owner);
            var response = http.HttpGetRequest(url, null, "", null, true);
            var contentLength = response.ContentLength;

            // ダウンロード
            using (var stream = new FileStream(path, FileMode.Create))
            using (var response_stream = response.GetResponseStream())
            {
                // Reads in 1024-byte chunks until a read returns zero; the final zero-length write
                // does nothing.
                byte[] readBuffer = new byte[1024];
                int readLength = 0;
                int suspendTime = Environment.TickCount - 101;
                long total = 0;
                do
                {
                    readLength = response_stream.Read(readBuffer, 0, readBuffer.Length);
                    stream.Write(readBuffer, 0, readLength);

                    total += readLength;

                    int now = Environment.TickCount;
                    // suspendTime starts 101 ms back, so the first chunk reports at once; the
                    // subtraction stays correct when TickCount wraps or is negative.
                    if (now - suspendTime > 100)
                    {
                        // Progress is reported at most about once every 100 ms, so the last chunks
                        // may finish without a report.
                        suspendTime = now;

                        if (ProgressEvent != null)
                        {
                            // A false return stops reading; the partial file is kept and is still
                            // recorded as downloadedPath below.
                            if (!ProgressEvent(total, contentLength))
                            {
                                // キャンセル
                                break;
                            }
                        }
                    }
                }
                while (readLength != 0);
            }

            // Set only after both streams are closed, so later calls always see a closed file.
            downloadedPath = path;

            SNLogDotNet.SNLog.WriteLog("END Download : {0}", downloadedPath);
        }

        /// <summary>
        /// GetTempFileName creates a unique empty .tmp file. It is deleted and its name is reused
        /// with the URL's extension: for example, tmp1A2B.tmp with a URL ending in .msi gives
        /// tmp1A2B.msi. Install chooses how to run the file by that extension.
        /// </summary>
        private string CreateTempFilePath()
        {
            string path;
            string extension = Path.GetExtension(url);
            string temp = Path.GetTempFileName();
            File.Delete(temp);
            path = Path.ChangeExtension(temp, extension);
            return path;
        }
        public bool VerifyAuthCode(string subject)
        {
            SNLogDotNet.SNLog.WriteLog("START AF_VerifyAuthenticode({0}, {1})", downloadedPath, subject);

            // The result is returned as is; this class does not act on a failed verification.
            bool returnValue = AF_VerifyAuthenticode(downloadedPath, subject);

            SNLogDotNet.SNLog.WriteLog("END AF_VerifyAuthenticode : {0}", returnValue);
            return returnValue;
        }

        public void Install()
        {
            if (string.IsNullOrEmpty(downloadedPath))
            {
                // メソッド抜ける
                return;
            }

            SNLogDotNet.SNLog.WriteLog("START Install : {0}", downloadedPath);

            System.Diagnostics.Process syscmd = null;
            // /qn runs msiexec with no user interface.
            string option = "/qn";

            // MSIログ出力
            if (SNLogDotNet.SNLog.IsLogMode())
            {
                // In log mode, a verbose msiexec log goes to an SNLog folder under the user's
                // documents, named by the current time to the second.
                string logFilePath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                logFilePath = Path.Combine(logFilePath, string.Format("SNLog\\msi{0}.log", DateTime.Now.ToString("yyyyMMddHHmmss")));
                option += string.Format(" /l*v \"{0}\"", logFilePath);
                SNLogDotNet.SNLog.WriteLog("Write msi Log : {0}", logFilePath);
            }

            if (!string.IsNullOrEmpty(msiOption))
            {
                // Extra options follow the built-in ones; for example, msiOption "A=1" without log
                // mode gives "/qn A=1".
                option = string.Format("{0} {1}", option, msiOption);

            }
            SNLogDotNet.SNLog.WriteLog("msiOption : {0}", option);

            // The extension is compared in upper case, so .msi and .MSI both match. .MSI installs
            // with /i, .MSP applies a patch with /p, and any other extension throws
            // FileFormatException.
            switch (Path.GetExtension(downloadedPath).ToUpper())
            {
                case ".MSI":
                    syscmd = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("msiexec.exe", string.Format("/i \"{0}\" {1}", downloadedPath, option)));
                    break;
                case ".MSP":
                    syscmd = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("msiexec.exe", string.Format("/p \"{0}\" {1}", downloadedPath, option)));
                    break;
                case ".EXE":
                    // An executable gets /s and receives the msiexec options through /v. Each
                    // quote inside the options is written as \" so the options stay one quoted /v
                    // argument.
                    syscmd = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(downloadedPath, string.Format("/s /v\"{0}\"", option.Replace("\"", "\\\""))));
                    break;
                default:
                    throw new FileFormatException();
            }
            if (syscmd != null)
            {
                try
                {
                    // Blocks until the installer exits. Exit code 1602 marks the run as canceled,
                    // and any code other than those listed raises a Win32Exception carrying that
                    // code. The process handle is released in either case.
                    syscmd.WaitForExit();
                    SNLogDotNet.SNLog.WriteLog("msiexec exit code : {0}", syscmd.ExitCode);
                    switch (syscmd.ExitCode)
                    {
                        case 1602:  // キャンセル
                            this.Canceled = true;
                            break;
                        default:
                            throw new Win32Exception(syscmd.ExitCode);
                        case 0:
                        case 1641:  // 正常：再起動が開始されました
                        case 3010:  // 正常：再起動が必要です
                            break;
                    }
                }
                finally
                {
                    syscmd.Close();
                }
            }
        }
        /// <summary>
        /// Does nothing before Download has run.
        /// </summary>
        internal void DeleteFile()
        {
            if (!string.IsNullOrEmpty(downloadedPath))
            {
                File.Delete(downloadedPath);
            }
        }
    }

}
