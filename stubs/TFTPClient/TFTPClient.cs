// 替身（stand-in）：CodePlex.JPMikkers.TFTP.Client 库在 NuGet 上没有，这里只写 UdpServer.TFTPLoad 调用的成员，
// 按 RFC 1350 真实地做一次 TFTP 写（上传）。
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace CodePlex.JPMikkers.TFTP.Client
{
    public class TFTPClient
    {
        public class Settings
        {
            public TimeSpan ProgressInterval { get; set; }
            public int BlockSize { get; set; } = 512;
            public bool DontFragment { get; set; }
            public TimeSpan ResponseTimeout { get; set; } = TimeSpan.FromSeconds(2);
            public int Retries { get; set; } = 5;
            public short Ttl { get; set; } = -1;
        }

        /// <summary>
        /// 上传文件：WRQ（octet），然后逐块发送 DATA 并等待 ACK；短于 BlockSize 的块结束传输
        /// </summary>
        public static void Upload(IPEndPoint remote, string localFile, string remoteFile, Settings settings)
        {
            byte[] file = File.ReadAllBytes(localFile);
            using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                socket.DontFragment = settings.DontFragment;
                if (settings.Ttl >= 0)
                    socket.Ttl = settings.Ttl;
                socket.ReceiveTimeout = (int)settings.ResponseTimeout.TotalMilliseconds;
                socket.Bind(new IPEndPoint(IPAddress.Any, 0));

                byte[] name = Encoding.ASCII.GetBytes(remoteFile + "\0octet\0");
                byte[] wrq = new byte[2 + name.Length];
                wrq[1] = 2;
                Buffer.BlockCopy(name, 0, wrq, 2, name.Length);
                EndPoint server = remote;
                SendAndWaitAck(socket, wrq, ref server, 0, settings);

                ushort block = 0;
                int offset = 0, len;
                do
                {
                    len = Math.Min(settings.BlockSize, file.Length - offset);
                    block++;
                    byte[] data = new byte[4 + len];
                    data[1] = 3;
                    data[2] = (byte)(block >> 8);
                    data[3] = (byte)block;
                    Buffer.BlockCopy(file, offset, data, 4, len);
                    SendAndWaitAck(socket, data, ref server, block, settings);
                    offset += len;
                } while (len == settings.BlockSize);
            }
        }

        /// <summary>
        /// 发送并等待该块的 ACK；超时重发 Retries 次，收到 ERROR 或重试用完时抛出异常。
        /// 块 0 的 ACK 来自服务器的新传输端口，之后只认这个端口
        /// </summary>
        private static void SendAndWaitAck(Socket socket, byte[] packet, ref EndPoint server, ushort block, Settings settings)
        {
            byte[] buf = new byte[settings.BlockSize + 4];
            int attempts = 0;
            socket.SendTo(packet, server);
            while (true)
            {
                EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                int n;
                try
                {
                    n = socket.ReceiveFrom(buf, ref from);
                }
                catch (SocketException)
                {
                    if (++attempts > settings.Retries)
                        throw new TimeoutException(string.Format("TFTP: {0} 没有回复块 {1} 的 ACK", server, block));
                    socket.SendTo(packet, server);
                    continue;
                }
                if (block != 0 && !from.Equals(server))
                    continue;
                if (n >= 4 && buf[1] == 5)
                    throw new IOException(string.Format("TFTP 错误 {0}: {1}", (buf[2] << 8) | buf[3], Encoding.ASCII.GetString(buf, 4, n - 4).TrimEnd('\0')));
                if (n >= 4 && buf[1] == 4 && ((buf[2] << 8) | buf[3]) == block)
                {
                    server = from;
                    return;
                }
            }
        }
    }
}
