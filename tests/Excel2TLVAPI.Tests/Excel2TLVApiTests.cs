/*
 * Exercises Excel2TLVApi end to end. Each test builds a small workbook with the Workbook helper,
 * saves it, runs RunAndGenerateOutput with prefix CFG and extension X01, then checks the returned
 * objects, the .X01 files and the XML and JSON summaries. The returned list always holds seven
 * objects in one fixed order: terminal, processing, entry point, CA keys, Visa DRL, Amex DRL and
 * properties. Tests therefore pick them by index 0 to 6. Expected TLV bodies are passed through
 * Signed before comparison, while CA key data is compared raw as the record followed by its SHA-1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Xml.Linq;
using Excel2TLVAPI.Interface;
using Newtonsoft.Json.Linq;
using Xunit;
using static Excel2TLVAPI.Tests.Workbook;

namespace Excel2TLVAPI.Tests
{
    public class Excel2TLVApiTests
    {
        /// <summary>
        /// Tag 9F1A, length 02, value 0840, then 5F2A, 02, 0978. The rows of TerminalBook must
        /// reduce to exactly these bytes.
        /// </summary>
        private const string TerminalBody = "9F1A020840" + "5F2A020978";

        /// <summary>
        /// The first two rows sit above the header and must be skipped. The second data row checks
        /// normalization: the 0x prefix, the space in 09 78 and the one-digit length 2 still give
        /// 5F2A020978. The 9F33 row has an empty value and length 00, and must leave no trace in
        /// TerminalBody.
        /// </summary>
        private static Workbook TerminalBook() => new Workbook().Sheet("Terminal",
            Row("Terminal configuration"),
            Row("Note: rows above the header are skipped"),
            Row(Header),
            Row("9F1A", "0840", "02", "b", "Terminal country code"),
            Row("0x5F2A", "09 78", "2", "b", ""),
            Row("9F33", "", "00", "b", "zero length: dropped"));

        /// <summary>
        /// Exceptions from the API are not caught here, so they reach the caller unchanged; the
        /// error-path test relies on that.
        /// </summary>
        private static List<object> Convert(string file, string destination)
        {
            IExcel2TLVApi api = new Excel2TLVApi();
            api.RunAndGenerateOutput(file, "CFG", "X01", destination, out List<object> objects);
            return objects;
        }

        /// <summary>
        /// Seven objects come back although the workbook has only a Terminal and a Processing1
        /// sheet. Only those two have data, so exactly two .X01 files appear. After sorting, the
        /// 00000000 name comes before 00000100, and the file it names holds the terminal. The .X01
        /// holds the bare signed body, while the XML data puts a fixed prefix in front of the same
        /// text.
        /// </summary>
        [Fact]
        public void Convert_WritesOneBinPerFileClassWithData_AndBothSummaries()
        {
            using Workbook book = TerminalBook().Sheet("Processing1", Header, Row("9F1B", "00001388", "04", "b", ""));
            string input = book.Save();
            string output = Directory.CreateDirectory(Path.Combine(book.Folder, "out")).FullName;
            var logs = new List<string>();
            IExcel2TLVApi api = new Excel2TLVApi();
            api.SendLog += (s, e) => logs.Add(e.log);

            api.RunAndGenerateOutput(input, "CFG", "X01", output, out List<object> objects);

            Assert.Equal(new[] { typeof(TERMINAL), typeof(PROCESSING), typeof(ENTRY_POINT), typeof(CAKEYS), typeof(VisaDRL), typeof(AmexDRL), typeof(PROPERTIES) },
                objects.Select(o => o.GetType()));
            string[] bins = Directory.GetFiles(output, "*.X01").Select(Path.GetFileName).OrderBy(n => n).ToArray();
            Assert.Equal(2, bins.Length);
            Assert.Matches("^CFG_00000000_4_[0-9A-F]{8}\\.X01$", bins[0]);
            Assert.Matches("^CFG_00000100_4_[0-9A-F]{8}\\.X01$", bins[1]);
            Assert.Equal(System.Convert.FromHexString(Signed(TerminalBody)), File.ReadAllBytes(Path.Combine(output, bins[0])));

            XElement terminal = XDocument.Load(Path.Combine(output, "MagTek_EMV_data.xml")).Root.Elements("file").First();
            Assert.Equal("TERMINAL", (string)terminal.Attribute("description"));
            Assert.Equal("4D47544B41503130" + "C10400000000" + "CE" + "1F" + Signed(TerminalBody), (string)terminal.Element("data"));
            JArray json = JArray.Parse(File.ReadAllText(Path.Combine(output, "MagTek_EMV_data.json")));
            Assert.Equal(new[] { "TERMINAL", "PROCESSING", "ENTRY_POINT", "CAKEYS", "VISA", "AMEX" }, json.Select(j => (string)j["description"]));
            // hasData follows which sheets exist: the four classes without a sheet report false.
            // PROPERTIES has no JSON entry at all, so there are six entries for seven objects.
            Assert.Equal(new[] { true, true, false, false, false, false }, json.Select(j => (bool)j["hasData"]));
            Assert.Contains(logs, l => l.StartsWith("XmlPath = "));
        }

        [Fact]
        public void DestinationFolder_ChoosesWhereTheFilesLand()
        {
            using Workbook book = TerminalBook();
            string input = book.Save();

            // "": everything next to the workbook.
            Convert(input, "");
            Assert.True(File.Exists(Path.Combine(book.Folder, "MagTek_EMV_data.xml")));
            Assert.True(File.Exists(Path.Combine(book.Folder, "MagTek_EMV_data.json")));
            // Only the terminal has data here, so exactly one .X01 shows that the bin files went
            // beside the workbook.
            Assert.Single(Directory.GetFiles(book.Folder, "*.X01"));

            // An .xml or .json name: both summaries under that base name, no .bin files.
            string sub = Directory.CreateDirectory(Path.Combine(book.Folder, "named")).FullName;
            Convert(input, Path.Combine(sub, "summary.xml"));
            Convert(input, Path.Combine(sub, "other.json"));
            Assert.Equal(new[] { "other.json", "other.xml", "summary.json", "summary.xml" },
                Directory.GetFiles(sub).Select(Path.GetFileName).OrderBy(n => n));

            // null: the summaries beside the running program, no .bin files.
            string programFolder = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            string xml = Path.Combine(programFolder, "MagTek_EMV_data.xml");
            // Deleting first makes the later File.Exists prove that this call wrote the file,
            // rather than an earlier run.
            File.Delete(xml);
            Convert(input, null);
            Assert.True(File.Exists(xml));
            // Still only the .X01 from the first call, so the null destination added none beside
            // the workbook.
            Assert.Single(Directory.GetFiles(book.Folder, "*.X01"));
        }

        /// <summary>
        /// FF330B: 0B is eleven bytes, the seven of 9F1B0400001388 plus the four of DF0101AB. The
        /// Other TLVs value is appended as given, with its spaces removed, after the slot's own
        /// items. Processing1 becomes the first FF33 and Processing 2 the second.
        /// </summary>
        [Fact]
        public void Processing_GroupsEachSlotInFF33_WithOtherTLVsAppended()
        {
            // A sheet whose name needs quoting is listed as 'Processing 2$'; an Other TLVs row may
            // leave its length empty.
            using Workbook book = new Workbook().Sheet("Processing1", Header,
                Row("9F1B", "00001388", "04", "b", "Floor limit"),
                Row("", "DF01 01 AB", "04", "", "Other TLVs"))
                .Sheet("Processing 2", Header, Row("9F1B", "00000001", "04"), Row("", "DF02 01 CD", "", "", "Other TLVs"));
            var p = (PROCESSING)Convert(book.Save(), "")[1];

            Assert.Equal(Signed("FF330B" + "9F1B0400001388" + "DF0101AB" + "FF330B" + "9F1B0400000001" + "DF0201CD"), p.GetData());
        }

        /// <summary>
        /// FF350E covers fourteen bytes: DF0E0101, then DF0F07, whose seven bytes are exactly the
        /// 9F66 item. DF0F is not a workbook row; it wraps the slot's other items, and DF0E stays
        /// outside it.
        /// </summary>
        [Fact]
        public void EntryPoint_PutsDF0EAheadOfTheSlotItemsInFF35()
        {
            using Workbook book = new Workbook().Sheet("EntryPoint1", Header,
                Row("DF0E", "01", "01", "b", "Combination"),
                Row("9F66", "36004000", "04", "b", "TTQ"));
            var e = (ENTRY_POINT)Convert(book.Save(), "")[2];

            Assert.Equal(Signed("FF350E" + "DF0E0101" + "DF0F07" + "9F660436004000"), e.GetData());
        }

        [Fact]
        public void CAKeys_WritesKeyRecordsThenSHA1_AndRebuildsTheKeyList()
        {
            // The record in the order the API writes it: the DFDF79 value, the DFDF7A value, 01,
            // 08, 03, then the modulus. The DFDF7D row adds nothing to it. GetData is this record
            // followed by the SHA-1 of its bytes.
            const string record = "A000000003" + "92" + "01" + "08" + "03" + "0102030405060708";
            using Workbook book = new Workbook().Sheet("CAKey1", Header,
                Row("DFDF79", "A000000003", "05"),
                Row("DFDF7A", "92", "01"),
                Row("DFDF7B", "0102030405060708", "08"),
                Row("DFDF7C", "03", "1"),
                Row("DFDF7D", "00", "14"));
            var c = (CAKEYS)Convert(book.Save(), "")[3];
            Assert.Equal(record + System.Convert.ToHexString(SHA1.HashData(System.Convert.FromHexString(record))), c.GetData());

            // Reading back from the headed text rebuilds a single CAKEY. Its CheckSum is a SHA-1
            // over RID, index, modulus and exponent only, a different input from the file hash
            // above, which covers the whole record.
            CAKEY key = new CAKEYS(c.GetDataWithTelsaLioHeader()).GetCAKeyList().Single();
            Assert.Equal("0102030405060708", key.Modulus);
            Assert.Equal("03", key.Exponent);
            Assert.Equal(System.Convert.ToHexString(SHA1.HashData(System.Convert.FromHexString("A000000003" + "92" + "0102030405060708" + "03"))), key.CheckSum);

            // The empty marker writes only the checksum of an empty body.
            using Workbook empty = new Workbook().Sheet("CAKey_Empty", Row("no keys"));
            var none = (CAKEYS)Convert(empty.Save(), "")[3];
            Assert.Equal(System.Convert.ToHexString(SHA1.HashData(Array.Empty<byte>())), none.GetData());
        }

        /// <summary>
        /// Each DRL sheet becomes one FF36 item, and all of them sit in one FF37. For Visa,
        /// 9F5A051108400840 is eight bytes, giving FF3608; FF3608 plus those eight bytes is eleven,
        /// giving FF370B. Amex works the same way with ten and thirteen bytes, 0A and 0D.
        /// </summary>
        [Fact]
        public void DRLs_WrapEachSheetInFF36_AndAllInFF37_AndAnEmptyMarkerWritesOnlyTheVersion()
        {
            using Workbook book = new Workbook()
                .Sheet("VisaDRL1", Header, Row("9F5A", "1108400840", "05"))
                .Sheet("AmexDRL1", Header, Row("DF8124", "000000010000", "06"));
            List<object> objects = Convert(book.Save(), "");
            Assert.Equal(Signed("FF370B" + "FF3608" + "9F5A051108400840"), ((VisaDRL)objects[4]).GetData());
            Assert.Equal(Signed("FF370D" + "FF360A" + "DF812406000000010000"), ((AmexDRL)objects[5]).GetData());

            using Workbook empty = new Workbook().Sheet("VisaDRL_Empty", Row("no DRL")).Sheet("AmexDRL_Empty", Row("no DRL"));
            objects = Convert(empty.Save(), "");
            // With the empty markers, the Visa DRL still reports data, while the Amex DRL's whole
            // data is AA, with no FF37 around it.
            Assert.True(((VisaDRL)objects[4]).HasData());
            Assert.Equal("AA", ((AmexDRL)objects[5]).GetData());
        }

        /// <summary>
        /// The OID 010203040506 is formatted by dropping the first byte, printing the next four as
        /// E fields and the last as a C field, which gives E2.E3.E4.E5.C6. The property comes last
        /// among the XML file elements, with that formatted OID as id and the raw value as data.
        /// </summary>
        [Fact]
        public void Properties_AreListedWithTheirFormattedOID_InBothSummaries()
        {
            using Workbook book = new Workbook().Sheet("Properties",
                Row("TAG", "COMMAND", "OID", "VALUE", "LENGTH", "MAX_LENGTH", "DESCRIPTION"),
                Row("Beeper", "SET", "010203040506", "01", "1", "1", "Beeper volume"));
            var props = (PROPERTIES)Convert(book.Save(), "")[6];

            PROPERTY p = props.PropertyList.Single();
            Assert.Equal("E2.E3.E4.E5.C6", p.OID.OID_Formated);
            Assert.Equal("Beeper volume", p.Description);
            XElement file = XDocument.Load(Path.Combine(book.Folder, "MagTek_EMV_data.xml")).Root.Elements("file").Last();
            Assert.Equal("E2.E3.E4.E5.C6", (string)file.Attribute("id"));
            Assert.Equal("01", (string)file.Element("data"));
        }

        /// <summary>
        /// Each object is rebuilt from its headed text, so its constructor checks the stored hash
        /// against the data. corrupt changes only the last hex digit, to 1 if it was 0 and to 0
        /// otherwise, so the text always differs by exactly one nibble.
        /// </summary>
        [Fact]
        public void SummaryData_ReadsBack_AndACorruptedHashIsRefused()
        {
            using Workbook book = TerminalBook()
                .Sheet("Processing1", Header, Row("9F1B", "00001388", "04"))
                .Sheet("VisaDRL1", Header, Row("9F5A", "1108400840", "05"))
                .Sheet("CAKey1", Header, Row("DFDF79", "A000000003", "05"), Row("DFDF7A", "92", "01"),
                    Row("DFDF7B", "01020304", "04"), Row("DFDF7C", "03", "01"));
            List<object> objects = Convert(book.Save(), "");
            string terminal = ((TERMINAL)objects[0]).GetDataWithTelsaLioHeader();
            string processing = ((PROCESSING)objects[1]).GetDataWithTelsaLioHeader();
            string visa = ((VisaDRL)objects[4]).GetDataWithTelsaLioHeader();
            string cakeys = ((CAKEYS)objects[3]).GetDataWithTelsaLioHeader();

            var t = new TERMINAL(terminal);
            Assert.True(t.HasData());
            Assert.Equal(TerminalBody, t.GetBody());
            Assert.True(new PROCESSING(processing).HasData());
            Assert.True(new VisaDRL(visa).HasData());
            Assert.True(new CAKEYS(cakeys).HasData());

            Func<string, string> corrupt = s => s.Substring(0, s.Length - 1) + (s.EndsWith("0") ? "1" : "0");
            // The body of the TLV files ends the text; the SHA-1 ends the CA key file.
            Assert.Contains("NOT EQUAL", Assert.Throws<Exception>(() => new TERMINAL(corrupt(terminal))).Message);
            Assert.Contains("NOT EQUAL", Assert.Throws<Exception>(() => new PROCESSING(corrupt(processing))).Message);
            Assert.Contains("NOT EQUAL", Assert.Throws<Exception>(() => new VisaDRL(corrupt(visa))).Message);
            Assert.Contains("NOT EQUAL", Assert.Throws<Exception>(() => new CAKEYS(corrupt(cakeys))).Message);
            // Replacing the first byte with 00 breaks the leading header. That gives a different
            // message from the hash failures, so the header is checked on its own.
            Assert.Contains("not DynaFlex", Assert.Throws<Exception>(() => new TERMINAL("00" + terminal.Substring(2))).Message);
        }

        /// <summary>
        /// The three calls fail at different stages. The csv is refused by its type, the missing
        /// .xlsx fails when the connection opens, and only the saved workbook reaches value
        /// parsing, where the G in 08G0 is not a hex digit.
        /// </summary>
        [Fact]
        public void ErrorPaths_WrongFileType_MissingFile_AndNonHexValue()
        {
            using Workbook book = new Workbook().Sheet("Terminal", Row("title"), Row(Header), Row("9F1A", "08G0", "02"));
            string input = book.Save();

            string csv = Path.Combine(book.Folder, "config.csv");
            File.WriteAllText(csv, "TAG,VALUE");
            Assert.Contains("neither XLS nor XLSX", Assert.Throws<Exception>(() => Convert(csv, "")).Message);
            Assert.Contains("Failed to open connection", Assert.Throws<Exception>(() => Convert(Path.Combine(book.Folder, "missing.xlsx"), "")).Message);
            Assert.Contains("Failed to convert Body string to bytes", Assert.Throws<Exception>(() => Convert(input, "")).Message);
        }
    }
}
