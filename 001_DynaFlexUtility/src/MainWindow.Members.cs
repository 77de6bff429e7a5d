using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MTUSDKDemo;
using MTUSDKNET;

namespace DynaFlexUtility
{
    /// <summary>
    /// The window's members that the other parts read and write, the device list, the setting
    /// items and the tables of info OIDs.
    /// </summary>
    public partial class MainWindow
    {
        public string CertPassword { get; set; }
        public string CertPassword_Client { get; set; }
        public string CertPassword_mTLS { get; set; }

        protected CustomizedSettings mCustomizedSettings;
        public string mTerminalId { get; set; }
        protected VASMode mVASMode;
        protected bool mLogModeSimple;
        protected string mGetFileName;
        private List<NFCTagItem> mNFCTagResults = new List<NFCTagItem>();
        protected readonly Dictionary<bool, string> mOperationStatusValue = new Dictionary<bool, string> { { true, "SUCCEEDED" }, { false, "FAILED" } };

        public byte mPIN_Timeout { get; set; }
        public byte mPIN_MinLen { get; set; }
        public byte mPIN_MaxLen { get; set; }
        public string mPIN_PAN { get; set; }
        public bool mPIN_Reader_MSR { get; set; }
        public bool mPIN_Reader_Contact { get; set; }
        public bool mPIN_Reader_Contactless { get; set; }

        public bool NFC_BeepEndReading { get; set; } = true;
        private bool NFC_BeepEndReading_last;
        public bool NFCReadOnlyMode { get; set; } = true;

        /// <summary>DESFire application key, IV and this reader's RndA for the authentication.</summary>
        private readonly byte[] AES_KEY = DESFireLight.DEFAULT_KEY;
        private readonly byte[] AES_IV = new byte[16];
        private readonly byte[] AES_RND_A = DESFireLight.RND_A;

        /// <summary>Key A and key B of each Classic sector (40 on a 4K card).</summary>
        private readonly string[] ClassicKeyA = Enumerable.Repeat(CLASSIC_KEY_A, 40).ToArray();
        private readonly string[] ClassicKeyB = Enumerable.Repeat(CLASSIC_KEY_B, 40).ToArray();

        public string Cashback { get; set; } = "0";
        public bool QuickChip { get; set; }
        public bool EMVOnly { get; set; }
        public bool BypassSignatureMSR { get; set; }
        public bool SuppressThankyouMessage { get; set; }
        public bool Fallback { get; set; }
        public bool Reader_MSR { get; set; } = true;
        public bool Reader_Contact { get; set; } = true;
        public bool Reader_Contactless { get; set; } = true;
        public bool Reader_GoogleWallet { get; set; }
        public bool Reader_AppleVAS { get; set; }
        public bool Reader_EmvBCR { get; set; }
        public bool Reader_ManualEntry { get; set; }

        private List<AmadisItem> mListAmadisItems = new List<AmadisItem>();

        /// <summary>Configuration file name to its device file ID (the files' C1 values).</summary>
        private readonly Dictionary<string, string> mConfigFileId = new Dictionary<string, string>
        {
            { "TERMINAL", "00000000" },
            { "PROCESSING", "00000100" },
            { "ENTRY_POINT", "00000200" },
            { "CAKEYS", "00000300" },
            { "VISA", "00000400" },
            { "AMEX", "00000500" }
        };

        /// <summary>Milliseconds between two configuration items sent to the device.</summary>
        private int mEmvConfigSendingInterval = 500;
        private string mLastConnectedDeviceName;
        protected string mCommandResponse;

        /// <summary>
        /// Value of tag 83 in a trust configuration file to its protocol.
        /// </summary>
        private readonly Dictionary<string, string> TrustProtocals = new Dictionary<string, string>
        {
            { "00", "NonTLS" },
            { "01", "TLS" },
            { "02", "mTLS" }
        };

        public string mShowQRCode_Data { get; set; }
        public string mShowQRCode_PromptMsg { get; set; }
        public int mShowQRCode_Timeout { get; set; }
        public int mShowQRCode_MinVer { get; set; }
        public int mShowQRCode_MaxVer { get; set; }
        public int mShowQRCode_ErrorCorrection { get; set; }
        public int mShowQRCode_MaskPattern { get; set; }
        public Color mShowQRCode_Frg { get; set; }
        public Color mShowQRCode_Bkg { get; set; }
        public int mShowBitmap_Timeout { get; set; } = 10;
        public Color? mShowBitmap_Bkg { get; set; } = Colors.White;

        public string mISOABAMask { get; set; }
        public string mPANNumLeadingChars { get; set; }
        public string mPANNumTrailingChars { get; set; }
        public byte ScanBarCodeTimeout { get; set; } = 10;

