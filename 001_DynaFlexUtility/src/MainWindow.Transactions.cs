/*
 * Builds and starts card-reader transactions from the window's form fields, reads device
 * configuration and key data, parses TLV text, copies result rows to the clipboard, and sends
 * configuration files and properties to a connected device. Methods that touch controls either
 * require the UI thread or re-queue themselves through the Dispatcher when called from another
 * thread. startEMV clears mIsTransactionFinished, calls startTransaction, and then polls that
 * shared flag; startTransaction sets the flag itself when it declines to start. Device access goes
 * through getDevice(""), and configuration reads and writes wrap the target OID in a
 * DynaFlexConfigItem. Property writes wait on mGotSendFileStatus and mSendFileStatus, and no
 * method in this file sets that flag to true.
 */
using System;                                                                       // for Exceptions
using System.Drawing;
using System.Management;
using System.Reflection;                                                            // for displaying Assembly Version
using System.Windows;                                                               // for Window
using System.Windows.Controls;                                                     // for Image
using System.Windows.Media.Imaging;                                                 // for BitmapImage
using System.Security.Cryptography.X509Certificates;                                // for WebSocket cert/revocation list

using System.Collections.Generic;                                                   // for Dictionary

using MTUSDKNET;                                                                    // for Transaction and Device
using System.Windows.Controls.Primitives;
using System.ComponentModel;
using System.Net.Mime;
using System.Diagnostics;
using System.Security.Policy;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Threading;
using System.Configuration;
using Newtonsoft.Json.Linq;
using System.Linq;
using Newtonsoft.Json;
using Excel2TLVAPI;
using Excel2TLVAPI.Common;
using Excel2TLVAPI.Interface;
using System.IO.Ports;
using System.IO;
using Microsoft.Win32;

