/*
 * Reports firmware-update progress and reconnects the device afterwards. It also builds the
 * acquirer replies sent back for authorization requests and passes commands, files and signature
 * requests to the device's control and configuration objects. It shows device and EMV details,
 * builds help tooltips and reads or writes the reset-notification settings. updateFirmware
 * disables the UI and hands this window to the SDK as the update callback; progress then arrives
 * in setFWUpdateProgressBar, which enables the UI again on success or failure and, for
 * non-WebSocket connections, waits for the device to come back and reconnects it. The flags
 * mIsDeviceInserted, mIsConnected, mIsResetting, mOperationStatus and mGotSendFileStatus are
 * shared with handlers elsewhere: code here clears or sets them, then polls them on timed delays
 * until another handler changes them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using Microsoft.Win32;
using MTUSDKNET;
using Excel2TLVAPI.Common;
using System.Windows.Media.Imaging;
using System.Collections.Specialized;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Windows.Documents;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Ink;
using System.Text.RegularExpressions;

using System.Net.NetworkInformation;
using Xceed.Wpf.Toolkit;
using System.Web;
using System.Data;
using System.Windows.Input;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Xml.Serialization;
using static System.Collections.Specialized.BitVector32;
using System.Runtime.CompilerServices;

namespace DynaFlexUtility
{
    public partial class MainWindow : Window, IEventSubscriber, IConfigurationCallback, IFallbackAdapter
    {
        /// <summary>
        /// Called with a percentage and an SDK status; with the default NOT_SUPPORTED status it
        /// only moves the bar and labels. The async lambda runs on the UI thread through the
        /// Dispatcher, and Invoke returns once the lambda reaches its first await, so the delays
        /// and reconnect loops below go on running on the UI thread after the caller has returned.
        /// </summary>
        public void setFWUpdateProgressBar(int iValue, MTUSDKNET.StatusCode status = MTUSDKNET.StatusCode.NOT_SUPPORTED)
        {
            this.Dispatcher.Invoke(async() =>
            {
                // Every call moves the bar and sets the progress status text; the FAILURE,
                // EXCEPTION and SUCCESS branches below then overwrite that text.
                progressbarFWUpdate.Value = iValue;
                lblFWUpdateProgress.Content = $"{iValue}%";
                lblFWUpdateStatus.Content = "Updating Firmware...";

                // On FAILURE or EXCEPTION the controls are enabled again and the status is shown
                // in red for 1.5 s. The bar is then reset to 0 and both controls get the #d11241
                // brush.
                if (status == MTUSDKNET.StatusCode.FAILURE || status == MTUSDKNET.StatusCode.EXCEPTION)
                {
                    enableAllElements(true);

                    progressbarFWUpdate.Foreground = new SolidColorBrush(Colors.Red);
                    lblFWUpdateStatus.Foreground = new SolidColorBrush(Colors.DarkRed);
                    lblFWUpdateStatus.Content = $"{status}";

                    logMsg($"FW Update status: {status}");
                    await Task.Delay(1500);

                    progressbarFWUpdate.Value = 0;
                    lblFWUpdateStatus.Content = "";

                    progressbarFWUpdate.Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom("#d11241");
                    lblFWUpdateStatus.Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom("#d11241");
                }
                else if (status == MTUSDKNET.StatusCode.SUCCESS)
                {
                    // Firmware is updated successfully.
                    // DynaFlex device will shut down automatically to apply the new firmware.
                    // Sleep for 1500ms
                    string connAddress = getDevice().getConnectionInfo().getAddress();

                    // The connection address is read at the start of this branch, before any
                    // delay, and the WebSocket test below uses it.
                    enableAllElements(true);

                    progressbarFWUpdate.Value = 0;
                    lblFWUpdateProgress.Content = "";

                    lblFWUpdateStatus.Foreground = new SolidColorBrush(Colors.DarkGreen);
                    lblFWUpdateStatus.Content = $"{status}";

                    logMsg($"FW Update status: {status}");

                    // The SUCCESS status stays on screen for 1.5 s before the bar and labels are
                    // cleared.
                    await Task.Delay(1500);

                    // Set progress bar to 0
                    progressbarFWUpdate.Value = 0;
                    lblFWUpdateProgress.Content = "";
                    lblFWUpdateStatus.Content = "";

                    if (connAddress.Contains("ws://") || connAddress.Contains("wss://"))
                    {
                        msgBox($"Firmware has been updated successfully.\nPlease reconnect device after reboot.", MSG_BOX_TYPE.INFO);
                        return;
                    }
                    // Other connections wait 2 s more, then poll for the device to reappear.
                    await Task.Delay(2000);

                    // Reconnect new device after FW udpates
                    mIsDeviceInserted = false;
                    // Polls every 500 ms for at most 30 passes (about 15 s). It stops early only
                    // when mIsDeviceInserted has been set elsewhere and getLastConnectedDevice
                    // finds mLastConnectedDeviceName. If 30 passes go by without that, the connect
                    // attempts below still run.
                    int icount = 0;

                    do
                    {
                        icount++;
                        // The pass count is handed to waitingDots so the status text changes on
                        // each pass.
                        setFlashStatus("RECONNECTING DEVICE" + waitingDots(icount, ". . .") + "PLEASE WAIT", LabelColor.BLUE);
                        await Task.Delay(500);

                        if (mIsDeviceInserted)
                        {
                            if (getLastConnectedDevice(mLastConnectedDeviceName) != null)
                            {
                                break;
                            }
                        }
                    }
                    while (icount < 30);

                    // Cleared first so that a connection flag left over from before the update
                    // cannot end the loop at once. This loop calls connectDevice about once a
                    // second until mIsConnected is true, at most 30 times.
                    mIsConnected = false;
                    icount = 0;
                    do
                    {
                        await Task.Delay(500);
                        connectDevice(getDevice(), mIsResetting);
                        await Task.Delay(500);
                    } while (!mIsConnected && ++icount < 30);

                    // mIsResetting is passed to every reconnect attempt and is cleared once the
                    // attempts end.
                    mIsResetting = false;
                    // Logs DONE or FAILED according to whether any of the attempts set
                    // mIsConnected.
                    logMsg("Reconnecting Device..." + (mIsConnected ? "DONE" : "FAILED"));

                    setFlashStatus("", LabelColor.BLUE);
                    // After the reconnect the status text is cleared and the address list goes
                    // back to its first entry.
                    DeviceAddressCB.SelectedIndex = 0;
                }
            });
        }

        #region CALCULATE MAC RESPONSE
        /// <summary>
        /// Reports NOT_SUPPORTED for every MAC type and payload; no MAC is computed here.
        /// </summary>
        public IResult OnCalculateMAC(byte macType, byte[] data)
        {
            return new Result(StatusCode.NOT_SUPPORTED);
        }

        /// <summary>
        /// Treats the first two bytes as a big-endian length and returns that many bytes that
        /// follow them. For example, 00 03 AA BB CC gives AA BB CC. Null input, or input of two
        /// bytes or fewer, gives null.
        /// </summary>
        private byte[] getTLVPayload(byte[] data)
        {
            byte[] retVal = null;
            if (data != null)
            {
                if (data.Length > 2)
                {
                    int len = ((data[0] & 0xFF) << 8) + (data[1] & 0xFF);
                    retVal = new byte[len];
                    Array.Copy(data, 2, retVal, 0, len);
                }
            }
            return retVal;
        }

        /// <summary>
        /// Lays out an F9 block: an optional 2-byte length header, then F9 with a one-byte length,
        /// then DFDF54 (macKSN), DFDF55 (macEncryptionType) and DFDF25 (deviceSN). Each of those
        /// three is a tag, a one-byte length and its value, and a null array is written as length 0
        /// with no value. Then come the four fixed bytes and arc, zero padding up to a multiple of
        /// 8, and 4 further zero bytes.
        /// </summary>
        protected byte[] buildAcquirerResponse(byte[] macKSN, byte[] macEncryptionType, byte[] deviceSN, byte[] arc, bool useLengthHeader)
        {
 
            byte[] retVal = null;

            int macKSNLen = 0;
            int macEncryptionTypeLen = 0;
            int deviceSNLen = 0;

            if (macKSN != null)
                macKSNLen = macKSN.Length;
            if (macEncryptionType != null)
                macEncryptionTypeLen = macEncryptionType.Length;
            if (deviceSN != null)
                deviceSNLen = deviceSN.Length;

            byte[] first = new byte[] { 0xDF, 0xDF, 0x54, (byte)macKSNLen };
            byte[] second = new byte[] { 0xDF, 0xDF, 0x55, (byte)macEncryptionTypeLen };
            byte[] third = new byte[] { 0xDF, 0xDF, 0x25, (byte)deviceSNLen };
            byte[] final = new byte[] { 0xFA, 0x06, 0x70, 0x04 };

            // The 2 counts the F9 tag and its length byte. Example without header: KSN 10, type 1,
            // serial 8 and arc 4 bytes give 2+4+10+4+1+4+8+4+4 = 41.
            int dataLen = 2 + first.Length + macKSNLen + second.Length + macEncryptionTypeLen + third.Length + deviceSNLen + final.Length + arc.Length;
            if (useLengthHeader)
                dataLen = dataLen + 2;

            int padding = 0;
            // Continuing the example: 41 % 8 = 1, so padding is 7 and the padded length is 48. A
            // dataLen that is already a multiple of 8 gets no padding.
            if ((dataLen % 8) > 0)
            {
                padding = 8 - (dataLen % 8);
            }

            // The 4 extra bytes are never written, so they stay zero; the example's array is 52
            // bytes.
            int totalLen = dataLen + padding + 4;
            retVal = new byte[totalLen];
            int value = 0;

            if (useLengthHeader)
            {
                // The header holds totalLen minus the header's own 2 bytes, high byte first; a
                // 52-byte array carries 00 32.
                retVal[value++] = (byte)(((totalLen - 2) >> 8) & 0xFF);
                retVal[value++] = (byte)((totalLen - 2) & 0xFF);
            }

            retVal[value++] = 0xF9;
            // A single length byte. In the example without header it is 39, which is exactly the
            // bytes after it up to the end of arc.
            retVal[value++] = (byte)(dataLen - 2);

            Array.Copy(first, 0, retVal, value, first.Length);
            value += first.Length;

            if (macKSN != null)
            {
                Array.Copy(macKSN, 0, retVal, value, macKSN.Length);
                value += macKSN.Length;
            }


            Array.Copy(second, 0, retVal, value, second.Length);
            value += second.Length;

            if (macEncryptionType != null)
            {
                Array.Copy(macEncryptionType, 0, retVal, value, macEncryptionType.Length);
                value += macEncryptionType.Length;
            }

            Array.Copy(third, 0, retVal, value, third.Length);
            value += third.Length;

            if (deviceSN != null)
            {
                Array.Copy(deviceSN, 0, retVal, value, deviceSN.Length);
                value += deviceSN.Length;
            }

            Array.Copy(final, 0, retVal, value, final.Length);
            value += final.Length;

            // arc is copied last. The padding and the trailing 4 bytes after it remain zero.
            if (arc != null)
            {
                Array.Copy(arc, 0, retVal, value, arc.Length);
            }

            return retVal;
        }
        #endregion CALCULATE MAC RESPONSE
        #region ON DEVICE RESPONSE

        /// <summary>
        /// Skipped for QuickChip transactions. Otherwise the data is unwrapped from its 2-byte
        /// length prefix and parsed as TLV, and a reply built from the serial in DFDF25 and a fixed
        /// ARC is sent. If the parse gives null, nothing is sent.
        /// </summary>
        protected void processAuthorizationRequest(byte[] data)
        {
            if (!mTransaction.QuickChip)
            {
                byte[] inputTLVData = getTLVPayload(data);
                List<Dictionary<string, string>> parsedInputTLV = MTParser.parseTLV(inputTLVData);
                if (parsedInputTLV != null)
                {
                    byte[] deviceSN = MTParser.getTagByteArrayValue(parsedInputTLV, "DFDF25");
                    byte[] macKSN = MTParser.getTagByteArrayValue(parsedInputTLV, "DFDF54");
                    byte[] macType = MTParser.getTagByteArrayValue(parsedInputTLV, "DFDF55");
                    byte[] arc = { 0x8A, 0x02, 0x30, 0x30 }; //Static-for test only
                    byte[] response = buildNoMacAcquirerResponse(deviceSN, arc);

                    logMsg("[Sending Authorization]\n" + MTParser.getHexString(response));
                    mDevice.sendAuthorization(new BaseData(response));
                }
            }
        }

        /// <summary>
        /// Builds FF74 holding DFDF25 with the serial, followed by an FA container holding tag 70
        /// with the arc bytes. For arc 8A 02 30 30, tag 70 carries those four bytes as its value.
        /// getTLVByteArray then serializes the nested objects.
        /// </summary>
        protected byte[] buildNoMacAcquirerResponse(byte[] deviceSN, byte[] arc)
        {
 
            TLVObject sBlock = new TLVObject("FF74");
            sBlock.addTLVObject(new TLVObject("DFDF25", TLVParser.getHexString(deviceSN)));
            TLVObject tlvAcquirerResponse = new TLVObject("FA", "");
            TLVObject tlvARC = new TLVObject("70", TLVParser.getHexString(arc));
            tlvAcquirerResponse.addTLVObject(tlvARC);
            sBlock.addTLVObject(tlvAcquirerResponse);

            return sBlock.getTLVByteArray();
        }
        #endregion ON DEVICE RESPONSE

        #region SIGNATURE

        /// <summary>
        /// Does nothing when there is no device, and only logs when the device reports no signature
        /// capability. The canvas is cleared before the request so strokes from an earlier
        /// signature do not remain. A false return from requestSignature is logged.
        /// </summary>
        private void requestSignature()
        {
            IDevice device = getDevice();
            if (device != null)
            {
                if (device.getCapabilities().Signature)
                {
                    clearSignatureCanvas();
                    logMsg("Request Signature from Device");
                    if (!mDevice.requestSignature(30)) // timeout = 30 seconds
                    {
                        logMsg("Request Signature Failed");
                    }                    
                }
                else
                {
                    logMsg("Signature Capture Not Supported");
                }
            }
        }

        #endregion SIGNATURE

        #region UTIL

        /// <summary>
        /// Sends a command and waits for the reply, which is returned. A null device, a missing
        /// device control or a logged exception all give null. The command is logged only when
        /// simple log mode is off.
        /// </summary>
        IResult sendToDeviceSync(IDevice device, string command)
        {
            if (device == null)
            {
                return null;
            }
            IResult result = null;

            if (!mLogModeSimple)
            {
                logMsg("Sending (Sync): " + command);
            }

            try
            {
                IDeviceControl control = device.getDeviceControl();
                if (control != null)
                {
                    return control.sendSync(new BaseData(command));
                }
            }
            catch (Exception e)
            {
                logMsg("sendToDeviceSync::Ex:: " + e.Message);
            }
            return result;
        }

        /// <summary>
        /// Sends without waiting for a reply. Nothing happens when the device or its control is
        /// null.
        /// </summary>
        private void sendCommandToDevice(IDevice device, string command)
        {
            if (device == null)
            {
                return;
            }

            IDeviceControl control = device.getDeviceControl();
            if (control != null)
            {
                logMsg("Sending: " + command);
                // Cleared first, so no earlier command's reply is shown as this one's; the reply
                // itself is logged by OnEvent when it arrives.
                mCommandResponse = "";
                control.send(new BaseData(command));
                // Logs mCommandResponse as it stands when send returns.
                logMsg("Response: " + mCommandResponse);
            }
        }
        #endregion UTIL

        private void btnRequestSignature_Click(object sender, RoutedEventArgs e)
        {
            requestSignature();
        }

        private void btnClearSignature_Click(object sender, RoutedEventArgs e)
        {
            // Removes every child element drawn on the signature canvas.
            SignatureCanvas.Children.Clear();
        }
        /// <summary>
        /// Null when no device is connected; callers treat that as nothing to do.
        /// </summary>
        protected IDeviceConfiguration getDeviceConfiguration()
        {
            IDeviceConfiguration cfg = null;
            IDevice device = getDevice();
            if (device != null)
            {
                cfg = device.getDeviceConfiguration();
            }
            return cfg;
        }

        /// <summary>
        /// Get File from the Device
        /// </summary>
        /// <param name="fileID"></param>
        protected void getFile(string fileID)
        {
            // The user picks a save path, suggested as FILE_<id>.bin. The path is kept in
            // mGetFileName, not passed to getFile. A cancelled or empty choice sends nothing.
            // mFileTransferMode is set before the request so the response handler knows which
            // transfer is running. Exceptions are logged and not rethrown.
            try
            {
                IDeviceConfiguration cfg = getDeviceConfiguration();
                if (cfg == null)
                {
                    return;
                }
                mGetFileName = utils.browseSaveFile("FILE_" + fileID + ".bin");
                if (!string.IsNullOrEmpty(mGetFileName))
                {
                    logMsg("File ID: " + fileID);
                    logMsg("Get File: " + mGetFileName);
                    byte[] idata = MTParser.getByteArrayFromHexString(fileID);
                    mFileTransferMode = FileTransferMode.GET_FILE;
                    cfg.getFile(idata, this); // Callback to: onGetFileResponse
                }
            }
            catch (Exception ex)
            {
                logMsg("Get File failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Send File to the Device - OID.FILE
        /// </summary>
        /// <param name="fileID"></param>
        protected async Task<bool> sendFile(string fileID, bool secure,byte[] data)
        {
            // The fileID hex string is turned into ID bytes. A secure send returns as soon as the
            // transfer starts. A plain send clears mGotSendFileStatus and mOperationStatus, then
            // polls every 200 ms until mGotSendFileStatus becomes true before logging
            // mSendFileStatus.
            try
            {
                IDeviceConfiguration config = getDeviceConfiguration();
                if (config == null)
                {
                    return false;
                }
                if (data != null)
                {
                    logMsg("File ID: " + fileID);
                    byte[] idata = MTParser.getByteArrayFromHexString(fileID);
                    if (secure)
                    {
                        mFileTransferMode = FileTransferMode.SEND_SECURE_FILE;
                        config.sendSecureFile(idata, data, this); // Callback to: onSendFileResponse
                    }
                    else
                    {
                        mFileTransferMode = FileTransferMode.SEND_FILE;
                        mGotSendFileStatus = false;
                        mOperationStatus = false;

                        config.sendFile(idata, data, this); // Callback to: onSendFileResponse
                        while (!mGotSendFileStatus)
                        {
                            await Task.Delay(200);
                        }
                        
                        logMsg(string.Format("Send FileID: {0}; Status: {1}", fileID, mSendFileStatus));
                    }
                }
            }
            catch (Exception ex)
            {
                logMsg("Send File failed: " + ex.Message);
                return false;
            }
            // Returns false when there is no device configuration, no data, or an exception that
            // was logged.
            return data != null;
        }

        private void btnDeviceInfo_Click(object sender, RoutedEventArgs e)
        {
            // Shows details for the current device; a null device is ignored inside
            // showDeviceInfo.
            showDeviceInfo(getDevice());
        }

        /// <summary>
        /// Get Basic Device Info.
        /// </summary>
        /// <param name="device"></param>
        protected void getBasicInfo(IDevice device)
        {
            // Runs its checks on the UI thread through Dispatcher.Invoke.
            this.Dispatcher.Invoke(() => 
            {
                if (device.getDeviceInfo() != null)
                {
                    if (device.getConnectionState() == MTUSDKNET.ConnectionState.CONNECT_CONFIGURED)
                    {
                        IDeviceConfiguration cfg = device.getDeviceConfiguration();
                    }
                }
            });
        }

        /// <summary>
        /// Builds the text one line at a time and pauses between device queries. The first pause is
        /// 500 ms; for non-WebSocket connections the later pauses drop to 50 ms. A configured,
        /// non-WebSocket device therefore waits 500 + 9 × 50 = 950 ms in all, and a WebSocket one
        /// 10 × 500 = 5000 ms. The text is logged only when device info is present.
        /// </summary>
        private async void showDeviceInfo(IDevice device)
        {
            int delay = 500;

            if (device == null)
            {
                return;
            }
            string sInfo = "";

            ConnectionInfo connInfo = device.getConnectionInfo();
            DeviceInfo devInfo = device.getDeviceInfo();
            if (connInfo != null)
            {
                sInfo += string.Format("Device Type: {0}\n", connInfo.getDeviceType());
                await Task.Delay(delay);

                ConnectionType connectionType = connInfo.getConnectionType();
                // WebSocket connections keep the 500 ms pause and log a progress line, because
                // their info is gathered slowly.
                if (connectionType != ConnectionType.WEBSOCKET)
                    delay = 50;
                else
                    logMsg("Retrieving device information...");

                sInfo += string.Format("Connection Type: {0}\n", connInfo.getConnectionType());
                await Task.Delay(delay);
            }

            if (devInfo != null)
            {
                sInfo += "Name: " + devInfo.getName() + "\n";
                await Task.Delay(delay);
                sInfo += "Model: " + devInfo.getModel() + "\n";
                await Task.Delay(delay);

                // Serial, firmware, capability, boot and hash fields are read only when the
                // connection state is CONNECT_CONFIGURED and a configuration object exists.
                if (device.getConnectionState() == MTUSDKNET.ConnectionState.CONNECT_CONFIGURED)
                {
                    //Get and display Firmware Info
                    IDeviceConfiguration cfg = device.getDeviceConfiguration();

                    if (cfg != null)
                    {
                        sInfo += "Serial: " + cfg.getDeviceInfo(InfoType.SERIAL) + "\n";
                        await Task.Delay(delay);
                        sInfo += "Firmware: " + cfg.getDeviceInfo(InfoType.FW_VERSION) + "\n";
                        await Task.Delay(delay);
                        sInfo += "Capabilities: " + cfg.getDeviceInfo(InfoType.CAPABILITIES) + "\n";
                        await Task.Delay(delay);
                        sInfo += "BOOT-1: " + cfg.getDeviceInfo(InfoType.BOOT1) + "\n";
                        await Task.Delay(delay);
                        sInfo += "BOOT-0: " + cfg.getDeviceInfo(InfoType.BOOT0) + "\n";
                        await Task.Delay(delay);
                        sInfo += "Firmware Hash: " + cfg.getDeviceInfo(InfoType.FIRMWARE_HASH) + "\n";
                        await Task.Delay(delay);
                    }
                }
                logMsg(sInfo);
            }
        }

        private void btnGetEMVInfo_Click(object sender, RoutedEventArgs e)
        {
            // The combo text is the key into mDeviceInfoDict_EMV. Text that is not a key throws
            // KeyNotFoundException, which is caught and logged.
            string emvInfoType = cbEMVInfo.Text;
            string value = "";
            if (string.IsNullOrEmpty(emvInfoType))
            {
                msgBox("Please select a valid EMV Info Type", MSG_BOX_TYPE.WARNING);
            }
            else
            {
                try
                {
                    value = getEMVInfo(getDevice(), mDeviceInfoDict_EMV[emvInfoType]);
                    logMsg($"{emvInfoType}: " + value);
                }
                catch (Exception ex)
                {
                    logMsg($"Error: " + ex.Message);
                }                
            }
        }
        #region MAKE HELP PANEL
        
        /// <summary>
        /// Runs when a tooltip opens. It replaces the control's tooltip with one built from
        /// Global.HelpInfo, keyed by the control's Name. Only buttons, images, text boxes, check
        /// boxes and stack panels are handled. A missing key throws, the exception is swallowed,
        /// and the tooltip stays as it was.
        /// </summary>
        private void btnHelp_Click(object sender, ToolTipEventArgs e)
        {
            /* TooltipOpened event handler*/

            try
            {
                if (sender == null)
                {
                    return;
                }
                else if (sender is Button)
                {
                    Button btn = (Button)sender;
                    btn.ToolTip = createTooltip(Global.HelpInfo[btn.Name]);
                }
                else if (sender is System.Windows.Controls.Image)
                {
                    System.Windows.Controls.Image img = (System.Windows.Controls.Image)sender;
                    img.ToolTip = createTooltip(Global.HelpInfo[img.Name]);
                }
                else if (sender is TextBox)
                {
                    TextBox txtBox = (TextBox)sender;
                    txtBox.ToolTip = createTooltip(Global.HelpInfo[txtBox.Name]);
                }
                else if (sender is CheckBox)
                {
                    CheckBox chkBox = (CheckBox)sender;
                    chkBox.ToolTip = createTooltip(Global.HelpInfo[chkBox.Name]);
                }
                else if (sender is StackPanel)
                {
                    StackPanel sPanel = (StackPanel)sender;
                    sPanel.ToolTip = createTooltip(Global.HelpInfo[sPanel.Name]);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Texts shorter than 48 characters get a 200-wide block and longer ones a 300-wide block.
        /// For example, 47 characters give 200 and 48 give 300.
        /// </summary>
        private int getMaxWidth(string sText)
        {
            if (sText.Length < 48)
            {
                return 200;
            }
            else
            {
                return 300;
            }
        }
        /// <summary>
        /// Places a 12×12 help icon from the relative Assets path to the left of the wrapped text,
        /// with both aligned to the top. The tooltip opens to the left of its target, 25 units
        /// lower, with a drop shadow.
        /// </summary>
        private System.Windows.Controls.ToolTip createTooltip(string sTooltipText)
        {
            StackPanel sp = new StackPanel();
            sp.Orientation = Orientation.Horizontal;

            System.Windows.Controls.Image img = new System.Windows.Controls.Image();
            img.Source = new BitmapImage(new Uri("Assets\\help.PNG", UriKind.Relative));
            img.Height = 12;
            img.Width = 12;
            img.VerticalAlignment = System.Windows.VerticalAlignment.Top;
            sp.Children.Add(img);

            System.Windows.Controls.TextBlock tbInfo = new System.Windows.Controls.TextBlock();
            tbInfo.Width = getMaxWidth(sTooltipText);
            tbInfo.TextWrapping = System.Windows.TextWrapping.Wrap;
            tbInfo.FontSize = 12;
            tbInfo.Text = sTooltipText;
            tbInfo.VerticalAlignment = System.Windows.VerticalAlignment.Top;
            tbInfo.Padding = new Thickness(3, 0, 0, 0);
            
            sp.Children.Add(tbInfo);
            
            System.Windows.Controls.ToolTip ttip = new System.Windows.Controls.ToolTip();
            ttip.BorderBrush = new SolidColorBrush(System.Windows.Media.Colors.DarkGray);
            ttip.Placement = System.Windows.Controls.Primitives.PlacementMode.Left;
            ttip.PlacementRectangle = new System.Windows.Rect(10, 0, 0, 0);
            ttip.HorizontalOffset = 0;
            ttip.VerticalOffset = 25;
            ttip.HasDropShadow = true;

            ttip.Content = sp;
            return ttip;
        }

        #endregion MAKE HELP PANEL

        private void btnDisplayMessage_Click(object sender, RoutedEventArgs e)
        {
            string sMessageID = "";
            int iDisplayMessageTimeout = 0;
            // With no message selected, an error is shown and nothing is sent.
            if (cbMessageId.SelectedItem == null)
            {
                msgBox("Please select a valid MessageID.", MSG_BOX_TYPE.ERROR);
                return;
            }
            sMessageID = cbMessageId.SelectedValue.ToString();

            if (!string.IsNullOrEmpty(txtDisplayMessageTimeout.Text))
            {
                // Empty text means a timeout of 0. Text that is not a number of 0-255 is refused.
                if (!byte.TryParse(txtDisplayMessageTimeout.Text, out byte timeout))
                {
                    msgBox("Please enter a valid timeout (0-255).", MSG_BOX_TYPE.ERROR);
                    txtDisplayMessageTimeout.Focus();
                    return;
                }
                iDisplayMessageTimeout = timeout;
            }
            // Sends the selected message ID with the parsed timeout, or 0 when the box is empty.
            displayMessage(sMessageID, iDisplayMessageTimeout);
        }

        private int getFirmwareType()
        {
            int iNewFW = cbFirmwareType.SelectedIndex;
            // Combo index 0 selects main firmware (type 1) and index 1 app firmware (type 2). No
            // selection (-1), or any other index, gives -1 and stops the update.
            if (iNewFW == 0) iNewFW = 1;
            else if (iNewFW == 1) iNewFW = 2;
            else
            {
                msgBox("Please select Firmware Type.", MSG_BOX_TYPE.INFO);
                return -1;
            }

            return iNewFW;
        }

        #region FW UDPATES

        /// <summary>
        /// Type 1 runs the main firmware update; any other value runs the pin pad update. When the
        /// device is flagged as inserted, both flags are cleared and connectDevice is called every
        /// 1 s for as long as mIsConnected stays false. The controls are disabled before the SDK
        /// call and are enabled again in setFWUpdateProgressBar.
        /// </summary>
        protected async void updateFirmware(int iFWType = 1)
        {
            if (iFWType == 1)
            {
                logMsg($"Updating Firmware...");
            }
            else
            {
                logMsg($"Updating App Firmware...");
            }

            if (mIsDeviceInserted)
            {
                mIsDeviceInserted = false;
                mIsConnected = false;


                do
                {
                    connectDevice(getDevice(), false);
                    await Task.Delay(1000);
                }
                while (!mIsConnected);
            }

            // The device is fetched after the reconnect loop, so a reconnected device is used.
            IDevice device = getDevice();
            if (device == null)
            {
                logMsg($"Device is null. Please try again.\n");
                return;
            }

            enableAllElements(false);
            progressbarFWUpdate.Value = 0;
            if (iFWType == 1)
            {
                device.updateFirmware(this);
            }
            else
            {
                device.updatePinPadFirmware(this);
            }
        }

        /// <summary>
        /// Sets all these controls to one state. Firmware updates turn them off, and
        /// setFWUpdateProgressBar turns them back on for SUCCESS, FAILURE or EXCEPTION.
        /// </summary>
        protected void enableAllElements(bool isEnabled)
        {
            btnGetFirmwareInfo.IsEnabled = isEnabled;
            btnGetKeyInfo.IsEnabled = isEnabled;
            btnGetEMVInfo.IsEnabled = isEnabled;
            btnSendCommand.IsEnabled = isEnabled;
            btnSendCommandExtended.IsEnabled = isEnabled;
            tabEMVSetting.IsEnabled = isEnabled;
            tabSystemSetting.IsEnabled = isEnabled;
            tabTransactionSetting.IsEnabled = isEnabled;
            tabUserInterfaceSetting.IsEnabled = isEnabled;
            btnGetFile.IsEnabled = isEnabled;
            btnSendFile.IsEnabled = isEnabled;
            btnRequestSignature.IsEnabled = isEnabled;
            gridTransactionOptions.IsEnabled = isEnabled;
            btnCloseDevice.IsEnabled = isEnabled;                    
            btnResetDevice.IsEnabled = isEnabled;
            btnDeviceInfo.IsEnabled = isEnabled;
            btnRefreshConnection.IsEnabled = isEnabled;
        }
        #endregion FW UDPATES

        #region DEVICE OIDS

        private void cbOIDList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cbOIDList.SelectedItem != null)
            {
                // Each list entry is a name-to-OID-hex pair. An entry with an empty OID only sets
                // the combo text and leaves the other fields unchanged.
                KeyValuePair<string, string> item = (KeyValuePair<string, string>)cbOIDList.SelectedItem;
               
                if(string.IsNullOrEmpty(item.Value))
                {
                    cbOIDList.Text = "123";
                    return;
                }
                txtOIDResult.Text = "";
                txtOID.Text = item.Value;
                // The config type is the first two hex characters of the OID; for example,
                // "010A03" gives "01".
                txtConfigType.Text = item.Value.Substring(0, 2);
            }
        }

        private void btnGetOIDByteString_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(txtOID.Text))
            {
                return;
            }
            string sTemp = "";
            byte[] item = utils.HexStringToByteArray(txtOID.Text);
            // The first byte is skipped. Each following byte is written in hex with an E prefix
            // and a trailing dot, and the last byte gets a C prefix instead. So "010A03" gives
            // "EA.C3", and a one-byte OID gives an empty string.
            for (int i = 1; i < item.Length; i++)
            {
                if (i == item.Length - 1)
                    sTemp += String.Format("C{0:X}", item[i]);
                else
                    sTemp += String.Format("E{0:X}.", item[i]);
            }

            // Input data selects the Set radio button; no input selects Get.
            if (!string.IsNullOrEmpty(txtInputData.Text))
            {
                radioSetProp.IsChecked = true;
                radioGetProp.IsChecked = false;
            }
            else
            {
                radioGetProp.IsChecked = true;
                radioSetProp.IsChecked = false;
            }

            // The built tag string is selected in full so it can be copied at once.
            var reading = TLV.buildTagString(sTemp, txtInputData.Text);
            txtOIDResult.Text = reading.ToString() ?? "";
            txtOIDResult.Focus();
            txtOIDResult.Select(0, txtOIDResult.Text.Length);
        }

        private void cbPropType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cbPropType.SelectedItem != null)
            {
                // The selected property type supplies a name-to-OID dictionary. Names are
                // displayed and the OID string is the selected value.
                cbOIDList.ItemsSource = (Dictionary<string, string>)cbPropType.SelectedValue;
                cbOIDList.SelectedValuePath = "Value";
                cbOIDList.DisplayMemberPath = "Key";
            }
        }

        private void btnGet_ResetOccurredControl_Click(object sender, RoutedEventArgs e)
        {
            // The button's Uid is both the setting name and the key into
            // Global.OID_DeviceSettings.
            string sName = ((System.Windows.Controls.Button)sender).Uid;
            try
            {
                DynaFlexConfigItem configItem = new DynaFlexConfigItem(getDevice(), sName, Global.OID_DeviceSettings[sName], this);
                byte[] bytes = utils.HexStringToByteArray(configItem.Get());
                // mOperationStatusValue is indexed by the bool mOperationStatus to give the status
                // text.
                logMsg($"Get [{sName}] return value: [{bytes[0]}]... {mOperationStatusValue[mOperationStatus]}");

                txtResetOccurredControl.IsEnabled = false;

                // Byte 0 selects the first option, 255 the third, and any other value the second
                // with that value shown editable. For example, 3 selects index 1 with text "3".
                switch (bytes[0])
                {
                    case 0:
                        cbResetOccurredNotificationControl.SelectedIndex = 0;
                        break;
                    case 255:
                        cbResetOccurredNotificationControl.SelectedIndex = 2;
                        break;
                    default:
                        // The index is changed before the text is written, so the value read
                        // replaces the default of 3 that the selection handler puts in.
                        cbResetOccurredNotificationControl.SelectedIndex = 1;
                        txtResetOccurredControl.Text = $"{bytes[0]}";
                        txtResetOccurredControl.IsEnabled = true;
                        txtResetOccurredControl.Focus();
                        txtResetOccurredControl.SelectAll();
                        break;
                }
            }
            catch (Exception ex)
            {
                logMsg($"Get [{sName}] Error: {ex.Message}");
            }
        }

        private void cbResetOccurredNotificationControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            string sValue = "";
            // Index 0 or 2 clears and locks the frequency box. Any other index, including no
            // selection, unlocks it with the default 3.
            switch (cbResetOccurredNotificationControl.SelectedIndex)
            {
                case 0:
                    txtResetOccurredControl.IsEnabled = false;
                    break;
                case 2:
                    sValue = "";
                    txtResetOccurredControl.IsEnabled = false;
                    break;
                default:
                    txtResetOccurredControl.IsEnabled = true;
                    sValue = "3"; //Default Value
                    break;
            }
            txtResetOccurredControl.Text = sValue;
        }

        /// <summary>
        /// The first option writes 0, the third writes 255, and the second writes the typed
        /// frequency.
        /// </summary>
        private async void btnSet_ResetOccurredControl_Click(object sender, RoutedEventArgs e)
        {
            string sName = ((System.Windows.Controls.Button)sender).Uid;
            string sInput = "";
            int iValue = 0;
            try
            {
                switch (cbResetOccurredNotificationControl.SelectedIndex)
                {
                    case 0:
                        iValue = 0;
                        break;
                    case 2:
                        iValue = 255;
                        break;
                    default:
                        sInput = txtResetOccurredControl.Text;
                        if (string.IsNullOrEmpty(sInput))
                        {
                            msgBox("Please enter a value for Frequency in range (1..254)", MSG_BOX_TYPE.INFO);
                            txtResetOccurredControl.Focus();
                            return;
                        }
                        // Text that is not a number makes Int16.Parse throw, which is caught and
                        // logged below; the same happens for a number outside Int16's range.
                        iValue = Int16.Parse(sInput);
                        break;
                }

                // Only a typed frequency is checked; the first and third options send 00 and FF.
                if (!string.IsNullOrEmpty(sInput) && (iValue < 1 || iValue > 254))
                {
                    // For example, a typed 300 or 0 shows this error and nothing is sent.
                    msgBox($"Value [{iValue}] is out of range (1..254).", MSG_BOX_TYPE.ERROR);
                    txtResetOccurredControl.Focus();
                    txtResetOccurredControl.SelectAll();
                    return;
                }

                // Only byte 0 is used. On a little-endian machine that is the low byte, so 255 is
                // sent as "FF" and 3 as "03".
                byte[] iByteVal = BitConverter.GetBytes(iValue);
                DynaFlexConfigItem configItem = new DynaFlexConfigItem(getDevice(), sName, Global.OID_DeviceSettings[sName], this);
                sInput = String.Format("{0:X2}", iByteVal[0]);
                // Cleared before Set and read again 500 ms later. If no handler has set it by
                // then, the write counts as failed and no restart is offered.
                mOperationStatus = false;
                configItem.Set(sInput);

                await Task.Delay(500);
                logMsg($"Set {sName} value: [{sInput}]... {mOperationStatusValue[mOperationStatus]}");

                if (!mOperationStatus)
                {
                    return;
                }

                // Success offers a device reset; choosing Cancel leaves the device running on its
                // old setting.
                if (msgBox($"Successfully Set { sName}.\n\nDevice now needs to Restart.\nDo you want to restart Device now?", MSG_BOX_TYPE.OKCANCEL) == MessageBoxResult.Cancel)
                {
                    return;
                }
                deviceReset();
            }
            catch (Exception ex)
            {
                logMsg($"Set {sName} Error: {ex.Message}");
            }
        }

        private void btnGet_ResetOccurredNotificationAck_Click(object sender, RoutedEventArgs e)
        {
            string sName = ((System.Windows.Controls.Button)sender).Uid;
            try
            {
                DynaFlexConfigItem configItem = new DynaFlexConfigItem(getDevice(), sName, Global.OID_DeviceSettings[sName], this);
                byte[] bytes = utils.HexStringToByteArray(configItem.Get());
                logMsg($"Get [{sName}] return value: [{bytes[0]}]... {mOperationStatusValue[mOperationStatus]}");

                // The byte read is used directly as the option index; for example, 1 selects the
                // second option.
                cbResetOccurredNotificationAck.SelectedIndex = bytes[0];
            }
            catch (Exception ex)
            {
                logMsg($"Get [{sName}] Error: {ex.Message}");
            }
        }


        private async void btnSet_ResetOccurredNotificationAck_Click(object sender, RoutedEventArgs e)
        {
            string sName = ((System.Windows.Controls.Button)sender).Uid;
            try
            {
                if (cbResetOccurredNotificationAck.SelectedIndex == -1)
                {
                    msgBox($"Please select valid {sName} option.", MSG_BOX_TYPE.INFO);
                    return;
                }

                // The selected index is sent as one hex byte; index 1 gives "01".
                byte bInput = (byte)cbResetOccurredNotificationAck.SelectedIndex;
                DynaFlexConfigItem configItem = new DynaFlexConfigItem(getDevice(), sName, Global.OID_DeviceSettings[sName], this);
                configItem.Set(String.Format("{0:X2}", bInput));
               
                await Task.Delay(500);
                // mOperationStatus is read 500 ms after Set; when it is false, the restart prompt
                // is skipped.
                logMsg($"Set [{sName}] value: [{bInput:X2}]... {mOperationStatusValue[mOperationStatus]}");

                if (!mOperationStatus)
                {
                    return;
                }
                if (msgBox($"Successfully Set { sName}.\n\nDevice now needs to Restart.\nDo you want to restart Device now?", MSG_BOX_TYPE.OKCANCEL) == MessageBoxResult.Cancel)
                {
                    return;
                }
                deviceReset();
            }
            catch (Exception ex)
            {
                logMsg($"Set [{sName}].. FAILED\nError: {ex.Message}");
            }
        }

        private void btnGet_PreResetOccurredNotification_Click(object sender, RoutedEventArgs e)
        {
            string sName = ((System.Windows.Controls.Button)sender).Uid;
            try
            {
                DynaFlexConfigItem configItem = new DynaFlexConfigItem(getDevice(), sName, Global.OID_DeviceSettings[sName], this);
                string sOutput = configItem.Get();
                // An empty reply is treated as "00", meaning the first option.
                if(string.IsNullOrEmpty(sOutput))
                {
                    sOutput = "00";
                }
                byte[] bytes = utils.HexStringToByteArray(sOutput);
                logMsg($"Get [{sName}] return value: [{bytes[0]}]... {mOperationStatusValue[mOperationStatus]}");
                
                txtPreResetOccurredNotification.IsEnabled = true;
                // Zero selects the first option and locks the text box. Any other value selects
                // the second option and shows the value; "0A", for example, shows 10.
                if (bytes[0] == 0)
                {
                    cbPreResetOccurredNotification.SelectedIndex = bytes[0];
                    txtPreResetOccurredNotification.IsEnabled = false;
                }
                else
                {
                    cbPreResetOccurredNotification.SelectedIndex = 1;
                    txtPreResetOccurredNotification.Text = $"{bytes[0]}";
                }
            }
            catch (Exception ex)
            {
                logMsg($"Get [{sName}] Error: {ex.Message}");
            }
        }
    }
}
        #endregion DEVICE OIDS
