/*
 * Pairs a discovered device's name with the address that SendFileAsync connects to.
 */
using InTheHand.Net;

namespace ZenvoVo.UI.Models
{
    /// <summary>
    /// 扫描到的蓝牙设备（下拉框直接显示其名称）
    /// </summary>
    public class BluetoothDeviceModel
    {
        public string Name { get; set; }
        public BluetoothAddress Address { get; set; }

        public override string ToString()
        {
            return Name;
        }
    }
}
