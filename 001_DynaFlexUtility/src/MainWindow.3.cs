using Excel2TLVAPI;
using Excel2TLVAPI.Common;
using Excel2TLVAPI.Interface;
using Microsoft.Win32;
using MTUSDKDemo;
using MTUSDKNET;
using Newtonsoft.Json.Linq;
using DynaFlexUtility.Properties;
using System.IO.Ports;
using System.Numerics;
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Xml.Schema;

namespace DynaFlexUtility
{
    public partial class MainWindow : Window, IEventSubscriber, IConfigurationCallback, IFallbackAdapter
    {
    }
}
