/*
 * Runs a WPF window that finds USB devices through the device SDK, connects to one, reads its
 * information, sends raw commands and pushes a firmware file to it. A scan fills mDeviceList on a
 * worker thread, and the device combo box mirrors that list item for item, so a selected index
 * maps straight to a list entry. Connect subscribes the window to device events, and OnEvent turns
 * state events into the bConnected flag that the upload, info and send buttons check. A firmware
 * update passes this window as the configuration callback, so OnProgress and OnResult report into
 * the display. UI writes go through helpers that re-post themselves onto the UI dispatcher when
 * called from another thread, and each displayed line can also go to a log file.
 */
using MTUSDKNET;
using ApolloFWLoader;

using System;
using System.IO;
using System.Windows;
using System.Reflection;
using System.ComponentModel;
using System.Windows.Controls;
using System.Windows.Media;
using System.Threading.Tasks;
using System.Collections.Generic;
using Win = Microsoft.Win32;
using System.Windows.Documents;

namespace ApolloFWloader
{
    public partial class FWLoader : Window, IEventSubscriber, IConfigurationCallback
    {

        /// <summary>
        /// Severity of a display line. sendToDisplayEx colours INFO black, DEBUG brown and DATA
        /// blue; WARNING and ERROR both fall through to dark orange.
        /// </summary>
        public enum LogType
        {
            INFO,
            DEBUG,
            DATA,
            WARNING,
            ERROR
        }

        //
        // Delegates and method variable declaration
        //
        private delegate void UIStringDispatcher(string text);
        /// <summary>
        /// Each of these delegates matches the signature of a method that re-posts itself through
        /// Dispatcher.BeginInvoke. The extra arguments given to BeginInvoke must match the
        /// delegate's parameters in count and type, or the queued call fails when it runs.
        /// </summary>
        private delegate void UIDispatcher();
        private delegate void UIBoolDispatcher(bool enable);
        private delegate void UIByteArrayDispatcher(byte[] data);
        private delegate void clearDispatcher();
        private delegate void updateStateDispatcher(ConnectionState state);
        private delegate void updateButtonTextDispatcher(string text);
        private delegate void updateDisplayDispatcher(string text);
        private delegate void updateDisplayDispatcher2(LogType lt, string text);
        private delegate void updateProgressDispatcher(string message, int progress);
        private delegate void hideProgressDispatcher();
        private delegate void enableButtonDispatcher(bool enabled);
        private delegate void UISelectionsDisptacher(string title, int selectionType, List<string> selectionList, long timeout);


        private string PartNumber = "PN:1000007405";
        private string Version = "V101";

        /// <summary>
        /// A relative path, so the log file lands in the process's current working directory.
        /// </summary>
        private const string LOG_FILE = "DynaFlexFWUpdateLog.txt";
        /// <summary>
        /// Read once in the constructor. mLogger is created only when this is true, so every use of
        /// mLogger must check this flag first.
        /// </summary>
        private bool mLogToFileEnabled;
        private StreamWriter mLogger;

        /// <summary>
        /// Rebuilt on each scan. Its order matches the items in DeviceAddressCB, which lets
        /// getSelectedDevice use the combo box index as a list index.
        /// </summary>
        protected List<IDevice> mDeviceList;
        /// <summary>
        /// The device the window works with. scanDevices sets it to null, and getSelectedDevice
        /// sets it from the current selection.
        /// </summary>
        protected IDevice mDevice;
        /// <summary>
        /// Set only by OnEvent from state events: true on CONNECTED, false on every other known
        /// state. The upload, info and send handlers refuse to act while it is false.
        /// </summary>
        private bool bConnected = false;

        private MMXNET.MMXConnectionType mConnectionType;
        private MMXNET.MMXConnectionState mConnectionState;

        /// <summary>
        /// Serial line defaults: 9600 baud, 8 data bits, no parity, 1 stop bit, no handshake. They
        /// are edited through displaySerialPortSettings.
        /// </summary>
        protected string mBaudRate = "9600";
        protected string mDataBits = "8";
        protected string mParity = "NONE";
        protected string mStopBits = "1";
        protected string mHandshake = "NONE";
        protected string mStartingByte = "";
        protected string mEndingByte = "0x0A";
        protected bool mCRC = false;

        /// <summary>
        /// Set for the length of UploadButton_Click's await so that a second click during that
        /// await returns at once.
        /// </summary>
        protected bool mUploading = false;


