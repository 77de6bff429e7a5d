/*
 * Event handlers for a WPF window that read and write reader settings, covering Classic NFC sector
 * writes, on-screen transaction options, tip and tax setup, the transaction timeout, reader
 * interface options, hardware capability checks and BLE link parameters. Most Get handlers take
 * the setting name from the clicked button's Uid. They read a hex value through
 * getConfigItem(...).Get() or getDeviceProperty and turn it into display text or numbers. The
 * matching Set handlers turn the UI value back into hex and pass it to item.Set or
 * setDeviceProperty. The handlers share window state such as mNFCState, mWriteSector,
 * mIsTaxAsSurcharge, mCustomizedSettings, mNonDisplayDevice and mHWConfig. An NFC write works only
 * after a sector row has been loaded into the editor and mNFCState holds a Classic READY value.
 */
using Excel2TLVAPI.Interface;
using System;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Resources;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media.TextFormatting;
using MTUSDKNET;

namespace DynaFlexUtility
{
    partial class MainWindow
    {
        /// <summary>
        /// Handle NFC Command_NFC_Results_EditValue event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void Command_NFC_Results_EditValue(object sender, RoutedEventArgs e)
        {
            // Copies the selected result row into the sector editor and puts the row's Type, in
            // brackets, into lblSectorNum. btnUpdateNFCTag4k_Click later strips those brackets and
            // parses the rest as the sector number.
            try
            {
                ListView lv = listviewNFC_Results;
                // With nothing selected the editor and label keep whatever they held before.
                if (lv.SelectedItems.Count == 0) return;
                var item = (NFCTagItem)lv.SelectedItems[0];
                // Only sector rows can be loaded for editing; clicking any other row changes
                // nothing.
                if (!item.IsSector) return;
                txtNFC_SectorData.Text = item.Value;
                // For example, a Type of "5" puts "[5]" in the label, and the write button later
                // reads that back as sector 5.
                lblSectorNum.Content = "[" + item.Type + "]";
            }
            catch (Exception ex)
            {
                // Any failure is shown in an info box, so the exception does not leave the event
                // handler.
                msgBox("Unable to launch Url.\nError: " + ex.Message, MSG_BOX_TYPE.INFO, "DynaFlex Utility");
            }
        }

        /// <summary>
        /// Writes the hex text in the sector editor to the sector named in lblSectorNum. It checks
        /// and parses the label first, then sends the bytes only when getDevice returns a device.
        /// </summary>
        private void btnUpdateNFCTag4k_Click(object sender, RoutedEventArgs e)
        {
            var device = getDevice("");
            string sectorData = txtNFC_SectorData.Text;
            string sector = lblSectorNum.Content.ToString();
            // Cleared first so that a rejected attempt does not leave the previous sector number
            // in mWriteSector.
            mWriteSector = -1;
            // Cleanup leaves "[ ]" when no sector is picked.
            if (string.IsNullOrWhiteSpace(sector.Trim('[', ']')))
            {
                msgBox("Please select a valid sector.", MSG_BOX_TYPE.ERROR, "DynaFlex Utility");
                return;
            }

            // Removes both brackets, so "[12]" becomes "12".
            sector = sector.Replace("[", "");
            sector = sector.Replace("]", "");
            // int.Parse needs the stripped text to be a decimal integer; "[7]" gives sector 7.
            mWriteSector = int.Parse(sector);

            // When getDevice("") returns null, only the label check and parse have run and nothing
            // is sent.
            if (device != null)
            {
                logMsg(string.Format("[Classic NFC Write Sector]: [{0}]", mWriteSector));
                logMsg("[Sector data]: " + sectorData);

                //remove line breaks, tab and space in text box
                sectorData = sectorData.Replace("\n", "").Replace("\r", "").Replace("\t", "").Replace(" ", "");
                // After whitespace is removed, "00 11\r\n22" becomes "001122", which is three
                // bytes. The byte count must exactly match what writeClassicNFCData allows for the
                // sector, either 64 or 256, or the write is refused.
                byte[] buffer = MTParser.getByteArrayFromHexString(sectorData);
                string sErrorCode = "";

                // Write block 
                if (!writeClassicNFCData(mWriteSector, buffer, ref sErrorCode))
                {
                    // A false return is logged with the sector number and the handler stops there.
                    logMsg(string.Format("[Classic NFC Write Sector]: [{0}]\n Error: {1}", mWriteSector, sErrorCode));
                    return;
                }
            }
        }


