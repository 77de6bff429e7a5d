using MLog;
using Excel2TLVAPI;
using Excel2TLVAPI.Common;
using Excel2TLVAPI.ICC;
using Excel2TLVAPI.Interface;
using Microsoft.Win32;
using Microsoft.WindowsAPICodePack.Dialogs;
using MTUSDKDemo;
using MTUSDKDemo.CAPK;
using MTUSDKJSON;
using MTUSDKJSON.AppShared.Shared;
using MTUSDKNET;
using MTUSDKNET.Device;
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