        public FWLoader()
        {
            InitializeComponent();

            // Logging is chosen by an application setting. The file is opened here and only closed
            // in Window_Closing.
            mLogToFileEnabled = DynaFlexFWUpdate.Properties.Settings.Default.LogToFile;
            if (mLogToFileEnabled)
            {
                // Set up logging
                if (!File.Exists(LOG_FILE)) mLogger = new StreamWriter(LOG_FILE);       // Create the log file if it does not exist
                else mLogger = File.AppendText(LOG_FILE);
            }

            // The assembly version is logged next to the title, while the title itself uses the
            // Version and PartNumber fields.
            System.Version appVersion = Assembly.GetExecutingAssembly().GetName().Version;
            
            var title = "DynaFlex/DynaProx FW Update " + Version + ", " + PartNumber;
            
            Title = title;

            // The separator line marks the start of a session in the appended log.
            writeLog("===================================================================");
            writeLog(title + ", Version " + appVersion.ToString());

            // Selecting the first entry in both combo boxes means an upload defaults to boot type
            // 1 and Get Info defaults to the firmware version query.
            FWTypeCB.SelectedIndex = 0;
            InfoTypeCB.SelectedIndex = 0;
            

            // Starts a USB scan straight away, so the device list fills without a click. The scan
            // runs in the background, and the constructor does not wait for it.
            scanDevices(ConnectionType.ConnectionTypeUSB);
        }


        private void disconnect()
        {
            if (mConnectionState == MMXNET.MMXConnectionState.MMXConnectionStateConnected)
            {
            }
        }


        

        /// <summary>
        /// The method is async but never awaits, so sendSync blocks the UI thread until the device
        /// answers or times out. Only SC_OK and SC_TIMEOUT produce a response line; any other
        /// status shows just the "Sending command" line.
        /// </summary>
        private async void sendData(string data)
        {
            if (mDevice == null) return;

            IDeviceControl ctrl = mDevice.getDeviceControl();
            if (ctrl != null)
            {
                sendToDisplay("Sending command: " + data);
                IResult rslt = ctrl.sendSync(new BaseData(data));
                if (rslt.Status == StatusCode.SC_OK)
                {
                    sendToDisplay("Response (Sync): " + rslt.Data.StringValue);
                }
                else if (rslt.Status == StatusCode.SC_TIMEOUT)
                {
                    sendToDisplay("Response (Sync): TIMED OUT");
                }
            }
        }
        
        /// <summary>
        /// Maps a connection state to the output box colour and the enabled state of the Connect,
        /// Disconnect and Scan buttons. A call from a non-UI thread, such as OnEvent from the SDK,
        /// is queued to the UI dispatcher with the same state and applied there later.
        /// </summary>
        private void updateState(ConnectionState state)
        {
            try
            {
                if (OutputTextBox.Dispatcher.CheckAccess())
                {
                    switch (state)
                    {
                        case ConnectionState.CONNECTING:
                        {
                            OutputTextBox.Background = Brushes.Gray;
                            break;
                        }
                        case ConnectionState.CONNECTED:
                        {
                            OutputTextBox.Background = Brushes.White;
                            // Once connected, Connect and Scan are disabled, so the device list
                            // and mDevice cannot change under an open connection. Only Disconnect
                            // remains enabled.
                            ConnectButton.IsEnabled = false;
                            DisconnectButton.IsEnabled = true;
                            ScanButton.IsEnabled = false;
                            // Clears both message lines and hides the progress bar, so text left
                            // from an earlier session does not carry over.
                            clearMessage();
                            clearMessage2();
                            hideProgress();
                            break;
                        }
                        case ConnectionState.DISCONNECTING:
                        {
                            OutputTextBox.Background = Brushes.Gray;
                            break;
                        }
                        case ConnectionState.DISCONNECTED:
                        {
                            OutputTextBox.Background = Brushes.Gray;
                            ConnectButton.IsEnabled = true;
                            DisconnectButton.IsEnabled = false;
                            ScanButton.IsEnabled = true;
                            break;
                        }
                    }
                }
                else
                {
                    // BeginInvoke queues the call and returns at once, so the caller does not wait
                    // for the UI to change.
                    OutputTextBox.Dispatcher.BeginInvoke(new updateStateDispatcher(updateState), System.Windows.Threading.DispatcherPriority.Normal, state);
                }
            }
            catch (Exception ex)
            {
            }
        }