        /// <summary>
        /// Checks the sector number and data length against the card type held in mNFCState. It
        /// then switches the state to its WRITE value, builds a hex command string and hands it to
        /// mDevice.sendClassicNFCCommand. It returns true once the command has been sent and does
        /// not wait for the device's reply. Any state other than CLASSIC_1K_READY or
        /// CLASSIC_4K_READY makes it return false before anything is sent.
        /// </summary>
        bool writeClassicNFCData(int sector, byte[] data, ref string sError)
        {
            if (data == null)
            {
                return false;
            }

            int dataLen = data.Length;

            if (sector < 0)
            {
                return false;
            }

            // A 1K card accepts sectors 0 to 15, and every write must be exactly 64 bytes.
            if (mNFCState == NFCState.CLASSIC_1K_READY)
            {
                if (sector >= 16)
                {
                    return false;
                }
                if (dataLen != 64)
                {
                    return false;
                }
            }
            else if (mNFCState == NFCState.CLASSIC_4K_READY)
            {
                // A 4K card accepts sectors 0 to 39. Sectors 32 to 39 need 256 bytes and sectors 0
                // to 31 need 64, so 64 bytes for sector 35 is refused.
                if (sector >= 40)
                {
                    return false;
                }
                if (sector >= 32)
                {
                    if (dataLen != 256)
                    {
                        return false;
                    }
                }
                else
                {
                    if (dataLen != 64)
                    {
                        return false;
                    }
                }
            }
            else
            {
                return false;
            }

            // Two hex characters per byte, so 64 bytes give a 128-character string and 256 bytes
            // give 512 characters.
            var idString = MTParser.getHexString(data);

            logMsg("[NFC writeClassicNFCData started...]");
            logMsg(String.Format("[NFC writeClassicNFCData={0}]", idString));

            // The state leaves READY before sending. A second call made before something sets
            // READY again therefore fails the state checks above and returns false.
            if (mNFCState == NFCState.CLASSIC_1K_READY)
            {
                mNFCState = NFCState.CLASSIC_1K_WRITE;
            }
            else if (mNFCState == NFCState.CLASSIC_4K_READY)
            {
                mNFCState = NFCState.CLASSIC_4K_WRITE;
            }


            if (sector == 0)
            {
                // For sector 0 the first 32 hex characters, which are the first 16 bytes, are
                // dropped. A 128-character string leaves 96 characters, or 48 bytes, to send.
                string value = idString.Substring(32, idString.Length - 32);

                // The command is "A0", then the sector as one byte in two hex digits, then a fixed
                // hex field, then the data. Sector 0 gives "A000010300FFFFFFFFFFFF" followed by
                // the trimmed data. The fixed field here differs from sectors 1 to 31 only in its
                // first byte, "01" instead of "00".
                string sCommand = "A0" + MTParser.getHexString(new byte[] { (byte)sector }) + "010300FFFFFFFFFFFF" + value;

                logMsg("[Classic Write Sector (" + sector.ToString() + ") Command=" + sCommand + "]");
                mDevice.sendClassicNFCCommand(new MTUSDKNET.BaseData(sCommand), true, false);
            }
            else if (sector <= 31)
            {
                // Sectors 1 to 31 carry the full 64-byte payload. Sector 5, for example, starts
                // "A005000300FFFFFFFFFFFF".
                string sCommand = "A0" + MTParser.getHexString(new byte[] { (byte)sector }) + "000300FFFFFFFFFFFF" + idString;
                logMsg("[Classic Write Sector (" + sector.ToString() + ") Command=" + sCommand + "]");
                mDevice.sendClassicNFCCommand(new MTUSDKNET.BaseData(sCommand), true, false);
            }
            else if (sector <= 39)
            {
                // Sectors 32 to 39 can only get this far on a 4K card and carry 256 bytes, with
                // "0F" in the fixed field. Sector 32 is byte 0x20, so the command starts
                // "A020000F00FFFFFFFFFFFF".
                string sCommand = "A0" + MTParser.getHexString(new byte[] { (byte)sector }) + "000F00FFFFFFFFFFFF" + idString;
                logMsg("[Classic Write Sector (" + sector.ToString() + ") Command=" + sCommand + "]");
                mDevice.sendClassicNFCCommand(new MTUSDKNET.BaseData(sCommand), true, false);
            }

            // True means the command was handed to the device, not that the card confirmed the
            // write.
            return true;
        }

        void txtTransactionTimeout_TextChanged(object sender, TextChangedEventArgs e)
        {
            //Reserved
        }

        /// <summary>
        /// Reads the item named by the button's Uid. "01" shows Enabled, and any other value, empty
        /// included, shows Disabled.
        /// </summary>
        void btnGet_StartTransactionOnTouchScreen_Click(object sender, RoutedEventArgs e)
        {
            string sName = ((Button)sender).Uid;
            try
            {
                DynaFlexConfigItem item = getConfigItem(sName);
                if (item != null)
                {
                    string sValue = item.Get();
                    // The status text appended to the log comes from mOperationStatusValue,
                    // indexed by the current mOperationStatus.
                    logMsg("Get [" + sName + "] return value: [" + sValue + "]... " + mOperationStatusValue[mOperationStatus]);
                    if (utils.stringEqual(sValue, "01", true))
                    {
                        cbStartTransactionOnTouchScreen.Text = "Enabled";
                    }
                    else
                    {
                        cbStartTransactionOnTouchScreen.Text = "Disabled";
                    }
                }
            }
            catch (Exception ex)
            {
                logMsg("Get [" + sName + "] Error: [" + ex.Message + "]");
            }
        }
        /// <summary>
        /// Reverses the Get mapping. "disabled" sends "00" and any other non-empty text sends "01".
        /// Empty combo text returns before the item is looked up.
        /// </summary>
        void btnSet_StartTransactionOnTouchScreen_Click(object sender, RoutedEventArgs e)
        {
            string sName = ((Button)sender).Uid;
            string sValue = cbStartTransactionOnTouchScreen.Text;
            try
            {
                if (string.IsNullOrEmpty(sValue)) return;
                DynaFlexConfigItem item = getConfigItem(sName);
                if (item != null)
                {
                    if (utils.stringEqual(sValue, "disabled", true))
                    {
                        sValue = "00";
                    }
                    else
                    {
                        sValue = "01";
                    }
                    item.Set(sValue);
                    logMsg("Set [" + sName + "] value: [" + sValue + "]... " + mOperationStatusValue[mOperationStatus]);
                }
            }
            catch (Exception ex)
            {
                logMsg("Set [" + sName + "] value: [" + sValue + "]... FAILED\nError: [" + ex.Message + "]");
            }
        }

