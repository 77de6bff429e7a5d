// Stand-in for the device SDK: the enums the apps name. Where two apps spell one member two
// ways, the second is an alias of the first.
namespace MTUSDKNET
{
    public enum ConnectionState
    {
        CONNECTING,
        CONNECTED,
        DISCONNECTING,
        DISCONNECTED
    }

    public enum ConnectionType
    {
        ConnectionTypeUSB
    }

    public enum DeviceType
    {
        MTSCRA,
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
        EVENT_STATE = DEVICE_REPORT,
        EVENT_RECEIVED = DEVICE_RESPONSE,
        EVENT_EXTENDED = DEVICE_EXTENDED_RESPONSE,
        EVENT_NOTIFICATION = DEVICE_NOTIFICATION
    }

    public enum StatusCode
    {
        SC_OK,
        SC_TIMEOUT,
        SC_NOT_AVAILABLE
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
        OFFLINE_DETAIL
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
        eScanBarCode
    }

    public enum FeatureStatus
    {
        Idle,
        Active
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
