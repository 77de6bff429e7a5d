using Excel2TLV_API;
using Microsoft.WindowsAPICodePack.Dialogs;
using Microsoft.WindowsAPICodePack.Shell;
using MTUSDKNET;
using Newtonsoft.Json.Linq;
using System.Management;
using System.Windows;
using System.Windows.Media.Animation;
using WPFColorPickerLib;
using DragDropList;

namespace DynaFlexUtility
{
    public partial class MainWindow : Window, IEventSubscriber, IConfigurationCallback, IFallbackAdapter
    {
    }
}
