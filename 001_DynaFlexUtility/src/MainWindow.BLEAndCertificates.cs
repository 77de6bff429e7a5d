/*
 * Window handlers for three areas of device setup: Bluetooth LE settings and two ARPC values, read
 * and written through config items found by name; importing root, intermediate and client
 * certificates into the host; and onboarding a device certificate. Most get/set handlers take the
 * item name from the clicked button's Uid, call getConfigItem, convert between the device's hex
 * string and the control's text, and log the result with the text mapped from the current
 * mOperationStatus. Onboarding reads the protocol from a trust configuration file and loads that
 * file onto the connected device. For protocols other than NonTLS it then has the device generate
 * a CSR, signs the CSR with a local batch script and sends the signed server.pem back. Certificate
 * creation writes a cmd file of subject names, then runs CA and client batch scripts and waits for
 * each to exit. Status labels change through setItemText, which marshals the update to the UI
 * thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MTUSDKNET;
using System.IO;
using Excel2TLVAPI.Common;
using System.Xml.Serialization;
using System.Threading;
using Microsoft.Win32;
using MagTek;
using System.Diagnostics;
using System.Reflection;
using System.Drawing;
using Xceed.Wpf.Toolkit;
using System.Management;
using System.Configuration;

using DynaFlexUtility.DynaFlexHelper;
using System.Net.NetworkInformation;

namespace DynaFlexUtility
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, IEventSubscriber, IConfigurationCallback, IFallbackAdapter
    {
        #region BLE Settings

        /// <summary>
        /// Reads the interval in device units of 0.625 ms as a hex string and shows it in whole
        /// milliseconds, truncated: "00A0" is 160, 160 * 625 = 100000, / 1000 = 100. A missing
        /// config item is logged and nothing is shown. An empty value leaves the text box as it
        /// was.
        /// </summary>
        private void btnGetBLE_AdvertisingInterval_Click(object sender, RoutedEventArgs e)
        {
           
            // Unlike the other BLE handlers, the config item name comes from the selected combo
            // item's Uid, not from the button.
            string sName = ((ComboBoxItem)cbBLE_AdvertisingInterval.SelectedItem).Uid;
            try
            {
                DynaFlexConfigItem configItem = getConfigItem(sName);
                if (configItem == null)
                {
                    logMsg($"Unabled to find configuration item [{sName}]...");
                    return;
                }
                string value = configItem.Get();
                logMsg($"Get [{sName}-{configItem.mOIDTagString}] return value: [{value}]... {mOperationStatusValue[mOperationStatus]}");
                if (!string.IsNullOrEmpty(value))
                {
                    // Convert.ToInt16 with base 16 takes up to four hex digits and throws on other
                    // text, which the catch logs. The multiplication is done in int, so it cannot
                    // overflow.
                    int iInterval = Convert.ToInt16(value, 16) * 625;
                    iInterval = iInterval / 1000;
                    txtBLE_AdvertisingInterval.Text = string.Format("{0}", iInterval);
                }
            }
            catch (Exception exp)
            {
                logMsg($"Get [{sName}] Error: [{exp.Message}]");
            }
        }

        /// <summary>
        /// Checks the range 20-4000 ms, converts the value to 0.625 ms units and writes them as two
        /// big-endian bytes in hex. The conversion truncates, so some values read back differently:
        /// 21 ms gives 21000 / 625 = 33 units, which the get handler shows as 33 * 625 / 1000 = 20.
        /// </summary>
        private async void btnSetBLE_AdvertisingInterval_Click(object sender, RoutedEventArgs e)
        {

            string          sName = ((ComboBoxItem)cbBLE_AdvertisingInterval.SelectedItem).Uid;

            try
            {
                string sValue = txtBLE_AdvertisingInterval.Text;
                if (!string.IsNullOrEmpty(sValue))
                {
                    // Text that is not a number, or is outside the Int16 range, throws here and
                    // goes to the catch, so the range message appears only for values that parse.
                    short nValue = Int16.Parse(sValue);
                    if (nValue < 20 || nValue > 4000)
                    {
                        msgBox("Advertising Interval valid range is 20-4000 milliseconds. Please enter again.", MSG_BOX_TYPE.INFO);
                        return;
                    }
                    // nValue * 1000 is computed as int, so 4000 gives 4000000 without overflow,
                    // and 4000000 / 625 = 6400 fits back into a short. 100 ms becomes 160 units.
                    nValue = (short)(nValue * 1000 / 625);
                    Byte[] bData = BitConverter.GetBytes(nValue);
                    // BitConverter returns bytes in host order. Reversing them on little-endian
                    // hosts puts the high byte first, so 160 becomes bytes 00 A0 rather than A0
                    // 00.
                    if (BitConverter.IsLittleEndian)
                    {
                        Array.Reverse(bData);
                    }
                    sValue = utils.ByteArrayToHexString(bData);
                    // Because the call is awaited, an exception it raises reaches the catch below.
                    await setDeviceProperty(sName, sValue);
                }

            }
            catch (Exception exp)
            {
                logMsg($"Get [{sName}] Error: [{exp.Message}]");
            }
        }

        /// <summary>
        /// Reads the flag through getDeviceProperty rather than a config item. "01" shows Enable,
        /// any other non-empty value shows Disable, and an empty value leaves the combo box
        /// unchanged.
        /// </summary>
        private void btnGetBLE_NeverAdvertise_Click(object sender, RoutedEventArgs e)
        {
            
            // The button's Uid holds the config item name used for the lookup.
            string sName = ((Button)sender).Uid;
            try
            {
                string value = getDeviceProperty(sName);
                if (!string.IsNullOrEmpty(value))
                {
                    if (utils.stringEqual(value, "01"))
                    {                        
                        cbBLE_NeverAdvertise.Text = "Enable";
                    }
                    else
                    {
                        cbBLE_NeverAdvertise.Text = "Disable";
                    }
                }
            }
            catch (Exception exp)
            {
                logMsg($"Get [{sName}]... FAILED\nError: {exp.Message}");
            }
        }

        /// <summary>
        /// Maps the combo text to a one-byte flag: text that utils.stringEqual matches to "Disable"
        /// gives "00", and any other non-empty text, including "Enable", gives "01". Empty text
        /// returns before the config item is looked up.
        /// </summary>
        private void btnSetBLE_NeverAdvertise_Click(object sender, RoutedEventArgs e)
        {

            string sName  = ((Button)sender).Uid;
            string sValue = cbBLE_NeverAdvertise.Text;

            try
            {
                if (string.IsNullOrEmpty(sValue))
                    return;

                DynaFlexConfigItem configItem = getConfigItem(sName);
                if (configItem == null)
                {
                    logMsg($"btnSetBLE_NeverAdvertise_Click:: Unabled to find configuration item [{sName}]...");
                    return;
                }
                
                if (utils.stringEqual(sValue, "Disable"))
                {
                    sValue = "00";
                }
                else
                {
                    sValue = "01";
                }
                
                // The log line below reports the outcome as the text mapped from mOperationStatus
                // after this call.
                configItem.Set(sValue);

                logMsg($"Set [{sName}-{configItem.mOIDTagString}] value: [{sValue}]... {mOperationStatusValue[mOperationStatus]}");
            }
            catch (Exception exp)
            {
                logMsg($"Set [{sName}] value: [{sValue}]... FAILED\nError: [{exp.Message}]");
            }
        }

        /// <summary>
        /// Unlike the never-advertise getter, an empty value is not skipped: anything other than
        /// "01", including an empty string, shows Disable.
        /// </summary>
        private void btnGetBLE_Sleep_Click(object sender, RoutedEventArgs e)
        {

            string          sName = ((Button)sender).Uid;
            try
            {
                DynaFlexConfigItem configItem = getConfigItem(sName);
                if (configItem == null)
                {
                    logMsg($"Unabled to find configuration item [{sName}]...");
                    return;
                }
                string          value = configItem.Get();
                logMsg($"Get [{sName}-{configItem.mOIDTagString}] return value: [{value}]... {mOperationStatusValue[mOperationStatus]}");
                if (utils.stringEqual(value, "01"))
                {
                    cbBLE_Sleep.Text = "Enable";
                }
                else
                {
                    cbBLE_Sleep.Text = "Disable";
                }

            }
            catch (Exception exp)
            {
                logMsg($"Get [{sName}] Error: [{exp.Message}]");
            }
        }

        /// <summary>
        /// Uses the same mapping as the never-advertise setter: "Disable" becomes "00", and any
        /// other non-empty text becomes "01".
        /// </summary>
        private void btnSetBLE_Sleep_Click(object sender, RoutedEventArgs e)
        {

            string sName = ((Button)sender).Uid;
            string sValue = cbBLE_Sleep.Text;

            try
            {
                if (string.IsNullOrEmpty(sValue))
                    return;

                DynaFlexConfigItem configItem = getConfigItem(sName);
                if (configItem == null)
                {
                    logMsg($"Unabled to find configuration item [{sName}]...");
                    return;
                }

                if (utils.stringEqual(sValue, "Disable"))
                {
                    sValue = "00";
                }
                else
                {
                    sValue = "01";
                }
                configItem.Set(sValue);
                logMsg($"Set [{sName}-{configItem.mOIDTagString}] value: [{sValue}]... {mOperationStatusValue[mOperationStatus]}");
            }
            catch (Exception exp)
            {
                logMsg($"Set [{sName}] value: [{sValue}]... FAILED\nError: [{exp.Message}]");
            }
        }

        #endregion

        #region ARPC Record Timeout

        /// <summary>
        /// Both ARPC values share getARPCSetting and setARPCSetting. Each button's Uid names its
        /// config item, and its text box is passed along for display or input.
        /// </summary>
        private void btnGet_ARPCRecieveTimeout_Click(object sender, RoutedEventArgs e)
        {
            // Passes the matching text box so the value read from the device is shown in the right
            // place.
            getARPCSetting(((Button)sender).Uid, txtARPCRecieveTimeout);
        }

        private async void btnSet_ARPCRecieveTimeout_Click(object sender, RoutedEventArgs e)
        {
            await setARPCSetting(((Button)sender).Uid, txtARPCRecieveTimeout);
        }

        private void btnGet_ARPCRetryAttemps_Click(object sender, RoutedEventArgs e)
        {
            getARPCSetting(((Button)sender).Uid, txtARPCRetryAttemps);
        }

        private async void btnSet_ARPCRetryAttemps_Click(object sender, RoutedEventArgs e)
        {
            await setARPCSetting(((Button)sender).Uid, txtARPCRetryAttemps);
        }

        /// <summary>The setting's first byte, shown in decimal in the text box.</summary>
        private void getARPCSetting(string sName, TextBox textBox)
        {
            try
            {
                DynaFlexConfigItem configItem = getConfigItem(sName);
                // If getConfigItem returns null, as the BLE handlers allow for, Get throws and the
                // catch logs the error instead of a value.
                string sValue = configItem.Get();
                logMsg("Get [" + sName + "] return value: [" + sValue + "]... " + mOperationStatusValue[mOperationStatus]);
                if (!string.IsNullOrEmpty(sValue))
                {
                    // Only element 0 of the parsed bytes is shown, in decimal, and any further
                    // bytes are ignored. A value written as "1E" by setARPCSetting reads back as
                    // 30.
                    textBox.Text = string.Format("{0}", utils.HexStringToByteArray(sValue)[0]);
                }
            }
            catch (Exception ex)
            {
                logMsg("Get [" + sName + "] Error: " + ex.Message);
            }
        }

        /// <summary>The text box's value (0-255) written as one byte.</summary>
        private async Task setARPCSetting(string sName, TextBox textBox)
        {
            try
            {
                // byte.TryParse rejects negative numbers, values over 255 and text that is not a
                // number, so only one byte is ever sent. The X2 format sends 30 as "1E" and 5 as
                // "05".
                if (!byte.TryParse(textBox.Text, out byte value))
                {
                    msgBox("Please enter a value (0-255) for " + sName + ".", MSG_BOX_TYPE.INFO, "DynaFlex Utility");
                    textBox.Focus();
                    return;
                }
                getConfigItem(sName).Set(String.Format("{0:X2}", value));
                // The log is written 300 ms after Set, so it shows whatever mOperationStatus holds
                // at that moment.
                await Task.Delay(300);
                logMsg("Set [" + sName + "] value: [" + value + "]... " + mOperationStatusValue[mOperationStatus]);
            }
            catch (Exception ex)
            {
                logMsg("Set [" + sName + "] value: [" + textBox.Text + "]... FAILED\nError: [" + ex.Message + "]");
            }
        }
        #endregion

        #region Security Import Certs

        /// <summary>
        /// Runs up to three independent imports in the order root CA, intermediate CA, client. Each
        /// runs only when its path box is filled and sets its own result label from its return
        /// code, so one failed import does not stop the next.
        /// </summary>
        private void btnImportCertToHost_Click(object sender, RoutedEventArgs e)
        {
            string CertFilepath = "";
            string passwd = txtCertClient_Password.Text;

            CertificateStoreMgr certMgr = new CertificateStoreMgr();

            int     iResult     = 0;
            string  sResultDesc = "";

            // Import Root CA cert
            CertFilepath = txtCertFilepath_Root.Text;
            if (string.IsNullOrEmpty(CertFilepath) == false)
            {
                iResult = certMgr.ImportRootCACertificate(CertFilepath, out sResultDesc);
                logMsg($"ImportRootCACertificate:\n" +
                       $"file: [{CertFilepath}]\n" +
                       $"returncode: [{iResult}]; status: [{sResultDesc}]"
                      );
                if (iResult == (int)CertificateStoreMgr.RETURNCODE.SUCCESS)
                    setItemText(label_ImportCertResult_Root, "SUCCEEDED", LabelColor.GREEN);
                else
                    setItemText(label_ImportCertResult_Root, "FAILED", LabelColor.RED);
            }
            else
            {
                logMsg($"Skip ImportRootCACertificate..");
            }

            // Import Immediate CA cert
            CertFilepath = txtCertFilepath_Sub.Text;
            if (string.IsNullOrEmpty(CertFilepath) == false)
            {
                iResult = certMgr.ImportIntermediateCACertificate(CertFilepath, out sResultDesc);
                logMsg($"ImportIntermediateCACertificate:\n" +
                       $"file: [{CertFilepath}]\n" +
                       $"returncode: [{iResult}]; status: [{sResultDesc}]"
                      );
                if (iResult == (int)CertificateStoreMgr.RETURNCODE.SUCCESS)
                    setItemText(label_ImportCertResult_Sub, "SUCCEEDED", LabelColor.GREEN);
                else
                    setItemText(label_ImportCertResult_Sub, "FAILED", LabelColor.RED);
            }
            else
            {
                logMsg($"Skip ImportIntermediateCACertificate..");
            }

            // Import Client cert
            CertFilepath = txtCertFilepath_Client.Text;
            if (string.IsNullOrEmpty(CertFilepath) == false)
            {
                // The password comes from CertPassword_Client, which the password box handler
                // keeps current. Returning here leaves any root and intermediate imports that
                // already ran in place.
                if (string.IsNullOrEmpty(CertPassword_Client))
                {
                    logMsg($"ImportClientCertificate: Missing Client Password...");
                    msgBox($"Please enter Client Password for Client Certificate.", MSG_BOX_TYPE.ERROR);
                    return;
                }
                iResult = certMgr.ImportClientCertificate(CertFilepath, CertPassword_Client, out sResultDesc);
                logMsg($"ImportClientCertificate:\n" +
                       $"file: [{CertFilepath}]\n" +
                       $"returncode: [{iResult}]; status: [{sResultDesc}]"
                      );
                if (iResult == (int)CertificateStoreMgr.RETURNCODE.SUCCESS)
                    setItemText(label_ImportCertResult_Client, "SUCCEEDED", LabelColor.GREEN);
                else
                    setItemText(label_ImportCertResult_Client, "FAILED", LabelColor.RED);
            }
            else
            {
                logMsg($"Skip ImportClientCertificate..");
            }
        }

        /// <summary>
        /// Checks the connection, the trust file and its protocol in the same way as
        /// btnLoadDeviceCSR_Click. For NonTLS it only loads the trust file; for any other known
        /// protocol it returns without further steps. The log handler is attached for the duration
        /// of the call and detached in finally, even on early returns.
        /// </summary>
        private async void btnLoadDeviceCSR_Click_new(object sender, RoutedEventArgs e)
        {

            Logger.Default.LogReceived += Default_LogReceived1;
            try
            {
                CertificateWrapper wrapper = new CertificateWrapper(mDevice);
                // Get StackOS Info
                string TrustConfigFile = txtTrustConfigFilepath.Text;
                if (mDevice == null || mDevice.getConnectionState() != ConnectionState.Connected)
                    return;

                if (string.IsNullOrEmpty(TrustConfigFile))
                {
                    msgBox("Please select a Trust Configuration file.", MSG_BOX_TYPE.INFO);
                    return;
                }
                string TrustProtocol = GetTrustProtocol(TrustConfigFile);
                // Make sure the file is a valid trust protocol
                if (!TrustProtocals.ContainsKey(TrustProtocol))
                {
                    msgBox("Please select a valid Trust Configuration file.", MSG_BOX_TYPE.INFO);
                    return;
                }
                // The NonTLS path ends once the file has been sent, whatever the send returns.
                if (TrustProtocals[TrustProtocol] == "NonTLS")
                {
                    // Load the Trust config file onto the device
                    await sendFileToDevice_Raw(TrustConfigFile, "05000000", true);
                    return;
                }                
            }
            catch (Exception exp)
            {
                logMsg("btnLoadDeviceCSR_Click::Ex:: " + exp.Message);
                setItemText(lblOnboardingCertStatus, "Onborading Cert.... FAILED", LabelColor.RED);
            }
            finally
            {
                Logger.Default.LogReceived -= Default_LogReceived1;
            }
        }
        /// <summary>
        /// Onboards a certificate in a fixed order and stops with a red status at the first
        /// failure: validate the CSR fields, load the trust config file, have the device generate
        /// the CSR, retrieve it, sign it on the host, then send server.pem back as the customer
        /// server certificate. NonTLS files stop after the load step. A wrapper result of 0 is
        /// treated as success.
        /// </summary>
        private async void btnLoadDeviceCSR_Click(object sender, RoutedEventArgs e)
        {
            Logger.Default.LogReceived += Default_LogReceived1;
            try
            {
                CertificateWrapper wrapper = new CertificateWrapper(mDevice);
                int result = -1;
                // Get StackOS Info
                string TrustConfigFile = txtTrustConfigFilepath.Text;
                // With no connected device the handler returns without a message, and finally
                // still detaches the log handler.
                if (mDevice == null || mDevice.getConnectionState() != ConnectionState.Connected)
                    return;

                if (string.IsNullOrEmpty(TrustConfigFile))
                {
                    msgBox("Please select a Trust Configuration file.", MSG_BOX_TYPE.INFO);
                    return;
                }
                // GetTrustProtocol returns "" for a file it cannot parse, and "" is not a key, so
                // one message covers both a bad file and an unknown protocol.
                string TrustProtocol = GetTrustProtocol(TrustConfigFile);
                // Make sure the file is a valid trust protocol
                if (!TrustProtocals.ContainsKey(TrustProtocol))
                {
                    msgBox("Please select a valid Trust Configuration file.", MSG_BOX_TYPE.INFO);
                    return;
                }
                // NonTLS needs no CSR, so a successful load of the trust file ends onboarding here
                // with a green status.
                if (TrustProtocals[TrustProtocol] == "NonTLS")
                {
                    // Load the Trust config file onto the device
                    if (!await sendFileToDevice_Raw(TrustConfigFile, "05000000", true))
                    {                        
                        setItemText(lblOnboardingCertStatus, "Load Trust Config File... FAILED", LabelColor.RED);
                        return;
                    }
                   
                    setItemText(lblOnboardingCertStatus, "Load Trust Config File... SUCCEEDED", LabelColor.GREEN);
                    return;
                }

                // Get the CSR info from gui
                string CSRInput_tag82 = "";
                // The serial number box must be filled in, but its text is not put into either
                // tag.
                if (string.IsNullOrEmpty(txtCSR_SerialNumber.Text))
                {
                    msgBox("CSR Info - Common Name is REQUIRED.\n" +
                        "Select checkbox Use default info to populate data.",
                        MSG_BOX_TYPE.INFO);
                    return;
                }

                if (string.IsNullOrEmpty(txtCSR_CommonName1.Text))
                {
                    msgBox("CSR Info - Common Name is REQUIRED.\n" +
                        "Select checkbox Use default info to populate data.",
                        MSG_BOX_TYPE.INFO);
                    return;
                }
                if (CSRInput_tag82  != "")
                    CSRInput_tag82 += ",";
                CSRInput_tag82 += $"CN={txtCSR_CommonName1.Text}";

                string CSRInput_tag83 = "";
                if (string.IsNullOrEmpty(txtCSR_SubjectAlternateName_DNS1.Text))
                {
                    msgBox("Subject Alternate Names - DNS is REQUIRED.\n" +
                        "Select checkbox Use default info to populate data.",
                        MSG_BOX_TYPE.INFO);
                    return;
                }
                CSRInput_tag83 += $"DNS={txtCSR_SubjectAlternateName_DNS1.Text}";

                // All four octet boxes must be non-empty. Their text is joined with dots exactly
                // as typed, with no check of numeric range.
                if (!string.IsNullOrEmpty(txtCSR_SubjectAlternateName_IPA1.Text) &&
                    !string.IsNullOrEmpty(txtCSR_SubjectAlternateName_IPA2.Text) &&
                    !string.IsNullOrEmpty(txtCSR_SubjectAlternateName_IPA3.Text) &&
                    !string.IsNullOrEmpty(txtCSR_SubjectAlternateName_IPA4.Text))
                {
                    if (!string.IsNullOrEmpty(CSRInput_tag83))
                        CSRInput_tag83 += $",";
                    CSRInput_tag83 += $"IPA={txtCSR_SubjectAlternateName_IPA1.Text}." +
                                               $"{txtCSR_SubjectAlternateName_IPA2.Text}." +
                                               $"{txtCSR_SubjectAlternateName_IPA3.Text}." +
                                               $"{txtCSR_SubjectAlternateName_IPA4.Text}";
                }
                else
                {
                    msgBox("Subject Alternate Names - IP Address is INVALID.\n" +
                        "Select checkbox Use default info to populate data.",
                        MSG_BOX_TYPE.INFO);
                    return;
                }
                // Load the Trust config file onto the device
                setItemText(lblOnboardingCertStatus, "Loading Trust Config File....", LabelColor.BLUE);
                // The trust file is loaded first, and a failed load stops the flow before any CSR
                // command is sent.
                if (!await sendFileToDevice_Raw(TrustConfigFile, "05000000", true))
                {
                    setItemText(lblOnboardingCertStatus, "Loading Trust Config File....FAILED", LabelColor.RED);
                    return;
                }
                // Generate CSR
                setItemText(lblOnboardingCertStatus, "Generating CSR....", LabelColor.BLUE);
                logMsg($"GenerateCSR:\n" +
                       $"tag82=[{CSRInput_tag82}]\n" +
                       $"tag83=[{CSRInput_tag83}]");
                // These delays are fixed waits between steps; nothing is polled.
                await Task.Delay(500);
                result = wrapper.GenerateCSR(CSRInput_tag82, CSRInput_tag83);
                logMsg($"GenerateCSR:\n" +
                       $"Sending Data=[{wrapper.mGenerateCSRData}]\n" +
                       $"result=[{result}]");
                if (result == 0)
                {
                    setItemText(lblOnboardingCertStatus, "Generate CSR....OK", LabelColor.BLUE);
                    await Task.Delay(500);
                    // Retrieve the CSR
                    setItemText(lblOnboardingCertStatus, "Retrieving CSR data from device....", LabelColor.BLUE);
                    string CSR;
                    // CSR comes back as the string that SignCSR passes through
                    // utils.HexToASCIIString before writing it to serverCSR.pem.
                    result = wrapper.RetrieveCSR(out CSR);
                    logMsg($"RetrieveCSR: result=[{result}]");
                    if (result == 0)
                    {
                        setItemText(lblOnboardingCertStatus, "Retrieve CSR data from device....OK", LabelColor.BLUE);
                        await Task.Delay(500);

                        // Generate Signed CSR
                        setItemText(lblOnboardingCertStatus, "Signing CSR data....", LabelColor.BLUE);
                        await Task.Delay(500);

                        // Call SignCSR
                        string signedSCRFile = SignCSR(CSR);
                        logMsg($"SignCSR:\n" +
                               $"signedSCRFile=[{signedSCRFile}]");
                        if (!string.IsNullOrEmpty(signedSCRFile))
                        {
                            setItemText(lblOnboardingCertStatus, "Signed CSR data....OK", LabelColor.BLUE);
                            await Task.Delay(1000);

                            // send the signed CSR file to the device
                            setItemText(lblOnboardingCertStatus, "Sending Cert to device....Please wait", LabelColor.BLUE);
                            await Task.Delay(3000);
                            string SignedData = "";
                            // SendCert gets the path of the file SignCSR wrote. The path is
                            // relative, so it resolves against the process's current directory, as
                            // it does in SignCSR.
                            result = wrapper.SendCert(CertificateType.CustomerServerCertificate, "wlan\\TLSCA\\files\\server.pem", out SignedData);
                            logMsg($"SendCert:\n" +
                                   $"filepath=[wlan\\TLSCA\\files\\server.pem]");
                            logMsg($"SendCert:\n" +
                                   $"data=[{SignedData}]");
                            logMsg($"SendCert:\n" +
                                   $"result=[{result}]");
                            if (result == 0)
                            {
                                setItemText(lblOnboardingCertStatus, "Send Cert....OK", LabelColor.BLUE);
                                setItemText(lblOnboardingCertStatus, "Onboarding Cert....SUCCEEDED", LabelColor.GREEN);
                            }
                            else
                            {
                                setItemText(lblOnboardingCertStatus, "Send Cert....FAILED", LabelColor.RED);
                                logMsg($"SendCert: FAILED");
                                msgBox($"Send Cert FAILED", MSG_BOX_TYPE.ERROR);
                            }
                        } 
                        else
                        {
                            logMsg($"SignCSR: FAILED");
                            msgBox($"Sign CSR FAILED", MSG_BOX_TYPE.ERROR);
                            setItemText(lblOnboardingCertStatus, "Sign CSR....FAILED", LabelColor.RED);
                        }
                    }
                    else
                    {                        
                        logMsg($"RetrieveCSR: FAILED");
                        msgBox($"Retrieve CSR FAILED", MSG_BOX_TYPE.ERROR);
                        setItemText(lblOnboardingCertStatus, "Retrieve CSR....FAILED", LabelColor.RED);
                    }
                }
                else
                {
                    logMsg($"GenerateCSR: FAILED");
                    msgBox($"Generate CSR FAILED", MSG_BOX_TYPE.ERROR);
                    setItemText(lblOnboardingCertStatus, "Generating CSR....FAILED", LabelColor.RED);
                }
            }
            catch (Exception exp)
            {
                // Any exception in the steps above, including a missing server.pem, ends here with
                // a plain FAILED status.
                logMsg("btnLoadDeviceCSR_Click::Ex:: " + exp.Message);
                setItemText(lblOnboardingCertStatus, "FAILED", LabelColor.RED);
            }
            finally
            {
                Logger.Default.LogReceived -= Default_LogReceived1;
            }
        }

        /// <summary>
        /// Attached to Logger.Default.LogReceived while the onboarding handlers run and detached in
        /// their finally blocks. It takes no action on the entries.
        /// </summary>
        private void Default_LogReceived1(LoggerFlags Flags, string Info)
        {
        }

        /// <summary>
        /// Writes the device's CSR to serverCSR.pem, runs the signing script, and returns the text
        /// of the server.pem the script produced.
        /// </summary>
        private string SignCSR(string CSR)
        {
            string signedSCRFile = "";

            string TempSCRFile = utils.HexToASCIIString(CSR);

            // Deleting the old server.pem first means the read below cannot return a certificate
            // from an earlier run. File.Delete does not throw when the file is absent.
            File.Delete("wlan\\TLSCA\\files\\server.pem");
            // These relative paths resolve against the process's current directory.
            File.WriteAllText("wlan\\TLSCA\\files\\serverCSR.pem", TempSCRFile);
            // SignCSR_CLI returns once the script has ended, so server.pem is complete here.
            SignCSR_CLI();
            signedSCRFile = File.ReadAllText("wlan\\TLSCA\\files\\server.pem");

            return signedSCRFile;
        }


        /// <summary>
        /// Starts the signing script from the assembly's wlan\batch folder and waits for it to exit.
        /// Called from a click handler, this blocks the UI thread for that time.
        /// </summary>
        private void SignCSR_CLI()
        {
            using Process proc = new System.Diagnostics.Process();
            // The script path and working directory both come from the executable's folder, not
            // the current directory, so relative paths inside the script resolve under wlan\batch.
            string directory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            proc.StartInfo.FileName = directory + "\\wlan\\batch\\signServerCSR.bat";
            proc.StartInfo.WorkingDirectory = directory + "\\wlan\\batch";

            proc.StartInfo.UseShellExecute = false;
            proc.StartInfo.RedirectStandardOutput = true;
            proc.Start();
            proc.WaitForExit();
        }

        /// <summary>
        /// Prepares a value for a cmd set line. CR, LF and double quotes are dropped, % is doubled
        /// so it is not read as a variable, and each of ^ &amp; | &lt; &gt; ( ) gets a caret in
        /// front. For example A&amp;B "x" 5% becomes A^&amp;B x 5%%. Null or empty input comes back
        /// unchanged.
        /// </summary>
        private static string escapeCmdValue(string value)
        {
            if (string.IsNullOrEmpty(value))
                return value;

            StringBuilder sb = new StringBuilder();
            foreach (char ch in value)
            {
                if (ch == '\r' || ch == '\n' || ch == '"')
                    continue;
                if (ch == '%')
                {
                    sb.Append("%%");
                    continue;
                }
                // The caret is itself in the list, so ^ becomes ^^.
                if ("^&|<>()".IndexOf(ch) >= 0)
                    sb.Append('^');
                sb.Append(ch);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Overwrites cfg\names-test.cmd under the assembly's wlan\batch folder. Each value is
        /// escaped first, because it is pasted straight into a set command. The mTLS password
        /// goes with the names, for the client certificate's PKCS12 file.
        /// </summary>
        private void createCmdFile_Issuer(string CN, string Org, string State, string Country)
        {
            CN = escapeCmdValue(CN);
            Org = escapeCmdValue(Org);
            State = escapeCmdValue(State);
            Country = escapeCmdValue(Country);
            // With the defaults, the first line reads set ROOTCA_SUBJ=/C=US/ST=CA/O=Test
            // Org/CN=Test CN. The root and intermediate CA get the same subject, and the trust
            // subject leaves out country and state.
            string text = "set ROOTCA_SUBJ=/C=" + Country + "/ST=" + State + "/O=" + Org + "/CN=" + CN + "\n";
            text += "set SUBCA_SUBJ=/C=" + Country + "/ST=" + State + "/O=" + Org + "/CN=" + CN + "\n";
            text += "set TRUST_SUBJ=/O=" + Org + "/CN=" + CN + "\n";
            // The password line has no trailing newline. CertPassword_mTLS is set by the mTLS
            // password box handler.
            text += "set CLIENT_PASSWORD=" + escapeCmdValue(CertPassword_mTLS);
            string directory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            // WriteAllText replaces any earlier file, so each run leaves only these four lines.
            File.WriteAllText(directory + @"\\wlan" + @"\\batch" + @"\\cfg" + @"\\names-test.cmd", text);

        }
        /// <summary>
        /// A true result only means the script ran to its end, not that it succeeded. An
        /// empty path returns false without starting anything.
        /// </summary>
        private bool executeBatch(string sFilepath = "")
        {
            bool bRtn = false;
            if (string.IsNullOrEmpty(sFilepath))
                return bRtn;

            try
            {
                // The script runs in its own folder, so relative paths inside it resolve there.
                string          sDirectoryname = Path.GetDirectoryName(sFilepath);
                using Process   proc = new System.Diagnostics.Process();
                proc.StartInfo = new ProcessStartInfo()
                {
                    FileName = sFilepath,
                    WorkingDirectory = sDirectoryname,
                    UseShellExecute = false,
                    RedirectStandardOutput = true
                };
                proc.Start();
                // The script has run before the next batch or step starts.
                proc.WaitForExit();
                bRtn = true;
            }
            catch (Exception exp)
            {
                logMsg("executeBatch::Ex:: " + exp.Message);
            }

            return bRtn;
        }

        /// <summary>
        /// The CA script runs first, once, when NonTLS or TLS is chosen, and the client script
        /// follows when mTLS is chosen. executeBatch waits on each one, so the client script starts
        /// only after the CA script has exited.
        /// </summary>
        private void generateCertFiles(bool nonTLS, bool TLS, bool mTLS)
        {
            string BaseDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            if (nonTLS || TLS)
            {
                executeBatch(BaseDirectory + "\\wlan\\batch\\createCA.bat");
            }

            if (mTLS)
            {                
                executeBatch(BaseDirectory + "\\wlan\\batch\\createClient.bat");
            }
        }

        private void OneClickOnboard()
        { 
        }


        #endregion

        #region Security General

        private void btnBrowseCertFilepath_Root_Click(object sender, RoutedEventArgs e)
        {
            string filepath = utils.browseFile(BROWSE_FILE_FILTER.CERT);
            // A cancelled dialog returns an empty path and leaves the earlier path in the box.
            if (string.IsNullOrEmpty(filepath))
            {
                return;
            }
            txtCertFilepath_Root.Text = filepath;
        }

        private void btnBrowseCertFilepath_Sub_Click(object sender, RoutedEventArgs e)
        {
            string filepath = utils.browseFile(BROWSE_FILE_FILTER.CERT);
            if (string.IsNullOrEmpty(filepath))
            {
                return;
            }
            txtCertFilepath_Sub.Text = filepath;
        }

        private void btnBrowseCertFilepath_Client_Click(object sender, RoutedEventArgs e)
        {
            string filepath = utils.browseFile(BROWSE_FILE_FILTER.CERT);
            if (string.IsNullOrEmpty(filepath))
            {
                return;
            }
            txtCertFilepath_Client.Text = filepath;

        }
        #endregion

        /// <summary>
        /// Fills the CSR fields from the connected device's serial number when checked, or clears
        /// them when unchecked. With no connected device it returns first, so neither filling nor
        /// clearing happens. Serial B123 gives CN and DNS df-B123 and IP 192.168.0.1.
        /// </summary>
        private void chkUseDefaultSN_Checked(object sender, RoutedEventArgs e)
        {
            CheckBox chkBox = (CheckBox)sender;
            string sn = "";
            if (mDevice == null || mDevice.getConnectionState() != ConnectionState.Connected)
                return;

            // The serial is read from the device even when the box is being unchecked.
            sn = mDevice.getDeviceConfiguration().getDeviceInfo(InfoType.INFO_SERIAL_NUMBER);
            if (chkBox.IsChecked == true)
            {
                txtCSR_SerialNumber.Text = sn;
                txtCSR_CommonName1.Text = $"df-{sn}";
                txtCSR_SubjectAlternateName_DNS1.Text = $"df-{sn}";
                // Add in default IP address 192.168.0.1
                txtCSR_SubjectAlternateName_IPA1.Text = "192";
                txtCSR_SubjectAlternateName_IPA2.Text = "168";
                txtCSR_SubjectAlternateName_IPA3.Text = "0";
                txtCSR_SubjectAlternateName_IPA4.Text = "1";
            }
            else
            {
                txtCSR_SerialNumber.Text = "";
                txtCSR_CommonName1.Text = "";
                txtCSR_SubjectAlternateName_DNS1.Text = "";
                txtCSR_SubjectAlternateName_IPA1.Text = "";
                txtCSR_SubjectAlternateName_IPA2.Text = "";
                txtCSR_SubjectAlternateName_IPA3.Text = "";
                txtCSR_SubjectAlternateName_IPA4.Text = "";
            }
        }

        /// <summary>
        /// Keeps CertPassword_Client in step with the masked box. The certificate import reads this
        /// field, not the box.
        /// </summary>
        private void passwordBox_ClientCertPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            CertPassword_Client = passwordBox_ClientCertPassword.Password;
        }

        private void btnClientCert_ShowPassword_Click(object sender, RoutedEventArgs e)
        {
            // Toggle Client Cert Private Info Password text
            if (txtCertClient_Password.Visibility == Visibility.Hidden)
            {
                txtCertClient_Password.Visibility = Visibility.Visible;
                // The plain text box is refilled from the stored field on each reveal, so edits
                // made in the masked box show up.
                txtCertClient_Password.Text = CertPassword_Client;
                imgClientCert_ShowPassword.Source = Global.bm_CertPwd_Clear;
                passwordBox_ClientCertPassword.Visibility = Visibility.Hidden;
            }
            else
            {
                txtCertClient_Password.Visibility = Visibility.Hidden;
                imgClientCert_ShowPassword.Source = Global.bm_CertPwd_Masked;
                passwordBox_ClientCertPassword.Visibility = Visibility.Visible;
                // Assigning Password raises PasswordChanged, so text edited while the password was
                // shown reaches CertPassword_Client only when it is masked again.
                passwordBox_ClientCertPassword.Password = txtCertClient_Password.Text;
            }

        }

        /// <summary>
        /// Dispatcher.Invoke runs the update on the UI thread and waits for it, so callers need not
        /// be on that thread. item must be a Label, or the cast throws. BLUE, and any color without
        /// its own case, gives blue text.
        /// </summary>
        private void setItemText(object item, string sText, LabelColor textColor)
        {
            this.Dispatcher.Invoke(() => {
                var label = (Label)item;

                switch (textColor)
                {
                    case LabelColor.RED:
                        label.Foreground = System.Windows.Media.Brushes.Red;
                        break;
                    case LabelColor.GREEN:
                        label.Foreground = System.Windows.Media.Brushes.Green;
                        break;
                    case LabelColor.BLUE:
                    default:
                        label.Foreground = System.Windows.Media.Brushes.Blue;
                        break;
                }
                label.Content = sText;
            });

          
        }
        /// <summary>
        /// Stores the chosen trust file, clears earlier certificate views and sets the protocol
        /// label. NonTLS disables the CSR panel, because btnLoadDeviceCSR_Click only loads the file
        /// for NonTLS and never reads those fields.
        /// </summary>
        private void btnBrowseTrustConfigFilepath_Click(object sender, RoutedEventArgs e)
        {
            string filepath = utils.browseFile(BROWSE_FILE_FILTER.BINARY);
            if (string.IsNullOrEmpty(filepath))
            {
                return;
            }
            txtTrustConfigFilepath.Text = filepath;
            // clean up the old cert filepaths
            cleanUpCertToolViews(false);

            string TrustProtocol = GetTrustProtocol(filepath);

            logMsg("Browse Trust Config File: [" + filepath + "]");
            if (TrustProtocals.ContainsKey(TrustProtocol))
            {
                lblTrustConfigFileType.Content = TrustProtocals[TrustProtocol];
                logMsg("Trust Config Filetype: " + TrustProtocol + ": [" + TrustProtocals[TrustProtocol] + "]");
                if (TrustProtocals[TrustProtocol] == "NonTLS")
                    CSRInfoPanel.IsEnabled = false;
                else
                    CSRInfoPanel.IsEnabled = true;
            }
            else
            {
                // The path stays in the text box and the CSR panel keeps its earlier state. The
                // onboarding handler rejects this file when it checks the protocol again.
                lblTrustConfigFileType.Content = "Unkown";
                logMsg("Trust Config Filetype: " + TrustProtocol + ": [Unknown]");
                msgBox("The current selected file " + filepath + " is unsupported.\n" +
                       "Please choose another file.",
                        MSG_BOX_TYPE.INFO);
            }
        }

        /// <summary>
        /// Skips an 8-byte header, parses the rest as TLV and returns the value of tag 83, which is
        /// then looked up in TrustProtocals. A file that cannot be read this way, such as one
        /// shorter than 8 bytes, or that has no tag 83 gives "", which names no protocol.
        /// </summary>
        private string GetTrustProtocol(string TrusCertFileName)
        {
            try
            {
                byte[] TrustCertData = File.ReadAllBytes(TrusCertFileName);

                byte[] TrustCertData_value = new byte[TrustCertData.Length - 8];
                Array.Copy(TrustCertData, 8, TrustCertData_value, 0, TrustCertData_value.Length);

                string TrustProtocol = TLV.getTagValue(TLV.parseTLVData(TrustCertData_value), "83");
                return TrustProtocol ?? "";
            }
            catch (Exception exp)
            {
                logMsg("GetTrustProtocol::Ex:: " + exp.Message);
                return "";
            }
        }

        /// <summary>
        /// Issuer state used by btnCreateCerts_Click; null or empty falls back to "CA".
        /// </summary>
        public string mIssuerInfo_State { get; set; }

        /// <summary>
        /// Issuer country as a pair. The default pair, whose Key is null, falls back to "US";
        /// otherwise Value is what goes after /C=.
        /// </summary>
        public KeyValuePair<string, string> mIssuerInfo_Country { get; set; }
        /// <summary>
        /// Writes the issuer names file before any script is started, then runs the scripts for the
        /// checked certificate types.
        /// </summary>
        private void btnCreateCerts_Click(object sender, RoutedEventArgs e)
        {
            try
            {
               logMsg("mIssuerInfo_State: " + mIssuerInfo_State);
                string ST = mIssuerInfo_State;
                if (string.IsNullOrEmpty(ST)) {
                    ST = "CA";
                }
                // Empty CN and organization boxes become "Test CN" and "Test Org". A CN of "Shop &
                // Co" is written as Shop ^& Co by escapeCmdValue.
                createCmdFile_Issuer(txtCertIssuer_CN.Text == "" ? "Test CN" : txtCertIssuer_CN.Text,
                    txtCertIssuer_O.Text == "" ? "Test Org" : txtCertIssuer_O.Text,
                    ST,
                    mIssuerInfo_Country.Key == null ? "US" : mIssuerInfo_Country.Value);

                // IsChecked.Value throws InvalidOperationException if a box is indeterminate. The
                // catch logs it and no script runs, though the cmd file has already been written.
                bool bNonTLS = chkCertType_NonTLS.IsChecked.Value;
                bool bTLS = chkCertType_TLS.IsChecked.Value;
                bool bmTLS = chkCertType_mTLS.IsChecked.Value;
                generateCertFiles(bNonTLS, bTLS, bmTLS);
            }
            catch (Exception exp)
            {
                logMsg("btnCreateCerts_Click::Ex:: " + exp.Message);
            }
        }

        /// <summary>
        /// The plain password text box is enabled only while mTLS is checked; that password goes
        /// into names-test.cmd for the client certificate.
        /// </summary>
        private void chkCertType_mTLS_Click(object sender, RoutedEventArgs e)
        {
            CheckBox chkBox = (CheckBox)sender;
            if (chkBox.IsChecked == true)
            {
                txtCertPrivateInfo_Password.IsEnabled = true;
            }
            else
            {
                txtCertPrivateInfo_Password.IsEnabled = false;
            }
        }


        /// <summary>
        /// Keeps CertPassword_mTLS in step with the masked box; createCmdFile_Issuer reads the
        /// field.
        /// </summary>
        private void passwordBox_mTLS_PasswordChanged(object sender, RoutedEventArgs e)
        {
            CertPassword_mTLS = passwordBox_mTLS.Password;
        }

        private void btnShowPassword_mTLS_Click(object sender, RoutedEventArgs e)
        {
            // Toggle Client Cert Private Info Password text
            if (txtCertPrivateInfo_Password.Visibility == Visibility.Hidden)
            {
                txtCertPrivateInfo_Password.Visibility      = Visibility.Visible;
                // The text box is refilled from the stored field on each reveal, so it shows the
                // latest masked entry.
                txtCertPrivateInfo_Password.Text            = CertPassword_mTLS;
                imgShowPassword_mTLS.Source                 = Global.bm_CertPwd_Clear;
                passwordBox_mTLS.Visibility                 = Visibility.Hidden;
            }
            else
            {
                txtCertPrivateInfo_Password.Visibility      = Visibility.Hidden;
                imgShowPassword_mTLS.Source                 = Global.bm_CertPwd_Masked;
                passwordBox_mTLS.Visibility                 = Visibility.Visible;
                // Assigning Password raises PasswordChanged, so text edited while the password was
                // shown reaches CertPassword_mTLS when it is masked again.
                passwordBox_mTLS.Password                   = txtCertPrivateInfo_Password.Text;
            }

        }
    }
}