        /// <summary>
        /// "00" is shown as Tax and every other value as Surcharge, which matches the codes the Set
        /// handler writes.
        /// </summary>
        void btnGet_DisplayTaxOrSurcharge_Click(object sender, RoutedEventArgs e)
        {
            string sName = ((Button)sender).Uid;
            try
            {
                DynaFlexConfigItem item = getConfigItem(sName);
                if (item != null)
                {
                    string sValue = item.Get();
                    logMsg("Get [" + sName + "] return value: [" + sValue + "]... " + mOperationStatusValue[mOperationStatus]);
                    if (utils.stringEqual(sValue, "00", true))
                    {
                        cbDisplayTaxOrSurcharge.Text = "Tax";
                    }
                    else
                    {
                        cbDisplayTaxOrSurcharge.Text = "Surcharge";
                    }
                }
            }
            catch (Exception ex)
            {
                logMsg("Get [" + sName + "] Error: [" + ex.Message + "]");
            }
        }
        /// <summary>
        /// Writes "00" for Tax or "01" for anything else, then updates lblTaxRate and
        /// mIsTaxAsSurcharge to match. checkIsTaxAsSurcharge also sets these two after connection.
        /// </summary>
        void btnSet_DisplayTaxOrSurcharge_Click(object sender, RoutedEventArgs e)
        {
            string sName = ((Button)sender).Uid;
            string sValue = cbDisplayTaxOrSurcharge.Text;
            try
            {
                if (string.IsNullOrEmpty(sValue)) return;
                DynaFlexConfigItem item = getConfigItem(sName);
                if (item != null)
                {
                    if (utils.stringEqual(sValue, "Tax", true))
                    {
                        sValue = "00";
                    }
                    else
                    {
                        sValue = "01";
                    }
                    item.Set(sValue);
                    logMsg("Set [" + sName + "] value: [" + sValue + "]... " + mOperationStatusValue[mOperationStatus]);
                    // This tests the code that was just sent. If item.Set throws, the catch runs
                    // and the label and flag keep their old values.
                    if (sValue == "00")
                    {
                        lblTaxRate.Content = "Tax Rate:";
                        mIsTaxAsSurcharge = false;
                    }
                    else
                    {
                        lblTaxRate.Content = "Surcharge:";
                        mIsTaxAsSurcharge = true;
                    }
                }
            }
            catch (Exception ex)
            {
                logMsg("Set [" + sName + "] value: [" + sValue + "]... FAILED\nError: [" + ex.Message + "]");
            }
        }

        /// <summary>
        /// Writes a prepared rate string to the "Tax Rate" item. btnTipModeTaxRateConfig_Click
        /// passes in a zero-padded value, rate times 10000. A null or empty string is ignored, but
        /// only after the lookup has run.
        /// </summary>
        void setProp_TaxRate(string sTaxRate)
        {
            try
            {
                DynaFlexConfigItem item = getConfigItem("Tax Rate");
                if (item != null)
                {
                    if (string.IsNullOrEmpty(sTaxRate)) return;
                    item.Set(sTaxRate);
                    logMsg("Set [Tax Rate] value: [" + sTaxRate + "]... " + mOperationStatusValue[mOperationStatus]);
                }
            }
            catch (Exception ex)
            {
                logMsg("Set [Tax Rate] value: [" + sTaxRate + "]... FAILED\nError: [" + ex.Message + "]");
            }
        }
        /// <summary>
        /// Writes the whole tip configuration string built by btnTipModeTaxRateConfig_Click to the
        /// "Tip Mode" item in one Set call. A null or empty string is ignored.
        /// </summary>
        void setProp_TipMode(string sTipMode)
        {
            try
            {
                DynaFlexConfigItem item = getConfigItem("Tip Mode");
                if (item != null)
                {
                    if (string.IsNullOrEmpty(sTipMode)) return;
                    item.Set(sTipMode);
                    logMsg("Set [TipMode] value: [" + sTipMode + "]... " + mOperationStatusValue[mOperationStatus]);

                }
            }
            catch (Exception ex)
            {
                logMsg("Set [TipMode] value: [" + sTipMode + "]... FAILED\nError: [" + ex.Message + "]");
            }
        }

