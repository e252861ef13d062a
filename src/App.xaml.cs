/*
 * Runs an update program's startup and exit. At startup it refuses a second running instance
 * through a named mutex and stops when the temp drive is short of space. It then reads update info
 * from a URL in constant data and shows a dialog built from the install folders it collects, going
 * on only if that dialog returns true. A progress window's view model then drives the update and
 * can ask for an install folder; that dialog's close is vetoed until the path validates. On exit
 * the mutex is released and a post-update executable found through the registry is started with
 * this program's folder.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Diagnostics;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Shapes;
using SnMessageBox;
using UpdateLib;

namespace UpdateExec
{
    /// <summary>
    /// App.xaml の相互作用ロジック
    /// </summary>
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// TempフォルダのあるドライブのMIN_DISK_FREE_SPACE_MBの閾値MB
        /// </summary>
        private const long MIN_DISK_FREE_SPACE_MB = 500;

        /// <summary>
        /// 拡張メッセージボックス
        /// </summary>
        public SnMessageBox.MessageBox MessageBox;

        /// <summary>
        /// アプリケーションを処理するためのMutex
        /// </summary>
        private System.Threading.Mutex mutex;

        /// <summary>
        /// SystemTemp領域のあるドライブの空き容量を返す。
        /// </summary>
        /// <param name="driveLetter"></param>
        /// <returns></returns>
        static long GetTempDiskSpace(out char driveLetter)
        {
            // GetPathRoot of the temp path gives a root such as C:\, and its first character names
            // the drive for DriveInfo; any exception from here is swallowed by the caller.
            string drv = System.IO.Path.GetPathRoot(System.IO.Path.GetTempPath());
            driveLetter = drv[0];
            var di = new System.IO.DriveInfo(driveLetter.ToString());
            return di.AvailableFreeSpace;

        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            MessageBox = SnMessageBox.MessageBox.LoadFromMessageXamlResource(
                    "UpdateExec.Messages.xaml");

            // アプリケーション名を使って多重起動チェック
            mutex = new System.Threading.Mutex(false, "UpdateExec.chojimaku.meltevan");
            // WaitOne with a zero timeout tests ownership without blocking, so a second instance
            // fails at once instead of waiting.
            if (!mutex.WaitOne(0, false))
            {
                // Clearing the field makes ReleaseMutex in Application_Exit throw on null, which
                // is caught, so this instance neither releases a mutex it never owned nor starts
                // the post-update program.
                mutex = null;
                this.Shutdown();
                return;
            }


            // If reading the drive space fails, startup goes on as if enough space were free.
            try
            {
                // 空き容量チェック
                char driveLetter;
                long freeSpace = GetTempDiskSpace(out driveLetter);
                // The threshold is 500 * 1024 * 1024 = 524,288,000 bytes; the message receives the
                // drive letter and the MB figure.
                if (freeSpace < (MIN_DISK_FREE_SPACE_MB * 1024 * 1024))
                {

                    MessageBox.Show(null, "EMUPEX0012", driveLetter, MIN_DISK_FREE_SPACE_MB);

                    this.Shutdown();
                    return;
                }
            }
            catch (Exception) { }

            // Constant data is built from the folder holding this executable, and its UpdateUrl
            // feeds the update info lookup.
            var constdata = new Const.ConstData(GetMyDirPath());

            // OnExplicitShutdown keeps the app alive while the dialog below opens and closes; with
            // the default mode, closing that only window would end the application.
            this.ShutdownMode = ShutdownMode.OnExplicitShutdown;

            var chojimakuInfos = ChojimakuUpdateInfo.CreateUpdateInfo(constdata.UpdateUrl);

            var installFolders = new List<string>();
            // Only results with a non-empty InstallFolder are passed on, so the array may be
            // empty.
            foreach (var rs in chojimakuInfos.UpdateResults)
            {
                if (!string.IsNullOrEmpty(rs.Param.InstallFolder))
                {
                    installFolders.Add(rs.Param.InstallFolder);
                }
            }

            var appQuitWindow = new AppQuitWindow(installFolders.ToArray());

            if (appQuitWindow.ShowDialog() != true)
            {
                this.Shutdown();
                return;
            }

            // From here the application ends when its main window closes instead of only on an
            // explicit Shutdown.
            this.ShutdownMode = ShutdownMode.OnMainWindowClose;

            ProgressWindow progressWindow;
            UpdateProcessViewModel viewModel;
            progressWindow = new ProgressWindow();
            viewModel = new UpdateProcessViewModel(progressWindow);
            progressWindow.DataContext = viewModel;
            // The view model gets back the chosen folder, or null if the dialog was not confirmed.
            viewModel.SelectInstallationFolderEvent +=
                p => SelectInstallationFolder(progressWindow, p);
            progressWindow.Show();

            viewModel.Start();

        }

        /// <summary>
        /// インストールフォルダ選択ダイヤログを表示し、選択させる。
        /// </summary>
        /// <param name="owner"></param>
        /// <param name="defaultPath"></param>
        /// <returns></returns>
        private string SelectInstallationFolder(Window owner, string defaultPath)
        {
            var folderSelectWindow = new UpdateExec.InstallationFolderWindow();
            var viewModel = new InstallationFolderViewModel();
            viewModel.FolderPath = defaultPath;
            // Hooks ValidateInstallFolder so the Closing handler can validate through the view
            // model.
            viewModel.ValidateFolderEvent +=
                new InstallationFolderViewModel.ValidateFolderHandler(
                    ValidateInstallFolder);
            folderSelectWindow.DataContext = viewModel;
            folderSelectWindow.Owner = owner;
            // Closingイベントで バリデートチェックを入れる
            folderSelectWindow.Closing += new CancelEventHandler(folderSelectWindow_Closing);


            // ShowDialog returns true only when the button set DialogResult and the Closing
            // handler did not cancel the close.
            if (folderSelectWindow.ShowDialog() == true)
            {
                return viewModel.FolderPath;
            }
            else
            {
                return null;
            }
        }

        private void folderSelectWindow_Closing(object sender, CancelEventArgs e)
        {
            var window = sender as Window;
            if (window == null) return;

            // A close by any route other than the button leaves DialogResult not true and so skips
            // validation.
            if (window.DialogResult != true)
            {
                // ダイヤログが終了扱いでなければ なにもしない
                return;
            }

            var viewModel = window.DataContext as InstallationFolderViewModel;
            if (viewModel != null && !viewModel.OnValidateFolder(window, viewModel.FolderPath))
            {
                // Cancelling keeps the dialog open after the error message so the user can choose
                // another path.
                e.Cancel = true;
            }
        }

        /// <summary>
        /// 指定したパスが、インストールフォルダの場所として妥当かどうかチェックする。
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        private bool ValidateInstallFolder(Window owner, string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                MessageBox.Show(owner, "EMUPEX0011");
                return false;
            }

            // A folder that does not exist yet is accepted; an existing one must be completely
            // empty, so even one file or subfolder rejects it.
            if (System.IO.Directory.Exists(path))
            {
                if (System.IO.Directory.GetFiles(path).Count() > 0
                    || System.IO.Directory.GetDirectories(path).Count() > 0)
                {
                    MessageBox.Show(owner, "EMUPEX0008");
                    return false;
                }

            }
            return true;
        }


        /// <summary>
        /// Application終了時のイベント。
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Application_Exit(object sender, ExitEventArgs e)
        {
            try
            {
                mutex.ReleaseMutex();
                mutex = null;

                ExecutePostUpdateExe();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// ポストアップデートexeを起動して、終了時に
        /// 自分自身を抹消してもらう。
        /// </summary>
        private void ExecutePostUpdateExe()
        {
            // The path is null when the registry key or value is missing, and then nothing is
            // launched.
            string path = GetPostUpdateExePath();

            if (!string.IsNullOrEmpty(path) && System.IO.File.Exists(path))
            {
                string myDirPath = GetMyDirPath();
                // The argument is /D followed by this program's folder in quotes; the process
                // handle is closed at once without waiting for the process.
                var p = System.Diagnostics.Process.Start(
                    new ProcessStartInfo(path, string.Format(@"/D ""{0}""", myDirPath)));
                p.Close();
            }
        }

        private static string GetMyDirPath()
        {
            string myPath = System.Reflection.Assembly.GetExecutingAssembly().Location;
            string myDirPath = System.IO.Path.GetDirectoryName(myPath);
            return myDirPath;
        }

        /// <summary>
        /// ポストアップデートexeのパスを返す。
        /// </summary>
        /// <returns></returns>
        private static string GetPostUpdateExePath()
        {
            string path = null;
            // Reads the install directory from a key under HKEY_LOCAL_MACHINE and appends
            // PostUpdate.exe; an empty value is returned as is, and the caller treats it as
            // absent.
            Microsoft.Win32.RegistryKey reg =
                Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                    @"SOFTWARE\MELTEVAN\超字幕本体");
            if (reg != null)
            {
                path = reg.GetValue("Installation Directory") as String;
                if (!string.IsNullOrEmpty(path))
                {
                    path = System.IO.Path.Combine(path, "PostUpdate.exe");
                }
                reg.Close();
            }
            return path;
        }
    }
}
