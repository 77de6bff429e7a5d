/*
 * Handles the device-settings part of the main window. Each Get button reads one named setting
 * from the connected device and shows it in a control. Each Set button checks its control's input,
 * encodes it as hex and writes it back. Setting names come mostly from the clicked button's Uid
 * and are turned into config items through getConfigItem or the Global.OID_DeviceSettings table.
 * Writes learn their outcome from fields shared with the device callbacks: some handlers clear
 * mOperationStatus, set and pause for a fixed time, while setDeviceProperty clears
 * mGotSendFileStatus and mOnResultStatus and then polls for the answer. The rest of the file keeps
 * reader and wallet checkboxes and their help images in step, sends raw extended commands, and
 * sends or reads one property by a typed OID and config type.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using MTUSDKNET;
using Excel2TLVAPI.Common;
using Newtonsoft.Json.Linq;
using System.Security.Cryptography.X509Certificates;
using Image = System.Windows.Controls.Image;

namespace DynaFlexUtility
{
    public partial class MainWindow : Window, IEventSubscriber, IConfigurationCallback, IFallbackAdapter
    {
        #region DEVICE SETTINGS

        #region Pre Reset Occurred Notification
        /// <summary>
        /// Writes the pre-reset notification time. Combo index 0 sends "00" to turn it off. Any
        /// other index sends the minutes from the text box as one byte in two hex digits, so 60
        /// becomes "3C". A successful set is followed by an offer to restart the device.
        /// </summary>
        private async void btnSet_PreResetOccurredNotification_Click(object sender, RoutedEventArgs e)
        {
            string sName = ((System.Windows.Controls.Button)sender).Uid;
            // Stays 0 when the option is disabled, so the log then shows value [0].
            int iVal = 0;
            try
            {
                if (cbPreResetOccurredNotification.SelectedIndex == -1)
                {
                    msgBox("Please select valid " + sName + " option.", MSG_BOX_TYPE.INFO, "DynaFlex Utility");
                    return;
                }
                string sInput = "";

                if (cbPreResetOccurredNotification.SelectedIndex == 0) //disable
                {
                    sInput = "00";
                }
                else
                {
                    if (string.IsNullOrEmpty(txtPreResetOccurredNotification.Text))
                    {
                        msgBox("Please enter valid " + sName + " time value(minutes).", MSG_BOX_TYPE.INFO, "DynaFlex Utility");
                        txtPreResetOccurredNotification.Focus();
                        return;
                    }
                    // Int16.Parse throws on text that is not a whole number or lies outside the
                    // Int16 range; the catch logs it as a failed set.
                    iVal = Int16.Parse(txtPreResetOccurredNotification.Text);
                    if (iVal < 1 || iVal > 255)
                    {
                        msgBox(string.Format("Value [{0}] is out of range (1...255).", iVal), MSG_BOX_TYPE.ERROR, "DynaFlex Utility");
                        txtPreResetOccurredNotification.Focus();
                        txtPreResetOccurredNotification.SelectAll();
                        return;
                    }
                    sInput = String.Format("{0:X2}", iVal);
                }


                // Built directly from the OID table rather than through getConfigItem; sName must
                // be a key of Global.OID_DeviceSettings or the lookup throws and the catch logs
                // it.
                DynaFlexConfigItem configItem = new DynaFlexConfigItem(getDevice(""), sName, Global.OID_DeviceSettings[sName], this);
                // Cleared first, so that only this set's answer counts as success.
                mOperationStatus = false;
                configItem.Set(sInput);
                // Fixed 500 ms pause for the answer; if mOperationStatus is still false
                // afterwards, the handler logs the failure and returns without offering a restart.
                await Task.Delay(500);
                logMsg(string.Format("Set [{0}] value: [{1}]... {2}", sName, iVal, mOperationStatusValue[mOperationStatus]));

                if (!mOperationStatus)
                    return;

                MessageBoxResult msgresult = msgBox($"Successfully Set {sName}.\n\n" + "Device now needs to Restart.\nDo you want to restart Device now?", MSG_BOX_TYPE.OKCANCEL, "DynaFlex Utility");
                if (msgresult == MessageBoxResult.Cancel)
                    return;
                deviceReset();
            }
            catch (Exception ex)
            {
                logMsg("Set [" + sName + "]... FAILED\nError: " + ex.Message);
            }
        }

        /// <summary>
        /// The minutes can only be typed while an enabled option (index above 0) is chosen.
        /// Choosing disable empties and locks the box, so no stale number sits beside the disabled
        /// option.
        /// </summary>
        private void cbPreResetOccurredNotification_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cbPreResetOccurredNotification.SelectedIndex > 0) //Enable
            {
                txtPreResetOccurredNotification.IsEnabled = true;
                txtPreResetOccurredNotification.Focus();
            }
            else
            {
                txtPreResetOccurredNotification.Text = "";
                txtPreResetOccurredNotification.IsEnabled = false;
            }
        }

        #endregion

        #region MSR User Event Notification timeout
        /// <summary>
        /// Shows the timeout as a decimal number of seconds taken from the first byte of the
        /// returned hex, for example "1E" shows 30.
        /// </summary>
        private void btnGet_MSRUserTimeout_Click(object sender, RoutedEventArgs e)
        {
            string sName = ((System.Windows.Controls.Button)sender).Uid;

            try
            {
                DynaFlexConfigItem configItem = getConfigItem(sName);
                string sPropValue = configItem.Get();

                // The raw value is shown first; an empty reply stays empty because the decode
                // below is skipped.
                txtMSRUserTimeout.Text = sPropValue;
                if (!string.IsNullOrEmpty(sPropValue))
                {
                    byte[] bytes = utils.HexStringToByteArray(sPropValue);
                    txtMSRUserTimeout.Text = string.Format("{0}", bytes[0]);
                    logMsg("Get [" + sName + "] return value: [" + sPropValue + "]... " + mOperationStatusValue[mOperationStatus]);
                }
            }
            catch (Exception ex)
            {
                logMsg("Get [" + sName + "] Error: " + ex.Message);
            }
        }

        private async void btnSet_MSRUserTimeout_Click(object sender, RoutedEventArgs e)
        {
            // A fixed name instead of the button's Uid; it must match a key in
            // Global.OID_DeviceSettings.
            string sName = "User Event Notification Timeout";
            string sValue = txtMSRUserTimeout.Text;
            try
            {
                if (string.IsNullOrEmpty(sValue))
                {
                    msgBox("Please enter a timeout(seconds) value.", MSG_BOX_TYPE.INFO, "DynaFlex Utility");
                    txtMSRUserTimeout.Focus();
                    return;
                }
                // One byte formatted as two hex digits, so 30 seconds becomes "1E"; Byte.Parse
                // refuses values outside 0-255, and the catch below logs it.
                string sInput = String.Format("{0:X2}", Byte.Parse(sValue));

                DynaFlexConfigItem configItem = new DynaFlexConfigItem(getDevice(""), sName, Global.OID_DeviceSettings[sName], this);
                mOperationStatus = false;
                configItem.Set(sInput);
                // A 200 ms pause, after which mOperationStatus decides between returning and
                // offering a restart.
                await Task.Delay(200);
                logMsg("Set [" + sName + "] value: [" + sValue + "]... " + mOperationStatusValue[mOperationStatus]);

                if (!mOperationStatus)
                    return;

                MessageBoxResult msgresult = msgBox($"Successfully Set {sName}.\n\n" + "Device now needs to Restart.\nDo you want to restart Device now?", MSG_BOX_TYPE.OKCANCEL, "DynaFlex Utility");
                if (msgresult == MessageBoxResult.Cancel)
                    return;
                deviceReset();
            }
            catch (Exception ex)
            {
                logMsg("Set [" + sName + "] value: [" + sValue + "]... FAILED\nError: " + ex.Message);
            }
        }
        #endregion

        #region Signature Capture Control
        /// <summary>
        /// Reads the capture setting and uses its first byte directly as the combo index, so "02"
        /// selects the third item.
        /// </summary>
        private void btnGet_SignatureCaptureControl_Click(object sender, RoutedEventArgs e)
        {
            string sName = ((System.Windows.Controls.Button)sender).Uid;
            try
            {
                DynaFlexConfigItem configItem = getConfigItem(sName);
                string sPropValue = configItem.Get();
                // An empty reply is read as "00", so the combo falls back to its first item
                // instead of failing on bytes[0].
                if (string.IsNullOrEmpty(sPropValue))
                    sPropValue = "00";
                byte[] bytes = utils.HexStringToByteArray(sPropValue);
                logMsg(string.Format("Get [{0}] return value: [{1}]... {2}", sName, bytes[0], mOperationStatusValue[mOperationStatus]));
                cbSignatureCaptureControl.SelectedIndex = bytes[0];
            }
            catch (Exception ex)
            {
                logMsg("Get [" + sName + "]... FAILED\nError: " + ex.Message);
            }
        }

        /// <summary>
        /// Sends the combo's index as one byte in two hex digits, for example index 1 gives "01".
        /// </summary>
        private async void btnSet_SignatureCaptureControl_Click(object sender, RoutedEventArgs e)
        {
            string sName = ((System.Windows.Controls.Button)sender).Uid;
            try
            {
                DynaFlexConfigItem configItem = getConfigItem(sName);
                if (cbSignatureCaptureControl.SelectedIndex == -1)
                {
                    msgBox("Please select a setting for " + sName + ".", MSG_BOX_TYPE.INFO, "DynaFlex Utility");
                    cbSignatureCaptureControl.Focus();
                    return;
                }
                string sInput = String.Format("{0:X2}", Convert.ToByte(cbSignatureCaptureControl.SelectedIndex));
                configItem.Set(sInput);
                // The logged status is whatever mOperationStatus holds after this 300 ms pause.
                await Task.Delay(300);
                logMsg("Set [" + sName + "] value: [" + sInput + "]... " + mOperationStatusValue[mOperationStatus]);
            }
            catch (Exception ex)
            {
                logMsg("Get [" + sName + "]... FAILED\nError: " + ex.Message);
            }
        }
        #endregion

        #region Signature in Batch
        /// <summary>
        /// Reads through getDeviceProperty, which returns an empty string on failure, so a failed
        /// read leaves the combo unchanged.
        /// </summary>
        private void btnGet_SignatureInBatch_Click(object sender, RoutedEventArgs e)
        {
            string sName = ((System.Windows.Controls.Button)sender).Uid;
            try
            {
                string sPropValue = getDeviceProperty(sName);
                if (!string.IsNullOrEmpty(sPropValue))
                {
                    byte[] bytes = utils.HexStringToByteArray(sPropValue);
                    cbSignatureInBatch.SelectedIndex = bytes[0];
                }
            }
            catch (Exception ex)
            {
                logMsg("Get [" + sName + "]... FAILED\nError: " + ex.Message);
            }
        }

        private async void btnSet_SignatureInBatch_Click(object sender, RoutedEventArgs e)
        {
            string sName = ((System.Windows.Controls.Button)sender).Uid;
            string sInput = "";
            try
            {
                if (cbSignatureInBatch.SelectedIndex == -1)
                {
                    msgBox("Please select a setting for " + sName + ".", MSG_BOX_TYPE.INFO, "DynaFlex Utility");
                    cbSignatureInBatch.Focus();
                    return;
                }
                sInput = String.Format("{0:X2}", Convert.ToByte(cbSignatureInBatch.SelectedIndex));
                // setDeviceProperty waits for the device's answer and logs the outcome itself; its
                // bool result is not used here.
                await setDeviceProperty(sName, sInput);
            }
            catch (Exception ex)
            {
                logMsg("Get [" + sName + "]... FAILED\nError: " + ex.Message);
            }
        }
        #endregion

        #region Signature Timing Window

        /// <summary>
        /// Shows the first byte of the stored timing value as a decimal number, for example "0A"
        /// shows 10.
        /// </summary>
        private void btnGet_SignatureTimingWindow_Click(object sender, RoutedEventArgs e)
        {
            string sName = ((System.Windows.Controls.Button)sender).Uid;
            try
            {
                string sPropValue = getDeviceProperty(sName);
                if (!string.IsNullOrEmpty(sPropValue))
                {
                    byte[] bytes = utils.HexStringToByteArray(sPropValue);
                    txtSignatureTiming.Text = string.Format("{0}", bytes[0]);

                }
            }
            catch (Exception ex)
            {
                logMsg("Get [" + sName + "]... FAILED\nError: " + ex.Message);
            }
        }
        private async void btnSet_SignatureTimingWindow_Click(object sender, RoutedEventArgs e)
        {
            string sName = ((System.Windows.Controls.Button)sender).Uid;
            try
            {
                if (string.IsNullOrEmpty(txtSignatureTiming.Text))
                {
                    msgBox("Please enter value for " + sName + ".", MSG_BOX_TYPE.INFO, "DynaFlex Utility");
                    txtSignatureTiming.Focus();
                    return;
                }
                // Accepts 0 through 255; Int16.Parse throws on non-numeric text, which the catch
                // logs.
                int iVal = Int16.Parse(txtSignatureTiming.Text);
                if (iVal < 0 || iVal > 255)
                {
                    msgBox("Value for " + sName + " is out of range(1..255).", MSG_BOX_TYPE.ERROR, "DynaFlex Utility");
                    txtSignatureTiming.Focus();
                    txtSignatureTiming.SelectAll();
                    return;
                }
                // One byte as two hex digits, for example 15 becomes "0F".
                string sInput = String.Format("{0:X2}", iVal);
                await setDeviceProperty(sName, sInput);
            }
            catch (Exception ex)
            {
                logMsg("Set [" + sName + "]... FAILED\nError: " + ex.Message);
            }
        }
        #endregion

        #region User Event Notification Enable
        /// <summary>
        /// Each of the eight checkboxes mirrors one bit of the first returned byte. BitArray index
        /// 0 is the least significant bit, so "05" checks chk00 and chk02 and clears the rest.
        /// </summary>
        private void btnGet_UserEvenNotificationEnable_Click(object sender, RoutedEventArgs e)
        {
            string sName = ((System.Windows.Controls.Button)sender).Uid;
            try
            {
                string sPropValue = getDeviceProperty(sName);
                if (!string.IsNullOrEmpty(sPropValue))
                {
                    byte[] bytes = utils.HexStringToByteArray(sPropValue);
                    BitArray bitArray = new BitArray(new byte[] { bytes[0] });

                    chk00.IsChecked = bitArray[0];
                    chk01.IsChecked = bitArray[1];
                    chk02.IsChecked = bitArray[2];
                    chk03.IsChecked = bitArray[3];
                    chk04.IsChecked = bitArray[4];
                    chk05.IsChecked = bitArray[5];
                    chk06.IsChecked = bitArray[6];
                    chk07.IsChecked = bitArray[7];

                }
            }
            catch (Exception ex)
            {
                logMsg("Get [" + sName + "]... FAILED\nError: " + ex.Message);
            }
        }

        /// <summary>
        /// Packs the eight checkboxes into bits 0 to 7 of a four-byte buffer and sends it. The
        /// first byte carries the flags and the other three stay zero, so chk00 and chk02 alone
        /// give the bytes 05 00 00 00. Each checkbox state is also logged under its caption.
        /// </summary>
        private async void btnSet_UserEvenNotificationEnable_Click(object sender, RoutedEventArgs e)
        {
            string sName = ((System.Windows.Controls.Button)sender).Uid;
            string sChar = "";
            logMsg("***** Set User Event Notification Enable  ****");
            try
            {
                byte[] bytes = new byte[4];
                BitArray bit = new BitArray(bytes);
                // Casting IsChecked to bool throws when a checkbox holds no value; the catch logs
                // it as a failed set.
                bit[0] = (bool)chk00.IsChecked;
                sChar = ((bool)chk00.IsChecked) ? "Yes" : "No";
                logMsg(string.Format("[{0}]: {1}", chk00.Content, sChar));

                bit[1] = (bool)chk01.IsChecked;
                sChar = ((bool)chk01.IsChecked) ? "Yes" : "No";
                logMsg(string.Format("[{0}]: {1}", chk01.Content, sChar));

                bit[2] = (bool)chk02.IsChecked;
                sChar = ((bool)chk02.IsChecked) ? "Yes" : "No";
                logMsg(string.Format("[{0}]: {1}", chk02.Content, sChar));

                bit[3] = (bool)chk03.IsChecked;
                sChar = ((bool)chk03.IsChecked) ? "Yes" : "No";
                logMsg(string.Format("[{0}]: {1}", chk03.Content, sChar));

                bit[4] = (bool)chk04.IsChecked;
                sChar = ((bool)chk04.IsChecked) ? "Yes" : "No";
                logMsg(string.Format("[{0}]: {1}", chk04.Content, sChar));

                bit[5] = (bool)chk05.IsChecked;
                sChar = ((bool)chk05.IsChecked) ? "Yes" : "No";
                logMsg(string.Format("[{0}]: {1}", chk05.Content, sChar));

                bit[6] = (bool)chk06.IsChecked;
                sChar = ((bool)chk06.IsChecked) ? "Yes" : "No";
                logMsg(string.Format("[{0}]: {1}", chk06.Content, sChar));

                bit[7] = (bool)chk07.IsChecked;
                sChar = ((bool)chk07.IsChecked) ? "Yes" : "No";
                logMsg(string.Format("[{0}]: {1}", chk07.Content, sChar));

                logMsg("****************************************");
                // Writes the bits back into the buffer, array bit 0 going to the low bit of
                // bytes[0].
                bit.CopyTo(bytes, 0);
                // Only a confirmed success from setDeviceProperty leads to the restart offer.
                if (!await setDeviceProperty(sName, utils.ByteArrayToHexString(bytes)))
                    return;
                MessageBoxResult msgresult = msgBox($"Successfully Set {sName}.\n\n" + "Device now needs to Restart.\nDo you want to restart Device now?", MSG_BOX_TYPE.OKCANCEL, "DynaFlex Utility");
                if (msgresult == MessageBoxResult.Cancel)
                    return;
                deviceReset();

            }
            catch (Exception ex)
            {
                logMsg("Set [" + sName + "]... FAILED\nError: " + ex.Message);
            }
        }

        #endregion

        #region AAMVA
        /// <summary>
        /// The reply is parsed as a decimal number, so "01" selects index 1; a non-numeric reply
        /// throws and is logged.
        /// </summary>
        private void btnGet_AAMVAAllowed_Click(object sender, RoutedEventArgs e)
        {
            string sPropName = ((System.Windows.Controls.Button)sender).Uid;

            try
            {
                string sData = getDeviceProperty(sPropName);
                if (!string.IsNullOrEmpty(sData))
                {
                    cbAAMVAAllowed.SelectedIndex = Convert.ToInt32(sData);
                }
            }
            catch (Exception ex)
            {
                logMsg("Get [" + sPropName + "]... FAILED\nError: [" + ex.Message + "]");
            }
        }

        private async void btnSet_AAMVAAllowed_Click(object sender, RoutedEventArgs e)
        {
            string sName = ((System.Windows.Controls.Button)sender).Uid;

            try
            {
                if (cbAAMVAAllowed.SelectedIndex == -1)
                {
                    msgBox("Please select a valid option for " + sName, MSG_BOX_TYPE.INFO, "DynaFlex Utility");
                    cbAAMVAAllowed.Focus();
                    return;
                }

                // The selected index is sent as two hex digits, for example 1 gives "01".
                await setDeviceProperty(sName, String.Format("{0:X2}", cbAAMVAAllowed.SelectedIndex));
            }
            catch (Exception ex)
            {
                logMsg("Set [" + sName + "]... FAILED\nError: [" + ex.Message + "]");
            }
        }
        #endregion

        #region MULTI_EMV_**_TRACK_ENABLE
        /// <summary>
        /// The button's Uid holds a name containing the word "Track". It is replaced by the text of
        /// the chosen track item to form that track's property name.
        /// </summary>
        private void btnGet_TrackEnable_Click(object sender, RoutedEventArgs e)
        {
            string sPropName = ((System.Windows.Controls.Button)sender).Uid;
            if (cbEMVTrack.SelectedIndex == -1)
            {
                msgBox("Please select a Track(1/2/3) for " + sPropName, MSG_BOX_TYPE.INFO, "DynaFlex Utility");
                cbEMVTrack.Focus();
                return;
            }

            try
            {
                sPropName = sPropName.Replace("Track", cbEMVTrack.Text);
                string sPropValue = getDeviceProperty(sPropName);
                if (!string.IsNullOrEmpty(sPropValue))
                {
                    // Parsed as decimal, so "01" selects index 1.
                    cbEMVTrackEnable.SelectedIndex = int.Parse(sPropValue);
                }
            }
            catch (Exception ex)
            {
                logMsg("Get [" + sPropName + "]... FAILED\nError: [" + ex.Message + "]");
            }
        }
        /// <summary>
        /// Builds the property name the same way as the Get and sends the chosen enable index as
        /// two hex digits.
        /// </summary>
        private async void btnSet_TrackEnable_Click(object sender, RoutedEventArgs e)
        {
            string propName = ((System.Windows.Controls.Button)sender).Uid;
            if (cbEMVTrack.SelectedIndex == -1)
            {
                msgBox("Please select a Track(1/2/3) for " + propName, MSG_BOX_TYPE.INFO, "DynaFlex Utility");
                cbEMVTrack.Focus();
                return;
            }
            if (cbEMVTrackEnable.SelectedIndex == -1)
            {
                msgBox("Please select a valid option for " + propName, MSG_BOX_TYPE.INFO, "DynaFlex Utility");
                cbEMVTrackEnable.Focus();
                return;
            }
            try
            {
                propName = propName.Replace("Track", cbEMVTrack.Text);
                DynaFlexConfigItem item = getConfigItem(propName);
                // When getConfigItem gives null, nothing is sent or logged.
                if (item != null)
                {
                    // Cleared first, so the log reports success only when the device answers the
                    // set within the 300 ms pause.
                    mOperationStatus = false;
                    string sInput = cbEMVTrackEnable.SelectedIndex.ToString("X2");
                    item.Set(sInput);
                    await Task.Delay(300);
                    logMsg("Set [" + propName + "] value: [" + sInput + "]... " + mOperationStatusValue[mOperationStatus]);
                }



            }
            catch (Exception ex)
            {
                logMsg("Get [" + propName + "]... FAILED\nError: [" + ex.Message + "]");
            }

        }

        /// <summary>
        /// Clears the enable choice whenever another track is picked, so a value read for one track
        /// is not sent for another.
        /// </summary>
        private void cbEMVTrack_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            cbEMVTrackEnable.SelectedIndex = -1;
        }
        #endregion

        #region MULTI_EMV_PROPERTIES
        /// <summary>
        /// Reads the property named by the selected list text and only logs the value; no control
        /// shows it.
        /// </summary>
        private void btnGet_EMVProperty_Click(object sender, RoutedEventArgs e)
        {
            if (cbPropertyTagList.SelectedIndex == -1)
            {
                msgBox("Please select a EMV Property.", MSG_BOX_TYPE.ERROR, "DynaFlex Utility");
                cbPropertyTagList.Focus();
                return;
            }

            try
            {
                DynaFlexConfigItem item = getConfigItem(cbPropertyTagList.Text);
                if (item != null)
                {
                    string sPropValue = item.Get();
                    logMsg("Get [" + cbPropertyTagList.Text + "] return value: [" + sPropValue + "]... " + mOperationStatusValue[mOperationStatus]);
                }
            }
            catch (Exception ex)
            {
                logMsg("Get [" + cbPropertyTagList.Text + "]... FAILED\nError: [" + ex.Message + "]");
            }
        }
        #endregion

        #region MULTI_EMV_APP_TERM_ID


        /// <summary>
        /// Logs the raw hex, then shows it in the text box decoded through utils.HexToASCIIString;
        /// an empty reply leaves the box unchanged.
        /// </summary>
        private void btnGet_EMVTerminalId_Click(object sender, RoutedEventArgs e)
        {
            string sPropName = ((System.Windows.Controls.Button)sender).Uid;
            try
            {
                DynaFlexConfigItem item = getConfigItem(sPropName);
                string sPropValue = item.Get();
                logMsg("Get [" + sPropName + "] return value: [" + sPropValue + "]... " + mOperationStatusValue[mOperationStatus]);

                if (!string.IsNullOrEmpty(sPropValue))
                {
                    txtEMVTerminalId.Text = utils.HexToASCIIString(sPropValue);
                }
            }
            catch (Exception ex)
            {
                logMsg("Get [" + sPropName + "]... FAILED\nError: " + ex.Message);
            }
}

        /// <summary>
        /// Waits for the device's answer, at most 10 seconds, before returning. The flag is cleared
        /// before Set so that a flag left over from an earlier command cannot end the wait at once;
        /// OnResult sets it back to true. The result is true only when the device answered the set
        /// with success.
        /// </summary>
        private async Task<bool> setDeviceProperty(string sPropName, string sData)
        {
            // Defaults to false, so an exception or a missing config item reports failure.
            bool bRet = false;
            try
            {
                DynaFlexConfigItem item = getConfigItem(sPropName);
                if (item != null)
                {
                    mGotSendFileStatus = false;
                    mOnResultStatus = StatusCode.ERROR;
                    item.Set(sData);
                    // Polls every 200 ms, at most 50 times; the loop ends early as soon as
                    // mGotSendFileStatus turns true.
                    for (int i = 0; mGotSendFileStatus == false && i < 50; i++)
                    {
                        await Task.Delay(200);
                    }
                    // A timeout leaves mGotSendFileStatus false, and an answer with any status
                    // other than SUCCESS also gives false.
                    bRet = mGotSendFileStatus && mOnResultStatus == StatusCode.SUCCESS;
                    logMsg("Set [" + sPropName + "]: [" + sData + "]... " + mOperationStatusValue[bRet]);
                }
            }
            catch (Exception ex)
            {
                logMsg("Error: Set [" + sPropName + "]: [" + sData + "]\nError: " + ex.Message);
            }
            return bRet;
        }

        /// <summary>
        /// Returns an empty string when no config item is found or the read throws; the error is
        /// logged.
        /// </summary>
        private string getDeviceProperty(string sPropName)
        {
            string sPropValue = "";

            try
            {
                DynaFlexConfigItem item = getConfigItem(sPropName);
                if (item != null)
                {
                    sPropValue = item.Get();
                    logMsg("Get [" + sPropName + "]: [" + sPropValue + "]... " + mOperationStatusValue[mOperationStatus]);
                }
            }
            catch (Exception ex)
            {
                logMsg("Get [" + sPropName + "]... FAILED\nError: " + ex.Message);
                // Reset here as well, because the log line after a successful Get can still throw;
                // callers then see only an empty string.
                sPropValue = "";
            }
            return sPropValue;
        }

        /// <summary>
        /// Sends the terminal ID as hex through setDeviceProperty, which waits for the answer and
        /// logs it; an exception is both logged and shown in a message box.
        /// </summary>
        private async void btnSet_EMVTerminalId_Click(object sender, RoutedEventArgs e)
        {
            string sName = ((System.Windows.Controls.Button)sender).Uid;
            try
            {
                // The value comes from mTerminalId, which is bound to txtEMVTerminalId. It must be
                // exactly 8 characters, which are sent as 16 hex digits, for example "12345678"
                // becomes "3132333435363738".
                if (string.IsNullOrEmpty(mTerminalId) || mTerminalId.Length != 8)
                {
                    msgBox("Please enter value for " + sName + ".\nValue must be 8 characters length", MSG_BOX_TYPE.ERROR, "DynaFlex Utility");
                    txtEMVTerminalId.Focus();
                    return;
                }
                await setDeviceProperty(sName, utils.ASCIIStringToHex(mTerminalId));

            }
            catch (Exception ex)
            {
                logMsg("Set [" + sName + "]... FAILED\nError: " + ex.Message);
                msgBox("Set [" + sName + "]... FAILED\nError: " + ex.Message, MSG_BOX_TYPE.ERROR, "DynaFlex Utility");
            }
        }
        #endregion

        #region CUSTOMIZE IMAGE
        /// <summary>
        /// Runs the action chosen in the image combo on the chosen slot index: 0 sends an image, 1
        /// sets the default splash and 2 shows one. Any other index, including none selected, does
        /// nothing. A slot index of -1 is passed on as is.
        /// </summary>
        private void btnRunImageAction_Click(object sender, RoutedEventArgs e)
        {

            string sAction = cbImageAction.Text;
            try
            {
                switch (cbImageAction.SelectedIndex)
                {
                    case 0: //Send Image
                        run_sendImage(cbDeviceSlots.SelectedIndex);
                        break;
                    case 1: //Set default Splash
                        run_SetDisplayImage(cbDeviceSlots.SelectedIndex);
                        break;
                    case 2: // Show Image
                        showImage(cbDeviceSlots.SelectedIndex);
                        break;
                }
            }
            catch (Exception ex)
            {
                logMsg(string.Format("{0} - ImageID: [{1}]... FAILED\n Error: {2}", sAction, cbDeviceSlots.SelectedIndex, ex.Message));
            }
        }
        #endregion

        #region ENTER COMMAND MANUALLY
        /// <summary>
        /// A null device is ignored silently, and a device with no control object sends nothing.
        /// The command text is wrapped in BaseData unchanged.
        /// </summary>
        private void sendExtToDevice(IDevice device, string command)
        {
            if (device == null)
                return;
            try
            {
                IDeviceControl ctrl = device.getDeviceControl();
                if (ctrl != null)
                {
                    logMsg("Sending Extended Cmd: " + command);
                    ctrl.sendExtendedCommand(new BaseData(command));
                }
            }
            catch (Exception ex)
            {
                logMsg("Sending Extended Command Error: " + ex.Message);
            }

        }
        private void btnSendCommandExtended_Click(object sender, RoutedEventArgs e)
        {
            // Empty input is ignored without a message.
            string sCommand = txtCommand.Text;
            if (string.IsNullOrEmpty(sCommand))
            {
                return;
            }
            sendExtToDevice(getDevice(""), sCommand);
        }

        #endregion

        #region ENTRY METHOD CHECKBOXES
        /// <summary>
        /// Checking manual entry lights its help image, unchecks the MSR, contact and contactless
        /// buttons and enables the manual entry options grid.
        /// </summary>
        private void chkManualEntryHand_Checked(object sender, RoutedEventArgs e)
        {
            CheckBox chk = (CheckBox)sender;
            // The help image is found by the name "btnHelp_" plus the checkbox name.
            // Global.dict_Bitmaps must hold that key and the same key with "_disable" added; a
            // missing image or key throws.
            System.Windows.Controls.Image ctrlImage = (System.Windows.Controls.Image)this.FindName("btnHelp_" + chk.Name);
            BitmapImage bmp = Global.dict_Bitmaps["btnHelp_" + chk.Name];
            ctrlImage.Source = bmp;

            MSRButton.IsChecked = false;
            ContactButton.IsChecked = false;
            ContactlessButton.IsChecked = false;
            if (mDevice.getDeviceInfo().getName().Contains("DynaProx"))
            {
                ContactButton.IsChecked = false;
            }
            gridManualCardEntryOptions.IsEnabled = true;
        }

        /// <summary>
        /// Unchecking manual entry shows the disabled help image and checks all three reader
        /// buttons again. A device whose name contains "DynaProx" then gets the contact button
        /// cleared. The manual entry options are locked last.
        /// </summary>
        private void chkManualEntryHand_Unchecked(object sender, RoutedEventArgs e)
        {
            CheckBox chk = (CheckBox)sender;
            System.Windows.Controls.Image ctrlImage = (System.Windows.Controls.Image)this.FindName("btnHelp_" + chk.Name);
            BitmapImage bmp = Global.dict_Bitmaps["btnHelp_" + chk.Name + "_disable"];
            ctrlImage.Source = bmp;


            MSRButton.IsChecked = true;
            ContactButton.IsChecked = true;
            ContactlessButton.IsChecked = true;
            // mDevice must be set here, since its info is read without a null check.
            if (mDevice.getDeviceInfo().getName().Contains("DynaProx"))
            {
                ContactButton.IsChecked = false;
            }

            gridManualCardEntryOptions.IsEnabled = false;
        }

        /// <summary>
        /// Swaps the help image beside a reader option to its enabled picture; the unchecked
        /// handler below swaps in the "_disable" one.
        /// </summary>
        private void chkReaderOption_Checked(object sender, RoutedEventArgs e)
        {
            string sName = ((System.Windows.Controls.CheckBox)sender).Name;
            System.Windows.Controls.Image ctrlImage = (System.Windows.Controls.Image)this.FindName("btnHelp_" + sName);
            BitmapImage bmp = Global.dict_Bitmaps["btnHelp_" + sName];
            ctrlImage.Source = bmp;

        }

        private void chkReaderOption_Unchecked(object sender, RoutedEventArgs e)
        {
            string sName = ((System.Windows.Controls.CheckBox)sender).Name;
            System.Windows.Controls.Image ctrlImage = (System.Windows.Controls.Image)this.FindName("btnHelp_" + sName);
            BitmapImage bmp = Global.dict_Bitmaps["btnHelp_" + sName + "_disable"];
            ctrlImage.Source = bmp;
        }
        #endregion

        #region GOOGLE AND APPLE WALLET CHECKBOXES
        /// <summary>
        /// Turning on the VAS option also turns on the contactless reader button, then shows the
        /// enabled help image if one exists for this checkbox.
        /// </summary>
        private void chkAppleVAS_Checked(object sender, RoutedEventArgs e)
        {
            CheckBox chk = (CheckBox)sender;
            if (chk.IsChecked == true)
            {
                ContactlessButton.IsChecked = true;

            }
            var img = (System.Windows.Controls.Image)this.FindName("btnHelp_" + chk.Name);
            // Unlike the reader options, a missing help image is skipped here instead of throwing.
            if (img != null)
            {
                img.Source = getBitmap(chk.Name, true);
            }
        }

        /// <summary>
        /// Turns on the contactless reader; no help image is changed.
        /// </summary>
        private void chkGoogleWallet_Checked(object sender, RoutedEventArgs e)
        {
            CheckBox chk = (CheckBox)sender;
            if (chk.IsChecked == true)
            {
                ContactlessButton.IsChecked = true;
            }
        }
        private void chkGoogleWallet_Unchecked(object sender, RoutedEventArgs e)
        {

        }
        /// <summary>
        /// Builds the key "btnHelp_" plus the name, adding "_disable" when isEnabled is false; the
        /// dictionary indexer throws if the key is absent.
        /// </summary>
        private BitmapImage getBitmap(string sName, bool isEnabled = true)
        {
            if (isEnabled == false)
            {
                return Global.dict_Bitmaps["btnHelp_" + sName + "_disable"];
            }
            else
            {
                return Global.dict_Bitmaps["btnHelp_" + sName];
            }
        }

        /// <summary>
        /// Shows the disabled help image; the contactless reader button is left as it is.
        /// </summary>
        private void chkAppleVAS_Unchecked(object sender, RoutedEventArgs e)
        {
            CheckBox chk = (CheckBox)sender;
            var img = (System.Windows.Controls.Image)this.FindName("btnHelp_" + chk.Name);
            if (img != null)
            {
                img.Source = getBitmap(chk.Name, false);
            }
        }
        #endregion

        #region COLOR READER BUTTONS BASED ON SELECTION
        /// <summary>
        /// Checking a reader button clears manual entry, so the two choices do not stay on
        /// together.
        /// </summary>
        private void ReaderButton_Checked(object sender, RoutedEventArgs e)
        {
            chkManualCardEntry.IsChecked = false;
        }
        /// <summary>
        /// Picks the help image by checkbox name from relative paths under Assets; any other name
        /// changes nothing.
        /// </summary>
        private void ReaderButton_RequestPin_Checked(object sender, RoutedEventArgs e)
        {
            CheckBox chk = (CheckBox)sender;
            if (chk.Name == "chkRequestPIN_MSR")
            {
                btnHelp_RequestPIN_MSR.Source = new BitmapImage(new Uri("Assets\\card.png", UriKind.Relative));
            }
            else if (chk.Name == "chkRequestPIN_Contact")
            {
                btnHelp_RequestPIN_Contact.Source = new BitmapImage(new Uri("Assets\\dip_card.png", UriKind.Relative));
            }
            else if (chk.Name == "chkRequestPIN_Contactless")
            {
                btnHelp_RequestPIN_Contactless.Source = new BitmapImage(new Uri("Assets\\contactless_enable.png", UriKind.Relative));
            }
        }

        /// <summary>
        /// Same three names as above, each mapped to its "_disable" picture.
        /// </summary>
        private void ReaderButton_RequestPin_Unchecked(object sender, RoutedEventArgs e)
        {
            CheckBox chk = (CheckBox)sender;
            if (chk.Name == "chkRequestPIN_MSR")
            {
                btnHelp_RequestPIN_MSR.Source = new BitmapImage(new Uri("Assets\\card_disable.png", UriKind.Relative));
            }
            else if (chk.Name == "chkRequestPIN_Contact")
            {
                btnHelp_RequestPIN_Contact.Source = new BitmapImage(new Uri("Assets\\dip_card_disable.png", UriKind.Relative));
            }
            else if (chk.Name == "chkRequestPIN_Contactless")
            {
                btnHelp_RequestPIN_Contactless.Source = new BitmapImage(new Uri("Assets\\contactless_disable.png", UriKind.Relative));
            }
        }
        #endregion


        #endregion


        #region COMMAND: Send/Get OID

        #region Send Property

        /// <summary>
        /// Exports the configuration to a file in JSON form.
        /// </summary>
        private void command_ExportAmadisDataToFile_JSON(object sender, RoutedEventArgs e)
        {
            exportConfigToFile(EXPORT_FILE_TYPE.JSON);
        }

        /// <summary>
        /// Sends or reads one property by OID. txtOID gives the tag, txtConfigType gives the config
        /// type as a decimal byte, and the radio buttons pick get or set. Either field empty
        /// returns at once, as does a device that is not connected.
        /// </summary>
        private void btnSendPropToDevice_Click(object sender, RoutedEventArgs e)
        {

            string sSetPropData = "";
            string sCommandBuf = "";
            string sSetPropValue = txtInputData.Text;
            string sPropCode = txtOID.Text;
            string sPropCodeKey = txtConfigType.Text;
            if (string.IsNullOrEmpty(sPropCode) || string.IsNullOrEmpty(sPropCodeKey))
                return;
            byte bPropCodeKey = 0;
            try
            {
                sSetPropData = utils.getOIDFormattedString(txtOID.Text);
                // byte.Parse accepts only 0 to 255 in decimal; anything else throws and is logged.
                bPropCodeKey = byte.Parse(sPropCodeKey);
                IDevice device = getDevice("");
                if (device.getConnectionState() != ConnectionState.Connected)
                {
                    msgBox(String.Format("Device Connection: {0}\nPlease connect to device.", device.getConnectionState()), MSG_BOX_TYPE.ERROR, "DynaFlex Utility");
                    return;
                }
                IDeviceConfiguration config = device.getDeviceConfiguration();
                // When neither radio button is checked, nothing is sent.
                if (radioGetProp.IsChecked == true)
                {
                    // A get sends the tag with an empty value, and the reply bytes are logged as
                    // hex.
                    sCommandBuf = TLV.buildTagString(sSetPropData, "");
                    byte[] byteResponse = config.getConfigInfo(bPropCodeKey, MTParser.getByteArrayFromHexString(sCommandBuf));
                    logMsg(String.Format("\ngetConfigInfo({0}, \"{1}\")\nReturn Value: [{2}]", bPropCodeKey, sCommandBuf, utils.ByteArrayToHexString(byteResponse)));

                    return; // No more OID send processing needed!
                }
                else if (radioSetProp.IsChecked == true)
                {
                    if (string.IsNullOrEmpty(sSetPropValue))
                    {
                        msgBox("Please enter input Data for Set Property.", MSG_BOX_TYPE.ERROR, "DynaFlex Utility");
                        txtOIDResult.Text = "";
                        return;
                    }
                    sCommandBuf = TLV.buildTagString(sSetPropData, sSetPropValue);
                    // A set passes this window as the configuration callback; the int logged is
                    // only the call's immediate return value.
                    int iResult = config.setConfigInfo(bPropCodeKey, MTParser.getByteArrayFromHexString(sCommandBuf), this);
                    logMsg(String.Format("setConfigInfo({0}, \"{1}\")\nReturn Value: [{2}]", bPropCodeKey, sCommandBuf, iResult));

                    return; // No more OID send processing needed!
                }
            }
            catch (Exception ex)
            {
                logMsg("Send Property to Device Error: " + ex.Message);
            }
        }

        #endregion
        #endregion
    }
}
