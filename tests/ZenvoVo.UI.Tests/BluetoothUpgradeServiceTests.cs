/*
 * Checks the OBEX push used for firmware upgrades against an in-memory peer that logs each written
 * packet and queues a reply for it. One test decodes the logged packets byte by byte to confirm
 * the CONNECT, chunked PUT and DISCONNECT sequence, the headers, the 255-byte size limit and the
 * progress reports. The other covers a refused PUT and cancellation mid-transfer. Each Write call
 * must hold exactly one whole packet, because the peer treats one call as one request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using ZenvoVo.UI.Services;

namespace ZenvoVo.UI.Tests
{
    public class BluetoothUpgradeServiceTests
    {
        // 内存中的 OBEX 对端：每次 Write 视为一个请求包并记录，按操作码排入应答
        private sealed class ObexPeer : MemoryStream
        {
            public readonly List<byte[]> Packets = new List<byte[]>();
            private readonly Queue<byte> _out = new Queue<byte>();
            /// <summary>
            /// Reply to a non-final PUT (0x02); the default 0x90 is the OBEX Continue code.
            /// </summary>
            private readonly byte _putAnswer;
            public ObexPeer(byte putAnswer = 0x90) { _putAnswer = putAnswer; }

            public override void Write(byte[] buffer, int offset, int count)
            {
                Packets.Add(buffer.Skip(offset).Take(count).ToArray());
                // Only the opcode in the first byte picks the reply; final PUT (0x82) and
                // DISCONNECT (0x81) get the bare success reply 0xA0.
                byte op = buffer[offset];
                // CONNECT 成功应答通告最大包长 255
                byte[] answer = op == 0x80 ? new byte[] { 0xA0, 0, 7, 0x10, 0, 0, 0xFF }
                    : new byte[] { op == 0x02 ? _putAnswer : (byte)0xA0, 0, 3 };
                foreach (byte b in answer) _out.Enqueue(b);
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                int n = 0;
                while (n < count && _out.Count > 0) buffer[offset + n++] = _out.Dequeue();
                return n;
            }
        }

        /// <summary>
        /// (byte)(i * 7) wraps at 256, e.g. i = 37 gives 3, so misplaced or repeated chunks change
        /// the reassembled body.
        /// </summary>
        private static readonly byte[] Firmware = Enumerable.Range(0, 1000).Select(i => (byte)(i * 7)).ToArray();

        [Fact]
        public async Task PushObexSendsFileInChunksWithinPeerMaxPacket()
        {
            var peer = new ObexPeer();
            var progress = new List<long[]>();
            bool ok = await BluetoothUpgradeService.PushObexAsync(peer, "固件_1.2.bin", Firmware, (s, t) => progress.Add(new[] { s, t }), CancellationToken.None);

            Assert.True(ok);
            var p = peer.Packets;
            Assert.Equal(0x80, p[0][0]);
            Assert.Equal(0x81, p.Last()[0]);
            Assert.Equal(3, p.Last().Length);
            // A body-only packet holds at most 255 - 3 - 3 = 249 body bytes, so 1000 bytes cannot
            // go in one PUT.
            var puts = p.Skip(1).Take(p.Count - 2).ToList();
            Assert.True(puts.Count > 1);
            Assert.All(puts.Take(puts.Count - 1), q => Assert.Equal(0x02, q[0]));
            Assert.Equal(0x82, puts.Last()[0]);

            // 解析 PUT 头：Name / Length 只在首包，Body(0x48) 于中间包，End-of-Body(0x49) 于末包
            string name = null; long length = -1; var body = new List<byte>(); var sent = new List<long>();
            foreach (byte[] q in puts)
            {
                Assert.Equal(q.Length, (q[1] << 8) | q[2]);
                Assert.True(q.Length <= 255);
                for (int i = 3; i < q.Length;)
                {
                    byte hi = q[i];
                    // 0xC3 carries a fixed 4-byte big-endian value, 5 bytes in all; the other
                    // headers here give a 2-byte length that counts their own 3-byte prefix.
                    if (hi == 0xC3) { length = (q[i + 1] << 24) | (q[i + 2] << 16) | (q[i + 3] << 8) | q[i + 4]; i += 5; continue; }
                    int len = (q[i + 1] << 8) | q[i + 2];
                    // UTF-16 big-endian with the terminating NUL kept, hence the trailing \0
                    // expected below.
                    if (hi == 0x01) name = Encoding.BigEndianUnicode.GetString(q, i + 3, len - 3);
                    else { Assert.Equal(q == puts.Last() ? 0x49 : 0x48, hi); body.AddRange(q.Skip(i + 3).Take(len - 3)); }
                    i += len;
                }
                // Running body total after each PUT; progress must repeat these values, one report
                // per packet.
                sent.Add(body.Count);
            }
            Assert.Equal("固件_1.2.bin\0", name);
            Assert.Equal(Firmware.Length, length);
            Assert.Equal(Firmware, body.ToArray());
            // 每包之后报告一次进度，以 (总数, 总数) 结束
            Assert.Equal(sent, progress.Select(x => x[0]));
            Assert.All(progress, x => Assert.Equal(Firmware.Length, x[1]));
            Assert.Equal(Firmware.Length, progress.Last()[0]);
        }

        [Fact]
        public async Task PushObexFailsOnRefusalAndStopsOnCancel()
        {
            // 对端拒绝 PUT（0xC3 Forbidden）：停止发送、仍然断开，结果为 false
            var refusing = new ObexPeer(0xC3);
            Assert.False(await BluetoothUpgradeService.PushObexAsync(refusing, "fw.bin", Firmware, null, CancellationToken.None));
            Assert.Equal(new byte[] { 0x80, 0x02, 0x81 }, refusing.Packets.Select(q => q[0]));

            // 传输中取消：抛出 OperationCanceledException，不再发送后续包
            var cts = new CancellationTokenSource();
            var peer = new ObexPeer();
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
                BluetoothUpgradeService.PushObexAsync(peer, "fw.bin", Firmware, (s, t) => cts.Cancel(), cts.Token));
            // Cancelling in the first progress report leaves only CONNECT and the first PUT;
            // unlike a refusal, no DISCONNECT follows.
            Assert.Equal(2, peer.Packets.Count);
        }
    }
}
