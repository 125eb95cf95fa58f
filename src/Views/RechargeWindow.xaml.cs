/*
 * Shows the device serial number and the remaining service time read from the native library when
 * the window is built; closing it always sets DialogResult to false.
 */
using System.Runtime.InteropServices;
using System.Windows;
using ZenvoVo.UI.Models;

namespace ZenvoVo.UI.Views
{
    /// <summary>
    /// 订阅窗口：显示设备序列号与剩余时长。
    /// 购买时长走厂商的计费服务，这里不重建，因此窗口从不报告购买成功（DialogResult 保持 false）。
    /// </summary>
    public partial class RechargeWindow : Window
    {
        [DllImport("PocNative.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern long PocNative_GetTimeRest();

        public RechargeWindow()
        {
            InitializeComponent();

            SnText.Text = GlobalState.DeviceSn;

            // 与设备页相同：剩余秒数换算为小时和分钟，零或负数显示 0
            long remainingSeconds = PocNative_GetTimeRest();
            if (remainingSeconds < 0) remainingSeconds = 0;
            // Example: 7384 seconds gives 7384 / 3600 = 2 hours and 7384 % 3600 / 60 = 184 / 60 =
            // 3 minutes; leftover seconds are dropped.
            HourText.Text = (remainingSeconds / 3600).ToString();
            MinuteText.Text = (remainingSeconds % 3600 / 60).ToString();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }
    }
}
