using System;
using Excel2TLVAPI;
using Excel2TLVAPI.Common;
using MTUSDKNET;

namespace DynaFlexUtility
{
    /// <summary>
    /// One device setting, read and written by its OID through the device configuration. The OID
    /// (12 digits, or a tag path such as "E1.E2.C3") becomes the tag path; the value is the hex
    /// of the innermost tag.
    /// </summary>
    public class DynaFlexConfigItem
    {
        private readonly byte mConfigType;

        public string mName;
        public string mOIDTagString;
        private readonly IDevice mDevice;
        private readonly int mAccess;
        private readonly MainWindow mWindow;

        public DynaFlexConfigItem(IDevice device, string name, string oid, MainWindow window)
            : this(device, name, oid, (int)OID.ACCESS_LEVEL.READ_WRITE, window)
        {
        }

        public DynaFlexConfigItem(IDevice device, string name, string oid, int access, MainWindow window)
        {
            mDevice = device;
            mName = name;
            mOIDTagString = utils.getOIDFormattedString(oid);
            // The function field of a 12-digit OID is the configuration type.
            mConfigType = System.Text.RegularExpressions.Regex.IsMatch(oid ?? "", @"^[0-9A-Fa-f]{12}$") ? byte.Parse(oid.Substring(0, 2)) : (byte)1;
            mAccess = access;
            mWindow = window;
        }

        private IDeviceConfiguration configuration()
        {
            IDeviceConfiguration cfg = mDevice?.getDeviceConfiguration();
            if (cfg == null)
                throw new InvalidOperationException("No device.");
            return cfg;
        }

        /// <summary>The setting's value as hex; "" when the device has none.</summary>
        public string Get()
        {
            byte[] request = utils.HexStringToByteArray(TLV.buildTagString(mOIDTagString, ""));
            byte[] response = configuration().getConfigInfo(mConfigType, request);
            if (response == null)
                return "";
            string value = utils.ByteArrayToHexString(response);
            foreach (string tag in mOIDTagString.Split('.'))
            {
                value = TLV.getTagValue(TLV.parseTLVData(value), tag);
                if (value == null)
                    return "";
            }
            return value;
        }

        /// <summary>Writes the hex value; the device's result goes to the window.</summary>
        public int Set(string hex)
        {
            if (mAccess == (int)OID.ACCESS_LEVEL.READ_ONLY)
                throw new InvalidOperationException(mName + " is read-only.");
            // An odd number of hex digits is read with a leading 0 ("C" is the byte 0C).
            string value = utils.removeSpaces(hex);
            byte[] data = utils.HexStringToByteArray(TLV.buildTagString(mOIDTagString, value.PadLeft(value.Length + value.Length % 2, '0')));
            return configuration().setConfigInfo(mConfigType, data, mWindow);
        }

        /// <summary>Writes the value as a field of maxLen bytes, zero-filled after the value.</summary>
        public int Set(string hex, int maxLen)
        {
            string value = utils.removeSpaces(hex);
            if (value.Length > maxLen * 2)
                throw new ArgumentException(string.Format("{0} takes at most {1} bytes.", mName, maxLen));
            return Set(value.PadRight(maxLen * 2, '0'));
        }
    }
}
