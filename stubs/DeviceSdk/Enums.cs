// Stand-in for the device SDK: the enums the apps name. Where two apps spell one member two
// ways, the second is an alias of the first.
namespace MTUSDKNET
{
    public enum ConnectionState
    {
        CONNECTING,
        CONNECTED,
        DISCONNECTING,
        DISCONNECTED,
        Connected = CONNECTED,
        CONNECT_CONFIGURED = CONNECTED,
        CONNECTION_STATE_AWAIT = CONNECTING,
        CONNECTION_STATE_NONE = DISCONNECTED
    }

    public enum ConnectionType
    {
        ConnectionTypeUSB,
        WEBSOCKET,
        WEBSOCKET_SECURE
    }

    public enum DeviceType
    {
        MTSCRA,
        MMS,
        MTUSDKDEVICE_TYPE_MTPP,
        DEVICE_TYPE_MTSCRA = MTSCRA
    }

    public enum EventType
    {
        DEVICE_REPORT,
        DEVICE_RESPONSE,
        DEVICE_EXTENDED_RESPONSE,
        DEVICE_NOTIFICATION,
        CARD_DATA,
        DISPLAY_MESSAGE,
        EMV_REQUEST,
        BAR_CODE_DATA,
        OPERATION_STATUS,
        DEVICE_EVENT,
        FEATURE_STATUS,
        TRANSACTION_STATUS,
        AUTHORIZATION_REQUEST,
        TRANSACTION_RESULT,
        SIGNATURE,
        USER_EVENT,
        PIN_DATA,
        PAN_DATA,
        NFC_DATA,
        NFC_APDU_DATA,
        EVENT_STATE = DEVICE_REPORT,
        EVENT_RECEIVED = DEVICE_RESPONSE,
        EVENT_EXTENDED = DEVICE_EXTENDED_RESPONSE,
        EVENT_NOTIFICATION = DEVICE_NOTIFICATION
    }

    public enum StatusCode
    {
        SC_OK,
        SC_TIMEOUT,
        SC_NOT_AVAILABLE,
        ERROR,
        FAILURE,
        EXCEPTION,
        Abort,
        NOT_SUPPORTED,
        CONNECTION_ERROR,
        COMMAND_FAILED,
        SUCCESS = SC_OK
    }

    public enum InfoType
    {
        BASIC,
        FIRMWARE_VERSION,
        FIRMWARE_HASH,
        SERIAL_NUMBER,
        BOOT2_VERSION,
        CAPABILITY_STRING,
        TAMPER_STATUS,
        OPERATION_STATUS,
        OFFLINE_DETAIL,
        BOOT0,
        FW_VERSION = FIRMWARE_VERSION,
        SERIAL = SERIAL_NUMBER,
        INFO_SERIAL_NUMBER = SERIAL_NUMBER,
        BOOT1 = BOOT2_VERSION,
        CAPABILITIES = CAPABILITY_STRING
    }

    public enum TransactionStatus
    {
        Started,
        CardPresented,
        AuthorizationRequested,
        Approved,
        Declined,
        Cancelled,
        TimedOut,
        UseChipReader,
        UseMSR,
        TryAgain,
        SignatureRequested,
        Ended
    }

    public enum OperationStatus
    {
        STARTED,
        WARNING,
        ERROR,
        END
    }

    public enum DeviceEvent
    {
        RESET,
        PENDING_RESET
    }

    public enum DeviceFeature
    {
        eScanBarCode,
        eShowBarCode,
        ePINEntry,
        ePANEntry,
        eSignatureCapture
    }

    public enum FeatureStatus
    {
        Idle,
        Active
    }

    public enum PaymentMethod
    {
        MSR,
        EMV_CONTACT,
        EMV_CONTACTLESS,
        ManualEntry,
        Nfc,
        GoogleWallet,
        AppleVas,
        EmvBCR,
        MAGNETIC_STRIPE_CREDIT = MSR,
        PAYMENT_METHOD_NFC = Nfc
    }

    public enum UserEvent
    {
        eContactlessPresented,
        eContactlessRemoved,
        eInsertionSeated,
        eInsertionUnseated,
        eSwipeOccurred,
        eTouchPresented,
        eTouchRemoved,
        eBarCodeRead,
        eNFCMifareUltraLightPresented,
        eNFCMifareUltraLightRemoved,
        eNFCMifareClassic1KPresented,
        eNFCMifareClassic1KRemoved,
        eNFCMifareClassic4KPresented,
        eNFCMifareClassic4KRemoved
    }

    public enum VASMode
    {
        VASAndPayment,
        VASOnly,
        PaymentOnly,
        VASOrPayment
    }

    public enum VASProtocol
    {
        ProcesseVASOnlyOnTap
    }

    public enum BarCodeType
    {
        QR
    }

    public enum BarCodeFormat
    {
        NONE
    }

    public enum ImageType
    {
        BMP_1BIT
    }

    public enum PIN_ENTRY_OPTIONS
    {
        DIGITS_MASKED = 0x00,
        DIGITS_CLEAR = 0x01
    }

    public enum PIN_BLOCK_FORMAT
    {
        ISO0 = 0x00,
        ISO1 = 0x01,
        ISO3 = 0x03,
        ISO4 = 0x04,
        ECB = 0x05
    }
}

namespace MMXNET
{
    public enum MMXConnectionType
    {
        MMXConnectionTypeNone,
        MMXConnectionTypeSerialPort,
        MMXConnectionTypeUSB,
        MMXConnectionTypeRNDIS
    }

    public enum MMXConnectionState
    {
        MMXConnectionStateConnected
    }
}
