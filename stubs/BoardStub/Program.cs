// 替身（stand-in）：模拟供电平台板卡（设备），供本机测试和试用。不是真实设备。
// 用法：BoardStub.exe <主机IP:端口> <接收文件夹> <板卡IP:命令端口:TFTP端口:ID:版本a.b.c.d> [更多板卡...]
// 例：mono BoardStub.exe 127.0.0.1:8001 received 127.0.0.2:5000:6969:1:1.2.3.4 127.0.0.3:5000:6969:2:1.2.3.5
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace BoardStub
{
    public class Program
    {
        public static void Main(string[] args)
        {
            string[] host = args[0].Split(':');
            List<Board> boards = args.Skip(2).Select(a => new Board(a, IPAddress.Parse(host[0]), ushort.Parse(host[1]), args[1])).ToList();

            // 搜索：所有本机地址的 9000 端口，可与其他程序共用
            Socket search = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            search.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            search.Bind(new IPEndPoint(IPAddress.Any, 9000));
            foreach (Board board in boards)
                board.Start();
            Console.WriteLine("板卡替身已启动");
            byte[] buf = new byte[2048];
            while (true)
            {
                EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                int n = search.ReceiveFrom(buf, ref from);
                byte[] packet = buf.Take(n).ToArray();
                Console.WriteLine("搜索 收到 {0}: {1}", from, Hex(packet));
                if (n == 11 && IsValid(packet) && Type(packet) == 0x2F01)
                    foreach (Board board in boards)
                        board.AnswerSearch();
            }
        }

        /// <summary>
        /// 包头、长度、异或校验是否正确
        /// </summary>
        public static bool IsValid(byte[] p)
        {
            return p.Length >= 11 && p[0] == 0xAA && p[1] == 0xAA && p[6] + (p[7] << 8) == p.Length
                && p.Skip(9).Aggregate((byte)0, (x, b) => (byte)(x ^ b)) == p[8];
        }

        public static int Type(byte[] p)
        {
            return p[9] + (p[10] << 8);
        }

        /// <summary>
        /// 组包：包头、索引 0、长度、校验、类型、内容
        /// </summary>
        public static byte[] Packet(int type, params byte[] body)
        {
            byte[] p = new byte[11 + body.Length];
            p[0] = p[1] = 0xAA;
            p[6] = (byte)p.Length;
            p[7] = (byte)(p.Length >> 8);
            p[9] = (byte)type;
            p[10] = (byte)(type >> 8);
            Buffer.BlockCopy(body, 0, p, 11, body.Length);
            p[8] = p.Skip(9).Aggregate((byte)0, (x, b) => (byte)(x ^ b));
            return p;
        }

        public static string Hex(byte[] p)
        {
            return string.Join(" ", p.Select(b => b.ToString("X2")));
        }
    }

    /// <summary>
    /// 一块板卡：命令端口、TFTP 服务器和它的配置
    /// </summary>
    public class Board
    {
        private readonly IPAddress bindIp;
        private readonly int tftpPort;
        private readonly string folder;
        private byte[] ip, hostIp, mask = { 255, 255, 255, 0 }, gateway = new byte[4], mac = new byte[6], version;
        private ushort port, hostPort;
        private byte id;
        private Socket cmd;
        private bool prepared = false;
        private EndPoint cmdSender;

        public Board(string arg, IPAddress host, ushort hostPort, string folder)
        {
            string[] a = arg.Split(':');
            bindIp = IPAddress.Parse(a[0]);
            ip = bindIp.GetAddressBytes();
            port = ushort.Parse(a[1]);
            tftpPort = int.Parse(a[2]);
            id = byte.Parse(a[3]);
            version = a[4].Split('.').Select(byte.Parse).ToArray();
            hostIp = host.GetAddressBytes();
            this.hostPort = hostPort;
            this.folder = Path.Combine(folder, a[0]);
        }

        public void Start()
        {
            cmd = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            cmd.Bind(new IPEndPoint(bindIp, port));
            Socket tftp = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            tftp.Bind(new IPEndPoint(bindIp, tftpPort));
            new Thread(CmdLoop) { IsBackground = true }.Start();
            new Thread(() => TftpLoop(tftp)) { IsBackground = true }.Start();
        }

        private void Send(byte[] p, EndPoint to)
        {
            cmd.SendTo(p, to);
            Console.WriteLine("{0} 发送 {1}: {2}", bindIp, to, Program.Hex(p));
        }

        /// <summary>
        /// 搜索回复：IP、端口、版本、ID，发往主机IP:端口
        /// </summary>
        public void AnswerSearch()
        {
            lock (this)
                Send(Program.Packet(0x8F01, ip.Concat(new[] { (byte)port, (byte)(port >> 8) }).Concat(version).Concat(new[] { id }).ToArray()),
                    new IPEndPoint(new IPAddress(hostIp), hostPort));
        }

        private void CmdLoop()
        {
            byte[] buf = new byte[2048];
            while (true)
            {
                EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                int n = cmd.ReceiveFrom(buf, ref from);
                byte[] p = buf.Take(n).ToArray();
                Console.WriteLine("{0} 收到 {1}: {2}", bindIp, from, Program.Hex(p));
                if (Program.IsValid(p))
                    lock (this)
                        Handle(p, from);
            }
        }

        private void Handle(byte[] p, EndPoint from)
        {
            int type = Program.Type(p);
            if (p.Length == 11 && type == 0x2F02)
            {
                Send(Program.Packet(0x8F02, version.Concat(new byte[] { 0, 0, id }).ToArray()), from);
                return;
            }
            byte[] value = p.Skip(11).Take(4).ToArray();
            if (p.Length == 11 && type == 0x1F02)
            {
                prepared = true;
                cmdSender = from;
            }
            else if (p.Length == 18 && type >= 0x1F04 && type <= 0x1F0B)
            {
                switch (type)
                {
                    case 0x1F04: ip = value; break;
                    case 0x1F05: hostIp = value; break;
                    case 0x1F06: mask = value; break;
                    case 0x1F07: gateway = value; break;
                    case 0x1F08: mac = value.Concat(p.Skip(15).Take(2)).ToArray(); break;
                    case 0x1F09: port = (ushort)(p[11] + (p[12] << 8)); break;
                    case 0x1F0A: hostPort = (ushort)(p[11] + (p[12] << 8)); break;
                    case 0x1F0B: id = p[11]; break;
                }
                Console.WriteLine("{0} 配置 IP {1} 主机 {2}:{3} 掩码 {4} 网关 {5} MAC {6} 端口 {7} ID {8}", bindIp, new IPAddress(ip), new IPAddress(hostIp),
                    hostPort, new IPAddress(mask), new IPAddress(gateway), Program.Hex(mac), port, id);
            }
            else if (!(p.Length == 11 && type == 0x1F01))
                return;
            Send(Program.Packet(type + 0x8000), from);
        }

        /// <summary>
        /// TFTP 服务器（RFC 1350）：准备烧写后接受一次写入，收完后回 0x9F03
        /// </summary>
        private void TftpLoop(Socket tftp)
        {
            byte[] buf = new byte[2048];
            while (true)
            {
                EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                int n = tftp.ReceiveFrom(buf, ref from);
                if (n < 4 || buf[1] != 2)
                    continue;
                string name = Encoding.ASCII.GetString(buf, 2, n - 2).Split('\0')[0];
                Console.WriteLine("{0} TFTP 写请求 {1}: {2}", bindIp, from, name);
                lock (this)
                {
                    if (!prepared)
                    {
                        tftp.SendTo(new byte[] { 0, 5, 0, 0 }.Concat(Encoding.ASCII.GetBytes("not prepared\0")).ToArray(), from);
                        continue;
                    }
                    prepared = false;
                }
                try
                {
                    byte[] file = ReceiveFile(from);
                    Directory.CreateDirectory(folder);
                    File.WriteAllBytes(Path.Combine(folder, Path.GetFileName(name)), file);
                    Console.WriteLine("{0} TFTP 收完 {1} 字节", bindIp, file.Length);
                    lock (this)
                        Send(Program.Packet(0x9F03), cmdSender);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("{0} TFTP 失败: {1}", bindIp, ex.Message);
                }
            }
        }

        private byte[] ReceiveFile(EndPoint client)
        {
            using (Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                s.Bind(new IPEndPoint(bindIp, 0));
                s.ReceiveTimeout = 10000;
                MemoryStream file = new MemoryStream();
                byte[] buf = new byte[516];
                byte[] ack = { 0, 4, 0, 0 };
                ushort block = 0;
                s.SendTo(ack, client);
                while (true)
                {
                    EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                    int n = s.ReceiveFrom(buf, ref from);
                    if (!from.Equals(client) || n < 4 || buf[1] != 3)
                        continue;
                    ushort got = (ushort)((buf[2] << 8) | buf[3]);
                    if (got == (ushort)(block + 1))
                    {
                        file.Write(buf, 4, n - 4);
                        block = got;
                    }
                    ack[2] = buf[2];
                    ack[3] = buf[3];
                    s.SendTo(ack, client);
                    if (got == block && n < 516)
                        return file.ToArray();
                }
            }
        }
    }
}