namespace DynaFlexUtility
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, IEventSubscriber, IConfigurationCallback, IFallbackAdapter
    {
        #region Event handlers
        /// <summary>
        /// Rebuilds the batch result list from the given tags and keeps only the first tag of each
        /// name, so a repeated tag in the batch data shows once.
        /// </summary>
        public void logTransactionResult_Batch(IEnumerable<TLV> tags)
        {
            // Invoke is synchronous, so the calling thread blocks until the list is rebuilt, and
            // the tags are enumerated on the UI thread.
            this.Dispatcher.Invoke(() =>
            {
                try
                {
                    // A fresh list on every call replaces the previous batch result rather than
                    // appending to it.
                    mBatchTags = new List<TagItem>();
                    listviewTransResult_Batch.ItemsSource = null;
                    listviewTransResult_Batch.Items.Clear();
                   
                    foreach (TLV tag in tags)
                    {
                        TagItem item = new TagItem(tag);
                        // Duplicate check is a linear scan of what is already kept, so the cost
                        // grows with the square of the tag count; tag names are matched through
                        // utils.stringEqual.
                        if( !mBatchTags.Any<TagItem>(x => utils.stringEqual( x.Tag, item.Tag, true) ) )
                        {
                            mBatchTags.Add(new TagItem(tag));
                        }
                    }

                    // ItemsSource is bound only after the loop, so an exception during the loop
                    // leaves the view empty rather than half filled.
                    listviewTransResult_Batch.ItemsSource = mBatchTags;
                }
                catch (Exception)
                {
                    // Any exception is swallowed here; the view stays cleared and nothing is
                    // logged.
                    return;
                }
            });
        }

        public void logEMVMsg(string msg)
        {
            // Blocks the caller until the message text has been written on the UI thread.
            this.Dispatcher.Invoke(() =>
            {
                txtEMVMsg1.Text = msg;
            });
        }
        #endregion

        #region Transaction Handling
        // Used this method to call from non-main UI thread.
        private void startTransaction()
        {
            // When called off the UI thread, the method queues itself on the Dispatcher and
            // returns at once, so the transaction starts later and asynchronously; the catch only
            // guards the thread check.
            try
            {
                if ( !this.Dispatcher.CheckAccess() )
                {
                    this.Dispatcher.BeginInvoke(new MainWindow.UIDispatcher( startTransaction ), System.Windows.Threading.DispatcherPriority.Normal);
                    return;
                }
            }
            catch (Exception )
            {
                return;     // just return if execption
            }

            try
            {
                // 255 is used when the timeout box is empty.
                byte timeout = 255;

                if (!string.IsNullOrEmpty(txtTransactionTimeout.Text))
                {
                    // Convert.ToByte throws for text that is not a whole number from 0 to 255, and
                    // the outer catch then logs the error and marks the transaction finished.
                    timeout = Convert.ToByte(txtTransactionTimeout.Text);
                }

                // Every early exit sets mIsTransactionFinished so the polling loop in startEMV can
                // end and re-enable the Start button.
                if (string.IsNullOrEmpty(Amount))
                {
                    msgBox("Please enter Transaction Amount.", MSG_BOX_TYPE.INFO, "DynaFlex Utility");
                    mIsTransactionFinished = true;
                    return;
                }

                mTransaction = new Transaction();

                // The currency combo text is a key into Global.CurrencyCode, whose value is a hex
                // string; text that is not a key throws KeyNotFoundException, which the outer
                // catch handles.
                string currencyCode = Global.CurrencyCode[cboCurrency.Text];
                mTransaction.CurrencyCode = utils.HexStringToByteArray(currencyCode);

                if (string.IsNullOrEmpty(Cashback))
                {
                    // Writes the default back to the Cashback property, so the manual-entry branch
                    // below can also rely on it being non-empty.
                    Cashback = "0";
                }
                mTransaction.CashBack = Cashback.Replace("$", "");

                // Unlike the currency code, which is already hex, these text fields are passed
                // through ASCIIStringToHex before being turned into bytes.
                mTransaction.CurrencyExponent = utils.HexStringToByteArray(utils.ASCIIStringToHex(txtCurrencyExp.Text));
                mTransaction.MerchantID = utils.HexStringToByteArray(utils.ASCIIStringToHex(txtMerchantId.Text));
                mTransaction.MerchantCategory = utils.HexStringToByteArray(utils.ASCIIStringToHex(txtMerchantCategoryCode.Text));
                mTransaction.MerchantCustomData = utils.HexStringToByteArray(utils.ASCIIStringToHex(txtMerchantCustomData.Text));


                mTransaction.Timeout = timeout;
                // The selected type is a hex string, so "12" becomes 0x12 (18); with nothing
                // selected, "00" gives 0.
                mTransaction.TransactionType = Convert.ToByte(_SelectedTransactionType ?? "00", 16);
                mTransaction.Amount = Amount.Replace("$", "");
                mTransaction.QuickChip = QuickChip;
                mTransaction.EMVOnly = EMVOnly;
                mTransaction.PreventMSRSignatureForCardWithICC = BypassSignatureMSR;        // enable bypass credit card signature process.
                mTransaction.SuppressThankYouMessage = SuppressThankyouMessage;

                mTransaction.DisplayAmountForQuickChip = chkShowAmount.IsChecked.Value;    // v1.0.5.b

                // The last argument to GetPaymentMethods is false here; only the manual-entry
                // branch passes true.
                List<PaymentMethod> paymentMethods = TransactionBuilder.GetPaymentMethods( Reader_MSR, Reader_Contact, Reader_Contactless, false);
                
                // check for NFC transaction
                if ( chkNFC.IsEnabled && chkNFC.IsChecked.Value )
                {
                    // NFC is added only when the checkbox is both enabled and checked, and
                    // mNFCState records that NFC reading was requested.
                    paymentMethods.Add(PaymentMethod.Nfc);
                    mNFCState = NFCState.ENABLED;
                }

                bool blnShowTip = chkShowTip.IsChecked.Value;
                bool blnShowTax = chkShowTax.IsChecked.Value;

                // Customized Tip Amounts
                if (blnShowTip && mCustomizedSettings != null)
                {
                    // Maps the settings index to the device tip mode: 0 gives 0x01, 1 gives 0x02,
                    // 2 gives 0x11 and 3 gives 0x12; any other index leaves TipMode unchanged.
                    if (mCustomizedSettings.TipMode == 0)
                    {
                        mTransaction.TipMode = 0x01;
                    }
                    else if (mCustomizedSettings.TipMode == 1)
                    {
                        mTransaction.TipMode = 0x02;
                    }
                    else if (mCustomizedSettings.TipMode == 2)
                    {
                        mTransaction.TipMode = 0x11;
                    }
                    else if (mCustomizedSettings.TipMode == 3)
                    {
                        mTransaction.TipMode = 0x12;
                    }

                    // Tip buttons and values are copied only when tips are shown and settings
                    // exist; otherwise the Transaction keeps its own defaults.
                    mTransaction.Tip1DisplayMode = mCustomizedSettings.TipButton1Display;
                    mTransaction.Tip2DisplayMode = mCustomizedSettings.TipButton2Display;
                    mTransaction.Tip3DisplayMode = mCustomizedSettings.TipButton3Display;
                    mTransaction.Tip4DisplayMode = mCustomizedSettings.TipButton4Display;
                    mTransaction.Tip5DisplayMode = mCustomizedSettings.TipButton5Display;
                    mTransaction.Tip6DisplayMode = mCustomizedSettings.TipButton6Display;
                    mTransaction.Tip1Value = mCustomizedSettings.Tip1Value;
                    mTransaction.Tip2Value = mCustomizedSettings.Tip2Value;
                    mTransaction.Tip3Value = mCustomizedSettings.Tip3Value;
                    mTransaction.Tip4Value = mCustomizedSettings.Tip4Value;
                    mTransaction.Tip5Value = mCustomizedSettings.Tip5Value;
                    mTransaction.Tip6Value = mCustomizedSettings.Tip6Value;
                }

                // v3.8.5   Added tax/surcharge
                if (blnShowTax && mCustomizedSettings != null)
                {
                    try
                    {
                        // A null rate would throw here, and the surrounding catch leaves TaxAmount
                        // unset.
                        if (mCustomizedSettings.TaxSurchargeRate.Length > 0)
                        {
                            double dAmount = 0;
                            double dRate = 0;

                            // A parse failure leaves the value at 0, so an unreadable amount or
                            // rate yields a tax of "0.00".
                            double.TryParse(mTransaction.Amount, out dAmount);
                            double.TryParse(mCustomizedSettings.TaxSurchargeRate, out dRate);

                            // The rate is a percentage: an amount of "20.00" with a rate of "5"
                            // gives 20 × 5 / 100 = 1, stored as "1.00" under the "F" format of the
                            // current culture.
                            double dRet = (dAmount * dRate) / 100;
                            mTransaction.TaxAmount = dRet.ToString("F");
                        }
                    }
                    catch (Exception)
                    {
                        // do nothing
                    }
                }

                // Google Wallet
                if (Reader_GoogleWallet)
                {
                    paymentMethods.Add(PaymentMethod.GoogleWallet);
                }

                // Apple VAS
                mTransaction.AppleVASMode = mVASMode;
                // The right functional button option is applied whenever settings exist, even if
                // Apple VAS is not selected.
                if (mCustomizedSettings != null) mTransaction.FunctionalButtonRightOption = mCustomizedSettings.PresentCardFunctionalButtonRightOption;
                if (Reader_AppleVAS)
                {
                    // With Apple VAS selected, the protocol is fixed to VAS-only-on-tap and
                    // AppleVas is added to the payment methods.
                    mTransaction.AppleVASProtocol = VASProtocol.ProcesseVASOnlyOnTap;
                    paymentMethods.Add(PaymentMethod.AppleVas);
                }

                if (Reader_EmvBCR)
                {
                    paymentMethods.Add(PaymentMethod.EmvBCR);
                }

                // The list is assigned only after every optional method has been added, so
                // additions above this line take effect.
                mTransaction.PaymentMethods = paymentMethods;

                // v4.0.2
                // override device device state message id
                if (cbMessageId2.SelectedItem != null)
                {
                    // The selected value is a hex string, and only its first byte is used as the
                    // override message id.
                    mTransaction.OverrideFinalTransactionMessage = utils.HexStringToByteArray(cbMessageId2.SelectedValue.ToString())[0];
                }

                // manual entry
                if (Reader_ManualEntry)
                {
                    // Manual entry replaces the whole Transaction, discarding the currency,
                    // merchant, tip, tax, VAS, payment-method and message-override settings made
                    // above; only amount, cashback, timeout default and the three manual-entry
                    // options are carried.
                    mTransaction = new Transaction();
                    mTransaction.PaymentMethods = TransactionBuilder.GetPaymentMethods(false, false, false, true);
                    mTransaction.Amount = Amount.Replace("$", "");
                    mTransaction.CashBack = Cashback.Replace("$", "");
                    mTransaction.ManualEntryType = 0x00;
                    // Each combo's selected index is passed directly as the byte value, so the
                    // order of combo items must match the device codes; -1 (no selection) keeps
                    // the default.
                    if (cbUISequence.SelectedIndex != -1)
                    {
                        mTransaction.ManualEntryType = (byte)(cbUISequence.SelectedIndex);
                    }

                    mTransaction.ManualEntryFormat = 0x00;
                    if (cbManualEntryFormat.SelectedIndex != -1)
                    {
                        mTransaction.ManualEntryFormat = (byte)(cbManualEntryFormat.SelectedIndex);
                    }

                    mTransaction.ManualEntrySound = 0x01;                           // default: BEEP one time
                    if (cbBeeperFeedback.SelectedIndex != -1)
                    {
                        mTransaction.ManualEntrySound = (byte)(cbBeeperFeedback.SelectedIndex);
                    }
                }

                // A null device means not connected; the else branch only marks the transaction
                // finished and logs nothing.
                IDevice device = getDevice("");

                if (device != null)
                {
                    // Unsubscribing first keeps the window from being registered twice when
                    // transactions are started repeatedly.
                    device.unsubscribeAll(this);
                    device.subscribeAll(this);

                    // Fallback Enabled
                    mFallbackManager = null;
                    // A FallbackManager is created only when both MSR and contact readers are
                    // selected, but signature prevention is forced on whenever fallback is
                    // checked, overriding the BypassSignatureMSR value set earlier.
                    if (Fallback)
                    {
                        if (Reader_MSR && Reader_Contact)
                        {
                            logMsg("[Fallback Enabled]");
                            mFallbackManager = new FallbackManager(this, mTransaction);
                        }

                        // dafault d5bit 12 - this is for US card. We want force to take the PIN first - always set to true. Only setback to
                        // false when the chip is detected
                        mTransaction.PreventMSRSignatureForCardWithICC = true;
                    }

                    // A false return means the device refused the payment-method set; that path
                    // logs and ends the wait in startEMV.
                    if ( device.startTransaction(mTransaction) )
                    {
                        logMsg("[Transaction Started]");
                        logMsg("Amount=" + mTransaction.Amount + ", Timeout=" + mTransaction.Timeout.ToString() + ", Transaction Type=" + mTransaction.TransactionType.ToString());
                        logMsg("MSR=" + Reader_MSR.ToString() + ", Contact=" + Reader_Contact.ToString() + ", Contactless=" + Reader_Contactless.ToString() );
                    }
                    else
                    {
                        logMsg("\n\nPAYMENT METHOD NOT SUPPORTED");
                        mIsTransactionFinished = true;
                    }
                }
                else
                {
                    mIsTransactionFinished = true;
                }
            }
            catch (Exception ex)
            {
                // Any failure during setup, such as a bad timeout or unknown currency, is logged
                // and ends the wait in startEMV.
                logMsg("startTransaction Error: " + ex.Message);
                mIsTransactionFinished = true;
                return;
            }
        }

        /// <summary>
        /// Re-queues itself onto the UI thread when needed, then turns on the Read NFC button if it
        /// is off.
        /// </summary>
        private void EnableReadNFCButton()
        {
            try
            {
                if (!this.Dispatcher.CheckAccess())
                {
                    this.Dispatcher.BeginInvoke(new UIDispatcher(EnableReadNFCButton), System.Windows.Threading.DispatcherPriority.Normal);
                    return;
                }
            }
            catch (Exception)
            {
                return;     // just return if execption
            }

            if ( !btnReadNFC.IsEnabled)
            {
                btnReadNFC.IsEnabled = true;
            }
        }

        /// <summary>
        /// Starts a contactless-plus-NFC read with a fixed dummy transaction; unlike
        /// startTransaction, it never sets mIsTransactionFinished.
        /// </summary>
        private void startReadingNFC()
        {
            // Used this method to call from non-main UI thread.
            bool blnWaitUserSelection = _NFC_WAIT_USER_SELECTION;

            try
            {
                // Off the UI thread the method re-queues itself, and the user-selection flag is
                // read again on that later call.
                if (!this.Dispatcher.CheckAccess())
                {
                    this.Dispatcher.BeginInvoke(new UIDispatcher(startReadingNFC), System.Windows.Threading.DispatcherPriority.Normal);
                    return;
                }
            }
            catch (Exception)
            {
                return;     // just return if execption
            }

            try
            {
                mTransaction = new Transaction();                     // v3.8.3 - added for NXT transaction support, this will enable contactless read for NXT

                // With user selection pending the read times out after 2 seconds; otherwise 255 is
                // used, as in startTransaction when the box is empty.
                if( blnWaitUserSelection )
                {
                    // we want to wait for user selection - set timeout to 2 seconds
                    mTransaction.Timeout = 2;
                }
                else
                {
                    mTransaction.Timeout = 255;
                }

                

                mTransaction.TransactionType = 0;
                // Amount, type and chip flags are fixed values because the read targets NFC data
                // rather than a payment.
                mTransaction.Amount = "1.00";
                mTransaction.QuickChip = true;
                mTransaction.EMVOnly = true;


                // Only the contactless reader is requested, with NFC appended.
                List<PaymentMethod> paymentMethods = TransactionBuilder.GetPaymentMethods( false, false, true, false);
                paymentMethods.Add(PaymentMethod.Nfc);
                mNFCState = NFCState.ENABLED;
                mTransaction.PaymentMethods = paymentMethods;

                IDevice device = getDevice("");

                if ( device != null)
                {
                    device.unsubscribeAll(this);
                    device.subscribeAll(this);

                    // Fallback Enabled
                    mFallbackManager = null;
                    // Same fallback handling as startTransaction, applied to this read-only
                    // transaction.
                    if (Fallback)
                    {
                        if (Reader_MSR && Reader_Contact)
                        {
                            logMsg("[Fallback Enabled]");

                            mFallbackManager = new FallbackManager(this, mTransaction);
                        }

                        // dafault d5bit 12 - this is for US card. We want force to take the PIN first - always set to true. Only setback to
                        // false when the chip is detected
                        mTransaction.PreventMSRSignatureForCardWithICC = true;
                    }

                    if (device.startTransaction(mTransaction))
                    {
                        logMsg("[Reading NFC Started]");
                    }
                    else
                    {
                        logMsg("\n\nPAYMENT METHOD NOT SUPPORTED");
                    }
                }
            }
            catch (Exception ex)
            {
                logMsg("startReadingNFC Error: " + ex.Message);
                return;
            }
        }

        private void BtnStartEMV_Click(object sender, RoutedEventArgs e)
        {
            // Runs on the UI thread, so startTransaction proceeds synchronously instead of
            // re-queuing.
            startEMV();
        }

        protected async void startEMV()
        {
            // Start is disabled while a transaction runs and re-enabled only when the wait below
            // ends; Stop is enabled here and reset elsewhere by resetTransactionButtons.
            btnStartEMV.IsEnabled = false;
            btnStopEMV.IsEnabled = true;

            // The flag must be cleared before startTransaction, since that call can set it to true
            // synchronously when it refuses to start.
            mIsTransactionFinished = false;

            // Previous results, tracks, message and signature are cleared before the new
            // transaction begins.
            cleanupEMV();

            startTransaction();

            // mIsTransactionFinished is set when the transaction ends or startTransaction refuses
            // to start it. The loop awaits in 150 ms steps so the UI thread stays responsive.
            while (!mIsTransactionFinished)
            {
                await Task.Delay(150);
            }

            // The loop only exits when the flag is true, so this test always passes.
            if ( mIsTransactionFinished)
                btnStartEMV.IsEnabled = true;
        }

        private void CboTransactionType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The cast requires the combo's items to be KeyValuePair<string, string>; the Value is
            // the hex type code parsed in startTransaction.
            KeyValuePair<string, string> TargetItem = (KeyValuePair<string, string>)cboTransactionType.SelectedItem;
            _SelectedTransactionType = TargetItem.Value;
        }

        private void BtnCloseDevice_Click(object sender, RoutedEventArgs e)
        {
            // After disconnecting, the address, device and secure-connection controls are unlocked
            // so a new connection can be set up.
            disconnectDevice(getDevice(""));

            cleanupEMV();
            cleanUpNFCResultView();

            DeviceAddressCB.IsEnabled = true;
            AddressTextBox.IsEnabled = true;
            chkSecureConn.IsEnabled = true;
        }

        private void BtnClearLogView_Click(object sender, RoutedEventArgs e)
        {
            textboxLog.Text = "";
            textboxLog.Clear();
        }

        private void BtnGetFirmwareInfo_Click(object sender, RoutedEventArgs e)
        {
            string InfoType = InfoTypeCB.Text;
            string deviceInfo = "";

            if (string.IsNullOrEmpty(InfoType))
            {
                msgBox("Please select a valid Firmware Info Type from drop down list", MSG_BOX_TYPE.WARNING, "DynaFlex Utility");
                return;
            }

            try
            {
                // The combo text is looked up in mDeviceInfoDict to get the OID; an unknown key
                // throws and is logged by the catch.
                deviceInfo = getFirmwareInfo(getDevice(""), mDeviceInfoDict[InfoType], true);
                logMsg(InfoType + ": " + deviceInfo);
            }
            catch (Exception ex)
            {
                logMsg("Error: " + ex.Message);
            }
        }

        // This method is for getting device configuration info.
        protected string getFirmwareInfo(IDevice device, string OIDNode, bool isConvertToASCII = true)
        {
            // Returns "" when no device is connected, when the read fails, or when the device
            // returns nothing.
            string result = "";
            string resultb = "";
            if (device == null)
            {
                logMsg("Please connect to device.");
                return result;
            }

            try
            {
                // The item is created read-only, so only Get is used on it.
                DynaFlexConfigItem item = new DynaFlexConfigItem(device, "", OIDNode, (int)OID.ACCESS_LEVEL.READ_ONLY, this);
                resultb = item.Get();

                // When isConvertToASCII is false the raw hex string is returned, which getHWConfig
                // relies on.
                if (!string.IsNullOrEmpty(resultb))
                
                    result = isConvertToASCII ? utils.HexToASCIIString(resultb) : resultb;
            }
            catch (Exception ex)
            {
                logMsg("Get Firmware Info Error: " + ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Same read path as getFirmwareInfo, but the result is always converted from hex to ASCII.
        /// </summary>
        protected string getEMVInfo(IDevice device, string OIDNode)
        {
            string result = "";
            if (device == null)
            {
                logMsg("Please connect to device.");
                return result;
            }

            try
            {
                DynaFlexConfigItem item = new DynaFlexConfigItem(device, "", OIDNode, (int)OID.ACCESS_LEVEL.READ_ONLY, this);
                string result_t = item.Get();
                if (!string.IsNullOrEmpty(result_t))
                {

                    result = utils.HexToASCIIString(result_t);

                }

            }
            catch (Exception ex)
            {
                logMsg("Get EMV Info Error: " + ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Reads the hardware configuration OID as raw hex and, when present, builds mHWConfig and
        /// shows it in the UI.
        /// </summary>
        private async Task<string> getHWConfig()
        {
            string hwcfg = "";

            try
            {
                // Short pause before the query.
                await Task.Delay(150);
                hwcfg = getFirmwareInfo(getDevice(""), "E2.E1.E1.E1.C4", false);

                if (!string.IsNullOrEmpty(hwcfg))
                {
                    // mHWConfig is replaced only on a non-empty reply, so a failed read keeps the
                    // previous configuration.
                    mHWConfig = new DynaFlexHWConfig(hwcfg);
                    showHWConfigUI(true, mHWConfig);
                }
            }
            catch (Exception)
            {

            }

            // Errors are swallowed and an empty string is returned.
            return hwcfg;
        }

        private void BtnGetKeyInfo_Click(object sender, RoutedEventArgs e)
        {
            string KeyInfoType = cbKeyInfoType.Text;

            if (string.IsNullOrEmpty(KeyInfoType))
            {
                msgBox("Please select a valid Key Info Type from drop down list", MSG_BOX_TYPE.WARNING, "DynaFlex Utility");
                return;
            }

            try
            {
                // The combo text keys mDeviceInfoDict_Key2, whose value is a hex string converted
                // to the request bytes.
                byte[] deviceKeyInfo = getKeyInfo(getDevice(""), utils.HexStringToByteArray(mDeviceInfoDict_Key2[KeyInfoType]));
                // A null reply is skipped silently; a null device throws inside getKeyInfo and is
                // logged by the catch below.
                if (deviceKeyInfo != null)
                {
                    logMsg("Get Key Info [" + KeyInfoType + "]: " + MTParser.getHexString(deviceKeyInfo));
                }
            }
            catch (Exception ex)
            {
                logMsg("Get " + KeyInfoType + ": " + ex.Message);
            }
        }

        protected byte[] getKeyInfo(IDevice device, byte[] configData)
        {
            // There is no null check on device; callers must pass a connected device or handle the
            // exception.
            return device.getDeviceConfiguration().getKeyInfo( 0x02, configData);       // 0x02. Get Current Encyrption Information.
        }

        private void printObjectValue(String outputString, int level)
        {
            logMsg(printLevelSpacing(level) + outputString);
        }

        /// <summary>
        /// Indents by one space per level; level 3 gives three spaces, and zero or negative levels
        /// give none.
        /// </summary>
        private string printLevelSpacing(int level)
        {
            if (level > 0)
            {
                return new string(' ', level);
            }
            return "";
        }

        /// <summary>
        /// Logs a TLV tree depth first; each nested level adds one space of indent, and a null
        /// object prints nothing.
        /// </summary>
        private void printTLVObject(TLVObject tlvObject, int level)
        {
            if (tlvObject != null)
            {
                if (tlvObject.isPrimitiveObject()) // Primitive type
                {
                    // Primitive objects print as tag=value with spaces inserted into both hex
                    // strings.
                    string output = printLevelSpacing(level) + " " + utils.insertSpaceToData(tlvObject.getTagHexString()) + "=" +
                                    utils.insertSpaceToData(tlvObject.getValueHexString());
                    logMsg(output);

                }
                else // Composition type
                {
                    // Constructed objects print their tag with a leading "+" and then their
                    // children one level deeper.
                    string output = printLevelSpacing(level) + "+" + utils.insertSpaceToData(tlvObject.getTagHexString());
                    logMsg(output);

                    List<TLVObject> subObjects = tlvObject.getValueTLVObjectList();
                    if (subObjects != null)
                    {
                        for (int i = 0; i < subObjects.Count; i++)
                        {
                            // Recursion depth equals the TLV nesting depth.
                            printTLVObject(subObjects[i], level + 1);
                        }
                    }
                }
            }
        }

        public string GetDeviceInfo(string OIDNode, bool ConvertToASCII = true)
        {
            return "";
        }
        #endregion

        #region TLV Parser
        private void BtnParseTLV_Click(object sender, RoutedEventArgs e)
        {
            ParseTLV();
        }

        /// <summary>
        /// Converts the hex text in the input box to bytes, parses it with MTParser and appends one
        /// tag=value line per entry to the output box.
        /// </summary>
        private void ParseTLV()
        {
            string data = txtTVLInput.Text;

            if (!string.IsNullOrEmpty(data))
            {
                // Spaces are removed so hex can be pasted in grouped form; empty input returns
                // without touching the output.
                data = utils.removeSpaces(data);
            }
            else
            {
                return;
            }

            try
            {
                byte[] dataByteArray = utils.HexStringToByteArray(data);
                if (dataByteArray != null)
                {
                    // Each entry is a dictionary expected to carry "tag" and "value" keys.
                    List<Dictionary<string, string>> output = MTParser.parseTLV( dataByteArray);
                    sendToTLVOutput( getParsedTLVOutput( output));
                }
            }
            catch (Exception ex)
            {
                logMsg("Parse TLV Error: " + ex.Message);
            }
        }

        private void sendToTLVOutput( string data)
        {
            try
            {
                // Text is appended only when called on the UI thread; from any other thread the
                // data is dropped silently.
                if( txtTVLOutput.Dispatcher.CheckAccess())
                {
                    txtTVLOutput.TextAlignment = System.Windows.TextAlignment.Left;
                    txtTVLOutput.AppendText(data + "\n");
                    txtTVLOutput.ScrollToEnd();
                }
            }
            catch( Exception)
            {
            }
        }


        /// <summary>
        /// Builds one indented "tag=value" line per parsed entry; entries lacking either key are
        /// skipped, and a null list gives "".
        /// </summary>
        private string getParsedTLVOutput( List<Dictionary<string,string>> parsedTLVList)
        {
            string output = "";

            if( parsedTLVList != null )
            {
                foreach(Dictionary<string, string> temp in parsedTLVList )
                { 
                    string key1;
                    string key2;

                    if( (temp.TryGetValue("tag", out key1)) && (temp.TryGetValue("value", out key2)) )
                    {
                        // contstruct output line
                        output += ("  " + key1 + "=" + key2 + "\n");
                    }
                }
            }

            return output;
        }
        #endregion

        #region Send Command
        private void BtnSendCommand_Click(object sender, RoutedEventArgs e)
        {
            string command = txtCommand.Text;
            // Spaces are stripped before the command is sent, so grouped hex is accepted.
            command = command.Replace(" ", "");

            sendCommandToDevice(getDevice(""), command);
        }

        private void BtnClearTLV_Click(object sender, RoutedEventArgs e)
        {
            txtTVLInput.Clear();
            txtTVLOutput.Clear();
        }
        #endregion

        #region ARQC Transaction Result - Context Menu
        private void CopyCommand(object sender, RoutedEventArgs e)
        {
            try
            {
                // The menu item's parent is the context menu, whose name selects the list:
                // "Batch_ContextMenu" means the batch view, and any other name falls back to the
                // ARQC view.
                string strListViewName = ((FrameworkElement)((MenuItem)sender).Parent ).Name;
                
                ListView listview = listviewTransResult_ARQC;
                if( utils.stringEqual( strListViewName, "Batch_ContextMenu", true ))
                {
                    listview = listviewTransResult_Batch;
                }

                if (listview.SelectedItems.Count == 0)
                {
                    return;
                }

                StringBuilder strbld = new StringBuilder();
                int itemsSelected = 0;

                foreach (TagItem item in listview.SelectedItems)
                {
                    // Each selected row becomes four labelled lines followed by a blank line.
                    strbld.Append("Tag=[" + item.Tag + "]\n" + "Length=[" + item.Length + "]\n" + "Value=[" + item.Value + "]\n" + "Description=[" + item.Description + "]\n");
                    strbld.AppendLine();

                    ++itemsSelected;
                }

                strbld.Remove(strbld.Length - 1, 1);      // remove extra line
                Clipboard.SetData(DataFormats.Text, strbld.ToString());
            }
            catch (Exception ex)
            {
                msgBox("Copy data to clipboard failed.\nError: " + ex.Message, MSG_BOX_TYPE.INFO, "DynaFlex Utility");
            }
        }
        #endregion

        #region NFC Transaction Result - Context Menu
        /// <summary>
        /// Copies the selected NFC records to the clipboard as Type and Value pairs separated by
        /// blank lines.
        /// </summary>
        private void Command_NFC_Results_Copy( object sender, RoutedEventArgs e)
        {
            try
            {
                ListView listview = listviewNFC_Results;

                if (listview.SelectedItems.Count == 0)
                {
                    return;
                }

                StringBuilder strbld = new StringBuilder();

                foreach (NFCTagItem item in listview.SelectedItems)
                {
                    strbld.Append("NFCRecord=[" + item.Type + "]=[" + item.Value + "]\n");
                    strbld.AppendLine();
                }

                strbld.Remove(strbld.Length - 1, 1);      // remove extra line
                Clipboard.SetData(DataFormats.Text, strbld.ToString());
            }
            catch (Exception ex)
            {
                msgBox("Copy data to clipboard failed.\nError: " + ex.Message, MSG_BOX_TYPE.INFO, "DynaFlex Utility");
            }
        }

        private void Command_NFC_Results_LaunchUrl(object sender, RoutedEventArgs e)
        {
            try
            {
                ListView listview = listviewNFC_Results;

                if (listview.SelectedItems.Count == 0)
                {
                    return;
                }

                // Only the first selected record is used, even when several are selected.
                NFCTagItem item = (NFCTagItem)listview.SelectedItems[0];

                // Record types are compared exactly, so only a type of "URI" launches the browser.
                if (item.Type == "URI")
                {
                    utils.launchWebPage(item.URI());
                }
                else
                {
                    msgBox("Selected record is not a URL type.", MSG_BOX_TYPE.INFO, "DynaFlex Utility");
                }
            }
            catch (Exception ex)
            {
                msgBox("Unable to launch Url.\nError: " + ex.Message, MSG_BOX_TYPE.INFO, "DynaFlex Utility");
            }
        }
        #endregion

        #region CleanUp
        private void BtnClearResult_Click(object sender, RoutedEventArgs e)
        {
            cleanupEMV();
        }

        /// <summary>
        /// Touches controls directly, so it must be called on the UI thread; startEMV and the
        /// button handlers satisfy that.
        /// </summary>
        private void cleanupEMV()
        {
            listviewTransResult_ARQC.ItemsSource = null;
            listviewTransResult_ARQC.Items.Clear();
            
            listviewTransResult_Batch.ItemsSource = null;
            listviewTransResult_Batch.Items.Clear();

            txtTrack1.Clear();
            txtTrack2.Clear();
            txtTrack3.Clear();
            txtEMVMsg1.Clear();

            SignatureCanvas.Children.Clear();
        }

        /// <summary>
        /// Restores the idle button state, re-queuing itself onto the Dispatcher when called from
        /// another thread.
        /// </summary>
        private void resetTransactionButtons()
        {
            try
            {
                if (btnStartEMV.Dispatcher.CheckAccess())
                {
                    btnStartEMV.IsEnabled = true;
                    btnStopEMV.IsEnabled = false;
                }
                else
                {
                    btnStartEMV.Dispatcher.BeginInvoke(new UIDispatcher(resetTransactionButtons), System.Windows.Threading.DispatcherPriority.Normal);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Clears the NFC result fields, re-queuing itself onto the UI thread when needed;
        /// exceptions are swallowed.
        /// </summary>
        private void cleanupNFC()
        {
            try
            {
                if ( listviewNFC_Results.Dispatcher.CheckAccess())
                {
                    txtNFC_UID.Text = "";
                    txtNFC_Version.Text = "";
                    txtNFC_SectorData.Text = "";
                    lblSectorNum.Content = "[ ]";

                    // Only ItemsSource is reset here, not Items.Clear as in cleanupEMV.
                    listviewNFC_Results.ItemsSource = null;
                }
                else
                {
                    listviewNFC_Results.Dispatcher.BeginInvoke(new UIDispatcher(cleanupNFC), System.Windows.Threading.DispatcherPriority.Normal);
                }
            }
            catch (Exception)
            {
            }
        }
        #endregion

        #region LogHandling - ComboValueChanged
        private void CboLogMessageType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBox comboBox = (ComboBox)sender;

            // get the selected item
            object item = comboBox.SelectedItem;

            // set log mode
            mLogModeSimple = utils.stringEqual(item.ToString(),"Simple", true);
        }
        #endregion

        #region DynaFlexConfigItem
        // Extracts the File ID from the file name.
        private string getFileIdFromPath(string sFilepath)
        {
            // Returns "" for an empty name, a name with fewer than three underscore parts, or an
            // exception; for example "cfg_1A2B_v1.bin" gives "cfg_1A2B_v1" and then "1A2B".
            string result = "";
            string fileName = System.IO.Path.GetFileName( sFilepath );
            
            try
            {
                if (!string.IsNullOrEmpty(fileName))
                {
                    string[] sa = fileName.Split(new Char[] { '.' });
                    string sFilename = "";

                    sFilename = fileName;
                    // The extension is dropped only when there is exactly one dot; with more dots,
                    // the whole file name is split on underscores.
                    if( sa.Length == 2 )
                    {
                        sFilename = sa[0];
                        string sExtension = sa[1];
                    }

                    sa = sFilename.Split(new Char[] { '_' });
                    if( sa.Length > 2 )
                    {
                        result = sa[1];
                    }
                }
            }
            catch( Exception ex)
            {
                logMsg("Get FileId from filepath failed.\nError: " + ex.Message );
            }

            return result;
        }
        #endregion

        #region Sets Amadis file parameters to device
        //
        // Process this as an AmadisItem properties for setting up related CLessID, AID_SDI, Others.
        //
        // NOTE: In this method additional checks are not be performed to determine FW version, or device Hardware.
        //

        private async Task<bool> setEmvPROPERTY(AmadisItem prop)
        {
            // Items that are not of PROPERTY type are rejected before any device access.
            if (prop.Type != MTDynaFlexSDKFileType.PROPERTY.ToString())
                return false;   // not type of PROPERTY

            // Abort stays the reported status unless an incoming status overwrites it.
            mSendFileStatus = StatusCode.Abort;   // set to default: Abort

            try
            {
                prop.getPROPERTY();
                string propValue =  "PROP-OID: " + prop.getPROPERTY().OID.OID_Formated + 
                                    "\nPROP-FUNCTION: " + prop.getPROPERTY().OID.Function + 
                                    "\nPROP-VALUE: " + prop.getPROPERTY().Value;

                // An empty value is refused before anything is sent to the device.
                if (String.IsNullOrEmpty( prop.getPROPERTY().Value ) )
                {
                    logMsg("\nPROPERTY VALUE is empty. Unable to send to device.\n");
                    return false;
                }

                logMsg("\nSetting Property...\n" + propValue);
                DynaFlexConfigItem item = new DynaFlexConfigItem( getDevice(""), prop.Name, prop.getPROPERTY().OID.OID_Original, this );
                // The flag is cleared before Set so that only a status arriving after this write
                // can end the wait.
                mGotSendFileStatus = false;

                int result = item.Set( prop.getPROPERTY().Value );

                // The wait polls every 200 ms and has no time limit; it ends only when
                // mGotSendFileStatus becomes true.
                while (!mGotSendFileStatus)
                {
                    await Task.Delay(200);
                }

                logMsg( string.Format( "Set EMV Property [{0}] return code: {1}; status : {2}", prop.Name, result, mSendFileStatus));
            }
            catch (Exception ex)
            {
                logMsg("EXCEPTION[setDevicePROPERTY]: " + ex.Message );
            }

            // Every path returns false, so the outcome is reported only through the log line
            // above, and sendFileToDevice does not read the result.
            return false;
        }

        #endregion

        #region Send File
        /// <summary>
        /// Sends each selected Amadis item in turn: PROPERTY items are written as config values and
        /// other items as file data; async void means callers cannot await completion.
        /// </summary>
        protected async void sendFileToDevice()
        {
            string message = "";
            try
            {
                // Connection is checked on mDevice directly rather than through getDevice("").
                if (mDevice.getConnectionState() != ConnectionState.Connected)
                {
                    msgBox("Device is not connected.", MSG_BOX_TYPE.ERROR, "DynaFlex Utility");
                    return;
                }

                ListView listview = listviewAmadisData;

                if (listview.SelectedItems != null)
                {
                    foreach (AmadisItem item in listview.SelectedItems)
                    {
                        // The type is compared with the PROPERTY constant through
                        // utils.stringEqual.
                        if( utils.stringEqual( item.Type, AmadisItem.AMADIS_ITEM_TYPE_PROPERTY, true) )
                        {
                            await setEmvPROPERTY(item);
                        }
                        else
                        {
                            // Non-property items are sent only if they carry data and a non-empty
                            // file ID; others are skipped without a log entry.
                            if( item.hasData )
                            {
                                string sFileId = item.ID;
                                if (!string.IsNullOrEmpty(sFileId))
                                {
                                    logMsg(string.Format("\nSend Config to device...\nFile: {0}; Type: {1}; Size: {2}\nData: [{3}]", item.Name, item.Type, item.Size, utils.ByteArrayToHexString(item.getDataBytes()) ));

                                    // Each send is awaited before the next item, so items reach
                                    // the device one at a time in selection order.
                                    await sendFile(sFileId, false, item.getDataBytes());
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                
                message = "Send File Exception: " + ex.Message;
                logMsg(message );
                msgBox(message , MSG_BOX_TYPE.ERROR, "DynaFlex Utility");
            }
        }
        #endregion

        #region WebSocket Function
        private void saveWebSocketConnInfoToConfig(string sWebSocketMode, string sAddress, string sCertPath = "", string sPassword = "")
        {
            // Only the exact text "WebSocket Secure" stores the secure address and certificate
            // path; any other mode stores the plain address.
            if( sWebSocketMode == "WebSocket Secure" )
            {
                saveDataToConfig("WebSocket_Address_Secure", sAddress);
                saveDataToConfig("WebSocket_CertFilepath", sCertPath);
            }
            else
            {
                saveDataToConfig("WebSocket_Address", sAddress);
            }
        }

        private void saveDataToConfig(string sConfigName, string Value)
        {
            Configuration configuration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            // The indexer returns null for an unknown key, so the key must already exist in
            // appSettings or this line throws.
            configuration.AppSettings.Settings[sConfigName].Value = Value;

            // Save to config file
            configuration.Save(ConfigurationSaveMode.Full, true);

            // refresh AppSettings section.
            ConfigurationManager.RefreshSection("appSettings");
        }
        #endregion

        #region protected async Task<bool> sendFileToDevice_Raw(string sFilepath, string sFileId, bool isImageFile = true)
        /// <summary>
        /// Returns false for a missing file ID or path, a file under 16 bytes, or a read error;
        /// otherwise it returns the result of sendFile.
        /// </summary>
        protected async Task<bool> sendFileToDevice_Raw(string sFilepath, string sFileId, bool isImageFile = true)
        {
            string message = "";
            bool bStatus = false;

            if( string.IsNullOrEmpty( sFileId ))
            {
                logMsg("Please select valid FileID.");
                return bStatus;
            }

            if( string.IsNullOrEmpty( sFilepath ))
            {
                logMsg("Please select valid file to send.");
                return bStatus;
            }

            try
            {
                byte[] dataToSend = System.IO.File.ReadAllBytes(sFilepath);      

                // Files shorter than 16 bytes are treated as containing no configuration and are
                // not sent.
                if (dataToSend.Length < 16)
                    {
                        message = string.Format("NO CONFIG DATA FOUND. SEND FILE IS CANCLED!\nFile: {0}; File ID: {1}; Size: {2}\nData: [{3}]", sFilepath, sFileId, dataToSend.Length, utils.ByteArrayToHexString(dataToSend));
                        msgBox(message, MSG_BOX_TYPE.ERROR, "DynaFlex Utility");
                        return bStatus;
                    }
                else
                {
                    message = string.Format("\nSend File Data to device...\nFile: {0}; File ID: {1}; Size: {2}\nData: [{3}]", sFilepath, sFileId, dataToSend.Length, utils.ByteArrayToHexString(dataToSend));
                    logMsg(message);
                        // bStatus holds sendFile's result and is returned after the catch.
                        bStatus =  await sendFile(sFileId, false, dataToSend);
                    }

                }
            
            catch (Exception ex)
            {
                message = "Send File Error: " + ex.Message + "\nFileID: [" + sFileId + "]\nFile path: [" + sFilepath + "]";
                msgBox(message, MSG_BOX_TYPE.ERROR, "DynaFlex Utility");
            }

            return bStatus;
        }
        #endregion

        #region protected async void sendFileToDevice_Raw(byte[] dataToSend, string sFileId)
        /// <summary>
        /// Sends an in-memory buffer under the given file ID; as async void it reports failure only
        /// through the log or message box.
        /// </summary>
        protected async void sendFileToDevice_Raw(byte[] dataToSend, string sFileId)
        {
            string message = "";

            if( string.IsNullOrEmpty( sFileId ))
            {
                logMsg("Please select valid FileID.");
                return;
            }

            try
            {
                // An empty buffer is logged and ignored without contacting the device.
                if (dataToSend.Length == 0)
                {
                    logMsg("dataToSend is empty.");
                    return;
                }

                message = string.Format("\nSend file data to device...File ID: {0}; Size: {1}\nData: [{2}]", sFileId, dataToSend.Length, utils.ByteArrayToHexString(dataToSend));
                logMsg(message);

                // A false result from sendFile is only logged; no message box is shown.
                if (!await sendFile(sFileId, false, dataToSend))
                {
                    logMsg("Send file data to device... FAILED\nFile ID: " + sFileId);
                }
            }
            catch (Exception ex)
            {
                msgBox("sendFileToDevice_Raw Error: " + ex.Message + "\nFileID: [" + sFileId + "]\ndataToSend: [" + utils.ByteArrayToHexString(dataToSend) + "]", MSG_BOX_TYPE.ERROR, "DynaFlex Utility");
            }
        }

        #endregion
    }
}
