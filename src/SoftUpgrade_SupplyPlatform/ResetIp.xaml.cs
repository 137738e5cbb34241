/*
 * A window for one device, given by its IP and port, that changes its local IP, its gateway
 * ("netway") and its destination IP, and queries its version and ID. The constructor subscribes to
 * UdpServer's events and points UdpServer at the device. Each change button validates the typed
 * address, shows the in-progress text and hands UdpServer the status label. UdpServer later raises
 * ChangeEvent with a success flag and that label. The two handlers update the UI through the
 * dispatcher, since the events may arrive off the UI thread.
 */
using System;
using System.Linq.Expressions;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace SoftUpgrade_SupplyPlatform
{
    /// <summary>
    /// resetIp.xaml 的交互逻辑
    /// </summary>
    public partial class ResetIp : Window
    {
        public ResetIp(string ip, string port)
        {
            InitializeComponent();
            // The handlers are attached to the shared UdpServer instance, so every open ResetIp
            // window receives these events.
            UdpServer.Instance.ChangeEvent += new UdpServer.ChangeEventHandler(ChangeControlState);
            UdpServer.Instance.GetDataEvent += new UdpServer.GetDataEventHandler(GetVersionAndID);
            ip_ep = ip;
            port_ep = port;
            // Must be set before any button sends a request, because those requests target this
            // device.
            UdpServer.Instance.SetRemoteEP(ip_ep, port_ep);
        }

        private string changingState = "修改中...";
        private string ip_ep;
        private string port_ep;

        private void Label_MouseDown(object sender, MouseButtonEventArgs e)
        {
            this.DragMove();
        }

        private void btn_Close_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// 事件
        /// </summary>
        /// <param name="state">状态</param>
        /// <param name="obj">控件对象</param>
        internal static void ChangeControlState(bool state, object obj)
        {
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                string stateStr = string.Empty;
                SolidColorBrush sbackcorlor = null;
                if (state)
                {
                    stateStr = "成功";
                    sbackcorlor = new SolidColorBrush(Colors.Green);
                }
                else
                {
                    stateStr = "失败";
                    sbackcorlor = new SolidColorBrush(Colors.Red);
                }
                if (obj != null)
                {
                    (obj as Label).Content = stateStr;
                    (obj as Label).Foreground = sbackcorlor;
                }
            }));
        }

        /// <summary>
        /// 获取对方设备的版本号还有ID
        /// </summary>
        /// <param name="version"></param>
        /// <param name="id"></param>
        private void GetVersionAndID(string version, string id)
        {
            // The version and ID come from the reply to QueryVersionID, through GetDataEvent.
            this.Dispatcher.Invoke(new Action(() =>
            {
                tb_querydestVersion.Text = version;
                tb_querydestID.Text = id;
            }));
        }

        /// <summary>
        /// 确认更改本地IP
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btn_changeLocIP_Click(object sender, RoutedEventArgs e)
        {
            if (CheckIp(tb_localip.Text))
            {
                lab_locIpState.Content = changingState;
                UdpServer.Instance.ChangeLocIp(ip_ep, port_ep, tb_localip.Text, lab_locIpState);
            }
            else
                MessageBox.Show(string.Format("输入的信息有误..."));
        }

        private void btn_changenetway_Click(object sender, RoutedEventArgs e)
        {
            if (CheckIp(tb_netway.Text))
            {
                lab_netwayState.Content = changingState;
                UdpServer.Instance.ChangeLocNetway(ip_ep, port_ep, tb_netway.Text, lab_netwayState);
            }
            else
                MessageBox.Show(string.Format("输入的信息有误..."));
        }

        private void btn_changeDestIP_Click(object sender, RoutedEventArgs e)
        {
            if (CheckIp(tb_destIp.Text))
            {
                lab_destIpState.Content = changingState;
                UdpServer.Instance.ChangeDestIp(ip_ep, port_ep, tb_destIp.Text, lab_destIpState);
            }
            else
                MessageBox.Show(string.Format("输入的信息有误..."));
        }

        /// <summary>
        /// Accepts anything IPAddress.TryParse accepts, including IPv6 text.
        /// </summary>
        internal static bool CheckIp(string ipStr)
        {
            if (IPAddress.TryParse(ipStr, out IPAddress addr))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// True only if int.Parse succeeds, so "12a", out-of-range values and null all return
        /// false.
        /// </summary>
        internal static bool CheckIsDigit(string data)
        {
            try
            {
                int temp = int.Parse(data);
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Only counts the dot-separated parts, so "a.b.c.d.e.f" passes. A null mac throws inside
        /// the try and returns false.
        /// </summary>
        internal static bool CheckMac(string mac)
        {
            try
            {
                string[] macArr = mac.Split('.');
                if (macArr.Length != 6)
                    return false;
            }
            catch
            {
                return false;
            }
            return true;
        }

        private void btn_queryDestID_Click(object sender, RoutedEventArgs e)
        {
            // No label is changed here. The result is shown by GetVersionAndID when the reply
            // arrives.
            UdpServer.Instance.QueryVersionID();
        }
    }
}
