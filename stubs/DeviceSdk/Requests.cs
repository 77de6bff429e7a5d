// Stand-in for the device SDK: the transaction and request objects the apps build, and the
// builders that read the data the simulated device sends back.
using System;
using System.Collections.Generic;
using System.Linq;

namespace MTUSDKNET
{
    public interface ITransaction
    {
        string Amount { get; set; }
        string CashBack { get; set; }
        string TaxAmount { get; set; }
        byte Timeout { get; set; }
        byte TransactionType { get; set; }
        bool QuickChip { get; set; }
        bool EMVOnly { get; set; }
        bool PreventMSRSignatureForCardWithICC { get; set; }
        bool SuppressThankYouMessage { get; set; }
        bool DisplayAmountForQuickChip { get; set; }
        byte[] CurrencyCode { get; set; }
        byte[] CurrencyExponent { get; set; }
        byte[] MerchantID { get; set; }
        byte[] MerchantCategory { get; set; }
        byte[] MerchantCustomData { get; set; }
        byte TipMode { get; set; }
        byte Tip1DisplayMode { get; set; }
        byte Tip2DisplayMode { get; set; }
        byte Tip3DisplayMode { get; set; }
        byte Tip4DisplayMode { get; set; }
        byte Tip5DisplayMode { get; set; }
        byte Tip6DisplayMode { get; set; }
        string Tip1Value { get; set; }
        string Tip2Value { get; set; }
        string Tip3Value { get; set; }
        string Tip4Value { get; set; }
        string Tip5Value { get; set; }
        string Tip6Value { get; set; }
        VASMode AppleVASMode { get; set; }
        VASProtocol AppleVASProtocol { get; set; }
        byte FunctionalButtonRightOption { get; set; }
        byte OverrideFinalTransactionMessage { get; set; }
        byte ManualEntryType { get; set; }
        byte ManualEntryFormat { get; set; }
        byte ManualEntrySound { get; set; }
        List<PaymentMethod> PaymentMethods { get; set; }
    }

    public class Transaction : ITransaction
    {
        public string Amount { get; set; } = "0.00";
        public string CashBack { get; set; } = "0";
        public string TaxAmount { get; set; }
        public byte Timeout { get; set; } = 60;
        public byte TransactionType { get; set; }
        public bool QuickChip { get; set; }
        public bool EMVOnly { get; set; }
        public bool PreventMSRSignatureForCardWithICC { get; set; }
        public bool SuppressThankYouMessage { get; set; }
        public bool DisplayAmountForQuickChip { get; set; }
        public byte[] CurrencyCode { get; set; } = { 0x08, 0x40 };
        public byte[] CurrencyExponent { get; set; }
        public byte[] MerchantID { get; set; }
        public byte[] MerchantCategory { get; set; }
        public byte[] MerchantCustomData { get; set; }
        public byte TipMode { get; set; }
        public byte Tip1DisplayMode { get; set; }
        public byte Tip2DisplayMode { get; set; }
        public byte Tip3DisplayMode { get; set; }
        public byte Tip4DisplayMode { get; set; }
        public byte Tip5DisplayMode { get; set; }
        public byte Tip6DisplayMode { get; set; }
        public string Tip1Value { get; set; }
        public string Tip2Value { get; set; }
        public string Tip3Value { get; set; }
        public string Tip4Value { get; set; }
        public string Tip5Value { get; set; }
        public string Tip6Value { get; set; }
        public VASMode AppleVASMode { get; set; }
        public VASProtocol AppleVASProtocol { get; set; }
        public byte FunctionalButtonRightOption { get; set; }
        public byte OverrideFinalTransactionMessage { get; set; }
        public byte ManualEntryType { get; set; }
        public byte ManualEntryFormat { get; set; }
        public byte ManualEntrySound { get; set; }
        public List<PaymentMethod> PaymentMethods { get; set; } = new List<PaymentMethod>();
    }

