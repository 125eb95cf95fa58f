/*
 * Finds nearby Bluetooth devices by name prefix and pushes a file to one of them over OBEX Object
 * Push. SendFileAsync reads the whole file into memory, connects to the device's OPP service and
 * hands the stream to PushObexAsync, which runs CONNECT, a chain of PUT packets and DISCONNECT in
 * that order. Every request goes through RequestAsync, which writes one packet and waits until the
 * complete response packet has been read, so only one request is outstanding at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using InTheHand.Net;
using InTheHand.Net.Bluetooth;
using InTheHand.Net.Sockets;
using ZenvoVo.UI.Models;

namespace ZenvoVo.UI.Services
{
    /// <summary>
    /// 蓝牙固件升级服务：扫描设备，并通过 OBEX Object Push 发送固件包
    /// </summary>
    public static class BluetoothUpgradeService
    {
        /// <summary>
        /// Largest packet this side accepts, announced in CONNECT; the size actually used for
        /// sending comes from the peer's reply.
        /// </summary>
        private const int LocalMaxPacket = 0x2000;

        /// <summary>
        /// 在后台线程执行蓝牙查询，只保留名称以 namePrefix 开头的设备。
        /// authenticated / remembered 表示调用方希望包含已配对、已记住的设备；
        /// 4.2.5 的 DiscoverDevices 只接受数量参数，由库自行决定返回范围。
        /// </summary>
        public static Task<List<BluetoothDeviceModel>> DiscoverDevicesAsync(int maxDevices, bool authenticated, bool remembered, string namePrefix)
        {
            return Task.Run(() =>
            {
                using (var client = new BluetoothClient())
                {
                    var devices = client.DiscoverDevices(maxDevices);
                    Trace.WriteLine($"[BluetoothUpgradeService] 扫描到 {devices.Count} 个设备");
                    // Names are matched case-sensitively and devices without a name are dropped; a
                    // null namePrefix makes StartsWith throw, faulting the returned task.
                    return devices
                        .Where(d => d.DeviceName != null && d.DeviceName.StartsWith(namePrefix, StringComparison.Ordinal))
                        .Select(d => new BluetoothDeviceModel { Name = d.DeviceName, Address = d.DeviceAddress })
                        .ToList();
                }
            });
        }

        /// <summary>
        /// 连接设备的 OBEX Object Push 服务并发送文件；progress(已发送, 总字节数)
        /// </summary>
        public static async Task<bool> SendFileAsync(BluetoothAddress address, string filePath, Action<long, long> progress, CancellationToken token)
        {
            byte[] data = File.ReadAllBytes(filePath);
            using (var client = new BluetoothClient())
            {
                Trace.WriteLine($"[BluetoothUpgradeService] 正在连接 {address} (OPP)...");
                await client.ConnectAsync(address, BluetoothService.ObexObjectPush);
                using (var stream = client.GetStream())
                {
                    return await PushObexAsync(stream, Path.GetFileName(filePath), data, progress, token);
                }
            }
        }

        /// <summary>
        /// 在已连接的流上完成 OBEX CONNECT / PUT / DISCONNECT 交互
        /// </summary>
        internal static async Task<bool> PushObexAsync(Stream stream, string fileName, byte[] data, Action<long, long> progress, CancellationToken token)
        {
            // CONNECT：版本 1.0，标志 0，本端最大包长
            byte[] resp = await RequestAsync(stream, 0x80, new byte[] { 0x10, 0x00, LocalMaxPacket >> 8, LocalMaxPacket & 0xFF }, token);
            // A successful CONNECT reply (0xA0) carries version, flags and the peer's two-byte
            // maximum packet length, so it needs at least 7 bytes.
            if (resp[0] != 0xA0 || resp.Length < 7)
            {
                Trace.WriteLine($"[BluetoothUpgradeService] OBEX CONNECT 被拒绝: 0x{resp[0]:X2}");
                return false;
            }
            int maxPacket = (resp[5] << 8) | resp[6];

            // 首个 PUT 携带 Name（UTF-16BE，以 0 结尾）与 Length 头
            byte[] name = Encoding.BigEndianUnicode.GetBytes(fileName + "\0");
            var first = new List<byte> { 0x01 };
            // Each header's two-byte length includes its own 3 header bytes.
            AddUInt16(first, 3 + name.Length);
            first.AddRange(name);
            first.Add(0xC3);
            first.AddRange(new[] { (byte)(data.Length >> 24), (byte)(data.Length >> 16), (byte)(data.Length >> 8), (byte)data.Length });

            bool success = false;
            long sent = 0;
            byte[] headers = first.ToArray();
            while (true)
            {
                token.ThrowIfCancellationRequested();
                // 包头 3 字节 + 其它头 + Body 头 3 字节
                int n = (int)Math.Min(maxPacket - 6 - headers.Length, data.Length - sent);
                bool final = sent + n == data.Length;
                // 0x49 marks the last body chunk and 0x48 any other; the request opcode switches
                // to its final form (0x82) at the same point.
                var body = new List<byte>(headers) { (byte)(final ? 0x49 : 0x48) };
                AddUInt16(body, 3 + n);
                body.AddRange(new ArraySegment<byte>(data, (int)sent, n));

                resp = await RequestAsync(stream, (byte)(final ? 0x82 : 0x02), body.ToArray(), token);
                sent += n;
                progress?.Invoke(sent, data.Length);
                // Name and Length go only in the first PUT; progress above is reported after every
                // response, whatever its code.
                headers = new byte[0];

                if (final)
                {
                    success = resp[0] == 0xA0;
                    break;
                }
                // Before the final packet the peer must answer Continue (0x90); any other code
                // stops sending with success left false.
                if (resp[0] != 0x90)
                    break;
            }
            Trace.WriteLine($"[BluetoothUpgradeService] OBEX PUT 结束: 响应 0x{resp[0]:X2}, 已发送 {sent}/{data.Length}");

            // DISCONNECT is sent whether or not the PUT succeeded, and its reply is not checked.
            // Cancellation throws before reaching here, so in that case no DISCONNECT is sent.
            await RequestAsync(stream, 0x81, new byte[0], token);
            return success;
        }

        // 发送一个 OBEX 请求包并读回完整响应包
        private static async Task<byte[]> RequestAsync(Stream stream, byte opcode, byte[] payload, CancellationToken token)
        {
            var packet = new List<byte> { opcode };
            AddUInt16(packet, 3 + payload.Length);
            packet.AddRange(payload);
            await stream.WriteAsync(packet.ToArray(), 0, packet.Count, token);
            await stream.FlushAsync(token);

            byte[] head = await ReadExactAsync(stream, 3, token);
            int length = (head[1] << 8) | head[2];
            // A declared length below 3 still yields the 3 header bytes, so callers can always
            // read resp[0].
            byte[] resp = new byte[Math.Max(length, 3)];
            Array.Copy(head, resp, 3);
            if (length > 3)
                Array.Copy(await ReadExactAsync(stream, length - 3, token), 0, resp, 3, length - 3);
            return resp;
        }

        private static async Task<byte[]> ReadExactAsync(Stream stream, int count, CancellationToken token)
        {
            byte[] buffer = new byte[count];
            for (int read = 0; read < count;)
            {
                int n = await stream.ReadAsync(buffer, read, count - read, token);
                // A read of 0 bytes means the peer closed the stream; this surfaces as an
                // exception rather than a short buffer.
                if (n == 0) throw new EndOfStreamException("OBEX 连接已被对端关闭");
                read += n;
            }
            return buffer;
        }

        private static void AddUInt16(List<byte> list, int value)
        {
            list.Add((byte)(value >> 8));
            list.Add((byte)value);
        }
    }
}
