/*
 * Declares the shared enums used by the utility's main window for logging, message boxes, label
 * colours, file kinds, PIN results, browse filters, export formats and certificate identifiers,
 * plus a fallback interface the window implements. It also holds a part of MainWindow with an NFC
 * tag item that builds NDEF Text and URI records, the NFC and file-transfer state enums, UI
 * dispatcher delegates, and static device-info dictionaries. Its one handler starts a firmware
 * update: it picks a firmware type, a device and a file, then disables the UI and hands the bytes
 * to the device configuration with the window as callback.
 */
using MTUSDKDemo;
using MTUSDKNET;
using Excel2TLVAPI;
using Excel2TLVAPI.Interface;
using Excel2TLVAPI.Common;
using DynaFlexUtility.Properties;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Schema;
using System.Text;
using System.Windows.Media.Effects;


namespace DynaFlexUtility
{
    public enum LogType
    {
        INFO,
        DEBUG,
        WARNING,
        ERROR
    }

    public enum MSG_BOX_TYPE
    {
        INFO,
        WARNING,
        ERROR,
        OKCANCEL,
        YESNO
    }

    public enum LabelColor
    {
        RED,
        BLUE,
        GREEN
    }

    public enum FILE_ID
    {
        TERMINAL,
        PROCESSING,
        MAINENTRY_POINT,
        CAPKEYS,
        Visa_DRL,
        Amex_DRL,
        UNKNOWN
    }

    public enum PIN_APPROVAL
    {
        Success = 0,
        Fail = 1,
        Manual = 2,
        None = 3,
    }

    public enum BROWSE_FILE_FILTER
    {
        ALL_FILES,
        EXCEL,
        BITMAP,
        BINARY,
        XML,
        JSON,
        PKCS12,
        CERT
    }

    public enum EXPORT_FILE_TYPE
    {
        BINARY,
        XML,
        JSON,
        UNKNOWN
    }

    internal enum CertificateType : uint
    {
        CertificateSigningRequest = 0x04000000u,
        TrustConfigurationFile = 0x05000000u,
        CustomerRootCA = 0x03000300u,
        CustomerIntermediateCA = 0x03000400u,
        CustomerServerCertificate = 0x03000500u,
    }

    public interface IFallbackAdapter
    {
        void OnUseChipReader();
        void OnUseMSR();
        void OnTryAgain();
        void OnSignatureCaptureRequested();
    }

    public partial class MainWindow : Window, IEventSubscriber, IConfigurationCallback, IFallbackAdapter
    {
        #region NFC
        public class NFCTagItem
        {
            public NFCTagItem(string type, string value)
            {
                this.Type = type;
                if (type == "URI" && value.StartsWith("https://"))
                {
                    this.Value = value.Substring("https://".Length);
                }
                else
                {
                    this.Value = value;
                }
            }

            public NFCTagItem(int sector, string value)
            {
                // The sector number becomes the Type as a decimal string, e.g. 5 gives "5";
                // IsSector is set only by this constructor.
                this.Type = String.Format("{0}", sector);
                this.Value = value;
                this.IsSector = true;
            }

            public bool IsSector { get; set; }

            public string Type { get; set; }

            public string Value { get; set; }

            public string URI()
            {
                // Undoes the constructor's stripping; any other type yields an empty string rather
                // than null.
                if (this.Type == "URI")
                {
                    return "https://" + this.Value;
                }
                else
                {
                    return "";
                }
            }

            #region For NFC enabled DynaFlex)
            /// <summary>
            /// Returns null for any Type other than "Text" or "URI", which includes every sector
            /// item.
            /// </summary>
            public MTNdefRecord getNdefRecord()
            {
                string content = this.Value;
                MTNdefRecord ndefRecord = null;
                byte[] binContent = System.Text.Encoding.UTF8.GetBytes(content);

                if (this.Type == "Text")
                {
                    byte[] payload = new byte[binContent.Length + 3];
                    // The NDEF Text status byte: the low bits give the language code length (2,
                    // for "en") and the clear high bit marks UTF-8. For "Hi" the payload is five
                    // bytes: 02, 'e', 'n', 'H', 'i'.
                    payload[0] = 2;
                    payload[1] = (byte)'e';
                    payload[2] = (byte)'n';
                    System.Array.Copy(binContent, 0, payload, 3, binContent.Length);
                    ndefRecord = new MTNdefRecord(MTNdefRecord.Tnf_WellKnown, new byte[] { (byte)'T' }, null, payload);
                }
                else if (this.Type == "URI")
                {
                    byte[] payload = new byte[binContent.Length + 1];
                    payload[0] = 4;
                    System.Array.Copy(binContent, 0, payload, 1, binContent.Length);
                    ndefRecord = new MTNdefRecord(MTNdefRecord.Tnf_WellKnown, new byte[] { (byte)'U' }, null, payload);
                }

                return ndefRecord;
            }
            #endregion
        }

