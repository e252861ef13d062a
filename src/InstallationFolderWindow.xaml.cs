/*
 * Code-behind for the install folder dialog; its button sets DialogResult to true, which starts
 * closing and lets the owner's Closing handler validate.
 */
using System.Windows;
using System.Windows.Controls;

namespace UpdateExec
{
    /// <summary>
    /// InstallationFolderWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class InstallationFolderWindow : Window
    {
        public InstallationFolderWindow()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // ダイヤログ終了：閉じようとしているので true。
            this.DialogResult = true;

        }

    }
}
