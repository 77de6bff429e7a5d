/*
 * Main window of a bar code reader utility. It lists MTSCRA devices through CoreAPI, connects to
 * the selected one and receives its events through OnEvent as an IEventSubscriber. Scans start
 * from the UI thread in scanBarCode, which polls the shared fields mIsScanningFinished and
 * mBarcodeData; OnEvent fills those fields from the device's events. Settings come from
 * appSettings keys at startup and are written back to the executable's config file. WMI watchers
 * for USB insertion and removal trigger re-enumeration. Helpers such as logMsg requeue themselves
 * on the dispatcher when called off the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Management;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.Reflection;
using MTUSDKNET;
using System.Windows.Threading;
using System.Threading.Tasks;
using System.Threading;
using System.Text;

namespace BCRUtility
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, IEventSubscriber
    {
        /// <summary>
        /// Heights toggled by btnResizeWindow_Click: 590 is the expanded window and 160 is the
        /// collapsed main panel.
        /// </summary>
        private int WINDOW_HEIGHT = 590;
        private int WINDOW_WIDTH = 510;
        private int MAIN_PANEL_HEIGHT = 160;
        private int MAIN_PANEL_WIDTH = 150;
        /// <summary>
        /// Set in connectDevice to the name of the device being opened.
        /// </summary>
        private String mLastConnectedDeviceName = "";
        /// <summary>
        /// Current device: chosen by getDevice from the combo box, kept while connected, and set to
        /// null by scanDevices before each enumeration.
        /// </summary>
        protected IDevice mDevice = null;
        /// <summary>
        /// Replaced on each scanDevices call. updateDeviceList adds its entries to the combo box in
        /// order, so a combo index equals a list index, which getDevice relies on.
        /// </summary>
        protected List<IDevice> mDeviceList = null;
        /// <summary>
        /// Set true by the insertion watcher and false by the removal watcher.
        /// </summary>
        protected bool mIsDeviceInserted = false;
        /// <summary>
        /// Follows DEVICE_REPORT events and is cleared by the close button.
        /// </summary>
        public bool mIsConnected = false;
        /// <summary>
        /// While true, OnEvent logs no DISCONNECTED, DISCONNECTING or CONNECTING messages;
        /// CONNECTED is still logged.
        /// </summary>
        public bool mIsResetting = false;
        protected bool mIsScanningBarcode = false;
        /// <summary>
        /// Checked by the auto-arm loop in btnBarcodeReader_Click after each scan and its 2 s
        /// pause.
        /// </summary>
        public bool mIsStopScanning = false;
        protected BitmapImage mBmpSlideDown;
        protected BitmapImage mBmpSlideUp;
        protected BitmapImage mBmpScanBarcode;
        protected BitmapImage mBmpScanBarcode_Cancel;
        /// <summary>
        /// Written by OnEvent on BAR_CODE_DATA and read by scanBarCode after its wait ends; null
        /// there means the scan ended without data.
        /// </summary>
        protected BarCodeData mBarcodeData;
        /// <summary>
        /// scanBarCode waits until this is true. Bar code data, an Idle feature status and cleanUp
        /// all set it.
        /// </summary>
        protected bool mIsScanningFinished = false;
        /// <summary>
        /// Seconds passed to startBarCodeReader, limited to 0–255 by the byte type. The stop button
        /// behaves differently for 0 and for nonzero values.
        /// </summary>
        public byte ScanBarCodeTimeout { get; set; }
        public bool NavigateAfterScanBarcode { get; set; }
        public bool EncryptScanData { get; set; }
        public bool AutoArmReader { get; set; }
        public string SearchUrl { get; set; }


        /// <summary>
        /// InitializeComponent must run before any named control is used. scanDevices only starts a
        /// background task, so the combo box may still be empty when index 0 is selected.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            this.DataContext = this;
            initAllImages();
            initDeviceWatchers();
            scanDevices();
            DeviceAddressCB.SelectedIndex = 0;
            // Keys prefixed with User_ hold the saved user choices, and unprefixed keys hold the
            // defaults used by btnUseDefaultSettings_Click. A flag is on only when its value is
            // exactly "true".
            EncryptScanData = ConfigurationManager.AppSettings["User_EncryptScanData"] == "true";
            SearchUrl = ConfigurationManager.AppSettings["User_SearchUrl"];
            NavigateAfterScanBarcode = ConfigurationManager.AppSettings["User_NavigateAfterScanBarcode"] == "true";
            // byte.Parse accepts only whole numbers 0–255; a missing or other value throws here,
            // during construction.
            ScanBarCodeTimeout = byte.Parse(ConfigurationManager.AppSettings["User_ScanBarcodeTimeout"]);
            AutoArmReader = ConfigurationManager.AppSettings["User_AutoArmReader"] == "true";
            FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
            string _appTitle = ConfigurationManager.AppSettings["AppName"];
            string _partNum = ConfigurationManager.AppSettings["PartNumber"];
            // The title is AppName, Version and PartNumber joined, for example "App 1.0 - PN: X".
            // The same text fills lblAppTitle.
            this.Title = _appTitle + " " + ConfigurationManager.AppSettings["Version"] + " - PN: " + _partNum;
            lblAppTitle.Content = _appTitle + " " + ConfigurationManager.AppSettings["Version"] + " - PN: " + _partNum;
        }

        protected void setImage(System.Windows.Controls.Image targetImage, BitmapImage bmpImage)
        {
            targetImage.Source = bmpImage;
        }
        /// <summary>
        /// The relative paths resolve against the application's base location.
        /// </summary>
        protected void initAllImages()
        {
            loadImage("Assets/slide-down_24px.png", ref mBmpSlideDown);
            loadImage("Assets/slide-up_24px.png", ref mBmpSlideUp);
            loadImage("Assets/qr_code_01.png", ref mBmpScanBarcode);
            loadImage("Assets/qr_code_cancel.png", ref mBmpScanBarcode_Cancel);
        }
        /// <summary>
        /// ref lets one helper assign any of the four image fields; UriSource is set between
        /// BeginInit and EndInit.
        /// </summary>
        protected void loadImage(String path, ref BitmapImage bmpImage)
        {
            bmpImage = new BitmapImage();
            bmpImage.BeginInit();
            bmpImage.UriSource = new Uri(path, UriKind.Relative);
            bmpImage.EndInit();
        }
        /// <summary>
        /// Any height above 160 collapses the window and shows the slide-down icon. A height of 160
        /// or less expands it to 590 and shows the slide-up icon.
        /// </summary>
        private void btnResizeWindow_Click(object sender, RoutedEventArgs e)
        {
            if (Application.Current.MainWindow.Height > MAIN_PANEL_HEIGHT)
            {
                Application.Current.MainWindow.Height = MAIN_PANEL_HEIGHT;
                setImage(imgExpandCollapse, mBmpSlideDown);
            }
            else
            {
                Application.Current.MainWindow.Height = WINDOW_HEIGHT;
                setImage(imgExpandCollapse, mBmpSlideUp);
            }
        }
        /// <summary>
        /// Writes only User_ keys to the executable's config file. Each indexed key must already
        /// exist in appSettings.
        /// </summary>
        private void btnSaveSettings_Click(object sender, RoutedEventArgs e)
        {
            // Save settings
            var configFile = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            var settings = configFile.AppSettings.Settings;
            settings["User_NavigateAfterScanBarcode"].Value = (chkNavigateToUrl.IsChecked == true) ? "true" : "false";
            // An empty SearchUrl leaves the stored value unchanged rather than clearing it.
            if (!(string.IsNullOrEmpty(SearchUrl)))
            {
                settings["User_SearchUrl"].Value = SearchUrl;
            }
            settings["User_EncryptScanData"].Value = (chkEncryptScan.IsChecked == true) ? "true" : "false";
            settings["User_AutoArmReader"].Value = (chkAutoArm.IsChecked == true) ? "true" : "false";

            // The stored timeout comes from the ScanBarCodeTimeout property, not the box text.
            // Only an empty box forces "0".
            String strScanBarcodeTimeout = $"{ScanBarCodeTimeout}";
            if (string.IsNullOrEmpty(txtScanBarCodeTimeout.Text))
            {
                strScanBarcodeTimeout = "0";
            }
            settings["User_ScanBarcodeTimeout"].Value = strScanBarcodeTimeout;
            configFile.Save(ConfigurationSaveMode.Full);
            // Refreshing the section makes later AppSettings reads reload the saved values instead
            // of cached ones.
            ConfigurationManager.RefreshSection("appSettings");
        }

        private void btnClearOutput_Click(object sender, RoutedEventArgs e)
        {
            cleanUpOutputPanel();
        }

        /// <summary>
        /// Loads the unprefixed default keys into both the properties and their controls; nothing
        /// is saved until btnSaveSettings_Click.
        /// </summary>
        private void btnUseDefaultSettings_Click(object sender, RoutedEventArgs e)
        {
            EncryptScanData = ConfigurationManager.AppSettings["EncryptScanData"] == "true";
            chkEncryptScan.IsChecked = EncryptScanData;

            SearchUrl = ConfigurationManager.AppSettings["SearchUrl"];
            txtDefaultSearchUrl.Text = SearchUrl;

            NavigateAfterScanBarcode = ConfigurationManager.AppSettings["NavigateAfterScanBarcode"] == "true";
            chkNavigateToUrl.IsChecked = NavigateAfterScanBarcode;

            // As in the constructor, byte.Parse throws for a value outside 0–255 or a missing key.
            ScanBarCodeTimeout = byte.Parse(ConfigurationManager.AppSettings["ScanBarcodeTimeout"]);
            txtScanBarCodeTimeout.Text = $"{ScanBarCodeTimeout}";

            AutoArmReader = ConfigurationManager.AppSettings["AutoArmReader"] == "true";
            chkAutoArm.IsChecked = AutoArmReader;

        }
        /// <summary>
        /// Off the UI thread, the call queues itself with BeginInvoke and returns at once, so the
        /// text appears later in dispatcher order. Exceptions are swallowed.
        /// </summary>
        public void logMsg(String msg)
        {
            try
            {
                if (textboxLog.Dispatcher.CheckAccess())
                {
                    textboxLog.AppendText(msg + "\n");
                    textboxLog.ScrollToEnd();
                }
                else
                {
                    textboxLog.Dispatcher.BeginInvoke(new UIStringDispatcher(logMsg), System.Windows.Threading.DispatcherPriority.Normal, msg);
                    return;
                }
            }
            catch (System.Exception e)
            {

            }
        }
        /// <summary>
        /// Returns at once for null or an already connected device. The connected state reaches the
        /// UI later through OnEvent's DEVICE_REPORT handling, not from this method.
        /// </summary>
        private void connectDevice(IDevice device, bool isReset = false)
        {
            if (device == null)
            {
                return;
            }
            if (device.getConnectionState() == ConnectionState.CONNECTED)
            {
                logMsg("Device is already connected.");
                return;
            }
            logMsg("Connecting to " + device.Name + "...");
            var deviceControl = device.getDeviceControl();
            mLastConnectedDeviceName = device.Name;
            if (deviceControl != null)
            {
                // Unsubscribing before subscribing keeps the window from being registered twice
                // and receiving each event twice.
                device.unsubscribeAll(this);
                device.subscribeAll(this);
                deviceControl.open();
            }
        }

        /// <summary>
        /// A connected mDevice is kept even if the selection changed. With empty combo text the
        /// current mDevice, possibly null, is returned. Otherwise the selected index picks from
        /// mDeviceList: with two devices and index 1, mDevice becomes the second; with index -1 it
        /// stays unchanged.
        /// </summary>
        private IDevice getDevice(String sLastConnectedDeviceName="")
        {
            if ((mDevice != null) && (mDevice.getConnectionState() == ConnectionState.CONNECTED))
            {
                return mDevice;
            }
            int selectedIndex = DeviceAddressCB.SelectedIndex;
            if (DeviceAddressCB.Text == "")
            {
                return mDevice;
            }
            if (mDeviceList != null && selectedIndex >= 0 && selectedIndex < mDeviceList.Count)
            {
                mDevice = mDeviceList[selectedIndex];
            }
            return mDevice;
        }
        public void btnScanDevice_Click(object sender, RoutedEventArgs e)
        {
            scanDevices();            
        }
        public void BtnOpenDevice_Click(object sender, RoutedEventArgs e)
        {
            connectDevice(getDevice(), false);
        }

        protected void getBasicInfo(IDevice device)
        {
            // Dispatcher.Invoke returns when the lambda reaches its first await, so this method
            // returns before the BASIC info request is sent.
            this.Dispatcher.Invoke(async () =>
            {
                if (device.getDeviceInfo() != null)
                {
                    if (device.getConnectionState() == ConnectionState.CONNECTED)
                    {
                        var deviceConfig = device.getDeviceConfiguration();
                        if (deviceConfig != null)
                        {
                            // The info request follows a 1.5 s pause, which leaves the UI thread free.
                            await Task.Delay(1500);
                            deviceConfig.getDeviceInfo(InfoType.BASIC);
                            // The substring starts at the last space and keeps it, so a name
                            // "Reader 123" gives " 123".
                            int nIndex = device.Name.LastIndexOf(' ');
                            String serial = device.Name.Substring(nIndex);
                        }
                    }
                }
            });
        }
        /// <summary>
        /// A device already disconnecting is only logged. Unsubscribing before close means this
        /// window receives no later DISCONNECTED report, so BtnCloseDevice_Click sets the
        /// disconnected state itself.
        /// </summary>
        private void disconnectDevice(IDevice device)
        {
            if (device == null)
            {
                return;
            }
            if (device.getConnectionState() == ConnectionState.DISCONNECTING)
            {
                logMsg("Disconnecting... please wait.");
                return;
            }
            logMsg("Disconnecting...");
            var deviceControl = device.getDeviceControl();
            if (deviceControl != null)
            {
                device.unsubscribeAll(this);
                logMsg("Disconnecting... unsubscribeAll.");
                deviceControl.close();
            }
        }

        /// <summary>
        /// Called from the scanDevices task, so it usually requeues itself on the UI thread. A null
        /// list leaves the combo box untouched, while an empty list clears it. Exceptions are
        /// swallowed.
        /// </summary>
        private void updateDeviceList()
        {
            try
            {
                if (DeviceAddressCB.Dispatcher.CheckAccess())
                {
                    if (mDeviceList != null)
                    {
                        DeviceAddressCB.Items.Clear();
                        if (mDeviceList.Count > 0)
                        {
                            foreach (IDevice device in mDeviceList)
                            {
                                // Info is requested for each device before it is added; the combo
                                // box shows each device's Name through DisplayMemberPath.
                                device.getDeviceInfo();
                                DeviceAddressCB.Items.Add(device);
                            }
                            DeviceAddressCB.DisplayMemberPath = "Name";
                        }
                    }
                }
                else
                {
                    DeviceAddressCB.Dispatcher.BeginInvoke(new UIDispatcher(updateDeviceList), System.Windows.Threading.DispatcherPriority.Normal, null);
                    return;
                }
            }
            catch (System.Exception e)
            {

            }
        }
        /// <summary>
        /// Runs on a thread-pool task. A still-connected device is closed and mDevice cleared
        /// before MTSCRA devices are enumerated. changeItems(false) then runs synchronously on the
        /// UI thread, so every rescan returns the controls to the disconnected layout.
        /// </summary>
        private void scanDevices()
        {

            System.Threading.Tasks.Task.Factory.StartNew(() =>
            {
                if ((mDevice != null) && (ConnectionState.CONNECTED == mDevice.getConnectionState()))
                {
                    logMsg("Device " + mDevice.Name + " is still connected.");
                    mDevice.getDeviceControl().close();

                }
                mDevice = null;

                mDeviceList = CoreAPI.getDeviceList(DeviceType.MTSCRA);

                updateDeviceList();

                this.Dispatcher.Invoke(() =>
                {
                    changeItems(false);
                });
            });
        }
        /// <summary>
        /// WMI checks every 2 seconds for creation or deletion of Win32_USBControllerDevice
        /// instances, grouping events within 1 second. Any USB device, not only a reader, triggers
        /// the handlers, which run on a WMI thread.
        /// </summary>
        private void initDeviceWatchers()
        {
            var watchInsert = new ManagementEventWatcher(new WqlEventQuery("SELECT * FROM __InstanceCreationEvent WITHIN 2 WHERE TargetInstance ISA 'Win32_USBControllerDevice'") { GroupWithinInterval = new TimeSpan(0, 0, 1) });
            watchInsert.EventArrived += new EventArrivedEventHandler(DeviceInsertedEvent);
            watchInsert.Start();

            var watchRemove = new ManagementEventWatcher(new WqlEventQuery("SELECT * FROM __InstanceDeletionEvent WITHIN 2 WHERE TargetInstance ISA 'Win32_USBControllerDevice'") { GroupWithinInterval = new TimeSpan(0, 0, 1) });
            watchRemove.EventArrived += new EventArrivedEventHandler(DeviceRemovedEvent);
            watchRemove.Start();
        }
        /// <summary>
        /// A rescan runs only when no device is connected, because scanDevices would close a
        /// connected device.
        /// </summary>
        private void DeviceInsertedEvent(object sender, EventArrivedEventArgs e)
        {
            logMsg("[Device Inserted]");
            if ((mDevice == null) || (ConnectionState.CONNECTED != mDevice.getConnectionState()))
            {
                scanDevices();
            }
            mIsDeviceInserted = true;
        }

        /// <summary>
        /// Same rule as insertion: a connected session is left open, and only the flag changes.
        /// </summary>
        private void DeviceRemovedEvent(object sender, EventArrivedEventArgs e)
        {
            logMsg("[Device Removed]");
            if ((mDevice == null) || (ConnectionState.CONNECTED != mDevice.getConnectionState()))
            {
                scanDevices();
            }
            mIsDeviceInserted = false;
        }
        /// <summary>
        /// Connected shows the status rectangle fully opaque and locks the device selection;
        /// disconnected shows it at 0.5 opacity and frees the selection.
        /// </summary>
        private void updateDeviceStatusUI(bool connected)
        {
            try
            {
                if (StatusRectangle.Dispatcher.CheckAccess())
                {
                    StatusRectangle.Opacity = connected ? 1.0 : 0.5;
                    DeviceAddressCB.IsEnabled = !connected;
                }
                else
                {
                    StatusRectangle.Dispatcher.BeginInvoke(new UIBoolDispatcher(updateDeviceStatusUI), System.Windows.Threading.DispatcherPriority.Normal, connected);
                    return;
                }
            }
            catch (System.Exception e)
            {

            }
        }
        /// <summary>
        /// Called by the SDK for every subscribed event, possibly off the UI thread. UI work
        /// therefore goes through Dispatcher.Invoke or the self-dispatching helpers. Any exception
        /// is logged with its message rather than thrown back to the caller.
        /// </summary>
        public void OnEvent(EventType eventType, IData data)
        {
            string deviceDetail = "";
            try
            {
                switch (eventType)
                {
                    case EventType.DEVICE_REPORT:
                        {
                            // The connection state is parsed from the event text. Only CONNECTED
                            // and DISCONNECTED change the controls; the other states only clear
                            // mIsConnected and log.
                            var connectionState = ConnectionStateBuilder.GetValue(data.StringValue);
                            if (connectionState == ConnectionState.CONNECTED)
                            {
                                mIsConnected = true;
                                updateDeviceStatusUI(true);
                                this.Dispatcher.Invoke(() =>
                                {
                                    changeItems(true);
                                });
                                logMsg("[CONNECTED]");

                            }
                            else if (connectionState == ConnectionState.DISCONNECTED)
                            {
                                mIsConnected = false;
                                if (mIsResetting == false)
                                {
                                    logMsg("[DISCONNECTED]");
                                }
                                updateDeviceStatusUI(false);
                                this.Dispatcher.Invoke(() =>
                                {
                                    changeItems(false);
                                });
                            }
                            else if (connectionState == ConnectionState.DISCONNECTING)
                            {
                                mIsConnected = false;
                                if (mIsResetting == false)
                                {
                                    logMsg("[DISCONNECTING]");
                                }

                            }
                            else if (connectionState == ConnectionState.CONNECTING)
                            {
                                mIsConnected = false;
                                if (mIsResetting == false)
                                {
                                    logMsg("[CONNECTING]");
                                }
                            }

                            break;
                        }
                    case EventType.DEVICE_RESPONSE:
                        {
                            logMsg("[DeviceResponse]\n" + data.StringValue);
                            break;
                        }
                    case EventType.DEVICE_EXTENDED_RESPONSE:
                        {
                            logMsg("[DeviceExtendedResponse]\n" + data.StringValue);
                            break;
                        }
                    case EventType.DEVICE_NOTIFICATION:
                        {
                            logMsg("[DeviceNotification]\n" + data.StringValue);
                            break;
                        }
                    case EventType.CARD_DATA:
                        {
                            logMsg("[CardData]\n" + data.StringValue);
                            break;
                        }
                    case EventType.DISPLAY_MESSAGE:
                        {
                            var message = data.StringValue;
                            // Messages of zero or one character are not logged.
                            if (message.Length > 1)
                            {
                                logMsg("[DisplayMessage] : " + message);
                            }
                            break;
                        }
                    case EventType.EMV_REQUEST:
                        {
                            logMsg("[InputRequest]\n");
                            break;
                        }
                    case EventType.BAR_CODE_DATA:
                        {
                            // The hex dump is logged before parsing, so raw data still appears if
                            // parsing throws.
                            logMsg("[Bar Code Data]\n" + MTParser.getHexString(data.ByteArray));
                            // mDevice is needed here for the device type that the parser uses.
                            DeviceType deviceType = mDevice.getConnectionInfo().getDeviceType();
                            mBarcodeData = BarCodeDataBuilder.GetBarCodeData(deviceType, data.ByteArray);
                            // The flag is set after mBarcodeData is assigned, so scanBarCode's
                            // wait cannot end before the data is present.
                            mIsScanningFinished = true;
                            break;
                        }
                    case EventType.OPERATION_STATUS:
                        {
                            // Status code, operation detail, status detail and device detail are
                            // all parsed from the same event text. STARTED, WARNING, ERROR and END
                            // produce log lines; other codes are ignored.
                            var operationStatus = OperationStatusBuilder.GetStatusCode(data.StringValue);
                            var operationDetail = OperationStatusBuilder.GetOperationDetail(data.StringValue);
                            var statusDetail = OperationStatusBuilder.GetStatusDetail(data.StringValue);
                            deviceDetail = OperationStatusBuilder.GetDeviceDetail(data.StringValue);
                            if (operationStatus == OperationStatus.STARTED)
                            {
                                logMsg("[OPERATION STARTED: " + operationDetail + "]");
                            }
                            else if (operationStatus == OperationStatus.WARNING)
                            {
                                logMsg("[Operation Status]: OPERATION WARNING: " + operationDetail + "]\n"
                                    + "[Operation Detail]: " + statusDetail + "\n"
                                    + "[Device Detail]: " + deviceDetail);
                            }
                            else if (operationStatus == OperationStatus.ERROR)
                            {
                                logMsg(utils.getOperationMessage(operationDetail, deviceDetail, statusDetail));
                            }
                            else if (operationStatus == OperationStatus.END)
                            {
                                logMsg("[Operation Status]: OPERATION DONE\n"
                                    + "[OperationDetail]: " + operationDetail);
                            }
                            break;
                        }
                    case EventType.DEVICE_EVENT:
                        {
                            var deviceEvent = DeviceEventBuilder.GetEventValue(data.StringValue);
                            var eventDetail = DeviceEventBuilder.GetDetail(data.StringValue);
                            // Only RESET and PENDING_RESET are logged; other device events are
                            // ignored.
                            if (deviceEvent == DeviceEvent.RESET)
                            {
                                logMsg("[DEVICE RESET OCCURRED: " + eventDetail + "]");
                            }
                            else if (deviceEvent == DeviceEvent.PENDING_RESET)
                            {
                                logMsg("[DEVICE RESET WILL OCCUR: " + eventDetail + "]");
                            }
                            break;
                        }
                    case EventType.FEATURE_STATUS:
                        {
                            var feature = FeatureStatusBuilder.GetDeviceFeature(data.StringValue);
                            var status = FeatureStatusBuilder.GetFeatureStatus(data.StringValue);
                            // A feature or status missing from the Global lookups throws, and the
                            // outer catch logs the error.
                            logMsg("[Feature " + Global.DeviceFeatures[feature] + "]: " + Global.FeatureStatuses[status]);

                            // Idle ends scanBarCode's wait even when no data came, leaving
                            // mBarcodeData null, which happens after a timeout or stop.
                            if (status == FeatureStatus.Idle)
                            {
                                // Barcode reader scanning completed
                                this.Dispatcher.Invoke(() =>
                                {
                                    setImage(imgQRCode, mBmpScanBarcode);
                                    mIsScanningBarcode = false;
                                    mIsScanningFinished = true;
                                });
                            }
                            break;
                        }
                    default:
                        break;
                }
            }
            catch (Exception e)
            {
                logMsg("Error::OnEvent:: " + e.Message);
            }
        }

        /// <summary>
        /// Appends a line and scrolls to it. The panel is cleared before each scan, so it holds one
        /// scan's text.
        /// </summary>
        public void sendToScanBR_Text(string msg)
        {
            try
            {
                if (txtBarCodeText.Dispatcher.CheckAccess())
                {
                    txtBarCodeText.AppendText(msg + "\n");
                    txtBarCodeText.ScrollToEnd();
                }
                else
                {
                    txtBarCodeText.Dispatcher.BeginInvoke(new UIStringDispatcher(sendToScanBR_Text), System.Windows.Threading.DispatcherPriority.Normal, msg);
                    return;
                }
            }
            catch (System.Exception e)
            {

            }
        }

        public void resetScanBarCodeElements(string msg="")
        {
            try
            {
                if (!textboxLog.Dispatcher.CheckAccess())
                {
                    textboxLog.Dispatcher.BeginInvoke(new UIStringDispatcher(resetScanBarCodeElements), System.Windows.Threading.DispatcherPriority.Normal, msg);
                    return;
                }
            }
            catch (System.Exception e)
            {

            }
        }
        /// <summary>
        /// Unlike the text panel, this appends no newline. cleanUpOutputPanel runs before each
        /// scan's values are shown, so the box holds a single value.
        /// </summary>
        public void sendToScanBR_Data(string msg)
        {
            try
            {
                if (txtBarCodeData.Dispatcher.CheckAccess())
                {
                    txtBarCodeData.AppendText(msg);
                }
                else
                {
                    txtBarCodeData.Dispatcher.BeginInvoke(new UIStringDispatcher(sendToScanBR_Data), System.Windows.Threading.DispatcherPriority.Normal, msg);
                    return;
                }
            }
            catch (System.Exception e)
            {

            }
        }
        /// <summary>
        /// Same pattern as sendToScanBR_Data, for the KSN box.
        /// </summary>
        public void sendToScanBR_KSN(string msg)
        {
            try
            {
                if (txtBarCodeKSN.Dispatcher.CheckAccess())
                {
                    txtBarCodeKSN.AppendText(msg);
                }
                else
                {
                    txtBarCodeKSN.Dispatcher.BeginInvoke(new UIStringDispatcher(sendToScanBR_KSN), System.Windows.Threading.DispatcherPriority.Normal, msg);
                    return;
                }
            }
            catch (System.Exception e)
            {

            }
        }
        /// <summary>
        /// Same pattern, for the encryption type box.
        /// </summary>
        public void sendToScanBR_EncType(string msg)
        {
            try
            {
                if (txtBarCodeEncryptionType.Dispatcher.CheckAccess())
                {
                    txtBarCodeEncryptionType.AppendText(msg);
                }
                else
                {
                    txtBarCodeEncryptionType.Dispatcher.BeginInvoke(new UIStringDispatcher(sendToScanBR_EncType), System.Windows.Threading.DispatcherPriority.Normal, msg);
                    return;
                }
            }
            catch (System.Exception e)
            {

            }
        }

        private void gif_MediaEnded(object sender, RoutedEventArgs e)
        {

        }

        private void btnClearLogView_Click(object sender, RoutedEventArgs e)
        {
            this.textboxLog.Clear();
        }

        /// <summary>
        /// Starts bar code capture on the connected reader, once or repeatedly when auto arm is on
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void btnBarcodeReader_Click(object sender, RoutedEventArgs e)
        {
            mIsStopScanning = false;
            byte timeout;
            // TryParse fails on empty text, non-digits or values above 255, such as "300". Yes
            // returns to the box for editing; No sets both the box and the property to 0 and
            // continues.
            if (!byte.TryParse(txtScanBarCodeTimeout.Text,out timeout))
            {
                if (msgBox($"Timeout value is out of range(0-255) or invalid data.\nThe default value(0) will be used.\n\nDo you want to set another Timeout value?", MSG_BOX_TYPE.YESNO) == MessageBoxResult.Yes)
                {
                    txtScanBarCodeTimeout.Focus();
                    return;
                }
                else
                {
                    txtScanBarCodeTimeout.Text = "0";
                    ScanBarCodeTimeout = 0;
                }
            }
            // Navigation needs a SearchUrl, because non-URL data is appended to it in scanBarCode.
            if (string.IsNullOrEmpty(SearchUrl) && NavigateAfterScanBarcode == true)
            {
                msgBox("Please specify a valid SearchUrl.", MSG_BOX_TYPE.INFO);
                txtDefaultSearchUrl.Focus();
                return;
            }
            // Start is locked and stop unlocked for the whole scan or loop; they are restored
            // below.
            btnBarcodeReader.IsEnabled = false;
            gridScanBarcode.IsEnabled = false;
            btnStopScanning.IsEnabled = true;

            // Encryption mode is 1 when EncryptScanData is on, otherwise 0.
            if (AutoArmReader == false)
            {
                await scanBarCode((byte)(EncryptScanData ? 1 : 0));
            }
            else
            {
                // Each pass waits for one scan to finish, then pauses 2 s. A stop request or
                // turning auto arm off takes effect only when the condition is checked after that
                // pause.
                while (AutoArmReader && mIsStopScanning==false)
                {
                    await scanBarCode((byte)(EncryptScanData ? 1 : 0));
                    await Task.Delay(2000);
                }
            }
            // Reached after a single scan or after the loop ends; this also restores buttons the
            // stop handler may already have set.
            btnBarcodeReader.IsEnabled = true;
            gridScanBarcode.IsEnabled = true;
            btnStopScanning.IsEnabled = false;
            
        }

        /// <summary>
        /// Get hold of device control
        /// </summary>
        /// <returns>Returns device control if any or else null</returns>
        protected IDeviceControl getDeviceControl()
        {
            // Goes through getDevice, so with no connected device this may select a new mDevice
            // from the combo box.
            IDeviceControl dc = null;
            IDevice dev = getDevice();
            if (dev != null)
            {
                dc = dev.getDeviceControl();
            }
            return dc;
        }

        /// <summary>
        /// Touches controls directly, so it must run on the UI thread.
        /// </summary>
        protected void cleanUpOutputPanel()
        {
            txtBarCodeData.Text = "";
            txtBarCodeText.Text = "";
            txtBarCodeKSN.Text = "";
            txtBarCodeEncryptionType.Text = "";

        }
        /// <summary>
        /// Gets barcode data from device
        /// </summary>
        /// <returns>Always returns true</returns>
        protected async Task<bool> scanBarCode(byte encryptionMode)
        {
            try
            {
                IDeviceControl dc = getDeviceControl();
                if (dc != null)
                {
                    // Clearing the data and flag before starting keeps a previous scan's result
                    // from being read as this one's.
                    mBarcodeData = null;
                    mIsScanningFinished = false;
                    dc.startBarCodeReader(ScanBarCodeTimeout, encryptionMode);
                    progressScanStatusText.Text = "Scanning...";
                    progressScanning.IsIndeterminate = true;

                    // This loop has no timeout of its own. It ends only when OnEvent or cleanUp
                    // sets mIsScanningFinished, and it checks every 200 ms.
                    while (!mIsScanningFinished)
                    {
                        await Task.Delay(200);
                    }
                    progressScanStatusText.Text = "";

                    // Null means the scan ended without data, for example after an Idle status or
                    // a stop.
                    if (mBarcodeData != null)
                    {
                        // Each scan's values replace the last scan's.
                        cleanUpOutputPanel();
                        setImage(imgQRCode, mBmpScanBarcode);
                        mIsScanningBarcode = false;
                        logMsg("Bar Code Data=" + MTParser.getHexString(mBarcodeData.Data));
                        sendToScanBR_Data(MTParser.getHexString(mBarcodeData.Data));
                        if (mBarcodeData.Encrypted)
                        {
                            string KSN = MTParser.getHexString(mBarcodeData.KSN);
                            // The type is shown as two uppercase hex digits, for example 5 becomes
                            // "0x05".
                            string EncType = string.Format("0x{0:X2}", mBarcodeData.EncryptionType);
                            logMsg("Encryption Type=" + EncType);
                            logMsg("KSN=" + KSN);
                            sendToScanBR_KSN(KSN);
                            sendToScanBR_EncType(EncType);
                        }
                        else
                        {
                            // The data is decoded as UTF-8. The cleaned copy drops every
                            // occurrence of a backslash followed by 000026, and the log keeps the
                            // uncleaned text.
                            String strBarcodeData = Encoding.UTF8.GetString(mBarcodeData.Data);
                            String strClean = strBarcodeData.Replace("\\000026", "");
                            String strUrl = ""; // Will contain an actual URL that Windows can navigate to.
                            logMsg("ASCII Text=" + strBarcodeData);
                            sendToScanBR_Text(strClean);

                            // Both the navigation setting and the encryption setting are checked,
                            // even though this branch already handles unencrypted data.
                            if (NavigateAfterScanBarcode && !EncryptScanData)
                            {
                                // The barcode could be an MMS code on mobile parking tickets
                                // or other data that is not a URL or navigable website.
                                // We need to validate the formatting of the string before we continue
                                if (!utils.isValidUrl(strClean) || !isWebUrl(strClean))
                                {
                                    // Text that is not an absolute http or https link is escaped
                                    // and appended to the search URL, for example "A&B" with a
                                    // search URL ending in "q=" becomes "...q=A%26B".
                                    if (utils.isValidUrl(SearchUrl))
                                    {
                                        strUrl = SearchUrl + Uri.EscapeDataString(strClean);
                                    }
                                    else
                                    {
                                        // Returns early with the progress indicator stopped; the
                                        // status text was already cleared after the wait.
                                        logMsg("Invalid SearchUrl: " + SearchUrl + strClean);
                                        progressScanning.IsIndeterminate = false;
                                        return true;
                                    }
                                }
                                else
                                {
                                    // Only absolute http or https text that utils.isValidUrl also
                                    // accepts is opened as-is.
                                    strUrl = strClean;
                                }
                                logMsg("Navigate to URL: " + strUrl);
                                utils.launchWebPage(strUrl);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Errors are only logged; the progress display is still reset below.
                logMsg("Scan Barcode Error: " + e.Message);
            }
            progressScanning.IsIndeterminate = false;
            progressScanStatusText.Text = "";
            return true;
        }

        /// <summary>
        /// Requires an absolute URI with the http or https scheme. A bare host name with no scheme
        /// is not absolute, and an ftp address has the wrong scheme, so both give false.
        /// </summary>
        private static bool isWebUrl(string text)
        {
            Uri uri;
            return Uri.TryCreate(text, UriKind.Absolute, out uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }

        /// <summary>
        /// Sets the loop flag, then asks the reader to stop. The wait in scanBarCode ends only when
        /// a later event or cleanUp sets mIsScanningFinished.
        /// </summary>
        protected void scanBarCode_Stop()
        {
            mIsStopScanning = true;
            IDeviceControl dc = getDeviceControl();
            if (dc != null)
            {
                logMsg("Request to stop scanning bar code");
                dc.stopBarCodeReader();
            }
        }

        private void btnStopScanning_Click(object sender, RoutedEventArgs e)
        {
            // With a nonzero timeout the reader is not told to stop; only the loop is ended, and
            // the running scan still waits for its timeout or data. Start stays disabled until
            // that scan ends and its handler frees the buttons, so no second scan runs beside it.
            if (ScanBarCodeTimeout > 0) {
                msgBox($"The Scan Barcode Timeout value is {ScanBarCodeTimeout} seconds greater than 0.\nPlease wait for time out expired.");
                mIsStopScanning = true;
                btnStopScanning.IsEnabled = false;
                return;
            }
            else
            {
                // With a timeout of 0 the reader is told to stop, and the buttons are restored at
                // once below.
                scanBarCode_Stop();
            }
            progressScanning.IsIndeterminate = false;
            progressScanStatusText.Text = "";
            mIsStopScanning = true;
            btnBarcodeReader.IsEnabled = true;
            btnStopScanning.IsEnabled = false;
            gridScanBarcode.IsEnabled = true;            
        }
        /// <summary>
        /// Closes a connected device when the window closes; a device in any other state is left
        /// alone.
        /// </summary>
        private void windowOnClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if ((mDevice != null) && (mDevice.getConnectionState() == ConnectionState.CONNECTED))
            {
                mDevice.getDeviceControl().close();
            }  
        }

        /// <summary>
        /// Delegate types used with BeginInvoke so a method can requeue itself on the UI thread,
        /// with its argument passed through BeginInvoke.
        /// </summary>
        private delegate void UIBoolDispatcher(bool enable);
        private delegate void UIByteArrayDispatcher(byte[] data);
        private delegate void UIDispatcher();
        private delegate void UIStringDispatcher(string text);
    }
}
