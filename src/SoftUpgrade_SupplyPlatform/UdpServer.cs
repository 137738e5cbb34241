/*
 * Runs firmware upgrades and network reconfiguration of remote boards over UDP, using one shared
 * socket. Init binds the local endpoint and starts a background thread that keeps receiving
 * datagrams. For an 11-byte reply it stores the type field in revCmd, and it keeps a copy of each
 * 18-byte reply in revQueryBuf. The command methods each work on a Task: they send a frame to
 * remoteEP, then poll revCmd or revQueryBuf about once a second for the matching reply. They
 * report progress through HintEvent and results through ChangeEvent or GetDataEvent. Init must run
 * before any command, because Send and the receive loop use the socket it creates; Close stops the
 * loop and then closes that socket.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using CodePlex.JPMikkers.TFTP.Client;
using supplyPanelParametre;

namespace SoftUpgrade_SupplyPlatform
{
    /// <summary>
    /// The static constructor creates the single object and the constructor is private, so every
    /// caller gets the same instance through Instance and shares its socket, remote endpoint, reply
    /// fields and events.
    /// </summary>
    public class UdpServer
    {

        /// <summary>
        /// Raised with progress text and exception messages from the calling thread, the receive
        /// thread and the command tasks, so handlers can run off the thread that subscribed.
        /// </summary>
        public event HintEventHandler HintEvent;//提示事件
        public delegate void HintEventHandler(string hintInfo);

        /// <summary>
        /// Raised at most once per ChangeContent call: true if the expected reply type was seen
        /// within three one-second polls, otherwise false; obj is the caller's object handed back
        /// unchanged.
        /// </summary>
        public event ChangeEventHandler ChangeEvent;//修改事件 返回判断结果
        public delegate void ChangeEventHandler(bool state,object obj);

        /// <summary>
        /// version is the eight-digit string built by RecvData and id is the decimal text of byte
        /// 17 of the reply.
        /// </summary>
        public event GetDataEventHandler GetDataEvent;//主动查询返回值
        public delegate void GetDataEventHandler(string version,string id);

        // 单例实例声明
        private static readonly UdpServer instance;
        static UdpServer()
        {
            instance = new UdpServer();
        }
        private UdpServer()
        {
        }
        public static UdpServer Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// Created by Init and null until then; Close closes it, and a later Init replaces it with
        /// a new socket.
        /// </summary>
        private Socket udpSocket;
        /// <summary>
        /// Destination of every Send. SetRemoteEP, SendGoIntoBoot and ChangeContent all overwrite
        /// it, so QueryVersionID sends to whichever endpoint was set last.
        /// </summary>
        private IPEndPoint remoteEP;
        private IPEndPoint localEndPoint = null;
        /// <summary>
        /// Number of one-second polls SendGoIntoBoot allows for the RevPreWriting reply; with 5 the
        /// board has about 5 s before the whole boot sequence is retried.
        /// </summary>
        int  waitTime=5;//准备烧写的等待时间（秒）

        #region 枚举
        /// <summary>
        /// Reply types read little-endian from bytes 9 and 10 of an 11-byte frame. Each answers a
        /// request type 0x1Fxx sent by this class, with the high byte 0x1F replaced by 0x9F;
        /// request 0x1F04, for example, is answered by 0x9F04.
        /// </summary>
        public enum MesType
        {
            RevInBoot = 0x9F01,    //进入boot状态
            RevPreWriting = 0x9F02,    //准备烧写数据
            RevWritingOver = 0x9F03,    //烧写数据完成
            RevChangeLocalIpOver = 0x9F04,    //修改板卡IP
            RevChangeDestIpOver = 0x9F05,    //修改板卡上位机IP
            RevChangeLocalMaskOver = 0x9F06,    //修改板卡子网掩码
            RevChangeLocalNetwayOver = 0x9F07,    //修改板卡网关
            RevChangeLocalMacOver = 0x9F08,    //修改板卡MAC
            RevChangeLocalPortOver = 0x9F09,    //修改板卡目的端口号
            RevChangeDestPortOver = 0x9F0A,    //修改板卡上位机端口号
            RevChangeDestIDOver = 0x9F0B,    //修改板卡上位机ID
        }
        #endregion

        #region 公共方法

        /// <summary>
        /// Set by SendGoIntoBoot from its loadPath argument and passed to TFTPLoad for every
        /// address in the list.
        /// </summary>
        string loadFilePath;

        #region 消息接收

        /// <summary>
        /// Type of the latest 11-byte frame, written by the receive thread and polled by the
        /// command tasks without locking; -1 means nothing received yet or a receive error. Only
        /// ChangeContent resets it before sending.
        /// </summary>
        private int revCmd = -1;
        /// <summary>
        /// Copy of the latest 18-byte datagram; RecvData swaps it out for null, so each reply is
        /// consumed at most once.
        /// </summary>
        private byte[] revQueryBuf = null;//接收线程收到的查询回复

        /// <summary>
        /// Udp 消息返回值
        /// </summary>
        /// <returns></returns>
        private int RecvCmdData()
        {
            // Callers poll this about once per second, so a type that is overwritten by a newer
            // frame between two polls is never seen.
            return revCmd;
        }

        /// <summary>
        /// 初始化
        /// </summary>
        public bool Init(string ip_Local, string port_Local)
        {
            // A malformed address or port makes Parse throw here, before any socket is created and
            // before the receive thread starts.
            localEndPoint = new IPEndPoint(IPAddress.Parse(ip_Local), int.Parse(port_Local));
            udpSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

            // The 400 ms receive timeout makes ReceiveFrom give control back regularly, so the
            // receive loop can notice IsOpenRecvCmdDataTh being cleared; RecvSocketData turns that
            // timeout into -1.
            udpSocket.SendTimeout = 600;
            udpSocket.SendBufferSize = 0;
            //接收数据超时时间设置
            udpSocket.ReceiveTimeout = 400;
            //接收数据缓冲区大小设置,一般情况下不用设置，这里只是提供了设置方法
            udpSocket.ReceiveBufferSize = 0;

            try
            {
                // If binding fails, the exception text goes to HintEvent and Init returns false
                // without starting the receive thread.
                udpSocket.Bind(localEndPoint);
            }
            catch (Exception ex)
            {
                if (HintEvent != null)
                    HintEvent(ex.ToString());
                return false;
            }
            if (HintEvent != null)
                HintEvent("连接成功...");

            //网络接收线程
            IsOpenRecvCmdDataTh = true;
            // A background thread, so this loop does not keep the process alive after the
            // foreground threads end.
            Thread th = new Thread(RecvCmdDataTh);
            th.IsBackground = true;
            th.Start();
            return true;
        }

        /// <summary>
        /// 设置目标IP
        /// </summary>
        /// <param name="ipEp"></param>
        /// <param name="port_EP"></param>
        public void SetRemoteEP(string ipEp, string port_EP)
        {
            remoteEP = new IPEndPoint(IPAddress.Parse(ipEp), int.Parse(port_EP));
        }

        #region 接收数据包

        /// <summary>
        /// 指令接收
        /// </summary>
        private bool IsOpenRecvCmdDataTh = true;
        /// <summary>
        /// Counts one-second polls while SendGoIntoBoot waits for RevInBoot; it is reset to 0 after
        /// each wait, whether or not the wait timed out.
        /// </summary>
        private int bootCount = 0;
        /// <summary>
        /// Counts one-second polls while waiting for RevPreWriting, up to waitTime; it is reset to
        /// 0 after each wait.
        /// </summary>
        private int RevPreWritingCount = 0;
        /// <summary>
        /// Receive loop run on the thread that Init starts. It sorts datagrams only by length and
        /// keeps running until Close clears IsOpenRecvCmdDataTh. Exceptions raised inside the loop
        /// are reported and do not end it.
        /// </summary>
        private void RecvCmdDataTh()
        {
            IPEndPoint sender = new IPEndPoint(IPAddress.Any, 0);
            EndPoint senderRemote = sender;
            // The buffer is reused on every pass, so only the first recLen bytes belong to the
            // current datagram.
            byte[] recievedBuf = new byte[2048];
            while (IsOpenRecvCmdDataTh)
            {
                try
                {
                    // Returns -1 when the 400 ms timeout expires, which matches neither length
                    // branch below, so the loop simply goes round again.
                    int recLen = RecvSocketData(recievedBuf, ref senderRemote);
                    // Take followed by ToArray copies the 18 bytes, because the shared buffer is
                    // overwritten by the next receive.
                    if (recLen == 18)
                        revQueryBuf = recievedBuf.Take(recLen).ToArray();
                    if (recLen != -1 && recLen == 11)
                    {
                        //1.判断数据格式正确性
                        if (recievedBuf[0]!=0xAA||recievedBuf[1]!=0xAA)
                        {
                            // A bad header is only reported; the frame is still decoded and its
                            // type is still stored in revCmd.
                            if (HintEvent != null)
                                HintEvent("Socket数据格式有错");
                        }
                        //读取长度字段的数据计算
                        int dataLen = recievedBuf[6] + (recievedBuf[7] << 8);
                        // The type is little-endian: byte 9 = 0x01 and byte 10 = 0x9F give 0x9F01,
                        // which is RevInBoot.
                        int type = recievedBuf[9] + (recievedBuf[10] << 8);

                        uint index = recievedBuf[2] + ((uint)recievedBuf[3] << 8) + ((uint)recievedBuf[4] << 16) + ((uint)recievedBuf[5] << 24);
                        if (recLen < 11 && dataLen > recLen)
                        {
                            if (HintEvent != null)
                                HintEvent("Socket数据包格式不对...");
                        }

                        // Publishes the type for the polling loops in SendGoIntoBoot,
                        // CheckWritingOver and ChangeContent.
                        revCmd = type;
                    }
                }
                catch (Exception ex)
                {
                    // Non-timeout socket errors rethrown by RecvSocketData land here; revCmd is
                    // cleared so no stale type is read as a reply.
                    revCmd = -1;
                    if (HintEvent != null)
                        HintEvent(ex.Message);

                }
            }
        }

        #endregion

        #region 发送数据

        /// <summary>
        /// 发送Tftp下载准备
        /// </summary>
        private void SendPrepareUpload()
        {
            // The buffer is freshly allocated, so the four index bytes copied from it are zero and
            // recIndex is always 0.
            byte[] recievedBuf = new byte[2048];
            byte[] indexArr = new byte[4];
            Array.Copy(recievedBuf, 2, indexArr, 0, 4);
            uint recIndex = BitConverter.ToUInt32(indexArr, 0);
            TftpBootInit bootstruct = new TftpBootInit();
            bootstruct.Header = 0xAAAA;
            // With Pack = 1 the frame is 11 bytes: Header at 0–1, Index at 2–5, Length at 6–7,
            // Check at 8 and Type at 9–10.
            bootstruct.Length = 11;
            bootstruct.Index = recIndex;
            bootstruct.Type = 0x1F02;
            // Provisional value; it is replaced below by the check computed over the serialized
            // bytes.
            bootstruct.Check = XORHelper.XOR(BitConverter.GetBytes(bootstruct.Type));
            byte[] datas = StructHelper.StructToBytes(bootstruct);
            // Collects the bytes from offset 9 to the end (just the two Type bytes) and puts their
            // check into byte 8 of the outgoing frame.
            byte[] retainArr = new byte[datas.Length - 9];
            Buffer.BlockCopy(datas, 9, retainArr, 0, retainArr.Length);

            bootstruct.Check = XORHelper.XOR(retainArr);
            datas[8] = bootstruct.Check;
            // Goes to the remoteEP that SendGoIntoBoot set for the board currently being upgraded.
            Send(datas);
        }

        /// <summary>
        /// UDP发送指令数据
        /// </summary>
        /// <param name="data"></param>
        private void Send(byte[] data)
        {
            try
            {
                // Only SocketException is reported through HintEvent; any other exception reaches
                // the caller.
                udpSocket.SendTo(data, data.Length, SocketFlags.None, remoteEP);
            }
            catch (SocketException se)
            {
                if (HintEvent != null)
                    HintEvent(se.Message);
            }
        }

        #endregion

        #region 访问socket

        /// <summary>
        ///  Socket接收数据
        /// </summary>
        /// <param name="data"></param>
        /// <param name="senderRemote"></param>
        /// <returns></returns>
        private int RecvSocketData(byte[] data, ref EndPoint senderRemote)
        {
            // Stays -1 when the receive times out, which the receive loop treats as "nothing
            // arrived".
            int ret = -1;
            try
            {
                ret = udpSocket.ReceiveFrom(data, ref senderRemote);
            }
            catch (SocketException err)
            {
                // A timeout is expected every 400 ms of silence and is swallowed; every other
                // socket error is rethrown to RecvCmdDataTh.
                if (err.SocketErrorCode == SocketError.TimedOut)
                {
                    //do nothing
                }
                else
                    throw err;
            }
            return ret;
        }

        #endregion

        #endregion

        #region 业务功能

        #region 进入boot指令

        /// <summary>
        ///  进入boot指令
        /// </summary>
        /// <param name="ip_EPList"></param>
        /// <param name="port_EP"></param>
        /// <param name="loadPath"></param>
        /// <param name="tftp_port"></param>
        /// <param name="bootTime"></param>
        public void SendGoIntoBoot(List<string> ip_EPList, string port_EP, string loadPath, int tftp_port, int bootTime)
        {
            // Runs on a Task so the caller returns at once; boards in the list are upgraded one
            // after another on that task.
            Task.Factory.StartNew(() =>
            {
                loadFilePath = loadPath;
                byte[] recievedBuf = new byte[2048];
                byte[] indexArr = new byte[4];
                Array.Copy(recievedBuf, 2, indexArr, 0, 4);
                // recIndex is 0 here as well, because indexArr is copied from a freshly zeroed
                // buffer.
                uint recIndex = BitConverter.ToUInt32(indexArr, 0);
                TftpBootInit bootstruct = new TftpBootInit();
                bootstruct.Header = 0xAAAA;
                bootstruct.Length = 11;
                bootstruct.Index = recIndex;
                bootstruct.Type = 0x1F01;
                bootstruct.Check = XORHelper.XOR(BitConverter.GetBytes(bootstruct.Type));
                byte[] datas = StructHelper.StructToBytes(bootstruct);
                byte[] retainArr = new byte[datas.Length - 9];
                Buffer.BlockCopy(datas, 9, retainArr, 0, retainArr.Length);
                bootstruct.Check = XORHelper.XOR(retainArr);
                // As in SendPrepareUpload, byte 8 holds the check over the Type bytes, here for
                // type 0x1F01.
                datas[8] = bootstruct.Check;
                foreach (string recEP in ip_EPList)
                {
                    // Up to five attempts per address. Each attempt restarts from the boot
                    // command, and the break statements below end the attempts early.
                    for (int attempts = 0; attempts < 5; attempts++)
                    {
                        try
                        {
                            // Overwrites the shared remoteEP, so SendPrepareUpload and TFTPLoad
                            // target this address.
                            remoteEP = new IPEndPoint(IPAddress.Parse(recEP), int.Parse(port_EP));
                            Send(datas);
                            supplyPanelParametre.log.Instance.TotalProcessLog(string.Format("发送boot指令:{0}", Byte16ToString(datas)));
                            if (HintEvent != null)
                                HintEvent(string.Format("[{0}] {1}发送给下位机进入Boot状态...",DateTime.Now.ToString("yyyyMMdd HH:mm:ss fff"), recEP));
                            // Polls once per second up to bootTime times. With bootTime = 3 and no
                            // reply, bootCount goes 0→1→2→3, the loop ends after about 3 s, and
                            // the check below treats the attempt as a timeout.
                            while (RecvCmdData() != (int)MesType.RevInBoot && bootCount != bootTime)
                            {
                                bootCount++;
                                Thread.Sleep(1000);
                            }
                            // A timeout moves on to the next attempt for the same address; after
                            // the fifth attempt the next address is tried.
                            if (bootCount == bootTime)
                            {
                                bootCount = 0;
                                continue;
                            }
                            else
                            {
                                bootCount = 0;
                                if (HintEvent != null)
                                    HintEvent(string.Format("[{0}] {1}接收到下位机已经进入Boot状态...",DateTime.Now.ToString("yyyyMMdd HH:mm:ss fff"), recEP));
                                //发送Tftp下载准备
                                SendPrepareUpload();

                                if (HintEvent != null)
                                    HintEvent(string.Format("[{0}] {1}发送给下位机，准备烧写升级文件...", DateTime.Now.ToString("yyyyMMdd HH:mm:ss fff"), recEP));

                                while (RecvCmdData() != (int)MesType.RevPreWriting && RevPreWritingCount != waitTime)
                                {
                                    RevPreWritingCount++;
                                    Thread.Sleep(1000);
                                }
                                // A timeout here also continues, so the next attempt starts again
                                // with the boot command.
                                if (RevPreWritingCount == waitTime)
                                {
                                    RevPreWritingCount = 0;
                                    continue;
                                }
                                RevPreWritingCount = 0;
                                if (HintEvent != null)
                                    HintEvent(string.Format("[{0}] {1}接收到下位机已经进入准备升级状态...",DateTime.Now.ToString("yyyyMMdd HH:mm:ss fff"), recEP));

                                //tftp上传文件
                                TFTPLoad(remoteEP.Address.ToString(), tftp_port, loadFilePath);

                                HintEvent(string.Format("{0}上传烧写文件完成...", recEP));

                                // Waits up to about 3 s for RevWritingOver.
                                if (CheckWritingOver())
                                    HintEvent(string.Format("[{1}] {0}下位机烧写文件成功...", recEP, DateTime.Now.ToString("yyyyMMdd HH:mm:ss fff")));
                                else
                                {
                                    HintEvent(string.Format("[{1}] {0}下位机烧写文件失败...", recEP, DateTime.Now.ToString("yyyyMMdd HH:mm:ss fff")));
                                }
                                // After an upload, whether the write succeeded or failed, no
                                // further attempts are made for this address.
                                break;
                            }
                        }
                        catch (Exception e)
                        {
                            if (HintEvent != null)
                                HintEvent(string.Format("{0}通信出现异常：{1}", recEP, e.Message));
                            // After any exception the remaining attempts for this address are
                            // skipped and the next address in the list is processed.
                            break;
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Formats each byte as two uppercase hex digits followed by a space, so {0xAA, 0x01}
        /// becomes "AA 01 "; if an exception occurs, such as a null array, it returns null.
        /// </summary>
        public static StringBuilder Byte16ToString(byte[] arg)
        {
            StringBuilder sb = new StringBuilder();
            try
            {
                for (int i = 0; i < arg.Length; i++)
                {
                    sb.Append(arg[i].ToString("X2") + " ");
                }
            }
            catch { sb = null; }
            return sb;
        }
        #endregion

        /// <summary>
        /// Polls revCmd three times, sleeping 1 s before each check, and returns true as soon as
        /// RevWritingOver is seen, so a failure takes about 3 s.
        /// </summary>
        private bool CheckWritingOver()
        {
            bool isOverOk = false;
            for (int i = 0; i < 3; i++)
            {
                Thread.Sleep(1000);
                if (RecvCmdData() == (int)MesType.RevWritingOver)
                {
                    isOverOk = true;
                    break;
                }
            }

            if (!isOverOk)
                return false;
            else
                return true;
        }

        #endregion

        #region 修改指令

        #region 采集修改IP、Mac、端口配置的指令

        /// <summary>
        /// 修改本地IP
        /// </summary>
        /// <param name="ipEp"></param>
        /// <param name="port_EP"></param>
        /// <param name="localIp"></param>
        public void ChangeLocIp(string ipEp, string port_EP, string localIp,object obj)
        {
            string[] strArr = localIp.Split('.');
            byte[] changeType=new byte[4];
            changeType[0] = (byte)int.Parse(strArr[0]);
            changeType[1] = (byte)int.Parse(strArr[1]);
            changeType[2] = (byte)int.Parse(strArr[2]);
            changeType[3] = (byte)int.Parse(strArr[3]);
            // Request 0x1F04 is confirmed by RevChangeLocalIpOver (0x9F04); the other change
            // methods pair their types the same way.
            UInt16 type = 0x1F04;
            ChangeContent(ipEp, port_EP, changeType, type, (int)MesType.RevChangeLocalIpOver,obj);
        }

        /// <summary>
        /// 修改目标IP
        /// </summary>
        /// <param name="ipEp"></param>
        /// <param name="port_EP"></param>
        /// <param name="Ip"></param>
        public void ChangeDestIp(string ipEp,string port_EP,string Ip,object obj)
        {
            string[] strArr = Ip.Split('.');
            byte[] changeType = new byte[4];
            changeType[0] = (byte)int.Parse(strArr[0]);
            changeType[1] = (byte)int.Parse(strArr[1]);
            changeType[2] = (byte)int.Parse(strArr[2]);
            changeType[3] = (byte)int.Parse(strArr[3]);
            UInt16 type = 0x1F05;
            ChangeContent(ipEp, port_EP, changeType, type, (int)MesType.RevChangeDestIpOver, obj);
        }

        /// <summary>
        /// 修改本机掩码
        /// </summary>
        /// <param name="ipEp"></param>
        /// <param name="port_EP"></param>
        /// <param name="Ip"></param>
        public void ChangeLocMask(string ipEp, string port_EP, string Ip,object obj)
        {
            string[] strArr = Ip.Split('.');
            byte[] changeType = new byte[4];
            changeType[0] = (byte)int.Parse(strArr[0]);
            changeType[1] = (byte)int.Parse(strArr[1]);
            changeType[2] = (byte)int.Parse(strArr[2]);
            changeType[3] = (byte)int.Parse(strArr[3]);
            UInt16 type = 0x1F06;
            ChangeContent(ipEp, port_EP, changeType, type, (int)MesType.RevChangeLocalMaskOver, obj);
        }

        /// <summary>
        /// 修改本机网关
        /// </summary>
        /// <param name="ipEp"></param>
        /// <param name="port_EP"></param>
        /// <param name="Ip"></param>
        public void ChangeLocNetway(string ipEp, string port_EP, string Ip,object obj)
        {
            string[] strArr = Ip.Split('.');
            byte[] changeType = new byte[4];
            changeType[0] = (byte)int.Parse(strArr[0]);
            changeType[1] = (byte)int.Parse(strArr[1]);
            changeType[2] = (byte)int.Parse(strArr[2]);
            changeType[3] = (byte)int.Parse(strArr[3]);
            UInt16 type = 0x1F07;
            ChangeContent(ipEp, port_EP, changeType, type, (int)MesType.RevChangeLocalNetwayOver, obj);
        }

        /// <summary>
        /// 修改本机MAC
        /// </summary>
        /// <param name="ipEp"></param>
        /// <param name="port_EP"></param>
        /// <param name="mac"></param>
        public void ChangeLocMAC(string ipEp, string port_EP, string mac,object obj)
        {
            // The MAC is given as six decimal fields separated by dots, such as
            // "0.17.34.51.68.85".
            string[] strArr = mac.Split('.');
            byte[] changeType = new byte[4];
            changeType[0] = (byte)int.Parse(strArr[0]);
            changeType[1] = (byte)int.Parse(strArr[1]);
            changeType[2] = (byte)int.Parse(strArr[2]);
            changeType[3] = (byte)int.Parse(strArr[3]);
            UInt16 type = 0x1F08;
            // The fifth and sixth fields travel as Retain1 and Retain2, bytes 15 and 16 of the
            // frame, after the first four in ChangeType.
            byte retain1 = (byte)int.Parse(strArr[4]);
            byte retain2 = (byte)int.Parse(strArr[5]);
            ChangeContent(ipEp, port_EP, changeType, type, (int)MesType.RevChangeLocalMacOver, obj, retain1, retain2);
        }

        /// <summary>
        /// 本机端口
        /// </summary>
        /// <param name="ipEp"></param>
        /// <param name="port_EP"></param>
        /// <param name="port"></param>
        public void ChangeLocPort(string ipEp, string port_EP, string port,object obj)
        {
            // UInt16.Parse throws for values outside 0–65535. Port 8080 (0x1F90) is stored low
            // byte first: 0x90, then 0x1F, then two zero bytes.
            UInt16 p = UInt16.Parse(port);
            byte[] changeType = new byte[4];
            changeType[0] = (byte)p;
            changeType[1] = (byte)(p >> 8);
            UInt16 type = 0x1F09;
            ChangeContent(ipEp, port_EP, changeType, type, (int)MesType.RevChangeLocalPortOver, obj);
        }

        /// <summary>
        /// 目标端口
        /// </summary>
        /// <param name="ipEp"></param>
        /// <param name="port_EP"></param>
        /// <param name="port"></param>
        public void ChangeDestPort(string ipEp, string port_EP, string port,object obj)
        {
            // Same encoding as ChangeLocPort: low byte, then high byte, then two zero bytes.
            UInt16 p = UInt16.Parse(port);
            byte[] changeType = new byte[4];
            changeType[0] = (byte)p;
            changeType[1] = (byte)(p >> 8);
            UInt16 type = 0x1F0A;
            ChangeContent(ipEp, port_EP, changeType, type, (int)MesType.RevChangeDestPortOver, obj);
        }

        /// <summary>
        /// 本机ID
        /// </summary>
        /// <param name="ipEp"></param>
        /// <param name="port_EP"></param>
        /// <param name="ID"></param>
        public void ChangeDestID(string ipEp, string port_EP, string ID,object obj)
        {
            // Only the low byte is sent: "300" (0x012C) becomes 0x2C, and "256" becomes 0.
            UInt16 p = UInt16.Parse(ID);
            byte[] changeType = new byte[4];
            changeType[0] = (byte)p;
            UInt16 type = 0x1F0B;
            ChangeContent(ipEp, port_EP, changeType, type, (int)MesType.RevChangeDestIDOver, obj);
        }

        /// <summary>
        /// 修改配置
        /// </summary>
        /// <param name="ipEp"></param>
        /// <param name="port_EP"></param>
        /// <param name="changeTypeArray"></param>
        private void ChangeContent(string ipEp, string port_EP, byte[] changeTypeArray, UInt16 type, int messageType,
            object obj=null,byte retain1=0,byte retain2 = 0)
        {
            // Runs on a Task. ChangeEvent is therefore raised from a worker thread, and this
            // method returns before the board has answered.
            Task.Factory.StartNew(() =>
            {
                // Cleared first so that a matching type left over from an earlier frame is not
                // taken as the reply to this request.
                revCmd = -1;
                remoteEP = new IPEndPoint(IPAddress.Parse(ipEp), int.Parse(port_EP));
                ChangeParam(changeTypeArray, type, retain1, retain2);

                // Three polls spaced 1 s apart; the first matching type raises ChangeEvent(true)
                // and ends the task, and three misses raise ChangeEvent(false).
                for (int attempts = 0; attempts < 3; attempts++)
                {
                    Thread.Sleep(1000);
                    if (RecvCmdData() == messageType)
                    {
                        if (ChangeEvent != null)
                            ChangeEvent(true,obj);
                        return;
                    }
                }
                if (ChangeEvent != null)
                    ChangeEvent(false,obj);
            });
        }

        #endregion

        /// <summary>
        /// 获取修改协议
        /// </summary>
        /// <param name="changeTypeArray"></param>
        /// <param name="type"></param>
        /// <param name="retain1"></param>
        /// <param name="retain2"></param>
        /// <returns></returns>
        private void ChangeParam(byte[] changeTypeArray, UInt16 type, byte retain1, byte retain2)
        {
            byte[] recievedBuf = new byte[2048];
            byte[] indexArr = new byte[4];
            Array.Copy(recievedBuf, 2, indexArr, 0, 4);
            // recIndex is always 0, since the copied bytes come from a zeroed buffer.
            uint recIndex = BitConverter.ToUInt32(indexArr, 0);
            ChangeIpInit ipStruct = new ChangeIpInit();
            ipStruct.Header = 0xAAAA;       //包头
            ipStruct.Index = recIndex;       //索引
            // With Pack = 1 the frame is 18 bytes: Header 0–1, Index 2–5, Length 6–7, Check 8,
            // Type 9–10, ChangeType 11–14, Retain1 15, Retain2 16, Rev_flag 17.
            ipStruct.Length = 18;           //长度             
            ipStruct.Type = type;          //修改IP
            ipStruct.Check = XORHelper.XOR(BitConverter.GetBytes(ipStruct.Type));  //校验
            // changeTypeArray must hold at least four bytes; every change method passes a
            // four-byte array, with unused bytes left at zero.
            ipStruct.ChangeType = BitConverter.ToUInt32(changeTypeArray, 0);
            ipStruct.Retain1 = retain1;     //保留
            ipStruct.Retain2 = retain2;     //保留
            ipStruct.Rev_flag = 1;

            byte[] datas = StructHelper.StructToBytes(ipStruct);
            // The final check covers bytes 9 to 17, which are type, payload, the two retained
            // bytes and the flag, and is written into byte 8.
            byte[] retainArr = new byte[datas.Length - 9];
            Buffer.BlockCopy(datas, 9, retainArr, 0, retainArr.Length);

            ipStruct.Check = XORHelper.XOR(retainArr);
            datas[8] = ipStruct.Check;
            Send(datas);
        }


        #endregion

        #region 主动查询

        /// <summary>
        /// Sends an 11-byte query to the current remoteEP, then checks up to three times, once a
        /// second, for an 18-byte reply. A valid reply is reported through GetDataEvent; otherwise
        /// a message box appears.
        /// </summary>
        public void QueryVersionID()
        {
            Task.Factory.StartNew(() =>
            {
                // Same 11-byte layout as TftpBootInit, with Index left at 0.
                byte[] datas = new byte[11];
                datas[0] = 0xAA;
                datas[1] = 0xAA;
                datas[6] = 11;
                // 0x2D equals 0x02 XOR 0x2F, the two type bytes that follow.
                datas[8] = 0x2D;
                datas[9] = 0x02;
                datas[10] = 0x2F;
                Send(datas);

                for (int attempts = 0; attempts < 3; attempts++)
                {
                    string version = "";
                    byte id = 0;
                    Thread.Sleep(1000);
                    RecvData(ref version, ref id);
                    // An id of 0 counts as no reply, so a board that really reports id 0 ends in
                    // the "no data" message.
                    if (version != "" && id != 0)
                    {
                        if (GetDataEvent != null)
                            GetDataEvent(version, id.ToString());
                        return;
                    }
                }
                // Shown from the task's thread after all three polls fail.
                System.Windows.MessageBox.Show("未接收到数据");
            });
        }

        /// <summary>
        /// Validates the latest 18-byte reply and returns its fields through the ref parameters.
        /// The return value is -1 on every path.
        /// </summary>
        private int RecvData(ref string version, ref byte id)
        {
            // Takes the stored reply and leaves null behind in one atomic step. With nothing
            // stored, a zero buffer of 2048 bytes is used, which fails the length test below.
            byte[] recievedBuf = Interlocked.Exchange(ref revQueryBuf, null) ?? new byte[2048];//回复由接收线程收下
            int ret = -1;
            try
            {
                int recLen = recievedBuf.Length;
                if (recLen != -1)
                {
                    // Collects the nine bytes from offset 9 to 17 to compute the check the board
                    // placed in byte 8.
                    byte[] retainArr = new byte[9];
                    Buffer.BlockCopy(recievedBuf, 9, retainArr, 0, 9);
                    byte check = XORHelper.XOR(retainArr);
                    // A reply is accepted only if it is exactly 18 bytes, has header AA AA,
                    // carries a matching check and has type bytes 0x02, 0x8F; otherwise version
                    // and id keep their incoming values.
                    if(recLen==18 && recievedBuf[0] == 0xAA && recievedBuf[1] == 0xAA && recievedBuf[8] == check
                    && recievedBuf[9] == 0x02 && recievedBuf[10] == 0x8F)
                    {
                        // Each of bytes 11–14 becomes two decimal digits, so 1, 2, 0, 15 gives
                        // "01020015"; a byte above 99 adds a third digit.
                        version = recievedBuf[11].ToString("00") + recievedBuf[12].ToString("00")
                            + recievedBuf[13].ToString("00") + recievedBuf[14].ToString("00");
                        id = recievedBuf[17];
                    }

                }
            }
            catch (Exception e)
            {
                ret = -1;
                if (HintEvent != null)
                    HintEvent(e.Message);
            }
            return ret;
        }

        #endregion

        #region 关闭

        /// <summary>
        /// 关闭
        /// </summary>
        public void Close()
        {
            // Does nothing if Init was never called.
            if (udpSocket != null)
            {
                IsOpenRecvCmdDataTh = false;
                // The receive loop wakes at least every 400 ms, so waiting 1 s gives it time to
                // see the cleared flag before the socket is closed.
                Thread.Sleep(1000);
                udpSocket.Close();
                if (HintEvent != null)
                    HintEvent("关闭连接成功...");
            }
        }

        #endregion

        #endregion

        #region 私有方法

        #region tftp
        /// <summary>
        /// tftp协议上传文件
        /// </summary>
        /// <param name="tftp_Ip">下位机IP</param>
        /// <param name="tftp_port">下位机tftp端口</param>
        /// <param name="loadFilePath">上位机需要上传的文件路径</param>
        private void TFTPLoad(string tftp_Ip, int tftp_port,string loadFilePath)
        {

            // Takes the text after the last backslash, so "D:\fw\app.bin" gives "app.bin"; a path
            // without a backslash is used whole.
            string fileName = loadFilePath.Substring(loadFilePath.LastIndexOf('\\') + 1, loadFilePath.Length - loadFilePath.LastIndexOf('\\') - 1);
            IPEndPoint remote = new IPEndPoint(IPAddress.Parse(tftp_Ip), tftp_port);
            TFTPClient.Settings settings = new TFTPClient.Settings();
            settings.ProgressInterval = TimeSpan.FromMilliseconds(2000);
            // 512-byte blocks, a 2 s response timeout and 5 retries; progress is reported every 2
            // s.
            settings.BlockSize = 512;
            settings.DontFragment = false;
            settings.ResponseTimeout = TimeSpan.FromSeconds(2);
            settings.Retries = 5;
            settings.Ttl = -1;
            // Passes the full local path and the bare file name. It runs synchronously, so
            // SendGoIntoBoot only continues once the transfer has ended.
            TFTPClient.Upload(remote, loadFilePath, fileName, settings);

        }

        #endregion

        #region 数据结构
        /// <summary>
        /// 进入boot状态 Tftp准备
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct TftpBootInit
        {
            // 包头
            public UInt16 Header;
            // 索引
            public UInt32 Index;
            // 长度
            public UInt16 Length;
            // 校验
            public Byte Check;
            // 类型
            public UInt16 Type;
        }

        /// <summary>
        /// 修改板卡IP地址
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct ChangeIpInit
        {
            // 包头
            public UInt16 Header;
            // 索引
            public UInt32 Index;
            // 长度
            public UInt16 Length;
            // 校验
            public Byte Check;
            // 类型
            public UInt16 Type;
            // ip数据
            public UInt32 ChangeType;
            // 状态
            public byte Retain1;
            /// <summary>
            /// Byte 16 of the change frame; ChangeLocMAC puts the sixth MAC field here and every
            /// other change sends 0.
            /// </summary>
            public byte Retain2;
            /// <summary>
            /// Byte 17 of the change frame; ChangeParam sets it to 1 for every change request.
            /// </summary>
            public byte Rev_flag;
        }

        #endregion

        #endregion
    }
}
