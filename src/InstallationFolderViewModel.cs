/*
 * Backs a folder-selection view. FolderPath holds the chosen install folder and raises
 * PropertyChanged when it changes. SelectFolderCommand opens a Windows Forms folder browser owned
 * by the WPF window passed as the command parameter. A chosen folder is stored only after the
 * ValidateFolderEvent handlers accept it.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Interop;

namespace UpdateExec
{
    public class InstallationFolderViewModel : INotifyPropertyChanged
    {
        private string folderPath;
        public string FolderPath
        {
            get { return folderPath; }
            set
            {
                // Assigning an equal value raises no notification.
                if (folderPath != value)
                {
                    folderPath = value;
                    NotifyPropertyChanged("FolderPath");
                }
            }
        }

        private void NotifyPropertyChanged(string p)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(p));
            }
        }

        private RelayCommand selectFolderCommand;
        public ICommand SelectFolderCommand
        {
            get
            {
                if (selectFolderCommand == null)
                {
                    // Created once on first access. The command parameter must be the owning
                    // Window, since it is cast directly.
                    selectFolderCommand = new RelayCommand((p) => { SelectFolder((Window)p); });
                }
                return selectFolderCommand;
            }
        }

        private void SelectFolder(Window window)
        {
            System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog();
            dialog.SelectedPath = FolderPath;
            dialog.Description = "インストール先のフォルダを選択してください。";
            // The dialog reopens, starting from the last selection, until a folder passes
            // validation or the user cancels. Cancelling leaves FolderPath as it was.
            while (dialog.ShowDialog(new Win32Window(window)) == System.Windows.Forms.DialogResult.OK)
            {
                if (OnValidateFolder(window, dialog.SelectedPath))
                {
                    FolderPath = dialog.SelectedPath;
                    break;
                }
            }
        }

        public delegate bool ValidateFolderHandler(Window owner, string path);

        public event ValidateFolderHandler ValidateFolderEvent;
        internal bool OnValidateFolder(Window window, string folderPath)
        {
            // With no handler, every path is accepted. With several handlers, the multicast call
            // returns the last handler's result.
            return ValidateFolderEvent == null || ValidateFolderEvent(window, folderPath);
        }

        /// <summary>
        /// Lets the WPF window own the Windows Forms dialog by exposing its native handle, which is
        /// read once at construction.
        /// </summary>
        private class Win32Window : System.Windows.Forms.IWin32Window
        {
            private IntPtr _handle;
            public Win32Window(Window window)
            {
                WindowInteropHelper helper = new WindowInteropHelper(window);
                _handle = helper.Handle;
            }

            public IntPtr Handle
            {
                get { return _handle; }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
