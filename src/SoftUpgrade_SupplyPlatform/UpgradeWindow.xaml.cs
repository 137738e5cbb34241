/*
 * Code-behind for a WPF window that sends an upgrade file to a list of remote devices over UDP.
 * The constructor takes the device table and the local endpoint, and the Loaded handler binds the
 * table's IP column to the device list. Connecting calls Init on the shared UdpServer.Instance
 * singleton and unlocks the upgrade controls. The upgrade button then passes the valid device IPs
 * and the form values to SendGoIntoBoot. Progress messages come back through the singleton's
 * HintEvent and are appended to the hint box.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using CodePlex.JPMikkers.TFTP.Client;

namespace SoftUpgrade_SupplyPlatform
{
    /// <summary>
    /// UpgradeWindow.xaml 的交互逻辑
    /// </summary>
    public partial class UpgradeWindow : Window
    {
        #region 参数定义 

        /// <summary>
        /// Holds the device table only when both constructor arguments are non-null; otherwise it
        /// stays null and LoadIPParam binds an empty list.
        /// </summary>
        DataTable dtable = null;

        public UpgradeWindow(DataTable dtable, IPAddress ip, int port)
        {
            InitializeComponent();

            if (dtable != null && ip != null)
            {
                this.dtable = dtable;
                // Subscribes only on the valid path, so a window built with null input never shows
                // UdpServer hints.
                UdpServer.Instance.HintEvent += Hint;
                tb_ipLP.Text = ip.ToString();
                tb_portLP.Text =  port.ToString();
            }
            else
                MessageBox.Show("信息存在空值！");
        }

        /// <summary>
        /// Field initializers run before the constructor body, so this list already exists when
        /// Window_Loaded fills it.
        /// </summary>
        List<string> ipList = new List<string>();

        #endregion

        #region 初始化

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            LoadIPParam();
        }

        #region 加载设备IP

        /// <summary>
        /// 加载远程设备IP
        /// </summary>
        private void LoadIPParam()
        {
            // Every row must have an "IP" column; each value is added as its ToString() text
            // without validation, which is deferred to btn_upgrade_Click.
            if (dtable != null && dtable.Rows.Count > 0)
            {
                for (int i = 0; i < dtable.Rows.Count; i++)
                {
                    ipList.Add(dtable.Rows[i]["IP"].ToString());
                }
            }
            list_ipEP.ItemsSource = ipList;
        }


        #endregion

        #endregion

        #region 窗口处理

        private void Label_MouseDown(object sender, MouseButtonEventArgs e)
        {
            this.DragMove();
        }

        private void btn_Close_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        #endregion

        #region 连接处理

        /// <summary>
        /// 连接
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btn_connect_Click(object sender, RoutedEventArgs e)
        {
            string ip_Local = tb_ipLP.Text;
            if (CheckIp(ip_Local))
            {
                try
                {
                    // A non-numeric or out-of-range port throws here and is reported by the catch
                    // below before Init is attempted.
                    int port_Local = int.Parse(tb_portLP.Text);
                    // Controls change state only when Init returns true; on false the form stays
                    // editable and shows no message.
                    if (UdpServer.Instance.Init(ip_Local, tb_portLP.Text))
                    {
                        //按键处理
                        tb_ipLP.IsEnabled = false;
                        tb_portLP.IsEnabled = false;
                        grid_upgrade.IsEnabled = true;
                        btn_connect.IsEnabled = false;
                        btn_close.IsEnabled = true;
                        btn_changeInfo.IsEnabled = true;
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
            }
            else
                MessageBox.Show("IP信息填写有误！", "提示");

        }

        /// <summary>
        /// 关闭连接
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btn_close_Click_1(object sender, RoutedEventArgs e)
        {
            // Reverses the state set by a successful connect, so the endpoint can be edited again
            // and the upgrade grid is locked.
            UdpServer.Instance.Close();
            tb_ipLP.IsEnabled = true;
            tb_portLP.IsEnabled = true;
            btn_connect.IsEnabled = true;
            btn_close.IsEnabled = false;
            grid_upgrade.IsEnabled = false;
            btn_changeInfo.IsEnabled = false;

        }

        #endregion

        #region 校验

        /// <summary>
        /// IP校验
        /// </summary>
        /// <param name="ipStr"></param>
        /// <returns></returns>
        private bool CheckIp(string ipStr)
        {
            IPAddress ipAddress;
            // Only checks that the text parses as an IPv4 or IPv6 address; whether the host can be
            // reached is not tested.
            if (IPAddress.TryParse(ipStr, out ipAddress))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        #endregion

        #region 升级

        /// <summary>
        /// 选择升级文件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btn_selectFile_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.Title = "打开文件";
            ofd.Filter = "所有文件|*.*";
            // The dialog result is ignored; on cancel FileName is empty, which clears the path so
            // the upgrade check rejects it.
            ofd.ShowDialog();
            tb_upgradeFile.Text = ofd.FileName;

        }

        /// <summary>
        /// 升级
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btn_upgrade_Click(object sender, RoutedEventArgs e)
        {
            supplyPanelParametre.log.Instance.TotalProcessLog("开始发送文件更新......");
            List<string> ip_EPList = new List<string>();
            for (int i = 0; i < list_ipEP.Items.Count; i++)
            {
                string ip = list_ipEP.Items[i].ToString().Trim();
                if (CheckIp(ip))
                    ip_EPList.Add(ip);
            }
            // The TFTP port text is not checked here; if it is empty or non-numeric, int.Parse
            // throws and the catch shows the error.
            if (ip_EPList.Count > 0 &&
                tb_portEP.Text != "" && tb_upgradeFile.Text != "" && tb_firstWriteTime.Text != "")
            {
                try
                {
                    // The parsed value is not used; parsing first makes a non-numeric device port
                    // fail before anything is sent.
                    int port_EP = int.Parse(tb_portEP.Text);
                    UdpServer.Instance.SendGoIntoBoot(ip_EPList, tb_portEP.Text, tb_upgradeFile.Text, int.Parse(tb_portTFTP.Text),int.Parse(tb_firstWriteTime.Text));
                }
                catch (Exception e1)
                {
                    MessageBox.Show(e1.Message);
                }
            }
            else
                MessageBox.Show("信息填写有误,请检查！", "提示");
        }
        #endregion

        #region 消息提示

        /// <summary>
        /// 提示消息显示
        /// </summary>
        /// <param name="hintInfo"></param>
        private void Hint(string hintInfo)
        {
            // HintEvent may be raised off the UI thread, so the append is marshalled onto the
            // dispatcher; Invoke blocks the raiser until it completes.
            this.Dispatcher.Invoke(new Action(() =>
            {
                tb_hint.Text = tb_hint.Text + "\r" + hintInfo;
            }));
        }

        #endregion

        #region 修改配置信息

        /// <summary>
        /// 获取本机IP
        /// </summary>
        /// <returns></returns>
        private string GetInternalIP()
        {
            string internalIP = "?";
            IPHostEntry myHost;
            myHost = Dns.GetHostEntry(Dns.GetHostName());
            foreach (IPAddress ip in myHost.AddressList)
            {
                // Returns the first IPv4 address of the local host, or "?" when it has none.
                if (ip.AddressFamily.ToString() == "InterNetwork")
                {
                    internalIP = ip.ToString();
                    break;
                }
            }
            return internalIP;
        }

        /// <summary>
        /// 管理IP列表
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btn_change_Click(object sender, RoutedEventArgs e)
        {
            List<string> iplist = new List<string>();
            for (int i = 0; i < list_ipEP.Items.Count; i++)
            {
                // Copies the items currently shown, which may be the loaded ipList or a list
                // returned earlier by AddEPIP, so the dialog edits the current state.
                iplist.Add(list_ipEP.Items[i].ToString());
            }
            AddEPWindow add = new AddEPWindow(iplist);
            // The handler is attached before the modal ShowDialog call, so updates raised while
            // the dialog is open reach AddEPIP.
            add.InfoEvent += AddEPIP;
            add.ShowDialog();

        }

        /// <summary>
        /// 添加IP显示
        /// </summary>
        /// <param name="striparr"></param>
        private void AddEPIP(List<string> striparr)
        {
            this.Dispatcher.Invoke(new Action(() =>
            {
                // Clearing ItemsSource first makes the list rebind even when the same list
                // instance is passed back; ipList is no longer the source after this.
                list_ipEP.ItemsSource = null;
                list_ipEP.ItemsSource = striparr;
                if (list_ipEP.Items.Count > 0)
                    list_ipEP.SelectedIndex = 0;
            }));
        }
        #endregion

        #region 修改本机
        /// <summary>
        /// 本机修改
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btn_changeInfo_Click(object sender, RoutedEventArgs e)
        {
            // Uses the list's current text as the target device, so an IP must be selected or
            // typed and the device port filled in.
            if (list_ipEP.Text != "" && tb_portEP.Text != "")
            {
                ResetIp resetIp = new ResetIp(list_ipEP.Text, tb_portEP.Text);
                resetIp.ShowDialog();
            }
            else
                MessageBox.Show("请输入需要连接的IP和端口号");
        }


        #endregion

    }
}
