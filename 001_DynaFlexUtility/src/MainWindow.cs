/*
 * Picks or builds the device to open, waits for it to connect, and then enables or disables window
 * controls from the connection state and from the hardware configuration the device reports.
 * mDevice is the shared handle. getDevice sets or replaces it, BtnOpenDevice_Click polls the
 * mIsConnected flag after connectDevice, and changeItems and showHWConfigUI read mDevice to choose
 * controls and a device picture. Many of the remaining methods are setters for the log, NFC,
 * barcode, signature, card-track and transaction views that can be called from any thread. When
 * called off the UI thread, a setter queues itself on the dispatcher with the same argument, so
 * the update happens after the caller has moved on. Apart from showSignature, which logs its
 * exceptions, these setters drop their own exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MTUSDKNET;
using Excel2TLVAPI.Common;

namespace DynaFlexUtility
{
    public partial class MainWindow : Window, IEventSubscriber, IConfigurationCallback, IFallbackAdapter
    {
        /// <summary>
        /// Returns the current device if it is already connected. Otherwise it takes the entry
        /// chosen in DeviceAddressCB. For websocket entries it builds a new device from the typed
        /// address. It returns null when validation fails, and null if nothing is selected and no
        /// device was held, or when the certificate file cannot be read. If another exception is
        /// thrown, it returns mDevice as it stands at that point.
        /// </summary>
        private MTUSDKNET.IDevice getDevice(string sLastConnectedDeviceName = "")
        {
            try
            {
                // A connected device is returned whatever DeviceAddressCB now shows, so changing
                // the selection has no effect until that device is no longer connected.
                if (mDevice != null)
                {
                    if (mDevice.getConnectionState() == MTUSDKNET.ConnectionState.CONNECTED)
                    {
                        return mDevice;
                    }
                }

                // The bounds check rejects SelectedIndex -1 (no selection) and an index past a
                // list that has shrunk. When it fails, mDevice is left as it was, which can be a
                // device that is held but disconnected.
                int iIndex = DeviceAddressCB.SelectedIndex;
                if (mDeviceList != null && iIndex >= 0 && iIndex < mDeviceList.Count)
                {
                    // This list object is what gets returned for non-websocket entries. Only
                    // websocket entries are replaced below by a device built from the typed
                    // address.
                    mDevice = mDeviceList[iIndex];

                    ConnectionInfo connectionInfo = mDevice.getConnectionInfo();
                    ConnectionType connType = connectionInfo.getConnectionType();
                    // The entry's connection type decides whether AddressTextBox is used at all.
                    // Other connection types never read it.
                    if (connType == ConnectionType.WEBSOCKET || connType == ConnectionType.WEBSOCKET_SECURE)
                    {
                        // A box holding only a bare scheme prefix counts as empty, so the user is
                        // stopped before any device is built.
                        if ((AddressTextBox.Text == "") || (AddressTextBox.Text == "ws://") || (AddressTextBox.Text == "wss://") )
                        {
                            msgBox("Please specify a valid Address Link for WebSocket connection type.", MSG_BOX_TYPE.ERROR, "DynaFlex Utility");
                            return null;
                        }
                        // The checkbox, not the entry's type, chooses secure or plain. A WEBSOCKET
                        // entry with the box ticked takes the secure path, and a WEBSOCKET_SECURE
                        // entry with the box cleared is built as plain WEBSOCKET below.
                        if (chkSecureConn.IsChecked == true)
                        {
                            string sCertFilepath = textboxCertFilepath.Text;
                            string sPassword = CertPassword;

                            if (string.IsNullOrEmpty(AddressTextBox.Text))
                            {
                                msgBox("Please provide a valid Device Address link.", MSG_BOX_TYPE.ERROR, "DynaFlex Utility");
                                return null;
                            }

                            {
                                logMsg(string.Format("Connection Type: {0}; TLS: [{1}]; Address: [{2}]", connType, mIsTLS, AddressTextBox.Text));

                                byte[] certificateData = null;
                                // mIsTLS chooses between the two secure builds. When it is true,
                                // no file is read, certificateData stays null, and the else branch
                                // creates a WEBSOCKET_SECURE device with no certificate. When it
                                // is false, both path and password must be present before the file
                                // is read.
                                if (!mIsTLS)
                                {
                                    if (string.IsNullOrEmpty(sCertFilepath))
                                    {
                                        msgBox("Please specify a valid PKCS12 Certificate file for Websocket Secure connection.", MSG_BOX_TYPE.ERROR, "DynaFlex Utility");
                                        return null;
                                    }

                                    if (string.IsNullOrEmpty(sPassword))
                                    {
                                        msgBox("Please provide Certificate Password for Websocket Secure connection.", MSG_BOX_TYPE.ERROR, "DynaFlex Utility");
                                        return null;
                                    }

                                    // ReadAllBytes returns a non-null array even for an empty
                                    // file, so this path always continues into the certificate
                                    // branch. A missing or unreadable file raises IOException or
                                    // UnauthorizedAccessException, which the first catch turns
                                    // into an error box and a null result.
                                    certificateData = System.IO.File.ReadAllBytes(sCertFilepath);
                                }
                                if (certificateData != null)
                                {
                                    if (string.IsNullOrEmpty(sPassword))
                                    {
                                        msgBox("Please enter password for the PKCS12 Certificate file.", MSG_BOX_TYPE.INFO, "DynaFlex Utility");
                                        return null;
                                    }

                                    logMsg(string.Format("Connection Type: {0}; TLS: [{1}]; certificateData: [{2} bytes]", connType, mIsTLS, certificateData.Length));

                                    // The PKCS12 bytes and the password travel together in
                                    // CertificateInfo. The new device uses the entry's own
                                    // connection type and replaces the list entry in mDevice.
                                    MTUSDKNET.CertificateInfo certInfo = new MTUSDKNET.CertificateInfo("PKCS12", certificateData, sPassword);

                                    mDevice = CoreAPI.createDevice(
                                        DeviceType.MTUSDKDEVICE_TYPE_MTPP,
                                        connectionInfo.getConnectionType(),
                                        AddressTextBox.Text,
                                        "DynaFlex",
                                        "",
                                        "",
                                        certInfo
                                    );
                                }
                                else
                                {
                                    logMsg(string.Format("Connection Type: {0}; TLS: [{1}]; certificateData: [{2}]", connType, mIsTLS, utils.ByteArrayToHexString(certificateData)));
                                    // create secure connection without signed certificate and certificate passphrase for secure connection
                                    mDevice = CoreAPI.createDevice(
                                        DeviceType.MTUSDKDEVICE_TYPE_MTPP,
                                        ConnectionType.WEBSOCKET_SECURE,
                                        AddressTextBox.Text,
                                        "DynaFlex",
                                        "",
                                        "",
                                        null
                                    );
                                }
                            }
                        }
                        else
                        {
                            logMsg(string.Format("Connection Type: {0}; TLS: [{1}]; Address: [{2}]", connType, mIsTLS, AddressTextBox.Text));
                            // connect to device using WebSocket
                            mDevice = CoreAPI.createDevice(
                                DeviceType.MTUSDKDEVICE_TYPE_MTPP,
                                ConnectionType.WEBSOCKET,
                                AddressTextBox.Text,
                                "DynaFlex",
                                "",
                                "",
                                null
                            );
                        }
                    }
                }
            }
            catch (Exception ex) when (ex is System.IO.IOException || ex is UnauthorizedAccessException)
            {
                // A certificate file that cannot be read connects nothing.
                msgBox("Unable to read the PKCS12 Certificate file.\n" + ex.Message, MSG_BOX_TYPE.ERROR, "DynaFlex Utility");
                return null;
            }
            catch (Exception)
            {
                // swallow the fatal error
            }


            // Every successful branch and the catch-all end here. The caller gets whatever mDevice
            // then holds, including null when nothing was ever selected or held.
            return mDevice;
        }

        /// <summary>
        /// An item that is on is tinted #D11241, and one that is off is dim gray. An empty sNewText
        /// leaves Content unchanged, so only callers that pass text relabel the box.
        /// </summary>
        protected void setItemStatus(CheckBox chkItem, bool isOn = false, string sNewText = "")
        {
            if (isOn)
                chkItem.Foreground = (Brush)new BrushConverter().ConvertFrom("#D11241");
            else
                chkItem.Foreground = new SolidColorBrush(Colors.DimGray);

            chkItem.IsChecked = isOn;
            if (!string.IsNullOrEmpty(sNewText))
                chkItem.Content = sNewText;
        }

        protected void showHWConfigUI(bool isConnected, DynaFlexHWConfig hwConfig = null)
        {
            // Invoke runs the body synchronously on the UI thread, so this method can be called
            // from any thread and returns only after the controls have been updated.
            this.Dispatcher.Invoke(() =>
            {
                // When disconnected, every hardware box is cleared. The three boxes whose labels
                // the connected branch replaces with a size or chip name get their plain names
                // back here.
                if (!isConnected)
                {
                    setItemStatus(chkHw_ExtFlash, false, "Ext Flash");
                    setItemStatus(chkHw_ExtRAM, false, "");
                    setItemStatus(chkHw_ExtEEPROM, false, "Ext EEPROM");
                    setItemStatus(chkHw_Processor, false, "");
                    setItemStatus(chkHw_MSR, false, "");
                    setItemStatus(chkHw_Chip, false, "");
                    setItemStatus(chkHw_Contactless, false, "Contactless");
                    setItemStatus(chkHw_Battery, false, "");
                    setItemStatus(chkHw_PMIC, false, "");
                    setItemStatus(chkHw_USB, false, "");
                    setItemStatus(chkHw_RS232, false, "");
                    setItemStatus(chkHw_Ethernet, false, "");
                    setItemStatus(chkHw_Wifi, false, "");
                    setItemStatus(chkHw_BLE, false, "");
                    setItemStatus(chkHw_LCD, false, "");
                    setItemStatus(chkHw_Touch, false, "");
                    setItemStatus(chkHw_LED, false, "");
                    setItemStatus(chkHw_Buzzer, false, "");
                    setItemStatus(chkHw_Button, false, "");
                    setItemStatus(chkHw_SOC, false, "");
                    setItemStatus(chkHw_BarCode, false, "");
                    // The version label is blanked and the device picture removed together with
                    // the boxes. Since isConnected is false here, the signature box and
                    // certificate tabs are disabled.
                    lblHwConfigVer.Content = "";

                    chkSignature.IsEnabled = isConnected;
                    imbDeviceType.Source = null;
                    tabItem_HostCertConfig.IsEnabled = isConnected;
                    tabItem_OnboardingCert.IsEnabled = isConnected;
                }
                else
                {
                    // Connected with no configuration changes nothing, so the boxes keep whatever
                    // they showed before.
                    if (hwConfig != null)
                    {
                        string sItem = "";
                        lblHwConfigVer.Content = string.Format(" - Version {0}", hwConfig.Version);

                        // Each size field maps to a label. For example, ExtFlash equal to
                        // EXT_FLASH_SIZE_4MB gives "Parallel NOR 4MB" and a ticked box. Any other
                        // value leaves sItem empty, which clears the box and keeps its current
                        // label.
                        if (hwConfig.ExtFlash == (int)(ExtFlash.EXT_FLASH_SIZE_2MB))
                        {
                            sItem = "Parallel NOR 2MB";
                        }
                        else if (hwConfig.ExtFlash == (int)(ExtFlash.EXT_FLASH_SIZE_4MB))
                        {
                            sItem = "Parallel NOR 4MB";
                        }
                        setItemStatus(chkHw_ExtFlash, !string.IsNullOrEmpty(sItem), sItem);
                        // A single-valued field is ticked only for its one listed value. Any other
                        // code, including an unknown one, shows as absent.
                        setItemStatus(chkHw_ExtRAM, (hwConfig.ExtRAM == (int)(ExtRAM.EXT_RAM_SIZE_1MB)), "");

                        // sItem is reset before each reuse. Without the reset, the previous item's
                        // text would tick the next box.
                        sItem = "";
                        if (hwConfig.ExtEEPROM == (int)(ExtEEPROM.EXT_EEPROM_SIZE_32KB))
                        {
                            sItem = "ExtEEPROM-SPI 32KB";
                        }
                        else if (hwConfig.ExtEEPROM == (int)(ExtEEPROM.EXT_EEPROM_SIZE_64KB))
                        {
                            sItem = "ExtEEPROM-SPI 64KB";
                        }
                        setItemStatus(chkHw_ExtEEPROM, !string.IsNullOrEmpty(sItem), sItem);

                        setItemStatus(chkHw_Processor, (hwConfig.Processor == (int)(Processor.PROCESSOR_PPCE)), "");

                        setItemStatus(chkHw_MSR, (hwConfig.MSR == (int)(MSR.MSR_MSRE)), "");

                        setItemStatus(chkHw_Chip, (hwConfig.Chip == (int)(Chip.CHIP_EMVL1)), "");

                        setItemStatus(chkHw_BarCode, (hwConfig.BarCode == (int)(BarCode.BarCode_ENABLED)), "");

                        sItem = "";
                        // Two contactless chip codes are recognised. Any other code clears the box
                        // and keeps its label.
                        if (hwConfig.Contactless == (int)(Contactless.CONTACTLESS_PCD_PN5180))
                        {
                            sItem = "Contactess PCD-PN5180";
                        }
                        else if (hwConfig.Contactless == (int)(Contactless.CONTACTLESS_PCD_PN5190))
                        {
                            sItem = "Contactess PCD-PN5190";
                        }
                        setItemStatus(chkHw_Contactless, !string.IsNullOrEmpty(sItem), sItem);

                        setItemStatus(chkHw_Battery, (hwConfig.Battery == (int)(Battery.BATTERY_USED)), "");

                        setItemStatus(chkHw_PMIC, (hwConfig.PMIC == (int)(PMIC.PMIC_USED)));

                        setItemStatus(chkHw_USB, (hwConfig.USB == (int)(USB.USB_HOST)), "");

                        setItemStatus(chkHw_RS232, (hwConfig.RS232 == (int)(RS232.RS232_HOST)), "");

                        setItemStatus(chkHw_Ethernet, (hwConfig.Ethernet == (int)(Ethernet.ETHERNET_USED)), "");

                        setItemStatus(chkHw_Wifi, (hwConfig.Wifi == (int)(WiFi.WIFI_USED)), "");

                        setItemStatus(chkHw_BLE, (hwConfig.BLE == (int)(BLE.BLE_USED)), "");

                        setItemStatus(chkHw_LCD, (hwConfig.LCD == (int)(LCD.LCD_USED)), "");

                        // Both certificate tabs follow the Wifi field rather than the connection
                        // itself.
                        tabItem_HostCertConfig.IsEnabled = (hwConfig.Wifi == (int)(WiFi.WIFI_USED));
                        tabItem_OnboardingCert.IsEnabled = (hwConfig.Wifi == (int)(WiFi.WIFI_USED));

                        // The picture depends on the name and on the hardware fields. For the
                        // first name match, LCD with barcode picks the LCD-plus-barcode image, LCD
                        // alone picks the LCD image, BLE without LCD picks the BLE image, and
                        // anything else picks the plain image. For the second name match, only the
                        // barcode field matters.
                        if (mDevice != null && isConnected)
                        {
                            if (mDevice.Name.Contains("DynaFlex"))
                            {
                                if (hwConfig.LCD == (int)(LCD.LCD_USED))
                                {
                                    if (hwConfig.BarCode == (int)(BarCode.BarCode_ENABLED))
                                        sItem = "Dynaflex-lcd-bcr.png";
                                    else
                                        sItem = "Dynaflex-lcd.png";
                                }
                                else if (hwConfig.BLE == (int)(BLE.BLE_USED))
                                    sItem = "Dynaflex-BLE.png";
                                else
                                    sItem = @"Dynaflex.png";
                            }
                            else if (mDevice.Name.Contains("DynaProx"))
                            {
                                if (hwConfig.BarCode == (int)(BarCode.BarCode_ENABLED))
                                    sItem = "dynaprox-bcr.png";
                                else
                                    sItem = "dynaprox.png";
                            }

                            imbDeviceType.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(@"Assets\" + sItem, UriKind.Relative));
                        }
                        setItemStatus(chkHw_Touch, (hwConfig.Touch == (int)(Touch.TOUCH_USED)), "");

                        setItemStatus(chkHw_LED, (hwConfig.LED == (int)(LED.LED_USED)), "");

                        setItemStatus(chkHw_Buzzer, (hwConfig.Buzzer == (int)(Buzzer.BUZZER_USED)), "");

                        setItemStatus(chkHw_Button, (hwConfig.Button == (int)(Hardware.Button.BUTTON_USED)), "");

                        // changeItems also sets chkSignature after its getHWConfig step, so
                        // whichever of the two runs last decides this box.
                        chkSignature.IsEnabled = (hwConfig.LCD == (int)(LCD.LCD_USED));
                    }
                }
            });
        }

        /// <summary>
        /// Because this is async void, callers do not wait for it. The open and refresh buttons are
        /// disabled first, so they cannot be pressed while the configuration is being read.
        /// </summary>
        protected async void changeItems(bool isConnected)
        {
            if (isConnected)
            {
                btnOpenDevice.IsEnabled = false;
                btnRefreshConnection.IsEnabled = false;
                // getHWConfig runs on a pool thread so the window keeps responding. The method
                // then resumes on the UI thread, so the steps below run only after the read has
                // finished.
                await Task.Run(() => getHWConfig());
                initSettingItems();
                checkCapabilities();
                btnStopScanBarCode.IsEnabled = false;

                // For a device whose name contains this text, contact and manual card entry are
                // unticked and locked.
                if (mDevice.getDeviceInfo().getName().Contains("DynaProx"))
                {
                    ContactButton.IsChecked = false;
                    ContactButton.IsEnabled = false;
                    chkManualCardEntry.IsChecked = false;
                    chkManualCardEntry.IsEnabled = false;
                }
            }
            else
            {
                // On disconnect, the transaction results and the cached mHWConfig are cleared,
                // then showHWConfigUI(false) resets the hardware panel.
                btnRefreshConnection.IsEnabled = true;
                btnOpenDevice.IsEnabled = true;
                listviewTransResult_ARQC.ItemsSource = null;
                listviewTransResult_Batch.ItemsSource = null;
                mHWConfig = null;
                showHWConfigUI(isConnected);
            }

            // Each control below follows the connection state, and the LCD block afterwards turns
            // some of them back off. Keep this order: swapping it would re-enable the LCD-only
            // controls whenever isDeviceLCD returns false.
            tabEMVSetting.IsEnabled = isConnected;
            tabSystemSetting.IsEnabled = isConnected;
            tabTransactionSetting.IsEnabled = isConnected;
            btnCloseDevice.IsEnabled = isConnected;
            btnStartEMV.IsEnabled = isConnected;
            btnGetFirmwareInfo.IsEnabled = isConnected;
            btnGetKeyInfo.IsEnabled = isConnected;
            btnSendCommand.IsEnabled = isConnected;
            btnSendCommandExtended.IsEnabled = isConnected;
            btnSendFile.IsEnabled = isConnected;
            btnGetFile.IsEnabled = isConnected;
            btnUpdateFW.IsEnabled = isConnected;
            gridDemo.IsEnabled = isConnected;
            btnResetDevice.IsEnabled = isConnected;
            btnGetDevDrivenFallback.IsEnabled = isConnected;
            btnSetDevDrivenFallback.IsEnabled = isConnected;
            btnGetEMVInfo.IsEnabled = isConnected;
            btnDisplayMessage.IsEnabled = isConnected;
            chkBypassSignatureMSR.IsEnabled = isConnected;
            tabUserInterfaceSetting.IsEnabled = isConnected;
            chkSignature.IsEnabled = isConnected;
            stackpanelSigCaptureControl.IsEnabled = isConnected;
            stackpanelSigInBatch.IsEnabled = isConnected;
            stackpanelSigTimingWindow.IsEnabled = isConnected;
            chkSuppressThankyouMessage.IsEnabled = isConnected;
            stackpanelOverrideFinalMessage.IsEnabled = isConnected;
            tabTransactionSetting.IsEnabled = isConnected;
            gridTransactionOptions.IsEnabled = isConnected;
            btnScanBarCode.IsEnabled = isConnected;
            btnScanBarCodeEncrypted.IsEnabled = isConnected;
            chkNavigateToUrl.IsEnabled = isConnected;
            btnShowQRCode.IsEnabled = isConnected;
            btnGetBuzzerVolume.IsEnabled = isConnected;
            btnSetBuzzerVolume.IsEnabled = isConnected;
            tabitemRequestPIN.IsEnabled = isConnected;

            if (!isDeviceLCD())
            {
                tabUserInterfaceSetting.IsEnabled = false;
                chkSignature.IsEnabled = false;
                chkBypassSignatureMSR.IsEnabled = false;
                stackpanelSigCaptureControl.IsEnabled = false;
                stackpanelSigInBatch.IsEnabled = false;
                stackpanelSigTimingWindow.IsEnabled = false;
                chkSuppressThankyouMessage.IsEnabled = false;
                stackpanelOverrideFinalMessage.IsEnabled = false;
                btnShowQRCode.IsEnabled = false;
            }

            // isDeviceBCR is called last, so any control state it sets is applied after the
            // generic enables above.
            isDeviceBCR();

        }

        protected void cleanupData()
        {
            // Index -1 clears the selection of each info combo box and leaves its item list alone.
            InfoTypeCB.SelectedIndex = -1;
            cbKeyInfoType.SelectedIndex = -1;
            cbEMVInfo.SelectedIndex = -1;
            cbDeviceSlots.SelectedIndex = -1;
        }

        private void initRequestPIN()
        {
            // The two combos bind in opposite directions. PIN entry options show each pair's Value
            // and select its Key, while block formats show the Key and select the Value.
            // SelectedValue therefore returns different halves of the pairs.
            cbPINEntryOptions.ItemsSource = Global.PINEntry_Options_Host;
            cbPINEntryOptions.SelectedValuePath = "Key";
            cbPINEntryOptions.DisplayMemberPath = "Value";

            cbPINBlockFormat.ItemsSource = Global.PINEntry_BlockFormat;
            cbPINBlockFormat.SelectedValuePath = "Value";
            cbPINBlockFormat.DisplayMemberPath = "Key";

            cbPINBlockFormat.SelectedIndex = 0;
            cbPINEntryOptions.SelectedIndex = 0;

            // The defaults are a PIN length of 4 to 8 and a timeout of 30. Card mode is selected,
            // and all three readers start enabled to match the ticked boxes below.
            mPIN_MaxLen = 8;        // default
            mPIN_MinLen = 4;        // default
            mPIN_Timeout = 30;      // default
            radioRequestPINMode_Card.IsChecked = true;
            mPIN_Reader_MSR = true;
            mPIN_Reader_Contact = true;
            mPIN_Reader_Contactless = true;
            chkRequestPIN_Contact.IsChecked = chkRequestPIN_Contactless.IsChecked = chkRequestPIN_MSR.IsChecked = true;
        }

        public async void BtnOpenDevice_Click(object sender, RoutedEventArgs e)
        {
            // The flag is cleared before connecting so the wait loop below sees only a value set
            // during this attempt.
            mIsConnected = false;

            try
            {
                MTUSDKNET.IDevice device = getDevice("");

                connectDevice(device, false);
                if (mDevice != null)
                {
                    MTUSDKNET.ConnectionType connType = mDevice.getConnectionInfo().getConnectionType();

                    // wait 'til the mIsConnected flag is set from the device OpenAsync() or a 10 second expiration
                    int iTimeout = 1;
                    // The loop polls every 200 ms. iTimeout is 1 before the first delay and equals
                    // n after the n-th, so the break comes after the 50th delay: 50 × 200 ms is at
                    // most 10 seconds. The await keeps the UI thread free, so other handlers can
                    // run meanwhile.
                    while (!mIsConnected)
                    {
                        await Task.Delay(200);
                        if (iTimeout >= 50)
                        {
                            break;
                        }
                        iTimeout++;
                    }

                    // On timeout nothing is reported, and the address controls stay editable.
                    if (mIsConnected)
                    {
                        if (connType == ConnectionType.WEBSOCKET || connType == ConnectionType.WEBSOCKET_SECURE)
                        {
                            if (chkSecureConn.IsChecked == false)
                            {
                                // Only the connection kind, the address and, for the secure case,
                                // the certificate path are saved. Both calls pass an empty
                                // password argument.
                                saveWebSocketConnInfoToConfig("WebSocket", AddressTextBox.Text, "", "");
                            }
                            else
                            {
                                saveWebSocketConnInfoToConfig("WebSocket Secure", AddressTextBox.Text, textboxCertFilepath.Text, "");
                            }
                        }

                        // The address controls are locked while connected, so the typed address
                        // cannot be changed away from the open device.
                        DeviceAddressCB.IsEnabled = false;
                        AddressTextBox.IsEnabled = false;
                        chkSecureConn.IsEnabled = false;
                    }
                }
            }
            catch (Exception ex)
            {
                logMsg("Open Device failed: " + ex.Message);
                msgBox("Open Device failed.\n" + ex.Message, MSG_BOX_TYPE.ERROR, "DynaFlex Utility");
            }
        }

        private MessageBoxResult msgBox(string sMsg, MSG_BOX_TYPE msgType = MSG_BOX_TYPE.INFO, string sCaption = "DynaFlex Utility")
        {
            MessageBoxResult result = MessageBoxResult.OK;
            // The message box is centred on this window before it is shown.
            MessageBoxHelper.PrepToCenterMessageBoxOnForm(this);
            // WARNING and ERROR offer only an OK button, so they return OK. OKCANCEL and YESNO
            // return the button pressed. Any other type, INFO included, shows a plain box.
            switch (msgType)
            {
                case MSG_BOX_TYPE.WARNING:
                    result = MessageBox.Show(sMsg, sCaption, System.Windows.MessageBoxButton.OK, MessageBoxImage.Warning);
                    break;
                case MSG_BOX_TYPE.ERROR:
                    result = MessageBox.Show(sMsg, sCaption, System.Windows.MessageBoxButton.OK, MessageBoxImage.Error);
                    break;
                case MSG_BOX_TYPE.OKCANCEL:
                    result = MessageBox.Show(sMsg, sCaption, System.Windows.MessageBoxButton.OKCancel, MessageBoxImage.Question);
                    break;
                case MSG_BOX_TYPE.YESNO:
                    result = MessageBox.Show(sMsg, sCaption, System.Windows.MessageBoxButton.YesNo, MessageBoxImage.Question);
                    break;
                default:
                    result = MessageBox.Show(sMsg, sCaption);
                    break;
            }
            return result;
        }

        public void logMsg(string msg)
        {
            try
            {
                // Each line starts with the local time as month/day/year and 24-hour time, with
                // milliseconds after a colon.
                if (textboxLog.Dispatcher.CheckAccess())
                {
                    textboxLog.AppendText(DateTime.Now.ToString(@"MM/dd/yyyy HH:mm:ss:fff") + " :: " + msg + "\n");
                    textboxLog.ScrollToEnd();
                }
                else
                {
                    // From another thread, the method queues itself through BeginInvoke with the
                    // same text, so the line appears later on the UI thread. Any exception is
                    // dropped, so logging never throws to the caller.
                    textboxLog.Dispatcher.BeginInvoke(new UIStringDispatcher(logMsg), System.Windows.Threading.DispatcherPriority.Normal, msg);
                }
            }
            catch (System.Exception)
            {
            }
        }

        public void enableNFCCardGUI(bool is4kCard=false)
        {
            try
            {
                if (NFCTag_1K.Dispatcher.CheckAccess())
                {
                    // Exactly one tag panel is enabled: the 4K panel when is4kCard is true, the 1K
                    // panel otherwise.
                    if (is4kCard)
                    {
                        NFCTag_4K.IsEnabled = true;
                        NFCTag_1K.IsEnabled = false;
                    }
                    else
                    {
                        NFCTag_4K.IsEnabled = false;
                        NFCTag_1K.IsEnabled = true;
                    }
                }
                else
                {
                    // An off-thread call queues the same method with the same flag, so the panels
                    // change later on the UI thread.
                    NFCTag_1K.Dispatcher.BeginInvoke(new UIBoolDispatcher(enableNFCCardGUI), System.Windows.Threading.DispatcherPriority.Normal, is4kCard);
                }
            }
            catch (System.Exception)
            {
            }
        }

        public void disableNFCCardGUI()
        {
            try
            {
                if (NFCTag_1K.Dispatcher.CheckAccess())
                {
                    // Unlike enableNFCCardGUI, this leaves neither tag panel enabled.
                    NFCTag_4K.IsEnabled = false;
                    NFCTag_1K.IsEnabled = false;
                }
                else
                {
                    NFCTag_1K.Dispatcher.BeginInvoke(new UIDispatcher(disableNFCCardGUI), System.Windows.Threading.DispatcherPriority.Normal);
                }
            }
            catch (System.Exception)
            {
            }
        }

        public void sendToNFCStatus(string msg)
        {
            try
            {
                if (lblNFCStatus.Dispatcher.CheckAccess())
                {
                    // Writes the status label directly when on the UI thread, otherwise queues the
                    // same call as logMsg does.
                    lblNFCStatus.Content = msg;
                }
                else
                {
                    lblNFCStatus.Dispatcher.BeginInvoke(new UIStringDispatcher(sendToNFCStatus), System.Windows.Threading.DispatcherPriority.Normal, msg);
                }
            }
            catch (System.Exception)
            {
            }
        }

        public void sendToNFCCardType(string msg)
        {
            try
            {
                if (txtNFC_CardType.Dispatcher.CheckAccess())
                {
                    // The card type, UID and version setters follow the same pattern, each writing
                    // one text box.
                    txtNFC_CardType.Text = msg;
                }
                else
                {
                    txtNFC_CardType.Dispatcher.BeginInvoke(new UIStringDispatcher(sendToNFCCardType), System.Windows.Threading.DispatcherPriority.Normal, msg);
                }
            }
            catch (System.Exception)
            {
            }
        }

        public void disableWriteNFC()
        {
            try
            {
                if (btnWirteNFCTag.Dispatcher.CheckAccess())
                {
                    // The write and append buttons are always switched together, here and in
                    // enableWriteNFC.
                    btnWirteNFCTag.IsEnabled = false;
                    btnAppendNFCTag.IsEnabled = false;
                }
                else
                {
                    btnWirteNFCTag.Dispatcher.BeginInvoke(new UIDispatcher(disableWriteNFC), System.Windows.Threading.DispatcherPriority.Normal);
                }
            }
            catch (System.Exception)
            {
            }
        }

        public void enableWriteNFC()
        {
            try
            {
                if (btnWirteNFCTag.Dispatcher.CheckAccess())
                {
                    btnWirteNFCTag.IsEnabled = true;
                    btnAppendNFCTag.IsEnabled = true;
                }
                else
                {
                    btnWirteNFCTag.Dispatcher.BeginInvoke(new UIDispatcher(enableWriteNFC), System.Windows.Threading.DispatcherPriority.Normal);
                }
            }
            catch (System.Exception)
            {
            }
        }

        public void cleanUpNFCResultView()
        {
            try
            {
                if (listviewNFC_Results.Dispatcher.CheckAccess())
                {
                    // Only the binding is cleared. mNFCTagResults still holds the last list until
                    // setNFCTagItems replaces it.
                    listviewNFC_Results.ItemsSource = null;
                }
                else
                {
                    listviewNFC_Results.Dispatcher.BeginInvoke(new UIDispatcher(cleanUpNFCResultView), System.Windows.Threading.DispatcherPriority.Normal);
                }
            }
            catch (System.Exception)
            {
            }
        }

        public void cleanUpCertToolViews(bool includeFilepath = true)
        {
            try
            {
                if (tabItem_OnboardingCert.Dispatcher.CheckAccess())
                {
                    // With includeFilepath false, the four file path boxes keep their text, and
                    // only the CSR fields and result labels are cleared.
                    if (includeFilepath)
                    {
                        txtTrustConfigFilepath.Text = "";
                        txtCertFilepath_Client.Text = "";
                        txtCertFilepath_Root.Text = "";
                        txtCertFilepath_Sub.Text = "";
                    }

                    txtCSR_CommonName1.Text = "";
                    txtCSR_CommonName2.Text = "";
                    txtCSR_CommonName3.Text = "";
                    txtCSR_SerialNumber.Text = "";
                    txtCSR_SubjectAlternateName_DNS1.Text = "";
                    txtCSR_SubjectAlternateName_DNS2.Text = "";
                    txtCSR_SubjectAlternateName_DNS3.Text = "";
                    txtCSR_SubjectAlternateName_IPA1.Text = "";
                    txtCSR_SubjectAlternateName_IPA2.Text = "";
                    txtCSR_SubjectAlternateName_IPA3.Text = "";
                    label_ImportCertResult_Root.Content = "";
                    label_ImportCertResult_Sub.Content = "";
                    label_ImportCertResult_Client.Content = "";
                    lblTrustConfigFileType.Content = "";
                    lblOnboardingCertStatus.Content = "";
                }
                else
                {
                    // The flag is forwarded so the deferred call clears the same set of fields.
                    tabItem_OnboardingCert.Dispatcher.BeginInvoke(new UIBoolDispatcher(cleanUpCertToolViews), System.Windows.Threading.DispatcherPriority.Normal, includeFilepath);
                }
            }
            catch (System.Exception)
            {
            }
        }

        public void setNFCUID(string msg)
        {
            try
            {
                if (txtNFC_UID.Dispatcher.CheckAccess())
                {
                    txtNFC_UID.Text = msg;
                }
                else
                {
                    txtNFC_UID.Dispatcher.BeginInvoke(new UIStringDispatcher(setNFCUID), System.Windows.Threading.DispatcherPriority.Normal, msg);
                }
            }
            catch (System.Exception)
            {
            }
        }

        public void setNFCVersion(string msg)
        {
            try
            {
                if (txtNFC_Version.Dispatcher.CheckAccess())
                {
                    txtNFC_Version.Text = msg;
                }
                else
                {
                    txtNFC_Version.Dispatcher.BeginInvoke(new UIStringDispatcher(setNFCVersion), System.Windows.Threading.DispatcherPriority.Normal, msg);
                }
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// sTagRecords holds records separated by '|'. Each record is split on '#' into the two
        /// NFCTagItem arguments. For example, "A#x|B#y" yields two items. Empty records, such as
        /// one left by a trailing '|', are skipped. A null or empty input (a tag with no records)
        /// leaves an empty list.
        /// </summary>
        public void setNFCTagItems(string sTagRecords)
        {
            try
            {
                if (listviewNFC_Results.Dispatcher.CheckAccess())
                {
                    // A fresh list is created on each call, so results from an earlier tag are
                    // dropped rather than appended.
                    mNFCTagResults = new List<NFCTagItem>();
                    if (string.IsNullOrEmpty(sTagRecords))
                        listviewNFC_Results.ItemsSource = mNFCTagResults;
                    else
                    {
                        string[] arrStr;
                        List<string> itemStrList = sTagRecords.Split('|').ToList<string>();
                        foreach (string strItem in itemStrList)
                        {
                            if (!string.IsNullOrEmpty(strItem))
                            {
                                // Splitting with a count of 2 keeps any later '#' in the second
                                // part, so "T#a#b" gives "T" and "a#b". A record with no '#'
                                // yields one element, so arrStr[1] is out of range and the catch
                                // below ends the method before the list is shown.
                                arrStr = strItem.Split('#', 2);
                                mNFCTagResults.Add(new NFCTagItem(arrStr[0], arrStr[1]));
                            }
                        }
                        // Context menu item 1 is enabled and item 2 disabled here, the reverse of
                        // setNFCTagItems_Classic.
                        listviewNFC_Results.ItemsSource = mNFCTagResults;
                        (listviewNFC_Results.ContextMenu.Items[1] as MenuItem).IsEnabled = true;
                        (listviewNFC_Results.ContextMenu.Items[2] as MenuItem).IsEnabled = false;
                        // A URI is opened automatically only when the tag holds exactly one
                        // record, that record is a URI, and isWebLink accepts it. Any other URI is
                        // only listed and logged.
                        if (mNFCTagResults.Count == 1)
                        {
                            if (mNFCTagResults[0].Type == "URI")
                            {
                                if (isWebLink(Convert.ToString(mNFCTagResults[0].URI())))
                                {
                                    utils.launchWebPage(mNFCTagResults[0].URI());
                                }
                                else
                                {
                                    logMsg("NFC tag URI is not a web link; it is listed but not opened.");
                                }
                            }
                        }
                    }
                }
                else
                {
                    listviewNFC_Results.Dispatcher.BeginInvoke(new UIStringDispatcher(setNFCTagItems), System.Windows.Threading.DispatcherPriority.Normal, sTagRecords);
                }
            }
            catch (System.Exception)
            {
            }
        }

        private static bool isWebLink(string sLink)
        {
            Uri uri;
            // The link must be an absolute URI with an http or https scheme. A string with no
            // scheme fails TryCreate as absolute, and other schemes such as mailto return false.
            return Uri.TryCreate(sLink, UriKind.Absolute, out uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }

        public void setNFCTagItems_Classic(List<string> listStr)
        {
            try
            {
                if (listviewNFC_Results.Dispatcher.CheckAccess())
                {
                    // Null or empty input returns without touching the view, so the previous
                    // results stay shown.
                    if (listStr != null && listStr.Count > 0)
                    {
                        mNFCTagResults = new List<NFCTagItem>();
                        for (int i=0; i < listStr.Count; i++)
                        {
                            // Empty entries are skipped, but i still counts them, so each item
                            // keeps its position in listStr. For example, ["a", "", "c"] gives
                            // items 0 and 2.
                            if (!string.IsNullOrEmpty(listStr[i]))
                                mNFCTagResults.Add(new NFCTagItem(i, listStr[i]));
                        }
                        listviewNFC_Results.ItemsSource = null;
                        listviewNFC_Results.ItemsSource = mNFCTagResults;

                        (listviewNFC_Results.ContextMenu.Items[1] as MenuItem).IsEnabled = false;
                        (listviewNFC_Results.ContextMenu.Items[2] as MenuItem).IsEnabled = true;
                    }
                }
                else
                {
                    listviewNFC_Results.Dispatcher.BeginInvoke(new UIListStringDispatcher(setNFCTagItems_Classic), System.Windows.Threading.DispatcherPriority.Normal, listStr);
                }
            }
            catch (System.Exception)
            {
            }
        }

        public void resetScanBarCodeElements(string msg="")
        {
            try
            {
                if (textboxLog.Dispatcher.CheckAccess())
                {
                    // The stop button is disabled and both scan buttons are re-enabled, so a new
                    // scan can start.
                    btnStopScanBarCode.IsEnabled = false;
                    btnScanBarCode.IsEnabled = true;
                    btnScanBarCodeEncrypted.IsEnabled = true;
                }
                else
                {
                    textboxLog.Dispatcher.BeginInvoke(new UIStringDispatcher(resetScanBarCodeElements), System.Windows.Threading.DispatcherPriority.Normal, msg);
                }
            }
            catch (System.Exception)
            {
            }
        }

        private void showSignature(byte[] data)
        {
            try
            {
                    if (SignatureCanvas.Dispatcher.CheckAccess())
                    {
                        System.Windows.Point myByteData;
                        // data is read as (x, y) byte pairs. The first pair is the start point,
                        // and each later pair is joined to the one before it by a 2-pixel black
                        // line.
                        System.Windows.Point temp = new System.Windows.Point(data[0], data[1]);

                        int i;

                        // The canvas is cleared first, so each signature replaces the last one.
                        SignatureCanvas.Children.Clear();

                        // A Y of 255 at either end suppresses that segment, which splits the
                        // drawing into separate strokes, and all coordinates are halved. For
                        // example, bytes 10,20,30,40,0,255,50,60 draw one line from (5,10) to
                        // (15,20); the pair with Y 255 draws nothing on either side, so (25,30)
                        // starts a new stroke.
                        for (i = 2; i < data.Length; i += 2)
                        {
                            myByteData = new System.Windows.Point(data[i], data[i + 1]);
                            if ((myByteData.Y != 255) && (temp.Y != 255))
                            {
                                System.Windows.Shapes.Line crvLine = new System.Windows.Shapes.Line();
                                crvLine.Stroke = new SolidColorBrush(Colors.Black);
                                crvLine.StrokeThickness = 2;
                                crvLine.X1 = (double)(temp.X / 2);
                                crvLine.Y1 = (double)(temp.Y / 2);

                                crvLine.X2 = (double)(myByteData.X / 2);
                                crvLine.Y2 = (double)(myByteData.Y / 2);

                                SignatureCanvas.Children.Add(crvLine);
                            }

                            temp = myByteData;
                        }

                        SignatureCanvas.Visibility = System.Windows.Visibility.Visible;
                    }
                    else
                    {
                        SignatureCanvas.Dispatcher.BeginInvoke(new UIByteArrayDispatcher(showSignature), System.Windows.Threading.DispatcherPriority.Normal, data);
                    }
            }
            catch (System.Exception ex)
            {
                // An empty array fails at data[0], and an odd length fails at data[i + 1]. Either
                // exception is logged here, and the canvas is not made visible.
                logMsg("showSignature::Ex:: " + ex.Message);
            }
        }

        private void clearSignatureCanvas()
        {
            try
            {
                // Only the drawn lines are removed. The canvas visibility stays as showSignature
                // set it.
                if (SignatureCanvas.Dispatcher.CheckAccess())
                    SignatureCanvas.Children.Clear();
                else
                {
                    SignatureCanvas.Dispatcher.BeginInvoke(new UIDispatcher(clearSignatureCanvas), System.Windows.Threading.DispatcherPriority.Normal);
                }
            }
            catch (System.Exception)
            {
            }
        }

        public void showMSRData(string sTrack1, string sTrack2, string sTrack3, string sMPData, string sMPScore)
        {
            // Invoke blocks the calling thread until the three track boxes are set.
            this.Dispatcher.Invoke(() =>
            {
                txtTrack1.Text = sTrack1;
                txtTrack2.Text = sTrack2;
                txtTrack3.Text = sTrack3;
            });
        }

        public void logTransactionResult_ARQC(IEnumerable<TLV> tags)
        {
            this.Dispatcher.Invoke(() =>
            {
                try
                {
                    mARQCTags = new List<TagItem>();
                    // ItemsSource must be null before Items.Clear, because WPF throws when Items
                    // is modified while ItemsSource is in use.
                    listviewTransResult_ARQC.ItemsSource = null;
                    listviewTransResult_ARQC.Items.Clear();
                    foreach (TLV tag in tags)
                    {
                        TagItem temp = new TagItem(tag);
                        // Only the first TagItem for each tag, as compared by utils.stringEqual,
                        // is kept, so a repeated tag adds no second row. Each check scans the list
                        // built so far, so the cost grows with the square of the tag count.
                        if (!mARQCTags.Any(x => utils.stringEqual(x.Tag, temp.Tag, true)))
                        {
                            mARQCTags.Add(new TagItem(tag));
                        }
                    }
                    // If any step above throws, the catch drops the exception and the view stays
                    // empty, because ItemsSource was cleared first.
                    listviewTransResult_ARQC.ItemsSource = mARQCTags;
                }
                catch (Exception ex)
                {
                }
            });
        }

    }
}