        /// <summary>
        /// Opens the customize dialog with a fresh settings object. Only on OK does it write the
        /// tip configuration and then the tax or surcharge rate. Nothing runs when this is called
        /// off the UI thread. A bad number stops the remaining writes; the error is logged and
        /// shown.
        /// </summary>
        async void btnTipModeTaxRateConfig_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (this.Dispatcher.CheckAccess())
                {
                    // Each click builds a new settings object, so the dialog opens with that
                    // object's values and not with the last accepted ones.
                    mCustomizedSettings = new CustomizedSettings();
                    CustomizeWindow dialog = new CustomizeWindow(mCustomizedSettings);
                    dialog.Owner = this;
                    bool? dr = dialog.ShowDialog();
                    if (dr == true)
                    {
                        // Keeps the dialog's settings object so the code below and later clicks
                        // read what the user accepted.
                        this.mCustomizedSettings = dialog.mSettings;

                        string data = "";
                        double dValue = 0;
                        // Layout: TipMode as two hex digits, then six groups of one display byte
                        // in two hex digits followed by an eight-digit zero-padded decimal value.
                        // That makes 2 + 6 × 10 = 62 characters. Mode 1 with button 1 display 1
                        // and value "15" starts "010100000015".
                        data += mCustomizedSettings.TipMode.ToString("X2");

                        data += mCustomizedSettings.TipButton1Display.ToString("X2");
                        // An empty tip value becomes "0" and is written back into
                        // mCustomizedSettings. double.Parse throws on other non-numeric text,
                        // which goes to the catch below and stops both writes.
                        if (string.IsNullOrEmpty(mCustomizedSettings.Tip1Value)) mCustomizedSettings.Tip1Value = "0";
                        dValue = double.Parse(mCustomizedSettings.Tip1Value);
                        // In tip mode 2 the value is scaled by 100 and rounded to whole cents before
                        // the cast, so "1.15" becomes 115 and is sent as "00000115". In other modes
                        // "15" is sent as "00000015".
                        if (mCustomizedSettings.TipMode == 2)
                        {
                            dValue = Math.Round(dValue * 100);
                        }
                        // The int cast drops any fraction, so outside mode 2 "15.7" is sent as
                        // "00000015".
                        data += ((int)dValue).ToString().PadLeft(8, '0');

                        // Buttons 2 to 6 repeat the same pattern of display byte, empty-to-zero
                        // default, optional cents scaling in mode 2, and eight-digit padding.
                        data += mCustomizedSettings.TipButton2Display.ToString("X2");
                        if (string.IsNullOrEmpty(mCustomizedSettings.Tip2Value)) mCustomizedSettings.Tip2Value = "0";
                        dValue = double.Parse(mCustomizedSettings.Tip2Value);
                        if (mCustomizedSettings.TipMode == 2)
                        {
                            dValue = Math.Round(dValue * 100);
                        }
                        data += ((int)dValue).ToString().PadLeft(8, '0');

                        data += mCustomizedSettings.TipButton3Display.ToString("X2");
                        if (string.IsNullOrEmpty(mCustomizedSettings.Tip3Value)) mCustomizedSettings.Tip3Value = "0";
                        dValue = double.Parse(mCustomizedSettings.Tip3Value);
                        if (mCustomizedSettings.TipMode == 2)
                        {
                            dValue = Math.Round(dValue * 100);
                        }
                        data += ((int)dValue).ToString().PadLeft(8, '0');

                        data += mCustomizedSettings.TipButton4Display.ToString("X2");
                        if (string.IsNullOrEmpty(mCustomizedSettings.Tip4Value)) mCustomizedSettings.Tip4Value = "0";
                        dValue = double.Parse(mCustomizedSettings.Tip4Value);
                        if (mCustomizedSettings.TipMode == 2)
                        {
                            dValue = Math.Round(dValue * 100);
                        }
                        data += ((int)dValue).ToString().PadLeft(8, '0');

                        data += mCustomizedSettings.TipButton5Display.ToString("X2");
                        if (string.IsNullOrEmpty(mCustomizedSettings.Tip5Value)) mCustomizedSettings.Tip5Value = "0";
                        dValue = double.Parse(mCustomizedSettings.Tip5Value);
                        if (mCustomizedSettings.TipMode == 2)
                        {
                            dValue = Math.Round(dValue * 100);
                        }
                        data += ((int)dValue).ToString().PadLeft(8, '0');

                        data += mCustomizedSettings.TipButton6Display.ToString("X2");
                        if (string.IsNullOrEmpty(mCustomizedSettings.Tip6Value)) mCustomizedSettings.Tip6Value = "0";
                        dValue = double.Parse(mCustomizedSettings.Tip6Value);
                        if (mCustomizedSettings.TipMode == 2)
                        {
                            dValue = Math.Round(dValue * 100);
                        }
                        data += ((int)dValue).ToString().PadLeft(8, '0');
                        // All six button groups go out in a single write, before the tax or
                        // surcharge rate.
                        setProp_TipMode(data);
                        // The tip write and the rate write are 500 ms apart. While the await runs,
                        // the UI thread is free.
                        await Task.Delay(500);

                        // An empty rate is sent as 10.00.
                        if (string.IsNullOrEmpty(mCustomizedSettings.TaxSurchargeRate)) mCustomizedSettings.TaxSurchargeRate = "10.00";
                        // The rate is multiplied by 10000, rounded and padded to six digits.
                        // "8.25" gives 82500, sent as "082500", and "10.00" gives "100000".
                        // PadLeft never shortens, so a rate of 100 gives seven digits, "1000000".
                        string sValue = ((int)Math.Round(double.Parse(mCustomizedSettings.TaxSurchargeRate) * 10000)).ToString().PadLeft(6, '0');
                        setProp_TaxRate(sValue);
                    }
                    // Releases the link from the dialog to this window once it has closed.
                    dialog.Owner = null;
                    dialog = null;
                }
            }
            catch (Exception ex)
            {
                // A parse or write failure is both logged and shown to the user.
                logMsg("Set Tip Mode / Tax Rate... FAILED\nError: " + ex.Message);
                msgBox("Set Tip Mode / Tax Rate... FAILED\nError: " + ex.Message, MSG_BOX_TYPE.ERROR, "DynaFlex Utility");
            }
        }

        /// <summary>
        /// Maps "00", "01" and "02" to the three display choices. Any other value leaves the combo
        /// text unchanged.
        /// </summary>
        void btnGet_DisabledTipButtonDisplayMode_Click(object sender, RoutedEventArgs e)
        {
            string sName = ((Button)sender).Uid;
            try
            {
                DynaFlexConfigItem item = getConfigItem(sName);
                if (item != null)
                {
                    string sValue = item.Get();
                    logMsg("Get [" + sName + "] return value: [" + sValue + "]... " + mOperationStatusValue[mOperationStatus]);
                    if (utils.stringEqual(sValue, "00", true))
                    {
                        cbDisabledTipButtonDisplayMode.Text = "Blank";
                    }
                    else if (utils.stringEqual(sValue, "01", true))
                    {
                        cbDisabledTipButtonDisplayMode.Text = "Disabled (grayed-out)";
                    }
                    else if (utils.stringEqual(sValue, "02", true))
                    {
                        cbDisabledTipButtonDisplayMode.Text = "Invisible";
                    }
                }
            }
            catch (Exception ex)
            {
                logMsg("Get [" + sName + "] Error: [" + ex.Message + "]");
            }
        }
        void btnSet_DisabledTipButtonDisplayMode_Click(object sender, RoutedEventArgs e)
        {
            string sName = ((Button)sender).Uid;
            string sValue = cbDisabledTipButtonDisplayMode.Text;
            try
            {
                if (string.IsNullOrEmpty(sValue)) return;
                DynaFlexConfigItem item = getConfigItem(sName);
                if (item != null)
                {
                    // The code sent comes from the combo's SelectedIndex, not its text, so index 2
                    // gives "02". It lines up with the Get mapping only while the items stay in
                    // the order Blank, Disabled, Invisible.
                    sValue = string.Format("0{0}", cbDisabledTipButtonDisplayMode.SelectedIndex);
                    item.Set(sValue);
                    logMsg("Set [" + sName + "] value: [" + sValue + "]... " + mOperationStatusValue[mOperationStatus]);
                }
            }
            catch (Exception ex)
            {
                logMsg("Set [" + sName + "] value: [" + sValue + "]... FAILED\nError: [" + ex.Message + "]");
            }
        }

        /// <summary>
        /// Only the first byte of the returned hex is shown, in decimal, so "1E" appears as 30.
        /// </summary>
        void btnGet_Timeout_Click(object sender, RoutedEventArgs e)
        {
            string sName = ((Button)sender).Uid;
            try
            {
                string sValue = getDeviceProperty(sName);
                if (!string.IsNullOrEmpty(sValue))
                {
                    txtTimeout.Text = string.Format("{0}", utils.HexStringToByteArray(sValue)[0]);
                }
            }
            catch (Exception ex)
            {
                logMsg("Get [" + sName + "]... FAILED\nError: " + ex.Message);
            }
        }
        /// <summary>
        /// Checks the entry is between 1 and 255, then sends it as two hex digits, so 30 is sent as
        /// "1E".
        /// </summary>
        async void btnSet_Timeout_Click(object sender, RoutedEventArgs e)
        {
            string sName = ((Button)sender).Uid;
            try
            {
                if (string.IsNullOrEmpty(txtTimeout.Text))
                {
                    msgBox("Please enter value for " + sName + ".", MSG_BOX_TYPE.INFO, "DynaFlex Utility");
                    txtTimeout.Focus();
                    return;
                }

                // Int16.Parse throws on non-numeric text or values outside ±32767. The catch logs
                // it and nothing is sent.
                int value = Int16.Parse(txtTimeout.Text);
                if (value < 1 || value > 255)
                {
                    msgBox("Value for " + sName + " is out of range(1..255).", MSG_BOX_TYPE.ERROR, "DynaFlex Utility");
                    txtTimeout.Focus();
                    txtTimeout.SelectAll();
                    return;
                }

                await setDeviceProperty(sName, String.Format("{0:X2}", value));
            }
            catch (Exception ex)
            {
                logMsg("Set [" + sName + "]... FAILED\nError: " + ex.Message);
            }
        }

        /// <summary>
        /// Each checkbox is ticked only if the string holds that option's "enabled" pattern
        /// anywhere. Any other content, the "disabled" pattern included, clears it.
        /// </summary>
        void btnGet_ReaderOptions_Click(object sender, RoutedEventArgs e)
        {
            string sName = ((Button)sender).Uid;
            try
            {
                string sValue = getDeviceProperty(sName);
                if (!string.IsNullOrEmpty(sValue))
                {
                    logMsg("Get [" + sName + "]: [" + sValue + "]");
                    if (sValue.Contains("810101")) //MSR
                    {
                        MSREnable.IsChecked = true;
                    }
                    else
                    {
                        MSREnable.IsChecked = false;
                    }

                    if (sValue.Contains("820101"))  //Contact
                    {
                        ContactEnable.IsChecked = true;
                    }
                    else
                    {
                        ContactEnable.IsChecked = false;
                    }

                    if (sValue.Contains("830101"))  //Contactless
                    {
                        ContactlessEnable.IsChecked = true;
                    }
                    else
                    {
                        ContactlessEnable.IsChecked = false;
                    }

                    if (sValue.Contains("85020101"))  //BarCode
                    {
                        BCREnable.IsChecked = true;
                    }
                    else
                    {
                        BCREnable.IsChecked = false;
                    }

                    // For this option the pattern that ticks the box is "860100", the same pattern
                    // the Set handler writes when the box is ticked.
                    if (sValue.Contains("860100")) //PIN Block
                    {
                        PINBlockEnable.IsChecked = true;
                    }
                    else
                    {
                        PINBlockEnable.IsChecked = false;
                    }
                }
            }
            catch (Exception ex)
            {
                logMsg("Get [" + sName + "]... FAILED\nError: " + ex.Message);
            }
        }

        /// <summary>
        /// Builds a 32-hex-character value with one fixed-length pattern per option, in the order
        /// MSR, Contact, Contactless, BarCode, PIN Block. The result is sent in one
        /// setDeviceProperty call. A box whose IsChecked is null is treated as unchecked.
        /// </summary>
        async void btnSet_ReaderOptions_Click(object sender, RoutedEventArgs e)
        {
            string sName = ((Button)sender).Uid;
            try
            {
                string sValue = "";
                if (MSREnable.IsChecked == true)    //MSR
                {
                    sValue += "810101";
                }
                else
                {
                    sValue += "810100";
                }

                if (ContactEnable.IsChecked == true)    //Contact
                {
                    sValue += "820101";
                }
                else
                {
                    sValue += "820100";
                }

                if (ContactlessEnable.IsChecked == true)    //Contactless
                {
                    sValue += "830101";
                }
                else
                {
                    sValue += "830100";
                }

                if (BCREnable.IsChecked == true)   //BarCode
                {
                    sValue += "85020101";
                }
                else
                {
                    sValue += "85020100";
                }

                // Ticked writes "860100" and unticked writes "860101". This matches the Get
                // handler, which treats "860100" as ticked.
                if (PINBlockEnable.IsChecked == true)    //PIN Block
                {
                    sValue += "860100";
                }
                else
                {
                    sValue += "860101";
                }
                await setDeviceProperty(sName, sValue);
            }
            catch (Exception ex)
            {
                logMsg("Set [" + sName + "]... FAILED\nError: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs 500 ms after being started and resets mIsTaxAsSurcharge to false. It then reads
        /// "Display Tax or Surcharge" and relabels the rate field. With no LCD it returns early,
        /// leaving the flag false and the label as it was. Any exception is swallowed, so a failed
        /// read leaves the flag false.
        /// </summary>
        protected async void checkIsTaxAsSurcharge()
        {
            try
            {
                await Task.Delay(500);
                mIsTaxAsSurcharge = false;
                var connectionType = mDevice.getConnectionInfo().getConnectionType();

                // A null mHWConfig does not count as having no LCD, so the property is still read.
                if ((mHWConfig != null) && (mHWConfig.LCD == (int)LCD.LCD_NONE))
                {
                    return;
                }
                string sValue = getDeviceProperty("Display Tax or Surcharge");
                // Only the exact string "01" selects surcharge. Every other value, empty included,
                // shows the tax label.
                if (!string.IsNullOrEmpty(sValue) && (sValue == "01"))
                {
                    mIsTaxAsSurcharge = true;
                    lblTaxRate.Content = "Surcharge:";
                }
                else
                {
                    lblTaxRate.Content = "Tax Rate:";
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Turns on and ticks each capability control that mHWConfig reports, and turns off and
        /// unticks the others. When mHWConfig is null, nothing changes.
        /// </summary>
        protected async void checkCapabilities()
        {
            if (mHWConfig != null)
            {
                if (mHWConfig.MSR == (int)MSR.MSR_MSRE)
                {
                    MSRButton.IsEnabled = true;
                    MSRButton.IsChecked = true;
                }
                else
                {
                    MSRButton.IsEnabled = false;
                    MSRButton.IsChecked = false;
                }

                if (mHWConfig.Chip == (int)Chip.CHIP_EMVL1)
                {
                    ContactButton.IsEnabled = true;
                    ContactButton.IsChecked = true;
                }
                else
                {
                    ContactButton.IsEnabled = false;
                    ContactButton.IsChecked = false;
                }

                // Any contactless value above CONTACTLESS_NONE counts as present. That value also
                // turns chkNFC on and off, together with the contactless button.
                if (mHWConfig.Contactless > (int)Contactless.CONTACTLESS_NONE)
                {
                    ContactlessButton.IsEnabled = true;
                    ContactlessButton.IsChecked = true;

                    chkNFC.IsEnabled = true;
                    chkNFC.IsChecked = true;
                }
                else
                {
                    ContactlessButton.IsEnabled = false;
                    ContactlessButton.IsChecked = false;

                    chkNFC.IsEnabled = false;
                    chkNFC.IsChecked = false;
                }

                // mNonDisplayDevice is set true only when LCD equals LCD_USED. chkManualCardEntry
                // is enabled in that case but is not disabled here otherwise.
                mNonDisplayDevice = false;
                if (mHWConfig.LCD == (int)LCD.LCD_USED)
                {
                    chkManualCardEntry.IsEnabled = true;
                    mNonDisplayDevice = true;
                }

                // The barcode setting also turns the whole BarcodeReaderTab on or off.
                if (mHWConfig.BarCode == (int)BarCode.BarCode_ENABLED)
                {
                    chkEmvBCR.IsEnabled = true;
                    chkEmvBCR.IsChecked = true;
                    BarcodeReaderTab.IsEnabled = true;
                }
                else
                {
                    chkEmvBCR.IsEnabled = false;
                    chkEmvBCR.IsChecked = false;
                    BarcodeReaderTab.IsEnabled = false;
                }
            }
        }

        /// <summary>
        /// Converts the hex reply to ASCII and removes NUL characters used as padding, so
        /// "41420000" becomes "AB". An empty reply is still written to the text box and clears it.
        /// </summary>
        void btnGetBLE_DeviceName_Click(object sender, RoutedEventArgs e)
        {
            string sName = ((Button)sender).Uid;
            try
            {
                DynaFlexConfigItem item = getConfigItem(sName);
                if (item != null)
                {
                    string sValue = item.Get();
                    logMsg("Get [" + sName + "] return value: [" + sValue + "]... " + mOperationStatusValue[mOperationStatus]);
                    if (!string.IsNullOrEmpty(sValue))
                    {
                        sValue = utils.HexToASCIIString(sValue);
                        sValue = sValue.Replace("\0", string.Empty);
                        logMsg("BLE Device Name: [" + sValue + "]");
                    }
                    txtBLE_DeviceName.Text = sValue;
                }
            }
            catch (Exception ex)
            {
                logMsg("Get [" + sName + "] Error: [" + ex.Message + "]");
            }
        }

        /// <summary>
        /// Empty text sends nothing. Names longer than 20 characters are refused, and valid ones
        /// are sent as their ASCII bytes in hex.
        /// </summary>
        async void btnSetBLE_DeviceName_Click(object sender, RoutedEventArgs e)
        {
            string sName = ((Button)sender).Uid;
            try
            {
                string sValue = txtBLE_DeviceName.Text;
                if (!string.IsNullOrEmpty(sValue))
                {
                    if (sValue.Length > 20)
                    {
                        msgBox("Device Name max length is 20.", MSG_BOX_TYPE.INFO, "DynaFlex Utility");
                        return;
                    }
                    await setDeviceProperty(sName, utils.ASCIIStringToHex(sValue));
                }
            }
            catch (Exception ex)
            {
                logMsg("Get [" + sName + "] Error: [" + ex.Message + "]");
            }
        }


        /// <summary>
        /// Works like the device name read, but the log shows asterisks instead of the passkey. An
        /// empty reply leaves the text box as it was.
        /// </summary>
        void btnGetBLE_Passkey_Click(object sender, RoutedEventArgs e)
        {
            string sName = ((Button)sender).Uid;
            try
            {
                DynaFlexConfigItem item = getConfigItem(sName);
                if (item != null)
                {
                    string sValue = item.Get();
                    logMsg("Get [" + sName + "] return value: [******]... " + mOperationStatusValue[mOperationStatus]);
                    if (!string.IsNullOrEmpty(sValue))
                    {
                        sValue = utils.HexToASCIIString(sValue);
                        sValue = sValue.Replace("\0", string.Empty);
                        logMsg("BLE Passkey: [******]");
                        txtBLE_Passkey.Text = sValue;
                    }
                }
            }
            catch (Exception ex)
            {
                logMsg("Get [" + sName + "] Error: [" + ex.Message + "]");
            }
        }
        /// <summary>
        /// Empty text sends nothing. Passkeys longer than 6 characters are refused, and valid ones
        /// are sent as ASCII hex.
        /// </summary>
        async void btnSetBLE_Passkey_Click(object sender, RoutedEventArgs e)
        {
            string sName = ((Button)sender).Uid;
            try
            {
                string sValue = txtBLE_Passkey.Text;
                if (!string.IsNullOrEmpty(sValue))
                {
                    if (sValue.Length > 6)
                    {
                        msgBox("Passkey max length is 6.", MSG_BOX_TYPE.INFO, "DynaFlex Utility");
                        return;
                    }
                    await setDeviceProperty(sName, utils.ASCIIStringToHex(sValue));

                }
            }
            catch (Exception ex)
            {
                logMsg("Get [" + sName + "] Error: [" + ex.Message + "]");
            }
        }

        /// <summary>
        /// The item name comes from the Uid of the selected combo item, not from the button. The
        /// combo therefore chooses which interval setting is read.
        /// </summary>
        void btnGetBLE_ConnInterval_Click(object sender, RoutedEventArgs e)
        {
            string sName = ((ComboBoxItem)cbBLE_ConnInterval.SelectedItem).Uid;
            try
            {
                DynaFlexConfigItem item = getConfigItem(sName);
                if (item != null)
                {
                    string sValue = item.Get();
                    logMsg("Get [" + sName + "] return value: [" + sValue + "]... " + mOperationStatusValue[mOperationStatus]);
                    if (!string.IsNullOrEmpty(sValue))
                    {
                        // The device stores the interval in 1.25 ms steps, so "0018" is 24 steps,
                        // shown as 30.
                        var dValue = Convert.ToInt16(sValue, 16) * 1.25;
                        txtBLE_ConnInterval.Text = string.Format("{0}", dValue);
                    }
                }
            }
            catch (Exception ex)
            {
                logMsg("Get [" + sName + "] Error: [" + ex.Message + "]");
            }
        }
        /// <summary>
        /// Takes milliseconds from 15 to 4000, converts them to 1.25 ms steps and sends two bytes,
        /// most significant first. 30 ms becomes 24 steps, sent as "0018", and 4000 ms becomes
        /// 3200, sent as "0C80".
        /// </summary>
        async void btnSetBLE_ConnInterval_Click(object sender, RoutedEventArgs e)
        {
            string sName = ((ComboBoxItem)cbBLE_ConnInterval.SelectedItem).Uid;
            try
            {
                string sValue = txtBLE_ConnInterval.Text;
                if (!string.IsNullOrEmpty(sValue))
                {
                    short dValue = Int16.Parse(sValue);
                    if (dValue < 15 || dValue > 4000)
                    {
                        msgBox("Desired Connection Interval valid range is 15-4000 milliseconds. Please enter again.", MSG_BOX_TYPE.INFO, "DynaFlex Utility");
                        return;
                    }
                    // The division is done in double and the cast drops the fraction, so 31 ms
                    // gives 24.8, sent as 24, which reads back as 30.
                    dValue = (short)(dValue / 1.25);
                    byte[] value = BitConverter.GetBytes(dValue);
                    // BitConverter gives host byte order. On little-endian hosts the two bytes are
                    // swapped so the high byte comes first; on big-endian hosts they are already
                    // in that order.
                    if (BitConverter.IsLittleEndian)
                    //Optional: Reverse tthe endian of the byte array.
                    {
                        Array.Reverse(value);
                    }
                    sValue = utils.ByteArrayToHexString(value);
                    await setDeviceProperty(sName, sValue);
                }
            }
            catch (Exception ex)
            {
                logMsg("Get [" + sName + "] Error: [" + ex.Message + "]");
            }
        }


        /// <summary>
        /// The hex reply is shown as a plain decimal count, so "01F3" appears as 499.
        /// </summary>
        void btnGetBLE_SlaveLatency_Click(object sender, RoutedEventArgs e)
        {
            string sName = ((Button)sender).Uid;
            try
            {
                DynaFlexConfigItem item = getConfigItem(sName);
                if (item != null)
                {
                    string sValue = item.Get();
                    logMsg("Get [" + sName + "] return value: [" + sValue + "]... " + mOperationStatusValue[mOperationStatus]);
                    if (!string.IsNullOrEmpty(sValue))
                    {
                        txtBLE_SlaveLatency.Text = string.Format("{0}", Convert.ToInt32(sValue, 16));
                    }
                }
            }
            catch (Exception ex)
            {
                logMsg("Get [" + sName + "] Error: [" + ex.Message + "]");
            }
        }
        /// <summary>
        /// Accepts 0 to 499 and sends it as two bytes, high byte first, so 499 is sent as "01F3".
        /// </summary>
        async void btnSetBLE_SlaveLatency_Click(object sender, RoutedEventArgs e)
        {
            string sName = ((Button)sender).Uid;
            try
            {
                string sValue = txtBLE_SlaveLatency.Text;
                if (!string.IsNullOrEmpty(sValue))
                {
                    short dValue = Int16.Parse(sValue);
                    if (dValue < 0 || dValue > 499)
                    {
                        msgBox("Desired Slave Latency valid range is 0 to 499. Please enter again.", MSG_BOX_TYPE.INFO, "DynaFlex Utility");
                        return;
                    }

                    byte[] value = BitConverter.GetBytes(dValue);
                    if (BitConverter.IsLittleEndian)
                    //Optional: Reverse tthe endian of the byte array.
                    {
                        Array.Reverse(value);
                    }
                    sValue = utils.ByteArrayToHexString(value);
                    await setDeviceProperty(sName, sValue);
                }
            }
            catch (Exception ex)
            {
                logMsg("Get [" + sName + "] Error: [" + ex.Message + "]");
            }
        }

        /// <summary>
        /// The device stores this timeout in 10 ms units, so "000A" is shown as 100. The log also
        /// records the item's OID tag string.
        /// </summary>
        void btnGetBLE_SupervisionTimeout_Click(object sender, RoutedEventArgs e)
        {
            string sName = ((Button)sender).Uid;
            try
            {
                DynaFlexConfigItem item = getConfigItem(sName);
                if (item == null)
                {
                    logMsg("Unabled to find configuration item [" + sName + "]...");
                    return;
                }
                string sValue = item.Get();
                logMsg("Get [" + sName + "-" + item.mOIDTagString + "] return value: [" + sValue + "]... " + mOperationStatusValue[mOperationStatus]);
                if (!string.IsNullOrEmpty(sValue))
                {
                    int dValue = Convert.ToInt16(sValue, 16);
                    dValue *= 10;
                    txtBLE_SupervisionTimeout.Text = string.Format("{0}", dValue);
                }
            }
            catch (Exception ex)
            {
                logMsg("Get [" + sName + "] Error: [" + ex.Message + "]");
            }
        }
        /// <summary>
        /// Accepts 100 to 32000 ms, divides by 10 and sends two bytes, high byte first. Integer
        /// division drops the remainder, so 105 ms is sent as "000A" and reads back as 100, while
        /// 32000 becomes "0C80".
        /// </summary>
        async void btnSetBLE_SupervisionTimeout_Click(object sender, RoutedEventArgs e)
        {
            string sName = ((Button)sender).Uid;
            try
            {
                string sValue = txtBLE_SupervisionTimeout.Text;
                if (!string.IsNullOrEmpty(sValue))
                {
                    short dValue = Int16.Parse(sValue);
                    if (dValue < 100 || dValue > 32000)
                    {
                        msgBox("Desired Slave Latency valid range is 100 to 32000 milliseconds. Please enter again.", MSG_BOX_TYPE.INFO, "DynaFlex Utility");
                        return;
                    }
                    dValue = (short)(dValue / 10);
                    byte[] value = BitConverter.GetBytes(dValue);
                    if (BitConverter.IsLittleEndian)
                    //Optional: Reverse tthe endian of the byte array.
                    {
                        Array.Reverse(value);
                    }
                    sValue = utils.ByteArrayToHexString(value);
                    await setDeviceProperty(sName, sValue);
                }
            }
            catch (Exception ex)
            {
                logMsg("Get [" + sName + "] Error: [" + ex.Message + "]");
            }
        }

        /// <summary>
        /// "01" shows Enable. Any other value, empty included, shows Disable.
        /// </summary>
        void btnGetBLE_ConnParamUpdateRequestControl_Click(object sender, RoutedEventArgs e)
        {
            string sName = ((Button)sender).Uid;
            try
            {
                DynaFlexConfigItem item = getConfigItem(sName);
                if (item == null)
                {
                    logMsg("Unabled to find configuration item [" + sName + "]...");
                    return;
                }
                string sValue = item.Get();
                logMsg("Get [" + sName + "-" + item.mOIDTagString + "] return value: [" + sValue + "]... " + mOperationStatusValue[mOperationStatus]);
                if (utils.stringEqual(sValue, "01", true))
                {
                    cbBLE_ConnParamUpdateRequestControl.Text = "Enable";
                }
                else
                {
                    cbBLE_ConnParamUpdateRequestControl.Text = "Disable";
                }
            }
            catch (Exception ex)
            {
                logMsg("Get [" + sName + "] Error: [" + ex.Message + "]");
            }
        }
        /// <summary>
        /// Reverses the Get mapping. "Disable" sends "00" and any other non-empty text sends "01".
        /// Empty text returns before the lookup.
        /// </summary>
        void btnSetBLE_ConnParamUpdateRequestControl_Click(object sender, RoutedEventArgs e)
        {
            string sName = ((Button)sender).Uid;
            string sValue = cbBLE_ConnParamUpdateRequestControl.Text;
            try
            {
                if (string.IsNullOrEmpty(sValue)) return;
                DynaFlexConfigItem item = getConfigItem(sName);
                if (item == null)
                {
                    logMsg("Unabled to find configuration item [" + sName + "]...");
                    return;
                }
                if (utils.stringEqual(sValue, "Disable", true))
                {
                    sValue = "00";
                }
                else
                {
                    sValue = "01";
                }
                item.Set(sValue);
                logMsg("Set [" + sName + "-" + item.mOIDTagString + "] value: [" + sValue + "]... " + mOperationStatusValue[mOperationStatus]);
            }
            catch (Exception ex)
            {
                logMsg("Set [" + sName + "] value: [" + sValue + "]... FAILED\nError: [" + ex.Message + "]");
            }
        }
    }
}
