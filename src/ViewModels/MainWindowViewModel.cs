/*
 * Holds the page shown in the main window's content area and switches it when NavigateCommand runs
 * with a page key. The connection and new-version flags are read live from GlobalState, so outside
 * code must call the two Notify methods after changing that state for bindings to update.
 */
using System;
using System.Windows.Input;
using ZenvoVo.UI.Models;
using ZenvoVo.UI.Views;

namespace ZenvoVo.UI.ViewModels
{
    /// <summary>
    /// 主窗口视图模型：侧边栏导航与状态
    /// </summary>
    public class MainWindowViewModel : ModelBase
    {
        private object _currentView;

        public MainWindowViewModel()
        {
            NavigateCommand = new NavigateCommandImpl(Navigate);
            // The device page is the view on start, before any navigation.
            CurrentView = new DevicePage();
        }

        public object CurrentView
        {
            get { return _currentView; }
            set { SetProperty(ref _currentView, value); }
        }

        /// <summary>
        /// 参数为页面键名；每次导航都新建页面（页面在构造函数中注册原生回调）
        /// </summary>
        public ICommand NavigateCommand { get; }

        // 侧边栏设备连接指示点
        public bool IsDeviceConnected => GlobalState.IsDeviceConnected();

        // 设置按钮上的新版本红点
        public bool HasNewVersion => GlobalState.HasNewVersion;

        /// <summary>
        /// IsDeviceConnected has no backing field, so bindings learn of a change only through this
        /// call.
        /// </summary>
        public void NotifyDeviceConnectedChanged()
        {
            OnPropertyChanged(nameof(IsDeviceConnected));
        }

        public void NotifyUpdateBadge()
        {
            OnPropertyChanged(nameof(HasNewVersion));
        }

        private void Navigate(object parameter)
        {
            // A key not listed here, or a parameter that is not a string, leaves the current page
            // in place.
            switch (parameter as string)
            {
                case "Device": CurrentView = new DevicePage(); break;
                case "Assistant": CurrentView = new AssistantPage(); break;
                case "CallMeeting": CurrentView = new CallMeetingPage(); break;
                case "MovieTrans": CurrentView = new MovieTranslationPage(); break;
                case "LiveStream": CurrentView = new LiveStreamPage(); break;
                case "ListenTran": CurrentView = new ListenTranPage(); break;
                case "MeetingRecord": CurrentView = new MeetingRecordPage(); break;
                case "History": CurrentView = new HistoryPage(); break;
                case "SummaryCenter": CurrentView = new SummaryCenterPage(); break;
                case "Settings": CurrentView = new SystemSettingsPage(); break;
            }
        }

        private class NavigateCommandImpl : ICommand
        {
            private readonly Action<object> _execute;

            public NavigateCommandImpl(Action<object> execute)
            {
                _execute = execute;
            }

            /// <summary>
            /// CanExecute is always true, so the event is never raised and its accessors discard
            /// handlers.
            /// </summary>
            public event EventHandler CanExecuteChanged { add { } remove { } }

            public bool CanExecute(object parameter) => true;

            public void Execute(object parameter) => _execute(parameter);
        }
    }
}