    public static class TransactionBuilder
    {
        public static List<PaymentMethod> GetPaymentMethods(bool msr, bool contact, bool contactless, bool manual)
        {
            var methods = new List<PaymentMethod>();
            if (msr) methods.Add(PaymentMethod.MSR);
            if (contact) methods.Add(PaymentMethod.EMV_CONTACT);
            if (contactless) methods.Add(PaymentMethod.EMV_CONTACTLESS);
            if (manual) methods.Add(PaymentMethod.ManualEntry);
            return methods;
        }
    }

    public class DeviceCapabilities
    {
        public bool Signature { get; set; }
        public List<PaymentMethod> PaymentMethods { get; set; } = new List<PaymentMethod>();
    }

    public class CertificateInfo
    {
        public CertificateInfo(string format, byte[] data, string password)
        {
            Format = format;
            Data = data;
            Password = password;
        }

        public string Format { get; }
        public byte[] Data { get; }
        public string Password { get; }
    }

    public class PINRequest
    {
        public byte Timeout { get; set; } = 30;
        public byte MinLength { get; set; } = 4;
        public byte MaxLength { get; set; } = 12;
        public byte PINMode { get; set; }
        public byte Format { get; set; }
        public string PAN { get; set; }
    }

    public class PANRequest
    {
        public PANRequest(byte timeout, List<PaymentMethod> paymentMethods)
        {
            Timeout = timeout;
            PaymentMethods = paymentMethods ?? new List<PaymentMethod>();
        }

        public byte Timeout { get; }
        public List<PaymentMethod> PaymentMethods { get; }
    }

    public class BarCodeRequest
    {
        public BarCodeRequest(BarCodeType type, BarCodeFormat format, byte[] data)
        {
            Type = type;
            Format = format;
            Data = data;
        }

        public BarCodeType Type { get; }
        public BarCodeFormat Format { get; }
        public byte[] Data { get; }
        public byte[] BackgroundColor { get; set; }
        public byte[] BlockColor { get; set; }
        public byte ErrorCorrection { get; set; }
        public byte MaskPattern { get; set; }
        public byte MinVersion { get; set; }
        public byte MaxVersion { get; set; }
    }

    public class ImageData
    {
        public ImageData(ImageType type, byte[] data)
        {
            Type = type;
            Data = data;
        }

        public ImageType Type { get; }
        public byte[] Data { get; }
        public byte[] BackgroundColor { get; set; }
    }

    /// <summary>Bytes: PIN block format, encryption type, 10-byte KSN, PIN block.</summary>
    public class PINData
    {
        public byte Format { get; set; }
        public byte EncryptionType { get; set; }
        public byte[] KSN { get; set; }
        public byte[] PINBlock { get; set; }
    }

    public static class PINDataBuilder
    {
        public static PINData GetPINData(DeviceType deviceType, byte[] data)
        {
            if (data == null || data.Length < 12)
                return null;
            return new PINData { Format = data[0], EncryptionType = data[1], KSN = data[2..12], PINBlock = data[12..] };
        }
    }

    /// <summary>Bytes: encryption type, 10-byte KSN, encrypted card data.</summary>
    public class PANData
    {
        public byte EncryptionType { get; set; }
        public byte[] KSN { get; set; }
        public byte[] Data { get; set; }
    }

    public static class PANDataBuilder
    {
        public static PANData GetPANData(DeviceType deviceType, byte[] data)
        {
            if (data == null || data.Length < 11)
                return null;
            return new PANData { EncryptionType = data[0], KSN = data[1..11], Data = data[11..] };
        }
    }

    /// <summary>Bytes: 00 + tag data, or 01 + encryption type + 10-byte KSN + encrypted data.</summary>
    public class NFCData
    {
        public bool Encrypted { get; set; }
        public byte EncryptionType { get; set; }
        public byte[] KSN { get; set; }
        public byte[] Data { get; set; }
    }

