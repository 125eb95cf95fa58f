/*
 * Holds process-wide application state in static properties and bridges to a native library for
 * device, version, logging and AI summary settings. The native getters return pointers to ANSI
 * strings, which the public members turn into managed strings, using empty text or a placeholder
 * when a pointer is zero. The device serial number comes from the native library through
 * IsDeviceConnected or SyncSummaryConfigFromNative and goes into the DeviceSn setter, which
 * rewrites it into a customer-format number. SyncSummaryConfigFromNative fills SummaryConfig and
 * the logging fields before it asks App to toggle logging, so those fields are set before that
 * call reads them.
 */
using System;
using System.Runtime.InteropServices;

namespace ZenvoVo.UI.Models
{
    public static class GlobalState
    {
        /// <summary>
        /// Backing field for IsTranslating; only the property setter should write it, so that
        /// listeners are notified.
        /// </summary>
        private static bool _isTranslating;
        
        // Native methods for AI Summary configurations (returning IntPtr, converted to strings manually)
        [DllImport("PocNative.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern IntPtr PocNative_GetSummaryEngine();

        [DllImport("PocNative.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern IntPtr PocNative_GetSummaryUrl();

        [DllImport("PocNative.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern IntPtr PocNative_GetSummaryQuotaUrl();

        /// <summary>
        /// Returns bool with the default P/Invoke marshalling, which reads a four-byte Win32 BOOL
        /// from the native side.
        /// </summary>
        [DllImport("PocNative.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool PocNative_GetLogDebug();

        [DllImport("PocNative.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern IntPtr PocNative_GetLogDebugUrl();

        [DllImport("PocNative.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern IntPtr PocNative_GetAppVersion();

        /// <summary>
        /// Unlike the getters, this entry point takes wide UTF-16 strings, so callers pass managed
        /// strings directly.
        /// </summary>
        [DllImport("PocNative.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern void PocNative_InitializeAppInfo(int appCode, int appCodeDebug, [MarshalAs(UnmanagedType.LPWStr)] string appVersion, [MarshalAs(UnmanagedType.LPWStr)] string appName);
        
        /// <summary>
        /// Public so other code can poll the serial number; the result is an ANSI string pointer
        /// that may be zero, which callers here check before reading.
        /// </summary>
        [DllImport("PocNative.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern IntPtr PocNative_GetDeviceSN();

        /// <summary>
        /// Raised synchronously on the setter's thread, and only when IsTranslating actually
        /// changes.
        /// </summary>
        public static event Action IsTranslatingChanged;

        public static bool IsTranslating
        {
            get { return _isTranslating; }
            set
            {
                // The equality check suppresses the event for repeated writes of the same value,
                // so setting true twice raises it once.
                if (_isTranslating != value)
                {
                    _isTranslating = value;
                    IsTranslatingChanged?.Invoke();
                }
            }
        }

        public static bool IsAuthSuccess { get; set; }
        public static bool IsAuthing { get; set; }
        public static bool IsKkgEnabled { get; set; }
        
        public static bool HasNewVersion { get; set; }
        public static string UpdateVersion { get; set; }
        public static string UpdateUrl { get; set; }
        public static string UpdateLog { get; set; }
        public static bool IsForceUpdate { get; set; }
        public static bool IsShowUpdate { get; set; }

        // AI 总结 API 的动态配置
        public static SummaryApiConfig SummaryConfig { get; set; }

        // 诊断与日志配置
        public static bool LogDebug { get; set; }
        public static string LogDebugUrl { get; set; }

        // 设备序列号 (SN)
        private static string _deviceSn = "UNKNOWN_SN";
        /// <summary>
        /// Every write goes through ConvertRawSnToCustomerSn, so reads return whatever that method
        /// produced rather than the raw text.
        /// </summary>
        public static string DeviceSn
        {
            get { return _deviceSn; }
            set
            {
                _deviceSn = ConvertRawSnToCustomerSn(value);
            }
        }

        /// <summary>
        /// Rewrites a raw serial into a 12-character customer serial: T, a city letter, a two-digit
        /// year, a two-digit week, 31 and the last four characters of the 12-character block that
        /// starts at GTBF. Null or empty input comes back unchanged. A missing prefix or a
        /// too-short tail returns the trimmed, upper-cased text. A non-letter week code or any
        /// exception returns the original raw input.
        /// </summary>
        public static string ConvertRawSnToCustomerSn(string rawSn)
        {
            if (string.IsNullOrEmpty(rawSn))
            {
                return rawSn;
            }

            try
            {
                string cleanSn = rawSn.Trim().Replace("\0", "").ToUpper();
                
                // Step 1: Locate and clean prefix
                int index = cleanSn.IndexOf("GTBF");
                if (index == -1)
                {
                    System.Diagnostics.Trace.WriteLine("[ConvertRawSnToCustomerSn] Prefix 'GTBF' not found in: '" + cleanSn + "'");
                    return cleanSn;
                }
                
                // Needs 12 characters from the prefix onward; for example, "XXGTBFAB051234" has
                // the prefix at index 2 and length 14, so it is cut to "GTBFAB051234" and any text
                // after the block is dropped.
                if (cleanSn.Length >= (index + 12))
                {
                    cleanSn = cleanSn.Substring(index, 12);
                }
                else
                {
                    System.Diagnostics.Trace.WriteLine("[ConvertRawSnToCustomerSn] String starting with 'GTBF' is too short (" + cleanSn.Length + " chars): '" + cleanSn + "'");
                    return cleanSn;
                }
                
                // Fixed offsets inside the 12-character block: 4-5 hold the week code, 6-7 the
                // city number and 8-11 the customer digits; for "GTBFAB051234" these are "AB",
                // "05" and "1234".
                string encodedWeekAA = cleanSn.Substring(4, 2);
                string encodedCityPos = cleanSn.Substring(6, 2);
                string custBCD = cleanSn.Substring(8, 4);
                
                // Step 2: Decode City letter from encodedCityPos
                char cityChar = 'P';
                int cityNum;
                // City number 1 maps to A and 26 to Z, so "05" gives E; anything non-numeric or
                // out of range keeps the default P.
                if (int.TryParse(encodedCityPos, out cityNum) && cityNum >= 1 && cityNum <= 26)
                {
                    cityChar = (char)('A' + cityNum - 1);
                }
                
                // Step 3: Decode Year & Week from encodedWeekAA (A-Z pairs over 26x26 week periods)
                char char1 = encodedWeekAA[0];
                char char2 = encodedWeekAA[1];
                
                // Both week-code characters must be letters A to Z; because the text was
                // upper-cased first, lower-case input also passes.
                if (char1 >= 'A' && char1 <= 'Z' && char2 >= 'A' && char2 <= 'Z')
                {
                    int val1 = char1 - 'A';
                    int val2 = char2 - 'A';
                    // Reads the pair as a base-26 count of weeks from 0 to 675; "AB" is 0*26+1 = 1
                    // week.
                    int totalWeeksAnchored = (val1 * 26) + val2;
                    
                    // Base date = 2020-05-17; the cycle's Monday is the day after
                    DateTime baseSunday = new DateTime(2020, 5, 17);
                    // Adding whole weeks keeps the base date's weekday, so the extra day gives
                    // every code the same weekday; for "AB" the result is eight days after the
                    // base.
                    DateTime cycleDay = baseSunday.AddDays(totalWeeksAnchored * 7).AddDays(1);
                    
                    // Step 3.2: Shift into mid-week to determine the year and the week number
                    DayOfWeek actualDow = cycleDay.DayOfWeek;
                    // If the computed day is Monday to Wednesday, it moves forward three days. The
                    // year and the week-of-year lookup then read the same mid-week day, so both
                    // stay right around year boundaries.
                    if (actualDow >= DayOfWeek.Monday && actualDow <= DayOfWeek.Wednesday)
                    {
                        cycleDay = cycleDay.AddDays(3);
                    }
                    // The year is taken from the shifted day, the same day the week number is
                    // computed from.
                    int yearVal = cycleDay.Year;
                    
                    // FirstFourDayWeek with Monday as the first day numbers the weeks in ISO
                    // style, where week 1 holds at least four days of the new year.
                    int weekNum = System.Globalization.CultureInfo.InvariantCulture.Calendar.GetWeekOfYear(
                        cycleDay,
                        System.Globalization.CalendarWeekRule.FirstFourDayWeek,
                        DayOfWeek.Monday);
                    
                    // Keeps the last two digits, zero-padded, so both parts are two characters and
                    // the result stays 12 characters long; week 3 becomes "03".
                    string yearStr = (yearVal % 100).ToString("D2");
                    string weekStr = weekNum.ToString("D2");
                    
                    // Step 4: Hardcode middle structure '31' and concatenate to form the final Customer SN
                    string customerSn = string.Format("T{0}{1}{2}31{3}", cityChar, yearStr, weekStr, custBCD);
                    System.Diagnostics.Trace.WriteLine(string.Format("[ConvertRawSnToCustomerSn] Converted '{0}' -> '{1}'", cleanSn, customerSn));
                    return customerSn;
                }
                else
                {
                    // Falls through to the final return, which gives back rawSn rather than the
                    // cleaned text.
                    System.Diagnostics.Trace.WriteLine(string.Format("[ConvertRawSnToCustomerSn] AA section contains non-letters: '{0}' in cleanSn: '{1}'", encodedWeekAA, cleanSn));
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(string.Format("[ConvertRawSnToCustomerSn] Exception converting '{0}': {1}", rawSn, ex.Message));
            }
            
            return rawSn;
        }

        // Property to track whether the app is completely shutting down
        public static bool IsApplicationExiting { get; set; } = false;

        /// <summary>
        /// 检查当前是否有设备连接并且是否能获取 SN 序列号
        /// </summary>
        public static bool IsDeviceConnected()
        {
            try
            {
                // Polls the native library on every call, so each check also refreshes DeviceSn as
                // a side effect.
                IntPtr ptr = PocNative_GetDeviceSN();
                if (ptr == IntPtr.Zero) 
                {
                    // Writes the field directly, so the placeholder is stored as is without going
                    // through conversion.
                    _deviceSn = "UNKNOWN_SN";
                    return false;
                }

                string sn = Marshal.PtrToStringAnsi(ptr);
                
                // 如果未检测到设备，或者返回空值，或者长度小于 4（非法设备，触发后台定时连接检测机制），则返回未连接且重置 SN
                bool connected = !string.IsNullOrEmpty(sn) && sn != "未检测到设备" && sn.Length >= 4;
                // Text shorter than four characters, or the native no-device text, counts as
                // disconnected; a three-character reply, for example, resets the serial to the
                // placeholder.
                if (!connected)
                {
                    _deviceSn = "UNKNOWN_SN";
                }
                else
                {
                    // Goes through the setter, so the stored serial is the converted customer
                    // form.
                    DeviceSn = sn;
                }
                return connected;
            }
            catch
            {
                // Any native failure, such as a library that cannot be loaded, reports
                // disconnected but leaves the previous serial untouched.
                return false;
            }
        }
        /// <summary>
        /// 动态获取底层应用版本号
        /// </summary>
        public static string AppVersionString
        {
            // Recomputed on every read: the version file next to the executable wins when it
            // yields all four parts, then the native version, then a fixed fallback.
            get
            {
                try
                {
                    string versionPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "version.txt");
                    if (System.IO.File.Exists(versionPath))
                    {
                        string major = "", minor = "", patch = "", build = "";
                        foreach (string line in System.IO.File.ReadAllLines(versionPath))
                        {
                            string trimmed = line.Trim();
                            if (trimmed.StartsWith("MAJOR="))
                                major = trimmed.Substring("MAJOR=".Length).Trim();
                            else if (trimmed.StartsWith("MINOR="))
                                minor = trimmed.Substring("MINOR=".Length).Trim();
                            else if (trimmed.StartsWith("PATCH="))
                                patch = trimmed.Substring("PATCH=".Length).Trim();
                            else if (trimmed.StartsWith("BUILD="))
                                build = trimmed.Substring("BUILD=".Length).Trim();
                        }

                        // A missing or empty key makes the file count as unusable and falls
                        // through to the native value.
                        if (!string.IsNullOrEmpty(major) && !string.IsNullOrEmpty(minor) && 
                            !string.IsNullOrEmpty(patch) && !string.IsNullOrEmpty(build))
                        {
                            return $"Version {major}.{minor}.{patch}.{build}";
                        }
                    }
                }
                catch { }

                // 兼容方案：从动态库获取版本号
                try
                {
                    IntPtr ptr = PocNative_GetAppVersion();
                    if (ptr != IntPtr.Zero)
                    {
                        string version = Marshal.PtrToStringAnsi(ptr);
                        return $"Version {version}";
                    }
                }
                catch { }

                return "Version Unknown";
            }
        }

        /// <summary>
        /// 启动时或需要时，从底层 DLL 加载 AI 总结配置到 GlobalState
        /// </summary>
        public static void SyncSummaryConfigFromNative()
        {
            // If any native call here throws, the outer catch traces it and skips the rest,
            // including the logging toggle; fields assigned before the failure keep their new
            // values.
            try
            {
                IntPtr enginePtr = PocNative_GetSummaryEngine();
                IntPtr urlPtr = PocNative_GetSummaryUrl();
                IntPtr quotaUrlPtr = PocNative_GetSummaryQuotaUrl();

                // Replaces the whole config object instead of changing it, and turns a zero
                // pointer into an empty string, so its fields are not null after this assignment.
                SummaryConfig = new SummaryApiConfig
                {
                    Engine = (enginePtr != IntPtr.Zero) ? Marshal.PtrToStringAnsi(enginePtr) : "",
                    SummaryUrl = (urlPtr != IntPtr.Zero) ? Marshal.PtrToStringAnsi(urlPtr) : "",
                    QuotaUrl = (quotaUrlPtr != IntPtr.Zero) ? Marshal.PtrToStringAnsi(quotaUrlPtr) : ""
                };

                // 同步日志及诊断开关
                LogDebug = PocNative_GetLogDebug();
                IntPtr logDebugUrlPtr = PocNative_GetLogDebugUrl();
                LogDebugUrl = (logDebugUrlPtr != IntPtr.Zero) ? Marshal.PtrToStringAnsi(logDebugUrlPtr) : "";

                // 同时同步设备 SN
                try
                {
                    // The serial sync has its own try block, so a failure here does not stop the
                    // logging toggle below; an empty or zero result leaves the current DeviceSn in
                    // place.
                    IntPtr snPtr = PocNative_GetDeviceSN();
                    if (snPtr != IntPtr.Zero)
                    {
                        string sn = Marshal.PtrToStringAnsi(snPtr);
                        if (!string.IsNullOrEmpty(sn))
                        {
                            DeviceSn = sn;
                        }
                    }
                }
                catch { }

                // 打开/关闭日志采集
                App.CheckAndEnableLogging();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("同步底层 AI 总结配置失败: " + ex.Message);
            }
        }
    }
}
