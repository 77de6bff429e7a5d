using System.Collections.Generic;
using Excel2TLVAPI.Common;

namespace DynaFlexUtility
{
    /// <summary>One TLV item of a transaction result, as the result lists show it.</summary>
    public class TagItem
    {
        private static readonly Dictionary<string, string> mNames = new Dictionary<string, string>
        {
            { "4F", "Application Identifier (AID)" },
            { "50", "Application Label" },
            { "57", "Track 2 Equivalent Data" },
            { "5A", "Application PAN" },
            { "5F24", "Application Expiration Date" },
            { "5F2A", "Transaction Currency Code" },
            { "5F34", "PAN Sequence Number" },
            { "82", "Application Interchange Profile" },
            { "84", "Dedicated File Name" },
            { "8A", "Authorisation Response Code" },
            { "95", "Terminal Verification Results" },
            { "9A", "Transaction Date" },
            { "9B", "Transaction Status Information" },
            { "9C", "Transaction Type" },
            { "9F02", "Amount, Authorised" },
            { "9F03", "Amount, Other" },
            { "9F10", "Issuer Application Data" },
            { "9F1A", "Terminal Country Code" },
            { "9F26", "Application Cryptogram" },
            { "9F27", "Cryptogram Information Data" },
            { "9F34", "CVM Results" },
            { "9F36", "Application Transaction Counter" },
            { "9F37", "Unpredictable Number" },
            { "DFDF25", "Device Serial Number" }
        };

        public string Tag { get; }
        public string Length { get; }
        public string Value { get; }
        public string Description { get; }

        public TagItem(TLV tlv)
        {
            Tag = tlv.Tag;
            Length = (tlv.Value.Length / 2).ToString("X2");
            Value = tlv.Value;
            Description = mNames.TryGetValue(tlv.Tag, out string name) ? name : "";
        }
    }
}
