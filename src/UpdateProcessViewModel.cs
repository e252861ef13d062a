/*
 * Runs the whole update on a background worker, in order: load the constants next to the
 * executable, query the update server, possibly ask the UI for an install folder, build one
 * UpdateProcess per package that has a new version, download and verify each, install each, and
 * finally delete the temporary files. The worker reports through Status, Result, ErrorDetail,
 * CurrentPackageName and the progress properties, whose change notifications are moved onto the
 * owner window's dispatcher. Cancellation is a flag set from the UI through CancelCommand (or by
 * declining the folder choice) and polled by the worker between steps and from download progress
 * callbacks.
 */
using SNLogDotNet;
using SnUpdate;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using UpdateLib;

namespace UpdateExec
{
    class UpdateProcessViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Supplies the dispatcher for notifications and the folder prompt, and is passed on to
        /// each UpdateProcess.
        /// </summary>
        Window owner;
        ICommand cancelCommand;
        UpdateProcStatus status;
        /// <summary>
        /// Written from the UI thread by Cancel and from the worker by InstallFolderCheck; read by
        /// the worker.
        /// </summary>
        bool canceling;
        /// <summary>
        /// Twice the number of packages: the download of each package advances progress by one
        /// unit, and its install by another.
        /// </summary>
        double progressTotal;
        double progressPos;
        ResultCode result;
        string currentPackageName;
        string errorDetail;
        /// <summary>定数クラスです。</summary>
        Const.ConstData constData;

        /// <summary>
        /// Status starts at Initialize; nothing runs until Start is called.
        /// </summary>
        internal UpdateProcessViewModel( Window owner )
        {
            this.owner = owner;
            this.status = UpdateProcStatus.Initialize;
        }

        public ICommand CancelCommand
        {
            get
            {
                if( this.cancelCommand == null )
                {
                    // Created on first access and kept; it has no predicate, so it can always
                    // execute.
                    this.cancelCommand = new RelayCommand( (p) => { this.Cancel(); } );
                }
                return this.cancelCommand;
            }
        }

        public UpdateProcStatus Status
        {
            get
            {
                return this.status;
            }
            set
            {
                if( this.status != value )
                {
                    this.status = value;
                    NotifyPropertyChanged( "Status" );
                }
            }
        }
        /// <summary>
        /// The worker has no completion handler; the end of the run is visible only through Status
        /// becoming Finished, which the worker's finally block guarantees.
        /// </summary>
        public void Start()
        {
            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += new DoWorkEventHandler( worker_DoWork );
            worker.RunWorkerAsync();
        }

        public bool Canceling
        {
            get
            {
                return this.canceling;
            }
            set
            {
                if( this.canceling != value )
                {
                    this.canceling = value;
                    NotifyPropertyChanged( "Canceling" );
                }
            }
        }
        /// <summary>
        /// Only raises the flag; the worker reacts the next time it checks Canceling, and whatever
        /// is running at that moment continues until then.
        /// </summary>
        public void Cancel()
        {
            this.Canceling = true;
        }

        public double ProgressTotal
        {
            get
            {
                return this.progressTotal;
            }
            set
            {
                if( this.progressTotal != value )
                {
                    this.progressTotal = value;
                    NotifyPropertyChanged( "ProgressTotal" );
                }
            }
        }
        public double ProgressPos
        {
            get
            {
                return this.progressPos;
            }
            set
            {
                if( this.progressPos != value )
                {
                    this.progressPos = value;
                    NotifyPropertyChanged( "ProgressPos" );
                    // ProcCount is derived from ProgressPos, so it has to be announced together
                    // with it.
                    NotifyPropertyChanged( "ProcCount" );
                }
            }
        }
        /// <summary>
        /// One-based number of the step in progress. With two packages (total 4): at 0.5 it gives
        /// floor(1.5)=1, at 1 it gives 2, at 3 it gives 4, and at 4 the equality branch returns 4
        /// instead of 5.
        /// </summary>
        public int ProcCount
        {
            get
            {
                if( this.progressTotal == 0 )
                {
                    return 0;
                }
                if( this.ProgressPos == this.ProgressTotal )
                {
                    return (int)this.ProgressTotal;
                }
                return (int)Math.Floor( this.progressPos + 1 );
            }
        }
        public ResultCode Result
        {
            get
            {
                return this.result;
            }
            set
            {
                if( this.result != value )
                {
                    this.result = value;
                    NotifyPropertyChanged( "Result" );
                }
            }
        }
        public string CurrentPackageName
        {
            get
            {
                return this.currentPackageName;
            }
            set
            {
                if( this.currentPackageName != value )
                {
                    this.currentPackageName = value;
                    NotifyPropertyChanged( "CurrentPackageName" );
                }
            }
        }
        public string ErrorDetail
        {
            get
            {
                return this.errorDetail;
            }
            set
            {
                if( this.errorDetail != value )
                {
                    this.errorDetail = value;
                    NotifyPropertyChanged( "ErrorDetail" );
                }
            }
        }

