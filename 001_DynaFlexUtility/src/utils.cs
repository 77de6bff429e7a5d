using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Excel2TLVAPI;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;

namespace DynaFlexUtility
{
    /// <summary>
    /// Text, hex, file dialog and configuration file helpers; the hex conversions come from the
    /// library's utils.
    /// </summary>
    public class utils : Excel2TLVAPI.Common.utils
    {
        public static string HexToASCIIString(string hex)
        {
            return Encoding.ASCII.GetString(HexStringToByteArray(removeSpaces(hex))).TrimEnd('\0');
        }

        public static string ASCIIStringToHex(string text)
        {
            return ByteArrayToHexString(Encoding.ASCII.GetBytes(text ?? ""));
        }

        public static bool stringEqual(string a, string b, bool ignoreCase = false)
        {
            return string.Equals(a, b, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
        }

        public static string removeSpaces(string text)
        {
            return Regex.Replace(text ?? "", @"\s+", "");
        }

        /// <summary>"9F0206" gives "9F 02 06".</summary>
        public static string insertSpaceToData(string hex)
        {
            return Regex.Replace(hex ?? "", "(..)(?!$)", "$1 ");
        }

        /// <summary>
        /// The tag path of an OID as the device reads it ("E1.E2.C3"): the 12-digit form
        /// (function and five fields) and plain numbers ("1.2.3") are turned into the path;
        /// a path is kept as it is.
        /// </summary>
        public static string getOIDFormattedString(string oid)
        {
            string s = removeSpaces(oid).ToUpper();
            if (Regex.IsMatch(s, @"^[0-9A-Fa-f]{12}$"))
                return new OID(s).OID_Formated;
            string[] parts = s.Split('.');
            if (parts.All(p => Regex.IsMatch(p, @"^\d{1,2}$")))
                return string.Join(".", parts.Select((p, i) => (i == parts.Length - 1 ? "C" : "E") + p));
            return s;
        }

        public static void launchWebPage(string url)
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }

        private static readonly Dictionary<BROWSE_FILE_FILTER, string> mFilters = new Dictionary<BROWSE_FILE_FILTER, string>
        {
            { BROWSE_FILE_FILTER.ALL_FILES, "All files (*.*)|*.*" },
            { BROWSE_FILE_FILTER.EXCEL, "Excel files (*.xlsx;*.xls)|*.xlsx;*.xls|XML files (*.xml)|*.xml|JSON files (*.json)|*.json|All files (*.*)|*.*" },
            { BROWSE_FILE_FILTER.BITMAP, "Bitmap files (*.bmp)|*.bmp|All files (*.*)|*.*" },
            { BROWSE_FILE_FILTER.BINARY, "Binary files (*.bin)|*.bin|All files (*.*)|*.*" },
            { BROWSE_FILE_FILTER.XML, "XML files (*.xml)|*.xml" },
            { BROWSE_FILE_FILTER.JSON, "JSON files (*.json)|*.json" },
            { BROWSE_FILE_FILTER.PKCS12, "PKCS12 files (*.p12;*.pfx)|*.p12;*.pfx|All files (*.*)|*.*" },
            { BROWSE_FILE_FILTER.CERT, "Certificate files (*.pem;*.crt;*.cer;*.der)|*.pem;*.crt;*.cer;*.der|All files (*.*)|*.*" }
        };

        /// <summary>The chosen file, or "" when the dialog is cancelled.</summary>
        public static string browseFile(BROWSE_FILE_FILTER filter)
        {
            OpenFileDialog dlg = new OpenFileDialog { Filter = mFilters[filter] };
            return dlg.ShowDialog() == true ? dlg.FileName : "";
        }

        public static string browseSaveFile(string fileName)
        {
            SaveFileDialog dlg = new SaveFileDialog { FileName = fileName, Filter = "All files (*.*)|*.*" };
            return dlg.ShowDialog() == true ? dlg.FileName : "";
        }

        public static string browseForFolder(string startFolder = "")
        {
            OpenFolderDialog dlg = new OpenFolderDialog();
            if (!string.IsNullOrEmpty(startFolder))
                dlg.InitialDirectory = startFolder;
            return dlg.ShowDialog() == true ? dlg.FolderName : "";
        }

        /// <summary>The items of an XML summary as the library writes it (doc / file elements).</summary>
        public static List<AmadisItem> convertConfig_XML(string path)
        {
            return XDocument.Load(path).Root.Elements("file").Select(f => AmadisItem.fromSummary(
                (string)f.Attribute("id"), (string)f.Attribute("description"), (bool?)f.Attribute("hasData") ?? false,
                (string)f.Element("hash"), (string)f.Element("data"))).ToList();
        }

        /// <summary>The items of a JSON summary as the library writes it (fileid, description, hasData, hash, data).</summary>
        public static List<AmadisItem> convertConfig_JSON(string path)
        {
            return JArray.Parse(File.ReadAllText(path)).Select(j => AmadisItem.fromSummary(
                (string)j["fileid"], (string)j["description"], (bool?)j["hasData"] ?? false,
                (string)j["hash"], (string)j["data"])).ToList();
        }
    }
}
