/*
 * Handles the window's controls for buzzer volume, QR code and bitmap display, bar code scanning,
 * PAN masking and validation settings, PIN and PAN requests, certificate selection and Wi-Fi
 * settings. Most Get/Set handlers read the setting name from the clicked button's Uid and pass it
 * to getConfigItem or to getDeviceProperty/setDeviceProperty. They convert between the hex strings
 * those calls use and the numbers or text shown in text boxes and combo boxes. Device calls such
 * as showBarCode, startBarCodeReader, requestPIN and requestPAN only start the work. Results
 * arrive later through the public sendToScanBR_ and displayOutput_ methods, which move onto the UI
 * thread before touching controls. Two WMI watchers rescan for devices when USB hardware is added
 * or removed while no device is connected.
 */
using System;
using System.Windows;
using MTUSDKNET;
using System.Windows.Controls;
using System.IO;
using System.Management;
using System.Windows.Media;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using static Global;
using Excel2TLVAPI.Interface;
using Excel2TLVAPI.Common;
using Newtonsoft.Json;

namespace DynaFlexUtility
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, IEventSubscriber, IConfigurationCallback, IFallbackAdapter
    {     
        /// <summary>
        /// Reads the volume as a hex string from the config item and shows its first byte in
        /// decimal. For example, "0A" is shown as 10. An empty reply is shown as 0.
        /// </summary>
        private void btnGetBuzzerVolume_Click(object sender, RoutedEventArgs e)
        {
            // The button's Uid carries the setting name, so the same handler pattern works for any
            // config item the XAML points it at.
            string sName = ((Button)sender).Uid;
            try
            {
                // When no config item matches, nothing is read and nothing is logged.
                DynaFlexConfigItem configItem = getConfigItem(sName);
                if (configItem != null)
                {
                    string sValue = configItem.Get();
                    byte bValue = 0;
                    if (!String.IsNullOrEmpty(sValue))
                    {
                        // Only the first byte is used. A longer reply such as "0A00" still shows
                        // 10.
                        bValue = utils.HexStringToByteArray(sValue)[0];
                    }
                    // The status text is looked up from mOperationStatus after Get returns, so it
                    // reflects whatever status the device callbacks last set.
                    logMsg(String.Format("Get [{0}] return value: [{1}]... {2}", sName, bValue,mOperationStatusValue[mOperationStatus]));
                    if (!String.IsNullOrEmpty(sValue))
                    {
                        txtBuzzerVolumeValue.Text = String.Format("{0}", bValue);
                    }
                    else
                    {
                        txtBuzzerVolumeValue.Text = "0";
                    }
                    
                }
            }
            catch (Exception ex)
            {
                logMsg("Get [" + sName + "] Error: [" + ex.Message + "]");
            }
        }
        /// <summary>
        /// The volume is typed in decimal and sent to the device as two hex digits. For example,
        /// "200" goes as "C8". Text that is not a number from 0 to 255 makes Byte.Parse throw, and
        /// the catch below logs the failure instead of sending anything.
        /// </summary>
        private async void btnSetBuzzerVolume_Click(object sender, RoutedEventArgs e)
        {
            string sName = ((Button)sender).Uid;
            // Only empty text is caught here. Text that is not a number is left to the parse
            // below.
            if (String.IsNullOrEmpty(txtBuzzerVolumeValue.Text))
            {
                msgBox("Incorrect value of  " + sName, MSG_BOX_TYPE.INFO);
                txtBuzzerVolumeValue.Focus();
                return;
            }
            try
            {
                DynaFlexConfigItem configItem = getConfigItem(sName);
                if (configItem != null)
                {
                    // The status is cleared before the set, and the log below reads it after the
                    // delay, so only this set's answer within 200 ms reads as success.
                    mOperationStatus = false;
                    byte bVolume = Byte.Parse(txtBuzzerVolumeValue.Text);

                    // The X2 format always gives two digits, so small values keep a leading zero.
                    // For example, 5 goes as "05".
                    configItem.Set(String.Format("{0:X2}", bVolume));
                    await Task.Delay(200);
                    logMsg("Set [" + sName + "] value: [" + txtBuzzerVolumeValue.Text + "]... " + mOperationStatusValue[mOperationStatus]);
                }

            }
            catch(Exception ex)
            {
                // This handler is async void, so this catch is the only place a failing parse or
                // set gets reported.
                logMsg("Set [" + sName + "]... FAILED\nError: [" + ex.Message + "]");
            }
        }

        #region DEVICE_DETECTION_EVENTS
        /// <summary>
        /// Sets up two WMI event watchers, one for USB controller devices being created and one for
        /// them being deleted. The handlers run on WMI threads, not the UI thread.
        /// </summary>
        private void initDeviceWatchers()
        {
            ManagementEventWatcher watcherCreated = new ManagementEventWatcher();
            // WITHIN 2 makes WMI poll for new instances every 2 seconds, so an insertion is
            // reported up to about 2 seconds late.
            WqlEventQuery queryEventInserted = new WqlEventQuery("SELECT * FROM __InstanceCreationEvent "
                + "WITHIN 2 "
                + "WHERE TargetInstance ISA 'Win32_USBControllerDevice'");
            // Events inside a 1-second window are grouped into one notification, so one plug-in
            // that adds several USB entries causes fewer rescans.
            queryEventInserted.GroupWithinInterval = new TimeSpan(0, 0, 1);
            watcherCreated.Query = queryEventInserted;
            watcherCreated.EventArrived += DeviceInsertedEvent;
            watcherCreated.Start();

            ManagementEventWatcher watcherRemoved = new ManagementEventWatcher();
            WqlEventQuery queryEventDeleted = new WqlEventQuery("SELECT * FROM __InstanceDeletionEvent "
                + "WITHIN 2 "
                + "WHERE TargetInstance ISA 'Win32_USBControllerDevice'");
            queryEventDeleted.GroupWithinInterval = new TimeSpan(0, 0, 1);
            watcherRemoved.Query = queryEventDeleted;
            watcherRemoved.EventArrived += DeviceRemovedEvent;
            watcherRemoved.Start();
        }
        /// <summary>
        /// A new USB device only triggers a rescan when no device is open or the open one is not
        /// connected. A connected device is left alone.
        /// </summary>
        private void DeviceInsertedEvent(object sender, EventArrivedEventArgs e)
        {
            logMsg("[Device Inserted]");
            if (mDevice == null || ConnectionState.Connected != mDevice.getConnectionState())
            {
                scanDevices();
            }
            // The flag is set after any rescan, and it is set on every insertion whether or not a
            // scan ran.
            mIsDeviceInserted = true;
        }
        /// <summary>
        /// Mirrors DeviceInsertedEvent. A removal while a device is connected causes no rescan, and
        /// the flag is cleared after any scan.
        /// </summary>
        private void DeviceRemovedEvent(object sender, EventArrivedEventArgs e)
        {
            logMsg("[Device Removed]");
            if (mDevice == null || ConnectionState.Connected != mDevice.getConnectionState())
            {
                scanDevices();
            }
            mIsDeviceInserted = false;
        }          
        #endregion //DEVICE_DETECTION_EVENTS




        #region SHOW_BITMAP
        /// <summary>
        /// Checks only that a path was entered. Problems with the file itself are reported by
        /// showBitmap's catch.
        /// </summary>
        private void btnShowBitmap_Click(object sender, RoutedEventArgs e)
        {
            if (String.IsNullOrEmpty(txtShowBitmap_Filepath.Text))
            {
                msgBox("Please browse to select an image file.", MSG_BOX_TYPE.ERROR);
                return;
            }
            showBitmap(txtShowBitmap_Filepath.Text);
        }
        #endregion //SHOW BITMAP

        #region SHOW_BARCODE
        private void btnShowQRCode_Click(object sender, RoutedEventArgs e)
        {
            showBarCode();
        }
        /// <summary>
        /// Sets the QR defaults that showBarCode reads: empty data and prompt, a 10-second timeout,
        /// versions 1 to 10, error correction 0, mask pattern 0xFF, black blocks on white. Empty
        /// data means showBarCode stops with a warning until data is entered.
        /// </summary>
        protected void initShowBarCodeData()
        {
            mShowQRCode_Data = "";
            mShowQRCode_PromptMsg = "";
            mShowQRCode_Timeout = 10;
            mShowQRCode_MinVer = 1;
            mShowQRCode_MaxVer = 10;
            mShowQRCode_ErrorCorrection = 0x00;
            mShowQRCode_MaskPattern = 0xFF;
            mShowQRCode_Frg = System.Windows.Media.Color.FromRgb(0, 0, 0);
            mShowQRCode_Bkg = System.Windows.Media.Color.FromRgb(255, 255, 255);
        }
        /// <summary>
        /// Builds a QR bar code request from the mShowQRCode_ fields and sends it with the prompt
        /// text and timeout. It stops quietly when no device control exists, and with a warning on
        /// empty data or a version range with Max below Min. Any exception from building or sending
        /// is logged.
        /// </summary>
        protected void showBarCode()
        {
            try
            {
                IDeviceControl deviceControl = getDeviceControl();
                if (deviceControl == null)
                {
                    return;
                }


                if (String.IsNullOrEmpty(mShowQRCode_Data))
                {
                    msgBox("Show QR Code Error: Data is empty.", MSG_BOX_TYPE.WARNING);
                    return;
                }
                // The data is turned into bytes from its ASCII characters. It is not parsed as
                // hex.
                byte[] barcodeData = TLVParser.getByteArrayFromASCIIString(mShowQRCode_Data);
                BarCodeRequest barCodeRequest = new BarCodeRequest(BarCodeType.QR, BarCodeFormat.NONE, barcodeData);
                // WPF's Color.ToString gives "#AARRGGBB". Substring(3) drops the "#" and the alpha
                // digits, leaving three RGB bytes. For example, white "#FFFFFFFF" becomes
                // "FFFFFF".
                barCodeRequest.BackgroundColor = utils.HexStringToByteArray(mShowQRCode_Bkg.ToString().Substring(3));
                barCodeRequest.BlockColor = utils.HexStringToByteArray(mShowQRCode_Frg.ToString().Substring(3));
                // The int fields are cast to byte, so only their low 8 bits reach the device. A
                // timeout of 300 would go as 44.
                barCodeRequest.ErrorCorrection = (byte)mShowQRCode_ErrorCorrection;
                barCodeRequest.MaskPattern = (byte)mShowQRCode_MaskPattern;
                barCodeRequest.MinVersion = (byte)mShowQRCode_MinVer;
                barCodeRequest.MaxVersion = (byte)mShowQRCode_MaxVer;

                IData displayedData = new BaseData(mShowQRCode_PromptMsg);

                // The version check runs on the byte values after the casts, once the request is
                // already built. Nothing is sent when it fails.
                if (barCodeRequest.MaxVersion < barCodeRequest.MinVersion)
                {
                    msgBox("Max Version must be greater than or equal to Min Version", MSG_BOX_TYPE.WARNING);
                    return;
                }
                logMsg("Request Show BarCode:\n\tData: [" + mShowQRCode_Data + "]");
                logMsg("\tPrompt Message: [" + mShowQRCode_PromptMsg + "]");
                logMsg(String.Format("\tTimeout: [{0}] seconds.", mShowQRCode_Timeout));
                logMsg(String.Format("\tMin Version: [{0}]", mShowQRCode_MinVer));
                logMsg(String.Format("\tMax Version: [{0}]", mShowQRCode_MaxVer));
                logMsg(String.Format("\tError Correction: [{0}]", mShowQRCode_ErrorCorrection));
                logMsg(String.Format("\tMask Pattern: [{0}]", mShowQRCode_MaskPattern));
                logMsg("\tBlockColor: [" + mShowQRCode_Frg.ToString().Substring(3) + "]");
                logMsg("\tBackground Color: [" + mShowQRCode_Bkg.ToString().Substring(3) + "]");

                // The call only starts the display. Its outcome is not checked here.
                deviceControl.showBarCode(barCodeRequest, (byte)mShowQRCode_Timeout, displayedData);

            }
            catch (Exception ex)
            {
                logMsg("Show BarCode Error: " + ex.Message);
            }
        }
        #endregion //SHOW_BARCODE

        #region SHOW_BIT_MAP
        /// <summary>
        /// Reads the whole file and sends it as a 1-bit BMP, whatever its real format, with the
        /// chosen background color and timeout. A missing file or a missing device control ends in
        /// the catch, which logs the error.
        /// </summary>
        protected void showBitmap(String sFilepath)
        {
            try
            {
                IDeviceControl deviceControl = getDeviceControl();
                byte[] bTemp = File.ReadAllBytes(sFilepath);
                if (bTemp != null)
                {
                    MTUSDKNET.ImageType iType = MTUSDKNET.ImageType.BMP_1BIT;
                    MTUSDKNET.ImageData pImageData = new MTUSDKNET.ImageData(iType, bTemp);
                    // The same "#AARRGGBB" trimming as in showBarCode leaves three RGB bytes for
                    // the background.
                    pImageData.BackgroundColor = utils.HexStringToByteArray(mShowBitmap_Bkg.ToString().Substring(3));
                    
                    logMsg("Show Bitmap:");
                    logMsg("\tFile: [" + sFilepath + "]");
                    logMsg(String.Format("\tType: [{0}]", iType));
                    logMsg(String.Format("\tTimeout: [{0}]", mShowBitmap_Timeout));
                    logMsg("\tBackground: [" + mShowBitmap_Bkg.ToString().Substring(3) + "]");

                    deviceControl.showImage(pImageData, (byte)mShowBitmap_Timeout);
                }
            }
            catch (Exception ex)
            {
                logMsg("Show Bitmap Error: " + ex.Message);
            }
        }
        #endregion //SHOW_BITMAP

        #region REQUEST_PAN
        /// <summary>
        /// Asks the first device for a card's PAN with a 30-second timeout, allowing every payment
        /// method the device reports. Without a device, nothing happens and nothing is logged.
        /// </summary>
        private void requestPAN()
        {
            IDevice device = getDevice("");
            if ( device != null)
            { 
                PANRequest panReq = new PANRequest(30, device.getCapabilities().PaymentMethods);
                // The null second argument sends the PAN request without a PIN request. A false
                // return is logged as unsupported.
                if (!device.requestPAN(panReq, null))
                {
                    logMsg("\n\nREQUEST PAN NOT SUPPORTED");
                }
            }
        }
        private void btnRequestPAN_Click(object sender, RoutedEventArgs e)
        {
            requestPAN();
        }
        #endregion //REQUEST_PAN

        #region SCAN_BARCODE
        private void btnScanBarCode_Click(object sender, RoutedEventArgs e)
        {
            // Mode 0x00 starts a plain scan. The encrypted button passes 0x01 to the same method.
            scanBarCode(0x00);
        }

        private void btnScanBarCodeEncrypted_Click(object sender, RoutedEventArgs e)
        {
            scanBarCode(0x01);
        }

        /// <summary>
        /// Clears the previous scan's output, disables both scan buttons and starts the reader with
        /// ScanBarCodeTimeout. Results come back through the sendToScanBR_ methods. When called off
        /// the UI thread, it re-queues itself on the dispatcher with the same mode.
        /// </summary>
        protected void scanBarCode(byte encryptionMode)
        {
            try
            {
                if (txtBarCodeData.Dispatcher.CheckAccess() == true) //UI
                {
                    // The KSN and encryption type boxes are appended to by their callbacks, so
                    // they must be emptied here or each scan would add to the last one.
                    txtBarCodeData.Text = "";
                    txtBarCodeText.Text = "";
                    txtBarCodeKSN.Text = "";
                    txtBarCodeEncryptionType.Text = "";

                    btnScanBarCode.IsEnabled = false;
                    btnScanBarCodeEncrypted.IsEnabled = false;

                    // The Stop button is enabled only when ScanBarCodeTimeout is 0. For any other
                    // timeout it stays disabled until sendToScanBR_Data or scanBarCode_Stop resets
                    // the buttons.
                    btnStopScanBarCode.IsEnabled = ((ScanBarCodeTimeout == 0));

                    IDeviceControl deviceControl = getDeviceControl();
                    if (deviceControl != null)
                    {
                        deviceControl.startBarCodeReader(ScanBarCodeTimeout, encryptionMode);
                    }
                }
                else
                {
                    // BeginInvoke only queues the call, so this returns before the scan starts,
                    // and exceptions from the queued call are not caught here.
                    txtBarCodeData.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
                        new UIByteDispatcher(scanBarCode),
                        encryptionMode);
                }
            }
            catch (Exception ex)
            {
                logMsg("Scan Bar Code failed: " + ex.Message);
                // Re-enables scanning on failure so the buttons are not left disabled with no scan
                // running.
                btnScanBarCode.IsEnabled = true;
                btnScanBarCodeEncrypted.IsEnabled = true;
                btnStopScanBarCode.IsEnabled = false;
            }
        }
        /// <summary>
        /// Asks the reader to stop and logs the result. The buttons are reset even when there is no
        /// device control or the stop fails, so the UI never stays locked.
        /// </summary>
        protected void scanBarCode_Stop()
        {
            IDeviceControl deviceControl = getDeviceControl();
            if (deviceControl != null)
            {
                logMsg("Request to stop scanning bar code");
                if (deviceControl.stopBarCodeReader())
                {
                    logMsg("Successfully Stop scanning bar code");
                }
                else
                {
                    logMsg("Failed to Stop scanning bar code");
                }
            }
            btnScanBarCode.IsEnabled = true;
            btnScanBarCodeEncrypted.IsEnabled = true;

            btnStopScanBarCode.IsEnabled = false;
        }

        private void btnStopScanBarCode_Click(object sender, RoutedEventArgs e)
        {
            scanBarCode_Stop();
        }
        #endregion //SCAN_BARCODE

        /// <summary>
        /// Stores the foreground color picked for the QR code. A cleared picker leaves the previous
        /// color in place.
        /// </summary>
        private void SelectedColorChanged_cpShowQRCode_fg(object sender, RoutedPropertyChangedEventArgs<System.Windows.Media.Color?> e)
        {
            if (cpShowQRCode_fg.SelectedColor.HasValue == true)
            {
                System.Windows.Media.Color color = cpShowQRCode_fg.SelectedColor.Value;
                // showBarCode sends the picked color as 3 RGB bytes; alpha is not carried.
                mShowQRCode_Frg = color;
            }
        }

        /// <summary>
        /// A cleared picker keeps the last background color.
        /// </summary>
        private void SelectedColorChanged_cpShowQRCode_bg(object sender, RoutedPropertyChangedEventArgs<System.Windows.Media.Color?> e)
        {
            if (cpShowQRCode_bg.SelectedColor.HasValue == true)
            {
                System.Windows.Media.Color color = cpShowQRCode_bg.SelectedColor.Value;
                // Sent the same way as the foreground color. Alpha is not carried.
                mShowQRCode_Bkg = color;
            }
        }


        #region BOARD_ISO_ABA_MASK
        /// <summary>
        /// Reads the mask character setting as hex and shows it as ASCII text.
        /// </summary>
        private void btnGet_ISOABAMask_Click(object sender, RoutedEventArgs e)
        {
            string sName = ((Button)sender).Uid;
            try
            {
                // getDeviceProperty's errors reach the catch below. The returned value is
                // converted without an empty check.
                string sRet = getDeviceProperty(sName);
                
                txtISOABAMaskChar.Text = utils.HexToASCIIString(sRet);
            }
            catch(Exception ex)
            {
                logMsg("Get [" + sName + "]... FAILED\nError: [" + ex.Message + "]");
            }
        }
        /// <summary>
        /// Sends mISOABAMask as the hex of its ASCII characters. An empty mask asks whether to use
        /// the default "0". Answering No returns focus to the text box and sends nothing.
        /// </summary>
        private async void btnSet_ISOABAMask_Click(object sender, RoutedEventArgs e)
        {
            string sProperty = ((Button)sender).Uid;
            try
            {
                if (String.IsNullOrEmpty(mISOABAMask))
                {
                    if (msgBox("Please enter a value for " + sProperty + ".\nDefault value is \"0\".\nDo you want to set to default value?", MSG_BOX_TYPE.YESNO) == MessageBoxResult.No)
                    {
                        txtISOABAMaskChar.Focus();
                        return;
                    }
                    // The default is written back into the field, so a later Set uses it too
                    // unless the text changes it.
                    mISOABAMask = "0";
                }
                await setDeviceProperty(sProperty, utils.ASCIIStringToHex(mISOABAMask));
            }
            catch(Exception ex)
            {
                logMsg("Set [" + sProperty + "]... FAILED\nError: " + ex.Message);
            }
        }
        #endregion //BOARD_ISO_ABA_MASK


        /// <summary>
        /// The property value is parsed as a decimal integer and shown as hex. For example, "12"
        /// shows as "C" and "9" as "9". Values of 16 or more give two hex digits.
        /// </summary>
        private void btnGet_PANNumLeadingChars_Click(object sender, RoutedEventArgs e)
        {
            string sName = ((Button)sender).Uid;
            try
            {
                string sRet = getDeviceProperty(sName);
                if (!string.IsNullOrEmpty(sRet))
                {
                    // The field is updated along with the combo text, so a following Set sends the
                    // value just read.
                    mPANNumLeadingChars = String.Format("{0:X1}", int.Parse(sRet));
                    cbPANNumLeadingChars.Text = mPANNumLeadingChars;
                }
            }
            catch(Exception ex)
            {
                logMsg("Get [" + sName + "]... FAILED\nError: [" + ex.Message + "]");
            }
        }
        /// <summary>
        /// Refuses to send until a value is held in mPANNumLeadingChars. The send goes through
        /// setDeviceProperty, whose errors the catch logs.
        /// </summary>
        private async void btnSet_PANNumLeadingChars_Click(object sender, RoutedEventArgs e)
        {
            string sName = ((Button)sender).Uid;
            try
            {
                if (String.IsNullOrEmpty(mPANNumLeadingChars))
                {
                    msgBox("Please select a value for " + sName, MSG_BOX_TYPE.ERROR);
                    return;
                }
                // The selected text is sent as the single hex digit the getter displays; it goes
                // to the device as one byte.
                await setDeviceProperty(sName, mPANNumLeadingChars);
            }
            catch(Exception ex)
            {
                logMsg("Set [" + sName + "]... FAILED\nError: [" + ex.Message + "]");
            }
        }


        /// <summary>
        /// Same conversion as the leading-characters getter: "12" shows as "C". The result is kept
        /// in mPANNumTrailingChars for the setter.
        /// </summary>
        private void btnGet_PANNumTrailingChars_Click(object sender, RoutedEventArgs e)
        {
            string sName = ((Button)sender).Uid;
            try
            {
                string sRet = getDeviceProperty(sName);
                if (!string.IsNullOrEmpty(sRet))
                {
                    mPANNumTrailingChars = String.Format("{0:X1}", int.Parse(sRet));
                    cbPANNumTrailingChars.Text = mPANNumTrailingChars;
                }
            }
            catch(Exception ex)
            {
                logMsg("Get [" + sName + "]... FAILED\nError: [" + ex.Message + "]");
            }
        }

        /// <summary>
        /// Refuses an empty selection, otherwise sends the held value unchanged.
        /// </summary>
        private async void btnSet_PANNumTrailingChars_Click(object sender, RoutedEventArgs e)
        {
            string sName = ((Button)sender).Uid;
            try
            {
                if (String.IsNullOrEmpty(mPANNumTrailingChars))
                {
                    msgBox("Please select a value for " + sName, MSG_BOX_TYPE.ERROR);
                    return;
                }
                // Sent as the combo text, the same hex form the getter displays, as one byte.
                await setDeviceProperty(sName, mPANNumTrailingChars);
            }
            catch(Exception ex)
            {
                logMsg("Set [" + sName + "]... FAILED\nError: [" + ex.Message + "]");
            }
        }

        /// <summary>
        /// The property value is used directly as the combo index, so "1" selects the second
        /// option. A value beyond the list's range leaves the combo box with no valid selection.
        /// </summary>
        private void btnGet_PANCorrection_Click(object sender, RoutedEventArgs e)
        {
            string sName = ((Button)sender).Uid;
            try
            {
                // An empty Uid means no property name, so nothing is read.
                if (!String.IsNullOrEmpty(sName))
                {
                    string sRet = getDeviceProperty(sName);
                    if (!string.IsNullOrEmpty(sRet))
                    {
                        cbPANCorrection.SelectedIndex = Convert.ToInt32(sRet);
                    }
                }
            }
            catch(Exception ex)
            {
                logMsg("Get [" + sName + "]... FAILED\nError: [" + ex.Message + "]");
            }
        }
        /// <summary>
        /// Sends the selected index as two hex digits. For example, index 1 goes as "01". No
        /// selection, index -1, is refused before any call.
        /// </summary>
        private async void btnSet_PANCorrection_Click(object sender, RoutedEventArgs e)
        {
            string sName = ((Button)sender).Uid;
            if (cbPANCorrection.SelectedIndex == -1)
            {
                msgBox("Please select a valid option for " + sName, MSG_BOX_TYPE.INFO);
                cbPANCorrection.Focus();
                return;
            }
            try
            {
                await setDeviceProperty(sName, String.Format("{0:X2}", cbPANCorrection.SelectedIndex));
            }
            catch(Exception ex)
            {
                logMsg("Set [" + sName + "]... FAILED\nError: [" + ex.Message + "]");
            }
        }

        /// <summary>
        /// Same pattern as PAN correction: the selected index goes as two hex digits, and -1 is
        /// refused.
        /// </summary>
        private async void btnSet_PANValidation_Click(object sender, RoutedEventArgs e)
        {
            string sName = ((Button)sender).Uid;
            if (cbPANValidation.SelectedIndex == -1)
            {
                msgBox("Please select a valid option for " + sName, MSG_BOX_TYPE.INFO);
                cbPANValidation.Focus();
                return;
            }
            try
            {
                await setDeviceProperty(sName, String.Format("{0:X2}", cbPANValidation.SelectedIndex));
            }
            catch(Exception ex)
            {
                logMsg("Set [" + sName + "]... FAILED\nError: [" + ex.Message + "]");
            }
        }
        /// <summary>
        /// The value read becomes the combo index, just as in the PAN correction getter.
        /// </summary>
        private void btnGet_PANValidation_Click(object sender, RoutedEventArgs e)
        {

            string sName = ((Button)sender).Uid;
            try
            {
                if (!String.IsNullOrEmpty(sName))
                {
                    string sRet = getDeviceProperty(sName);
                    if (!string.IsNullOrEmpty(sRet))
                    {
                        cbPANValidation.SelectedIndex = Convert.ToInt32(sRet);
                    }
                }

            }
            catch(Exception ex)
            {
                logMsg("Get [" + sName + "]... FAILED\nError: [" + ex.Message + "]");
            }
        }

        /// <summary>
        /// The property value is taken as the combo index, so "0" selects the first option.
        /// </summary>
        private void btnGet_ReducePower_Click(object sender, RoutedEventArgs e)
        {

            string sName = ((Button)sender).Uid;
            try
            {
                if (!String.IsNullOrEmpty(sName))
                {
                    string sRet = getDeviceProperty(sName);
                    if (!string.IsNullOrEmpty(sRet))
                    {
                        cbReducePower.SelectedIndex = Convert.ToInt32(sRet);
                    }
                }

            }
            catch(Exception ex)
            {
                logMsg("Get [" + sName + "]... FAILED\nError: [" + ex.Message + "]");
            }
        }

        /// <summary>
        /// The selected index is sent as two hex digits, with no selection refused first.
        /// </summary>
        private async void btnSet_ReducePower_Click(object sender, RoutedEventArgs e)
        {

            string sName = ((Button)sender).Uid;
            if (cbReducePower.SelectedIndex == -1)
            {
                msgBox("Please select a valid option for " + sName, MSG_BOX_TYPE.INFO);
                cbReducePower.Focus();
                return;
            }
            try
            {
                await setDeviceProperty(sName, String.Format("{0:X2}", cbReducePower.SelectedIndex));
            }
            catch (Exception ex)
            {
                logMsg("Set [" + sName + "]... FAILED\nError: [" + ex.Message + "]");
            }
        }
        /// <summary>
        /// Receives the scanned bar code data, shows it and ends the scan state in the UI by
        /// re-enabling both scan buttons and disabling Stop. Off the UI thread, it queues itself on
        /// the dispatcher.
        /// </summary>
        public void sendToScanBR_Data(string msg)
        {
            try
            {
                if (txtBarCodeData.Dispatcher.CheckAccess() == true) //UI
                {
                    // Replaces any earlier text, unlike the KSN and encryption type boxes, which
                    // append.
                    txtBarCodeData.Text = msg;
                    btnStopScanBarCode.IsEnabled = false;
                    btnScanBarCode.IsEnabled = true;
                    btnScanBarCodeEncrypted.IsEnabled = true;
                }
                else
                {
                    txtBarCodeData.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
                        new UIStringDispatcher(sendToScanBR_Data),
                        msg);
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Shows the bar code's text form, replacing earlier text, and scrolls to the end so long
        /// results show their tail.
        /// </summary>
        public void sendToScanBR_Text(string msg)
        {
            try
            {
                if (txtBarCodeText.Dispatcher.CheckAccess() == true) //UI
                {
                    txtBarCodeText.Text = msg;
                    txtBarCodeText.ScrollToEnd();
                }
                else
                {
                    txtBarCodeText.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
                        new UIStringDispatcher(sendToScanBR_Text),
                        msg);
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Appends rather than replaces. It relies on scanBarCode clearing the box before each
        /// scan.
        /// </summary>
        public void sendToScanBR_KSN(string msg)
        {
            try
            {
                if (txtBarCodeKSN.Dispatcher.CheckAccess() == true) //UI
                {
                    txtBarCodeKSN.AppendText(msg);
                }
                else
                {
                    txtBarCodeKSN.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
                        new UIStringDispatcher(sendToScanBR_KSN),
                        msg);
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Also appends, so repeated callbacks within one scan build up in the box until the next
        /// scan clears it.
        /// </summary>
        public void sendToScanBR_EncType(string msg)
        {
            try
            {
                if (txtBarCodeEncryptionType.Dispatcher.CheckAccess() == true) //UI
                {
                    txtBarCodeEncryptionType.AppendText(msg);
                }
                else
                {
                    txtBarCodeEncryptionType.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
                        new UIStringDispatcher(sendToScanBR_EncType),
                        msg);
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// The dialog has no filter, so any file can be chosen. showBitmap still sends it as a
        /// 1-bit BMP.
        /// </summary>
        private void btnShowBitmap_BrowseFile_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            Nullable<bool> result = dlg.ShowDialog();
            if(result == true)
            {
                txtShowBitmap_Filepath.Text = dlg.FileName;
            }
        }

        #region REQUEST_PIN
        #region RADIO_CHECKED_EVENTS
        /// <summary>
        /// Host mode takes the PAN from the text box, so the reader-mode group is disabled and all
        /// card interfaces are unchecked, and the host list of entry options is loaded.
        /// </summary>
        private void radioRequestPINMode_Host_Checked(object sender, RoutedEventArgs e)
        {
            txtPANData.IsEnabled = true;
            RequestPIN_ReaderMode.IsEnabled = false;
            chkRequestPIN_Contact.IsChecked = chkRequestPIN_Contactless.IsChecked = chkRequestPIN_MSR.IsChecked = false;
            cbPINEntryOptions.ItemsSource = PINEntry_Options_Host;
            cbPINEntryOptions.SelectedIndex = 0;
        }
        /// <summary>
        /// Card mode reads the PAN from a card, so the PAN box is cleared and disabled, all three
        /// interfaces are checked, and the card list of entry options is loaded.
        /// </summary>
        private void radioRequestPINMode_Card_Checked(object sender, RoutedEventArgs e)
        {
            txtPANData.IsEnabled = false;
            txtPANData.Text = "";
            RequestPIN_ReaderMode.IsEnabled = true;
            chkRequestPIN_Contact.IsChecked = chkRequestPIN_Contactless.IsChecked = chkRequestPIN_MSR.IsChecked = true ;
            cbPINEntryOptions.ItemsSource = PINEntry_Options_Card;
            cbPINEntryOptions.SelectedIndex = 0;
        }
        #endregion //RADIO_CHECKED_EVENTS

        /// <summary>
        /// Empties every PIN and PAN result box, both before a new request and from the Clear
        /// button.
        /// </summary>
        protected void cleanPINDataOutput()
        {
            txtPIN_Data.Text =
                txtPIN_Block.Text =
                txtPIN_BlockFormat.Text =
                txtPIN_KSN.Text =
                txtPIN_EncryptionType.Text =
                txtPAN_Data.Text =
                txtPAN_EncryptedData.Text =
                txtPAN_KSN.Text =
                txtPAN_EncryptionType.Text = "";
        }

        /// <summary>
        /// Collects the approval choice, entry option, block format and limits into a PINRequest.
        /// It then either sends it with a typed PAN in host mode or wraps it in a PAN request read
        /// from a card in card mode. Results arrive later through displayOutput_PIN and
        /// displayOutput_PAN.
        /// </summary>
        private void btnRequestPinWithCardData_Click(object sender, RoutedEventArgs e)
        {
            cleanPINDataOutput();
            IDevice device = getDevice("");

            // When none of the three approval radios is checked, mPIN_Approval keeps its previous
            // value.
            if(radioRequestPIN_Approval_Success.IsChecked == true)
            {
                mPIN_Approval = PIN_APPROVAL.Success;
            }
            else if(radioRequestPIN_Approval_Fail.IsChecked == true)
            {
                mPIN_Approval = PIN_APPROVAL.Fail;
            }
            else if(radioRequestPIN_Approval_Manual.IsChecked == true)
            {
                mPIN_Approval = PIN_APPROVAL.Manual;
            }                                              

            try
            {
                // The entry option is parsed from hex and only its first byte is used. The block
                // format is parsed as a decimal byte. A missing selection throws, and the catch
                // logs it.
                mPIN_EntryOption = MTParser.getByteArrayFromHexString(cbPINEntryOptions.SelectedValue.ToString())[0];
                mPIN_BlockFormat = byte.Parse(cbPINBlockFormat.SelectedValue.ToString());

                PINRequest pinReq = new PINRequest();
                pinReq.Timeout = mPIN_Timeout;
                pinReq.MaxLength = mPIN_MaxLen;
                pinReq.MinLength = mPIN_MinLen;
                pinReq.PINMode = mPIN_EntryOption;
                pinReq.Format = mPIN_BlockFormat;
                if (radioRequestPINMode_Host.IsChecked == true)
                {
                    // The typed PAN must be exactly 12 characters. Other lengths stop the request
                    // with an error.
                    if (string.IsNullOrEmpty(mPIN_PAN) || mPIN_PAN.Length != 12)
                    {
                        msgBox("Card Data (PAN).\nLength must be 12 digits.", MSG_BOX_TYPE.ERROR);
                        return;
                    }
                    pinReq.PAN = mPIN_PAN;
                    // Clearing mPANRequest marks this as a host-mode request, with no PAN to be
                    // read from a card.
                    mPANRequest = null;
                    // With no device the request is skipped silently. Only an explicit false
                    // return from the device is logged.
                    if (device != null && false == device.requestPIN(pinReq))
                    {
                        logMsg("\n\nREQUEST PIN NOT SUPPORTED");
                    }
                }
                else if (radioRequestPINMode_Card.IsChecked == true)
                {
                    // A disabled checkbox counts as unchecked, so only enabled, ticked interfaces
                    // go into the payment methods. The fourth argument to GetPaymentMethods is
                    // passed as false.
                    bool msr = chkRequestPIN_MSR.IsEnabled ? chkRequestPIN_MSR.IsChecked.Value : false;
                    bool contact = chkRequestPIN_Contact.IsEnabled ? chkRequestPIN_Contact.IsChecked.Value : false;
                    bool contactless = chkRequestPIN_Contactless.IsEnabled ? chkRequestPIN_Contactless.IsChecked.Value : false;
                    // The request is kept in mPANRequest, unlike in host mode, where the field is
                    // cleared.
                    mPANRequest = new PANRequest(mPIN_Timeout, TransactionBuilder.GetPaymentMethods(msr, contact, contactless, false));
                    // The PIN request rides along with the PAN request, so the device asks for the
                    // PIN after reading the card.
                    if (device != null && false == device.requestPAN(mPANRequest, pinReq))
                    {
                        logMsg("\n\nREQUEST PAN NOT SUPPORTED");
                    }
                }

            }
            catch (Exception ex)
            {
                logMsg("Request PIN failed: " + ex.Message);
            }
        }
        /// <summary>
        /// Parses a PIN response for the connected device type and shows the raw bytes, PIN block,
        /// format, KSN and encryption type. Dispatcher.Invoke runs this on the UI thread and blocks
        /// the caller until it finishes. Parse errors, or no open device, leave the boxes unchanged
        /// and are dropped.
        /// </summary>
        public void displayOutput_PIN(byte[] data)
        {
            Dispatcher.Invoke(() =>
            {
                try
                {

                    PINData pinData = PINDataBuilder.GetPINData(mDevice.getConnectionInfo().getDeviceType(), data);
                    // A null parse result leaves the earlier output in place.
                    if (pinData != null)
                    {
                        txtPIN_Data.Text = MTParser.getHexString(data);
                        txtPIN_Block.Text = MTParser.getHexString(pinData.PINBlock);
                        txtPIN_BlockFormat.Text = String.Format("{0}", pinData.Format);

                        txtPIN_KSN.Text = MTParser.getHexString(pinData.KSN);
                        txtPIN_EncryptionType.Text = String.Format("{0}", pinData.EncryptionType);
                    }
                }
                catch (Exception)
                {
                }
            });

        }
        /// <summary>
        /// Parses a PAN response for the connected device type and shows the raw bytes, encrypted
        /// data, KSN and encryption type on the UI thread. Any exception is dropped.
        /// </summary>
        public void displayOutput_PAN(byte[] data)
        {
            Dispatcher.Invoke(() =>
            {
                try
                {
                    PANData panData = PANDataBuilder.GetPANData(mDevice.getConnectionInfo().getDeviceType(), data);
                    if (panData != null)
                    {

                        txtPAN_Data.Text = MTParser.getHexString(data);
                        txtPAN_EncryptedData.Text = MTParser.getHexString(panData.Data);
                        txtPAN_KSN.Text = MTParser.getHexString(panData.KSN);
                        txtPAN_EncryptionType.Text = String.Format("{0}", panData.EncryptionType);
                    }
                }
                catch (Exception)
                {
                }
            });
        }
        private void btnClear_PINOutput_Click(object sender, RoutedEventArgs e)
        {
            cleanPINDataOutput();
        }

        private void cbPINEntryOptions_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {            
            object selectedOption = cbPINEntryOptions.SelectedItem;            
        }

        #endregion //REQUEST_PIN

        #region BROWSE_CERT
        /// <summary>
        /// The password is asked for only when a file was actually chosen. Cancelling the password
        /// dialog leaves the previous password in place.
        /// </summary>
        private void btnBrowseCertFile_Click(object sender, RoutedEventArgs e)
        {
            // Limited to PKCS#12 certificate files. The file's password is asked for next; it is
            // what getDevice needs for the secure connection.
            textboxCertFilepath.Text = utils.browseFile(BROWSE_FILE_FILTER.PKCS12);
            CertificateInfoWindow dialog = new CertificateInfoWindow { Owner = this };
            if (!string.IsNullOrEmpty(textboxCertFilepath.Text) && dialog.ShowDialog() == true)
                passwordBoxCert.Password = dialog.getCertPassword();

        }
        #endregion //BROWSE_CERT

        /// <summary>
        /// Reads the SSID as hex, converts it to ASCII and removes NUL characters, which would
        /// otherwise pad the shown name. An empty reply clears the text box.
        /// </summary>
        private void btnGetWifiSSID_Click(object sender, RoutedEventArgs e)
        {
            string sName = ((Button)sender).Uid;

            try
            {
                DynaFlexConfigItem configItem = getConfigItem(sName);
                if (configItem != null)
                {
                    string sValue = configItem.Get();

                    logMsg("Get [" + sName + "] return value: [" + sValue + "]... " + mOperationStatusValue[mOperationStatus]);
                    if (!String.IsNullOrEmpty(sValue))
                    {
                        sValue = utils.HexToASCIIString(sValue);
                        sValue = sValue.Replace("\0", string.Empty);
                    }
                    txtWifiSSID.Text = sValue;
                }
            }
            catch (Exception ex)
            {
                logMsg("Get [" + sName + "] Error: [" + ex.Message + "]");
            }
        }
        /// <summary>
        /// Trims the SSID, rejects empty or over-32-character names, and sends it as ASCII hex with
        /// 32 as the length argument. The result is logged from mOperationStatus after 300 ms,
        /// giving the device's answer time to arrive.
        /// </summary>
        private async void btnSetWifiSSID_Click(object sender, RoutedEventArgs e)
        {
            string sName = ((Button)sender).Uid;
            string sWifiSSID = WifiSSID;
            try
            {
                DynaFlexConfigItem configItem = getConfigItem(sName);
                // The empty check runs before Trim, so an SSID of only spaces passes here and is
                // sent as an empty string after trimming.
                if (String.IsNullOrEmpty(sWifiSSID))
                {
                    msgBox("Wifi SSID cannot be empty", MSG_BOX_TYPE.INFO);
                    return;
                }
                sWifiSSID = sWifiSSID.Trim();
                if (sWifiSSID.Length > 32)
                {
                    msgBox("Wifi SSID cannot exceed 32 characters.", MSG_BOX_TYPE.INFO);
                    return;
                }
                string sInput = utils.ASCIIStringToHex(sWifiSSID);
                configItem.Set(sInput, 32);
                await Task.Delay(300);
                logMsg("Set [" + sName + "] value: [" + sInput + "]... " + mOperationStatusValue[mOperationStatus]);
                
            }
            catch (Exception ex)
            {
                logMsg("Get [" + sName + "]... FAILED\nError: " + ex.Message);
            }
        }

        /// <summary>
        /// Maps the mode reply onto the security mode combo box: "00" selects the first option,
        /// "01" the second. Any other non-empty reply is logged but leaves the selection unchanged.
        /// </summary>
        private void btnGetWifi_Mode_Click(object sender, RoutedEventArgs e)
        {
            string sName = ((Button)sender).Uid;

            try
            {
                DynaFlexConfigItem configItem = getConfigItem(sName);
                if (configItem != null)
                {
                    string sValue = configItem.Get();

                    logMsg("Get [" + sName + "] return value: [" + sValue + "]... " + mOperationStatusValue[mOperationStatus]);
                    if (!String.IsNullOrEmpty(sValue))
                    {
                        if (sValue == "00")
                        {
                            cbWifi_SecurityMode.SelectedIndex = 0;
                        }
                        else if (sValue == "01")
                        {
                            cbWifi_SecurityMode.SelectedIndex = 1;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logMsg("Get [" + sName + "] Error: [" + ex.Message + "]");
            }
        }
    }
}
