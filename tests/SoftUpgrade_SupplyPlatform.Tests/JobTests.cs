/*
 * Tests run the host-side BroadcastMessage and UdpServer singletons on loopback addresses. Each
 * test talks either to a BoardStub process started by Boards or to sockets the test binds itself,
 * so they play the board. Search registers an AddDeviceEvent handler, listens on 8001, broadcasts
 * from 8002 to port 9000 and collects the answers; CloseSearch must follow before the next Search.
 * Because the singletons and ports are shared, each test that calls Init also calls Close in a
 * finally block, which frees 8003 for the next test.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using SoftUpgrade_SupplyPlatform;
using Xunit;

namespace SoftUpgrade_SupplyPlatform.Tests
{
    /// <summary>
    /// 各项工作对板卡替身（stubs/BoardStub）的测试；单例共用端口，依次执行
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// Address the singletons use; the stub process sends its search answers to port 8001 on
        /// it.
        /// </summary>
        private const string Host = "127.0.0.1";

        #region 辅助

        /// <summary>
        /// 板卡替身进程：127.0.0.2（ID 1）和 127.0.0.3（ID 2），命令端口 5000，TFTP 端口 6969，搜索回复发往 127.0.0.1:8001
        /// </summary>
        private sealed class Boards : IDisposable
        {
            /// <summary>
            /// A new temp directory for each instance. The stub writes each received file under
            /// Folder/&lt;board IP&gt;/, where the upgrade test reads it back.
            /// </summary>
            public readonly string Folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            private readonly Process process;

            public Boards()
            {
                string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BoardStub.exe");
                // The exe path comes first and quoted because under Mono it is the first argument
                // of mono. When run directly, the Substring drops the exe, both quotes and the
                // following space (exe.Length + 3 characters).
                string args = string.Format("\"{0}\" 127.0.0.1:8001 \"{1}\" 127.0.0.2:5000:6969:1:1.2.3.4 127.0.0.3:5000:6969:2:1.2.3.5", exe, Folder);
                // Mono.Runtime resolves only when running on Mono.
                bool mono = Type.GetType("Mono.Runtime") != null;
                process = Process.Start(new ProcessStartInfo(mono ? "mono" : exe, mono ? args : args.Substring(exe.Length + 3))
                { UseShellExecute = false, RedirectStandardOutput = true });
                ManualResetEventSlim started = new ManualResetEventSlim();
                // Any output line counts as started: the stub prints its first line only after
                // binding the search socket and every board socket.
                process.OutputDataReceived += (s, e) => started.Set();
                // Reading asynchronously keeps draining the redirected output, so the stub's many
                // WriteLine calls do not block once the pipe buffer fills.
                process.BeginOutputReadLine();
                Assert.True(started.Wait(10000));
            }

            public void Dispose()
            {
                // Waiting for exit lets the next Boards bind the same addresses and ports.
                process.Kill();
                process.WaitForExit();
            }
        }

        /// <summary>
        /// Polls every 50 ms at most ms/50 times, then checks once more; with the default 5000 that
        /// is up to 100 sleeps. It returns false instead of throwing, so callers that require the
        /// condition wrap it in Assert.True.
        /// </summary>
        private static bool WaitFor(Func<bool> condition, int ms = 5000)
        {
            for (int i = 0; i < ms / 50 && !condition(); i++)
                Thread.Sleep(50);
            return condition();
        }

        /// <summary>
        /// 像主窗口的搜索按钮那样搜索，返回找到的设备 "IP 端口 版本 ID"（同时添加设备时另有一项）
        /// </summary>
        private static List<string> Search(int count)
        {
            // An entry is added for each event call; an extra "同时添加" entry marks calls that
            // overlapped, which makes the callers' equality asserts fail.
            ConcurrentQueue<string> found = new ConcurrentQueue<string>();
            int adding = 0;
            BroadcastMessage.AddDeviceEventHandler add = (ip, port, version, id) =>
            {
                // If the flag was already 1, another call is still inside its 100 ms sleep; the
                // sleep widens that window so overlaps are caught.
                if (Interlocked.Exchange(ref adding, 1) == 1)
                    found.Enqueue("同时添加");//主窗口的设备表要逐个添加
                found.Enqueue(string.Join(" ", ip, port, version, id));
                Thread.Sleep(100);
                adding = 0;
            };
            BroadcastMessage.Instance.AddDeviceEvent += add;
            BroadcastMessage.Instance.recvData(8001, Host);
            BroadcastMessage.Instance.SendBroadCast(8002, 9000, Host);
            // The WaitFor result is ignored; the extra 200 ms lets late or duplicate answers land
            // so they show up in the result. Search(0) returns after about those 200 ms.
            WaitFor(() => found.Count >= count);
            Thread.Sleep(200);
            BroadcastMessage.Instance.AddDeviceEvent -= add;
            // Sorted because the boards answer in no fixed order.
            return found.OrderBy(d => d).ToList();
        }

        /// <summary>
        /// 像升级按钮那样关闭搜索，并等旧的接收线程结束（它的 finally 关闭的是 sockRev 字段）
        /// </summary>
        private static void CloseSearch()
        {
            // Read before closeSocket so the join waits on the thread that was running this
            // search.
            Thread receiveTh = BroadcastMessage.Instance.receiveTh;
            BroadcastMessage.Instance.closeSocket();
            // Bounded wait; the Join result is not checked.
            receiveTh.Join(2000);
        }

        #endregion

        #region 搜索和日志

        [Fact]
        public void Search_finds_every_board_one_at_a_time_again_after_closeSocket_or_a_taken_port_and_logs_it()
        {
            // Deleted first so the final assert only sees what this test logged.
            string logFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log", "SendRecInfo.log");
            File.Delete(logFile);
            // Holding 8001 exclusively makes the search's listening port unavailable.
            using (Socket taken = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp) { ExclusiveAddressUse = true })
            {
                taken.Bind(new IPEndPoint(IPAddress.Parse(Host), 8001));
                Assert.True(Task.Run(() => Search(0)).Wait(5000));//监听端口被占用时搜索不卡住
            }
            using (new Boards())
            {
                // Three rounds, each closed with CloseSearch, check that searching works again
                // after closeSocket. They also check that each board is added once per round, with
                // no overlap marker.
                for (int search = 0; search < 3; search++)
                {
                    Assert.Equal(new[] { "127.0.0.2 5000 01020304 1", "127.0.0.3 5000 01020305 2" }, Search(2));
                    CloseSearch();
                }
            }
            // The 11-byte search request: header AA AA, four index bytes, length 0x0B, XOR 0x01 ^
            // 0x2F = 0x2E, then type 0x2F01 low byte first.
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
                // With nothing accepted, Search waits its full 5 s.
                Assert.Empty(Search(1));
                CloseSearch();

                // Restoring the correct XOR byte makes the same packet count as one board.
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
                // A fixed seed gives the same 3000 bytes each run; with 512-byte blocks that is
                // five full DATA blocks and a 440-byte last one.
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
                    // In finally, so a failed wait still frees port 8003 for the next test's Init.
                    UdpServer.Instance.Close();
                    UdpServer.Instance.HintEvent -= hint;
                }
                Assert.Contains(hints, h => h.Contains("127.0.0.2下位机烧写文件成功"));
                Assert.Contains(hints, h => h.Contains("127.0.0.3下位机烧写文件成功"));
                Assert.DoesNotContain(hints, h => h.Contains("127.0.0.9下位机烧写文件成功"));
                // The byte-for-byte comparison proves each board received every block.
                foreach (string board in new[] { "127.0.0.2", "127.0.0.3" })
                    Assert.Equal(content, File.ReadAllBytes(Path.Combine(boards.Folder, board, Path.GetFileName(file))));
            }
        }

        /// <summary>
        /// 测试扮演两块慢板卡 127.0.0.4、127.0.0.5：boot 指令 1.5 秒后才回复，127.0.0.4 第一次不回复准备烧写指令，TFTP 回复错误
        /// </summary>
        [Fact]
        public void Upgrade_waits_the_whole_boot_and_prepare_time_for_every_board()
        {
            Socket[] sockets = new[] { "127.0.0.4", "127.0.0.5" }.SelectMany(ip => new[] { 5000, 6969 }.Select(port =>
            {
                Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp) { ReceiveTimeout = 10000 };
                s.Bind(new IPEndPoint(IPAddress.Parse(ip), port));
                return s;
            })).ToArray();
            byte[] buf = new byte[2048];
            EndPoint host = new IPEndPoint(IPAddress.Any, 0);
            // Returns the packet type from bytes 9 and 10, low byte first. It stores the sender in
            // the shared host variable, so each reply goes back to the endpoint that sent the last
            // command.
            Func<Socket, int> receive = s => { s.ReceiveFrom(buf, ref host); return buf[9] + (buf[10] << 8); };
            try
            {
                Assert.True(UdpServer.Instance.Init(Host, "8003"));
                UdpServer.Instance.SendGoIntoBoot(new List<string> { "127.0.0.4", "127.0.0.5" }, "5000", Path.GetTempFileName(), 6969, 3);
                for (int board = 0; board < 2; board++)
                {
                    Socket cmd = sockets[2 * board], tftp = sockets[2 * board + 1];
                    // Expects the boot command 0x1F01 first; the answer 0x9F01 (type + 0x8000) is
                    // held back 1.5 s to test the wait for a slow board.
                    Assert.Equal(0x1F01, receive(cmd));
                    Thread.Sleep(1500);
                    cmd.SendTo(BoardStub.Program.Packet(0x9F01), host);
                    Assert.Equal(0x1F02, receive(cmd));
                    if (board == 0)//不回复准备烧写：等待时间到后重发 boot
                    {
                        Assert.Equal(0x1F01, receive(cmd));
                        cmd.SendTo(BoardStub.Program.Packet(0x9F01), host);
                        Assert.Equal(0x1F02, receive(cmd));
                    }
                    // 0x9F02 answers the prepare command. The test then expects a TFTP write
                    // request on 6969 and answers with an ERROR packet (opcode 5, code 0, empty
                    // message), so the transfer ends at once. The test passes if every expected
                    // packet arrives.
                    cmd.SendTo(BoardStub.Program.Packet(0x9F02), host);
                    tftp.ReceiveFrom(buf, ref host);
                    tftp.SendTo(new byte[] { 0, 5, 0, 0, 0 }, host);
                }
            }
            finally
            {
                UdpServer.Instance.Close();
                foreach (Socket s in sockets)
                    s.Close();
            }
        }

        #endregion

        #region 设备配置

        [Fact]
        public void Change_board_ip_reports_success_then_failure_where_no_board_answers_and_each_change_goes_to_its_board()
        {
            using (new Boards())
            {
                ConcurrentQueue<Tuple<bool, object>> results = new ConcurrentQueue<Tuple<bool, object>>();
                UdpServer.ChangeEventHandler change = (state, obj) => results.Enqueue(Tuple.Create(state, obj));
                UdpServer.Instance.ChangeEvent += change;
                object label = new object(), label2 = new object(), label3 = new object();
                try
                {
                    Assert.True(UdpServer.Instance.Init(Host, "8003"));
                    UdpServer.Instance.SetRemoteEP("127.0.0.2", "5000");
                    UdpServer.Instance.ChangeLocIp("127.0.0.2", "5000", "127.0.0.12", label);
                    Assert.True(WaitFor(() => results.Count == 1));
                    Assert.Contains("127.0.0.12 5000 01020304 1", Search(2));
                    CloseSearch();

                    UdpServer.Instance.ChangeLocIp("127.0.0.9", "5000", "127.0.0.13", label2);
                    Assert.True(WaitFor(() => results.Count == 2));
                    UdpServer.Instance.ChangeLocNetway("127.0.0.3", "5000", "127.0.0.1", label3);//发往给定的板卡，不是上次的
                    Assert.True(WaitFor(() => results.Count == 3));
                }
                finally
                {
                    UdpServer.Instance.Close();
                    UdpServer.Instance.ChangeEvent -= change;
                }
                // Results must arrive in call order, each carrying the object passed in; a plain
                // object compares by reference, so each label must be the one passed in.
                Assert.Equal(new[] { Tuple.Create(true, label), Tuple.Create(false, label2), Tuple.Create(true, label3) }, results);
            }
        }

        #endregion
    }
}
