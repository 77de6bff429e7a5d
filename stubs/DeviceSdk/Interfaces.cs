// Stand-in for the device SDK: the interfaces the apps implement and call.
namespace MTUSDKNET
{
    public interface IData
    {
        string StringValue { get; }
        byte[] ByteArray { get; }
    }

    public interface IResult
    {
        StatusCode Status { get; }
        IData Data { get; }
    }

    public interface IEventSubscriber
    {
        void OnEvent(EventType eventType, IData data);
    }

    public interface IConfigurationCallback
    {
        void OnProgress(int progress);
        void OnResult(StatusCode status, byte[] data);
        IResult OnCalculateMAC(byte macType, byte[] data);
    }

    public interface IDevice
    {
        string Name { get; }
        ConnectionState getConnectionState();
        ConnectionInfo getConnectionInfo();
        DeviceInfo getDeviceInfo();
        IDeviceControl getDeviceControl();
        IDeviceConfiguration getDeviceConfiguration();
        bool subscribeAll(IEventSubscriber subscriber);
        bool unsubscribeAll(IEventSubscriber subscriber);
    }

    public interface IDeviceControl
    {
        bool open();
        bool close();
        IResult sendSync(IData data);
        bool startBarCodeReader(byte timeout, byte encryptionMode);
        bool stopBarCodeReader();
    }

    public interface IDeviceConfiguration
    {
        string getDeviceInfo(InfoType infoType);
        int updateFirmware(ushort firmwareType, byte[] data, IConfigurationCallback callback);
    }
}
