// 替身 (stand-in)：耳机的 USB HID 升级通道。
// 进入升级模式的命令属于设备固件，这里不重建：找不到升级设备，命令总是失败，从不抛出异常。
namespace ZenvoVo.UI.Services
{
    public class HidService
    {
        public static HidService Instance { get; } = new HidService();

        /// <summary>
        /// 查找处于升级通道的 HID 设备路径；替身找不到任何设备
        /// </summary>
        public string FindUpgradeDevicePath(out ushort vid, out ushort pid, out ushort fwVer)
        {
            vid = 0;
            pid = 0;
            fwVer = 0;
            return null;
        }

        /// <summary>
        /// 发送进入升级模式命令；替身总是返回 false
        /// </summary>
        public bool SendEnterUpgradeModeCommand(string devPath)
        {
            return false;
        }
    }
}
