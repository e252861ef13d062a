/*
 * Watches the running processes until none of them runs an executable inside any of the given
 * target folders, and lets the window close only then or when the user cancels. Once the window
 * has loaded, a background worker scans every process, keeps the ones whose main-module path lies
 * under a target folder (other than this process), and posts that list to the UI thread through
 * TargetProcesses. Whenever that list changes, it asks each listed process to close its main
 * window, then checks again after a second. The Closing handler and the completion handler share
 * the canceling flag and Status, which together decide whether the dialog closes and with which
 * result.
 */
using System.ComponentModel;
using System.Windows;
using System.Diagnostics;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Linq;
using System.Runtime.CompilerServices;
using System.IO;

namespace UpdateExec
{
    public partial class AppQuitWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Created in the Loaded handler; the Closing handler asks it to cancel while the search is
        /// still running.
        /// </summary>
        BackgroundWorker worker;

        /// <summary>
        /// Folders whose contents count as target executables; trailing backslashes are tolerated
        /// because IsTargetFile strips them.
        /// </summary>
        string[] targetPaths;
        /// <summary>
        /// Set on the UI thread when a close is requested before the search has finished; read in
        /// the completion handler to pick a false DialogResult.
        /// </summary>
        bool canceling;

        /// <summary>
        /// Bound state of the dialog; it moves from Search to WaitQuiting while target processes
        /// remain, and to Finished when the worker ends.
        /// </summary>
        public enum SearchStatus
        {
            Search,         // 検索中
            WaitQuiting,    // アプリケーション終了を待っている
            Finished,       // 終了しました
        }

        public AppQuitWindow( string[] targetPaths )
        {
            this.targetPaths = targetPaths;

            InitializeComponent();
            // The worker is started from Loaded, not from the constructor, so the scan begins only
            // once the window is up.
            this.Loaded += new RoutedEventHandler( AppQuitWindow_Loaded );
            Closing += new CancelEventHandler( AppQuitWindow_Closing );
        }

        /// <summary>
        /// While the search is still running, every close request is turned into a cancel. The
        /// window then closes from RunWorkerCompleted with DialogResult false.
        /// </summary>
        void AppQuitWindow_Closing( object sender, CancelEventArgs e )
        {
            // After Finished the close is not intercepted, which is what lets the DialogResult
            // assignment in the completion handler actually close the window.
            if( this.Status != SearchStatus.Finished )
            {
                // キャンセル
                e.Cancel = true;    // 一旦消す

                this.canceling = true;
                this.worker.CancelAsync();
            }
        }