        /// <summary>
        /// Returns the first result of Application type, or null when the query found no
        /// application package.
        /// </summary>
        static UpdateParam FindApplicationUpdateParam( QueryUpdateResult[] queryResults )
        {
            foreach( QueryUpdateResult qur in queryResults )
            {
                if( qur.Param.PackageType == UpdateParam.PackageTypeName.Application )
                {
                    return qur.Param;
                }
            }
            return null;
        }

        /// <summary>
        /// Each stage is wrapped so that its failure maps to its own ResultCode with the exception
        /// message in ErrorDetail. The outer catch turns anything else into FailedUnknown, and
        /// Status always ends at Finished.
        /// </summary>
        void worker_DoWork( object sender, DoWorkEventArgs e )
        {
            try
            {
                this.Status = UpdateProcStatus.Initialize;
                // Reset so that a Result left over from a previous run cannot stop this one.
                this.Result = ResultCode.Success;
                QueryUpdateResult[] queryResults;
                try
                {
                    LoadConstData();
                    queryResults = QueryUpdatePackage();
                }
                catch( Exception ex )
                {
                    this.Result = ResultCode.FailedQuery;
                    this.ErrorDetail = ex.Message;
                    return;
                }

                // QueryUpdatePackage returns null when it is cancelled; turning Canceling into
                // Result Cancel here makes the worker return before that null array is used.
                if( this.Canceling )
                {
                    this.Result = ResultCode.Cancel;
                }
                // Also covers a query error, which QueryUpdatePackage reports by setting Result
                // itself rather than by throwing.
                if(this.Result!= ResultCode.Success)
                {
                    return;
                }

                // インストールフォルダを確認(必要なら、表示する)
                string installFolder = null;
                try
                {
                    installFolder = InstallFolderCheck( queryResults );
                }
                catch( Exception ex )
                {
                    this.Result = ResultCode.FailedSelectFolder;
                    this.ErrorDetail = ex.Message;
                    return;
                }

                if( this.Canceling )
                {
                    this.Result = ResultCode.Cancel;
                }

                // ダウンロード
                UpdateProcess[] procParams;
                try
                {
                    procParams = CreateUpdateInfo( queryResults, installFolder );
                }
                catch( Exception ex )
                {
                    this.Result = ResultCode.FailedCreateUpdateInfo;
                    this.ErrorDetail = ex.Message;
                    return;
                }

                // No package has a newer version; nothing is downloaded and Status still goes to
                // Finished.
                if( procParams.Length == 0 )
                {
                    this.Result = ResultCode.NoUpdate;
                    return;
                }

                // For example, three packages give a total of 6: downloads bring the position from
                // 0 to 3, and installs from 3 to 6.
                this.ProgressTotal = procParams.Length * 2;
                this.ProgressPos = 0;
                this.Status = UpdateProcStatus.Download;
                try
                {
                    // DownloadProc reports failure or cancellation through Result instead of
                    // throwing, so installation starts only if Result is still Success.
                    DownloadProc( procParams );

                    // ダウンロード成功
                    if( this.Result == ResultCode.Success )
                    {
                        this.Status = UpdateProcStatus.Install;
                        InstallProc( procParams );
                    }
                }
                finally
                {
                    // Temporary files are deleted whether download and install succeeded, failed
                    // or were cancelled.
                    DeleteTempFileProc( procParams );
                }
            }
            catch( Exception ex )
            {
                this.Result = ResultCode.FailedUnknown;
                this.ErrorDetail = ex.Message;
            }
            finally
            {
                this.Status = UpdateProcStatus.Finished;
            }
        }

