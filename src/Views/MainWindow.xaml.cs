/*
 * Runs the main WPF window and connects it to a native library and to Windows messages. The
 * constructor reads version.txt to choose the window, logo and tray icons. On load, it registers a
 * native update callback and starts a device authorization pass. A window hook handles two kinds
 * of message. HID arrival and removal events are filtered by vendor and product ids through the
 * native library. A copy-data message carries a URI that reopens the window and sets the language.
 * Authorization, removal debouncing and update prompts each use a semaphore or flag to avoid
 * overlap, then write results to GlobalState and refresh the current page through the view model.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using ZenvoVo.UI.Services;
using ZenvoVo.UI.Models;

using System.Windows.Media;
using Brushes = System.Windows.Media.Brushes;
using System.Windows.Shapes;

namespace ZenvoVo.UI.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Set while a removal debounce is running, so a second removal message during the wait of
        /// up to four seconds returns at once instead of starting another scan loop. It is read and
        /// written only from handlers that run or resume on the UI thread.
        /// </summary>
        private bool _isHandlingRemoval = false;
        private static readonly object _syncRoot = new object();
        
        // Event Payload Structures
        private struct DEV_BROADCAST_HDR
        {
            /// <summary>
            /// WndProc inspects only dbch_devicetype. It reads this common header first to learn
            /// the payload kind before reading the larger interface layout.
            /// </summary>
            public int dbch_size;
            public int dbch_devicetype;
            public int dbch_reserved;
        }

        /// <summary>
        /// Mirrors the interface variant of the broadcast payload. dbcc_name is marshaled as an
        /// inline buffer of 255 characters, so Marshal.SizeOf counts that buffer and the size sent
        /// at registration covers it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct DEV_BROADCAST_DEVICEINTERFACE
        {
            public int dbcc_size;
            public int dbcc_devicetype;
            public int dbcc_reserved;
            public Guid dbcc_classguid;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 255)]
            public string dbcc_name;
        }

        // The exact GUID for HID Class Devices
        private static readonly Guid GUID_DEVINTERFACE_HID = new Guid("4D1E55B2-F16F-11CF-88CB-001111000030");

        /// <summary>
        /// Registers the window for device-change broadcasts that match a filter. A flags value of
        /// 0 asks Windows to deliver them as window messages to the recipient handle.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern IntPtr RegisterDeviceNotification(IntPtr recipient, IntPtr notificationFilter, int flags);

        // --- 原生 HID 判定引擎 (PocNative.dll) 导入声明 (使用内联 DllImport) ---
        [DllImport("PocNative.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void PocNative_ClearSNCache();

        /// <summary>
        /// Decides from a vendor/product pair whether a changed device belongs to this app. WndProc
        /// calls it before reacting to any arrival or removal.
        /// </summary>
        [DllImport("PocNative.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool PocNative_IsOurDevice(ushort vid, ushort pid);

        /// <summary>
        /// Scans for a device and returns a type. Authorization treats only positive values as a
        /// usable device, while the removal debounce treats any nonzero value as still present.
        /// </summary>
        [DllImport("PocNative.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int PocNative_ScanAndGetDevType();

        [DllImport("PocNative.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool PocNative_RefreshAuth();

        [DllImport("PocNative.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool PocNative_IsKkgEnabled();

        [DllImport("PocNative.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void PocNative_StopRecord();
        
        /// <summary>
        /// StdCall with Unicode strings describes how the native side invokes this delegate, so the
        /// string arguments arrive as UTF-16.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public delegate void OnUpdateAvailableCallback(bool isForce, bool isShow, string version, string url, string log);
        
        [DllImport("PocNative.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void RegisterUpdateCallback(OnUpdateAvailableCallback callback);
        
        /// <summary>
        /// Takes the URL as an ANSI string and returns nothing, so the only path back to the UI is
        /// the callback registered in MainWindow_Loaded.
        /// </summary>
        [DllImport("PocNative.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern void PocNative_CheckUpdate(string updateUrl);

        /// <summary>
        /// Holds the delegate given to RegisterUpdateCallback so the garbage collector cannot
        /// reclaim it while native code may still call through the pointer made from it.
        /// </summary>
        private static OnUpdateAvailableCallback _updateCallback;

        /// <summary>
        /// Tray icon created in InitializeTrayIcon and disposed in OnClosed. Clicking it restores
        /// the window after BackClick has hidden it.
        /// </summary>
        private System.Windows.Forms.NotifyIcon _notifyIcon;
        private System.Uri _activeIconUri; // 当前应用的图标 URI

        [DllImport("PocNative.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void StopAudioEngine();
        /// <summary>
        /// True while an update dialog is open. Both OnUpdateAvailable and ShowUpdateWindow return
        /// early while it is set, so notifications that arrive during the modal dialog are dropped
        /// rather than queued.
        /// </summary>
        private bool _isUpdateUIActive = false;
        /// <summary>
        /// A capacity of one makes SafePerformAuthAsync single-flight: a request that arrives while
        /// another pass runs is skipped, not queued.
        /// </summary>
        private static readonly System.Threading.SemaphoreSlim _authSemaphore = new System.Threading.SemaphoreSlim(1, 1);

        public MainWindow()
        {
            InitializeComponent();
            // ApplyDynamicIcon must run before the logo and tray setup, since both read
            // _activeIconUri and fall back to the default icon when it is still null.
            ApplyDynamicIcon(); // 应用动态图标
            UpdateTopLeftLogo(); // 动态更新顶栏 Logo
            InitializeTrayIcon();
            // Subscribing to the static event reloads the logo on every language switch.
            ZenvoVo.UI.Services.LanguageService.LanguageChanged += UpdateTopLeftLogo;
            
            // Loaded is raised after the constructor finishes, so the view model assigned below
            // already exists when startup auth and URI parsing run.
            Loaded += MainWindow_Loaded;
            this.DataContext = new ZenvoVo.UI.ViewModels.MainWindowViewModel();
        }

        private void InitializeTrayIcon()
        {
            _notifyIcon = new System.Windows.Forms.NotifyIcon();
            
            // Fallback if not loaded yet
            string appName = "ZenvoVo TransBuds";
            // Any read or format failure is swallowed and the default tray text is kept. Because
            // of the break, only the first APP_NAME= line counts.
            try 
            {
                string versionFilePath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "version.txt");
                if (System.IO.File.Exists(versionFilePath))
                {
                    string[] lines = System.IO.File.ReadAllLines(versionFilePath);
                    foreach (string line in lines)
                    {
                        if (line.StartsWith("APP_NAME=")) { appName = line.Substring("APP_NAME=".Length).Trim(); break; }
                    }
                }
            }
            catch { }

            _notifyIcon.Text = appName; 
            
            // Prefers the icon chosen by ApplyDynamicIcon. It falls back to the embedded default
            // when none was chosen or when loading returned null.
            if (_activeIconUri != null)
            {
                var ico = LoadIconFromUri(_activeIconUri);
                if (ico != null) _notifyIcon.Icon = ico;
            }
            
            if (_notifyIcon.Icon == null)
            {
                var icon = LoadIconFromUri(new Uri("pack://application:,,,/Assets/Icons/RennoVex.ico"));
                if (icon != null) _notifyIcon.Icon = icon;
            }
            
            // The tray entry appears only once Visible is set to true.
            _notifyIcon.Visible = true;

            // Only left clicks restore the window; right clicks go to the context menu set below.
            _notifyIcon.MouseClick += (s, e) =>
            {
                if (e.Button == System.Windows.Forms.MouseButtons.Left)
                {
                    ShowAndActivate();
                }
            };

            UpdateTrayMenu();
        }

        /// <summary>
        /// Returns a System.Drawing icon for the tray from a WPF resource URI, or null on any
        /// exception, such as a missing resource or unreadable image. PNG resources are decoded to
        /// a bitmap and converted through an HICON; other files are read directly as icon data. The
        /// extension check ignores case, so ".PNG" also takes the bitmap path.
        /// </summary>
        private System.Drawing.Icon LoadIconFromUri(Uri uri)
        {
            try
            {
                using (var stream = System.Windows.Application.GetResourceStream(uri).Stream)
                {
                    if (uri.ToString().EndsWith(".png", StringComparison.OrdinalIgnoreCase))
                    {
                        using (var bmp = new System.Drawing.Bitmap(stream))
                        {
                            // The bitmap can be disposed here because the icon wraps the separate
                            // HICON handle created from it.
                            return System.Drawing.Icon.FromHandle(bmp.GetHicon());
                        }
                    }
                    else
                    {
                        return new System.Drawing.Icon(stream);
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("LoadIconFromUri error: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Builds a one-item context menu whose item closes the window, which in turn runs
        /// OnClosing and OnClosed and shuts down the app.
        /// </summary>
        private void UpdateTrayMenu()
        {
            if (_notifyIcon == null) return;

            // Keep menu minimal: only "Exit"
            string exitText = ZenvoVo.UI.Services.LanguageService.GetString("Menu_Exit");
            // GetString counts as missing when it returns empty or echoes the key back. The text
            // is then picked from the current language prefix: for example, "ja-JP" gives the
            // Japanese word, and anything without a zh or ja prefix gives "Exit".
            if (string.IsNullOrEmpty(exitText) || exitText == "Menu_Exit")
            {
                string lang = ZenvoVo.UI.Services.LanguageService.CurrentLanguage;
                if (lang.StartsWith("zh")) exitText = "退出";
                else if (lang.StartsWith("ja")) exitText = "終了";
                else exitText = "Exit";
            }

            var contextMenu = new System.Windows.Forms.ContextMenu();
            var exitItem = new System.Windows.Forms.MenuItem(exitText);
            exitItem.Click += (s, e) => this.Close();
            contextMenu.MenuItems.Add(exitItem);
            
            _notifyIcon.ContextMenu = contextMenu;
        }

        /// <summary>
        /// Restores a hidden or minimized window and brings it forward. It is used by the tray
        /// click.
        /// </summary>
        private void ShowAndActivate()
        {
            if (Visibility != Visibility.Visible) Show();
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            
            Activate();
            // Switching Topmost on and straight off lifts the window above the others without
            // leaving it pinned on top.
            Topmost = true;
            Topmost = false;
            Focus();
        }

        /// <summary>
        /// Shows the icon chosen by ApplyDynamicIcon in the title bar, or the default icon when
        /// none was chosen. It runs at construction and on each LanguageChanged event.
        /// </summary>
        private void UpdateTopLeftLogo()
        {
            string logoUri = "pack://application:,,,/Assets/Icons/RennoVex.ico";
            if (_activeIconUri != null)
            {
                logoUri = _activeIconUri.ToString();
            }
            
            try 
            { 
                // A load failure only logs, so the window keeps working with its previous logo.
                if (TopLeftLogo != null)
                {
                    TopLeftLogo.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(logoUri));
                }
            }
            catch (Exception ex) { Trace.WriteLine("UpdateTopLeftLogo error: " + ex.Message); }
        }

        /// <summary>
        /// Reads the first APP_NAME= line of version.txt next to the executable, stores the
        /// matching pack URI in _activeIconUri and sets it as the window icon. Names match without
        /// regard to case. One specific name selects a second icon, and every other name, matched
        /// or not, selects the default icon. With no file, no such line or a read error,
        /// _activeIconUri stays null and callers use their own fallback.
        /// </summary>
        private void ApplyDynamicIcon()
        {
            try
            {
                string versionFilePath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "version.txt");
                if (System.IO.File.Exists(versionFilePath))
                {
                    string[] lines = System.IO.File.ReadAllLines(versionFilePath);
                    foreach (string line in lines)
                    {
                        if (line.StartsWith("APP_NAME="))
                        {
                            string appName = line.Substring("APP_NAME=".Length).Trim();
                            if (appName.Equals("RennoVex", StringComparison.OrdinalIgnoreCase))
                            {
                                _activeIconUri = new Uri("pack://application:,,,/Assets/Icons/RennoVex.ico");
                            }
                            else if (appName.Equals("AI TransBuds", StringComparison.OrdinalIgnoreCase))
                            {
                                _activeIconUri = new Uri("pack://application:,,,/Assets/Icons/Alririo.ico");
                            }
                            else if (appName.IndexOf("ZenvoVo", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                _activeIconUri = new Uri("pack://application:,,,/Assets/Icons/RennoVex.ico");
                            }
                            else
                            {
                                _activeIconUri = new Uri("pack://application:,,,/Assets/Icons/RennoVex.ico");
                            }
                            
                            this.Icon = System.Windows.Media.Imaging.BitmapFrame.Create(_activeIconUri);
                            break;
                        }
                    }
                }
            }
            catch (Exception ex) { Trace.WriteLine("ApplyDynamicIcon error: " + ex.Message); }
        }

        /// <summary>
        /// Blocks switching pages from the sidebar while a translation runs. Other sidebar clicks
        /// are unaffected.
        /// </summary>
        private void Sidebar_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (ZenvoVo.UI.Models.GlobalState.IsTranslating)
            {
                if (e.OriginalSource is DependencyObject src)
                {
                    DependencyObject parent = src;
                    // Clicks usually land on a child element such as text inside the button. The
                    // visual tree is walked upward until a RadioButton or the root is reached, and
                    // clicks on anything else pass through.
                    while (parent != null && !(parent is System.Windows.Controls.RadioButton))
                        parent = System.Windows.Media.VisualTreeHelper.GetParent(parent);

                    if (parent is System.Windows.Controls.RadioButton)
                    {
                        // The ?? fallbacks apply only when GetString returns null; any other
                        // result is shown as given.
                        var alert = new AlertDialogWindow(
                            ZenvoVo.UI.Services.LanguageService.GetString("Msg_WarningTitle") ?? "警告",
                            ZenvoVo.UI.Services.LanguageService.GetString("Msg_OngoingWarning") ?? "识别正在进行中，请先停止识别，再切换模式！",
                            ZenvoVo.UI.Services.LanguageService.GetString("Msg_Confirm") ?? "确认")
                        { Owner = this };
                        alert.ShowDialog();
                        // Marking the preview event handled stops the RadioButton from receiving
                        // the click, so the selected page does not change.
                        e.Handled = true;
                        return;
                    }
                }
            }
        }

        public void ParseAndSyncLanguage(string uriStr)
        {
            try
            {
                if (string.IsNullOrEmpty(uriStr)) return;

                if (this.DataContext is ZenvoVo.UI.ViewModels.MainWindowViewModel vm)
                {
                    // The view switch and menu check happen before the URI is parsed, so they take
                    // effect even when the URI has no query or fails to parse.
                    vm.CurrentView = new DevicePage();
                }
                if (DeviceMenuBtn != null) DeviceMenuBtn.IsChecked = true;

                var uri = new Uri(uriStr);
                string query = uri.Query;
                if (!string.IsNullOrEmpty(query))
                {
                    if (query.StartsWith("?")) query = query.Substring(1);
                    string[] pairs = query.Split('&');
                    foreach (string pair in pairs)
                    {
                        string[] kv = pair.Split('=');
                        if (kv.Length == 2)
                        {
                            string key = kv[0];
                            string val = kv[1];
                            if (key.Equals("lang", StringComparison.OrdinalIgnoreCase))
                            {
                                if (val.Equals("en-US", StringComparison.OrdinalIgnoreCase))
                                    ZenvoVo.UI.Services.LanguageService.SetLanguage("en-US");
                                else if (val.Equals("zh-CN", StringComparison.OrdinalIgnoreCase))
                                    ZenvoVo.UI.Services.LanguageService.SetLanguage("zh-CN");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("ParseAndSyncLanguage error: " + ex.Message);
            }
        }

        /// <summary>
        /// The window handle exists only from this point, so the message hook and HID registration
        /// are set up here rather than in the constructor.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            HwndSource source = PresentationSource.FromVisual(this) as HwndSource;
            if (source != null)
            {
                // Hook into Windows Message Queue to catch HID events
                source.AddHook(WndProc);
                // Registration comes after AddHook, so any device message sent once registration
                // succeeds already reaches WndProc.
                RegisterHIDNotification(source.Handle);
            }
        }

        /// <summary>
        /// Builds a filter for the HID interface class in unmanaged memory, registers it for this
        /// window and frees the buffer once the call returns.
        /// </summary>
        private void RegisterHIDNotification(IntPtr hwnd)
        {
            var db = new DEV_BROADCAST_DEVICEINTERFACE
            {
                dbcc_size = Marshal.SizeOf(typeof(DEV_BROADCAST_DEVICEINTERFACE)),
                dbcc_devicetype = DBT_DEVTYP_DEVICEINTERFACE,
                dbcc_classguid = GUID_DEVINTERFACE_HID
            };

            IntPtr buffer = Marshal.AllocHGlobal(db.dbcc_size);
            Marshal.StructureToPtr(db, buffer, true);

            RegisterDeviceNotification(hwnd, buffer, 0);
            Marshal.FreeHGlobal(buffer);
            Trace.WriteLine("[WPF] 已注册系统 HID 设备变动通知。");
        }

        /// <summary>
        /// Win32 message and event codes used by WndProc and the HID filter.
        /// </summary>
        private const int WM_DEVICECHANGE = 0x0219;
        private const int WM_COPYDATA = 0x004A;
        private const int DBT_DEVICEARRIVAL = 0x8000;
        private const int DBT_DEVICEREMOVECOMPLETE = 0x8004;
        private const int DBT_DEVTYP_DEVICEINTERFACE = 0x00000005;

        /// <summary>
        /// Layout of the data passed with WM_COPYDATA: a caller-chosen tag, a byte count and a
        /// pointer to the payload.
        /// </summary>
        private struct COPYDATASTRUCT
        {
            public IntPtr dwData;
            public int cbData;
            public IntPtr lpData;
        }

        /// <summary>
        /// Window hook for two messages. WM_COPYDATA tagged with dwData 100 carries a UTF-16 URI
        /// that reopens the window and applies its language; other tags are ignored. For
        /// WM_DEVICECHANGE, arrival or removal of a device interface is matched by vendor and
        /// product ids and passed to the async handlers. It returns zero in every case and marks
        /// only the copy-data case handled.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_COPYDATA)
            {
                try
                {
                    COPYDATASTRUCT cds = (COPYDATASTRUCT)Marshal.PtrToStructure(lParam, typeof(COPYDATASTRUCT));
                    if (cds.dwData == (IntPtr)100)
                    {
                        // The payload is read as a UTF-16 string up to its first null character.
                        string uri = Marshal.PtrToStringUni(cds.lpData);
                        // The hook already runs on the UI thread, so this synchronous Invoke
                        // executes the block immediately.
                        this.Dispatcher.Invoke(new Action(() =>
                        {
                            if (Visibility != Visibility.Visible) Show();
                            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
                            Activate();
                            Focus();
                            ParseAndSyncLanguage(uri);
                        }));
                        handled = true;
                    }
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("[WPF] Handle WM_COPYDATA error: " + ex.Message);
                }
            }
            else if (msg == WM_DEVICECHANGE)
            {
                int eventType = wParam.ToInt32();
                if (eventType == DBT_DEVICEARRIVAL || eventType == DBT_DEVICEREMOVECOMPLETE)
                {
                    if (lParam != IntPtr.Zero)
                    {
                        // The common header is read first because other device types carry
                        // different layouts. Only interface broadcasts are then read as the full
                        // interface struct.
                        var hdr = (DEV_BROADCAST_HDR)Marshal.PtrToStructure(lParam, typeof(DEV_BROADCAST_HDR));
                        if (hdr.dbch_devicetype == DBT_DEVTYP_DEVICEINTERFACE)
                        {
                            var devint = (DEV_BROADCAST_DEVICEINTERFACE)Marshal.PtrToStructure(lParam, typeof(DEV_BROADCAST_DEVICEINTERFACE));
                            // Interface names contain ids such as "...VID_1A2B&PID_3C4D...". After
                            // upper-casing, the four hex digits after each marker give vid 0x1A2B
                            // (6699) and pid 0x3C4D (15437). A name that is too short, or has
                            // non-hex digits there, throws and is ignored by the empty catch
                            // below.
                            string name = devint.dbcc_name.ToUpper();
                            int vidIdx = name.IndexOf("VID_");
                            int pidIdx = name.IndexOf("PID_");
                            if (vidIdx != -1 && pidIdx != -1)
                            {
                                try
                                {
                                    ushort vid = Convert.ToUInt16(name.Substring(vidIdx + 4, 4), 16);
                                    ushort pid = Convert.ToUInt16(name.Substring(pidIdx + 4, 4), 16);
                                    
                                    // C++ Double-Check
                                    if (PocNative_IsOurDevice(vid, pid))
                                    {
                                        // Both handlers are async void, so the hook returns
                                        // straight away and the waiting happens on later
                                        // dispatcher turns.
                                        if (eventType == DBT_DEVICEARRIVAL)
                                        {
                                            Trace.WriteLine("[WPF] 自家设备插入，启动就绪检测...");
                                            HandleDeviceArrival();
                                        }
                                        else
                                        {
                                            Trace.WriteLine("[WPF] 自家设备拔出，启动防抖检测...");
                                            HandleDeviceRemoval();
                                        }
                                    }
                                }
                                catch { }
                            }
                        }
                    }
                }
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Fire-and-forget entry from the window hook. SafePerformAuthAsync catches and logs errors
        /// raised inside its body.
        /// </summary>
        private async void HandleDeviceArrival()
        {
            await SafePerformAuthAsync("HID_Event");
        }

        /// <summary>
        /// Runs one authorization pass, tagged "Startup" or "HID_Event". It scans and refreshes
        /// auth on the thread pool, then stores the result in GlobalState, syncs summary settings,
        /// requests an update check and refreshes the UI. A startup pass is skipped once auth has
        /// already succeeded and warns about a missing network. A HID pass waits one second first
        /// and shows a dialog on failure. IsAuthing stays true throughout and is reset in finally.
        /// </summary>
        private async Task SafePerformAuthAsync(string source)
        {
            // A zero timeout makes the wait return false at once when another pass holds the
            // semaphore, so overlapping requests are dropped. The finally below is not reached in
            // that case, so a semaphore that was never taken is not released.
            if (!await _authSemaphore.WaitAsync(0)) 
            {
                System.Diagnostics.Trace.WriteLine($"[WPF] SafePerformAuthAsync ({source}) skipped: another auth task is running.");
                return;
            }
            try
            {
                if (ZenvoVo.UI.Models.GlobalState.IsAuthSuccess && source == "Startup") return;
                
                ZenvoVo.UI.Models.GlobalState.IsAuthing = true;
                System.Diagnostics.Trace.WriteLine($"[WPF] SafePerformAuthAsync START from {source}");
                
                // 设备插入后需要一段稳定期才能确保 SDK 扫描成功
                if (source == "HID_Event") await Task.Delay(1000);

                // Without a network, the pass ends early and leaves IsAuthSuccess as it was. Only
                // the startup pass tells the user.
                if (!System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable())
                {
                    if (source == "Startup")
                    {
                        MessageBox.Show("网络连接不可用，请检查您的网络设置。", "网络错误", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    }
                    return;
                }

                bool authSuccess = await Task.Run(() => 
                {
                    int devType = PocNative_ScanAndGetDevType();
                    // The && short-circuits, so RefreshAuth is not called when the scan returns 0
                    // or less.
                    return (devType > 0) && PocNative_RefreshAuth();
                });

                // The awaits resume on the UI thread the pass started on, so the dialog and
                // GlobalState writes below happen there.
                if (!authSuccess)
                {
                    System.Diagnostics.Trace.WriteLine($"[WPF] SafePerformAuthAsync ({source}): No device or Auth Failed.");
                    ZenvoVo.UI.Models.GlobalState.IsAuthSuccess = false;
                    RefreshUI();

                    if (source == "HID_Event")
                    {
                        var alert = new AlertDialogWindow(
                            ZenvoVo.UI.Services.LanguageService.GetString("Msg_ErrorTitle"), 
                            ZenvoVo.UI.Services.LanguageService.GetString("Msg_AuthFailed"), 
                            ZenvoVo.UI.Services.LanguageService.GetString("Msg_Confirm") ?? "确认")
                        { Owner = Window.GetWindow(this) };
                        // The dialog is modal, so the semaphore stays held until the user
                        // dismisses it, and HID events during that time are skipped.
                        alert.ShowDialog();
                    }
                    return;
                }
                
                ZenvoVo.UI.Models.GlobalState.IsAuthSuccess = true;
                // The feature flag and summary settings are read only after auth succeeds and
                // before the UI refresh, so pages see them when they reload.
                ZenvoVo.UI.Models.GlobalState.IsKkgEnabled = await Task.Run(() => PocNative_IsKkgEnabled());

                // Sync Summary Config from Native
                await Task.Run(() => ZenvoVo.UI.Models.GlobalState.SyncSummaryConfigFromNative());
                
                System.Diagnostics.Trace.WriteLine($"[WPF] SafePerformAuthAsync ({source}): SUCCESS!");
                // The check returns nothing. OnUpdateAvailable is the registered path for its
                // results and does its own dispatcher marshaling.
                PocNative_CheckUpdate("https://updates.example/app/up_app");
                
                RefreshUI();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine($"[WPF] SafePerformAuthAsync ({source}) ERROR: {ex.Message}");
            }
            finally
            {
                ZenvoVo.UI.Models.GlobalState.IsAuthing = false;
                _authSemaphore.Release();
            }
        }

        /// <summary>
        /// Debounces removal by waiting one second, rescanning, and repeating up to four times,
        /// stopping as soon as a scan returns nonzero. For example, if the second scan returns 1,
        /// the loop breaks after about two seconds and nothing is cleared. Only four zero scans in
        /// a row trigger action. During a translation, it stops recording, tells the user and kills
        /// the process. Otherwise, it clears cached data, stops the audio engine and refreshes the
        /// UI.
        /// </summary>
        private async void HandleDeviceRemoval()
        {
            if (_isHandlingRemoval) return;
            _isHandlingRemoval = true;
            try
            {
                // The initial 1 is always overwritten, since the loop runs at least once.
                int devType = 1;
                for (int i = 0; i < 4; i++) // 防抖扫描：4 秒
                {
                    await Task.Delay(1000);
                    devType = PocNative_ScanAndGetDevType();
                    if (devType != 0) break; 
                }

                if (devType == 0)
                {
                    if (ZenvoVo.UI.Models.GlobalState.IsTranslating)
                    {
                        System.Diagnostics.Trace.WriteLine("[WPF] 翻译中检测到设备意外拔出，执行紧急保存并强制关闭应用。");
                        PocNative_ClearSNCache();
                        // Recording stops before the message box and the kill, and Kill ends the
                        // process without running OnClosing or OnClosed.
                        try { PocNative_StopRecord(); } catch { }
                        MessageBox.Show("检测到设备意外断开！\n系统已为您自动保存当前的录音 and 文字记录。\n为保证程序稳定，应用即将关闭，请在重新连接设备后手动开启应用。", "连接中断", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        System.Diagnostics.Process.GetCurrentProcess().Kill();
                        return;
                    }
                    System.Diagnostics.Trace.WriteLine("[WPF] 设备确定拔出，清空缓存。");
                    PocNative_ClearSNCache();
                    try { StopAudioEngine(); } catch { }
                    RefreshUI();
                }
            }
            finally
            {
                // Reset in finally so a later removal can still be handled if a native call
                // throws.
                _isHandlingRemoval = false;
            }
        }

        /// <summary>
        /// Queues a refresh on the application dispatcher, so it can be called from a background
        /// continuation and returns before the work runs. It updates the sidebar's device state,
        /// then reloads the current page. The device page rereads the device, translation pages
        /// reload their language lists and watermark, and any other view is left alone.
        /// </summary>
        private void RefreshUI()
        {
            Application.Current.Dispatcher.InvokeAsync(() =>
            {
                var vm = this.DataContext as ZenvoVo.UI.ViewModels.MainWindowViewModel;
                if (vm == null) return;

                // Update sidebar reactive state
                vm.NotifyDeviceConnectedChanged();

                if (vm.CurrentView is DevicePage page) 
                {
                    page.RefreshDevice();
                }
                else 
                {
                    // Refresh language availability and watermark for all reactive pages
                    switch (vm.CurrentView)
                    {
                        case CallMeetingPage p: p.LoadAvailableLanguages(); p.UpdateWatermark(); break;
                        case LiveStreamPage l: l.LoadAvailableLanguages(); l.UpdateWatermark(); break;
                        case MovieTranslationPage m: m.LoadAvailableLanguages(); m.UpdateWatermark(); break;
                        case MeetingRecordPage mr: mr.LoadAvailableLanguages(); mr.UpdateWatermark(); break;
                        case ListenTranPage lt: lt.LoadAvailableLanguages(); lt.UpdateWatermark(); break;
                    }
                }
            });
        }

        /// <summary>
        /// Called from native code and may arrive off the UI thread, so all GlobalState writes and
        /// dialogs are moved onto the dispatcher. A forced update opens the dialog. A shown update
        /// opens the dialog once and then sets the badge. Otherwise, only the badge is set.
        /// </summary>
        private void OnUpdateAvailable(bool isForce, bool isShow, string version, string url, string log)
        {
            // This check runs on the caller's thread and drops notifications while an update
            // dialog is open.
            if (_isUpdateUIActive) return;
            
            this.Dispatcher.InvokeAsync(() =>
            {
                ZenvoVo.UI.Models.GlobalState.HasNewVersion = true;
                ZenvoVo.UI.Models.GlobalState.UpdateVersion = version;
                ZenvoVo.UI.Models.GlobalState.UpdateUrl = url;
                ZenvoVo.UI.Models.GlobalState.UpdateLog = log;
                ZenvoVo.UI.Models.GlobalState.IsForceUpdate = isForce;
                ZenvoVo.UI.Models.GlobalState.IsShowUpdate = isShow;

                if (isForce)
                {
                    ShowUpdateWindow(true);
                }
                else if (isShow)
                {
                    // 普通更新：弹窗强制弹出一次
                    ShowUpdateWindow(false);
                    // The badge is set only after the modal dialog closes, because
                    // ShowUpdateWindow blocks until then.
                    ShowUpdateBadge();
                }
                else
                {
                    // 静默更新：仅显示红点, 依赖下一次被动访问触发弹窗
                    ShowUpdateBadge();
                }
            });
        }

        /// <summary>
        /// Logs the version and asks the view model to show its update marker. Nothing happens if
        /// the DataContext is not the main view model.
        /// </summary>
        private void ShowUpdateBadge()
        {
            System.Diagnostics.Trace.WriteLine($"[Updater] 发现新版本 (静默/非强制): {ZenvoVo.UI.Models.GlobalState.UpdateVersion}");
            if (this.DataContext is ZenvoVo.UI.ViewModels.MainWindowViewModel vm)
            {
                vm.NotifyUpdateBadge();
            }
        }

        /// <summary>
        /// Opens the update dialog modally with the version, notes and URL from GlobalState. The
        /// flag is set before the dialog and cleared in finally. Calls made while the dialog is
        /// open return at once, and a dialog that throws does not block later prompts.
        /// </summary>
        private void ShowUpdateWindow(bool isForce)
        {
            if (_isUpdateUIActive) return;
            _isUpdateUIActive = true;

            try
            {
                System.Diagnostics.Trace.WriteLine($"[Updater] 弹出更新窗口: Force={isForce}");
                var uw = new UpdateWindow(GlobalState.UpdateVersion, GlobalState.UpdateLog, GlobalState.UpdateUrl, isForce)
                {
                    Owner = this
                };
                uw.ShowDialog();
            }
            finally
            {
                _isUpdateUIActive = false;
            }
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // 1. Register Callback
            _updateCallback = OnUpdateAvailable;
            // Registering first means the callback is in place before the auth pass can request an
            // update check.
            RegisterUpdateCallback(_updateCallback);

            // 2. Perform Auth
            PerformGlobalAuth(); 
            
            // PerformGlobalAuth does not wait for the pass to finish, so a startup URI is applied
            // while authorization may still be running.
            if (!string.IsNullOrEmpty(App.StartupUriString))
            {
                ParseAndSyncLanguage(App.StartupUriString);
            }
        }

        /// <summary>
        /// Starts the startup pass without awaiting it. The task is discarded, and its errors are
        /// caught and logged inside SafePerformAuthAsync.
        /// </summary>
        private void PerformGlobalAuth()
        {
            _ = SafePerformAuthAsync("Startup");
        }

        /// <summary>
        /// Custom title bar: a double click toggles between maximized and normal, and any other
        /// press starts a window drag.
        /// </summary>
        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount == 2)
            {
                if (this.WindowState == WindowState.Maximized)
                    this.WindowState = WindowState.Normal;
                else
                    this.WindowState = WindowState.Maximized;
            }
            else
            {
                this.DragMove();
            }
        }

        private void MinimizeClick(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        private void MaximizeClick(object sender, RoutedEventArgs e)
        {
            if (this.WindowState == WindowState.Maximized)
            {
                this.WindowState = WindowState.Normal;
            }
            else
            {
                this.WindowState = WindowState.Maximized;
            }
        }

        /// <summary>
        /// Hands control back to a companion app through a custom URI scheme and hides this window,
        /// which stays reachable from the tray. en-US and ja-JP both send en-US, and every other
        /// language sends zh-CN. If the shell cannot launch the URI, the window closes instead,
        /// which shuts the app down.
        /// </summary>
        private void BackClick(object sender, RoutedEventArgs e)
        {
            // Navigate back to the main application instead of closing directly
            // 点击返回时，根据当前程序界面的语言设置（中文/英文）传递语言参数
            try
            {
                string targetLang = "zh-CN";
                string currentLang = ZenvoVo.UI.Services.LanguageService.CurrentLanguage;
                if (currentLang == "en-US" || currentLang == "ja-JP")
                {
                    targetLang = "en-US";
                }

                string uri = $"rennovex://open?from=NorteBex&lang={targetLang}";
                // UseShellExecute lets Windows resolve the URI scheme to its registered handler
                // rather than treating it as a file to run.
                Process.Start(new ProcessStartInfo { FileName = uri, UseShellExecute = true });
                Hide();
            }
            catch (Exception ex)
            {
                Trace.WriteLine("BackClick error: " + ex.Message);
                Close();
            }
        }

        private void CloseClick(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Sets the exiting flag first, stops recording only while translating and always stops the
        /// audio engine. Errors from both native calls are swallowed so they cannot block closing.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            // 息屏/关闭保护：在程序关闭前如果检测到还在翻译或录音，安全停止硬件引擎并保存回调数据
            ZenvoVo.UI.Models.GlobalState.IsApplicationExiting = true;
            if (ZenvoVo.UI.Models.GlobalState.IsTranslating)
            {
                try { PocNative_StopRecord(); } catch { }
            }
            try { StopAudioEngine(); } catch { }

            base.OnClosing(e);
        }

        /// <summary>
        /// The tray icon is hidden before disposal, so it is not left behind in the notification
        /// area. Application.Current.Shutdown then ends the app after this window closes.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            if (_notifyIcon != null)
            {
                _notifyIcon.Visible = false;
                _notifyIcon.Dispose();
                _notifyIcon = null;
            }

            base.OnClosed(e);
            Application.Current.Shutdown();
        }
        
        /// <summary>
        /// Opens the recharge dialog modally and refreshes pages only when it returns true.
        /// Cancelling or closing the dialog leaves the UI as it is.
        /// </summary>
        private void Subscription_Click(object sender, RoutedEventArgs e)
        {
            var rw = new RechargeWindow { Owner = this };
            if (rw.ShowDialog() == true) { RefreshUI(); }
        }
    }
}
