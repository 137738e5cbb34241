/*
 * Finds devices on the local network by UDP broadcast and reports each one that replies. recvData
 * must run first: it starts a background thread that binds the receive socket and then signals a
 * one-count CountdownEvent. SendBroadCast waits on that event, so the request goes out only after
 * the receive socket is bound, or after binding has failed. Each reply is copied and parsed on a
 * pool task by AnalysisData, which raises AddDeviceEvent for each valid 22-byte reply. closeSocket
 * ends the loop, closes both sockets and clears the thread so the next search starts again.
 */
using System;
using System.Configuration;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using CodePlex.JPMikkers.TFTP.Client;
using supplyPanelParametre;

namespace SoftUpgrade_SupplyPlatform
{
    public class BroadcastMessage
    {
        public string ip = "";
        /// <summary>
        /// Single shared instance, created once by the static constructor and reached through
        /// Instance.
        /// </summary>
        private static readonly BroadcastMessage instance;
        public int id;
        private byte[] data;
        private int localPort;
        private int remotePort;
        private string locolIP;
        private Socket sockSend;
        private IPEndPoint iep1;
        public Thread receiveTh = null;
        private Socket sockRev = null;
        private bool recvState = false;
        /// <summary>
        /// Created by recvData; until then it is null, so SendBroadCast must not be called before
        /// recvData.
        /// </summary>
        private CountdownEvent _countdown = null;
        private int receivePORT = 0;
        private int times = 1;

        private BroadcastMessage()
        {

        }

        static BroadcastMessage()
        {
            instance = new BroadcastMessage();
        }

        public static BroadcastMessage Instance
        {
            get { return instance; }
        }

        public delegate void AddDeviceEventHandler(string ip, string port, string version, string id);

        public event AddDeviceEventHandler AddDeviceEvent;

        public void SendBroadCast(int localPort, int remotePort, string ip)
        {
            try
            {
                if (sockSend == null)
                {
                    // The send socket is reused across searches; it is rebuilt only after
                    // closeSocket has nulled it and reset localPort to 0.
                    if (this.localPort != localPort || this.remotePort != remotePort)
                    {
                        sockSend = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                        // The destination is the broadcast address read from the BroadcastIP app
                        // setting, not the ip argument, which is only the local bind address.
                        iep1 = new IPEndPoint(IPAddress.Parse(ConfigurationManager.AppSettings["BroadcastIP"]), remotePort);
                        EndPoint ep = new IPEndPoint(IPAddress.Parse(ip), localPort);
                        sockSend.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);
                        sockSend.Bind(ep);
                    }
                }
                this.localPort = localPort;
                this.remotePort = remotePort;
                locolIP = ip;
                byte[] sendDate = new byte[] { 0xAA, 0xAA, 0x00, 0x00, 0x00, 0x00, 0x0B, 0x00, 0x2E, 0x01, 0x2F };

                data = sendDate;
                // Blocks until the receive thread has bound its socket or given up, so early
                // replies are not lost.
                _countdown.Wait();
                sockSend.SendTo(data, iep1);
                log.Instance.SendRecInfoLog("0xAA 0xAA 0x00 0x00 0x00 0x00 0x0B 0x00 0x2E 0x01 0x2F");

            }
            catch (Exception ex)
            {
                log.Instance.ExceptionInfoLog("SendBroadCast：" + ex.ToString());
            }
        }

        public void recvData(int receivePort, string localIP = "")
        {
            receivePORT = receivePort;
            if (receiveTh == null)
            {
                // Count of one: the receive thread signals it exactly once, either after binding
                // or in the catch when binding fails.
                _countdown = new CountdownEvent(1);
                receiveTh = new Thread(ReceiveDataTh);
                receiveTh.IsBackground = true;
                receiveTh.Start(localIP);
            }
        }

