/*
 * Converts an Excel workbook into TLV configuration output and writes one XML and one JSON summary
 * file. RunAndGenerateOutput opens the workbook over OLE DB. GetSheets picks and orders the
 * worksheet names, and FillTableWithData loads each one into a shared DataSet, naming each table
 * after its sheet. Six TLV converters and the PROPERTIES reader then run over that same DataSet,
 * each choosing its own tables by name, and their log events are re-raised through SendLog.
 * Finally, each converter's file id, hash and header-wrapped data, plus one entry per parsed
 * property, go into both output files in the same order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.OleDb;
using System.IO;
using System.Reflection;
using System.Xml.Linq;
using Newtonsoft.Json;
using Excel2TLVAPI.Common;

namespace Excel2TLVAPI
{
    /// <summary>
    /// Plain record for one JSON entry. Newtonsoft serializes its public properties under these
    /// lower-case names, which match the attributes and child elements of each XML "file" element.
    /// </summary>
    public class JsonData
    {
        public string fileid { get; set; }
        public string description { get; set; }
        public bool hasData { get; set; }
        public string hash { get; set; }
        public string data { get; set; }

        public JsonData(string id, string desc, bool bHasData, string _hash, string _data)
        {
            fileid = id;
            description = desc;
            hasData = bHasData;
            hash = _hash;
            data = _data;
        }
    }
    public class Excel2TLVApi : Excel2TLVAPI.Interface.IExcel2TLVApi
    {
        public event EventHandler<LogData> SendLog;
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// The DataSet must be fully loaded before any converter runs, because the converters only
        /// read from it. The returned value is 0 whenever the method returns; failures, including a
        /// workbook that cannot be opened, come out as exceptions. tlvObjects receives the seven
        /// processed objects as plain objects in the order they run, with the PROPERTIES reader
        /// last, so callers must cast them.
        /// </summary>
        public int RunAndGenerateOutput(string inputFile, string inputCfgName, string version, string destinationFolder, out List<object> tlvObjects)
        {
            logger.Info("RunAndGenerateOutput() entered");
            int ret = 0;        // 0-OK else error

            var ds = new DataSet();
            string xmlPath = "";
            string jsonPath = "";
            // The connection stays open only while sheets are listed and read. After the using
            // block the DataSet is the only source of sheet data for the converters.
            using (var conn = new OleDbConnection(GetExcelConnectionString(inputFile)))

            {
                try
                {
                    conn.Open();
                }
                catch (Exception ex)
                {
                    throw new Exception("Excel2TLVApi: Failed to open connection OleDbConnection. Exception = " + ex.Message);
                }
                foreach (var sheet in GetSheets(conn))
                    FillTableWithData(sheet, conn, ds);
            }
            // There are four cases for the output paths. An empty string puts both files beside
            // the input file, and null puts them in the entry executable's folder. A path whose
            // extension contains XML or JSON names that output directly. Anything else is treated
            // as a folder that receives both default-named files.
            if (destinationFolder == "")
            {
                string folder = new FileInfo(inputFile).Directory.FullName;
                if (string.IsNullOrEmpty(folder))
                {
                    xmlPath = "TelsaLio_EMV_data.xml";
                    jsonPath = "TelsaLio_EMV_data.json";
                }
                else
                {
                    xmlPath = Path.Combine(folder, "MagTek_EMV_data.xml");
                    jsonPath = Path.Combine(folder, "MagTek_EMV_data.json");
                }
            }
            else
            {
                // Uses the folder of the entry assembly, so the output location depends on which
                // executable hosts this API, not on the input file.
                if (destinationFolder == null)
                {
                    string executableLocation = new FileInfo(Assembly.GetEntryAssembly().Location).Directory.FullName;
                    xmlPath = Path.Combine(executableLocation, "MagTek_EMV_data.xml");
                    jsonPath = Path.Combine(executableLocation, "MagTek_EMV_data.json");
                } else
                {
                    // For example, "out\cfg.xml" keeps that XML path and derives "out\cfg.json".
                    // destinationFolder is then set to null before the converters are built. In
                    // PROCESSING a null folder turns off its own output file, so naming an
                    // explicit file here suppresses that file, while an empty string keeps it and
                    // places it beside the input.
                    if (Path.GetExtension(destinationFolder).ToUpper().Contains("XML"))
                    {
                        xmlPath = destinationFolder;
                        jsonPath = Path.Combine(Path.GetDirectoryName(destinationFolder), Path.GetFileNameWithoutExtension(destinationFolder) + ".json");
                        destinationFolder = null;
                    }
                    else if (Path.GetExtension(destinationFolder).ToUpper().Contains("JSON"))
                    {
                        jsonPath = destinationFolder;
                        xmlPath = Path.Combine(Path.GetDirectoryName(destinationFolder), Path.GetFileNameWithoutExtension(destinationFolder) + ".xml");
                        destinationFolder = null;
                    }
                    else
                    {
                        // The extension test is case-insensitive and uses Contains, so ".Xml" and
                        // ".json" both match, and any other extension falls through to this folder
                        // case.
                        xmlPath = Path.Combine(destinationFolder, "MagTek_EMV_data.xml");
                        jsonPath = Path.Combine(destinationFolder, "MagTek_EMV_data.json");
                    }
                }
            }
            logger.Info("XmlPath = " + xmlPath);
            SendLog?.Invoke(this, new LogData(LogType.Info, "XmlPath = " + xmlPath));
            logger.Info("JsonPath = " + jsonPath);
            SendLog?.Invoke(this, new LogData(LogType.Info, "JsonPath = " + jsonPath));

            // Each converter is created, subscribed and run in turn. The handler is attached
            // before RunAndGenerateOutputFile, so log messages raised during the run reach
            // SendLog. Every converter gets the same DataSet and picks its own tables by name.
            tlvObjects = new List<object>();
            TERMINAL ct = new TERMINAL(inputFile, inputCfgName, version, destinationFolder);
            ct.SendLog += CTerminal_SendLog;
            ct.RunAndGenerateOutputFile(ds);
            tlvObjects.Add(ct);

            PROCESSING cp = new PROCESSING(inputFile, inputCfgName, version, destinationFolder);
            cp.SendLog += CProcessing_SendLog;
            cp.RunAndGenerateOutputFile(ds);
            tlvObjects.Add(cp);

            ENTRY_POINT ce = new ENTRY_POINT(inputFile, inputCfgName, version, destinationFolder);
            ce.SendLog += CEntryPoint_SendLog;
            ce.RunAndGenerateOutputFile(ds);
            tlvObjects.Add(ce);

            CAKEYS cc = new CAKEYS(inputFile, inputCfgName, version, destinationFolder);
            cc.SendLog += CCAKEYS_SendLog;
            cc.RunAndGenerateOutputFile(ds);
            tlvObjects.Add(cc);

            VisaDRL cv = new VisaDRL(inputFile, inputCfgName, version, destinationFolder);
            cv.SendLog += CVisaDRL_SendLog;
            cv.RunAndGenerateOutputFile(ds);
            tlvObjects.Add(cv);

            AmexDRL ca = new AmexDRL(inputFile, inputCfgName, version, destinationFolder);
            ca.SendLog += CAmexDRL_SendLog;
            ca.RunAndGenerateOutputFile(ds);
            tlvObjects.Add(ca);

            // The PROPERTIES constructor writes a log message before this handler is attached, so
            // that message reaches only NLog and not SendLog.
            PROPERTIES cProp = new PROPERTIES(inputFile);
            cProp.SendLog += CProp_SendLog;
            cProp.Run(ds);
            tlvObjects.Add(cProp);

            // Create the XML file
            var xmlDoc = new XDocument(
                            new XDeclaration("1.0", "", string.Empty),
                            new XElement("doc",
                                new XElement("file",
                                    new XAttribute("id", ct.GetFileID()),
                                    new XAttribute("description", "TERMINAL"),
                                    new XAttribute("hasData", ct.HasData()),
                                    new XElement("hash", ct.GetHashValue()),
                                    new XElement("data", ct.GetDataWithTelsaLioHeader())),
                                new XElement("file",
                                    new XAttribute("id", cp.GetFileID()),
                                    new XAttribute("description", "PROCESSING"),
                                    new XAttribute("hasData", cp.HasData()),
                                    new XElement("hash", cp.GetHashValue()),
                                    new XElement("data", cp.GetDataWithTelsaLioHeader())),
                                new XElement("file",
                                    new XAttribute("id", ce.GetFileID()),
                                    new XAttribute("description", "ENTRY_POINT"),
                                    new XAttribute("hasData", ce.HasData()),
                                    new XElement("hash", ce.GetHashValue()),
                                    new XElement("data", ce.GetDataWithTelsaLioHeader())),
                                new XElement("file",
                                    new XAttribute("id", cc.GetFileID()),
                                    new XAttribute("description", "CAKEYS"),
                                    new XAttribute("hasData", cc.HasData()),
                                    new XElement("hash", cc.GetHashValue()),
                                    new XElement("data", cc.GetDataWithTelsaLioHeader())),
                                new XElement("file",
                                    new XAttribute("id", cv.GetFileID()),
                                    new XAttribute("description", "VISA"),
                                    new XAttribute("hasData", cv.HasData()),
                                    new XElement("hash", cv.GetHashValue()),
                                    new XElement("data", cv.GetDataWithTelsaLioHeader())),
                                new XElement("file",
                                    new XAttribute("id", ca.GetFileID()),
                                    new XAttribute("description", "AMEX"),
                                    new XAttribute("hasData", ca.HasData()),
                                    new XElement("hash", ca.GetHashValue()),
                                    new XElement("data", ca.GetDataWithTelsaLioHeader()))));

            // Now all the property files
            foreach (var p in cProp.PropertyList)
            {
                // Property entries follow the six converter entries, one per row parsed from the
                // PROPERTIES sheet, in sheet order. The id is the OID's formatted form; for
                // example, OID 010203040506 gives "E2.E3.E4.E5.C6". hasData repeats the reader's
                // sheet-found flag for every entry. The hash element is written empty because null
                // content adds no child node.
                var file = new XElement("file",
                        new XAttribute("id", p.OID.OID_Formated),
                        new XAttribute("description", p.Tag),
                        new XAttribute("hasData", cProp.HasData()),
                        new XElement("hash", null),
                        new XElement("data", p.Value));

                // Root is the "doc" element built above, so property entries are appended after
                // the six converter "file" elements.
                xmlDoc.Root.Add(file);
            }

            // Save and write the XML to disk
            xmlDoc.Save(xmlPath);

            logger.Info("XML doc created successfully");

            // Create the JSON file
            List<JsonData> jd = new List<JsonData>();
            // Same entries and order as the XML. The file id is turned into text so that converter
            // ids and property ids are both strings in the JSON.
            jd.Add(new JsonData(ct.GetFileID().ToString(), "TERMINAL",  ct.HasData(), ct.GetHashValue(), ct.GetDataWithTelsaLioHeader()));
            jd.Add(new JsonData(cp.GetFileID().ToString(), "PROCESSING", cp.HasData(), cp.GetHashValue(), cp.GetDataWithTelsaLioHeader()));
            jd.Add(new JsonData(ce.GetFileID().ToString(), "ENTRY_POINT", ce.HasData(), ce.GetHashValue(), ce.GetDataWithTelsaLioHeader()));
            jd.Add(new JsonData(cc.GetFileID().ToString(), "CAKEYS", cc.HasData(), cc.GetHashValue(), cc.GetDataWithTelsaLioHeader()));
            jd.Add(new JsonData(cv.GetFileID().ToString(), "VISA", cv.HasData(), cv.GetHashValue(), cv.GetDataWithTelsaLioHeader()));
            jd.Add(new JsonData(ca.GetFileID().ToString(), "AMEX", ca.HasData(), ca.GetHashValue(), ca.GetDataWithTelsaLioHeader()));
            // Now all the property files
            foreach (var p in cProp.PropertyList)
            {
                // hash stays null here, and the default JsonSerializer settings write it as a JSON
                // null rather than leaving the key out.
                jd.Add(new JsonData(p.OID.OID_Formated, p.Tag, cProp.HasData(), null, p.Value));
            }
            // File.CreateText replaces any existing file at jsonPath. The list is written as a
            // single JSON array, with no indentation under the serializer's default formatting.
            using (StreamWriter file = File.CreateText(jsonPath))
            {
                JsonSerializer jsonserializer = new JsonSerializer();
                jsonserializer.Serialize(file, jd);
                logger.Info("JSON file serialized successfully");
            }
            logger.Info("RunAndGenerateOutput() exit");
            return ret;
        }

        /// <summary>
        /// Each of the seven child handlers re-raises the message with this API object as sender,
        /// so subscribers see one source. The handlers are identical and differ only in which
        /// object they are attached to.
        /// </summary>
        private void CProp_SendLog(object sender, LogData e)
        {
            SendLog?.Invoke(this, new LogData(e.logType, e.log));
        }

        private void CAmexDRL_SendLog(object sender, LogData e)
        {
            SendLog?.Invoke(this, new LogData(e.logType, e.log));
        }

        private void CVisaDRL_SendLog(object sender, LogData e)
        {
            SendLog?.Invoke(this, new LogData(e.logType, e.log));
        }

        private void CCAKEYS_SendLog(object sender, LogData e)
        {
            SendLog?.Invoke(this, new LogData(e.logType, e.log));
        }

        private void CEntryPoint_SendLog(object sender, LogData e)
        {
            SendLog?.Invoke(this, new LogData(e.logType, e.log));
        }

        private void CProcessing_SendLog(object sender, LogData e)
        {
            SendLog?.Invoke(this, new LogData(e.logType, e.log));
        }

        private void CTerminal_SendLog(object sender, LogData e)
        {
            SendLog?.Invoke(this, new LogData(e.logType, e.log));
        }

        /// <summary>
        /// Picks the OLE DB provider from the file extension, compared case-insensitively. For
        /// "book.XLSX" the pairs are Provider=Microsoft.ACE.OLEDB.12.0, Data Source=book.XLSX and
        /// Extended Properties=Excel 12.0, each written as key=value followed by ';'.
        /// </summary>
        private static string GetExcelConnectionString(string fullPathToExcelFile)

        {
            if (string.IsNullOrEmpty(fullPathToExcelFile))
                throw new Exception("Source file is Null or Empty");

            string dataProvider = "";
            string extendedProperties = "";

            var extension = Path.GetExtension(fullPathToExcelFile);

            if (extension.ToUpper().Equals(".XLS"))
            {
                dataProvider = "Microsoft.Jet.OLEDB.4.0";
                extendedProperties = "Excel 8.0";
            }

            else if (extension.ToUpper().Equals(".XLSX"))
            {
                dataProvider = "Microsoft.ACE.OLEDB.12.0";
                extendedProperties = "Excel 12.0";
            }
            else
            {
                // Any other extension, including none, throws here before a connection is
                // attempted.
                throw new Exception("Source file is neither XLS nor XLSX format");
            }
            // Keep in mind that with .xlsx-files we must specify “Microsoft.ACE.OLEDB.12.0″ as Provider.

            Dictionary<string, string> props = new Dictionary<string, string>();

            props["Provider"] = dataProvider;
            props["Data Source"] = fullPathToExcelFile;
            props["Extended Properties"] = extendedProperties;

            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<string, string> prop in props)
            {
                sb.Append(prop.Key);
                sb.Append('=');
                sb.Append(prop.Value);
                sb.Append(';');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns the sheet names to load, in load order: numbered sheets sorted by prefix and
        /// then by number, followed by the keyword sheets. Unnumbered sheets that match no keyword
        /// are left out and never loaded.
        /// </summary>
        private static IEnumerable<string> GetSheets(OleDbConnection conn)
        {
            var allsheets = new List<string>();
            // The Tables schema row set lists worksheets and also other table-like names such as
            // named ranges, which the filter below removes.
            var tableCollection = conn.GetOleDbSchemaTable(OleDbSchemaGuid.Tables, null);
            Console.WriteLine("sheets: ");
            if (tableCollection != null)
            {
                foreach (DataRow rows in tableCollection.Rows)
                {
                    var name = rows["TABLE_NAME"].ToString();
                    // OLE DB lists worksheets with a trailing '$', or as '...$' when the name
                    // needs quoting; the quotes are dropped, as the query's brackets do the
                    // quoting. Other names, such as named ranges, are skipped.
                    if (name.EndsWith("$") || (name.StartsWith("'") && name.EndsWith("$'")))
                    {
                        name = name.Trim('\'');
                        allsheets.Add(name);
                        Console.WriteLine(name);
                    }
                }
            }
            Console.WriteLine("sheets count: " + allsheets.Count);
            var newsheets = new List<string>();
            bool Terminal = false;
            bool Properties = false;
            bool CAKey_Empty = false;
            bool AmexDRL_Empty = false;
            bool VisaDRL_Empty = false;
            Console.WriteLine("newsheets: ");
            foreach (var sheet in allsheets)
            {
                // For a numbered sheet, the prefix is the text before the first digit, and the
                // number is the rest minus the trailing '$'. For example, "Processing02$" becomes
                // "Processing:2". That rest must parse as an integer, so a name such as "Sheet1
                // copy$" makes Int32.Parse throw.
                var index = sheet.IndexOfAny("0123456789".ToCharArray());    // looking for a number in the sheet name;
                if (index >= 0)
                {
                    var f = sheet.Substring(0, index);
                    int num = Int32.Parse(sheet.Substring(index, sheet.Length - index - 1));
                    newsheets.Add(string.Format("{0}:{1}", f, num));
                    Console.WriteLine(string.Format("{0}:{1}", f, num));
                }
                else
                {
                    // Checked in this order and the first match wins, so a name containing both
                    // TERMINAL and PROPERTIES sets only the Terminal flag.
                    if (sheet.ToUpper().Contains("TERMINAL")) Terminal = true;
                    else if (sheet.ToUpper().Contains("PROPERTIES")) Properties = true;
                    else if (sheet.ToUpper().Contains("CAKEY_EMPTY")) CAKey_Empty = true;
                    else if (sheet.ToUpper().Contains("AMEXDRL_EMPTY")) AmexDRL_Empty = true;
                    else if (sheet.ToUpper().Contains("VISADRL_EMPTY")) VisaDRL_Empty = true;
                }
            }
            Console.WriteLine("newsheets count: " + newsheets.Count);

            // Sorting by prefix and then by numeric value puts "Processing:9" before
            // "Processing:10", which plain string order would not. Prefixes are compared with the
            // default culture-aware string comparer.
            List<String> sortedsheets = newsheets.Select(p => new { name = p.Split(':')[0], num = int.Parse(p.Split(':')[1]) })
                                                  .OrderBy(p => p.name)
                                                  .ThenBy(p => p.num)
                                                  .Select(p => String.Format("{0}:{1}", p.name, p.num))
                                                  .ToList();
            List<String> finalsheets = new List<String>();
            Console.WriteLine("sortedsheets: ");
            foreach (var sheet in sortedsheets)
            {
                Console.WriteLine(sheet.ToString());
                // In the "prefix:number" form the first digit follows the ':', so index - 1 drops
                // the colon when cutting the prefix.
                var index = sheet.IndexOfAny("0123456789".ToCharArray());    // looking for a number in the sheet name;
                if (index >= 0)
                {
                    var f = sheet.Substring(0, index - 1);
                    int num = Int32.Parse(sheet.Substring(index, sheet.Length - index));
                    var finalsheet = "";
                    // Parsing lost any zero padding. For numbers 0 to 9, the unpadded name is
                    // tried against the listed sheets first and the two-digit form is used
                    // otherwise: "Processing:2" gives "Processing2$" if that sheet exists, else
                    // "Processing02$". Numbers of 10 or more are rebuilt without padding.
                    if (num <= 9)
                    {
                        finalsheet = String.Format("{0}{1}$", f, num);
                        if (allsheets.FirstOrDefault(x => x == finalsheet) == null)
                        {
                            finalsheet = String.Format("{0}{1:00}$", f, num);
                        }
                        finalsheets.Add(finalsheet);
                    }
                    else
                        finalsheets.Add(String.Format("{0}{1}$", f, num));
                }
            }
            Console.WriteLine("sortedsheets count: " + sortedsheets.Count);

            // Keyword sheets are added after all numbered ones under these fixed names rather than
            // the matched names. For example, a sheet listed as "MyTerminal$" is queried as
            // "Terminal$".
            if (Terminal) finalsheets.Add("Terminal$");
            if (Properties) finalsheets.Add("Properties$");
            if (CAKey_Empty) finalsheets.Add("CAKey_Empty$");
            if (AmexDRL_Empty) finalsheets.Add("AmexDRL_Empty$");
            if (VisaDRL_Empty) finalsheets.Add("VisaDRL_Empty$");
            Console.WriteLine("finalsheets: ");
            foreach (var sheet in finalsheets)
            {
                Console.WriteLine(sheet.ToString());
                logger.Trace(sheet.ToString());
            }
            Console.WriteLine("finalsheets count: " + finalsheets.Count);
            return finalsheets;
        }

        /// <summary>
        /// The DataTable is named with the sheet name including '$', which is what the converters
        /// test through dt.ToString(). DataTableCollection.Add throws if a table with that name is
        /// already in the set.
        /// </summary>
        private static void FillTableWithData(string tableName, OleDbConnection conn, DataSet ds)
        {
            // Brackets delimit the sheet name in the query, so spaces and the trailing '$' need no
            // further quoting.
            var sql = string.Format("SELECT * FROM [{0}]", tableName);
            using (var da = new OleDbDataAdapter(sql, conn))
            {
                var dataTable = new DataTable(tableName);
                da.Fill(dataTable);
                ds.Tables.Add(dataTable);
            }
        }
    }

    /// <summary>
    /// Builds the PROCESSING TLV file, file id 1, from every table whose name contains PROCESSING,
    /// treating each such table as a numbered slot. TLV storage, content and file writing come from
    /// TLVfileWithDelimiters through AddTLVItem, GetTLVFileContent and GenerateOutputFile.
    /// </summary>
    public class PROCESSING : TLVfileWithDelimiters
    {
        public PROCESSING(string SourceFile, string inputCfgName, string version, string destinationFolder, byte _Version=0xAA) : base(SourceFile, _Version)
        {
            // For example, config name "ABC" and version "01" give "ABC_00000100_4_" followed by
            // the timestamp as eight upper-case hex digits, then ".01".
            string filename = inputCfgName + "_00000" + GetFileID() + "00_" + 4 + "_" + utils.GetTimeStamp().ToString("X8") + "." + version;
            // Check if we can generate output files
            bGenerateOutputFile = true;
            // An empty string and null both fall back to the source file's folder, but only null
            // turns off output generation.
            if (string.IsNullOrEmpty(destinationFolder))
            {
                if (destinationFolder == null)
                    bGenerateOutputFile = false;
                destinationFolder = new FileInfo(SourceFile).Directory.FullName;
            }
            OutFile = Path.Combine(destinationFolder, filename);
            WriteLog(LogType.Info, string.Format("PROCESSSING Cstor called. Version = {0}, OutFile = {1}", _Version.ToString("X2"), OutFile));
        }
        /// <summary>
        /// Passes only the source to the base; this constructor does not assign OutFile or
        /// bGenerateOutputFile.
        /// </summary>
        public PROCESSING(string s) : base(s)
        {
        }

        #region publicMethods
        public int GetFileID()
        {
            return 1;               // Id of the PROCESSING file
        }
        public bool HasData()
        {
            return bHasData;        // do we have any file processed?
        }
        public byte[] GetDataBytes()
        {
            return utils.HexStringToByteArray(GetTLVFileContent());   // without TelsaLio header
        }
        public string GetData()
        {
            return GetTLVFileContent();       // without TelsaLio header
        }
        /// <summary>
        /// The result is the fixed eight-byte header in hex, then a C1 item whose value "00000100"
        /// embeds the file id, then a CE item wrapping the complete TLV content.
        /// </summary>
        public string GetDataWithTelsaLioHeader()
        {
            string hex = GetTLVFileContent();                                               // without TelsaLio header
            byte[] telsalioHeader = new byte[] { 0x4D, 0x47, 0x54, 0x4B, 0x41, 0x50, 0x31, 0x30 };   // MGTKAP -> 0x4d47544b4150 - Version - number: 10->31 30

            string value = "00000" + GetFileID() + "00";
            TLV c1 = new TLV("C1", value, -1);                         // To be consistent with the Keypad encryption
            TLV ce = new TLV("CE", hex, -1);                           // To be consistent with the Keypad encryption

            return utils.ByteArrayToHexString(telsalioHeader) + c1.ToString() + ce.ToString();
        }
        public byte[] GetDataWithTelsaLioHeaderBytes()
        {
            return utils.HexStringToByteArray(GetDataWithTelsaLioHeader());
        }

        public void RunAndGenerateOutputFile(DataSet ds)
        {
            // Recorremos la sheet que nos interesa
            string TAG; string DATA, Comment = "";
            string LEN;
            long lngLen;
            foreach (DataTable dt in ds.Tables)
            {
                string name = dt.ToString();      // Terminal$
                // Iteramos los Filename
                if (name.ToUpper().IndexOf("PROCESSING") < 0) continue;     // Este file solo file el listado de PROCESSING

                // Set only when a PROCESSING table exists, so with none of them nothing is added
                // and the file is not written.
                bHasData = true;
                int PROC_SLOT = 0;
                try
                {
                    // Cuts trailing non-digits and then leading non-digits to get the slot number:
                    // "Processing03$" becomes "Processing03", then "03", then 3. A name with no
                    // digit runs Substring on an empty string, which throws; name becomes empty,
                    // and int.Parse in the finally block then throws FormatException.
                    while (true)
                    {
                        if (int.TryParse(name.Substring(name.Length - 1, 1), out _))
                        {
                            break;
                        }
                        name = name.Substring(0, name.Length - 1);          // Chops the last character of the string
                    }
                    while (true)
                    {
                        if (int.TryParse(name.Substring(0, 1), out _))
                        {
                            break;
                        }
                        name = name.Substring(1);                           // Chops the first character of the string
                    }
                }
                catch
                {
                    name = "";
                }
                finally
                {
                    PROC_SLOT = int.Parse(name);
                }

                // header for each slot
                WriteLog(LogType.Info, System.Environment.NewLine);
                WriteLog(LogType.Info, "PROCESSING. Slot = " + PROC_SLOT);
                bool isOtherTLV = false;
                // Columns are read by position: 0 tag, 1 value, 2 hex length, 4 comment. Each
                // table therefore needs at least five columns.
                foreach (DataRow dr in dt.Rows)
                {
                    isOtherTLV = false;
                    Comment = "";
                    TAG = dr[0].ToString().Trim();
                    DATA = dr[1].ToString();

                    if (dr[4].ToString().Length > 0)
                    {
                        Comment = dr[4].ToString();
                        Comment = Comment.Replace('\n', ' ');
                        Comment = Comment.Replace('\r', ' ');
                    }

                    // A row with no tag is kept only when it has a value and its comment mentions
                    // OTHER TLVS; other untagged rows are skipped.
                    if ((string.IsNullOrEmpty(TAG) && !string.IsNullOrEmpty(DATA) && (Comment.ToUpper().Contains("OTHER TLVS"))))
                        isOtherTLV = true;

                    if (string.IsNullOrEmpty(TAG) && !isOtherTLV) continue;
                    // Skips a header row whose first cell reads "Tag" in any case.
                    if (TAG.ToUpper() == "TAG") continue;
                    try
                    {
                        // Removes a "0x" or "0X" prefix. A one-character tag makes Substring
                        // throw, which is logged as an error and rethrown.
                        if (!string.IsNullOrEmpty(TAG) && (TAG.Substring(0, 2).ToUpper() == "0X"))
                            TAG = TAG.Substring(2);
                    }
                    catch
                    {
                        WriteLog(LogType.Error, "Tag does not have expected format (i.e. 0xDF7E)");
                        throw new Exception("Tag does not have expected format (i.e. 0xDF7E)");
                    }

                    // Column 2 holds the length in hex; an empty cell takes the value's own length.
                    // The value 0x83FFFFFF is passed through as that marker. Anything above 127
                    // uses the 82 form with two length bytes, so 0x1F4 gives "8201F4", and anything
                    // up to 127 is one byte.
                    lngLen = dr[2] is DBNull ? -1 : Int64.Parse(dr[2].ToString(), System.Globalization.NumberStyles.HexNumber);

                    if (lngLen == 0x83FFFFFF)
                    {
                        LEN = "83FFFFFF";
                    }
                    else if (lngLen > 127)
                    {
                        LEN = "82" + lngLen.ToString("X4").PadLeft(4, '0');
                    }
                    else
                    {
                        LEN = lngLen.ToString("X2").PadLeft(2, '0');
                    }

                    // Eliminamos los espacios en en data
                    string data = DATA;
                    // Removes all whitespace, so a value written as "A0 00 00" becomes "A00000".
                    data = System.Text.RegularExpressions.Regex.Replace(data, @"\s+", "");

                    // Simply add it to the list for output file generation at the end
                    TLV t = new TLV(TAG, data, (int)lngLen);
                    AddTLVItem(t);
                }// END FOREACH
                // An FF33 item with an empty value is appended after each slot's rows, so two
                // PROCESSING tables add two of them, one after each slot.
                AddTLVItem(new TLV("FF33", "", -1));
            }// END FOREACH

            // Write the file ONLY if we have something
            if (bHasData)
            {
                // Written once, after every slot's items have been added.
                GenerateOutputFile(OutFile);
            }
        }

        /// <summary>
        /// A message equal to NewLine is not sent to NLog but is still passed on through _SendLog.
        /// Trace is logged as Info, and any other type is logged as Error.
        /// </summary>
        private void WriteLog(LogType lt, string s)
        {
            if (s != System.Environment.NewLine)
            {
                if (lt == LogType.Info || lt == LogType.Trace)
                    logger.Info(s);
                else
                    logger.Error(s);
            }
            _SendLog(new LogData(lt, s));
        }

        #endregion
        #region privatemethods
        protected override void _SendLog(LogData e)
        {
            base._SendLog(e);
        }
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        #endregion
    }

    /// <summary>
    /// Holds one PROPERTIES row as text, with the OID column parsed into an OID.
    /// </summary>
    public class PROPERTY
    {
        public string Tag { get; set; }
        public string Command { get; set; }
        public OID OID { get; set; }
        public string Value { get; set; }
        public string Length { get; set; }
        public string MaxLength { get; set; }
        public string Description { get; set; }

        public PROPERTY()
        {

        }
    }
    /// <summary>
    /// Reads rows from tables whose name contains PROPERTIES into PropertyList. It has no output
    /// step of its own; RunAndGenerateOutput writes its entries into the XML and JSON files.
    /// </summary>
    public class PROPERTIES
    {
        private string SourceFile { get; set; }
        private bool bGenerateOutputFile { get; set; }
        public List<PROPERTY> PropertyList = new List<PROPERTY>();
        /// <summary>
        /// Becomes true once any table name contains PROPERTIES, even if that table has no usable
        /// rows.
        /// </summary>
        private bool bFound = false;

        #region EventHandler
        public event EventHandler<LogData> SendLog;
        #endregion

        public PROPERTIES(string _SourceFile)
        {
            SourceFile = _SourceFile;
            bGenerateOutputFile = false;
            WriteLog(LogType.Info, string.Format("PROPERTIES Cstor called. SourceFile = {0}", SourceFile));
        }
        #region publicMethods
        public bool IsOutputFileGenerated()
        {
            return bGenerateOutputFile;
        }
        /// <summary>
        /// Returns true if the file is read ok and contains the PROPERTIES sheet
        /// </summary>
        /// <returns></returns>
        public bool HasData()
        {
            return bFound;
        }
        public int GetPropertyCount()
        {
            return PropertyList.Count;
        }
        /// <summary>
        /// With an empty list this returns null for any index. An index past the end throws
        /// IndexOutOfRangeException, and a negative index is rejected by the List indexer.
        /// </summary>
        public PROPERTY GetProperty(int index)
        {
            if (PropertyList.Count == 0)
                return null;
            if (index > PropertyList.Count - 1)
                throw new IndexOutOfRangeException(string.Format("PropertyList (zero-based) has {0} items", PropertyList.Count));

            return PropertyList[index];
        }
        /// <summary>
        /// Ejecuta y parsea toda la hoja PROPERTIES
        /// </summary>
        public void Run(DataSet ds)
        {
            try
            {
                // Recorremos la sheet que nos interesa
                string Tag, Command, OIDValue, Value, Length, Max_Length, Description = "";

                foreach (DataTable dt in ds.Tables)
                {
                    string name = dt.ToString();      // Terminal$
                    // Iteramos los Filename
                    if (name.ToUpper().IndexOf("PROPERTIES") < 0) continue;
                    bFound = true;
                    foreach (DataRow dr in dt.Rows)
                    {
                        // The trimmed tag is used only for the skip checks; the untrimmed cell is
                        // what gets stored, so surrounding spaces are kept.
                        Tag = dr[0].ToString().Trim();
                        if (string.IsNullOrEmpty(Tag)) continue;
                        if (Tag.ToUpper() == "TAG") continue;
                        Tag = dr[0].ToString();
                        Command = dr[1].ToString();
                        // Columns 0 to 6 are read, so the sheet needs at least seven columns or
                        // the indexer throws.
                        OIDValue = dr[2].ToString();
                        Value = dr[3].ToString();
                        Length = dr[4].ToString();
                        Max_Length = dr[5].ToString();
                        Description = dr[6].ToString();

                        // Creo una clase temporal para el Proper
                        PROPERTY p = new PROPERTY() { Tag = Tag, Command = Command, OID = new OID(OIDValue), Value = Value, Length = Length, MaxLength = Max_Length, Description = Description };
                        AddPropertyItem(p);
                    }
                }
            }
            catch (Exception e)
            {
                // Only the message is kept, prefixed with the method name; the inner exception is
                // not attached.
                throw new Exception("PROPERTIES::Run(): " + e.Message);
            }
        }
        /// <summary>
        /// A null item is logged and ignored. Otherwise every field is logged, with the OID through
        /// its ToString, and the item is appended in sheet order.
        /// </summary>
        private void AddPropertyItem(PROPERTY i)
        {
            // ~ Comment this method created to be consistent with other classed (i.e. CAKEYS)
            if (i == null)
            {
                WriteLog(LogType.Trace, "AddPropertyItem: Item is null. Nothing to add");
                return;
            }

            WriteLog(LogType.Info, "AddPropertyItem = ");
            WriteLog(LogType.Trace, "   Tag = " + i.Tag);
            WriteLog(LogType.Trace, "   Command = " + i.Command);
            WriteLog(LogType.Trace, "   OID = " + i.OID);
            WriteLog(LogType.Trace, "   Value = " + i.Value);
            WriteLog(LogType.Trace, "   Length = " + i.Length);
            WriteLog(LogType.Trace, "   MaxLength = " + i.MaxLength);
            WriteLog(LogType.Trace, "   Description = " + i.Description);

            PropertyList.Add(i);
        }
        #endregion
        #region privatemethods
        /// <summary>
        /// Same logging rule as in PROCESSING, but the event is raised directly with this object as
        /// sender.
        /// </summary>
        private void WriteLog(LogType lt, string s)
        {
            if (s != System.Environment.NewLine)
            {
                if (lt == LogType.Info || lt == LogType.Trace)
                    logger.Info(s);
                else
                    logger.Error(s);
            }
            SendLog?.Invoke(this, new LogData(lt, s));
        }
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        #endregion

    }
}