    /// <summary>Bytes: 00 + response data + 2-byte status word (Response).</summary>
    public class NFCRAPDUData
    {
        public bool Encrypted { get; set; }
        public byte[] Response { get; set; }
        public byte[] Data { get; set; }
    }

    public static class NFCDataBuilder
    {
        public static NFCData GetNFCData(DeviceType deviceType, byte[] data)
        {
            if (data == null || data.Length < 1)
                return null;
            if (data[0] == 0)
                return new NFCData { Encrypted = false, Data = data[1..], KSN = new byte[0] };
            if (data.Length < 12)
                return null;
            return new NFCData { Encrypted = true, EncryptionType = data[1], KSN = data[2..12], Data = data[12..] };
        }

        public static NFCRAPDUData GetNFCRAPDUData(DeviceType deviceType, byte[] data)
        {
            if (data == null || data.Length < 3)
                return null;
            return new NFCRAPDUData { Encrypted = data[0] != 0, Data = data[1..^2], Response = data[^2..] };
        }
    }

    /// <summary>A BER-TLV item, primitive (hex value) or constructed (child items).</summary>
    public class TLVObject
    {
        private readonly string mTag;
        private readonly string mValue;
        private readonly List<TLVObject> mChildren = new List<TLVObject>();

        public TLVObject(string tag) : this(tag, null) { }

        public TLVObject(string tag, string valueHex)
        {
            mTag = tag.ToUpper();
            mValue = valueHex;
        }

        public bool isPrimitiveObject() => (Convert.ToByte(mTag.Substring(0, 2), 16) & 0x20) == 0;
        public string getTagHexString() => mTag;

        public void addTLVObject(TLVObject child) => mChildren.Add(child);

        public List<TLVObject> getValueTLVObjectList() => isPrimitiveObject() ? null : mChildren;

        public string getValueHexString()
        {
            if (mChildren.Count > 0)
                return string.Concat(mChildren.Select(c => MTParser.getHexString(c.getTLVByteArray())));
            return mValue ?? "";
        }

        public byte[] getTLVByteArray()
        {
            byte[] value = MTParser.getByteArrayFromHexString(getValueHexString());
            return MTParser.getByteArrayFromHexString(mTag).Concat(TLVParser.getLengthBytes(value.Length)).Concat(value).ToArray();
        }

        /// <summary>Parses the top-level items of the bytes; constructed items get their children.</summary>
        public static List<TLVObject> parse(byte[] data)
        {
            var list = new List<TLVObject>();
            int pos = 0;
            while (data != null && pos < data.Length)
            {
                int tagStart = pos;
                if ((data[pos++] & 0x1F) == 0x1F)
                    while (pos < data.Length && (data[pos++] & 0x80) != 0) { }
                string tag = MTParser.getHexString(data[tagStart..pos]);
                if (pos >= data.Length)
                    throw new FormatException("TLV data ends inside tag " + tag);
                int len = data[pos++];
                if (len > 0x80)
                {
                    int count = len & 0x7F;
                    len = 0;
                    for (int i = 0; i < count; i++)
                        len = (len << 8) | data[pos++];
                }
                if (pos + len > data.Length)
                    throw new FormatException("TLV data is too short for tag " + tag);
                byte[] value = data[pos..(pos + len)];
                pos += len;
                var item = new TLVObject(tag, MTParser.getHexString(value));
                if (!item.isPrimitiveObject())
                    item.mChildren.AddRange(parse(value));
                list.Add(item);
            }
            return list;
        }
    }

    public static class TLVParser
    {
        public static string getHexString(byte[] data) => MTParser.getHexString(data);

        public static byte[] getByteArrayFromASCIIString(string text) => System.Text.Encoding.ASCII.GetBytes(text ?? "");

        internal static byte[] getLengthBytes(int length)
        {
            if (length < 0x80) return new[] { (byte)length };
            if (length <= 0xFF) return new byte[] { 0x81, (byte)length };
            return new byte[] { 0x82, (byte)(length >> 8), (byte)length };
        }
    }
}
