/*
 * Tests how a raw device serial becomes the customer-facing form, how device presence is read from
 * the POCNATIVE_SN environment variable, and how the version string is built from version.txt.
 * GlobalState is static and the environment is process-wide, so the tests restore what they
 * change.
 */
using System;
using System.IO;
using Xunit;
using ZenvoVo.UI.Models;

namespace ZenvoVo.UI.Tests
{
    public class GlobalStateTests
    {
        // DK = 3*26+10 = 88 周：2020-05-17 + 88*7 + 1 = 2022-01-24（周一），ISO 第 4 周；城市 26 → Z，00 → P
        [Theory]
        [InlineData("  sn:gtbfdk260042x\0", "TZ2204310042")]   // 完整序列号（前缀前后有杂字符）
        [InlineData("GTBFDK000042", "TP2204310042")]           // 城市码越界 → P
        [InlineData("GTBFJH000042", "TP2501310042")]           // JH = 241 周：周一 2024-12-30，周四 2025-01-02 → 25 年第 1 周
        [InlineData(" abc123\0", "ABC123")]                    // 无前缀：清理后的大写文本
        [InlineData(" gtbfdk26 ", "GTBFDK26")]                 // 前缀后不足 12 位
        [InlineData(" gtbf1k260042 ", " gtbf1k260042 ")]       // 周码非字母：原样返回
        [InlineData("", "")]
        public void ConvertRawSnToCustomerSn(string raw, string expected)
        {
            Assert.Equal(expected, GlobalState.ConvertRawSnToCustomerSn(raw));
        }

        [Fact]
        public void IsDeviceConnectedReadsNativeSerial()
        {
            // The variable is process-wide, so its prior value is saved here and put back in
            // finally.
            string previous = Environment.GetEnvironmentVariable("POCNATIVE_SN");
            try
            {
                Environment.SetEnvironmentVariable("POCNATIVE_SN", "GTBFDK260042");
                Assert.True(GlobalState.IsDeviceConnected());
                Assert.Equal("TZ2204310042", GlobalState.DeviceSn);

                Environment.SetEnvironmentVariable("POCNATIVE_SN", "GTB");   // 少于 4 位：非法设备
                Assert.False(GlobalState.IsDeviceConnected());
                // A rejected serial overwrites DeviceSn instead of keeping the last good one.
                Assert.Equal("UNKNOWN_SN", GlobalState.DeviceSn);

                Environment.SetEnvironmentVariable("POCNATIVE_SN", null);
                Assert.False(GlobalState.IsDeviceConnected());
            }
            finally
            {
                Environment.SetEnvironmentVariable("POCNATIVE_SN", previous);
                // Called again after restoring so DeviceSn reflects the real environment for later
                // tests.
                GlobalState.IsDeviceConnected();
            }
        }

        [Fact]
        public void AppVersionStringComesFromVersionFileWhenComplete()
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "version.txt");
            try
            {
                // Keys and values are trimmed and the # line is ignored, so this layout still
                // yields all four parts.
                File.WriteAllText(path, "# build info\n MAJOR= 2 \nMINOR=5\nPATCH=0\nBUILD=117\n");
                Assert.Equal("Version 2.5.0.117", GlobalState.AppVersionString);

                // 缺 BUILD：回退到原生版本号（替身返回 NULL）
                File.WriteAllText(path, "MAJOR=2\nMINOR=5\nPATCH=0\n");
                // The string is re-read from the file on each access; otherwise this assert would
                // still see the first version.
                Assert.Equal("Version Unknown", GlobalState.AppVersionString);
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
