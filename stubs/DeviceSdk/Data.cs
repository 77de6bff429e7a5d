// Stand-in for the device SDK: data holders, parsers and the builders that read the event text
// the simulated device sends.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace MTUSDKNET
{
    public class BaseData : IData
    {
        private readonly byte[] mBytes;
        private readonly string mText;

        /// <summary>Hex text; ByteArray holds its bytes (empty when the text is not hex).</summary>
        public BaseData(string value)
        {
            mText = value ?? "";
            mBytes = MTParser.getByteArrayFromHexString(mText);
        }

        public BaseData(byte[] value)
        {
            mBytes = value ?? new byte[0];
            mText = MTParser.getHexString(mBytes);
        }

        public string StringValue => mText;
        public byte[] ByteArray => mBytes;
    }

    public class Result : IResult
    {
        public Result(StatusCode status) : this(status, null) { }

        public Result(StatusCode status, IData data)
        {
            Status = status;
            Data = data;
        }

        public StatusCode Status { get; }
        public IData Data { get; }
    }

    public class ConnectionInfo
    {
        private readonly DeviceType mDeviceType;
        private readonly ConnectionType mConnectionType;
        private readonly string mAddress;

        public ConnectionInfo(DeviceType deviceType, ConnectionType connectionType, string address)
        {
            mDeviceType = deviceType;
            mConnectionType = connectionType;
            mAddress = address;
        }

        public DeviceType getDeviceType() => mDeviceType;
        public ConnectionType getConnectionType() => mConnectionType;
        public string getAddress() => mAddress;
    }

    public class DeviceInfo
    {
        private readonly string mName, mModel, mSerial;

        public DeviceInfo(string name, string model, string serial)
        {
            mName = name;
            mModel = model;
            mSerial = serial;
        }

        public string getName() => mName;
        public string getModel() => mModel;
        public string getSerial() => mSerial;
    }

    public static class MTParser
    {
        public static string getHexString(byte[] data)
        {
            return data == null ? "" : Convert.ToHexString(data);
        }

        /// <summary>
        /// Every item of the TLV data, constructed ones followed by their children, as a dictionary
        /// with "tag", "len" and "value" (hex).
        /// </summary>
        public static List<Dictionary<string, string>> parseTLV(byte[] data)
        {
            var list = new List<Dictionary<string, string>>();
            void add(List<TLVObject> items)
            {
                foreach (TLVObject item in items)
                {
                    string value = item.getValueHexString();
                    list.Add(new Dictionary<string, string> { ["tag"] = item.getTagHexString(), ["len"] = (value.Length / 2).ToString("X2"), ["value"] = value });
                    if (!item.isPrimitiveObject())
                        add(item.getValueTLVObjectList());
                }
            }
            add(TLVObject.parse(data));
            return list;
        }

        /// <summary>The value of the first item with the tag, or null.</summary>
        public static byte[] getTagByteArrayValue(List<Dictionary<string, string>> parsedTLV, string tag)
        {
            foreach (var item in parsedTLV)
                if (string.Equals(item["tag"], tag, StringComparison.OrdinalIgnoreCase))
                    return getByteArrayFromHexString(item["value"]);
            return null;
        }

        /// <summary>Spaces are ignored; text that is not hex gives an empty array.</summary>
        public static byte[] getByteArrayFromHexString(string hex)
        {
            string s = (hex ?? "").Replace(" ", "");
            if (s.Length % 2 != 0)
                return new byte[0];
            try
            {
                return Convert.FromHexString(s);
            }
            catch (FormatException)
            {
                return new byte[0];
            }
        }
    }

    /// <summary>The simulated device sends the state's name in the state event.</summary>
    public static class ConnectionStateBuilder
    {
        public static ConnectionState GetValue(string value)
        {
            return Enum.Parse<ConnectionState>(value, true);
        }

        internal static string GetString(ConnectionState state) => state.ToString();
    }

    /// <summary>Event text: status,operation,status detail,device detail.</summary>
    public static class OperationStatusBuilder
    {
        internal static string GetString(OperationStatus status, string operation, string statusDetail, string deviceDetail)
        {
            return string.Join(",", status, operation, statusDetail, deviceDetail);
        }

        private static string Field(string value, int index)
        {
            string[] fields = (value ?? "").Split(',');
            return index < fields.Length ? fields[index] : "";
        }

        public static OperationStatus GetStatusCode(string value) => Enum.Parse<OperationStatus>(Field(value, 0), true);
        public static string GetOperationDetail(string value) => Field(value, 1);
        public static string GetStatusDetail(string value) => Field(value, 2);
        public static string GetDeviceDetail(string value) => Field(value, 3);
    }

    /// <summary>
    /// A selection request (EMV_REQUEST): selection type, timeout in seconds, then the title and
    /// the choices as ASCII, each ended by 00. The answer (sendSelection) is status (00 chosen,
    /// 01 cancelled, 02 timed out) and the chosen index.
    /// </summary>
    public static class SelectionRequestBuilder
    {
        private static string[] texts(byte[] data) => Encoding.ASCII.GetString(data, 2, data.Length - 2).Split('\0', StringSplitOptions.RemoveEmptyEntries);

        public static int GetSelectionType(byte[] data) => data[0];
        public static long GetTimeout(byte[] data) => data[1];
        public static string GetTitle(byte[] data) => texts(data)[0];
        public static List<string> GetSelectionList(byte[] data) => new List<string>(texts(data)[1..]);

        internal static byte[] GetBytes(byte selectionType, byte timeout, string title, params string[] choices)
        {
            byte[] text = Encoding.ASCII.GetBytes(string.Concat(new[] { title }.Concat(choices).Select(t => t + "\0")));
            byte[] data = new byte[text.Length + 2];
            data[0] = selectionType;
            data[1] = timeout;
            text.CopyTo(data, 2);
            return data;
        }
    }

    /// <summary>Event text: the status name.</summary>
    public static class TransactionStatusBuilder
    {
        public static TransactionStatus GetStatusCode(string value) => Enum.Parse<TransactionStatus>(value, true);
    }

    /// <summary>Event text: the user event name.</summary>
    public static class UserEventBuilder
    {
        public static UserEvent GetValue(string value) => Enum.Parse<UserEvent>(value, true);
    }

    /// <summary>Event text: event,detail.</summary>
    public static class DeviceEventBuilder
    {
        internal static string GetString(DeviceEvent deviceEvent, string detail) => deviceEvent + "," + detail;

        public static DeviceEvent GetEventValue(string value) => Enum.Parse<DeviceEvent>(value.Split(',')[0], true);

        public static string GetDetail(string value)
        {
            int comma = value.IndexOf(',');
            return comma < 0 ? "" : value.Substring(comma + 1);
        }
    }

    /// <summary>Event text: feature,status.</summary>
    public static class FeatureStatusBuilder
    {
        internal static string GetString(DeviceFeature feature, FeatureStatus status) => feature + "," + status;

        public static DeviceFeature GetDeviceFeature(string value) => Enum.Parse<DeviceFeature>(value.Split(',')[0], true);
        public static FeatureStatus GetFeatureStatus(string value) => Enum.Parse<FeatureStatus>(value.Split(',')[1], true);
    }

    public class BarCodeData
    {
        public byte[] Data { get; set; }
        public bool Encrypted { get; set; }
        public byte[] KSN { get; set; }
        public byte EncryptionType { get; set; }
    }

    /// <summary>
    /// Event bytes: 00 + data for a plain scan; 01 + encryption type + 10-byte KSN + data for an
    /// encrypted one.
    /// </summary>
    public static class BarCodeDataBuilder
    {
        public static BarCodeData GetBarCodeData(DeviceType deviceType, byte[] data)
        {
            if (data == null || data.Length < 1)
                return null;
            if (data[0] == 0)
                return new BarCodeData { Data = data[1..], Encrypted = false, KSN = new byte[0] };
            if (data.Length < 12)
                return null;
            return new BarCodeData { Encrypted = true, EncryptionType = data[1], KSN = data[2..12], Data = data[12..] };
        }

        internal static byte[] GetBytes(byte[] data) => Concat(new byte[] { 0 }, data);

        internal static byte[] GetBytes(byte encryptionType, byte[] ksn, byte[] encrypted) =>
            Concat(new byte[] { 1, encryptionType }, ksn, encrypted);

        private static byte[] Concat(params byte[][] parts)
        {
            int length = 0;
            foreach (byte[] p in parts) length += p.Length;
            byte[] all = new byte[length];
            int pos = 0;
            foreach (byte[] p in parts)
            {
                p.CopyTo(all, pos);
                pos += p.Length;
            }
            return all;
        }
    }
}