        /// <summary>
        /// Builds one UpdateProcess per result that has a new version; only the Application package
        /// receives an INSTALLDIR argument, and only when InstallFolderCheck chose a folder.
        /// </summary>
        UpdateProcess[] CreateUpdateInfo( QueryUpdateResult[] queryResults, string installFolder )
        {
            SNLog.WriteLog( "START CreateUpdateInfo" );

            UpdateProcess[] procParams;
            List<UpdateProcess> upl = new List<UpdateProcess>();

            foreach( QueryUpdateResult qur in queryResults )
            {
                if( qur.HasNewVersion )
                {
                    string param = null;
                    {
                        if( qur.Param.PackageType == UpdateParam.PackageTypeName.Application )
                        {
                            if( !String.IsNullOrEmpty( installFolder ) )
                            {
                                // Trailing backslashes are trimmed, so "C:\App\" becomes
                                // INSTALLDIR="C:\App"; a drive root such as "C:\" stays as it is.
                                param = String.Format( "INSTALLDIR=\"{0}\"", Path.GetPathRoot( installFolder ) == installFolder ? installFolder : installFolder.TrimEnd(new char[]{'\\'}) );
                            }
                        }
                    }
                    // Marks results of Package type, as opposed to the application itself.
                    bool isPackage = (qur.Param.PackageType == UpdateParam.PackageTypeName.Package);
                    UpdateProcess up = new UpdateProcess(this.owner, qur.Param.Name, qur.DownloadUrl, isPackage, param);
                    upl.Add( up );
                }
            }
            procParams = upl.ToArray();

            SNLog.WriteLog("END CreateUpdateInfo" );

            return procParams;
        }

        /// <summary>
        /// Handler that receives a proposed folder and returns the chosen one; null or empty means
        /// the user declined.
        /// </summary>
        public delegate string SelectInstallationFolderHandler( string defaultPath );
        public event SelectInstallationFolderHandler SelectInstallationFolderEvent;
        /// <summary>
        /// Returns a folder only when an Application result exists and it has no InstallFolder yet
        /// (not installed). If Program Files and every Package install folder share one drive, or
        /// no handler is subscribed, the system drive's default path is used without asking.
        /// Otherwise the user is asked. In every other case it returns null.
        /// </summary>
        string InstallFolderCheck( QueryUpdateResult[] queryResults )
        {
            SNLog.WriteLog("START InstallFolderCheck");

            string installFolder = null;
            UpdateParam appUpdateParam = FindApplicationUpdateParam( queryResults );
            if( appUpdateParam != null )
            {
                bool isAppInstalled = !String.IsNullOrEmpty( appUpdateParam.InstallFolder );
                SNLog.WriteLog("isAppInstalled : {0}", isAppInstalled);

                if( !isAppInstalled )
                {   // 未インストール

                    // インストール対象フォルダが全部システムドライブかどうか調べる

                    // アプリケーション
                    List<string> folders = new List<string>();
                    folders.Add( Environment.GetFolderPath( Environment.SpecialFolder.ProgramFiles ) );
                    // パッケージ
                    foreach( QueryUpdateResult qur in queryResults )
                    {
                        if( qur.Param.PackageType == UpdateParam.PackageTypeName.Package )
                        {
                            folders.Add( qur.Param.InstallFolder );
                        }
                    }
                    // The Program Files entry stands for the application's default location, so
                    // the prompt appears only when a package would be installed on a different
                    // drive.
                    bool isAllSystemDrive = InstallFolderHelper.AreSameDrivePath( folders );
                    SNLog.WriteLog("isAllSystemDrive : {0}", isAllSystemDrive);

                    if( !isAllSystemDrive && ( this.SelectInstallationFolderEvent != null ) )
                    {
                        string defaultPath = "";
                        try
                        {
                            // A failure here is only logged; the prompt then opens with an empty
                            // default path.
                            defaultPath = InstallFolderHelper.GetDefaultInstallPath(queryResults);
                            SNLog.WriteLog("defaultPath : {0}", defaultPath);
                        }
                        catch( Exception ex )
                        {
                            SNLog.WriteLog( "GetDefaultInstallPath ERR : {0}, {1}", ex.Message, ex.StackTrace );
                        }
                        // Dispatcher.Invoke runs the handler on the UI thread and blocks the
                        // worker until it returns the chosen path.
                        string selectedPath = (string)owner.Dispatcher.Invoke( this.SelectInstallationFolderEvent, new Object[] { defaultPath } );
                        if( String.IsNullOrEmpty( selectedPath ) )
                        {
                            // Declining the folder counts as a user cancel; the caller turns it
                            // into Result Cancel.
                            this.Canceling = true;
                        }
                        else
                        {
                            installFolder = selectedPath;
                        }
                    }
                    else
                    {
                        installFolder = InstallFolderHelper.GetSystemDriveDefaultInstallPath();
                    }
                }
            }

            SNLog.WriteLog("END InstallFolderCheck : {0}", installFolder);

            return installFolder;
        }
        /// <summary>
        /// Must run before QueryUpdatePackage and DownloadProc, which read UpdateUrl and
        /// AuthCodeSubject from constData.
        /// </summary>
        void LoadConstData()
        {
            SNLog.WriteLog( "START LoadConstData" );
            // Constants are read from the folder of the entry executable, not from the current
            // directory.
            string constPath = System.IO.Path.GetDirectoryName( Assembly.GetEntryAssembly().Location );
            this.constData = new Const.ConstData( constPath );
            SNLog.WriteLog( "END LoadConstData" );
        }

