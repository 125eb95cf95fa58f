/*
 * Home page of feature cards. Each card's mouse handler passes a fixed mode key to the hosting
 * window's view model, and that view model's NavigateCommand performs the page switch.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;

using System.Windows.Threading;
using ZenvoVo.UI.Services;
using ZenvoVo.UI.Models;
using ZenvoVo.UI.ViewModels;
using ZenvoVo.UI.Views;
using System.Windows.Controls.Primitives;
using System.Media;
using Markdig;
using Microsoft.Win32;
using ZenvoVo.UI;

namespace ZenvoVo.UI.Views
{
    /// <summary>
    /// AssistantPage.xaml 的交互逻辑
    /// </summary>
    public partial class AssistantPage : System.Windows.Controls.UserControl
    {
        public AssistantPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// 获取MainWindow的ViewModel并导航到指定模式
        /// </summary>
        private void NavigateToMode(string modeName)
        {
            // Walks up to the containing Window; if the page is not hosted yet, or that window's
            // DataContext is not a MainWindowViewModel, the click does nothing.
            var mainWindow = Window.GetWindow(this);
            if (mainWindow?.DataContext is MainWindowViewModel viewModel)
            {
                // The key goes in unvalidated as the command parameter; the four card handlers
                // below supply the only keys used here.
                viewModel.NavigateCommand.Execute(modeName);
            }
        }

        #region 卡片点击事件

        private void OnCallMeetingClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            NavigateToMode("CallMeeting");
        }

        private void OnMovieTranslationClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            NavigateToMode("MovieTrans");
        }

        private void OnLiveStreamClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            NavigateToMode("LiveStream");
        }

        private void OnRealtimeTranslationClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // The realtime card sends the key ListenTran, which differs from its handler's name.
            NavigateToMode("ListenTran");
        }

        #endregion
    }
}
