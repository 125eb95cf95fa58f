/*
 * Turns start-at-logon on or off by writing or deleting a value under the current user's Run key,
 * and reports it as enabled only when that value points at the running executable.
 */
using System;
using Microsoft.Win32;

namespace ZenvoVo.UI.Services
{
    /// <summary>
    /// 开机自启：当前用户 Run 注册表项中以本程序路径登记
    /// </summary>
    public static class AutoStartHelper
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string ValueName = "ZenvoVo TransBuds";

        private static string ExePath => System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;

        public static bool IsAutoStartEnabled()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(RunKey, false))
                {
                    string value = key?.GetValue(ValueName) as string;
                    // The value is written quoted, so quotes are trimmed before a case-insensitive
                    // path comparison; moving the executable makes this false.
                    return value != null && value.Trim('"').Equals(ExePath, StringComparison.OrdinalIgnoreCase);
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("读取开机自启状态失败: " + ex.Message);
                return false;
            }
        }

        public static void SetAutoStart(bool enable)
        {
            try
            {
                // CreateSubKey opens the key if it exists or creates it; deleting with
                // throwOnMissingValue false makes disabling an absent entry a no-op.
                using (var key = Registry.CurrentUser.CreateSubKey(RunKey))
                {
                    if (enable)
                        key.SetValue(ValueName, "\"" + ExePath + "\"");
                    else
                        key.DeleteValue(ValueName, false);
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("设置开机自启失败: " + ex.Message);
            }
        }
    }
}