        private enum NFCState
        {
            NONE = 0,
            ENABLED,
            TAG_DETECTED,
            GET_VERSION,
            FAST_READ,
            READY,
            WRITE,
            CLASSIC_1K_DETECTED,
            CLASSIC_4K_DETECTED,
            CLASSIC_1K_READ,
            CLASSIC_4K_READ,
            CLASSIC_1K_READY,
            CLASSIC_4K_READY,
            CLASSIC_1K_WRITE,
            CLASSIC_4K_WRITE,
            DESFIRE_DETECTED,
            DESFIRE_GET_VERSION_P1,
            DESFIRE_GET_VERSION_P2,
            DESFIRE_GET_VERSION_P3,
            DESFIRE_SELECT,
            DESFIRE_AUTHENTICATE_P1,
            DESFIRE_AUTHENTICATE_P2,
            DESFIRE_GET_VALUE,
            DESFIRE_READ_DATA,
            DESFIRE_WRITE_DATA,
            DESFIRE_CREDIT,
            DESFIRE_DEBIT,
            DESFIRE_COMMIT_READERID,
            DESFIRE_COMMIT_TRANSACTION
        }
        #endregion

        /// <summary>
        /// Explicit numeric values fix each mode's integer form.
        /// </summary>
        protected enum FileTransferMode
        {
            NONE = 0,
            SEND_IMAGE = 1,
            SEND_FILE = 2,
            SEND_SECURE_FILE = 3,
            GET_FILE = 4,
            UPDATE_FIRMWARE = 5
        }

        private delegate void UIBoolDispatcher(Boolean enable);
        private delegate void UIDispatcher();
        private delegate void UISelectionsDisptacher(String title, int selectionType, List<string> selectionList, long timeout);
        private delegate void UIListStringDispatcher(List<string> listStr);
        private delegate void UIStringDispatcher(String text);
        private delegate void UIByteArrayDispatcher(byte[] data);
        private delegate void UIByteDispatcher(byte data);
        private delegate void UIShowBaseOnHWCfgDisptacher(bool isConnected, DynaFlexHWConfig hwConfig);

        /// <summary>
        /// Static, so these dictionaries are shared by every MainWindow instance.
        /// </summary>
        private static Dictionary<string, string> mDeviceInfoDict = new Dictionary<string, string>();
        private static Dictionary<string, string> mDeviceInfoDict_EMV = new Dictionary<string, string>();
        private static Dictionary<string, string> mDeviceInfoDict_Key2 = new Dictionary<string, string>();

        private async void btnUpdateFW_Click(object sender, RoutedEventArgs e)
        {
            // A negative firmware type ends the handler before any device is touched.
            int iFWType = getFirmwareType();
            if (iFWType < 0) return;

            try
            {
                // If there is no device or configuration, or the dialog is cancelled, the handler
                // ends with the controls and mode unchanged.
                IDevice selectedDevice = getDevice("");
                if (selectedDevice != null)
                {
                    IDeviceConfiguration cfg = selectedDevice.getDeviceConfiguration();

                    if (cfg != null)
                    {
                        Microsoft.Win32.OpenFileDialog openFileDialog = new Microsoft.Win32.OpenFileDialog();

                        if (openFileDialog.ShowDialog() == true)
                        {
                            byte[] binArray = File.ReadAllBytes(openFileDialog.FileName);
                            if (binArray != null)
                            {
                                // The controls are disabled and the transfer mode is set before
                                // updateFirmware runs, so code reading the mode during the
                                // transfer sees a firmware update; in this handler only the catch
                                // path restores them.
                                enableAllElements(false);

                                mFileTransferMode = FileTransferMode.UPDATE_FIRMWARE;
                                // The firmware type is cast to ushort; since negatives were
                                // rejected above, values up to 65535 pass unchanged.
                                cfg.updateFirmware((ushort)iFWType, binArray, this);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from the dialog, the file read or the update call resets the mode
                // to NONE and re-enables the controls, undoing the earlier steps.
                logMsg("Update Firmware failed: " + ex.Message);
                mFileTransferMode = FileTransferMode.NONE;
                enableAllElements(true);
            }
        }
    }
}
