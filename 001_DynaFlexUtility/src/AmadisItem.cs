using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Excel2TLVAPI;
using Newtonsoft.Json;

namespace DynaFlexUtility
{
    /// <summary>The kinds of configuration item, by the names the library's summaries use.</summary>
    public enum MTDynaFlexSDKFileType
    {
        TERMINAL,
        PROCESSING,
        ENTRY_POINT,
        CAKEYS,
        VISA,
        AMEX,
        PROPERTY
    }

    /// <summary>
    /// One item of a converted configuration: a device file (TERMINAL ... AMEX) or a property.
    /// A file's data is its content with the device file header, its ID the file's C1 value.
    /// </summary>
    public class AmadisItem
    {
        public const string AMADIS_ITEM_TYPE_PROPERTY = "PROPERTY";

        public string Type { get; }
        public string Name { get; }
        public string ID { get; }
        public string Description { get; }
        public int Size => mData.Length;
        public bool hasData { get; }

        private readonly string mSummaryId;
        private readonly string mHash;
        private readonly byte[] mData;
        private readonly PROPERTY mProperty;

        /// <summary>From one of the library's file objects.</summary>
        public AmadisItem(object file) : this(fileType(file), (string)((dynamic)file).GetFileID().ToString(), (bool)((dynamic)file).HasData(),
            (string)((dynamic)file).GetHashValue(), (string)((dynamic)file).GetDataWithTelsaLioHeader())
        {
        }

        public AmadisItem(PROPERTY property)
        {
            mProperty = property;
            Type = AMADIS_ITEM_TYPE_PROPERTY;
            Name = property.Tag;
            ID = property.OID.OID_Formated;
            mSummaryId = ID;
            Description = property.Description;
            mData = utils.HexStringToByteArray(utils.removeSpaces(property.Value));
            hasData = mData.Length > 0;
        }

        private AmadisItem(MTDynaFlexSDKFileType type, string fileId, bool bHasData, string hash, string data)
        {
            Type = type.ToString();
            Name = Type;
            Description = Type;
            mSummaryId = fileId;
            ID = "00000" + fileId + "00";
            hasData = bHasData;
            mHash = hash;
            mData = utils.HexStringToByteArray(data ?? "");
        }

        private static MTDynaFlexSDKFileType fileType(object file)
        {
            switch (file)
            {
                case TERMINAL _: return MTDynaFlexSDKFileType.TERMINAL;
                case PROCESSING _: return MTDynaFlexSDKFileType.PROCESSING;
                case ENTRY_POINT _: return MTDynaFlexSDKFileType.ENTRY_POINT;
                case CAKEYS _: return MTDynaFlexSDKFileType.CAKEYS;
                case VisaDRL _: return MTDynaFlexSDKFileType.VISA;
                case AmexDRL _: return MTDynaFlexSDKFileType.AMEX;
                default: throw new ArgumentException("Not a configuration file: " + file);
            }
        }

        /// <summary>
        /// An entry of the library's XML or JSON summary: a file when the description names a file
        /// kind, otherwise a property whose id is its formatted OID ("E2.E3.E4.E5.C6"; the function
        /// field is not in the summary and reads as 00).
        /// </summary>
        internal static AmadisItem fromSummary(string id, string description, bool bHasData, string hash, string data)
        {
            if (Enum.TryParse(description, out MTDynaFlexSDKFileType type) && type != MTDynaFlexSDKFileType.PROPERTY)
                return new AmadisItem(type, id, bHasData, hash, data);
            string oid = "00" + string.Concat(Regex.Matches(id ?? "", @"\d+").Select(m => m.Value.PadLeft(2, '0')));
            return new AmadisItem(new PROPERTY { Tag = description, Description = description, OID = new OID(oid), Value = data ?? "" });
        }

        public byte[] getDataBytes() => mData;

        public PROPERTY getPROPERTY() => mProperty;

        /// <summary>The item as a file element of the library's XML summary.</summary>
        public string getExport_XML()
        {
            return new XElement("file",
                new XAttribute("id", mSummaryId),
                new XAttribute("description", Description),
                new XAttribute("hasData", hasData),
                new XElement("hash", mHash),
                new XElement("data", utils.ByteArrayToHexString(mData))).ToString();
        }

        /// <summary>The item as an entry of the library's JSON summary.</summary>
        public string getExport_JSON()
        {
            return JsonConvert.SerializeObject(new JsonData(mSummaryId, Description, hasData, mHash, utils.ByteArrayToHexString(mData)));
        }

        /// <summary>
        /// Writes the data to the file; with no file name, to "Description-ID.bin" in the folder.
        /// </summary>
        public bool saveToFile(string filePath, string folder = "")
        {
            try
            {
                if (string.IsNullOrEmpty(filePath))
                    filePath = Path.Combine(folder, Description + "-" + ID + ".bin");
                File.WriteAllBytes(filePath, mData);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
