/*
 * Gives each test its own application-data root by pointing XDG_CONFIG_HOME at a fresh temp
 * folder, and restores the previous value on Dispose. Because that variable is process-wide, the
 * assembly attribute turns off parallel test runs.
 */
using System;
using System.IO;
using Xunit;

// 测试共用进程环境（XDG_CONFIG_HOME、工作目录、语言），不并行运行
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZenvoVo.UI.Tests
{
    /// <summary>
    /// 每个测试一个临时 AppData：Mono 上 ApplicationData 每次调用都读取 XDG_CONFIG_HOME
    /// </summary>
    public sealed class TempAppData : IDisposable
    {
        private readonly string _previous = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

        /// <summary>
        /// A new GUID per instance keeps each test's data apart.
        /// </summary>
        public string Root { get; } = Path.Combine(Path.GetTempPath(), "zenvo-tests", Guid.NewGuid().ToString("N"));

        public TempAppData()
        {
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Root);
        }

        /// <summary>%AppData%\RennoVex</summary>
        public string RennoVex => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RennoVex");

        public void Dispose()
        {
            // Restores the saved value; a null previous value removes the variable again.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _previous);
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}
