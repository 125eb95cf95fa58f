/*
 * Modal alert that shows a caller-supplied title, message and button caption; the close handler
 * sets DialogResult false and the confirm handler sets it true.
 */
using System.Windows;

namespace ZenvoVo.UI.Views
{
    public partial class AlertDialogWindow : Window
    {
        /// <summary>
        /// The button caption falls back to a fixed default when the caller omits it.
        /// </summary>
        public AlertDialogWindow(string title, string message, string buttonText = "确认")
        {
            InitializeComponent();

            TitleText.Text = title;
            MessageText.Text = message;
            BtnConfirm.Content = buttonText;
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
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
