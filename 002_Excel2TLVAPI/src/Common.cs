using System;
using System.Collections.Generic;
using System.Text;

namespace Excel2TLVAPI.Common
{
    /// <summary>
    /// Kinds of log lines sent through SendLog. The files use three families of names for them.
    /// </summary>
    public enum LogType
    {
        Normal,
        Info,
        Trace,
        Error,
        INFO,
        DEBUG,
        ERROR
    }

    public class LogData : EventArgs
    {
        public LogType logType { get; }
        public string log { get; }

        public LogData(LogType _logType, string _log)
        {
            logType = _logType;
            log = _log;
        }
    }

    /// <summary>
    /// One BER-TLV item held as hex text.
    /// </summary>
    public class TLV
    {
        public string Tag { get; set; }
        public string Value { get; set; }
        public int Len { get; set; }

        /// <summary>
        /// A negative length is worked out from the value, two hex characters a byte.
        /// </summary>
        public TLV(string tag, string value, int len = -1)
        {
            Tag = tag ?? "";
            Value = value ?? "";
            Len = len < 0 ? Value.Length / 2 : len;
        }

        /// <summary>
        /// Bit 6 of the first tag byte marks a constructed item.
        /// </summary>
        public bool IsConstructed
        {
            get { return Tag.Length >= 2 && (Convert.ToByte(Tag.Substring(0, 2), 16) & 0x20) != 0; }
        }

        /// <summary>
        /// Tag, BER length of the value, value.
        /// </summary>
        public override string ToString()
        {
            return Tag + buildLength(Value.Length / 2) + Value;
        }

        private static string buildLength(int len)
        {
            if (len < 0x80)
                return len.ToString("X2");
            if (len <= 0xFF)
                return "81" + len.ToString("X2");
            if (len <= 0xFFFF)
                return "82" + len.ToString("X4");
            return "83" + len.ToString("X6");
        }

        /// <summary>
        /// Splits hex text into its top-level TLV items.
        /// </summary>
        public static List<TLV> parseTLVData(string data)
        {
            List<TLV> list = new List<TLV>();
            if (string.IsNullOrEmpty(data))
                return list;

            int pos = 0;
            while (pos + 2 <= data.Length)
            {
                int start = pos;
                byte b = Convert.ToByte(data.Substring(pos, 2), 16);
                pos += 2;
                if ((b & 0x1F) == 0x1F)
                {
                    do
                    {
                        b = Convert.ToByte(data.Substring(pos, 2), 16);
                        pos += 2;
                    } while ((b & 0x80) != 0);
                }
                string tag = data.Substring(start, pos - start).ToUpper();

                int len = Convert.ToByte(data.Substring(pos, 2), 16);
                pos += 2;
                if (len > 0x80)
                {
                    int count = len & 0x7F;
                    len = Convert.ToInt32(data.Substring(pos, count * 2), 16);
                    pos += count * 2;
                }
                if (pos + len * 2 > data.Length)
                    throw new Exception(string.Format("TLV data is too short for tag {0}", tag));

                list.Add(new TLV(tag, data.Substring(pos, len * 2), len));
                pos += len * 2;
            }
            return list;
        }

        public static List<TLV> parseTLVData(byte[] data)
        {
            return parseTLVData(utils.ByteArrayToHexString(data));
        }

        /// <summary>
        /// The value of the first item with the tag, looking inside constructed items too; null
        /// when there is none.
        /// </summary>
        public static string getTagValue(List<TLV> list, string tag)
        {
            foreach (TLV tlv in list)
            {
                if (string.Equals(tlv.Tag, tag, StringComparison.OrdinalIgnoreCase))
                    return tlv.Value;
                if (tlv.IsConstructed)
                {
                    string value = getTagValue(parseTLVData(tlv.Value), tag);
                    if (value != null)
                        return value;
                }
            }
            return null;
        }

        /// <summary>
        /// The hex text of a value under a tag, or under a tag path such as "E1.E2.C3", each tag
        /// wrapping the next: "E1.C3" with "01" gives "E103C30101".
        /// </summary>
        public static string buildTagString(string tag, string value)
        {
            string[] path = tag.Split('.');
            string s = value ?? "";
            for (int i = path.Length - 1; i >= 0; i--)
                s = new TLV(path[i].Trim().ToUpper(), s).ToString();
            return s;
        }

        public static string tlvListToStringFlat(List<TLV> list)
        {
            StringBuilder sb = new StringBuilder();
            foreach (TLV tlv in list)
                sb.Append(tlv.ToString());
            return sb.ToString();
        }
    }

    public class utils
    {
        /// <summary>
        /// Seconds since 1 January 1970 (UTC).
        /// </summary>
        public static uint GetTimeStamp()
        {
            return (uint)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        public static byte[] HexStringToByteArray(string hex)
        {
            if (string.IsNullOrEmpty(hex))
                return new byte[0];
            return Convert.FromHexString(hex);
        }

        public static string ByteArrayToHexString(byte[] data)
        {
            if (data == null)
                return "";
            return Convert.ToHexString(data);
        }
    }

    public class HexEncoding
    {
        /// <summary>
        /// Converts the hex digits of the text to bytes; discarded counts the characters that
        /// were left out: every non-hex character, and a last digit without a pair.
        /// </summary>
        public static byte[] GetBytes(string hexString, out int discarded)
        {
            discarded = 0;
            StringBuilder digits = new StringBuilder();
            foreach (char c in hexString ?? "")
            {
                if (Uri.IsHexDigit(c))
                    digits.Append(c);
                else
                    discarded++;
            }
            if (digits.Length % 2 != 0)
            {
                discarded++;
                digits.Length--;
            }
            return Convert.FromHexString(digits.ToString());
        }
    }
}
