using MTUSDKNET;
using Newtonsoft.Json.Linq;
using System.Management;
using System.Windows;
using System.Windows.Media.Animation;

namespace DynaFlexUtility
{
    public partial class MainWindow : Window, IEventSubscriber, IConfigurationCallback, IFallbackAdapter
    {
    }
}
