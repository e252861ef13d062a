/*
 * Code-behind for the progress window of an update run; its DataContext must be an
 * UpdateProcessViewModel before the window loads. Closing the window before the run is finished
 * asks the view model to cancel and keeps the window open. When the view model's Status later
 * becomes Finished, the result is shown as a message and the window closes itself, which the
 * Closing check then lets through.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace UpdateExec
{
    /// <summary>
    /// ProgressWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class ProgressWindow : Window
    {
        public ProgressWindow()
        {
            InitializeComponent();
            // Binds the standard Close command, so a Close button in the markup routes here and
            // passes through the same Closing check.
            this.CommandBindings.Add(new CommandBinding(ApplicationCommands.Close, CloseCommand));
            this.Loaded += new RoutedEventHandler(ProgressWindow_Loaded);
            this.Closing += new CancelEventHandler(ProgressWindow_Closing);
        }

        private void CloseCommand(object sender, ExecutedRoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Every close request before Finished turns into a cancel request, so the window stays
        /// open while the update is still running.
        /// </summary>
        private void ProgressWindow_Closing(object sender, CancelEventArgs e)
        {
            UpdateProcessViewModel vm = (UpdateProcessViewModel)this.DataContext;
            if (vm.Status != UpdateProcessViewModel.UpdateProcStatus.Finished)
            {
                vm.Cancel();
                e.Cancel = true;
            }
        }

        private void ProgressWindow_Loaded(object sender, RoutedEventArgs e)
        {
            UpdateProcessViewModel vm = (UpdateProcessViewModel)this.DataContext;
            // Subscribed on Loaded rather than in the constructor because the DataContext is read
            // here.
            vm.PropertyChanged += new PropertyChangedEventHandler(vm_PropertyChanged);
        }

        private void vm_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only Status changes are handled, and only the Finished status leads to OnFinished.
            if (e.PropertyName == "Status")
            {
                UpdateProcessViewModel vm = (UpdateProcessViewModel)this.DataContext;
                if (vm.Status == UpdateProcessViewModel.UpdateProcStatus.Finished)
                {
                    OnFinished(vm);
                }
            }
        }

        private void OnFinished(UpdateProcessViewModel vm)
        {
            // Each result code maps to a message id for the application's message box. Failures
            // and cancellation pass ErrorDetail; success passes none. A code not listed shows no
            // message, and the window closes in every case.
            switch(vm.Result)
            {
                case UpdateProcessViewModel.ResultCode.Cancel:
                    ((App)App.Current).MessageBox.Show(this, "EMUPEX0001", vm.ErrorDetail);
                    break;
                case UpdateProcessViewModel.ResultCode.FailedQuery:
                    ((App)App.Current).MessageBox.Show(this, "EMUPEX0004", vm.ErrorDetail);
                    break;
                case UpdateProcessViewModel.ResultCode.FailedDownloadInet:
                    ((App)App.Current).MessageBox.Show(this, "EMUPEX0002", vm.ErrorDetail);
                    break;
                case UpdateProcessViewModel.ResultCode.FailedDownloadIO:
                    ((App)App.Current).MessageBox.Show(this, "EMUPEX0007", vm.ErrorDetail);
                    break;
                case UpdateProcessViewModel.ResultCode.FailedInstall:
                    ((App)App.Current).MessageBox.Show(this, "EMUPEX0003", vm.ErrorDetail);
                    break;
                case UpdateProcessViewModel.ResultCode.FailedUnknown:
                    ((App)App.Current).MessageBox.Show(this, "EMUPEX0005", vm.ErrorDetail);
                    break;
                case UpdateProcessViewModel.ResultCode.FailedSelectFolder:
                    ((App)App.Current).MessageBox.Show(this, "EMUPEX0009", vm.ErrorDetail);
                    break;
                case UpdateProcessViewModel.ResultCode.FailedCreateUpdateInfo:
                    ((App)App.Current).MessageBox.Show(this, "EMUPEX0010", vm.ErrorDetail);
                    break;
                case UpdateProcessViewModel.ResultCode.Success:
                    ((App)App.Current).MessageBox.Show(this, "EMUPEX0006");
                    break;
            }
            // Status is Finished at this point, so the Closing handler does not cancel this close.
            this.Close();
        }
    }
}