        public string WifiSSID { get; set; }
        public string WifiHostname { get; set; }
        public string WifiDeviceIp { get; set; }
        public string WifiMaskAddr { get; set; }
        public string WifiGatewayAddr { get; set; }

        /// <summary>
        /// Fills the info tables the Get Info buttons read, by the text of their lists; an OID is
        /// the function and five fields.
        /// </summary>
        private static void fillDeviceInfoTables()
        {
            mDeviceInfoDict["Firmware Version"] = "010201010101";
            mDeviceInfoDict["Serial Number"] = "010201010102";
            mDeviceInfoDict["Boot Version"] = "010201010103";
            mDeviceInfoDict["Hardware Configuration"] = "010201010104";
            mDeviceInfoDict["Device Name"] = "010201010105";
            mDeviceInfoDict_Key2["PIN Key"] = "01";
            mDeviceInfoDict_Key2["MSR Key"] = "02";
            mDeviceInfoDict_Key2["Data Key"] = "03";
            mDeviceInfoDict_Key2["MAC Key"] = "04";
            mDeviceInfoDict_EMV["EMV Kernel Version"] = "010201020101";
            mDeviceInfoDict_EMV["EMV Contact L2 Version"] = "010201020102";
            mDeviceInfoDict_EMV["EMV Contactless L2 Version"] = "010201020103";
            mDeviceInfoDict_EMV["EMV Configuration Version"] = "010201020104";
        }

        /// <summary>One setting item per device setting, for the connected device.</summary>
        private void initSettingItems()
        {
            mSettingItemsList = Global.OID_DeviceSettings.Select(s => new DynaFlexConfigItem(mDevice, s.Key, s.Value, this)).ToList();
        }

        private DynaFlexConfigItem getConfigItem(string name)
        {
            return mSettingItemsList?.FirstOrDefault(i => i.mName == name);
        }

        /// <summary>
        /// Lists the devices the SDK finds, and a WebSocket entry whose address is typed in; the
        /// device controls wait, disabled, for a connection. Runs on a worker thread; the list is
        /// shown on the UI thread.
        /// </summary>
        private void scanDevices()
        {
            Task.Run(() =>
            {
                List<IDevice> devices = CoreAPI.getDeviceList(DeviceType.MMS);
                devices.Add(CoreAPI.createDevice(DeviceType.MTUSDKDEVICE_TYPE_MTPP, ConnectionType.WEBSOCKET, "ws://", "DynaFlex", "WebSocket", "", null));
                Dispatcher.Invoke(() =>
                {
                    if (mDevice != null && mDevice.getConnectionState() == ConnectionState.CONNECTED)
                        return;
                    mDeviceList = devices;
                    DeviceAddressCB.Items.Clear();
                    foreach (IDevice device in devices)
                        DeviceAddressCB.Items.Add(device.Name);
                    DeviceAddressCB.SelectedIndex = 0;
                    changeItems(false);
                });
            });
        }

        /// <summary>The listed device with the name, which becomes the current device; null when it is gone.</summary>
        private IDevice getLastConnectedDevice(string name)
        {
            IDevice device = CoreAPI.getDeviceList(DeviceType.MMS).FirstOrDefault(d => d.Name == name);
            if (device != null)
                mDevice = device;
            return device;
        }

        /// <summary>A WebSocket entry takes a typed address and may be secure; a USB entry takes neither.</summary>
        private void DeviceAddressCB_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            int index = DeviceAddressCB.SelectedIndex;
            if (mDeviceList == null || index < 0 || index >= mDeviceList.Count)
                return;
            ConnectionType type = mDeviceList[index].getConnectionInfo().getConnectionType();
            bool webSocket = type == ConnectionType.WEBSOCKET || type == ConnectionType.WEBSOCKET_SECURE;
            AddressTextBox.IsEnabled = webSocket;
            chkSecureConn.IsEnabled = webSocket;
        }

        /// <summary>Get File reads device files only: the Excel, XML and JSON entries are for Send File.</summary>
        private void cbGetFileId_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            string id = cbGetFileId.SelectedValue?.ToString() ?? "";
            btnGetFile.IsEnabled = mIsConnected && !(id == "Excel" || id == "XML" || id == "JSON");
        }

        /// <summary>Shows the info group picked in the tree: firmware, key or EMV.</summary>
        private void SelectionChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            Visibility shown(TreeViewItem item) => e.NewValue == item ? Visibility.Visible : Visibility.Collapsed;
            InfoTypeCB.Visibility = btnGetFirmwareInfo.Visibility = shown(tvFirmware);
            cbKeyInfoType.Visibility = btnGetKeyInfo.Visibility = shown(tvKey);
            cbEMVInfo.Visibility = btnGetEMVInfo.Visibility = shown(tvEMV);
        }
    }
}
