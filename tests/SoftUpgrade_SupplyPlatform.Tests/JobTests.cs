using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using SoftUpgrade_SupplyPlatform;
using Xunit;

namespace SoftUpgrade_SupplyPlatform.Tests
{
    /// <summary>
    /// 各项工作对板卡替身（stubs/BoardStub）的测试；单例共用端口，依次执行
    /// </summary>
    public class JobTests
    {
        private const string Host = "127.0.0.1";

        #region 辅助

        /// <summary>
        /// 板卡替身进程：127.0.0.2（ID 1）和 127.0.0.3（ID 2），命令端口 5000，TFTP 端口 6969，搜索回复发往 127.0.0.1:8001
        /// </summary>
        private sealed class Boards : IDisposable
        {
            public readonly string Folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            private readonly Process process;

            public Boards()
            {
                string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BoardStub.exe");
                string args = string.Format("\"{0}\" 127.0.0.1:8001 \"{1}\" 127.0.0.2:5000:6969:1:1.2.3.4 127.0.0.3:5000:6969:2:1.2.3.5", exe, Folder);
                bool mono = Type.GetType("Mono.Runtime") != null;
                process = Process.Start(new ProcessStartInfo(mono ? "mono" : exe, mono ? args : args.Substring(exe.Length + 3))
                { UseShellExecute = false, RedirectStandardOutput = true });
                ManualResetEventSlim started = new ManualResetEventSlim();
                process.OutputDataReceived += (s, e) => started.Set();
                process.BeginOutputReadLine();
                Assert.True(started.Wait(10000));
            }

            public void Dispose()
            {
                process.Kill();
                process.WaitForExit();
            }
        }

        private static bool WaitFor(Func<bool> condition, int ms = 5000)
        {
            for (int i = 0; i < ms / 50 && !condition(); i++)
                Thread.Sleep(50);
            return condition();
        }

        /// <summary>
        /// 像主窗口的搜索按钮那样搜索，返回找到的设备 "IP 端口 版本 ID"
        /// </summary>
        private static List<string> Search(int count)
        {
            ConcurrentQueue<string> found = new ConcurrentQueue<string>();
            BroadcastMessage.AddDeviceEventHandler add = (ip, port, version, id) => found.Enqueue(string.Join(" ", ip, port, version, id));
            BroadcastMessage.Instance.AddDeviceEvent += add;
            BroadcastMessage.Instance.recvData(8001, Host);
            BroadcastMessage.Instance.SendBroadCast(8002, 9000, Host);
            WaitFor(() => found.Count >= count);
            Thread.Sleep(200);
            BroadcastMessage.Instance.AddDeviceEvent -= add;
            return found.OrderBy(d => d).ToList();
        }

        /// <summary>
        /// 像升级按钮那样关闭搜索，并等旧的接收线程结束（它的 finally 关闭的是 sockRev 字段）
        /// </summary>
        private static void CloseSearch()
        {
            Thread receiveTh = BroadcastMessage.Instance.receiveTh;
            BroadcastMessage.Instance.closeSocket();
            receiveTh.Join(2000);
        }

        #endregion

        #region 搜索和日志

        [Fact]
        public void Search_finds_every_board_again_after_closeSocket_and_logs_it()
        {
            string logFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log", "SendRecInfo.log");
            File.Delete(logFile);
            using (new Boards())
            {
                for (int search = 0; search < 2; search++)
                {
                    Assert.Equal(new[] { "127.0.0.2 5000 01020304 1", "127.0.0.3 5000 01020305 2" }, Search(2));
                    CloseSearch();
                }
            }
            Assert.Contains("0xAA 0xAA 0x00 0x00 0x00 0x00 0x0B 0x00 0x2E 0x01 0x2F", File.ReadAllText(logFile));
        }

