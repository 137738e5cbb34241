/*
 * Lets the user pick a device from a table of search results, open the UdpServer singleton on the
 * local IP and a chosen local port, and then send parameter changes to that device. Connecting and
 * disconnecting swap which controls are enabled, and both raise the static GetIsDisconnectEvent.
 * The change handlers send to ip_ep and port_ep, which only a successful connect sets. With a null
 * IP or an empty table, the constructor shows a prompt, fills nothing and leaves isShow unchanged.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using SoftUpgrade_SupplyPlatform;

namespace supplyPanelParametre
{
    /// <summary>
    /// ParamSetWindow.xaml 的交互逻辑
    /// </summary>
    public partial class ParamSetWindow : UserControl
    {
        public delegate void GetIsDisconnectEventHandler(bool isClose);

        /// <summary>
        /// Subscribers get false after a successful connect and true after a disconnect.
        /// </summary>
        public static event GetIsDisconnectEventHandler GetIsDisconnectEvent;//连接/断开 通知

        /// <summary>
        /// Shown in a state label as soon as a change is sent.
        /// </summary>
        private string changingState = "修改中...";
        private DataTable dtable;
        private IPAddress m_ip;
        private string ip_ep;
        private string port_ep;

        /// <summary>
        /// isShow is set to true only when there is data to show, so the caller can tell whether
        /// the panel was filled.
        /// </summary>
        public ParamSetWindow(DataTable dtable, IPAddress m_ip, ref bool isShow)
        {
            InitializeComponent();
            if (dtable == null || m_ip == null || dtable.Rows.Count == 0)
            {
                MessageBox.Show("请先搜索设备！", "提示");
                return;
            }
            isShow = true;
            this.dtable = dtable;
            this.m_ip = m_ip;
            List<string> ipList = new List<string>();
            for (int i = 0; i < dtable.Rows.Count; i++)
            {
                // The list keeps the table's row order, so SelectedIndex in the combo box is also
                // a row index in dtable, as the connect handler relies on.
                ipList.Add(dtable.Rows[i]["IP"].ToString());
            }
            cb_deviceIp.ItemsSource = ipList;
            cb_deviceIp.SelectedIndex = 0;
            UdpServer.Instance.ChangeEvent += new UdpServer.ChangeEventHandler(ResetIp.ChangeControlState);
        }

        #region 连接处理

        private void btn_connect_Click(object sender, RoutedEventArgs e)
        {
            // The local port must pass the digit check before the server is opened.
            if (!ResetIp.CheckIsDigit(tb_localPort.Text))
            {
                MessageBox.Show("输入的信息有误...");
                return;
            }
            // If Init fails, the remote endpoint, the control states and the event are all left as
            // they were.
            if (UdpServer.Instance.Init(m_ip.ToString(), tb_localPort.Text))
            {
                // IP and Port are read from the row picked in the combo box.
                ip_ep = dtable.Rows[cb_deviceIp.SelectedIndex]["IP"].ToString();
                port_ep = dtable.Rows[cb_deviceIp.SelectedIndex]["Port"].ToString();
                UdpServer.Instance.SetRemoteEP(ip_ep, port_ep);
                SetConnected(true);
                // The null check covers the case where nobody has subscribed.
                if (GetIsDisconnectEvent != null)
                    GetIsDisconnectEvent(false);
            }
        }

        private void btn_disconnect_Click(object sender, RoutedEventArgs e)
        {
            UdpServer.Instance.Close();
            SetConnected(false);
            if (GetIsDisconnectEvent != null)
                GetIsDisconnectEvent(true);
        }

        private void SetConnected(bool isConnected)
        {
            cb_deviceIp.IsEnabled = !isConnected;
            tb_localPort.IsEnabled = !isConnected;
            btn_connect.IsEnabled = !isConnected;
            btn_disconnect.IsEnabled = isConnected;
        }

        #endregion

        #region 修改参数

        private void btn_changeMask_Click(object sender, RoutedEventArgs e)
        {
            Change(ResetIp.CheckIp(tb_mask.Text), lab_maskState,
                () => UdpServer.Instance.ChangeLocMask(ip_ep, port_ep, tb_mask.Text, lab_maskState));
        }

        private void btn_changeMac_Click(object sender, RoutedEventArgs e)
        {
            Change(ResetIp.CheckMac(tb_mac.Text), lab_macState,
                () => UdpServer.Instance.ChangeLocMAC(ip_ep, port_ep, tb_mac.Text, lab_macState));
        }

        private void btn_changeLocPort_Click(object sender, RoutedEventArgs e)
        {
            Change(ResetIp.CheckIsDigit(tb_locPort.Text), lab_locPortState,
                () => UdpServer.Instance.ChangeLocPort(ip_ep, port_ep, tb_locPort.Text, lab_locPortState));
        }

        private void btn_changeDestPort_Click(object sender, RoutedEventArgs e)
        {
            Change(ResetIp.CheckIsDigit(tb_destPort.Text), lab_destPortState,
                () => UdpServer.Instance.ChangeDestPort(ip_ep, port_ep, tb_destPort.Text, lab_destPortState));
        }

        private void btn_changeID_Click(object sender, RoutedEventArgs e)
        {
            Change(ResetIp.CheckIsDigit(tb_id.Text), lab_idState,
                () => UdpServer.Instance.ChangeDestID(ip_ep, port_ep, tb_id.Text, lab_idState));
        }

        /// <summary>
        /// 输入正确时显示修改中并发送修改，否则提示
        /// </summary>
        private void Change(bool isRight, Label lab, Action change)
        {
            // Only valid input sets the label and sends the change; invalid input leaves the label
            // unchanged and shows a message.
            if (isRight)
            {
                lab.Content = changingState;
                change();
            }
            else
                MessageBox.Show(string.Format("输入的信息有误..."));
        }

        #endregion
    }
}