        /// <summary>
        /// Downloads and verifies the packages in order and stops at the first cancel or error.
        /// IOExceptions become FailedDownloadIO and every other exception becomes
        /// FailedDownloadInet. That includes the InvalidDataException thrown when a signature check
        /// fails, because it does not derive from IOException.
        /// </summary>
        void DownloadProc( UpdateProcess[] procParams )
        {
            try
            {
                // プログレス
                foreach( UpdateProcess up in procParams )
                {
                    // Each package owns exactly one progress unit starting at startProg. For
                    // example, with startProg 1 and 50 of 200 bytes done, ProgressPos becomes
                    // 1.25.
                    double startProg = this.ProgressPos;
                    double currentTotalProg = 1;
                    UpdateProcess.ProgressHandler ph = ( pos, total ) =>
                    {
                        if( total > 0 )
                        {
                            this.ProgressPos = startProg + (currentTotalProg * pos / total);
                        }
                        // The callback returns false once a cancel has been requested.
                        return this.Canceling == false;
                    };
                    this.CurrentPackageName = up.Name;
                    up.ProgressEvent += ph;
                    try
                    {
                        // ダウンロードとVerify
                        up.Download();
                        // Checked after the download returns, so a cancel is noticed before
                        // verification begins.
                        if( this.Canceling )
                        {
                            this.Result = ResultCode.Cancel;
                            break;
                        }

                        // Verification is skipped only when IsIgnoreAuthCode allows it; otherwise
                        // a failed check aborts the remaining downloads.
                        if( this.IsIgnoreAuthCode() == false && up.VerifyAuthCode( constData.AuthCodeSubject ) == false )
                        {
                            throw new InvalidDataException();
                        }
                        // Puts the position exactly at the end of this package's unit, whatever
                        // the last progress callback reported.
                        this.ProgressPos = startProg + 1;
                    }
                    finally
                    {
                        // Detaches the handler so the callback, which captures this package's
                        // startProg, stops updating progress.
                        up.ProgressEvent -= ph;
                    }
                }
            }
            catch( IOException ioe )
            {
                this.ErrorDetail = ioe.Message;
                this.Result = ResultCode.FailedDownloadIO;
            }
            catch( Exception ex )
            {
                this.ErrorDetail = ex.Message;
                this.Result = ResultCode.FailedDownloadInet;
            }
        }
        private bool IsIgnoreAuthCode()
        {
            // True only when constData is in debug mode and its debug document has an
            // ignoreAuthCode element under its root.
            return constData.IsDebugMode && constData.DebugDocument != null && constData.DebugDocument.Root.Element( "ignoreAuthCode" ) != null;
        }
        /// <summary>
        /// Installs the packages in order. A cancel request stops the sequence only before a
        /// package whose CanCancel is true, and a package that reports Canceled stops it
        /// afterwards; each finished install adds one progress unit.
        /// </summary>
        void InstallProc( UpdateProcess[] procParams )
        {
            try
            {
                foreach( UpdateProcess up in procParams )
                {
                    if( up.CanCancel && this.Canceling )
                    {
                        this.Result = ResultCode.Cancel;
                        break;
                    }
                    this.CurrentPackageName = up.Name;
                    up.Install();
                    if( up.Canceled )
                    {
                        this.Result = ResultCode.Cancel;
                        break;
                    }
                    this.ProgressPos += 1;
                }
            }
            catch( Exception ex )
            {
                this.ErrorDetail = ex.Message;
                this.Result = ResultCode.FailedInstall;
                SNLog.WriteLog( "InstallProc Error : {0}\n{1}", ex.Message, ex.StackTrace );
            }
        }
        /// <summary>
        /// Errors are swallowed per package so that one file that cannot be deleted does not stop
        /// the cleanup of the rest.
        /// </summary>
        static void DeleteTempFileProc( UpdateProcess[] procParams )
        {
            foreach( UpdateProcess up in procParams )
            {
                try
                {
                    up.DeleteFile();
                }
                catch( Exception )
                {
                }
            }
        }

