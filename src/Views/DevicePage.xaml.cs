/*
 * Shows the device serial number, connection status and remaining time, read through native
 * PocNative.dll exports. The constructor and RefreshDevice both run LoadDeviceInfo. It stores the
 * serial in GlobalState, has GlobalState sync summary settings from native code, and then sets the
 * texts, the status dot colour and the device image. Any exception from the native calls or the UI
 * updates switches the page to an error display. The copy button puts the displayed serial on the
 * clipboard.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

using System.Windows.Threading;
using System.Runtime.InteropServices;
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
    /// DevicePage.xaml 的交互逻辑
    /// </summary>
    public partial class DevicePage : System.Windows.Controls.UserControl
    {
        private const string DllName = "PocNative.dll";

        /// <summary>
        /// Cdecl imports; the serial getter returns a pointer that LoadDeviceInfo reads as an ANSI
        /// string.
        /// </summary>
        [DllImport("PocNative.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr PocNative_GetDeviceSN();

        [DllImport("PocNative.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void PocNative_ClearSNCache();
        
        [DllImport("PocNative.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool PocNative_RefreshAuth();

        [DllImport("PocNative.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern long PocNative_GetTimeRest();
        
        public DevicePage()
        {
            InitializeComponent();
            LoadDeviceInfo();
        }

        private void LoadDeviceInfo()
        {
            try
            {
                var snPtr = PocNative_GetDeviceSN();
                // PtrToStringAnsi returns null for a null pointer, and the empty check then maps
                // that to UNKNOWN_SN.
                string sn = Marshal.PtrToStringAnsi(snPtr);

                ZenvoVo.UI.Models.GlobalState.DeviceSn = string.IsNullOrEmpty(sn) ? "UNKNOWN_SN" : sn;
                SnTextBlock.Text = ZenvoVo.UI.Models.GlobalState.DeviceSn;

                ZenvoVo.UI.Models.GlobalState.SyncSummaryConfigFromNative();

                // The raw serial counts as absent when it is empty, equals the native no-device
                // message, or is shorter than four characters. In that case the time is shown as
                // zero and the disconnected icon is used, and the remaining time is never queried.
                if (string.IsNullOrEmpty(sn) || sn == "未检测到设备" || sn.Length < 4)
                {
                    if (HourText != null) HourText.Text = "0";
                    if (MinuteText != null) MinuteText.Text = "0";
                    StatusTextBlock.Text = ZenvoVo.UI.Services.LanguageService.GetString("Dev_DeviceDisconnected");
                    StatusDot.Fill = System.Windows.Media.Brushes.Gray;
                    if (StaticDeviceImage != null)
                        StaticDeviceImage.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/Icons/device_disconnect.png"));
                }
                else
                {
                    long remainingSeconds = PocNative_GetTimeRest();
                    if (remainingSeconds > 0)
                    {
                        // Example: 7384 seconds gives 2 hours, and 184 / 60 gives 3 minutes;
                        // leftover seconds are dropped.
                        long hours = remainingSeconds / 3600;
                        long minutes = (remainingSeconds % 3600) / 60;
                        if (HourText != null) HourText.Text = hours.ToString();
                        if (MinuteText != null) MinuteText.Text = minutes.ToString();
                    }
                    else
                    {
                        // Zero or negative values display as 0 hours, 0 minutes.
                        if (HourText != null) HourText.Text = "0";
                        if (MinuteText != null) MinuteText.Text = "0";
                    }
                    
                    StatusTextBlock.Text = ZenvoVo.UI.Services.LanguageService.GetString("Dev_DeviceConnected");
                    StatusDot.Fill = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFrom("#52C41A");
                    if (StaticDeviceImage != null)
                        StaticDeviceImage.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/Icons/device_connect.png"));
                }
            }
            catch (Exception)
            {
                // The error state changes the texts and the dot colour, but keeps the hour, minute
                // and image values from any earlier load.
                SnTextBlock.Text = ZenvoVo.UI.Services.LanguageService.GetString("Dev_ServiceError");
                StatusTextBlock.Text = ZenvoVo.UI.Services.LanguageService.GetString("Dev_DriverError");
                StatusDot.Fill = System.Windows.Media.Brushes.Red;
            }
        }
        
        /// <summary>
        /// Re-runs the full native query and display update.
        /// </summary>
        public void RefreshDevice()
        {
            LoadDeviceInfo();
        }

        private void Copy_SN_Click(object sender, RoutedEventArgs e)
        {
            if (SnTextBlock != null && !string.IsNullOrEmpty(SnTextBlock.Text))
            {
                // Clipboard access can throw when another process holds the clipboard; such
                // failures are ignored.
                try { Clipboard.SetText(SnTextBlock.Text); } catch {}
            }
        }
    }
}