        private void BrowseFileButton_Click(object sender, RoutedEventArgs e)
        {
            browseForFirmwareFile();
        }

        
        /// <summary>
        /// Uploads are refused unless a connected state event has been seen. mUploading turns any
        /// further clicks into no-ops while startUpload is being awaited.
        /// </summary>
        private async void UploadButton_Click(object sender, RoutedEventArgs e)
        {
            if (!bConnected)
            {
                MessageBox.Show("Device is NOT connected. Please connect and retry!", "Upgrade Firmware", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (mUploading) return;

            mUploading = true;

            await startUpload();

            mUploading = false;

            return;
        }

        
        private void GetInfoButton_Click(object sender, RoutedEventArgs e)
        {
            if (!bConnected)
            {
                MessageBox.Show("Device is NOT connected. Please connect and retry!", "Upgrade Firmware", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The index follows the order of the InfoTypeCB items, which the switch below relies
            // on: 0 firmware version, 1 hash, 2 serial number, 3 boot version, 4 capability
            // string, 5 status. Any other index reports "not yet supported".
            int index = InfoTypeCB.SelectedIndex;
            if (index == -1)
            {
                MessageBox.Show("Please select an item from drop down list!", "Upgrade Firmware", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }


            try
            {
                switch (index)
                {
                    case 0: // FW Version
                        getFWVersionInfo();
                        break;

                    case 1: // FW hash
                        getFirmwareHashInfo();
                        break;

                    case 2: // Device SN
                        getDeviceSNInfo();
                        break;

                    case 3: // Boot FW version
                        getBootFWVersionInfo();
                        break;

                    case 4: // Capability String
                        getCapStringInfo();
                        break;

                    case 5:
                        getDeviceStatus();
                        break;

                    default:
                        sendToDisplayEx(LogType.ERROR, "Requested information not yet supported by FW");
                        break;
                }
            }
            catch (Exception ex)
            {
                sendToDisplay("Exception = " + ex.Message);
            }


        }


        /// <summary>
        /// Each get...Info helper does nothing unless a device is set and reports CONNECTED. It
        /// then reads one InfoType through the device configuration and writes the value to the
        /// display as an INFO line.
        /// </summary>
        private async void getFWVersionInfo()
        {
            if (mDevice != null)
            {
                if (mDevice.getConnectionState() == ConnectionState.CONNECTED)
                {
                    IDeviceConfiguration devCfg = mDevice.getDeviceConfiguration();

                    var verinfo = devCfg.getDeviceInfo(InfoType.FIRMWARE_VERSION);
                    sendToDisplay("FirmwareVersion = " + verinfo);
                }
            }
        }


        private async void getFirmwareHashInfo()
        {
            if (mDevice != null)
            {
                if (mDevice.getConnectionState() == ConnectionState.CONNECTED)
                {
                    IDeviceConfiguration devCfg = mDevice.getDeviceConfiguration();

                    var sigInfo = devCfg.getDeviceInfo(InfoType.FIRMWARE_HASH);
                    sendToDisplay("Firmware Hash = " + sigInfo);
                }
            }
        }
        
        private async void getDeviceSNInfo()
        {
            if (mDevice != null)
            {
                if (mDevice.getConnectionState() == ConnectionState.CONNECTED)
                {
                    IDeviceConfiguration devCfg = mDevice.getDeviceConfiguration();

                    var snInfo = devCfg.getDeviceInfo(InfoType.SERIAL_NUMBER);
                    sendToDisplay("SerialNumber = " + snInfo);
                }
            }
        }

        private async void getBootFWVersionInfo()
        {
            if (mDevice != null)
            {
                if (mDevice.getConnectionState() == ConnectionState.CONNECTED)
                {
                    IDeviceConfiguration devCfg = mDevice.getDeviceConfiguration();

                    var bootInfo = devCfg.getDeviceInfo(InfoType.BOOT2_VERSION);
                    sendToDisplay("Boot1 Version = " + bootInfo);
                }
            }
        }


        private async void getCapStringInfo()
        {
            if (mDevice != null)
            {
                if (mDevice.getConnectionState() == ConnectionState.CONNECTED)
                {
                    IDeviceConfiguration devCfg = mDevice.getDeviceConfiguration();

                    var capInfo = devCfg.getDeviceInfo(InfoType.CAPABILITY_STRING);
                    sendToDisplay("Capability String = " + capInfo);
                }
            }
        }


        /// <summary>
        /// Reads three values one after another (tamper, operation and offline detail) and writes
        /// each as its own display line, in that order.
        /// </summary>
        private async void getDeviceStatus()
        {
            if (mDevice != null)
            {
                if (mDevice.getConnectionState() == ConnectionState.CONNECTED)
                {
                    IDeviceConfiguration devCfg = mDevice.getDeviceConfiguration();

                    var tamperInfo = devCfg.getDeviceInfo(InfoType.TAMPER_STATUS);
                    sendToDisplay("Tamper Status: " + tamperInfo);

                    var operationInfo = devCfg.getDeviceInfo(InfoType.OPERATION_STATUS);
                    sendToDisplay("Operation Status: " + operationInfo);

                    var reasonInfo = devCfg.getDeviceInfo(InfoType.OFFLINE_DETAIL);
                    sendToDisplay("Offline Detail: " + reasonInfo);
                    
                }
            }
        }


        
        private void browseForFirmwareFile()
        {
            // Configure open file dialog box
            Win.OpenFileDialog dlg = new Win.OpenFileDialog();
            // The filter accepts every file, so the dialog does not check the file type. The
            // device receives whatever bytes the chosen file holds.
            dlg.FileName = "Firmware"; // Default file name
            dlg.DefaultExt = ".*"; // Default file extension
            dlg.Filter = "Firmware (.)|*.*"; // Filter files by extension

            // Show open file dialog box
            if (dlg.ShowDialog() == true)
            {
                // The path is only stored in the text box. startUpload reads it back from there,
                // so a path typed by hand works the same way.
                this.FileTextBox.Text = dlg.FileName;
            }
        }


        /// <summary>
        /// Turns the firmware type selection into a boot byte: index 0 gives 1, index 1 gives 2,
        /// and any other index, including -1, keeps the default of 1. The whole file is then read
        /// into memory and handed to updateFirmware with this window as the callback.
        /// </summary>
        private async Task startUpload()
        {
            sendToDisplay("Start Upload");

            byte bootVer = 1;
            if (FWTypeCB.SelectedIndex == 0)
            {
                bootVer = 1;
            }
            else if (FWTypeCB.SelectedIndex == 1)
            {
                bootVer = 2;
            }

            var filename = this.FileTextBox.Text;
            
            if (!string.IsNullOrEmpty(filename))
            {
                try
                {
                    // Errors while reading, such as a missing file or a denied access, are caught
                    // below and shown as "Unable to open the firmware file."
                    var contents = File.ReadAllBytes(filename);
                    if (contents != null)
                    {
                        sendToDisplayEx(LogType.DATA, "Firmware File: " + filename);
                        sendToDisplayEx(LogType.DATA, "File Size: " + contents.Length.ToString());

                        // A zero-byte file stops here with a message, and updateFirmware is never
                        // called.
                        if (contents == null || contents.Length < 1)
                        {
                            MessageBox.Show("File is empty.", "Firmware File", MessageBoxButton.OK);
                            return;
                        }

                        // Updates the top message line. Progress then appears on the second line
                        // through OnProgress and displayProgress.
                        displayMessage("Firmware Update");

                        if (mDevice != null)
                        {
                            IDeviceConfiguration devCfg = mDevice.getDeviceConfiguration();
                            if (devCfg != null)
                            {
                                // Progress and the final status come back through OnProgress and
                                // OnResult on this window. startUpload returns without waiting for
                                // them.
                                devCfg.updateFirmware(bootVer, contents, this);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Unable to open the firmware file.", "Firmware File", MessageBoxButton.OK);
                }
            }
            else
            {
                MessageBox.Show("Please select a firmware file.", "Firmware File", MessageBoxButton.OK);
            }
        }


        /// <summary>
        /// Flushes and closes the log when the window closes. mLogger exists only when logging is
        /// enabled, so the same check guards this step.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (mLogToFileEnabled)
            {
                mLogger.Flush();
                mLogger.Close();
            }
        }
        
        /// <summary>
        /// Writes one line prefixed with the local short date and short time, then flushes, so
        /// every line is on disk before the next one is written. It does nothing when logging is
        /// off.
        /// </summary>
        protected void writeLog(string data)
        {
            if (mLogToFileEnabled == false)
                return;

            // Write to log
            mLogger.WriteLine(DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToShortTimeString() + ": " + data);
            mLogger.Flush();
        }

        
        /// <summary>
        /// Removes every block from the rich text output box. A call from a non-UI thread is queued
        /// to the dispatcher in the same way as in updateState.
        /// </summary>
        private void clearDisplay()
        {
            try
            {
                if (OutputTextBox.Dispatcher.CheckAccess())
                {
                    OutputTextBox.Document.Blocks.Clear();
                }
                else
                {
                    OutputTextBox.Dispatcher.BeginInvoke(new clearDispatcher(clearDisplay), System.Windows.Threading.DispatcherPriority.Normal);
                }
            }
            catch (Exception ex)
            {

            }
        }


        /// <summary>
        /// Sets the top message line to an empty string through displayMessage, so the clear is
        /// marshalled and logged like any other message.
        /// </summary>
        private void clearMessage()
        {
            displayMessage("");
        }
        
        private void clearMessage2()
        {
            displayMessage2("");
        }

        
        /// <summary>
        /// Sets the top message line and logs it as "Display Message". Off the UI thread the call
        /// is queued and completes later.
        /// </summary>
        private void displayMessage(string message)
        {
            try
            {
                if (MessageTextBox.Dispatcher.CheckAccess())
                {
                    MessageTextBox.Text = message;
                    writeLog("Display Message: " + message);
                }
                else
                {
                    MessageTextBox.Dispatcher.BeginInvoke(new updateDisplayDispatcher(displayMessage), System.Windows.Threading.DispatcherPriority.Normal, message);
                }
            }
            catch (Exception ex)
            {
            }
        }

        
        /// <summary>
        /// Sets the second message line. displayProgress writes to the same text box, so progress
        /// text and these messages replace each other.
        /// </summary>
        private void displayMessage2(string message)
        {
            try
            {
                if (MessageTextBox2.Dispatcher.CheckAccess())
                {
                    MessageTextBox2.Text = message;
                    writeLog("Display Message 2: " + message);
                }
                else
                {
                    MessageTextBox2.Dispatcher.BeginInvoke(new updateDisplayDispatcher(displayMessage2), System.Windows.Threading.DispatcherPriority.Normal, message);
                }
            }
            catch (Exception ex)
            {
                
            }
        }
        
        /// <summary>
        /// Shows the progress bar if it is hidden, sets its value and writes "message (n%)" to the
        /// second message line. For example, OnProgress(45) shows "Updating (45%)" and sets the bar
        /// to 45.
        /// </summary>
        private void displayProgress(string message, int progress)
        {
            try
            {
                if (StatusProgressBar.Dispatcher.CheckAccess())
                {
                    if (StatusProgressBar.Visibility != Visibility.Visible)
                    {
                        StatusProgressBar.Visibility = Visibility.Visible;
                    }

                    StatusProgressBar.Value = progress;
                    string ms = message + " (" + progress.ToString() + "%)";
                    MessageTextBox2.Text = ms;
                    writeLog("Progress Message: " + ms);
                }
                else
                {
                    StatusProgressBar.Dispatcher.BeginInvoke(new updateProgressDispatcher(displayProgress), System.Windows.Threading.DispatcherPriority.Normal, message, progress);
                }
            }
            catch (Exception ex)
            {
            }
        }

        
        /// <summary>
        /// Visibility.Hidden hides the bar but keeps its layout space, so the window layout does
        /// not shift when progress comes and goes.
        /// </summary>
        private void hideProgress()
        {
            try
            {
                if (StatusProgressBar.Dispatcher.CheckAccess())
                {
                    StatusProgressBar.Visibility = Visibility.Hidden;
                }
                else
                {
                    StatusProgressBar.Dispatcher.BeginInvoke(new hideProgressDispatcher(hideProgress), System.Windows.Threading.DispatcherPriority.Normal);
                }

            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Replaces the upload button's content with the given text. It checks access on the button
        /// itself rather than on its dispatcher, which is the same check through DispatcherObject.
        /// </summary>
        private void updateUploadButton(string text)
        {
            try
            {
                if (UploadButton.CheckAccess())
                {
                    UploadButton.Content = text;
                }
                else
                {
                    UploadButton.Dispatcher.BeginInvoke(new updateButtonTextDispatcher(updateUploadButton), System.Windows.Threading.DispatcherPriority.Normal, text);
                }
            }
            catch (Exception ex)
            {
            }
        }




        /// <summary>
        /// Shorthand for an INFO line, which shows in black.
        /// </summary>
        private void sendToDisplay(string data)
        {
            sendToDisplayEx(LogType.INFO, data);
        }

        /// <summary>
        /// Appends one line at the end of the output document, colours it by LogType, scrolls to
        /// the end and logs it. The lock is taken on the calling thread around the check and the
        /// queueing; the queued call takes the lock again when it runs on the UI thread.
        /// </summary>
        private void sendToDisplayEx(LogType lt, string s)
        {
            lock (this)
            {
                try
                {
                    if (OutputTextBox.Dispatcher.CheckAccess())
                    {
                        // An empty range at ContentEnd, so setting Text inserts the new line after
                        // the existing content. The colour then applies only to the inserted text.
                        var textRange = new TextRange(OutputTextBox.Document.ContentEnd, OutputTextBox.Document.ContentEnd);
                        textRange.Text = s + "" + Environment.NewLine;

                        {
                            // Dark orange is the fallback colour, so WARNING and ERROR lines share
                            // it.
                            object foreColor = Brushes.DarkOrange;
                            if (lt == LogType.INFO) foreColor = Brushes.Black;
                            else if (lt == LogType.DEBUG) foreColor = Brushes.Brown;
                            else if (lt == LogType.DATA) foreColor = Brushes.Blue;

                            textRange.ApplyPropertyValue(TextElement.ForegroundProperty, foreColor);
                        }

                        OutputTextBox.ScrollToEnd();

                        // Only the message text is logged, without its LogType; writeLog adds the
                        // timestamp.
                        writeLog(s);
                    }
                    else
                    {
                        OutputTextBox.Dispatcher.BeginInvoke(new updateDisplayDispatcher2(sendToDisplayEx), System.Windows.Threading.DispatcherPriority.Normal, lt, s);
                    }
                }
                catch (Exception ex)
                {
                }
            }
        }


        private void SendDataButton_Click(object sender, RoutedEventArgs e)
        {
            // Raw commands are refused until a connected state event has been seen.
            if (bConnected == false)
            {
                MessageBox.Show("Device is NOT connected. Please connect and retry!", "Upgrade Firmware", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Spaces are stripped before sending; for example, "01 02 0A" is sent as "01020A".
            var command = DataTextBox.Text.Replace(" ", "");    // remove all the space characters from the input text box

            // The stripped text is passed on as it is. sendData wraps it in BaseData and the SDK
            // decides how to interpret it.
            sendData(command);
        }


        
        private MMXNET.MMXConnectionType getConnectionType()
        {
            var ctypeindex = 0;
            MMXNET.MMXConnectionType ct = MMXNET.MMXConnectionType.MMXConnectionTypeNone;
            switch (ctypeindex)
            {
                case 0:
                    ct = MMXNET.MMXConnectionType.MMXConnectionTypeNone;
                    break;

                case 1:
                    ct = MMXNET.MMXConnectionType.MMXConnectionTypeSerialPort;
                    break;

                case 2:
                    ct = MMXNET.MMXConnectionType.MMXConnectionTypeUSB;
                    break;

                case 3:
                    ct = MMXNET.MMXConnectionType.MMXConnectionTypeRNDIS;
                    break;
            }
            return ct;
        }

        /// <summary>
        /// Runs the scan on a thread-pool task and returns once the task is queued. The caller does
        /// not wait, and exceptions inside the task do not reach the caller's catch block.
        /// </summary>
        private async void scanDevices(ConnectionType connectionType)
        {   
            Task t = Task.Factory.StartNew(() =>
            {
                //
                // Start with a new list
                //
                mDevice = null;
                mDeviceList = new List<IDevice>();

                IList<IDevice> deviceList = CoreAPI.getDeviceList(MTUSDKNET.DeviceType.DEVICE_TYPE_MTSCRA);

                foreach (IDevice dev in deviceList)
                {
                    // Only devices whose connection type equals the requested one are kept. With
                    // the USB type from the constructor and the Scan button, other connections
                    // never appear in the list.
                    if (dev.getConnectionInfo().getConnectionType() == connectionType)
                    {
                        mDeviceList.Add(dev);
                    }
                }

                // Called from the worker thread, so updateDeviceList queues itself onto the UI
                // dispatcher to refill the combo box.
                updateDeviceList();
            });
        }

        /// <summary>
        /// Rebuilds the combo box from mDeviceList in list order and selects the first entry. An
        /// empty list leaves the box empty with no selection, so getSelectedDevice then returns the
        /// current mDevice.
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
                                DeviceAddressCB.Items.Add(device);
                            }
                            DeviceAddressCB.SelectedIndex = 0;
                        }
                    }
                }
                else
                {
                    DeviceAddressCB.Dispatcher.BeginInvoke(new UIDispatcher(updateDeviceList), System.Windows.Threading.DispatcherPriority.Normal);
                }
            }
            catch (Exception ex)
            {
            }
        }



        #region Serial Port Methods

        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            displaySerialPortSettings();
        }


        /// <summary>
        /// Opens the serial settings dialog with the current values. The fields are updated only
        /// when the dialog returns true, so a cancel keeps the old settings.
        /// </summary>
        private void displaySerialPortSettings()
        {
            try
            {
                SerialSettingsWindow dlg = new SerialSettingsWindow();
                dlg.Owner = this;
                dlg.init(mBaudRate, mDataBits, mParity, mStopBits, mHandshake, mStartingByte, mEndingByte, mCRC);

                if (dlg.ShowDialog() == true)
                {
                    mBaudRate = dlg.getBaudRate();
                    mDataBits = dlg.getDataBits();
                    mParity = dlg.getParity();
                    mStopBits = dlg.getStopBits();
                    mHandshake = dlg.getHandshake();
                    mStartingByte = dlg.getStartingByte();
                    mEndingByte = dlg.getEndingByte();
                    mCRC = dlg.getCRC();
                }
            }
            catch (Exception ex)
            {
            }
        }

        #endregion



        #region Data button methods ==========================================================================================================
        /// <summary>
        /// Scans for USB devices again. While connected the Scan button is disabled by updateState,
        /// so a rescan cannot clear mDevice during a connection.
        /// </summary>
        private void ScanButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                scanDevices(ConnectionType.ConnectionTypeUSB);
            }
            catch (Exception ex)
            {
                sendToDisplayEx(LogType.ERROR, "ScanButton_Click failed. Exception = " + ex.Message);
            }
        }

        /// <summary>
        /// Empties the device combo box, queuing the call to the UI dispatcher when called from
        /// another thread. mDeviceList is left as it is.
        /// </summary>
        protected void clearDeviceList()
        {
            try
            {
                if (DeviceAddressCB.Dispatcher.CheckAccess())
                {
                    DeviceAddressCB.Items.Clear();
                }
                else
                {
                    DeviceAddressCB.Dispatcher.BeginInvoke(new clearDispatcher(clearDeviceList), System.Windows.Threading.DispatcherPriority.Normal);
                }
            }
            catch (Exception ex)
            {
                sendToDisplayEx(LogType.ERROR, "clearDeviceList failed. Exception = " + ex.Message);
            }
        }

        /// <summary>
        /// Connects the device at the current combo box index. The result arrives later as a state
        /// event in OnEvent, not as a return value here.
        /// </summary>
        private void ConnectButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                connectDevice(getSelectedDevice());
            }
            catch (Exception ex)
            {
                sendToDisplayEx(LogType.ERROR, "Connection failed. Ex = " + ex.Message);
            }
        }

