/*
 * Builds the window's visible tree in code at start-up. Controls that exist as fields get names,
 * captions, tooltips and setting Uids by reflection; then lists are filled, handlers and two-way
 * bindings are attached, and each container in a fixed table receives a wrap panel of its named
 * children. The constructor runs these steps in a set order, because later steps read what earlier
 * ones produce, such as the info tables the lists show and the added buttons the layout looks up.
 * Controls are found by name through control, which checks the buttons made in code before the
 * window's fields. The finished tree (a connection bar, a tab control and a log) becomes the
 * window's Content, and the window is its own DataContext, so the bindings resolve against its
 * properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using MTUSDKNET;

namespace DynaFlexUtility
{
    /// <summary>
    /// The window's start and its view: the control fields that InitializeLayout creates are
    /// named, captioned, filled, bound and placed, each in a wrapping panel inside its container.
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>
        /// The order of these calls matters. The info tables must be filled before fillLists copies
        /// their keys into the lists. wireHandlers must add its buttons before buildView asks
        /// control for them. DataContext is set after bindProperties, so the bindings made there
        /// find this window's properties as their source. scanDevices comes last because it starts
        /// a worker that fills the device list on the UI thread.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            InitializeLayout();
            nameAndCaptionControls();
            fillDeviceInfoTables();
            fillLists();
            wireHandlers();
            bindProperties();
            Content = buildView();
            initSettingItems();
            initRequestPIN();
            initShowBarCodeData();
            initDeviceWatchers();
            // The relative binding paths, such as Amount or Reader_MSR, find their source only
            // once this is set; until then the bindings have no source object.
            DataContext = this;
            scanDevices();
        }

        /// <summary>Each container with the controls it holds, in InitializeLayout's order.</summary>
        private static readonly (string container, string[] children)[] mContainers =
        {
            ("stackpanelCertInfo", new[] { "textboxCertFilepath", "btnBrowseCertFile", "textboxCertPassword", "passwordBoxCert", "btnShowPassword", "imgShowPassword", "chkIsTLS" }),
            ("BarcodeReaderTab", new[] { "chkBCREventDriven", "txtScanBarCodeTimeout", "chkNavigateToUrl", "btnScanBarCode", "btnScanBarCodeEncrypted", "btnStopScanBarCode",
                "lblBarCodeData", "txtBarCodeData", "txtBarCodeText", "txtBarCodeKSN", "txtBarCodeEncryptionType", "txtShowQRCode_Data", "txtShowQRCode_Prompt",
                "txtShowQRCode_MinVer", "cbShowBarCode_MaskPattern", "cpShowQRCode_bg", "txtShowQRCode_MaxVer", "cbShowQRCode_ErrorCorrection", "cpShowQRCode_fg",
                "txtShowQRCode_Timeout", "btnShowQRCode" }),
            ("RequestPIN_AccountData", new[] { "radioRequestPINMode_Card", "radioRequestPINMode_Host" }),
            ("RequestPIN_ReaderMode", new[] { "chkRequestPIN_MSR", "btnHelp_RequestPIN_MSR", "chkRequestPIN_Contact", "btnHelp_RequestPIN_Contact",
                "chkRequestPIN_Contactless", "btnHelp_RequestPIN_Contactless" }),
            ("tabitemRequestPIN", new[] { "btnClear_PINOutput", "txtPIN_Data", "txtPIN_Block", "txtPIN_BlockFormat", "txtPIN_EncryptionType", "txtPIN_KSN",
                "txtPAN_Data", "txtPAN_EncryptedData", "txtPAN_KSN", "txtPAN_EncryptionType", "RequestPIN_AccountData", "RequestPIN_ReaderMode", "txtPANData",
                "txtRequestPINTimeout", "radioRequestPIN_Approval_Success", "radioRequestPIN_Approval_Fail", "radioRequestPIN_Approval_Manual", "cbPINEntryOptions",
                "cbPINBlockFormat", "txtRequestPIN_MinLen", "txtRequestPIN_MaxLen", "btnRequestPinWithCardData", "btnRequestPAN" }),
            ("NFCTag_1K", new[] { "cboTagRecordType", "txtNFC_RecordPrefix", "txtNFC_RecordValue", "chkNFCWriteOnly", "btnAppendNFCTag", "btnWirteNFCTag", "btnUpdateAllNFCTags" }),
            ("NFCTag_4K", new[] { "lblSectorNum", "txtNFC_SectorData", "btnUpdateNFCTag4k" }),
            ("tabitemReadNFC", new[] { "txtNFC_UID", "txtNFC_Version", "txtNFC_CardType", "listviewNFC_Results", "btnCleanupNFCResult", "chkNFCBeepEndReading",
                "chkNFCEventDriven", "btnReadNFC", "lblNFCStatus", "NFCTag_1K", "NFCTag_4K" }),
            ("btnHelp_AppleVAS", new[] { "chkAppleVAS", "btnHelp_chkAppleVAS" }),
            ("btnHelp_GoogleWallet", new[] { "chkGoogleWallet", "chkGoogleWallet_img" }),
            ("panel_TransactionOptions_ReaderMode", new[] { "MSRButton", "btnHelp_MSRButton", "ContactButton", "btnHelp_ContactButton", "ContactlessButton",
                "btnHelp_ContactlessButton", "btnHelp_AppleVAS", "btnHelp_GoogleWallet", "chkEmvBCR", "btnHelp_chkEmvBCR", "chkNFC", "btnHelp_chkEmvNFC",
                "chkManualCardEntry", "btnHelp_chkManualCardEntry", "QuickChipCheckBox", "EMVOnlyCheckBox" }),
            ("panel_TransactionOptions_EventMode", new[] { "chkFallback", "chkEventDriven" }),
            ("stackpanelOverrideFinalMessage", new[] { "btnHelp_OverrideFinalMessage", "cbMessageId2" }),
            ("gridManualCardEntryOptions", new[] { "btnHelp_UISequence", "cbUISequence", "btnHelp_BeeperFeedback", "cbBeeperFeedback", "btnHelp_ManualEntryFormat",
                "cbManualEntryFormat" }),
            ("panel_TransactionOptions_UI", new[] { "stackpanelOverrideFinalMessage", "chkBypassSignatureMSR", "btnHelp_BypassSignatureForMSR", "chkSignature",
                "chkSuppressThankyouMessage", "btnHelp_SuppressThankyouMessage", "gridManualCardEntryOptions" }),
            ("panel_TransactionOptions_Transaction", new[] { "txtTransactionTimeout", "cboCurrency", "txtMerchantId", "txtCurrencyExp", "txtTransactionCategoryCode",
                "txtMerchantCustomData", "txtMerchantCategoryCode", "cboVASMode" }),
            ("gridTransactionOptions", new[] { "panel_TransactionOptions_ReaderMode", "panel_TransactionOptions_EventMode", "panel_TransactionOptions_UI",
                "panel_TransactionOptions_Transaction" }),
            ("tabItemMSRData", new[] { "txtTrack1", "txtTrack2", "txtTrack3" }),
            ("gridDemo", new[] { "txtAmount", "cboTransactionType", "txtCashback", "cboTransactionProcessor", "lblTaxRate", "txtTaxRate", "btnTipMode", "chkShowTip",
                "chkShowTax", "chkShowAmount", "btnUIFeatures", "btnStopEMV", "btnStartEMV", "txtEMVMsg1", "SignatureCanvas", "btnRequestSignature",
                "btnClearSignature", "gridTransactionOptions", "btnClearResult", "tabTransactionResult" }),
            ("tabSystemSetting", new[] { "lblResetOccurredControl", "btnHelp_ResetOccurredControl", "cbResetOccurredNotificationControl", "txtResetOccurredControl",
                "btnGet_ResetOccurredControl", "btnSet_ResetOccurredControl", "lblResetOccurredNotification", "btnHelp_ResetOccurredNotificationAck",
                "cbResetOccurredNotificationAck", "btnGet_ResetOccurredNotificationAck", "btnSet_ResetOccurredNotificationAck", "btnHelp_PreResetOccurredNotification",
                "cbPreResetOccurredNotification", "txtPreResetOccurredNotification", "btnGet_PreResetOccurredNotification", "btnSet_PreResetOccurredNotification",
                "lblUserMSRTimeout", "btnHelp_UserMSRTimeout", "txtMSRUserTimeout", "btnGet_MSRUserTimeout", "btnSet_MSRUserTimeout",
                "btnHelp_UserEvenNotificationEnable", "chk00", "chk01", "chk03", "chk02", "chk04", "chk07", "chk05", "chk06", "chk08",
                "btnGet_UserEvenNotificationEnable", "btnSet_UserEvenNotificationEnable", "cbReducePower", "btnGet_ReducePower", "btnSet_ReducePower" }),
            ("tabUserInterfaceSetting", new[] { "progressSendImage", "btnHelp_ImageAction", "cbImageAction", "cbDeviceSlots", "btnRunImageAction",
                "btnHelp_DisplayMessage", "cbMessageId", "txtDisplayMessageTimeout", "btnDisplayMessage", "btnHelp_ScreenOrientation", "cbScreenOrientation",
                "btnGetScreenOrientation", "btnSetScreenOrientation", "btnHelp_BuzzerVolume", "sliderBuzzerVolume", "txtBuzzerVolumeValue", "btnGetBuzzerVolume",
                "btnSetBuzzerVolume", "cbBitmapType", "cpShowBitmap_Bkg", "txtShowImageTimeout", "txtShowBitmap_Filepath", "btnShowBitmap_BrowseFile",
                "btnShowBitmap" }),
            ("tabEMVSetting", new[] { "btnHelp_EMVTerminalID", "txtEMVTerminalId", "btnGet_EMVTerminalId", "btnSet_EMVTerminalId", "cbGetFileId", "btnGetFile",
                "btnSendFile", "cbPropertyTagList", "btnGet_EMVProperty", "txtARPCRecieveTimeout", "btnGet_ARPCRecieveTimeout", "btnSet_ARPCRecieveTimeout",
                "txtARPCRetryAttemps", "btnGet_ARPCRetryAttemps", "btnSet_ARPCRetryAttemps", "cbAAMVAAllowed", "btnGet_AAMVAAllowed", "btnSet_AAMVAAllowed",
                "cbEMVTrack", "cbEMVTrackEnable", "btnGet_TrackEnable", "btnSet_TrackEnable", "txtISOABAMaskChar", "btnGet_ISOABAMask", "btnSet_ISOABAMask",
                "cbPANNumLeadingChars", "btnGet_PANNumLeadingChars", "btnSet_PANNumLeadingChars", "cbPANNumTrailingChars", "btnGet_PANNumTrailingChars",
                "btnSet_PANNumTrailingChars", "cbPANCorrection", "btnGet_PANCorrection", "btnSet_PANCorrection", "cbPANValidation", "btnGet_PANValidation",
                "btnSet_PANValidation" }),
            ("stackpanelSigCaptureControl", new[] { "btnHelp_SignatureCaptureControl", "cbSignatureCaptureControl", "btnGet_SignatureCaptureControl",
                "btnSet_SignatureCaptureControl" }),
            ("stackpanelSigInBatch", new[] { "btnHelp_SigInBatch", "cbSignatureInBatch", "btnGet_SignatureInBatch", "btnSet_SignatureInBatch" }),
            ("stackpanelSigTimingWindow", new[] { "btnHelp_SigTimingWindow", "txtSignatureTiming", "btnGet_SignatureTimingWindow", "btnSet_SignatureTimingWindow" }),
            ("stackpanelTouchscreenEventControl", new[] { "cbStartTransactionOnTouchScreen", "btnGet_StartTransactionOnTouchScreen", "btnSet_StartTransactionOnTouchScreen" }),
            ("stackpanelTipModetaxRate", new[] { "btnTipModeTaxRateConfig" }),
            ("stackpanelDisplayTaxOrSurcharge", new[] { "cbDisplayTaxOrSurcharge", "btnGet_DisplayTaxOrSurcharge", "btnSet_DisplayTaxOrSurcharge" }),
            ("stackpanelDisableTipButtonDisplay", new[] { "cbDisabledTipButtonDisplayMode", "btnGet_DisabledTipButtonDisplayMode", "btnSet_DisabledTipButtonDisplayMode" }),
            ("stackpanelTimeout", new[] { "txtTimeout", "btnGet_Timeout", "btnSet_Timeout" }),
            ("stackpanelReaderOptions", new[] { "MSREnable", "ContactEnable", "ContactlessEnable", "BCREnable", "PINBlockEnable", "btnGet_ReaderOptions",
                "btnSet_ReaderOptions" }),
            ("tabTransactionSetting", new[] { "lblDevDrivenFallback", "btnHelp_DeviceDrivenFallback", "cbDeviceDrivenFallback", "btnGetDevDrivenFallback",
                "btnSetDevDrivenFallback", "stackpanelSigCaptureControl", "stackpanelSigInBatch", "stackpanelSigTimingWindow", "stackpanelTouchscreenEventControl",
                "stackpanelTipModetaxRate", "stackpanelDisplayTaxOrSurcharge", "stackpanelDisableTipButtonDisplay", "stackpanelTimeout", "stackpanelReaderOptions",
                "txtWifiSSID", "btnGetWifiSSID", "btnSetWifiSSID", "cbWifi_SecurityMode", "btnGetWifi_Mode", "btnSetWifi_Mode", "cbWifi_HostProtocol",
                "btnGetWifi_HostProtocol", "btnSetWifi_HostProtocol", "txtWifi_HostName", "btnGetWifi_HostName", "btnSetWifi_HostName", "txtWifi_Password",
                "btnGetWifi_Password", "btnSetWifi_Password", "txtDeviceStaticIP", "btnGetDeviceIPAddress", "btnSetDeviceIPAddress", "txtMaskAddress",
                "btnGetMaskAddress", "btnSetMaskAddress", "txtGatewayAddress", "btnGetGatewayAddress", "btnSetGatewayAddress", "txtBLE_DeviceName",
                "btnGetBLE_DeviceName", "btnSetBLE_DeviceName", "txtBLE_Passkey", "btnGetBLE_Passkey", "btnSetBLE_Passkey", "txtBLE_ConnInterval",
                "cbBLE_ConnInterval", "btnGetBLE_ConnInterval", "btnSetBLE_ConnInterval", "txtBLE_SlaveLatency", "btnGetBLE_SlaveLatency", "btnSetBLE_SlaveLatency",
                "txtBLE_SupervisionTimeout", "btnGetBLE_SupervisionTimeout", "btnSetBLE_SupervisionTimeout", "txtBLE_AdvertisingInterval",
                "cbBLE_AdvertisingInterval", "btnGetBLE_AdvertisingInterval", "btnSetBLE_AdvertisingInterval", "cbBLE_NeverAdvertise", "btnGetBLE_NeverAdvertise",
                "btnSetBLE_NeverAdvertise", "cbBLE_Sleep", "btnGetBLE_Sleep", "btnSetBLE_Sleep", "cbBLE_ConnParamUpdateRequestControl",
                "btnGetBLE_ConnParamUpdateRequestControl", "btnSetBLE_ConnParamUpdateRequestControl" }),
            ("tabDeviceUpdate", new[] { "cbFirmwareType", "btnUpdateFW", "progressbarFWUpdate", "lblFWUpdateProgress", "lblFWUpdateStatus", "txtExcelFilepath",
                "btnGenerateEMVConfigFromExcel", "btnExportAmadisToFile", "listviewAmadisData", "cbPropType", "cbOIDList", "txtOID", "txtConfigType", "txtInputData",
                "btnGetOIDByteString", "txtOIDResult", "radioGetProp", "radioSetProp", "btnSendPropToDevice", "btnClearTLV", "txtTVLInput", "btnParseTLV",
                "txtTVLOutput", "txtCommand", "btnSendCommand", "btnSendCommandExtended" }),
            ("CSRInfoPanel", new[] { "txtCSR_CommonName1", "txtCSR_CommonName2", "txtCSR_CommonName3", "txtCSR_SerialNumber", "txtCSR_SubjectAlternateName_DNS1",
                "txtCSR_SubjectAlternateName_DNS2", "txtCSR_SubjectAlternateName_DNS3", "txtCSR_SubjectAlternateName_IPA1", "txtCSR_SubjectAlternateName_IPA2",
                "txtCSR_SubjectAlternateName_IPA3", "txtCSR_SubjectAlternateName_IPA4" }),
            ("tabItem_OnboardingCert", new[] { "txtTrustConfigFilepath", "btnBrowseTrustConfigFilepath", "lblTrustConfigFileType", "chkUseDefaultSN", "CSRInfoPanel",
                "btnLoadDeviceCSR", "lblOnboardingCertStatus" }),
            ("tabItem_HostCertConfig", new[] { "txtCertFilepath_Root", "btnBrowseCertFilepath_Root", "txtCertFilepath_Sub", "btnBrowseCertFilepath_Sub",
                "txtCertFilepath_Client", "btnBrowseCertFilepath_Client", "txtCertClient_Password", "passwordBox_ClientCertPassword", "btnClientCert_ShowPassword",
                "imgClientCert_ShowPassword", "btnImportCertToHost", "label_ImportCertResult_Root", "label_ImportCertResult_Sub", "label_ImportCertResult_Client",
                "txtCertIssuer_CN", "txtCertIssuer_O", "txtCertIssuer_State", "cbCertIssuer_C", "chkCertType_NonTLS", "chkCertType_TLS", "chkCertType_mTLS",
                "txtCertPrivateInfo_Password", "passwordBox_mTLS", "btnShowPassword_mTLS", "imgShowPassword_mTLS", "btnCreateCerts" })
        };

        /// <summary>Buttons the layout adds for handlers that have no control field.</summary>
        private readonly Dictionary<string, FrameworkElement> mAddedControls = new Dictionary<string, FrameworkElement>();

        /// <summary>
        /// Finds a control by its name for the layout tables: a button made by addButton comes
        /// first, otherwise the instance field of that name on the window's runtime type is read by
        /// reflection.
        /// </summary>
        private FrameworkElement control(string name)
        {
            if (mAddedControls.TryGetValue(name, out FrameworkElement added))
                return added;
            // A name with no matching field makes GetField return null and the GetValue call
            // throw, and a field holding something other than a FrameworkElement fails the cast,
            // so every name in the layout tables must be an added button or such a field.
            return (FrameworkElement)GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(this);
        }

        /// <summary>"btnGet_ResetOccurredControl" gives "Get Reset Occurred Control".</summary>
        private static string caption(string name)
        {
            // Strips one known type prefix; the lookahead demands an uppercase letter, digit or
            // underscore after it, so "tabItem_OnboardingCert" loses "tabItem_" and "chk00" loses
            // "chk". Since "tab" followed by "I" would also pass, "tabItem_" and "tabItem" must be
            // tried before "tab" in the alternation, and "txt" cannot cut "txtblkFlashStatus"
            // short because "b" is lowercase.
            string s = Regex.Replace(name, "^(btn|chk|lbl|label_|radio|tabItem_|tabItem|tabitem|tab|txtblk|txt|cbo|cb|img|textbox|passwordBox)(?=[A-Z0-9_])", "");
            // Underscores become spaces, then a space goes between a lowercase letter or digit and
            // a capital, and before the last capital of an acronym that starts a word:
            // "lblNFCStatus" gives "NFC Status", and "chkHw_ExtEEPROM" gives "Hw Ext EEPROM".
            s = Regex.Replace(s.Replace("_", " "), "(?<=[a-z0-9])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])", " ");
            // Squeezes runs of spaces to one and trims the ends, e.g. the leading space left when
            // an underscore follows the prefix, as "btn_X" becomes " X" before trimming.
            return Regex.Replace(s, " +", " ").Trim();
        }

        /// <summary>
        /// Each control field gets its name (registered, so FindName finds it) and, when it has
        /// none, a caption; help elements get their help as tooltip, so ToolTipOpening fires; a
        /// setting's Get/Set buttons get the setting's name as Uid.
        /// </summary>
        private void nameAndCaptionControls()
        {
            // DeclaredOnly keeps the walk to fields declared on the runtime class itself, so
            // fields inherited from Window and its bases are never renamed or registered.
            foreach (FieldInfo f in GetType().GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
            {
                // Null fields, fields that are not elements and a field holding the window itself
                // are skipped, so only child controls are named.
                if (!(f.GetValue(this) is FrameworkElement element) || ReferenceEquals(element, this))
                    continue;
                // buildView later builds bitmap keys from an element's Name, e.g.
                // "btnHelp_chkAppleVAS_disable", so it depends on this assignment.
                element.Name = f.Name;
                // Registering in the window's name scope lets FindName resolve the element; a name
                // registered twice in one scope makes RegisterName throw, so addButton's names
                // must differ from every field name.
                RegisterName(f.Name, element);
                // A caption is set only where none exists, so a header or content given earlier is
                // kept; labels, buttons, check boxes and radio buttons get text such as "Get Reset
                // Occurred Control", while other elements get none here.
                if (element is TabItem tab && tab.Header == null)
                    tab.Header = caption(f.Name);
                else if ((element is Button || element is CheckBox || element is RadioButton || element is Label) && ((ContentControl)element).Content == null)
                    ((ContentControl)element).Content = caption(f.Name);
                // The help text is keyed by the field name, so renaming a field drops its tooltip
                // without any error.
                if (Global.HelpInfo.TryGetValue(f.Name, out string help))
                    element.ToolTip = help;
                // Text and password boxes get a minimum width so that an empty one still shows as
                // a usable box inside a wrap panel.
                if (element is TextBox || element is PasswordBox)
                    ((Control)element).MinWidth = 80;
                // "btnGet_ResetOccurredControl" yields group 2 "ResetOccurredControl" and so the
                // Uid "Reset Occurred Control". The underscore is optional, so
                // "btnGetBLE_DeviceName" gives "BLE_DeviceName" and "BLE Device Name". A suffix
                // that is not in mSettingNames, such as "File" from "btnGetFile", leaves the Uid
                // untouched.
                Match getSet = Regex.Match(f.Name, "^btn(Get|Set)_?(.+)$");
                // The suffixes "Timeout" and "MSRUserTimeout" map to the same setting name, so
                // those Get and Set buttons carry one Uid.
                if (element is Button button && getSet.Success && mSettingNames.TryGetValue(getSet.Groups[2].Value, out string setting))
                    button.Uid = setting;
            }
            // The status light starts as a small, faded green square.
            StatusRectangle.Width = StatusRectangle.Height = 16;
            StatusRectangle.Fill = Brushes.LimeGreen;
            StatusRectangle.Opacity = 0.3;
        }

        /// <summary>Get/Set button suffix to the name of the device setting it reads or writes.</summary>
        private static readonly Dictionary<string, string> mSettingNames = new Dictionary<string, string>
        {
            { "StartTransactionOnTouchScreen", "Start Transaction On Touch Screen" },
            { "DisplayTaxOrSurcharge", "Display Tax or Surcharge" },
            { "DisabledTipButtonDisplayMode", "Disabled Tip Button Display Mode" },
            { "UserEvenNotificationEnable", "User Event Notification Enable" },
            { "Timeout", "User Event Notification Timeout" },
            { "ReaderOptions", "Reader Options" },
            { "BuzzerVolume", "Buzzer Volume" },
            { "ScreenOrientation", "Screen Orientation" },
            { "DevDrivenFallback", "Device Driven Fallback" },
            { "MSRUserTimeout", "User Event Notification Timeout" },
            { "ReducePower", "Reduce Power" },
            { "ResetOccurredControl", "Reset Occurred Control" },
            { "ResetOccurredNotificationAck", "Reset Occurred Notification Ack" },
            { "PreResetOccurredNotification", "Pre Reset Occurred Notification" },
            { "SignatureCaptureControl", "Signature Capture Control" },
            { "SignatureInBatch", "Signature In Batch" },
            { "SignatureTimingWindow", "Signature Timing Window" },
            { "EMVTerminalId", "EMV Terminal Id" },
            { "AAMVAAllowed", "AAMVA Allowed" },
            { "TrackEnable", "Track Enable" },
            { "ISOABAMask", "ISO ABA Mask" },
            { "PANNumLeadingChars", "PAN Num Leading Chars" },
            { "PANNumTrailingChars", "PAN Num Trailing Chars" },
            { "PANCorrection", "PAN Correction" },
            { "PANValidation", "PAN Validation" },
            { "ARPCRecieveTimeout", "ARPC Receive Timeout" },
            { "ARPCRetryAttemps", "ARPC Retry Attempts" },
            { "BLE_DeviceName", "BLE Device Name" },
            { "BLE_Passkey", "BLE Passkey" },
            { "BLE_SlaveLatency", "BLE Slave Latency" },
            { "BLE_SupervisionTimeout", "BLE Supervision Timeout" },
            { "BLE_ConnParamUpdateRequestControl", "BLE Conn Param Update Request Control" },
            { "BLE_NeverAdvertise", "BLE Never Advertise" },
            { "BLE_Sleep", "BLE Sleep" },
            { "WifiSSID", "Wifi SSID" },
            { "Wifi_Mode", "Wifi Mode" },
            { "Wifi_HostProtocol", "Wifi Host Protocol" },
            { "Wifi_HostName", "Wifi Host Name" },
            { "Wifi_Password", "Wifi Password" },
            { "DeviceIPAddress", "Device IP Address" },
            { "MaskAddress", "Mask Address" },
            { "GatewayAddress", "Gateway Address" }
        };

        /// <summary>
        /// Appends plain strings to Items in argument order, so an item's index is its position in
        /// the call; items already present are kept.
        /// </summary>
        private static void fill(ComboBox combo, params string[] items)
        {
            foreach (string item in items)
                combo.Items.Add(item);
        }

        /// <summary>
        /// Binds the list to a snapshot of the pairs: the caption comes from Key, and SelectedValue
        /// comes from valuePath, which is the pair's Value by default or the whole pair when the
        /// path is empty. WPF refuses ItemsSource while Items holds entries, so a list filled by
        /// one overload cannot also be filled by the other.
        /// </summary>
        private static void fill<T>(ComboBox combo, IEnumerable<KeyValuePair<string, T>> items, string valuePath = "Value")
        {
            // ToList enumerates the source once, so later changes to a dictionary passed in do not
            // reach the list.
            combo.ItemsSource = items.ToList();
            combo.DisplayMemberPath = "Key";
            combo.SelectedValuePath = valuePath;
        }

        /// <summary>
        /// Shown text and Uid differ: the item shows "Minimum" while its Uid holds a longer name
        /// such as "BLE Connection Interval Min".
        /// </summary>
        private static ComboBoxItem uidItem(string text, string uid) => new ComboBoxItem { Content = text, Uid = uid };

        /// <summary>The items each list's handlers expect; where the index is the device's value, in value order.</summary>
        private void fillLists()
        {
            // Following the rule in the summary above, reordering these strings changes the
            // indexes; for example, "Invisible" is index 2 of cbDisabledTipButtonDisplayMode.
            fill(cbStartTransactionOnTouchScreen, "Enabled", "Disabled");
            fill(cbDisplayTaxOrSurcharge, "Tax", "Surcharge");
            fill(cbDisabledTipButtonDisplayMode, "Blank", "Disabled (grayed-out)", "Invisible");
            fill(cbBLE_ConnParamUpdateRequestControl, "Enable", "Disable");
            fill(cbBLE_NeverAdvertise, "Enable", "Disable");
            fill(cbBLE_Sleep, "Enable", "Disable");
            fill(cbDeviceDrivenFallback, "Enabled", "Disabled");
            fill(cbImageAction, "Send Image", "Set default Splash", "Show Image");
            // Record types go in as ComboBoxItems, not strings, so SelectedItem here is a
            // ComboBoxItem whose Content holds the text.
            cboTagRecordType.Items.Add(new ComboBoxItem { Content = "Text" });
            cboTagRecordType.Items.Add(new ComboBoxItem { Content = "URI" });
            fill(cbWifi_HostProtocol, "Static", "DHCP");
            fill(cbWifi_SecurityMode, "WPA2 Personal", "WPA2 Enterprise");
            fill(cbFirmwareType, "main", "app");
            fill(cboLogMessageType, "Detail", "Simple");
            fill(cbEMVTrack, "Track 1", "Track 2", "Track 3");
            fill(cbEMVTrackEnable, "Disabled", "Enabled");
            fill(cbSignatureCaptureControl, "Off", "Signature CVM only", "Always");
            fill(cbSignatureInBatch, "Not in batch", "In batch");
            fill(cbAAMVAAllowed, "Not allowed", "Allowed");
            fill(cbUISequence, "PAN, expiry, CVV", "PAN, expiry", "PAN only");
            fill(cbManualEntryFormat, "Numeric", "Numeric with separators");
            fill(cbBeeperFeedback, "No beep", "Beep once", "Beep twice");
            fill(cbDeviceSlots, "Image 0", "Image 1", "Image 2", "Image 3");
            fill(cbPreResetOccurredNotification, "Disabled", "Enabled");
            fill(cbResetOccurredNotificationControl, "Off", "After seconds", "Always");
            fill(cbResetOccurredNotificationAck, "Not required", "Required");
            fill(cbScreenOrientation, "Portrait", "Landscape", "Portrait (flipped)", "Landscape (flipped)");
            fill(cbPANCorrection, "Off", "On");
            fill(cbPANValidation, "Off", "On");
            fill(cbReducePower, "Off", "On");
            // The PAN character counts are digit strings, and these two lists are bound through
            // their Text, so the properties receive "0" to "6" and "0" to "4".
            fill(cbPANNumLeadingChars, "0", "1", "2", "3", "4", "5", "6");
            fill(cbPANNumTrailingChars, "0", "1", "2", "3", "4");
            fill(cbBitmapType, "BMP 1-bit");
            cbBLE_ConnInterval.Items.Add(uidItem("Minimum", "BLE Connection Interval Min"));
            cbBLE_ConnInterval.Items.Add(uidItem("Maximum", "BLE Connection Interval Max"));
            cbBLE_AdvertisingInterval.Items.Add(uidItem("Minimum", "BLE Advertising Interval Min"));
            cbBLE_AdvertisingInterval.Items.Add(uidItem("Maximum", "BLE Advertising Interval Max"));
            // Both BLE interval lists start on their Minimum item, so each has a selection from
            // the start.
            cbBLE_ConnInterval.SelectedIndex = cbBLE_AdvertisingInterval.SelectedIndex = 0;
            // An empty value path makes SelectedValue the whole pair, e.g. ("Refund", "20"), not
            // the code alone.
            fill(cboTransactionType, new Dictionary<string, string> { { "Purchase", "00" }, { "Cash", "01" }, { "Purchase with Cashback", "09" }, { "Refund", "20" } }, "");
            // The first currency is selected, so a currency is chosen from the start when the
            // table has entries.
            foreach (string currency in Global.CurrencyCode.Keys)
                cboCurrency.Items.Add(currency);
            cboCurrency.SelectedIndex = 0;
            // The three info lists show the keys of the tables filled by fillDeviceInfoTables,
            // which is why the constructor calls it first; an unfilled table would leave its list
            // empty.
            foreach (string info in mDeviceInfoDict.Keys)
                InfoTypeCB.Items.Add(info);
            foreach (string info in mDeviceInfoDict_Key2.Keys)
                cbKeyInfoType.Items.Add(info);
            foreach (string info in mDeviceInfoDict_EMV.Keys)
                cbEMVInfo.Items.Add(info);
            // The property names listed here are the keys of Global.OID_DeviceSettings, the same
            // table that initSettingItems turns into setting items.
            foreach (string setting in Global.OID_DeviceSettings.Keys)
                cbPropertyTagList.Items.Add(setting);
            // The EMV standard messages by their IDs.
            var messages = new Dictionary<string, string>
            {
                { "01 Amount", "01" }, { "02 Amount OK?", "02" }, { "03 Approved", "03" }, { "04 Call Your Bank", "04" }, { "05 Cancel or Enter", "05" },
                { "06 Card Error", "06" }, { "07 Declined", "07" }, { "08 Enter Amount", "08" }, { "09 Enter PIN", "09" }, { "0A Incorrect PIN", "0A" },
                { "0B Insert Card", "0B" }, { "0C Not Accepted", "0C" }, { "0D PIN OK", "0D" }, { "0E Please Wait", "0E" }, { "0F Processing Error", "0F" },
                { "10 Remove Card", "10" }, { "11 Use Chip Reader", "11" }, { "12 Use Mag Stripe", "12" }, { "13 Try Again", "13" }
            };
            // Both message lists show the same captions, and SelectedValue is the two-hex-digit
            // message ID, e.g. "0A" for "0A Incorrect PIN".
            fill(cbMessageId, messages);
            fill(cbMessageId2, messages);
            // Copies mConfigFileId, so the extra file entries added below stay out of the field,
            // which keeps only the configuration files.
            var files = mConfigFileId.ToDictionary(f => f.Key, f => f.Value);
            files["CSR"] = "04000000";
            files["Trust Configuration"] = "05000000";
            files["Root CA"] = "03000300";
            files["Intermediate CA"] = "03000400";
            files["Server Certificate"] = "03000500";
            // These three entries map to their own names instead of a file ID;
            // cbGetFileId_SelectionChanged reads SelectedValue and keeps Get File disabled for
            // them.
            files["Excel"] = "Excel";
            files["XML"] = "XML";
            files["JSON"] = "JSON";
            fill(cbGetFileId, files);
            // VAS modes come from the enum in declaration order, with an empty path, so
            // SelectedValue is the KeyValuePair of name and value.
            fill(cboVASMode, Enum.GetValues<VASMode>().Select(m => new KeyValuePair<string, VASMode>(m.ToString(), m)), "");
            // Each entry's Value is a whole OID table, so SelectedValue of cbPropType is the
            // dictionary for the chosen type, e.g. mDeviceInfoDict for "Device Info".
            fill(cbPropType, new Dictionary<string, Dictionary<string, string>>
            {
                { "Device Settings", Global.OID_DeviceSettings }, { "Device Info", mDeviceInfoDict }, { "EMV Info", mDeviceInfoDict_EMV }
            });
            // With an empty path, the selection is the pair of country name and two-letter code,
            // e.g. ("Canada", "CA"), and the binding to mIssuerInfo_Country reads SelectedItem,
            // which is that pair.
            fill(cbCertIssuer_C, new Dictionary<string, string>
            {
                { "United States", "US" }, { "Canada", "CA" }, { "Mexico", "MX" }, { "United Kingdom", "GB" }, { "Germany", "DE" }, { "France", "FR" },
                { "Japan", "JP" }, { "Australia", "AU" }
            }, "");
            // SelectedValue is the level's number, 0 to 3, which bindProperties writes into
            // mShowQRCode_ErrorCorrection.
            fill(cbShowQRCode_ErrorCorrection, new Dictionary<string, int> { { "L (7%)", 0 }, { "M (15%)", 1 }, { "Q (25%)", 2 }, { "H (30%)", 3 } });
            // Nine entries: "Auto" with 0xFF (255) first, then "0" to "7" with their own numbers;
            // choosing "Auto" writes 255 to mShowQRCode_MaskPattern.
            fill(cbShowBarCode_MaskPattern, new[] { new KeyValuePair<string, int>("Auto", 0xFF) }
                .Concat(Enumerable.Range(0, 8).Select(i => new KeyValuePair<string, int>(i.ToString(), i))));
        }

        /// <summary>Handlers written for controls and wired nowhere else.</summary>
        private void wireHandlers()
        {
            // Only Checked is wired, so ReaderButton_Checked runs when a reader box is ticked but
            // not when it is cleared; the same boxes are also bound two-way to the Reader_
            // properties.
            foreach (CheckBox reader in new[] { MSRButton, ContactButton, ContactlessButton, chkEmvBCR })
                reader.Checked += ReaderButton_Checked;
            cpShowQRCode_fg.SelectedColorChanged += SelectedColorChanged_cpShowQRCode_fg;
            cpShowQRCode_bg.SelectedColorChanged += SelectedColorChanged_cpShowQRCode_bg;
            // The two export entries are appended after any items AmadisContextMenu already holds.
            var exportXml = new MenuItem { Header = "Export to XML" };
            exportXml.Click += command_ExportAmadisDataToFile_XML;
            var exportJson = new MenuItem { Header = "Export to JSON" };
            exportJson.Click += command_ExportAmadisDataToFile_JSON;
            AmadisContextMenu.Items.Add(exportXml);
            AmadisContextMenu.Items.Add(exportJson);
            // Row m of the captions names, by position, the items of menus[m], so the two arrays
            // must stay in the same order.
            string[][] menuCaptions =
            {
                new[] { "Copy", "Launch URL", "Edit Value" }, new[] { "Copy" }, new[] { "Copy" }, new[] { "Send File to Device", "Export to File", "Copy to Memory" }
            };
            ContextMenu[] menus = { NFCResults_ContextMenu, ARQC_ContextMenu, Batch_ContextMenu, AmadisContextMenu };
            // Headers are assigned by index, so each menu needs at least as many items as its
            // caption row, or the indexer throws; items past the row keep their headers.
            for (int m = 0; m < menus.Length; m++)
                for (int i = 0; i < menuCaptions[m].Length; i++)
                    ((MenuItem)menus[m].Items[i]).Header = menuCaptions[m][i];
            // These three buttons exist only in code; they must be added before buildView, because
            // mContainers lists them and place finds them through control.
            addButton("btnExportAmadisToFile", "Export to File", BtnExportAmadisToFile_Click);
            addButton("btnUpdateAllNFCTags", "Update All Tags", btnUpdateAllNFCTags_Click);
            addButton("btnRequestPAN", "Request PAN", btnRequestPAN_Click);
        }

        /// <summary>
        /// Creates a named button, registers it so FindName finds it, and records it where control
        /// looks first; a name that is already registered makes RegisterName throw.
        /// </summary>
        private void addButton(string name, string text, RoutedEventHandler click)
        {
            var button = new Button { Name = name, Content = text };
            button.Click += click;
            RegisterName(name, button);
            mAddedControls[name] = button;
        }

        private void bind(FrameworkElement element, DependencyProperty property, string path)
        {
            // TwoWay with PropertyChanged writes the property on every change of the control,
            // keystrokes included, with the DataContext set by the constructor as the source. For
            // a numeric property such as the byte mPIN_Timeout, text that does not convert, e.g.
            // "300", leaves the property unchanged.
            element.SetBinding(property, new Binding(path) { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
        }

        /// <summary>The properties the handlers read that no code fills from their control.</summary>
        private void bindProperties()
        {
            bind(txtAmount, TextBox.TextProperty, nameof(Amount));
            bind(txtCashback, TextBox.TextProperty, nameof(Cashback));
            bind(QuickChipCheckBox, CheckBox.IsCheckedProperty, nameof(QuickChip));
            bind(EMVOnlyCheckBox, CheckBox.IsCheckedProperty, nameof(EMVOnly));
            // MSR, Contact and Contactless start ticked once the DataContext is set, because their
            // properties default to true.
            bind(MSRButton, CheckBox.IsCheckedProperty, nameof(Reader_MSR));
            bind(ContactButton, CheckBox.IsCheckedProperty, nameof(Reader_Contact));
            bind(ContactlessButton, CheckBox.IsCheckedProperty, nameof(Reader_Contactless));
            bind(chkGoogleWallet, CheckBox.IsCheckedProperty, nameof(Reader_GoogleWallet));
            bind(chkAppleVAS, CheckBox.IsCheckedProperty, nameof(Reader_AppleVAS));
            bind(chkEmvBCR, CheckBox.IsCheckedProperty, nameof(Reader_EmvBCR));
            bind(chkManualCardEntry, CheckBox.IsCheckedProperty, nameof(Reader_ManualEntry));
            bind(chkBypassSignatureMSR, CheckBox.IsCheckedProperty, nameof(BypassSignatureMSR));
            bind(chkSuppressThankyouMessage, CheckBox.IsCheckedProperty, nameof(SuppressThankyouMessage));
            bind(chkFallback, CheckBox.IsCheckedProperty, nameof(Fallback));
            bind(chkSignature, CheckBox.IsCheckedProperty, nameof(GetSignatureFromDevice));
            bind(chkEventDriven, CheckBox.IsCheckedProperty, nameof(EventDrivenTransaction));
            bind(chkNFCBeepEndReading, CheckBox.IsCheckedProperty, nameof(NFC_BeepEndReading));
            bind(txtWifiSSID, TextBox.TextProperty, nameof(WifiSSID));
            bind(txtWifi_HostName, TextBox.TextProperty, nameof(WifiHostname));
            bind(txtDeviceStaticIP, TextBox.TextProperty, nameof(WifiDeviceIp));
            bind(txtMaskAddress, TextBox.TextProperty, nameof(WifiMaskAddr));
            bind(txtGatewayAddress, TextBox.TextProperty, nameof(WifiGatewayAddr));
            bind(txtISOABAMaskChar, TextBox.TextProperty, nameof(mISOABAMask));
            bind(txtPANData, TextBox.TextProperty, nameof(mPIN_PAN));
            // These PIN fields are bytes, so only whole numbers from 0 to 255 reach the
            // properties.
            bind(txtRequestPINTimeout, TextBox.TextProperty, nameof(mPIN_Timeout));
            bind(txtRequestPIN_MinLen, TextBox.TextProperty, nameof(mPIN_MinLen));
            bind(txtRequestPIN_MaxLen, TextBox.TextProperty, nameof(mPIN_MaxLen));
            bind(txtScanBarCodeTimeout, TextBox.TextProperty, nameof(ScanBarCodeTimeout));
            bind(txtShowQRCode_Data, TextBox.TextProperty, nameof(mShowQRCode_Data));
            bind(txtShowQRCode_Prompt, TextBox.TextProperty, nameof(mShowQRCode_PromptMsg));
            bind(txtShowQRCode_MinVer, TextBox.TextProperty, nameof(mShowQRCode_MinVer));
            bind(txtShowQRCode_MaxVer, TextBox.TextProperty, nameof(mShowQRCode_MaxVer));
            bind(txtShowQRCode_Timeout, TextBox.TextProperty, nameof(mShowQRCode_Timeout));
            // Lists bound by SelectedValue pass on the Value of the picked pair, so the int
            // properties receive the numbers given in fillLists.
            bind(cbShowQRCode_ErrorCorrection, ComboBox.SelectedValueProperty, nameof(mShowQRCode_ErrorCorrection));
            bind(cbShowBarCode_MaskPattern, ComboBox.SelectedValueProperty, nameof(mShowQRCode_MaskPattern));
            bind(txtShowImageTimeout, TextBox.TextProperty, nameof(mShowBitmap_Timeout));
            // The picker's SelectedColor is a nullable Color, matching mShowBitmap_Bkg, whose
            // default of White preselects white.
            bind(cpShowBitmap_Bkg, Xceed.Wpf.Toolkit.ColorPicker.SelectedColorProperty, nameof(mShowBitmap_Bkg));
            // These bind Text rather than SelectedValue, because the lists hold plain strings, so
            // the property gets the digit that is shown.
            bind(cbPANNumLeadingChars, ComboBox.TextProperty, nameof(mPANNumLeadingChars));
            bind(cbPANNumTrailingChars, ComboBox.TextProperty, nameof(mPANNumTrailingChars));
            bind(txtCertIssuer_State, TextBox.TextProperty, nameof(mIssuerInfo_State));
            bind(txtEMVTerminalId, TextBox.TextProperty, nameof(mTerminalId));
            // SelectedItem yields the whole country pair, not only its code.
            bind(cbCertIssuer_C, ComboBox.SelectedItemProperty, nameof(mIssuerInfo_Country));
        }

        /// <summary>A wrapping panel in the container holding the named controls.</summary>
        private void place(FrameworkElement container, IEnumerable<string> children)
        {
            // Each call makes one new WrapPanel, so placing the same container twice would add a
            // second panel.
            var wrap = new WrapPanel();
            foreach (string name in children)
            {
                FrameworkElement child = control(name);
                // Text boxes, lists, password boxes and sliders get a label built from their name,
                // e.g. "txtMerchantId" becomes "Merchant Id:"; buttons and check boxes show their
                // own caption instead.
                if (child is TextBox || child is ComboBox || child is PasswordBox || child is Slider)
                    wrap.Children.Add(new Label { Content = caption(name) + ":" });
                // Any margin set earlier is replaced with 2 on every side.
                child.Margin = new Thickness(2);
                wrap.Children.Add(child);
            }
            // A Panel keeps its existing children and gains the wrap at the end; a Border or any
            // ContentControl, TabItem included, has its child or content replaced. A container of
            // any other kind matches no case, and the wrap with its children is not shown.
            switch (container)
            {
                case Panel panel: panel.Children.Add(wrap); break;
                case Border border: border.Child = wrap; break;
                case ContentControl content: content.Content = wrap; break;
            }
        }

        private static TabItem tab(string header, object content) => new TabItem { Header = header, Content = content };

        /// <summary>
        /// Only the vertical bar is set. The horizontal one keeps ScrollViewer's default, Disabled,
        /// so content is measured to the viewport width and wrap panels inside break their rows
        /// instead of growing sideways.
        /// </summary>
        private static ScrollViewer scroll(object content) => new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

        /// <summary>
        /// Connection bar on top, log at the bottom, and between them a tab for each of
        /// InitializeLayout's groups.
        /// </summary>
        private UIElement buildView()
        {
            // Every container in mContainers receives its wrap panel before the tabs below are
            // assembled, so nested containers such as RequestPIN_AccountData are already filled
            // when they appear inside tabitemRequestPIN.
            foreach ((string container, string[] children) in mContainers)
                place(control(container), children);

            // The ARQC and batch lists each go into a new tab, while tabItemMSRData is already a
            // TabItem filled above and is added as it is.
            tabTransactionResult.Items.Add(tab("ARQC", listviewTransResult_ARQC));
            tabTransactionResult.Items.Add(tab("Batch", listviewTransResult_Batch));
            tabTransactionResult.Items.Add(tabItemMSRData);
            // Both lists show the same four columns, bound by path to the Tag, Length, Value and
            // Description of each row object.
            foreach (ListView list in new[] { listviewTransResult_ARQC, listviewTransResult_Batch })
                list.View = gridView(("Tag", "Tag"), ("Length", "Length"), ("Value", "Value"), ("Description", "Description"));
            listviewNFC_Results.View = gridView(("Type", "Type"), ("Value", "Value"));
            listviewAmadisData.View = gridView(("Type", "Type"), ("Name", "Name"), ("ID", "ID"), ("Size", "Size"), ("Description", "Description"));
            // Extended selection lets several Amadis rows be picked at once with Shift and Ctrl.
            listviewAmadisData.SelectionMode = SelectionMode.Extended;
            // A Canvas with no size measures as zero, so the signature area gets a fixed 300 by
            // 120 size and a white background to show at all inside a wrap panel.
            SignatureCanvas.Width = 300;
            SignatureCanvas.Height = 120;
            SignatureCanvas.Background = Brushes.White;
            // No sector is picked yet, as the Write check expects.
            lblSectorNum.Content = "";
            // The clear-text passwords start hidden behind the masked eye, as the eye buttons expect.
            foreach (TextBox clear in new[] { textboxCertPassword, txtCertClient_Password, txtCertPrivateInfo_Password })
                clear.Visibility = Visibility.Hidden;
            // The eyes start on the masked bitmap, matching the hidden clear-text boxes above.
            foreach (Image eye in new[] { imgShowPassword, imgClientCert_ShowPassword, imgShowPassword_mTLS })
                eye.Source = Global.bm_CertPwd_Masked;
            // Help images need a size for their tooltips: the unticked boxes' icons, and the help icon.
            foreach (Image icon in new[] { btnHelp_chkAppleVAS, btnHelp_chkManualCardEntry })
                icon.Source = Global.dict_Bitmaps[icon.Name + "_disable"];
            // The NFC help image and the Google Wallet image share the one help bitmap.
            btnHelp_chkEmvNFC.Source = chkGoogleWallet_img.Source = Global.bm_Help;

            // The Device Info tab holds the configuration label and hardware check boxes, then the
            // tree, then the three list-and-button pairs whose visibility SelectionChanged
            // switches by the tree's selected item.
            var info = new WrapPanel();
            foreach (string name in new[] { "lblHwConfigVer", "chkHw_Processor", "chkHw_ExtFlash", "chkHw_ExtRAM", "chkHw_ExtEEPROM", "chkHw_SOC", "chkHw_Ethernet",
                "chkHw_Wifi", "chkHw_BLE", "chkHw_RS232", "chkHw_USB", "chkHw_LCD", "chkHw_Touch", "chkHw_LED", "chkHw_Button", "chkHw_Buzzer", "chkHw_MSR",
                "chkHw_Chip", "chkHw_Contactless", "chkHw_BarCode", "chkHw_Battery", "chkHw_PMIC" })
                info.Children.Add(control(name));
            tvFirmware.Header = "Firmware";
            tvKey.Header = "Key";
            tvEMV.Header = "EMV";
            // The tree is reached through tvFirmware's Parent, which for a top-level item is the
            // TreeView; the cast fails if that parent is not a UIElement.
            info.Children.Add((UIElement)tvFirmware.Parent);
            foreach (string name in new[] { "InfoTypeCB", "btnGetFirmwareInfo", "cbKeyInfoType", "btnGetKeyInfo", "cbEMVInfo", "btnGetEMVInfo" })
                info.Children.Add(control(name));

            // Each setting group becomes a tab of SettingTab, in this order.
            SettingTab.Items.Add(tab("System", tabSystemSetting));
            SettingTab.Items.Add(tab("User Interface", tabUserInterfaceSetting));
            SettingTab.Items.Add(tab("EMV", tabEMVSetting));
            // Only the transaction settings are wrapped in a ScrollViewer, since that group holds
            // by far the most controls.
            SettingTab.Items.Add(tab("Transaction", scroll(tabTransactionSetting)));

            // The main tabs appear in this order, with the transaction tab first.
            var tabs = new TabControl();
            tabs.Items.Add(tab("Transaction", scroll(gridDemo)));
            tabs.Items.Add(tab("Bar Code", BarcodeReaderTab));
            tabs.Items.Add(tab("PIN", tabitemRequestPIN));
            tabs.Items.Add(tab("NFC", tabitemReadNFC));
            tabs.Items.Add(tab("Device Info", info));
            tabs.Items.Add(tab("Settings", SettingTab));
            tabs.Items.Add(tab("Device Update", scroll(tabDeviceUpdate)));
            tabs.Items.Add(tab("Onboarding Certificate", tabItem_OnboardingCert));
            tabs.Items.Add(tab("Host Certificates", tabItem_HostCertConfig));

            // The connection bar is a wrap panel, so its controls flow onto extra rows when the
            // window is narrow; stackpanelCertInfo arrives already filled by the loop above.
            var connection = new WrapPanel();
            foreach (string name in new[] { "StatusRectangle", "DeviceAddressCB", "chkSecureConn", "btnOpenDevice", "btnCloseDevice", "stkDisconnect",
                "btnResetDevice", "AddressTextBox", "btnDeviceInfo", "btnRefreshConnection", "stackpanelCertInfo", "imbDeviceType" })
                connection.Children.Add(control(name));
            // Minimum widths keep the device list and the address box from shrinking to their
            // content inside the wrap panel.
            DeviceAddressCB.MinWidth = 220;
            AddressTextBox.MinWidth = 200;
            imbDeviceType.Height = 32;

            // In a DockPanel the last child added fills what is left, so textboxLog takes the
            // space under its buttons.
            var log = new DockPanel();
            var logButtons = new WrapPanel();
            foreach (string name in new[] { "txtblkFlashStatus", "cboLogMessageType", "btnClearLogView" })
                logButtons.Children.Add(control(name));
            DockPanel.SetDock(logButtons, Dock.Top);
            log.Children.Add(logButtons);
            // The log has a fixed height of 160 and is read-only, so it stays a display and
            // scrolls when its text grows.
            textboxLog.Height = 160;
            textboxLog.IsReadOnly = true;
            textboxLog.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            log.Children.Add(textboxLog);

            // The connection bar is docked to the top and the log to the bottom before the tabs
            // are added, because the last child fills the middle; a child with no Dock set would
            // dock to the left instead.
            var root = new DockPanel();
            DockPanel.SetDock(connection, Dock.Top);
            DockPanel.SetDock(log, Dock.Bottom);
            root.Children.Add(connection);
            root.Children.Add(log);
            root.Children.Add(tabs);
            return root;
        }

        /// <summary>
        /// Builds one column per pair, showing the row property named by path as text under the
        /// header; for example, ("Size", "Size") shows each row's Size.
        /// </summary>
        private static GridView gridView(params (string header, string path)[] columns)
        {
            var view = new GridView();
            foreach ((string header, string path) in columns)
                view.Columns.Add(new GridViewColumn { Header = header, DisplayMemberBinding = new Binding(path) });
            return view;
        }
    }
}