        private void ReceiveDataTh(object obj)
        {
            string tempLocalIp = (string)obj;
            try
            {
                sockRev = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                sockRev.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);
                IPEndPoint localIpEndPoint = new IPEndPoint(IPAddress.Parse(tempLocalIp), receivePORT);
                EndPoint Remote = localIpEndPoint;
                sockRev.Bind(localIpEndPoint);
                log.Instance.SendRecInfoLog("开启接收线程！接收绑定的端口：" + localIpEndPoint.ToString());
                Console.WriteLine("开启接收线程！接收绑定的端口：" + localIpEndPoint.ToString());
                _countdown.Signal();
                recvState = true;
                // ReceiveFrom blocks, so clearing recvState alone does not stop the loop;
                // closeSocket also closes sockRev, which makes the pending receive throw into the
                // catch below.
                while (recvState)
                {
                    byte[] recvDate = new byte[1024];
                    nRecvLen = sockRev.ReceiveFrom(recvDate, ref Remote);
                    if (nRecvLen > 0)
                    {
                        // The data and length are copied into locals so the task does not see the
                        // buffer or nRecvLen after the next receive changes them.
                        var effDate = recvDate.Take(nRecvLen).ToArray();
                        int recvLen = nRecvLen;
                        //异步处理数据
                        Task.Factory.StartNew(() =>
                        {
                            AnalysisData(effDate, recvLen);
                        }
                        );
                    }
                }
                Console.WriteLine("接收线程停止！");
            }
            catch (Exception ex)
            {
                // IsSet is still false only when the exception came before Signal, that is, while
                // creating or binding the socket.
                if (!_countdown.IsSet)//绑定失败：放行SendBroadCast，下次搜索重新开启接收线程
                {
                    receiveTh = null;
                    _countdown.Signal();
                }
                log.Instance.ExceptionInfoLog("ReceiveDataTh" + ex.ToString());
                Console.WriteLine(ex.Message);
            }
            finally
            {
                if(sockRev!=null)
                sockRev.Close();
            }
        }

        public int nRecvLen;
        private void AnalysisData(byte[] effDate, int m_nRecvLen)
        {
            log.Instance.SendRecInfoLog(string.Format("RecvLen is {0}-{1}", nRecvLen.ToString(), Byte16ToString(effDate)));
            Console.WriteLine(string.Format("{0}-{1}", times.ToString(), Byte16ToString(effDate)));
            times++;
            // Byte 8 must equal the XOR of the 13 bytes at indices 9 to 21. Only replies of
            // exactly 22 bytes pass the full check.
            if (m_nRecvLen >= 22)
            {
                byte[] txBuffer = new byte[13];
                Buffer.BlockCopy(effDate, 9, txBuffer, 0, 13);
                byte xor = XORHelper.XOR(txBuffer);
                if (m_nRecvLen == 22 && effDate[0] == 0xAA && effDate[1] == 0xAA && effDate[8] == xor && effDate[9] == 0x01 && effDate[10] == 0x8F)
                {
                    string ip = effDate[11] + "." + effDate[12] + "." + effDate[13] + "." + effDate[14] + "";
                    // The port is little-endian: bytes 0x90 at index 15 and 0x1F at index 16 give
                    // 0x1F90 = 8080.
                    UInt16 tempPort = effDate[16];
                    tempPort <<= 8;
                    tempPort += effDate[15];
                    // Each of the four bytes becomes at least two decimal digits, so 1, 2, 0, 15
                    // gives "01020015".
                    string version = effDate[17].ToString("00") + effDate[18].ToString("00") + effDate[19].ToString("00") + effDate[20].ToString("00");
                    byte devid = effDate[21];
                    if (AddDeviceEvent != null)
                        lock (this)//逐个添加设备，同时收到的回复不并发修改设备表
                            AddDeviceEvent(ip, tempPort.ToString(), version, devid.ToString());
                }
            }
        }

        /// <summary>
        /// Formats each byte as two uppercase hex digits plus a space, so {0xAA, 0x0B} gives "AA 0B
        /// ".
        /// </summary>
        private StringBuilder Byte16ToString(byte[] arg)
        {
            StringBuilder sb = new StringBuilder();
            try
            {
                for (int i = 0; i < arg.Length; i++)
                {
                    sb.Append(arg[i].ToString("X2") + " ");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }
            return sb;
        }

        public void closeSocket()
        {
            // Nothing is done unless at least one socket exists.
            if (sockSend != null || sockRev != null)
            {
                recvState = false;
                if (sockSend != null)
                {
                    sockSend.Close();
                    sockSend = null;
                    localPort = 0;//下次搜索重新创建发送socket
                }
                if (sockRev != null)
                {
                    sockRev.Close();
                    sockRev = null;
                }
                // Clearing receiveTh lets the next recvData start a new thread with a new
                // CountdownEvent.
                if (receiveTh != null)
                    receiveTh = null;
            }
        }
    }
}
