/*
 * Appends one timestamped line per user action to a text file, creating the folder when needed;
 * failures are only traced and never reach the caller.
 */
using System;
using System.IO;

namespace ZenvoVo.UI.Services
{
    /// <summary>
    /// 用户操作日志：每次操作追加一行带时间的记录到 %AppData%\RennoVex\ActionLog.txt
    /// </summary>
    public static class ActionLogger
    {
        private static readonly object _lock = new object();

        public static void Log(string action, string category, string detail)
        {
            try
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RennoVex");
                string line = string.Format("[{0:yyyy-MM-dd HH:mm:ss}] [{1}] {2}: {3}{4}", DateTime.Now, category, action, detail, Environment.NewLine);
                // The lock keeps concurrent calls in this process from interleaving or colliding
                // on the file.
                lock (_lock)
                {
                    Directory.CreateDirectory(dir);
                    File.AppendAllText(Path.Combine(dir, "ActionLog.txt"), line);
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("写入操作日志失败: " + ex.Message);
            }
        }
    }
}