        /// <summary>
        /// Starts the query and polls every 100 ms while it is initializing or searching. It
        /// returns null on cancel (the caller then sets Result Cancel) and also null on a query
        /// error, after setting Result to FailedQuery and copying the error detail.
        /// </summary>
        QueryUpdateResult[] QueryUpdatePackage()
        {
            SNLog.WriteLog( "START QueryUpdatePackage" );

            // 更新情報
            UpdateInfo upinfo = ChojimakuUpdateInfo.CreateUpdateInfo( this.constData.UpdateUrl );
            upinfo.StartAllQuery( owner, SNUpdateServer.ExtInfoFlag.ExtModuleVersion );
            while( upinfo.Status == SearchStatus.Initialize || upinfo.Status == SearchStatus.Searching )
            {
                System.Threading.Thread.Sleep( 100 );
                if( this.Canceling )
                {
                    return null;
                }
            }
            if( upinfo.Status == SearchStatus.Error )
            {
                this.Result = ResultCode.FailedQuery;
                this.ErrorDetail = upinfo.ErrorDetail;
                return null;
            }

            // 更新チェック
            QueryUpdateResult[] queryResults = upinfo.UpdateResults.ToArray();
            SNLog.WriteLog( "END QueryUpdatePackage" );

            return queryResults;
        }

        /// <summary>
        /// Handlers always run on the owner's UI thread: directly when already on it, otherwise
        /// posted with BeginInvoke, so a notification sent from the worker arrives later without
        /// blocking it.
        /// </summary>
        void NotifyPropertyChanged( String propName )
        {
            if( this.PropertyChanged == null )
            {
                return;
            }

            if( Dispatcher.CurrentDispatcher == owner.Dispatcher )
            {
                this.PropertyChanged( this, new PropertyChangedEventArgs( propName ) );
            }
            else
            {
                owner.Dispatcher.BeginInvoke( new Action( () => { this.PropertyChanged( this, new PropertyChangedEventArgs( propName ) ); } ) );
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Final outcome of a run; only the first failing stage sets it, and Success stays only
        /// when every stage passed.
        /// </summary>
        public enum ResultCode
        {
            Success,            // 成功
            FailedQuery,        // 更新問い合わせでエラー
            FailedDownloadInet, // ダウンロード中に通信エラー
            FailedDownloadIO,   // ダウンロード中にIOエラー
            FailedInstall,      // インストール中にエラー
            FailedUnknown,      // 原因不明エラー
            FailedSelectFolder, // インストールフォルダの選択画面でエラー
            FailedCreateUpdateInfo, // 更新情報作成でエラー
            NoUpdate,           // 更新対象なし
            Cancel,
        }
        /// <summary>
        /// Stage of the run; Finished is set at the end of every run, whatever its outcome.
        /// </summary>
        public enum UpdateProcStatus
        {
            Initialize,     //準備
            Query,          //問い合わせ
            Download,       //ダウンロード
            Install,        //インストール
            Finished,       //終了
        }
    }
}
