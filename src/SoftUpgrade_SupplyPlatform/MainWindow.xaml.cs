/*
 * Finds devices on the local network by UDP broadcast, lists them in a grid, and opens the upgrade
 * or parameter windows for them. The constructor lists IPv4 adapters and subscribes AddDevice to
 * BroadcastMessage's device event. Window_Loaded builds the grid and its backing DataTable. The
 * search button resolves a local IP, starts receiving on the receive port and sends the broadcast;
 * each device reported through the event becomes a row unless its IP is already listed. The
 * upgrade and parameter buttons close the broadcast socket before opening their windows, passing
 * the chosen local IP.
 */
using myDataGrid;
using supplyPanelParametre;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace SoftUpgrade_SupplyPlatform
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        private DG dg_RealTimeInfo = null;
        private DataTable dtable = null;
        private DataGridRowModel.DataGridRow dataGridRow = new DataGridRowModel.DataGridRow();

        /// <summary>
        /// Adapter snapshot filled by GetNetworkInterface and reused by GetIPAddress, so the lookup
        /// only sees adapters present when the list was built.
        /// </summary>
        System.Net.NetworkInformation.NetworkInterface[] NetworkInterfaces; 
        private IPAddress m_IPAddress = null;
        private int isFirstQuery = 0;
        /// <summary>
        /// Destination port of the discovery broadcast sent by Button_Click.
        /// </summary>
        private int remotePort = 9000;//远程端口

        public MainWindow()
        {
            InitializeComponent();
            // The subscription is made before the grid exists; a device reported before
            // Window_Loaded makes NewRow throw, and AddDevice shows that error in a message box.
            BroadcastMessage.Instance.AddDeviceEvent += AddDevice;

            try
            {
                List<string> networkNames = new List<string>();
                networkNames = GetNetworkInterface();//获取所有活动接口
                this.listBoxNetwork.ItemsSource = networkNames;
                // If several adapter names contain the text, the last match stays selected,
                // because each match overwrites SelectedIndex.
                for(int i=0;i< networkNames.Count;i++)//筛选出本地连接
                {
                    if (networkNames[i].Contains("本地连接"))
                    {
                        this.listBoxNetwork.SelectedIndex = i;
                    }
                }
            }
            catch (Exception ex)
            {
                supplyPanelParametre.log.Instance.ExceptionInfoLog("MainWindow"+ex.ToString());
            }
        }

        /// <summary>
        /// Returns one name per IPv4 address, so an adapter with two IPv4 addresses is listed
        /// twice. Adapters without IPv4 addresses are left out.
        /// </summary>
        private List<string> GetNetworkInterface()
        {
            NetworkInterfaces = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces();//网卡列表
            List<string> lst_network = new List<string>();
            foreach (System.Net.NetworkInformation.NetworkInterface adapter in NetworkInterfaces)
            {
                System.Net.NetworkInformation.IPInterfaceProperties IPIP = adapter.GetIPProperties();
                System.Net.NetworkInformation.UnicastIPAddressInformationCollection uniCast = IPIP.UnicastAddresses;

                foreach (System.Net.NetworkInformation.UnicastIPAddressInformation uni in uniCast)
                {
                    if (uni.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)//确定是ipv4
                    {
                        if (adapter.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback)
                        {
                            // Leaves this adapter's address loop at its first IPv4 address, so no
                            // loopback name is added.
                            break;//过滤回环接口
                        }
                        lst_network.Add(adapter.Name);
                    }
                }
            }
            return lst_network;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            string s = "1.boot的等待时间不固定,收到回复就能继续执行后面的命令; 2022-04-11 11:26 [2.0.1]\r\n";
            log.Instance.TotalProcessLog(s);

            if (this.dg_RealTimeInfo == null)
            {
                // Keys are data column names and values are header texts; the DataTable below uses
                // the same keys, which lets the grid bind them.
                Dictionary<string, string> conHDic = new Dictionary<string, string>();
                conHDic.Add("ID", "ID");
                conHDic.Add("IP", "IP");
                conHDic.Add("Port", "端口号");
                conHDic.Add("Version", "版本");
                // The null check keeps the grid and table from being rebuilt on a second Loaded
                // event.
                this.dg_RealTimeInfo = new DG(conHDic, true);
                this.CCDatagrid.Content = this.dg_RealTimeInfo;

                this.dtable = new DataTable();
                this.dtable.Columns.Add("IP", typeof(string));
                this.dtable.Columns.Add("Port", typeof(string));
                this.dtable.Columns.Add("Version", typeof(string));
                this.dtable.Columns.Add("ID", typeof(string));
            }
            
        }

        public void AddDevice(string ip, string port,string version, string id)
        {
            DataRow dr = null;
            try
            {
                // The row is built before the duplicate check, but it is only added when no
                // existing row has the same IP, so a device is keyed by IP alone.
                dr = this.dtable.NewRow();
                dr["ID"] = id;
                dr["IP"] = ip;
                dr["Port"] = port;
                dr["Version"] = version;
                //过滤重复的设备
                for (int i = 0; i < this.dtable.Rows.Count; i++)
                {
                    if (this.dtable.Rows[i]["IP"].ToString() == ip)
                    {
                        return;
                    }
                }
                this.dtable.Rows.Add(dr);
                // ID is a string column, so the sort is textual: "10" comes before "9".
                this.dtable.DefaultView.Sort = "ID";//按id排序
                // ToTable replaces dtable with a sorted copy, so later rows are appended to the
                // sorted table and sorted again.
                this.dtable = this.dtable.DefaultView.ToTable();
                // Dispatcher.Invoke runs the grid update on the UI thread, so the event may be
                // raised from another thread.
                this.Dispatcher.Invoke(new Action(delegate
                {
                    this.dg_RealTimeInfo.SetValue(this.dtable, 50);
                }));
            }
            catch (Exception err)
            {
                MessageBox.Show(err.Message);
            }
        }
        private void Label_MouseDown(object sender, MouseButtonEventArgs e)
        {
            this.DragMove();
        }

        private void btn_Close_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void btn_upgrade_Click(object sender, RoutedEventArgs e)
        {
            BroadcastMessage.Instance.closeSocket();
            // Only the rows checked in the grid go to the upgrade window. int.Parse below throws
            // on non-numeric port text, and this handler does not catch it.
            DataTable dt = this.dg_RealTimeInfo.GetCheckedItem();
            UpgradeWindow upgWindow = new UpgradeWindow(dt,m_IPAddress,int.Parse(tb_receive_port.Text));
            
            upgWindow.Show();
        }

        private void btn_paraSet_Click(object sender, RoutedEventArgs e)
        {
            BroadcastMessage.Instance.closeSocket();
            //设备参数设置
            bool applyPort = false;
            // The constructor reports through applyPort whether the window should open. The window
            // is shown and the UDP server closed only when it sets the flag to true.
            ParametreConfig paraWindow = new ParametreConfig(dtable, m_IPAddress, ref applyPort);
            if (applyPort)
            {
                paraWindow.Show();
                UdpServer.Instance.Close();
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Both ports are parsed first, so bad text ends in the outer catch before anything
                // is received or sent.
                int port = int.Parse(tb_locol_port.Text);
                int recPort = int.Parse(tb_receive_port.Text);
                try
                {
                    // A typed IP takes precedence over the selected adapter. If the adapter has no
                    // IPv4 address, GetIPAddress returns null and the later ToString throws into
                    // the outer catch.
                    if (string.IsNullOrEmpty(tb_locol_IP.Text))
                    {
                        if (this.listBoxNetwork.SelectedItem != null)
                        {
                            string adapterName = this.listBoxNetwork.SelectedItem.ToString();

                            m_IPAddress = GetIPAddress(adapterName);
                            BroadcastMessage.Instance.recvData(recPort, m_IPAddress.ToString());
                        }
                        else
                            MessageBox.Show("请先选择网卡", "提示");
                    }
                    else
                    {
                        m_IPAddress = IPAddress.Parse(tb_locol_IP.Text);
                        BroadcastMessage.Instance.recvData(recPort, tb_locol_IP.Text);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
                // Receiving is started before the broadcast is sent, so replies arriving right
                // after the send can be caught.
                BroadcastMessage.Instance.SendBroadCast(port, remotePort, m_IPAddress.ToString());
                log.Instance.InfoLog("本地端口：" + port.ToString() + "远程端口：" + remotePort.ToString() + m_IPAddress.ToString());
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Scans the snapshot for the named adapter and keeps its last IPv4 address. It returns
        /// null if the name is not found.
        /// </summary>
        private IPAddress GetIPAddress(string NetWorkName)//根据指定网卡名获取IP地址
        {
            IPAddress localIp = null;

            foreach (System.Net.NetworkInformation.NetworkInterface adapter in NetworkInterfaces)
            {
                System.Net.NetworkInformation.IPInterfaceProperties IPIP = adapter.GetIPProperties();
                System.Net.NetworkInformation.UnicastIPAddressInformationCollection uniCast = IPIP.UnicastAddresses;

                foreach (System.Net.NetworkInformation.UnicastIPAddressInformation uni in uniCast)
                {
                    if (uni.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    {
                        if (NetWorkName == adapter.Name)
                        {
                            localIp = IPAddress.Parse(uni.Address.ToString());
                        }
                    }
                }
            }

            return localIp;
        }
    }
}
