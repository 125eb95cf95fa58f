/*
 * Confirmation dialog with a caller-set title and message; Cancel closes it with DialogResult
 * false and Confirm with true.
 */
using System.Windows;
using ZenvoVo.UI.Services;

namespace ZenvoVo.UI.Views
{
    public partial class ConfirmDialogWindow : Window
    {
        public ConfirmDialogWindow(string title, string message)
        {
            InitializeComponent();

            TitleText.Text = title;
            MessageText.Text = message;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Assigning DialogResult only works when the window was opened with ShowDialog; WPF
            // throws otherwise.
            this.DialogResult = false;
            this.Close();
        }

        private void Confirm_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            this.Close();
        }
    }
}