        [Fact]
        public void Search_answer_with_wrong_xor_adds_no_board()
        {
            using (Socket board = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                board.Bind(new IPEndPoint(IPAddress.Parse("127.0.0.2"), 5000));
                byte[] answer = { 0xAA, 0xAA, 0, 0, 0, 0, 22, 0, 0x6D ^ 0xFF, 0x01, 0x8F, 127, 0, 0, 2, 0x88, 0x13, 1, 2, 3, 4, 1 };
                new Thread(() => { Thread.Sleep(500); board.SendTo(answer, new IPEndPoint(IPAddress.Parse(Host), 8001)); }).Start();
                Assert.Empty(Search(1));
                CloseSearch();

                answer[8] = 0x6D;
                new Thread(() => { Thread.Sleep(500); board.SendTo(answer, new IPEndPoint(IPAddress.Parse(Host), 8001)); }).Start();
                Assert.Equal(new[] { "127.0.0.2 5000 01020304 1" }, Search(1));
                CloseSearch();
            }
        }

        #endregion

        #region 升级

        [Fact]
        public void Upgrade_writes_the_file_to_every_answering_board()
        {
            using (Boards boards = new Boards())
            {
                ConcurrentQueue<string> hints = new ConcurrentQueue<string>();
                UdpServer.HintEventHandler hint = h => hints.Enqueue(h);
                byte[] content = new byte[3000];
                new Random(1).NextBytes(content);
                string file = Path.GetTempFileName();
                File.WriteAllBytes(file, content);
                UdpServer.Instance.HintEvent += hint;
                try
                {
                    Assert.True(UdpServer.Instance.Init(Host, "8003"));
                    UdpServer.Instance.SendGoIntoBoot(new List<string> { "127.0.0.2", "127.0.0.9", "127.0.0.3" }, "5000", file, 6969, 2);
                    Assert.True(WaitFor(() => hints.Any(h => h.Contains("127.0.0.3下位机烧写文件")), 60000));
                }
                finally
                {
                    UdpServer.Instance.Close();
                    UdpServer.Instance.HintEvent -= hint;
                }
                Assert.Contains(hints, h => h.Contains("127.0.0.2下位机烧写文件成功"));
                Assert.Contains(hints, h => h.Contains("127.0.0.3下位机烧写文件成功"));
                Assert.DoesNotContain(hints, h => h.Contains("127.0.0.9下位机烧写文件成功"));
                foreach (string board in new[] { "127.0.0.2", "127.0.0.3" })
                    Assert.Equal(content, File.ReadAllBytes(Path.Combine(boards.Folder, board, Path.GetFileName(file))));
            }
        }

        #endregion

        #region 设备配置

        [Fact]
        public void Change_board_ip_reports_success_then_failure_where_no_board_answers()
        {
            using (new Boards())
            {
                ConcurrentQueue<Tuple<bool, object>> results = new ConcurrentQueue<Tuple<bool, object>>();
                UdpServer.ChangeEventHandler change = (state, obj) => results.Enqueue(Tuple.Create(state, obj));
                UdpServer.Instance.ChangeEvent += change;
                object label = new object(), label2 = new object();
                try
                {
                    Assert.True(UdpServer.Instance.Init(Host, "8003"));
                    UdpServer.Instance.SetRemoteEP("127.0.0.2", "5000");
                    UdpServer.Instance.ChangeLoclIp("127.0.0.2", "5000", "127.0.0.12", label);
                    Assert.True(WaitFor(() => results.Count == 1));
                    Assert.Contains("127.0.0.12 5000 01020304 1", Search(2));
                    CloseSearch();

                    UdpServer.Instance.ChangeLoclIp("127.0.0.9", "5000", "127.0.0.13", label2);
                    Assert.True(WaitFor(() => results.Count == 2));
                }
                finally
                {
                    UdpServer.Instance.Close();
                    UdpServer.Instance.ChangeEvent -= change;
                }
                Assert.Equal(new[] { Tuple.Create(true, label), Tuple.Create(false, label2) }, results);
            }
        }

        #endregion
    }
}
