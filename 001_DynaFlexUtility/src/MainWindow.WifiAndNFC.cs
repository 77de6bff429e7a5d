/*
 * Reads and writes a card reader's Wi‑Fi and NFC settings from button handlers, and handles the
 * general, configuration, device-management and ribbon events of the same window. Each Wi‑Fi
 * handler takes its setting name from the button's Uid, looks it up with getConfigItem, converts
 * between screen text and the item's hex form, and logs the result with mOperationStatus. An NFC
 * write or append follows a fixed order: save the beep flag, raise _NFC_WAIT_USER_SELECTION, ask
 * the user to present the card again, arm the reader with prepareNFCWrite, await
 * mWaitForNFCReadComplete, then build an NDEF message ending in FE and write it. The write goes
 * through writeNFC_DESFIRE for a DESFire card and through writeNDEFMessage for other tags. The two
 * dialog methods run only on the UI thread and push the dialog's result to the window or the
 * device.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Threading.Tasks;
using System.Management;
using System.Security.Policy;
using System.Runtime.CompilerServices;
using System.Drawing.Imaging;
using System.Windows.Interop;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using System.Windows.Documents;
using Excel2TLVAPI;
using MTUSDKNET;
using MTUSDKDemo;
using System.Security.Principal;



namespace DynaFlexUtility
{
    public partial class MainWindow : Window, IEventSubscriber, IConfigurationCallback, IFallbackAdapter
    {
        #region ** WIFI Configuration **
        /// <summary>
        /// Writes the wireless security mode as a one-byte hex value taken from the combo box
        /// position. Only positions 0 and 1 are accepted; -1, meaning nothing is selected, or any
        /// later entry shows a message and writes nothing.
        /// </summary>
        private async void btnSetWifi_Mode_Click(object sender, RoutedEventArgs e)
        {
            string sName = ((Button)sender).Uid;
            int iSelectIndex = cbWifi_SecurityMode.SelectedIndex;

            string sInput = "00";

            try
            {
                DynaFlexConfigItem configItem = getConfigItem(sName);
                // The range check comes before any conversion, so sInput is only ever "00" or "01"
                // when Set runs.
                if (iSelectIndex < 0 || iSelectIndex > 1)
                {
                    msgBox("Please select valid Wireless Mode.", MSG_BOX_TYPE.INFO, "DynaFlex Utility");
                    return;
                }

                sInput = iSelectIndex == 0 ? "00" : "01";

                configItem.Set(sInput);
                // The log line reads mOperationStatus only after this 300 ms pause, so the status
                // it reports follows the Set call instead of coming before it.
                await Task.Delay(300);
                logMsg($"Set [{sName}] value: [{sInput}]... {mOperationStatusValue[mOperationStatus]}");
            }
            catch (Exception ex)
            {
                logMsg($"Get [{sName}]... FAILED\nError: {ex.Message}");
            }
        }

        /// <summary>
        /// Maps the stored host protocol onto the combo box. Only the exact value "00000000"
        /// selects the first entry. Every other reply, including an empty one, selects the second
        /// entry, which makes this the mirror image of the Set handler.
        /// </summary>
        private void btnGetWifi_HostProtocol_Click(object sender, RoutedEventArgs e)
        {
            string sName = ((Button)sender).Uid;
            string sReturnValue = "";
            try
            {
                DynaFlexConfigItem configItem = getConfigItem(sName);
                if (configItem != null)
                {
                    sReturnValue = configItem.Get();
                    logMsg($"Get [{sName}] return value: [{sReturnValue}]... {mOperationStatusValue[mOperationStatus]}");
                    
                    if (sReturnValue == "00000000")
                    {
                        cbWifi_HostProtocol.SelectedIndex = 0;
                    }
                    else
                    {
                        cbWifi_HostProtocol.SelectedIndex = 1;
                    }
                }
            }
            catch (Exception ex)
            {
                logMsg($"Get [{sName}] Error: [{ex.Message}]");
            }
        }

        private async void btnSetWifi_HostProtocol_Click(object sender, RoutedEventArgs e)
        {
            string sName = ((Button)sender).Uid;
            // The choice is made by the combo box's text, not its index: "Static" writes 00000000
            // and any other text writes 00000001.
            string sSelectedValue = cbWifi_HostProtocol.Text;

            try
            {
                DynaFlexConfigItem configItem = getConfigItem(sName);

                string sInput = sSelectedValue == "Static" ? "00000000" : "00000001";
                configItem.Set(sInput);
                await Task.Delay(300);
                logMsg($"Set [{sName}] value: [{sInput}]... {mOperationStatusValue[mOperationStatus]}");
            }
            catch (Exception ex)
            {
                logMsg($"Get [{sName}]... FAILED\nError: {ex.Message}");
            }
        }

        /// <summary>
        /// The host name is stored as hex-encoded ASCII in a field that can hold trailing NUL
        /// bytes. After decoding, the NULs are removed so the text box shows only the name. For
        /// example "61626300" decodes to "abc\0" and then becomes "abc". An empty reply is shown as
        /// an empty box.
        /// </summary>
        private void btnGetWifi_HostName_Click(object sender, RoutedEventArgs e)
        {
            string sName = ((Button)sender).Uid;
            string sReturnValue = "";
            try
            {
                DynaFlexConfigItem configItem = getConfigItem(sName);
                if (configItem != null)
                {
                    sReturnValue = configItem.Get();
                    logMsg($"Get [{sName}] return value: [{sReturnValue}]... {mOperationStatusValue[mOperationStatus]}");

                    if (!String.IsNullOrEmpty(sReturnValue))
                    {
                        sReturnValue = utils.HexToASCIIString(sReturnValue);
                        sReturnValue = sReturnValue.Replace("\0", String.Empty);
                    }
                    txtWifi_HostName.Text = sReturnValue;
                }
            }
            catch (Exception ex)
            {
                logMsg($"Get [{sName}] Error: [{ex.Message}]");
            }
        }

        /// <summary>
        /// Rejects an empty name or one longer than 64 characters before any write. The name is
        /// then sent as hex ASCII, for example "abc" becomes "616263". The 64 passed to Set matches
        /// that length limit.
        /// </summary>
        private async void btnSetWifi_HostName_Click(object sender, RoutedEventArgs e)
        {
            string sName = ((Button)sender).Uid;
            string sData = WifiHostname;
            
            try
            {
                DynaFlexConfigItem configItem = getConfigItem(sName);
                if (String.IsNullOrEmpty(sData))
                {
                    msgBox("Wireless Hostname is invalid or emptied", MSG_BOX_TYPE.INFO, "DynaFlex Utility");
                    return;
                }

                if (sData.Length > 64)
                {
                    msgBox("Wireless Hostname length is over 64 charaters.", MSG_BOX_TYPE.INFO, "DynaFlex Utility");
                    return;
                }

                configItem.Set(utils.ASCIIStringToHex(sData), 64);

                await Task.Delay(300);
                logMsg($"Set [{sName}] value: [{sData}]... {mOperationStatusValue[mOperationStatus]}");
            }
            catch (Exception ex)
            {
                logMsg($"Get [{sName}]... FAILED\nError: {ex.Message}");
            }
        }

        /// <summary>
        /// Reading the password is not possible here. The handler only shows an explanation and
        /// never contacts the device.
        /// </summary>
        private void btnGetWifi_Password_Click(object sender, RoutedEventArgs e)
        {
            string sName = ((Button)sender).Uid;
            try
            {
                msgBox("For security purpose, the Read Password functionality has been disabled by Firmware designed.\nSet Password is still working as normal.", MSG_BOX_TYPE.INFO, "DynaFlex Utility");
            }
            catch (Exception ex)
            {
                logMsg($"Get [{sName}] Error: [{ex.Message}]");
            }
        }

        private async void btnSetWifi_Password_Click(object sender, RoutedEventArgs e)
        {
            string sName = ((Button)sender).Uid;
            string sData = txtWifi_Password.Text;
            // The password is trimmed before the checks, so leading or trailing spaces are never
            // written and a password made only of spaces counts as empty.
            sData = sData.Trim();

            try
            {
                DynaFlexConfigItem configItem = getConfigItem(sName);
                if (String.IsNullOrEmpty(sData))
                {
                    msgBox("Wireless Password is empty", MSG_BOX_TYPE.INFO, "DynaFlex Utility");
                    return;
                }

                if (sData.Length > 63)
                {
                    msgBox("Wireless Password length is over 63 charaters.", MSG_BOX_TYPE.INFO, "DynaFlex Utility");
                    return;
                }

                // The text is sent as hex ASCII with a limit of 63, the same as the length check
                // above.
                configItem.Set(utils.ASCIIStringToHex(sData), 63);

                await Task.Delay(300);
                // The log line masks the value so the password never appears in the log.
                logMsg($"Set [{sName}] value: [********]... {mOperationStatusValue[mOperationStatus]}");
            }
            catch (Exception ex)
            {
                logMsg($"Get [{sName}]... FAILED\nError: {ex.Message}");
            }
        }

        /// <summary>
        /// Turns the stored four-byte address into dotted-decimal text, one byte per part. For
        /// example the reply "C0A80164" becomes 192.168.1.100. The log line shows the raw hex. An
        /// empty reply leaves the text box unchanged.
        /// </summary>
        private void btnGetDeviceIPAddress_Click(object sender, RoutedEventArgs e)
        {
            string sName = ((Button)sender).Uid;
            string sReturnValue = "";
            try
            {
                DynaFlexConfigItem configItem = getConfigItem(sName);
                if (configItem != null)
                {
                    sReturnValue = configItem.Get();
                    logMsg($"Get [{sName}] return value: [{sReturnValue}]... {mOperationStatusValue[mOperationStatus]}");
                    
                    if (!String.IsNullOrEmpty(sReturnValue))
                    {
                        byte[] iByteArray = utils.HexStringToByteArray(sReturnValue);
                        sReturnValue = string.Join(".", iByteArray.Select(x => x.ToString()));
                        txtDeviceStaticIP.Text = sReturnValue;
                    }        
                }
            }
            catch (Exception ex)
            {
                logMsg($"Get [{sName}] Error: [{ex.Message}]");
            }
        }

        private async void btnSetDeviceIPAddress_Click(object sender, RoutedEventArgs e)
        {
            string sName = ((Button)sender).Uid;
            string sData = WifiDeviceIp;

            try
            {
                DynaFlexConfigItem configItem = getConfigItem(sName);
                if (String.IsNullOrEmpty(sData))
                {
                    msgBox("Device Static IP Address is empty", MSG_BOX_TYPE.INFO, "DynaFlex Utility");
                    return;
                }

                // Define the regular expression pattern
                string pattern = @"^(\d{1,3})\.(\d{1,3})\.(\d{1,3})\.(\d{1,3})$";

                // Create a Regex object
                Regex regex = new Regex(pattern);

                // Check if the string matches the regular expression
                if (regex.IsMatch(sData))
                {
                    byte[] iByteArrayIP = new byte[4];
                    // Match the string with the regular expression
                    Match match = regex.Match(sData);
                    // The pattern allows up to three digits per part, so a value such as 300
                    // passes the regex. Byte.Parse then throws an OverflowException, which the
                    // catch below logs, and nothing is written.
                    iByteArrayIP[0] = Byte.Parse( match.Groups[1].Value );
                    iByteArrayIP[1] = Byte.Parse(match.Groups[2].Value);
                    iByteArrayIP[2] = Byte.Parse(match.Groups[3].Value);
                    iByteArrayIP[3] = Byte.Parse(match.Groups[4].Value);
                    configItem.Set(utils.ByteArrayToHexString(iByteArrayIP));


                    await Task.Delay(300);
                    logMsg($"Set [{sName}] value: [{sData}]... {mOperationStatusValue[mOperationStatus]}");
                }
                else
                {
                    msgBox($"Device Static IP Address [{sData}] is invalid", MSG_BOX_TYPE.INFO, "DynaFlex Utility");
                }
                
            }
            catch (Exception ex)
            {
                logMsg($"Get [{sName}]... FAILED\nError: {ex.Message}");
            }
        }

        /// <summary>
        /// Same conversion as the device IP read: each byte of the hex reply becomes one
        /// dotted-decimal part. For example "FFFFFF00" becomes 255.255.255.0. An empty reply leaves
        /// the box as it was.
        /// </summary>
        private void btnGetMaskAddress_Click(object sender, RoutedEventArgs e)
        {
            string sName = ((Button)sender).Uid;
            string sReturnValue = "";
            try
            {
                DynaFlexConfigItem configItem = getConfigItem(sName);
                if (configItem != null)
                {
                    sReturnValue = configItem.Get();
                    logMsg($"Get [{sName}] return value: [{sReturnValue}]... {mOperationStatusValue[mOperationStatus]}");

                    if (!String.IsNullOrEmpty(sReturnValue))
                    {
                        byte[] iByteArray = utils.HexStringToByteArray(sReturnValue);
                        sReturnValue = string.Join(".", iByteArray.Select(x => x.ToString()));
                        txtMaskAddress.Text = sReturnValue;
                    }
                }
            }
            catch (Exception ex)
            {
                logMsg($"Get [{sName}] Error: [{ex.Message}]");
            }
        }

        private async void btnSetMaskAddress_Click(object sender, RoutedEventArgs e)
        {
            string sName = ((Button)sender).Uid;
            string sData = WifiMaskAddr;

            try
            {
                DynaFlexConfigItem configItem = getConfigItem(sName);
                if (String.IsNullOrEmpty(sData))
                {
                    msgBox("Mask Address is empty", MSG_BOX_TYPE.INFO, "DynaFlex Utility");
                    return;
                }

                // Define the regular expression pattern
                string pattern = @"^(\d{1,3})\.(\d{1,3})\.(\d{1,3})\.(\d{1,3})$";

                // Create a Regex object
                Regex regex = new Regex(pattern);

                // Check if the string matches the regular expression
                if (regex.IsMatch(sData))
                {
                    byte[] iByteArrayIP = new byte[4];
                    // Match the string with the regular expression
                    Match match = regex.Match(sData);
                    iByteArrayIP[0] = Byte.Parse(match.Groups[1].Value);
                    iByteArrayIP[1] = Byte.Parse(match.Groups[2].Value);
                    iByteArrayIP[2] = Byte.Parse(match.Groups[3].Value);
                    iByteArrayIP[3] = Byte.Parse(match.Groups[4].Value);
                    configItem.Set(utils.ByteArrayToHexString(iByteArrayIP));

                    await Task.Delay(300);
                    logMsg($"Set [{sName}] value: [{sData}]... {mOperationStatusValue[mOperationStatus]}");
                }
                else
                {
                    msgBox($"Mask Address [{sData}] is invalid", MSG_BOX_TYPE.INFO, "DynaFlex Utility");
                }

            }
            catch (Exception ex)
            {
                logMsg($"Get [{sName}]... FAILED\nError: {ex.Message}");
            }
        }

        private void btnGetGatewayAddress_Click(object sender, RoutedEventArgs e)
        {
            string sName = ((Button)sender).Uid;
            string sReturnValue = "";
            try
            {
                DynaFlexConfigItem configItem = getConfigItem(sName);
                if (configItem != null)
                {
                    sReturnValue = configItem.Get();
                    if (!String.IsNullOrEmpty(sReturnValue))
                    {
                        byte[] iByteArray = utils.HexStringToByteArray(sReturnValue);
                        sReturnValue = string.Join(".", iByteArray.Select(x => x.ToString()));
                        txtGatewayAddress.Text = sReturnValue;
                    }
                    logMsg($"Get [{sName}] return value: [{sReturnValue}]... {mOperationStatusValue[mOperationStatus]}");
                }
            }
            catch (Exception ex)
            {
                logMsg($"Get [{sName}] Error: [{ex.Message}]");
            }
        }

        /// <summary>
        /// Same validation and four-byte packing as the other address writes. The dotted text is
        /// logged after the pause, not the hex that was sent.
        /// </summary>
        private async void btnSetGatewayAddress_Click(object sender, RoutedEventArgs e)
        {
            string sName = ((Button)sender).Uid;
            string sData = WifiGatewayAddr;

            try
            {
                DynaFlexConfigItem configItem = getConfigItem(sName);
                if (String.IsNullOrEmpty(sData))
                {
                    msgBox("Gateway Address is empty", MSG_BOX_TYPE.INFO, "DynaFlex Utility");
                    return;
                }

                // Define the regular expression pattern
                string pattern = @"^(\d{1,3})\.(\d{1,3})\.(\d{1,3})\.(\d{1,3})$";

                // Create a Regex object
                Regex regex = new Regex(pattern);

                // Check if the string matches the regular expression
                if (regex.IsMatch(sData))
                {
                    byte[] iByteArrayIP = new byte[4];
                    // Match the string with the regular expression
                    Match match = regex.Match(sData);
                    iByteArrayIP[0] = Byte.Parse(match.Groups[1].Value);
                    iByteArrayIP[1] = Byte.Parse(match.Groups[2].Value);
                    iByteArrayIP[2] = Byte.Parse(match.Groups[3].Value);
                    iByteArrayIP[3] = Byte.Parse(match.Groups[4].Value);
                    configItem.Set(utils.ByteArrayToHexString(iByteArrayIP));

                    await Task.Delay(300);
                    logMsg($"Set [{sName}] value: [{sData}]... {mOperationStatusValue[mOperationStatus]}");
                }
                else
                {
                    msgBox($"Gateway Address [{sData}] is invalid", MSG_BOX_TYPE.INFO, "DynaFlex Utility");
                }


            }
            catch (Exception ex)
            {
                logMsg($"Get [{sName}]... FAILED\nError: {ex.Message}");
            }
        }
        #endregion

        #region Event Handler for Tab General
        /// <summary>
        /// Keeps CertPassword in step with the masked box. Setting passwordBoxCert.Password in
        /// code, as the show/hide toggle does, also raises this event.
        /// </summary>
        private void passwordBoxCert_PasswordChanged(object sender, RoutedEventArgs e)
        {
            CertPassword = passwordBoxCert.Password;
        }

        /// <summary>
        /// Switches between the masked PasswordBox and a plain TextBox. The current text is copied
        /// across each time, so an edit made in one box is kept when the other box is shown.
        /// </summary>
        private void btnShowPassword_Click(object sender, RoutedEventArgs e)
        {
            if (textboxCertPassword.Visibility == Visibility.Hidden)
            {
                textboxCertPassword.Visibility = Visibility.Visible;
                textboxCertPassword.Text = passwordBoxCert.Password;
                imgShowPassword.Source = Global.bm_CertPwd_Clear;
                passwordBoxCert.Visibility = Visibility.Hidden;
            }
            else
            {
                textboxCertPassword.Visibility = Visibility.Hidden;
                imgShowPassword.Source = Global.bm_CertPwd_Masked;
                passwordBoxCert.Visibility = Visibility.Visible;
                // Copying the plain text back into the PasswordBox raises PasswordChanged, and
                // that updates CertPassword.
                passwordBoxCert.Password = textboxCertPassword.Text;
            }
        }

        private void chkIsTLS_Checked(object sender, RoutedEventArgs e)
        {
            // Comparing with true treats an unset (null) check state as false.
            mIsTLS = ((CheckBox)sender).IsChecked == true;
        }

        private void chkSecureConn_Checked(object sender, RoutedEventArgs e)
        {
            string uri = AddressTextBox.Text;
            bool secureConn = ((CheckBox)sender).IsChecked == true;

            if (secureConn)
            {
                if (AddressTextBox.Text != "")
                {
                    // "wss:" does not contain "ws:", so running this on an address that is already
                    // secure leaves it unchanged.
                    AddressTextBox.Text = uri.Replace("ws:", "wss:");
                }
                else
                {
                    AddressTextBox.Text = "wss://";
                }

            }
            else
            {
                if (AddressTextBox.Text != "")
                {
                    AddressTextBox.Text = uri.Replace("wss:", "ws:");
                }
                else
                {
                    AddressTextBox.Text = "ws://";
                }
            }
        }

        private void cboVASMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            logMsg("");
            // The selected item is unboxed as a KeyValuePair, so the combo box items must be pairs
            // of a display string and a VASMode.
            KeyValuePair<string, VASMode> vasMode = (KeyValuePair<string, VASMode>)((ComboBox)sender).SelectedItem;
            mVASMode = vasMode.Value;
        }
        #endregion Event Handler for Tab General

        #region Event Handler for Tab NFC

        /// <summary>
        /// Walks a TLV byte string: one type byte, then a length byte. A length byte of FF means
        /// the next two bytes hold a big-endian length. Each type 03 block is copied out as one
        /// NDEF message in hex, FE ends the walk, and any other type is skipped by its length. For
        /// example 03 03 AA BB CC FE 00 gives ["AABBCC"], and 03 FF 01 2C gives a length of 0x012C
        /// = 300.
        /// </summary>
        private List<string> getNDEFMessages(string tlvString)
        {
            List<string> ndefStrings = new List<string>();
            try
            {
                byte[] ndefBytes = MTParser.getByteArrayFromHexString(tlvString);

                int ptr = 0;
                while (ptr < ndefBytes.Length)
                {
                    logMsg("getNDEFMessages-01");

                    byte type = ndefBytes[ptr++];
                    logMsg("getNDEFMessages-01.1");
                    // Masking with 0xFF turns the byte into an int from 0 to 255, so the FF test
                    // below compares against 255.
                    int length = (ndefBytes[ptr++] & 0xFF);
                    logMsg("getNDEFMessages-01.2");

                    if (length == 0xFF)
                    {
                        length = (ndefBytes[ptr++] & 0xFF) << 8;
                        length |= ndefBytes[ptr++] & 0xFF;
                    }
                    logMsg("getNDEFMessages-02");
                    //*** Type 0x03 is NDEF Message Data ***
                    if (type == 3)
                    {
                        byte[] temp = new byte[length];
                        logMsg("getNDEFMessages-02.1");
                        // A length that runs past the end of the buffer makes Array.Copy throw.
                        // The catch logs it and returns only the messages found before that point.
                        Array.Copy(ndefBytes, ptr, temp, 0, length);
                        logMsg("getNDEFMessages-02.2");
                        string strNdefMessage = MTParser.getHexString(temp);
                        ndefStrings.Add(strNdefMessage);
                    }
                    //*** Type 0xFE is Terminator (last block) ***
                    else if (type == 254)
                    {
                        break;
                    }
                

                    // The pointer moves past the value for every type except the terminator, which
                    // leaves the loop before this line runs.
                    ptr += length;
                }
            }
            catch (Exception e)
            {
                logMsg("getNDEFMessages Exception.\nError: " + e.Message);
            }

            return ndefStrings;
        }

        /// <summary>
        /// Clears the results shown earlier before a new read starts, so old records are not mixed
        /// with the new ones.
        /// </summary>
        private void btnReadNFC_Click(object sender, RoutedEventArgs e)
        {
            cleanUpNFCResultView();
            startReadingNFC();
        }

        /// <summary>
        /// Adds one record to the card by rewriting every record: the card is read first through
        /// prepareNFCWrite, the new item is added to mNFCTagResults, and updateAllNFCTags writes
        /// the full list back. The end-of-read beep is turned off for the whole operation and
        /// restored on every exit path after this point.
        /// </summary>
        private async void btnAppendNFCTag_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(txtNFC_RecordValue.Text))
            {
                msgBox("Please enter valid data for Record Value.", MSG_BOX_TYPE.ERROR, "DynaFlex Utility");
                return;
            }

            NFC_Append = true;

            // Disable the Beep when end the NFC scanning
            NFC_BeepEndReading_last = NFC_BeepEndReading;
            NFC_BeepEndReading = false;

            // The record value was already checked above, so this test only matters when the
            // record type is empty. In that case nothing is armed and the method goes straight to
            // restoring the flags.
            if (!string.IsNullOrEmpty(txtNFC_RecordValue.Text) && !string.IsNullOrEmpty(cboTagRecordType.Text))
            {
                // A new completion source is made for each append, so a result left over from an
                // earlier read cannot release this wait.
                mWaitForNFCReadComplete = new TaskCompletionSource<bool>();
                _NFC_WAIT_USER_SELECTION = true;

                EventDrivenTransaction = false;
                chkNFCEventDriven.IsEnabled = false;
                btnReadNFC.IsEnabled = false;

                // Event-driven mode and the read button stay disabled while the dialog is open, so
                // a card presented during the prompt does not start an ordinary read.
                if (msgBox("- Please remove card from device.\n- Put it back and press OK to continue.", MSG_BOX_TYPE.OKCANCEL, "DynaFlex Utility") == MessageBoxResult.Cancel)
                {
                    NFC_Append = false;
                    // The source is cancelled before anything awaits it. This path returns first,
                    // so the await below never sees the cancellation.
                    mWaitForNFCReadComplete.TrySetCanceled();
                    // Restore Beep when cancel flag, and free the reader for the next read.
                    NFC_BeepEndReading = NFC_BeepEndReading_last;
                    _NFC_WAIT_USER_SELECTION = false;
                    EventDrivenTransaction = true;
                    chkNFCEventDriven.IsEnabled = true;
                    EnableReadNFCButton();
                    return;
                }

                EventDrivenTransaction = true;
                chkNFCEventDriven.IsEnabled = true;
                prepareNFCWrite();
                
                // The method stays here until mWaitForNFCReadComplete is completed. The records
                // written after this depend on the card having been read first; when the reader
                // could not be armed, nothing was read and nothing is written.
                bool read = await mWaitForNFCReadComplete.Task;
                // The 500 ms pause runs before _NFC_WAIT_USER_SELECTION is cleared, so the flag is
                // still up for that long after the read result arrives.
                await Task.Delay(500);
                _NFC_WAIT_USER_SELECTION = false;
                if (read)
                {
                    // The new item is shown in the list before the write. Because updateAllNFCTags
                    // sends the whole list, the card ends up with the old records followed by the
                    // new one.
                    appendTagToList(new NFCTagItem(cboTagRecordType.Text, txtNFC_RecordValue.Text));
                    updateAllNFCTags();
                }
            }
            NFC_Append = false;

            // Restore Beep when idle reader
            NFC_BeepEndReading = NFC_BeepEndReading_last;
            // The read button was disabled at the start of the append.
            EnableReadNFCButton();
        }

        /// <summary>
        /// Adds an item to the result list and refreshes the ListView. A plain List does not notify
        /// the control of changes, so the ItemsSource is set to null and back to make the control
        /// read it again. Nothing happens when mNFCTagResults is null.
        /// </summary>
        protected async void appendTagToList(NFCTagItem item)
        {
            if (mNFCTagResults != null)
            {
                mNFCTagResults.Add(item);
                listviewNFC_Results.ItemsSource = null;
                listviewNFC_Results.ItemsSource = mNFCTagResults;
                listviewNFC_Results.Items.Refresh();
                await Task.Delay(500);
            }
        }

        /// <summary>
        /// Stops only when no device is returned or the device is in the AWAIT state. The write
        /// handler also turns away the NONE state, but this one does not.
        /// </summary>
        private void btnUpdateAllNFCTags_Click(object sender, RoutedEventArgs e)
        {
            IDevice iDevice = getDevice("");
            if (iDevice == null)
            {
                return;
            }

            if (iDevice.getConnectionState() == ConnectionState.CONNECTION_STATE_AWAIT)
            {
                msgBox("Device is not connected.", MSG_BOX_TYPE.ERROR, "DynaFlex Utility");
                return;
            }

            updateAllNFCTags();
        }

        /// <summary>
        /// Turns every item in mNFCTagResults into an NDEF record, builds one message from all of
        /// them and adds an FE terminator byte. It then passes the bytes to writeNDEFMessage. A
        /// null or empty list, or a null message from BuildNDEFMessage, writes nothing.
        /// </summary>
        protected void updateAllNFCTags()
        {
            if (mNFCTagResults != null)
            {
                if (mNFCTagResults.Count > 0)
                {
                    List<MTNdefRecord> ndefTags = new List<MTNdefRecord>();
                    foreach (NFCTagItem item in mNFCTagResults)
                    {
                        ndefTags.Add(item.getNdefRecord());
                    }

                    byte[] ndefMessage = MTNdef.BuildNDEFMessage(ndefTags);

                    // Write the Final Message
                    if (ndefMessage != null)
                    {
                        string nfcData = MTParser.getHexString(ndefMessage) + "FE"; // Terminator
                        logMsg($"nfcData={nfcData}");
                        writeNDEFMessage(MTParser.getByteArrayFromHexString(nfcData));
                    }
                }
            }
        }

        /// <summary>
        /// Starts a block-by-block NDEF write. It refuses null or empty data and any state other
        /// than READY. The data is copied into mNDEFBytes, so later changes to the caller's array
        /// do not affect the write. The block counter is then reset.
        /// </summary>
        private bool writeNDEFMessage(byte[] data)
        {
            if (data == null)
                return false;

            if (data.Length < 1)
                return false;

            if (mNFCState != NFCState.READY)
                return false;

            logMsg($"[NFC writeNDEFMessage={MTParser.getHexString(data)}]");

            int length = data.Length;

            mNDEFBytes = new byte[length];
            Array.Copy(data, 0, mNDEFBytes, 0, length);
            mNDEFBlock = 0;

            // The post-increment passes block 0 and leaves mNDEFBlock at 1.
            writeNDEFBlock(mNDEFBlock++);

            return true;
        }


        /// <summary>
        /// Arms the reader for the read that comes before a write, using a transaction whose
        /// payment methods include NFC. If called from another thread it queues itself on the
        /// dispatcher and returns at once; the caller's await on mWaitForNFCReadComplete is what
        /// waits for the result. On every failure path the wait is completed with false, so the
        /// awaiting handler moves on and writes nothing.
        /// </summary>
        private void prepareNFCWrite()
        {
            try
            {
                if (!Dispatcher.CheckAccess())
                {
                    Dispatcher.BeginInvoke(new UIDispatcher(prepareNFCWrite), DispatcherPriority.Normal);
                    return;
                }
            }
            catch (Exception)
            {
                return;
            }

            try
            {
                mTransaction = new Transaction();
                // The amount and EMV settings are set only because startTransaction needs a
                // complete transaction; the NFC payment method added below is what lets the reader
                // pick up the tag.
                mTransaction.Timeout = 255;
                mTransaction.TransactionType = 0;
                mTransaction.Amount = "1.00";
                mTransaction.QuickChip = true;
                mTransaction.EMVOnly = true;
                List<PaymentMethod> methods = TransactionBuilder.GetPaymentMethods(false, false, true, false);
                methods.Add(PaymentMethod.PAYMENT_METHOD_NFC);
                // The state is ENABLED while the transaction starts and becomes DESFIRE_WRITE_DATA
                // only when startTransaction returns true.
                mNFCState = NFCState.ENABLED;
                mTransaction.PaymentMethods = methods;
                IDevice iDevice = getDevice("");
                if (iDevice != null)
                {
                    // This window is subscribed again to all device events before the transaction
                    // starts, so the events from the read reach it.
                    iDevice.unsubscribeAll(this);
                    iDevice.subscribeAll(this);
                    // Clearing mFallbackManager before this transaction keeps any earlier fallback
                    // handling from carrying over into it.
                    this.mFallbackManager = null;

                    if (iDevice.startTransaction(mTransaction))
                    {
                        logMsg("[Arm NFC]");
                        mNFCState = NFCState.DESFIRE_WRITE_DATA;
                    }
                    else
                    {
                        logMsg("\n\nPAYMENT METHOD NOT SUPPORTED");
                        mWaitForNFCReadComplete?.TrySetResult(false);
                    }
                }
                else
                {
                    mWaitForNFCReadComplete?.TrySetResult(false);
                }
            }
            catch (Exception ex)
            {
                logMsg($"prepareNFCWrite Error: {ex.Message}");
                mWaitForNFCReadComplete?.TrySetResult(false);
            }
        }


        /// <summary>
        /// Builds and sends an encrypted DESFire write-data command for the given hex data. The
        /// data length goes in three bytes, least significant first. The data is padded with 80 and
        /// zeros to whole 16-byte blocks, then AES-encrypted with an IV made by encrypting A55A,
        /// the TI and the command counter. The command and its MAC come from
        /// DESFireLight.BuildWriteDataCommand.
        /// </summary>
        private void writeNFC_DESFIRE(string data)
        {

            // The command counter that follows the read (its reply used 0100, LSB first).
            string strCommand = "0100";

            string ptiStr = MTParser.getHexString(mTI);

            string strServiceCode = "00";

            string strOffset = "000000";
            // The data's length in bytes, 3 bytes LSB first.
            string strLength = MTParser.getHexString(BitConverter.GetBytes(data.Length / 2)).Substring(0, 6);

            // The data is padded with 80 and zeros to whole 16-byte blocks.
            string strDataPadding = data + "80";
            // Example: 20 data characters plus "80" make 22, and (22 + 31) / 32 * 32 = 32, so ten
            // zeros are added to make one 16-byte block. 30 characters plus "80" make exactly 32
            // and get no zeros. 32 characters become 34 and are padded to 64.
            strDataPadding = strDataPadding.PadRight((strDataPadding.Length + 31) / 32 * 32, '0');
            // The IV input is 16 bytes: A55A, the TI, the command counter and 8 zero bytes.
            string strPlainDataToEncrypt = "A55A" + ptiStr + strCommand + "0000000000000000";
            // The encrypted IV input is the IV of the data, whose blocks are chained to each other.
            byte[] encBlock = DESFireLight.AESEncrypt(mENCKey, AES_IV, MTParser.getByteArrayFromHexString(strPlainDataToEncrypt));
            // The encrypted IV block from the line above is the IV for the data, so the same TI
            // and counter must be used for both encryptions.
            string strEncryptedData = MTParser.getHexString(DESFireLight.AESEncrypt(mENCKey, encBlock, MTParser.getByteArrayFromHexString(strDataPadding)));

            mNFCState = NFCState.DESFIRE_WRITE_DATA;
            string strWriteAppDataCMD = DESFireLight.BuildWriteDataCommand(strCommand, ptiStr, strServiceCode, strOffset, strLength, strEncryptedData, mMACKey);
            logMsg($"[Write Data Command: {strWriteAppDataCMD}]");
            mDevice.sendDESFireNFCCommand(new MTUSDKNET.BaseData(strWriteAppDataCMD), false, false);

        }

        /// <summary>
        /// Replaces all records on the card with the single record from the form. The card is read
        /// first through prepareNFCWrite, then the NDEF message with its FE terminator is written
        /// either as a DESFire command or as NDEF blocks. The list view is then replaced to show
        /// only that record. The connection checks accept neither the AWAIT nor the NONE state.
        /// </summary>
        private async void btnWirteNFCTag_Click(object sender, RoutedEventArgs e)
        {
            IDevice iDevice = getDevice("");
            if (iDevice == null)
            {
                msgBox("Device is not connected.", MSG_BOX_TYPE.ERROR, "DynaFlex Utility");
                return;
            }
            
            
            if( iDevice.getConnectionState() == ConnectionState.CONNECTION_STATE_AWAIT || iDevice.getConnectionState() == ConnectionState.CONNECTION_STATE_NONE )
            {
                msgBox("Device is not connected.", MSG_BOX_TYPE.ERROR, "DynaFlex Utility");
                return;
            }

            if (string.IsNullOrEmpty(cboTagRecordType.Text) || string.IsNullOrEmpty(txtNFC_RecordValue.Text))
            {
                msgBox("Please select Record Type and Record Value cannot be empty.", MSG_BOX_TYPE.ERROR, "DynaFlex Utility");
                return;
            }

            NFC_Write = true;

            // Disable the Beep when end the NFC scanning
            NFC_BeepEndReading_last = NFC_BeepEndReading;
            NFC_BeepEndReading = false;

            _NFC_WAIT_USER_SELECTION = true;

            EventDrivenTransaction = false;
            chkNFCEventDriven.IsEnabled = false;
            btnReadNFC.IsEnabled = false;

            // The completion source is made before the prompt, so the cancel path can cancel it
            // and a late result from an earlier read cannot complete this one.
            mWaitForNFCReadComplete = new TaskCompletionSource<bool>();

            // On cancel, the write flag and beep setting are restored and the reader is freed for
            // the next read before returning.
            if (msgBox("Write NFC Tag will overwrite all records in the card.\nPlease remove card from device.\n-Put it back and press OK to continue.", MSG_BOX_TYPE.OKCANCEL, "DynaFlex Utility") == MessageBoxResult.Cancel)
            {
                NFC_Write = false;
                mWaitForNFCReadComplete.TrySetCanceled();
                // Restore Beep when reader is idle
                NFC_BeepEndReading = NFC_BeepEndReading_last;
                _NFC_WAIT_USER_SELECTION = false;
                EventDrivenTransaction = true;
                chkNFCEventDriven.IsEnabled = true;
                EnableReadNFCButton();
                return;
            }
            
            EventDrivenTransaction = true;
            chkNFCEventDriven.IsEnabled = true;
            // The write flow keeps the tag's session open after the read.
            NFCReadOnlyMode = false;
            prepareNFCWrite();

            // prepareNFCWrite can complete this wait with false. A true result means the card was
            // read and the card type in mNFCCardType can be used.
            bool read = await mWaitForNFCReadComplete.Task;
            await Task.Delay(500);
            _NFC_WAIT_USER_SELECTION = false;
            // When the reader could not be armed, nothing was read: the flags are restored and
            // nothing is written.
            if (!read)
            {
                NFC_Write = false;
                NFCReadOnlyMode = true;
                NFC_BeepEndReading = NFC_BeepEndReading_last;
                EnableReadNFCButton();
                return;
            }

            // For a DESFire card the state is switched to a DESFire write, which writeNFC_DESFIRE
            // carries out below; writeNDEFMessage writes the other tags, in the READY state.
            if (mNFCCardType == NFCState.DESFIRE_DETECTED)
            {
                mNFCState = NFCState.DESFIRE_WRITE_DATA;
            }

            // The message holds only this one record, so any records that were on the card before
            // are gone after the write.
            List<MTNdefRecord> ndefTags = new List<MTNdefRecord>
            {
                convertToTagRecord(cboTagRecordType.Text, txtNFC_RecordValue.Text)
            };

            byte[] ndefMessage = MTNdef.BuildNDEFMessage(ndefTags);

            
            if (ndefMessage != null)
            {
                // The FE byte added to the hex ends the TLV, in the same way getNDEFMessages stops
                // at it when reading.
                string nfcData = MTParser.getHexString(ndefMessage) + "FE"; // Terminator
                logMsg($"nfcData={nfcData}");
                if (mNFCCardType == NFCState.DESFIRE_DETECTED)
                    writeNFC_DESFIRE(nfcData);
                else
                    writeNDEFMessage(MTParser.getByteArrayFromHexString(nfcData));
            }
            NFCReadOnlyMode = true;


            // The result list is replaced and not appended to, to match the card, which now holds
            // only this record.
            mNFCTagResults = new List<NFCTagItem>();
            mNFCTagResults.Add(new NFCTagItem(cboTagRecordType.Text, txtNFC_RecordValue.Text));

            listviewNFC_Results.ItemsSource = null;
            listviewNFC_Results.ItemsSource = mNFCTagResults;
            NFC_Write = false;

            // Restore Beep when reader is idle
            NFC_BeepEndReading = NFC_BeepEndReading_last;
            EnableReadNFCButton();

        }

        /// <summary>
        /// Clears the result view and the NFC state, and passes an empty card type to
        /// sendToNFCCardType, so nothing from the last card is left after cleanup.
        /// </summary>
        private void btnCleanupNFCResult_Click(object sender, RoutedEventArgs e)
        {
            cleanUpNFCResultView();
            cleanupNFC();
            sendToNFCCardType("");
        }
        #endregion Event Handler for Tab NFC


        #region Event Handler for Tab Tasks
        private void cbNFCRecordType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBoxItem selectedType = (ComboBoxItem)((ComboBox)sender).SelectedItem;
            if ((string)selectedType.Content == "URI")
            {
                txtNFC_RecordPrefix.Text = "https://";
            }
            else
            {
                txtNFC_RecordPrefix.Text = "";
            }
        }
        #endregion Event Handler for Tab Tasks

        #region Event Handler for Tab Configuration
        /// <summary>
        /// Copies this box's state to the general, barcode and NFC event-driven boxes, so all three
        /// always show the same choice whichever tab it was changed on.
        /// </summary>
        private void chkNFCEventDriven_Checked(object sender, RoutedEventArgs e)
        {
            CheckBox chkBox = (CheckBox)sender;
            chkEventDriven.IsChecked = chkBox.IsChecked;
            chkBCREventDriven.IsChecked = chkBox.IsChecked;
            chkNFCEventDriven.IsChecked = chkBox.IsChecked;
        }

        /// <summary>
        /// Write and append save this value in NFC_BeepEndReading_last, turn it off, and restore
        /// the saved value when they finish. A change made here while one of them is running is
        /// lost when the saved value is restored.
        /// </summary>
        private void chkNFCBeepEndReading_Checked(object sender, RoutedEventArgs e)
        {
            CheckBox iCheckBox = (CheckBox)sender;
            // IsChecked.Value assumes the box has two states. A null state would throw.
            NFC_BeepEndReading = iCheckBox.IsChecked.Value;
        }

        /// <summary>
        /// Mirrors the "write only" check box. The handler below is its only writer.
        /// </summary>
        public bool NFC_WriteLastCommand { get; set; } = false;
        private void chkNFCWriteOnly_Checked(object sender, RoutedEventArgs e)
        {
            CheckBox iCheckBox = (CheckBox)sender;
            NFC_WriteLastCommand = iCheckBox.IsChecked.Value;
        }

        #endregion Event Handler for Tab Configuration

        #region Event Handler for Tab Device Management
        /// <summary>
        /// Opens the customization dialog with the current settings and keeps the dialog's settings
        /// only when it closes with OK. The tax label is then chosen from mIsTaxAsSurcharge and the
        /// rate box is refilled. A call from a thread other than the UI thread does nothing, and
        /// exceptions are silently dropped.
        /// </summary>
        protected void displayCustomizeWindow()
        {
            try
            {
                if (Dispatcher.CheckAccess())
                {
                    CustomizeWindow window = new CustomizeWindow(mCustomizedSettings);
                    window.Owner = this;
                    if (window.ShowDialog() == true)
                    {
                        mCustomizedSettings = window.mSettings;
                        if (mIsTaxAsSurcharge)
                        {
                            lblTaxRate.Content = "Surcharge:";
                        }
                        else
                        {
                            lblTaxRate.Content = "Tax Rate:";
                        }
                        txtTaxRate.Text = mCustomizedSettings.TaxSurchargeRate;
                    }
                    // Clearing Owner after the dialog closes removes the reference from the dialog
                    // back to this window.
                    window.Owner = null;
                    window = null;
                }
            }
            catch (Exception)
            {
            }
        }
        #endregion Event Handler for Tab Device Management

        #region Event Handler for Main Window Ribbon Menu
        private void btnTipMode_Click(object sender, RoutedEventArgs e)
        {
            displayCustomizeWindow();
        }

        private void btnUIFeatures_Click(object sender, RoutedEventArgs e)
        {
            displayDeviceUIPage();
        }

        /// <summary>
        /// Opens the device UI page dialog with new default settings each time. On OK it sends the
        /// chosen page to the device control: text lines, text buttons, amount buttons or an image.
        /// A PageOption that matches none of these four sends nothing. This runs only on the UI
        /// thread, and errors are logged.
        /// </summary>
        protected void displayDeviceUIPage()
        {
            try
            {
                if (Dispatcher.CheckAccess())
                {
                    DeviceUIPageSettings settings = new DeviceUIPageSettings();
                    DeviceUIPage window = new DeviceUIPage(settings);
                    window.Owner = this;
                    if (window.ShowDialog() == true)
                    {
                        settings = window.mSettings;
                        if (settings != null)
                        {
                            IDeviceControl iDeviceControl = getDeviceControl();
                            if (iDeviceControl != null)
                            {
                                // PageOption is stored as an int, so each branch compares it with
                                // the enum value cast to int.
                                if (settings.PageOption == (int)DeviceUIPageType.DeviceUIPageTypeTextLine)
                                {
                                    iDeviceControl.showUIPageWithTextLines(settings.Timeout, settings.LineText1, settings.LineText2, settings.LineText3, settings.LineText4, settings.LineText5, settings.FButtonMiddleTextStringID);
                                }
                                else if (settings.PageOption == (int)DeviceUIPageType.DeviceUIPageTypeTextButtons)
                                {
                                    iDeviceControl.showUIPageWithTextButtons(settings.Timeout, 
                                        settings.TitleTextStringID, 
                                        settings.ButtonTextStringID1, settings.ButtonTextStringID2, settings.ButtonTextStringID3, 
                                        settings.ButtonTextStringID4, settings.ButtonTextStringID5, settings.ButtonTextStringID6,
                                        settings.FButtonLeftTextStringID, settings.FButtonMiddleTextStringID, settings.FButtonRightTextStringID,
                                        settings.FButtonLeftColor, settings.FButtonMiddleColor, settings.FButtonRightColor);
                                }
                                else if (settings.PageOption == (int) DeviceUIPageType.DeviceUIPageTypeAmountButtons)
                                {
                                    iDeviceControl.showUIPageWithAmountButtons(settings.Timeout,
                                        settings.TitleTextStringID,
                                        settings.ButtonAmountString1, settings.ButtonAmountString2, settings.ButtonAmountString3,
                                        settings.ButtonAmountString4, settings.ButtonAmountString5, settings.ButtonAmountString6,
                                        settings.FButtonLeftTextStringID, settings.FButtonMiddleTextStringID, settings.FButtonRightTextStringID,
                                        settings.FButtonLeftColor, settings.FButtonMiddleColor, settings.FButtonRightColor);
                                }
                                else if (settings.PageOption == (int)DeviceUIPageType.DeviceUIPageTypeImage)
                                {
                                    iDeviceControl.showUIPageWithImage(settings.Timeout,
                                        settings.TitleTextStringID,
                                        settings.FButtonRightTextStringID,
                                        settings.ImageXPosition, 
                                        settings.ImageYPosition, 
                                        settings.ImageData);
                                }
                            }
                        }
                    }
                    // The owner is cleared whether or not the dialog returned OK.
                    window.Owner = null;
                    window = null;
                }
            }
            catch (Exception ex)
            {
                logMsg("Show Device UI Page failed: " + ex.Message);
            }
        }
        #endregion Event Handler for Main Window Ribbon Menu
    }
}