        void AppQuitWindow_Loaded( object sender, RoutedEventArgs e )
        {
            worker = new BackgroundWorker();
            worker.DoWork += new DoWorkEventHandler( worker_DoWork );
            worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler( worker_RunWorkerCompleted );
            worker.WorkerSupportsCancellation = true;
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// BackgroundWorker raises this on the thread that started it, which here is the UI thread.
        /// Status must become Finished before DialogResult is set, otherwise the Closing handler
        /// would cancel the close again.
        /// </summary>
        void worker_RunWorkerCompleted( object sender, RunWorkerCompletedEventArgs e )
        {
            this.Status = SearchStatus.Finished;

            // 閉じる
            DialogResult = ( canceling ? false : true );
        }

        /// <summary>
        /// Runs on the worker thread and loops until cancellation or until a scan finds no target
        /// process; each pass builds a fresh list, compares it with the displayed one, and waits a
        /// second before rescanning.
        /// </summary>
        void worker_DoWork( object sender, DoWorkEventArgs e )
        {
            // Excluded from the matches so that this program, if it lives under a target folder
            // itself, never waits for its own exit.
            int myPid = Process.GetCurrentProcess().Id;

            while( !this.worker.CancellationPending )
            {
                List<Process> procList;
                {
                    procList = new List<Process>();
                    foreach( Process prc in Process.GetProcesses() )
                    {
                        // Cancellation is checked per process so a close request during a long
                        // scan ends the worker without finishing the pass.
                        if( worker.CancellationPending )
                        {
                            return;
                        }
                        Thread.Sleep( 1 );
                        try
                        {
                            // Reading MainModule throws for processes that have exited or cannot
                            // be inspected; the catch below just releases those handles. Handles
                            // of non-matching processes are released at once because nothing keeps
                            // them.
                            if( IsTargetFile( prc.MainModule.FileName ) )
                            {
                                if( prc.Id != myPid )
                                {
                                    procList.Add( prc );
                                }
                            }
                            else    // 対象外の場合
                            {
                                // 閉じる
                                prc.Close();
                            }
                        }
                        catch( Exception )
                        {
                            // 終了しているプロセスの場合
                            prc.Close();
                        }
                    }

                    // The array handed to the UI thread; the worker never changes it after
                    // posting, and the next pass builds a new one.
                    Process[] newProcesses = procList.ToArray();
                    // 変更点
                    if( !IsSameProcesses( this.TargetProcesses, newProcesses ) )
                    {
                        // TargetProcesses feeds bindings, so it is assigned on the UI thread;
                        // BeginInvoke does not wait, and the worker continues meanwhile.
                        this.Dispatcher.BeginInvoke( new Action( () =>
                        {
                            this.TargetProcesses = newProcesses;
                        } ) );

                        // 変更した場合は、一回止める
                        foreach( Process prc in newProcesses )
                        {
                            try
                            {
                                // A close request is sent only when the set of target processes
                                // has changed, so a process that ignores it is not asked again
                                // every second. Failures, for example from a process that exited
                                // in between, are ignored.
                                prc.CloseMainWindow();
                            }
                            catch( Exception )
                            {
                            }
                        }
                    }
                    else
                    {
                        // 表示中と同じ場合は、今回取得したものを閉じる
                        foreach( Process prc in newProcesses )
                        {
                            // The list matches the one already shown, so these new Process objects
                            // are not needed and their handles are released.
                            prc.Close();
                        }
                    }
                }

                // No target process is left, so the worker ends and the completion handler closes
                // the dialog with a true result.
                if( procList.Count <= 0 )
                {
                    return;
                }
                {
                    this.Dispatcher.BeginInvoke( new Action( () =>
                    {
                        this.Status = SearchStatus.WaitQuiting;
                    } ) );
                    // One-second pause between scans while waiting for the listed applications to
                    // quit.
                    Thread.Sleep( 1000 );
                }
            }
        }

        Process[] targetProcesses;
        public Process[] TargetProcesses
        {
            get
            {
                return this.targetProcesses;
            }
            internal set
            {
                // Notifies only when the set of process Ids really changes, so rebuilding an
                // identical list does not refresh the bindings.
                if( !IsSameProcesses( targetProcesses, value ) )
                {
                    targetProcesses = value;
                    NotifyPropertyChanged( "TargetProcesses" );
                }
            }
        }

        /// <summary>
        /// Compares two process lists by Id regardless of order. Both null gives true, one null
        /// gives false, and different lengths give false. For example, Ids [10,20] against [20,10]
        /// gives true, and [10,20] against [10,30] stops at 20 and gives false.
        /// </summary>
        bool IsSameProcesses( Process[] process, Process[] value )
        {
            try
            {
                if( process == null || value == null )
                {
                    return process == value;
                }
                // Equal lengths plus every Id of the first list being found in the second make the
                // lists match.
                if( process.Count() != value.Count() )
                {
                    return false;
                }
                {
                    bool same = true;
                    foreach( Process prc_t in process )
                    {
                        same = false;
                        try
                        {
                            foreach( Process prc_v in value )
                            {
                                if( prc_t.Id == prc_v.Id )
                                {
                                    same = true;
                                }
                            }
                            if( !same )
                            {
                                break;
                            }
                        }
                        catch( Exception )
                        {
                            //すでに終了している
                        }
                    }
                    return same;
                }
            }
            catch( Exception )
            {
                // プロセスが削除された
            }
            return false;
        }

        SearchStatus status;
        public SearchStatus Status
        {
            get
            {
                return this.status;
            }
            internal set
            {
                if( this.status != value )
                {
                    this.status = value;
                    this.NotifyPropertyChanged( "Status" );
                }
            }
        }

        /// <summary>
        /// 対象プロセスかを調査する
        /// <param name="p">対象プロセスのパス</param>
        /// </summary>
        bool IsTargetFile( string p )
        {
            // A path matches when it lies inside at least one target folder or is equal to one; an
            // empty targetPaths array matches nothing.
            foreach( string tp in targetPaths )
            {
                DirectoryInfo tdi = new DirectoryInfo( tp.TrimEnd( new char[] { '\\' } ) );
                if( IsContainFile( tdi, p ) )
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Walks up from filePath one parent directory at a time, comparing case-insensitively and
        /// ignoring leading and trailing backslashes. For dir C:\App and C:\App\bin\x.exe it
        /// compares C:\APP\BIN\X.EXE, then C:\APP\BIN, then C:\APP and returns true. For
        /// C:\AppX\a.exe it compares C:\APPX\A.EXE and C:\APPX, then stops at C:\ because that is
        /// shorter than C:\App, so a folder that only shares a name prefix does not match.
        /// </summary>
        static bool IsContainFile( DirectoryInfo dir, string filePath )
        {
            string dp = dir.FullName.ToUpper().Trim( new char[] { '\\' } );
            if( dp == filePath.ToUpper().Trim( new char[] { '\\' } ) )
            {
                return true;
            }
            // ちょっと雑解析だけど・・・
            string p = System.IO.Path.GetDirectoryName( filePath );
            // Once the parent path is shorter than the folder path it can no longer be equal to
            // it, so the walk stops there instead of climbing to the drive root.
            int parentLength = p.Trim( new char[] { '\\' } ).Length;
            int dirLength = dir.FullName.Trim( new char[] { '\\' } ).Length;
            if( parentLength < dirLength )
            {
                return false;
            }
            return IsContainFile( dir, p );
        }

        /// <summary>
        /// Raises PropertyChanged on the calling thread; in this class every caller is on the UI
        /// thread (setters are reached through Dispatcher.BeginInvoke or from UI events).
        /// </summary>
        void NotifyPropertyChanged( String propName )
        {
            if( this.PropertyChanged != null )
            {
                this.PropertyChanged( this, new PropertyChangedEventArgs( propName ) );
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
