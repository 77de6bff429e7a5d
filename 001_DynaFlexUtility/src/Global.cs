/*
 * Holds the fixed lookup tables the utility window reads by string key: currency codes, help texts
 * keyed by element name, configuration OIDs keyed by the Uid of each setting's Get/Set buttons,
 * PIN entry choices and block formats, and the reader check box icons. All of it is built once, on
 * first use of the class, by the static initializers in source order. The fields are readonly but
 * the dictionaries are not, so entries can still be added or removed at run time. Each OID is six
 * hex bytes: Reset Occurred Control, 010101010201, is function 01 followed by fields 01 01 01 02
 * 01, that is E1.E1.E1.E2.C1.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media.Imaging;

/// <summary>
/// Tables the window reads: currencies, help texts, device setting OIDs, PIN entry choices and the
/// icons of the reader check boxes.
/// </summary>
public static class Global
{
    /// <summary>ISO 4217 numeric code (hex text, two bytes) of each currency the currency list offers.</summary>
    public static readonly Dictionary<string, string> CurrencyCode = new Dictionary<string, string>
    {
        { "USD", "0840" },
        { "EUR", "0978" },
        { "GBP", "0826" },
        { "CAD", "0124" },
        { "AUD", "0036" },
        { "JPY", "0392" },
        { "MXN", "0484" },
        { "CNY", "0156" }
    };

    /// <summary>Help text for each element whose tooltip shows help, by element name.</summary>
    public static readonly Dictionary<string, string> HelpInfo = new Dictionary<string, string>
    {
        { "chkSecureConn", "Connect over secure WebSocket (wss://). Without TLS a PKCS12 client certificate and its password are needed." },
        { "txtScanBarCodeTimeout", "Seconds the bar code reader stays armed (0-255; 0 waits until stopped)." },
        { "btnScanBarCode", "Arm the bar code reader and show the data it reads." },
        { "btnScanBarCodeEncrypted", "Arm the bar code reader with encrypted output (data, KSN and encryption type)." },
        { "txtBarCodeData", "Data read by the bar code reader, as hex." },
        { "txtShowQRCode_Prompt", "Message shown on the device above the QR code." },
        { "txtShowQRCode_MinVer", "Smallest QR code version (1-40) the device may use." },
        { "txtShowQRCode_MaxVer", "Largest QR code version (1-40) the device may use; not below the minimum." },
        { "txtShowQRCode_Timeout", "Seconds the QR code stays on the display (0-255)." },
        { "btnShowQRCode", "Show the data as a QR code on the device display." },
        { "btnHelp_RequestPIN_MSR", "Read the card for the PIN request by swiping it." },
        { "btnHelp_RequestPIN_Contact", "Read the card for the PIN request by inserting it." },
        { "btnHelp_RequestPIN_Contactless", "Read the card for the PIN request by tapping it." },
        { "txtPANData", "Card number (PAN) used for a PIN request in host mode: 12 digits." },
        { "txtRequestPINTimeout", "Seconds the device waits for PIN entry." },
        { "txtRequestPIN_MinLen", "Shortest PIN the device accepts." },
        { "txtRequestPIN_MaxLen", "Longest PIN the device accepts." },
        { "btnRequestPinWithCardData", "Request a PIN for the card data: typed PAN (host) or a card read (card)." },
        { "btnHelp_MSRButton", "Allow magnetic stripe (swipe) for the transaction." },
        { "btnHelp_ContactButton", "Allow contact chip (insert) for the transaction." },
        { "btnHelp_ContactlessButton", "Allow contactless (tap) for the transaction." },
        { "btnHelp_AppleVAS", "Read Apple VAS passes on tap; turns contactless on." },
        { "btnHelp_chkEmvBCR", "Allow EMV payment from a bar code." },
        { "btnHelp_chkEmvNFC", "Read NFC tags during the transaction." },
        { "btnHelp_chkManualCardEntry", "Key the card data on the device instead of reading a card." },
        { "btnHelp_OverrideFinalMessage", "Message the device shows at the end of the transaction instead of its own." },
        { "btnHelp_BypassSignatureForMSR", "Skip the signature for swiped cards that have a chip." },
        { "btnHelp_SuppressThankyouMessage", "Do not show the thank-you message at the end of the transaction." },
        { "btnHelp_UISequence", "Order in which the device asks for the card data in manual entry." },
        { "btnHelp_BeeperFeedback", "Beep the device gives for keys in manual entry." },
        { "btnHelp_ManualEntryFormat", "Fields the device asks for in manual entry." },
        { "btnHelp_ResetOccurredControl", "What the device does after it has reset." },
        { "btnHelp_ResetOccurredNotificationAck", "Whether the host must acknowledge the reset notification." },
        { "btnHelp_PreResetOccurredNotification", "Seconds of notice the device gives before it resets (0 turns it off)." },
        { "btnHelp_UserMSRTimeout", "Seconds the device waits for a swipe." },
        { "btnHelp_UserEvenNotificationEnable", "User events (card, touch, tag) the device reports to the host." },
        { "cbReducePower", "Power saving mode of the device." },
        { "btnHelp_ImageAction", "Send an image to the device, make it the idle screen, or show it." },
        { "btnHelp_DisplayMessage", "Show one of the device's built-in messages." },
        { "btnHelp_ScreenOrientation", "Orientation of the device display." },
        { "btnHelp_BuzzerVolume", "Loudness of the device buzzer." },
        { "btnShowBitmap_BrowseFile", "Choose the bitmap to show on the device." },
        { "btnShowBitmap", "Show the bitmap on the device display." },
        { "btnHelp_EMVTerminalID", "EMV terminal identifier (tag 9F1C), 8 characters." },
        { "btnGetFile", "Read a file from the device by its file ID and save it." },
        { "btnSendFile", "Send a file to the device; the file ID comes from the list or the file name." },
        { "txtARPCRecieveTimeout", "Seconds the device waits for the host's authorization response (ARPC)." },
        { "txtARPCRetryAttemps", "Times the device asks again for the authorization response." },
        { "cbAAMVAAllowed", "Whether driver's licence (AAMVA) cards may be read." },
        { "cbEMVTrack", "Track whose output setting is read or written." },
        { "txtISOABAMaskChar", "Character used to mask the card number in track data." },
        { "cbPANNumLeadingChars", "Leading card number digits left unmasked." },
        { "cbPANNumTrailingChars", "Trailing card number digits left unmasked." },
        { "cbPANCorrection", "Whether the device corrects the card number's check digit." },
        { "cbPANValidation", "Whether the device checks the card number (Luhn)." },
        { "btnHelp_DeviceDrivenFallback", "Let the device fall back from chip to swipe by itself." },
        { "btnHelp_SignatureCaptureControl", "When the device captures a signature." },
        { "btnHelp_SigInBatch", "Whether the signature goes into the batch data." },
        { "btnHelp_SigTimingWindow", "When in the transaction the signature is asked for." },
        { "btnGenerateEMVConfigFromExcel", "Convert a configuration workbook into the list of device files and properties." }
    };

    /// <summary>
    /// Device setting name (the Uid of its Get/Set buttons) to its configuration OID: function,
    /// then five fields (E1.E1.E1.E{group}.C{n}).
    /// </summary>
    public static readonly Dictionary<string, string> OID_DeviceSettings = new Dictionary<string, string>
    {
        { "Start Transaction On Touch Screen", "010101010101" },
        { "Display Tax or Surcharge", "010101010102" },
        { "Tax Rate", "010101010103" },
        { "Tip Mode", "010101010104" },
        { "Disabled Tip Button Display Mode", "010101010105" },
        { "User Event Notification Enable", "010101010106" },
        { "User Event Notification Timeout", "010101010107" },
        { "Reader Options", "010101010108" },
        { "Buzzer Volume", "010101010109" },
        { "Screen Orientation", "01010101010A" },
        { "Device Driven Fallback", "01010101010B" },
        { "Reduce Power", "01010101010D" },
        { "Reset Occurred Control", "010101010201" },
        { "Reset Occurred Notification Ack", "010101010202" },
        { "Pre Reset Occurred Notification", "010101010203" },
        { "Signature Capture Control", "010101010301" },
        { "Signature In Batch", "010101010302" },
        { "Signature Timing Window", "010101010303" },
        { "EMV Terminal Id", "010101010401" },
        { "AAMVA Allowed", "010101010402" },
        { "Track 1 Enable", "010101010403" },
        { "Track 2 Enable", "010101010404" },
        { "Track 3 Enable", "010101010405" },
        { "ISO ABA Mask", "010101010406" },
        { "PAN Num Leading Chars", "010101010407" },
        { "PAN Num Trailing Chars", "010101010408" },
        { "PAN Correction", "010101010409" },
        { "PAN Validation", "01010101040A" },
        { "ARPC Receive Timeout", "01010101040B" },
        { "ARPC Retry Attempts", "01010101040C" },
        { "BLE Device Name", "010101010501" },
        { "BLE Passkey", "010101010502" },
        { "BLE Connection Interval Min", "010101010503" },
        { "BLE Connection Interval Max", "010101010504" },
        { "BLE Slave Latency", "010101010505" },
        { "BLE Supervision Timeout", "010101010506" },
        { "BLE Conn Param Update Request Control", "010101010507" },
        { "BLE Never Advertise", "010101010508" },
        { "BLE Sleep", "010101010509" },
        { "BLE Advertising Interval Min", "01010101050A" },
        { "BLE Advertising Interval Max", "01010101050B" },
        { "Wifi Mode", "010101010601" },
        { "Wifi SSID", "010101010602" },
        { "Wifi Password", "010101010603" },
        { "Wifi Host Name", "010101010604" },
        { "Wifi Host Protocol", "010101010605" },
        { "Device IP Address", "010101010606" },
        { "Mask Address", "010101010607" },
        { "Gateway Address", "010101010608" }
    };

    /// <summary>PIN entry options when the card number comes from the host: hex option code to text.</summary>
    public static readonly Dictionary<string, string> PINEntry_Options_Host = new Dictionary<string, string>
    {
        { "00", "Digits masked" },
        { "01", "Digits shown" },
        { "02", "Digits masked, verify PIN" }
    };

    /// <summary>PIN entry options when the device reads the card.</summary>
    public static readonly Dictionary<string, string> PINEntry_Options_Card = new Dictionary<string, string>
    {
        { "00", "Digits masked" },
        { "01", "Digits shown" },
        { "02", "Digits masked, verify PIN" },
        { "10", "Digits masked, show card number" }
    };

    /// <summary>PIN block formats: name to format code (decimal).</summary>
    public static readonly Dictionary<string, string> PINEntry_BlockFormat = new Dictionary<string, string>
    {
        { "ISO 0", "0" },
        { "ISO 1", "1" },
        { "ISO 3", "3" },
        { "ISO 4", "4" },
        { "ECB", "5" }
    };

    /// <summary>
    /// Icon for the state in which the certificate password is readable; bm_CertPwd_Masked below is
    /// its partner for the hidden state. Both are single shared instances, created during type
    /// initialization like every icon in this class.
    /// </summary>
    public static readonly BitmapImage bm_CertPwd_Clear = load("eye_show.png");
    public static readonly BitmapImage bm_CertPwd_Masked = load("eye_hide.png");
    /// <summary>
    /// Help icon. It is loaded eagerly with the rest of the tables, even by code that only wants a
    /// help text or an OID.
    /// </summary>
    public static readonly BitmapImage bm_Help = load("help.PNG");

    /// <summary>Icons of the reader check boxes, by "btnHelp_" + box name, and their "_disable" forms.</summary>
    public static readonly Dictionary<string, BitmapImage> dict_Bitmaps = new Dictionary<string, BitmapImage>
    {
        { "btnHelp_MSRButton", load("card.png") },
        { "btnHelp_MSRButton_disable", load("card_disable.png") },
        { "btnHelp_ContactButton", load("dip_card.png") },
        { "btnHelp_ContactButton_disable", load("dip_card_disable.png") },
        { "btnHelp_ContactlessButton", load("contactless_enable.png") },
        { "btnHelp_ContactlessButton_disable", load("contactless_disable.png") },
        { "btnHelp_chkAppleVAS", load("apple_vas.png") },
        { "btnHelp_chkAppleVAS_disable", load("apple_vas_disable.png") },
        { "btnHelp_chkEmvBCR", load("barcode.png") },
        { "btnHelp_chkEmvBCR_disable", load("barcode_disable.png") },
        { "btnHelp_chkManualCardEntry", load("manual_entry.png") },
        { "btnHelp_chkManualCardEntry_disable", load("manual_entry_disable.png") }
    };

    /// <summary>
    /// Builds an icon from a file under the Assets folder of the application. It runs inside the
    /// static field initializers, so if constructing any one image throws, the exception surfaces
    /// as a TypeInitializationException on the first use of any Global member, help texts and OIDs
    /// included. Every later use of the class then fails the same way.
    /// </summary>
    private static BitmapImage load(string file)
    {
        // The application:,,, authority resolves against files that belong to the application
        // assembly, not an arbitrary disk path. A new icon therefore has to be added to the
        // project under Assets for its name to load here.
        return new BitmapImage(new Uri("pack://application:,,,/Assets/" + file));
    }
}