        /// <summary>
        /// Disconnects the device resolved from the current selection. If the selection is empty,
        /// getSelectedDevice falls back to mDevice.
        /// </summary>
        private void DisconnectButton_Click(object sender, RoutedEventArgs e)
        {
            disconnectDevice(getSelectedDevice());
        }

        
        /// <summary>
        /// Prefers the device already in use and resolves the selection only when none is set.
        /// </summary>
        private IDevice getDevice()
        {
            if (mDevice != null)
            {
                return mDevice;
            }
                
            return getSelectedDevice();
        }

        /// <summary>
        /// Sets mDevice as a side effect when the index is valid. For example, with two devices and
        /// index 1, mDevice becomes the second device. With index -1 or an out-of-range index,
        /// mDevice is returned unchanged, which can be null right after a scan.
        /// </summary>
        private IDevice getSelectedDevice()
        {
            var selIndex = DeviceAddressCB.SelectedIndex;
            if (mDeviceList != null && selIndex >= 0 && selIndex < mDeviceList.Count)
            {
                mDevice = mDeviceList[selIndex];
            }
            
            return mDevice;
        }

        
        /// <summary>
        /// Returns quietly for a null device. For a device already connected, it only reports that
        /// and does not open it again.
        /// </summary>
        private void connectDevice(IDevice device)
        {
            if (device == null)
            {
                return;
            }
    
            if (device.getConnectionState() == ConnectionState.CONNECTED)
            {
                sendToDisplay("Device is already connected.");
                return;
            }

            IDeviceControl ctrl = device.getDeviceControl();
            if (ctrl != null)
            {
                // Drops any earlier subscription of this window before subscribing again, then
                // opens the device, so that state events from opening reach OnEvent.
                device.unsubscribeAll(this);
                device.subscribeAll(this);

                ctrl.open();
            }
        }

