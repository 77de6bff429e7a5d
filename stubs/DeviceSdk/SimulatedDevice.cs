// Stand-in for the device SDK: CoreAPI and the simulated device behind it. The device keeps its
// state in memory and raises its events to subscribers on a worker thread, one after another, as
// a real device link would.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace MTUSDKNET
{
    public static class CoreAPI
    {
        private static readonly List<IDevice> mDevices = new List<IDevice>
        {
            new SimulatedDevice(DeviceType.MMS, ConnectionType.ConnectionTypeUSB, "USB", "Simulated Reader", "Simulated Reader SIM00001", "SIM00001")
        };

        /// <summary>A simulated device at the address given; nothing is dialled.</summary>
        public static IDevice createDevice(DeviceType deviceType, ConnectionType connectionType, string address, string model, string name, string serial, CertificateInfo certificateInfo)
        {
            if (string.IsNullOrEmpty(serial))
                serial = "SIM00002";
            if (string.IsNullOrEmpty(name))
                name = model + " " + connectionType + " " + address;
            return new SimulatedDevice(deviceType, connectionType, address, model, name, serial, certificateInfo);
        }

        /// <summary>The one simulated USB device; the same object on every scan.</summary>
        public static List<IDevice> getDeviceList(DeviceType deviceType)
        {
            return new List<IDevice>(mDevices);
        }
    }

    internal partial class SimulatedDevice : IDevice, IDeviceControl, IDeviceConfiguration
    {
        /// <summary>The text the simulated scanner sees; unset, a scan reads nothing.</summary>
        internal const string BARCODE_SETTING = "DEVICE_SIM_BARCODE";

        private readonly object mLock = new object();
        private readonly List<IEventSubscriber> mSubscribers = new List<IEventSubscriber>();
        private readonly Dictionary<InfoType, string> mInfo = new Dictionary<InfoType, string>();
        private readonly ConnectionInfo mConnectionInfo;
        private readonly DeviceInfo mDeviceInfo;
        private readonly CertificateInfo mCertificate;
        private ConnectionState mState = ConnectionState.DISCONNECTED;
        private Task mEvents = Task.CompletedTask;
        private CancellationTokenSource mScan;
        private int mKsnCounter;

        public SimulatedDevice(DeviceType deviceType, ConnectionType connectionType, string address, string model, string name, string serial, CertificateInfo certificate = null)
        {
            Name = name;
            mCertificate = certificate;
            mConnectionInfo = new ConnectionInfo(deviceType, connectionType, address);
            mDeviceInfo = new DeviceInfo(name, model, serial);
            mInfo[InfoType.BASIC] = model + " " + serial;
            mInfo[InfoType.FIRMWARE_VERSION] = "SIM-FW 1.00";
            mInfo[InfoType.FIRMWARE_HASH] = Convert.ToHexString(SHA256.HashData(new byte[0]));
            mInfo[InfoType.SERIAL_NUMBER] = serial;
            mInfo[InfoType.BOOT2_VERSION] = "SIM-BOOT 1.00";
            mInfo[InfoType.CAPABILITY_STRING] = "MSR,CHIP,CONTACTLESS,BARCODE,NFC";
            mInfo[InfoType.TAMPER_STATUS] = "No tamper";
            mInfo[InfoType.OPERATION_STATUS] = "Operational";
            mInfo[InfoType.OFFLINE_DETAIL] = "None";
            mInfo[InfoType.BOOT0] = "SIM-BOOT0 1.00";
            // The hardware configuration: version, then one byte each for external flash, RAM,
            // EEPROM, processor, MSR, chip, bar code, contactless, battery, PMIC, USB, RS232,
            // Ethernet, Wi-Fi, BLE, LCD, touch, LED, buzzer and button.
            mConfig["E2.E1.E1.E1.C4"] = new byte[] { 1, 1, 1, 1, 1, 1, 1, 1, 1, 0, 1, 1, 0, 0, 1, 0, 1, 1, 1, 1, 1 };
            // The info read by OID, as ASCII: firmware version, serial number, boot version and
            // name under E2.E1.E1.E1.Cn, then the EMV kernel, contact and contactless level 2 and
            // configuration versions under E2.E1.E2.E1.Cn.
            string[] firmware = { mInfo[InfoType.FIRMWARE_VERSION], serial, mInfo[InfoType.BOOT2_VERSION], null, name };
            string[] emv = { "SIM-EMV 1.00", "SIM-L2 CONTACT 1.00", "SIM-L2 CONTACTLESS 1.00", "SIM-CONFIG 1.00" };
            for (int i = 0; i < firmware.Length; i++)
                if (firmware[i] != null)
                    mConfig["E2.E1.E1.E1.C" + (i + 1)] = Encoding.ASCII.GetBytes(firmware[i]);
            for (int i = 0; i < emv.Length; i++)
                mConfig["E2.E1.E2.E1.C" + (i + 1)] = Encoding.ASCII.GetBytes(emv[i]);
        }

        public string Name { get; }

        public override string ToString() => Name;

        public ConnectionState getConnectionState() => mState;
        public ConnectionInfo getConnectionInfo() => mConnectionInfo;
        public DeviceInfo getDeviceInfo() => mDeviceInfo;
        public IDeviceControl getDeviceControl() => this;
        public IDeviceConfiguration getDeviceConfiguration() => this;

        public bool subscribeAll(IEventSubscriber subscriber)
        {
            lock (mLock)
            {
                if (!mSubscribers.Contains(subscriber))
                    mSubscribers.Add(subscriber);
            }
            return true;
        }

        public bool unsubscribeAll(IEventSubscriber subscriber)
        {
            lock (mLock)
                return mSubscribers.Remove(subscriber);
        }

        /// <summary>Queues an event; events reach the subscribers in the order raised.</summary>
        protected void raise(EventType eventType, IData data, int delayMs = 0)
        {
            lock (mLock)
            {
                mEvents = mEvents.ContinueWith(async _ =>
                {
                    if (delayMs > 0)
                        await Task.Delay(delayMs);
                    deliver(eventType, data);
                }).Unwrap();
            }
        }

        /// <summary>Hands an event to the subscribers at once, on the caller's thread.</summary>
        protected void deliver(EventType eventType, IData data)
        {
            IEventSubscriber[] subscribers;
            lock (mLock)
                subscribers = mSubscribers.ToArray();
            foreach (IEventSubscriber s in subscribers)
                s.OnEvent(eventType, data);
        }

        private class TextData : IData
        {
            public TextData(string text) { StringValue = text; ByteArray = Encoding.UTF8.GetBytes(text); }
            public string StringValue { get; }
            public byte[] ByteArray { get; }
        }

        protected static IData Text(string text) => new TextData(text);

        public bool open()
        {
            if (mState == ConnectionState.CONNECTED)
                return true;
            mState = ConnectionState.CONNECTING;
            raise(EventType.DEVICE_REPORT, Text(ConnectionStateBuilder.GetString(ConnectionState.CONNECTING)));
            if (!clientCertificateOpens())
            {
                setStateWhenDelivered(ConnectionState.DISCONNECTED);
                return false;
            }
            setStateWhenDelivered(ConnectionState.CONNECTED);
            presentIdle();
            return true;
        }

        /// <summary>A client certificate, when given, must open with its password and hold its key, as a TLS client's must.</summary>
        private bool clientCertificateOpens()
        {
            if (mCertificate == null)
                return true;
            try
            {
                using X509Certificate2 certificate = X509CertificateLoader.LoadPkcs12(mCertificate.Data, mCertificate.Password);
                if (certificate.HasPrivateKey)
                    return true;
                log("Client certificate has no private key", MagTek.LoggerFlags.Error);
            }
            catch (CryptographicException ex)
            {
                log("Client certificate cannot be opened: " + ex.Message, MagTek.LoggerFlags.Error);
            }
            return false;
        }

        public bool close()
        {
            if (mState == ConnectionState.DISCONNECTED)
                return true;
            stopBarCodeReader();
            mState = ConnectionState.DISCONNECTING;
            raise(EventType.DEVICE_REPORT, Text(ConnectionStateBuilder.GetString(ConnectionState.DISCONNECTING)));
            setStateWhenDelivered(ConnectionState.DISCONNECTED);
            return true;
        }

        /// <summary>The state changes just before its event is delivered.</summary>
        private void setStateWhenDelivered(ConnectionState state)
        {
            lock (mLock)
                mEvents = mEvents.ContinueWith(async _ => { await Task.Delay(50); mState = state; }).Unwrap();
            raise(EventType.DEVICE_REPORT, Text(ConnectionStateBuilder.GetString(state)));
        }

        /// <summary>
        /// A command is answered with status 00 followed by the command it answers.
        /// </summary>
        public IResult sendSync(IData data)
        {
            if (mState != ConnectionState.CONNECTED)
                return new Result(StatusCode.SC_NOT_AVAILABLE);
            byte[] command = data?.ByteArray ?? new byte[0];
            if (command.Length == 0)
                return new Result(StatusCode.SC_TIMEOUT);
            byte[] reply = new byte[command.Length + 1];
            command.CopyTo(reply, 1);
            return new Result(StatusCode.SC_OK, new BaseData(reply));
        }

        public string getDeviceInfo(InfoType infoType)
        {
            lock (mLock)
                return mInfo.TryGetValue(infoType, out string value) ? value : "";
        }

        /// <summary>
        /// Loads the image in steps of ten percent, then reports the result; the image's SHA-256
        /// becomes the firmware hash. Without a link or an image the load fails.
        /// </summary>
        public int updateFirmware(ushort firmwareType, byte[] data, IConfigurationCallback callback)
        {
            Task.Run(async () =>
            {
                if (mState != ConnectionState.CONNECTED || data == null || data.Length == 0)
                {
                    callback?.OnResult(StatusCode.FAILURE, null);
                    return;
                }
                for (int progress = 0; progress <= 100; progress += 10)
                {
                    callback?.OnProgress(progress);
                    await Task.Delay(100);
                }
                lock (mLock)
                    mInfo[InfoType.FIRMWARE_HASH] = Convert.ToHexString(SHA256.HashData(data));
                callback?.OnResult(StatusCode.SC_OK, null);
                // The device restarts to run the new image, and its link drops.
                close();
            });
            return 0;
        }

        /// <summary>
        /// Arms the scanner. The scanner sees the text in the DEVICE_SIM_BARCODE setting; with
        /// nothing to read the scan ends Idle after the timeout (0: when stopped).
        /// </summary>
        public bool startBarCodeReader(byte timeout, byte encryptionMode)
        {
            if (mState != ConnectionState.CONNECTED)
                return false;
            var scan = new CancellationTokenSource();
            Interlocked.Exchange(ref mScan, scan)?.Cancel();
            feature(DeviceFeature.eScanBarCode, FeatureStatus.Active);
            string seen = Environment.GetEnvironmentVariable(BARCODE_SETTING);
            Task.Run(async () =>
            {
                try
                {
                    if (string.IsNullOrEmpty(seen))
                        await Task.Delay(timeout == 0 ? Timeout.Infinite : timeout * 1000, scan.Token);
                    else
                        raise(EventType.BAR_CODE_DATA, new BaseData(buildBarCode(Encoding.UTF8.GetBytes(seen), encryptionMode)), 300);
                }
                catch (TaskCanceledException)
                {
                }
                feature(DeviceFeature.eScanBarCode, FeatureStatus.Idle);
            });
            return true;
        }

        public bool stopBarCodeReader()
        {
            Interlocked.Exchange(ref mScan, null)?.Cancel();
            return true;
        }

        /// <summary>
        /// Encrypted scans carry a KSN (serial and counter) and the data under AES with a key
        /// derived from that KSN.
        /// </summary>
        private byte[] buildBarCode(byte[] data, byte encryptionMode)
        {
            if (encryptionMode == 0)
                return BarCodeDataBuilder.GetBytes(data);
            byte[] ksn = nextKSN();
            return BarCodeDataBuilder.GetBytes(encryptionMode, ksn, encrypt(ksn, data));
        }
    }
}
