/*
 * Enforces a single running instance with a named mutex. A second launch forwards its first
 * command-line argument to the running main window through WM_COPYDATA and exits before any window
 * opens. The first launch migrates old data and then shows MainWindow, which later parses
 * StartupUriString. CheckAndEnableLogging attaches or detaches a daily Trace file listener to
 * match GlobalState.LogDebug, and repeated calls change nothing once the two agree.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using ZenvoVo.UI.Models;
using ZenvoVo.UI.Services;
using ZenvoVo.UI.Views;

namespace ZenvoVo.UI
{
    public partial class App : Application
    {
        /// <summary>
        /// 启动参数中的 URI（如 rennovex://open?lang=en-US），由 MainWindow 加载后解析
        /// </summary>
        public static string StartupUriString { get; private set; }

        private const int WM_COPYDATA = 0x004A;
        /// <summary>
        /// FindWindow matches this caption exactly, so it must equal the main window's title; if no
        /// window matches, the URI is dropped and the second instance still exits.
        /// </summary>
        private const string MainWindowTitle = "ZenvoVo TransBuds";
        /// <summary>
        /// Held in a static field so the mutex stays referenced for the whole life of the process.
        /// </summary>
        private static Mutex _singleInstanceMutex;
        private static TextWriterTraceListener _fileListener;

        private struct COPYDATASTRUCT
        {
            public IntPtr dwData;
            public int cbData;
            public IntPtr lpData;
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, ref COPYDATASTRUCT lParam);

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            StartupUriString = e.Args.Length > 0 ? e.Args[0] : null;

            // 单实例：已有实例运行时，把启动 URI 交给它的主窗口后退出
            bool createdNew;
            _singleInstanceMutex = new Mutex(true, "ZenvoVo.UI.SingleInstance", out createdNew);
            if (!createdNew)
            {
                // A missing argument is sent as an empty string, so the running instance still
                // receives a message.
                SendUriToRunningInstance(StartupUriString ?? "");
                Shutdown();
                return;
            }

            MigrationService.MigrateOldData();

            new MainWindow().Show();
        }

        private static void SendUriToRunningInstance(string uri)
        {
            IntPtr hwnd = FindWindow(null, MainWindowTitle);
            if (hwnd == IntPtr.Zero) return;

            // dwData = 100，UTF-16 文本（含结尾 \0），与 MainWindow.WndProc 的读取方式一致
            IntPtr buffer = Marshal.StringToHGlobalUni(uri);
            try
            {
                // cbData counts bytes including the terminator: "abc" gives (3 + 1) * 2 = 8.
                var cds = new COPYDATASTRUCT { dwData = (IntPtr)100, cbData = (uri.Length + 1) * 2, lpData = buffer };
                // SendMessage returns only after the target window has handled the message, so the
                // buffer is freed after the receiver has read it.
                SendMessage(hwnd, WM_COPYDATA, IntPtr.Zero, ref cds);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        /// <summary>
        /// GlobalState.LogDebug 为 true 时把 Trace 输出同时写入 %AppData%\RennoVex\Logs 下的日志文件，为 false 时移除
        /// </summary>
        public static void CheckAndEnableLogging()
        {
            if (GlobalState.LogDebug && _fileListener == null)
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RennoVex", "Logs");
                Directory.CreateDirectory(dir);
                // The date in the file name is taken when the listener is created, so a session
                // running past midnight keeps writing to the first day's file.
                _fileListener = new TextWriterTraceListener(Path.Combine(dir, $"debug_{DateTime.Now:yyyyMMdd}.log"));
                Trace.Listeners.Add(_fileListener);
                Trace.AutoFlush = true;
            }
            else if (!GlobalState.LogDebug && _fileListener != null)
            {
                Trace.Listeners.Remove(_fileListener);
                _fileListener.Close();
                _fileListener = null;
            }
        }
    }
}