        /// <summary>
        /// Closes the device control if there is one. bConnected and the buttons change only when
        /// the DISCONNECTED state event arrives in OnEvent.
        /// </summary>
        private void disconnectDevice(IDevice device)
        {
            if (device == null)
            {
                return;
            }

            IDeviceControl ctrl = device.getDeviceControl();
            if (ctrl != null)
            {
                ctrl.close();
            }
        }
        

        #endregion

    
        private async Task connectAsync(string connType, string devName)
        {
        }


        /// <summary>
        /// Resets the output box, both message lines and the progress bar. The device connection is
        /// left as it is.
        /// </summary>
        private void ClearButton_Click(object sender, RoutedEventArgs e)
        {
            clearDisplay();
            clearMessage();
            clearMessage2();
            hideProgress();
        }

        #region IConfigurationCallback Impl

        // IConfigurationCallback
        public void OnProgress(int progress)
        {
            // Called by the SDK during updateFirmware. displayProgress marshals to the UI thread,
            // so the callback thread does not matter here.
            displayProgress("Updating", progress);
        }

        public void OnResult(StatusCode status, byte[] data)
        {
            // The final firmware update status is shown as text. The data bytes that come with it
            // are not displayed.
            sendToDisplay("Update Firmware Result: " + status.ToString());
        }

