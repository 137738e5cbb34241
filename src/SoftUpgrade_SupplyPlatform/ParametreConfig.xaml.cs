/*
 * Embeds a ParamSetWindow, built from the given table, address and flag, in the ccontent area. A
 * disconnect event tells this window whether its close button may close it.
 */
using System.Linq.Expressions;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SoftUpgrade_SupplyPlatform
{
    /// <summary>
    /// ParametreConfig.xaml 的交互逻辑
    /// </summary>
    public partial class ParametreConfig : Window
    {
        public ParametreConfig(System.Data.DataTable dtable, IPAddress m_ip, ref bool isShow)
        {
            // Constructor code runs after field initializers, so the window starts closeable until
            // the event reports otherwise.
            isCloseWindow = true;
            InitializeComponent();
            supplyPanelParametre.ParamSetWindow paraWindow = new supplyPanelParametre.ParamSetWindow(dtable, m_ip, ref isShow);
            // The handler is attached through the type name rather than through paraWindow.
            supplyPanelParametre.ParamSetWindow.GetIsDisconnectEvent += new supplyPanelParametre.ParamSetWindow.GetIsDisconnectEventHandler(isDiscon);
            ccontent.Content = paraWindow;
        }

        private bool isCloseWindow = false;

        private void btn_Close_Click(object sender, RoutedEventArgs e)
        {
            // While the flag is false, the close button shows a message and the window stays open.
            if (!isCloseWindow)
            {
                MessageBox.Show("先断开连接！");
                return;
            }
            this.Close();
        }

        private void Label_MouseDown(object sender, MouseButtonEventArgs e)
        {
            this.DragMove();
        }

        private void btn_Min_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// Receives the event's value: true allows the close button to close the window, false
        /// blocks it.
        /// </summary>
        public void isDiscon(bool isClose)
        {
            isCloseWindow = isClose;
        }
    }
}
