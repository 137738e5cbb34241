using System.Windows;

namespace SoftUpgrade_SupplyPlatform
{
    public partial class App : Application
    {
    }
}
