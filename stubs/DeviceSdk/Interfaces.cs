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
        DeviceCapabilities getCapabilities();
        bool startTransaction(ITransaction transaction);
        bool cancelTransaction();
        bool sendAuthorization(IData data);
        bool sendSelection(IData data);
        bool requestPIN(PINRequest pinRequest);
        bool requestPAN(PANRequest panRequest, PINRequest pinRequest);
        bool requestSignature(byte timeout);
        bool sendNFCCommand(IData command, bool lastCommand, bool encrypt);
        bool sendClassicNFCCommand(IData command, bool lastCommand, bool encrypt);
        bool sendDESFireNFCCommand(IData command, bool lastCommand, bool encrypt);
        bool updateFirmware(IConfigurationCallback callback);
        bool updatePinPadFirmware(IConfigurationCallback callback);
    }

    public interface IDeviceControl
    {
        bool open();
        bool close();
        IResult sendSync(IData data);
        bool startBarCodeReader(byte timeout, byte encryptionMode);
        bool stopBarCodeReader();
        bool send(IData data);
        bool sendExtendedCommand(IData data);
        bool displayMessage(byte messageID, byte timeout);
        bool showImage(byte imageID);
        bool showImage(ImageData imageData, byte timeout);
        bool showBarCode(BarCodeRequest request, byte timeout, IData prompt);
        bool deviceReset();
        bool showUIPageWithTextLines(byte timeout, string line1, string line2, string line3, string line4, string line5, byte middleButtonText);
        bool showUIPageWithTextButtons(byte timeout, byte title, byte button1, byte button2, byte button3, byte button4, byte button5, byte button6,
            byte leftButtonText, byte middleButtonText, byte rightButtonText, byte leftButtonColor, byte middleButtonColor, byte rightButtonColor);
        bool showUIPageWithAmountButtons(byte timeout, byte title, string amount1, string amount2, string amount3, string amount4, string amount5, string amount6,
            byte leftButtonText, byte middleButtonText, byte rightButtonText, byte leftButtonColor, byte middleButtonColor, byte rightButtonColor);
        bool showUIPageWithImage(byte timeout, byte title, byte rightButtonText, int x, int y, byte[] image);
    }

    public interface IDeviceConfiguration
    {
        string getDeviceInfo(InfoType infoType);
        int updateFirmware(ushort firmwareType, byte[] data, IConfigurationCallback callback);
        byte[] getConfigInfo(byte configType, byte[] data);
        int setConfigInfo(byte configType, byte[] data, IConfigurationCallback callback);
        byte[] getKeyInfo(byte keyInfoType, byte[] data);
        int getFile(byte[] fileID, IConfigurationCallback callback);
        int sendFile(byte[] fileID, byte[] data, IConfigurationCallback callback);
        int sendSecureFile(byte[] fileID, byte[] data, IConfigurationCallback callback);
        int sendImage(byte imageID, byte[] data, IConfigurationCallback callback);
        int setDisplayImage(byte imageID);
    }
}