        public IResult OnCalculateMAC(byte macType, byte[] data)
        {
            // This window computes no MAC and answers every request with SC_NOT_AVAILABLE.
            return new Result(StatusCode.SC_NOT_AVAILABLE);
        }

        #endregion

        #region IEventSubscriber Impl

        // IEventSubscriber
        public void OnEvent(EventType eventType, IData data)
        {
            switch (eventType)
            {
                case EventType.EVENT_STATE:
                    {
                        // Parses the state from the event text. Only the four known states change
                        // bConnected and print a tag, but updateState is called with any parsed
                        // value.
                        ConnectionState cs = ConnectionStateBuilder.GetValue(data.StringValue);
                        if (cs == ConnectionState.CONNECTED)
                        {
                            bConnected = true;
                            sendToDisplay("[CONNECTED]");
                        }
                        else if (cs == ConnectionState.DISCONNECTED)
                        {
                            bConnected = false;
                            sendToDisplay("[DISCONNECTED]");
                        }
                        else if (cs == ConnectionState.DISCONNECTING)
                        {
                            bConnected = false;
                            sendToDisplay("[DISCONNECTING]");
                        }
                        else if (cs == ConnectionState.CONNECTING)
                        {
                            bConnected = false;
                            sendToDisplay("[CONNECTING]");
                        }
                        
                        // Runs after bConnected is set, so the button states and the flag the
                        // handlers check agree once the queued UI update has run.
                        updateState(cs);
                        break;
                    }
                case EventType.EVENT_RECEIVED:
                    {
                        // Device responses are shown as they arrive, with a tag line before the
                        // data. Command responses from sendSync are displayed separately by
                        // sendData.
                        sendToDisplay("[Response]\n" + data.StringValue);

                        break;
                    }
                case EventType.EVENT_EXTENDED:
                    {
                        sendToDisplay("[Extended Response]\n" + data.StringValue);
                        break;
                    }
                case EventType.EVENT_NOTIFICATION:
                    {
                        sendToDisplay("[Notification]\n" + data.StringValue);
                        break;
                    }
                
            }
        }
        #endregion

    }
}
