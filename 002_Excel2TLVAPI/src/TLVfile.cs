using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using NLog;
using Excel2TLVAPI.Common;     // Util messages to Excel2TLV app.
using System.Security.Cryptography;

namespace Excel2TLVAPI
{
    /// <summary>
    /// Abstract class, that will be base for all other concrete classes, since they all prepare data in same format.
    /// This handles TLV parsing, value checking, input and output file management.
    /// 
    /// Class serves data in both string and bytes format, since it's necessary in implementing applications.
    /// </summary>
    public abstract class TLVfile
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Event for other classes using this class to get notifications.
        /// </summary>
        public event EventHandler<LogData> SendLog;

        protected virtual void _SendLog(LogData e)
        {
            SendLog?.Invoke(this, e);
        }

        // Source file
        protected string SourceFile { get; set; }

        // Output file
        protected string OutFile { get; set; }

        // Indicator of state of the instance...
        protected bool bHasData { get; set; }

        // 1 byte 0xAA = legacy - format. 0x88 = v2.0 - format
        private string Version { get; set; }

        // A sha-1 hash of the entire tlv body that signs the data..
        private string SHA1 { get; set; }

        // The raw body of the TLV file. 
        private string Body { get; set; }

        /// <summary>
        /// When false, GenerateOutputFile returns without writing anything.
        /// </summary>
        protected bool bGenerateOutputFile { get; set; }

        // Container of all TLV items
        private List<TLV> TLVList = new List<TLV>();


        /// <summary>
        /// cstor - expects an input file name being passed, usually one created with CCv2.exe.
        /// 
        /// We'll name output file based on input filename
        /// </summary>
        public TLVfile(string _SourceFile, byte _Version)
        {
            Version = _Version.ToString("X2");
            SourceFile = _SourceFile;

            WriteLog(LogType.Normal, string.Format("Base Cstor called. Version = {0}, SourceFile = {1}", Version, SourceFile));
        }

        /// <summary>
        /// cstor - expects an input string being passed, originally TLVfile contents.
        /// 
        /// Intended to be used by other Applications using Excel2TLVAPI to parse exispting TLVfiles and pull interesting bits out...
        /// </summary>
        public TLVfile(string s)
        {
            // Parses a full device file as a hex string: 16 header chars, then TLVs, of which CE
            // holds Version, SHA1 and body.
            if (string.IsNullOrEmpty(s))
                throw new Exception("Input is null or empty");

            // Strings shorter than 16 characters throw here with an argument error, not the header
            // message.
            string hdr = s.Substring(0, 16);

            if (hdr.ToUpper() != "4D47544B41503130")      // MGTKAP10.
                throw new Exception("File Header is not DynaFlex device!");

            string TLVdata = s.Substring(hdr.Length);
            string CEvalue = "";

            // This local list hides the field of the same name, so the parsed header TLVs never
            // reach the body list.
            List<TLV> TLVList = TLV.parseTLVData(TLVdata);

            foreach (TLV tlv in TLVList)
            {
                if (tlv.Tag == "C1")        //     Device ID is not verifiable, it's set computationally.
                {
                    WriteLog(LogType.Info, string.Format("TLVfile(s): Tag = {0}, Len = {1:X}, Value = {2}", tlv.Tag, tlv.Len, tlv.Value));
                }

                // Signature is not verifiable, it's computed on-device.
                else if (tlv.Tag =="E3")        //     Signature.
                {
                    WriteLog(LogType.Info, string.Format("TLVfile(s): Tag = {0}, Len = {1:X}, Value = {2}", tlv.Tag, tlv.Len, tlv.Value));
                }

                else if (tlv.Tag == "CE")
                {
                    WriteLog(LogType.Info, string.Format("TLVfile(s): Tag = {0}, Len = {1:X}, Value = {2}", tlv.Tag, tlv.Len, tlv.Value));
                    CEvalue = tlv.Value;
                    // Only the first CE item is used; items after it are not read.
                    break;
                }
            }

            // Without a CE item the object is left with no Version, hash or body and bHasData
            // false.
            if (string.IsNullOrEmpty(CEvalue))
                return;

            // The first two hex chars are the version byte, e.g. "88" or "AA".
            Version = CEvalue.Substring(0,2);

            // Check if legacy format, and return...            
            if (CEvalue.Equals("AA")) 
                return;

            // high level verification is done, now make sure that hASH calculates
            SHA1 = CEvalue.Substring(2,40);
            Body = CEvalue.Substring(42);     // TLV Section...

            int b;
            // Convert to hex string to byte array
            byte[] ba = HexEncoding.GetBytes(Body, out b);

            // A nonzero count means characters in the body were skipped as non-hex.
            if (b > 0)
                throw new Exception("Failed to convert Body string to bytes!");

            try
            {
                using (SHA1Managed s1 = new SHA1Managed())
                {
                    byte[] hash = s1.ComputeHash(ba, 0, ba.Length);

                    string calculatedHash = BitConverter.ToString(hash).Replace("-", String.Empty);

                    // The hash in the file may be written in either case.
                    if (!calculatedHash.Equals(SHA1, StringComparison.OrdinalIgnoreCase))
                        throw new Exception("Calculated SHA1 of content NOT EQUAL Embedded SHA1 checksum!");

                    bHasData = true;
                }
            }
            catch (Exception ex)
            {
                // Every failure in the hash check comes out as a plain Exception holding only the
                // inner message.
                throw new Exception(Environment.NewLine + "TLVfile(string s) constructor: Exception = " + ex.Message);
            }
        }

        public string GetVersion()
        {
            return Version;
        }

        public string GetBody()
        {
            string b = "";

            // A parsed Body takes priority; the built list is used only when Body is empty and the
            // list has items, otherwise Body is returned even if null.
            if (string.IsNullOrEmpty(Body) && TLVList.Count > 0)
                b = TLV.tlvListToStringFlat(TLVList);
            else
                b = Body;

            return b;
        }

        /// <summary>
        /// Replaces the body with the parsed TLVs and recomputes the hash; the returned string is
        /// the flattened list, not the input.
        /// </summary>
        public String SetBody(string s)
        {
            WriteLog(LogType.Info, "SetBody: new body = " + s);

            if (string.IsNullOrEmpty(s))
                throw new Exception("SetBody: Input string null or empty!");

            // Body is cleared first so GetBody and the checksum read the new list.
            Body = null;

             TLVList = TLV.parseTLVData(s);

            string s2 = TLV.tlvListToStringFlat(TLVList);
            SHA1 = CalculateChecksum();

            WriteLog(LogType.Info, "SetBody: new SHA1 = " + SHA1);

            return s2;
        }

        /// <summary>
        /// Get it OutputFile.
        /// </summary>
        /// <returns></returns>
        public string GetOutputFile()
        {
            return OutFile;
        }

        /// <summary>
        /// Get it SHA1.
        /// </summary>
        /// <returns></returns>
        public string GetHashValue()
        {
            return SHA1;
        }

        /// <summary>
        /// Get it bGenerateOutputFile.
        /// </summary>
        /// <returns></returns>
        public bool IsOutputFileGenerated()
        {
            return bGenerateOutputFile;
        }


        /// <summary>
        /// Add TLV item to TLV list, this can be binary data also, not just simple values.
        /// </summary>
        /// <param name="i">TLV item being added</param>
        protected void AddTLVItem(TLV i)
        {
            if (i == null)
            {
                WriteLog(LogType.Info, "AddTLVItem: Item is null. Nothing to add");
                return;
            }

            // Items with zero length are dropped without a log.
            if (i.Len == 0)
                return;

            WriteLog(LogType.Info, string.Format("AddTLVItem: Tag = {0}, Len = {1:X}, Value = {2}", i.Tag, i.Len, i.Value));

            TLVList.Add(i);
            // The hash is recomputed after every add, so it always matches the current list.
            SHA1 = CalculateChecksum();
        }


        /// <summary>
        /// Calculate SHA1 checksum and return string with checksum.
        /// </summary>
        /// <returns></returns>
        private string CalculateChecksum()
        {
            string checksum = string.Empty;
            string b = GetBody();
            Byte[] ba;
            int zero;

            ba = HexEncoding.GetBytes(b, out zero);

            if (zero > 0)
                throw new Exception("Failed to convert Body string to bytes!");

            try
            {
                using (SHA1Managed s1 = new SHA1Managed())
                {
                    byte[] hash = s1.ComputeHash(ba, 0, ba.Length);

                    string cs = BitConverter.ToString(hash).Replace("-", String.Empty);

                    SHA1 = cs;
                }
            }
            catch (Exception ex)
            {
                throw new Exception(Environment.NewLine + "CalculateChecksum: Exception = " + ex.Message);
            }

            return SHA1;
        }

        protected string GetTLVFileContent()
        {
            string b = GetBody();

            // Content is the version, hash and body joined as one hex string; the hash covers only
            // the body.
            string tlv = Version + SHA1 + b;
            return tlv;
        }

        /// <summary>
        /// Generate output file together with checksum
        /// </summary>
        protected void GenerateOutputFile(string outFile)
        {
            if (!bGenerateOutputFile)
                return;

            /// Write to external file.
            try
            {
                WriteLog(LogType.Normal, "GenerateOutputFile(): ");
                WriteLog(LogType.Info, outFile);

                // An old file is deleted first because OpenWrite would otherwise leave trailing
                // bytes of a longer old file.
                if (File.Exists(outFile))
                {
                    File.Delete(outFile);
                    System.Threading.Thread.Sleep(1000);
                }

                byte[] b = utils.HexStringToByteArray(GetTLVFileContent());

                using (BinaryWriter writer = new BinaryWriter(File.OpenWrite(outFile)))
                {
                    writer.Write(b);
                    writer.Flush();     //     Write to file...

                    // The dump runs inside the using block, before the writer closes the file.
                    DumpTLVFile(outFile);
                }
            }
            catch (Exception ex)
            {
                // Any write error is turned into a plain Exception with the message only.
                throw new Exception(Environment.NewLine + "GenerateOutputFile exception = " + ex.Message);
            }
        }

        private void DumpTLVFile(string outFile)
        {
            string b = GetBody();
            string tlv = Version + SHA1 + b;

            WriteLog(LogType.Normal, "--------------- DUMP TLV File: " + outFile + " ---------------");

            WriteLog(LogType.Normal, "Version = ");
            WriteLog(LogType.Info, Version);

            WriteLog(LogType.Normal, "SHA1 = ");
            WriteLog(LogType.Info, SHA1);


            foreach (TLV tlvitem in TLVList)
            {
                WriteLog(LogType.Info, string.Format("  Tag = {0}, Len = {1:X}, Value = {2}", tlvitem.Tag, tlvitem.Len, tlvitem.Value));
            }

            WriteLog(LogType.Normal, "------------------------------ END DUMP TLV File ------------------------------");
        }

        /// <summary>
        /// Custom method to write a message and transmit class event.
        /// </summary>
        /// <param name="lt">LogType indicator</param>
        /// <param name="s">string message</param>
        private void WriteLog(LogType lt, string s)
        {
            // Write for local log files.
            if (s != Environment.NewLine)
            {
                if (lt == LogType.Normal || lt == LogType.Info)
                    logger.Info(s);
                else
                    logger.Error(s);
            }

            // Write to the object's invoking class using event handler method.
            SendLog?.Invoke(this, new LogData(lt, s));
        }
    }       // EndOf class TLVfile




    /// <summary>
    /// Improve parsing 0b. Here we seek configure delimiters FF33 and FF35
    /// </summary>
    /// <see cref="TLVfile"/>
    public abstract class TLVfileWithDelimiters
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Event for other classes using this class to get notifications.
        /// </summary>
        public event EventHandler<LogData> SendLog;
        protected virtual void _SendLog(LogData e)
        {
            SendLog?.Invoke(this, e);
        }

        // Source file
        protected string SourceFile { get; set; }

        // Output file
        protected string OutFile { get; set; }

        // Indicator of state of the instance...
        protected bool bHasData { get; set; }

        // 1 byte 0xAA = legacy - format. 0x88 = v2.0 - format
        private string Version { get; set; }

        // A sha-1 hash of the entire tlv body that signs the data..
        private string SHA1 { get; set; }

        // OtherTLVs
        private string OtherTLVs { get; set; }

        // The raw body of the TLV file. 
        private string Body { get; set; }

        protected bool bGenerateOutputFile { get; set; }

        // Container of all TLV items
        private List<TLV> TLVList = new List<TLV>();

        // Temporary container of TLV items; here we'll stash tlv items for parsing to go behind delimiters
        private List<TLV> TempTLVList = new List<TLV>();

        // Special TLV
        private TLV DF0E_tlv = null;

        /// <summary>
        /// cstor - expects an input file name being passed, usually one created with CCv2.exe.
        /// 
        /// We'll name output file based on input filename
        /// </summary>
        public TLVfileWithDelimiters(string _SourceFile, byte _Version)
        {
            Version = _Version.ToString("X2");
            SourceFile = _SourceFile;

            WriteLog(LogType.Normal, string.Format("Base Cstor called. Version = {0}, SourceFile = {1}", Version, SourceFile));
        }

        /// <summary>
        /// cstor - expects an input string being passed, originally TLVfile contents.
        /// 
        /// Intended to be used by other Applications using Excel2TLVAPI to parse exispting TLVfiles and pull interesting bits out...
        /// </summary>
        public TLVfileWithDelimiters(string s)
        {
            if (string.IsNullOrEmpty(s))
                throw new Exception("Input is null or empty");

            string hdr = s.Substring(0, 16);

            if (hdr.ToUpper() != "4D47544B41503130")      // MGTKAP10.
                throw new Exception("File Header is not DynaFlex device!");

            string TLVdata = s.Substring(hdr.Length);
            string CEvalue = "";

            // This local list hides the field of the same name, so the parsed header TLVs never
            // reach the body list.
            List<TLV> TLVList = TLV.parseTLVData(TLVdata);

            foreach (TLV tlv in TLVList)
            {
                if (tlv.Tag == "C1")        //     Device ID is not verifiable, it's set computationally.
                {
                    WriteLog(LogType.Info, string.Format("TLVfile(s): Tag = {0}, Len = {1:X}, Value = {2}", tlv.Tag, tlv.Len, tlv.Value));
                }

                // Signature is not verifiable, it's computed on-device.
                else if (tlv.Tag == "E3")        //     Signature.
                {
                    WriteLog(LogType.Info, string.Format("TLVfile(s): Tag = {0}, Len = {1:X}, Value = {2}", tlv.Tag, tlv.Len, tlv.Value));
                }

                else if (tlv.Tag == "CE")
                {
                    WriteLog(LogType.Info, string.Format("TLVfile(s): Tag = {0}, Len = {1:X}, Value = {2}", tlv.Tag, tlv.Len, tlv.Value));
                    CEvalue = tlv.Value;
                    break;
                }
            }

            if (string.IsNullOrEmpty(CEvalue))
                return;

            Version = CEvalue.Substring(0, 2);

            // Check if legacy format, and return...            
            if (CEvalue.Equals("AA"))
                return;

            // high level verification is done, now make sure that hASH calculates
            SHA1 = CEvalue.Substring(2, 40);
            Body = CEvalue.Substring(42);     // TLV Section...

            int b;
            // Convert to hex string to byte array
            byte[] ba = HexEncoding.GetBytes(Body, out b);

            if (b > 0)
                throw new Exception("Failed to convert Body string to bytes!");

            try
            {
                using (SHA1Managed s1 = new SHA1Managed())
                {
                    byte[] hash = s1.ComputeHash(ba, 0, ba.Length);

                    string calculatedHash = BitConverter.ToString(hash).Replace("-", String.Empty);

                    if (!calculatedHash.Equals(SHA1, StringComparison.OrdinalIgnoreCase))
                        throw new Exception("Calculated SHA1 of content NOT EQUAL Embedded SHA1 checksum!");

                    bHasData = true;
                }
            }
            catch (Exception ex)
            {
                throw new Exception(Environment.NewLine + "TLVfile(string s) constructor: Exception = " + ex.Message);
            }
        }

        public string GetVersion()
        {
            return Version;
        }

        public string GetBody()
        {
            string b = "";

            if (string.IsNullOrEmpty(Body) && TLVList.Count > 0)
                b = TLV.tlvListToStringFlat(TLVList);
            else
                b = Body;

            return b;
        }

        public String SetBody(string s)
        {
            WriteLog(LogType.Info, "SetBody: new body = " + s);

            if (string.IsNullOrEmpty(s))
                throw new Exception("SetBody: Input string null or empty!");

            Body = null;

            List<TLV> newTLVList = TLV.parseTLVData(s);
            /// After parsing contents, keep only constructed tags

            List<TLV> newBody = new List<TLV>();
            foreach (TLV i in newTLVList)
            {
                // Only constructed TLVs are kept; primitive items at top level are dropped from
                // the new body.
                if (i.IsConstructed)
                {
                    newBody.Add(i);
                }
            }
            TLVList = newBody;

            string s2 = TLV.tlvListToStringFlat(TLVList);
            SHA1 = CalculateChecksum();

            WriteLog(LogType.Info, "SetBody: new SHA1 = " + SHA1);

            return s2;
        }

        /// <summary>
        /// Get it OutputFile.
        /// </summary>
        /// <returns></returns>
        public string GetOutputFile()
        {
            return OutFile;
        }

        /// <summary>
        /// Get it SHA1.
        /// </summary>
        /// <returns></returns>
        public string GetHashValue()
        {
            return SHA1;
        }

        /// <summary>
        /// Get it bGenerateOutputFile.
        /// </summary>
        /// <returns></returns>
        public bool IsOutputFileGenerated()
        {
            return bGenerateOutputFile;
        }


        protected void AddTLVItem(TLV i)
        {
            if (i == null)
            {
                WriteLog(LogType.Info, "AddTLVItem: Item is null. Nothing to add");
            }
            else if (i.Tag.ToUpper() == "FF33")
            {
                // FF33 closes the group: the collected items plus any stored OtherTLVs become the
                // FF33 value.
                string FF33_V = TLV.tlvListToStringFlat(TempTLVList);
                TLV FF33_tlv = new TLV("FF33", FF33_V + OtherTLVs, -1);

                TLVList.Add(FF33_tlv);

                WriteLog(LogType.Info, string.Format("AddTLVItem: Tag (Delimiter) = {0}, Len = {1:X}, Value = {2}", FF33_tlv.Tag, FF33_tlv.Len, FF33_tlv.Value));

                TempTLVList.Clear();        // reset tempTLV container
                OtherTLVs = "";

                SHA1 = CalculateChecksum();
            }
            else if (i.Tag.ToUpper() == "DF0E")     // Prime value for FF35 assembly
            {
                // DF0E is held until the next FF35 and is not added by itself.
                DF0E_tlv = new TLV("DF0E", i.Value, -1);        // Store until we need to assemble.
            }
            else if (i.Tag.ToUpper() == "")       // Save OtherTLVs values. These were temporarily stored ON TAG===""
            {
                OtherTLVs = i.Value;
                WriteLog(LogType.Info, string.Format("AddTLVItem: Tag (OtherTLVs) = {0}, Len = {1:X}, Value = {2}", i.Tag, i.Len, i.Value));
            }
            else if (i.Tag.ToUpper() == "FF35")
            {
                // FF35 needs a DF0E seen before it; without one DF0E_tlv is null and this throws.
                string DF0E_tagged = DF0E_tlv.ToString();
                string fftemp = TLV.tlvListToStringFlat(TempTLVList);
                // Group items plus OtherTLVs go into a DF0F, which is placed after the DF0E inside
                // FF35.
                TLV DF0F_tlv = new TLV("DF0F", fftemp + OtherTLVs, -1);
                string DF0F_tagged = DF0F_tlv.ToString();

                TLV FF35_tlv = new TLV("FF35", DF0E_tagged + DF0F_tagged, -1);

                TLVList.Add(FF35_tlv);

                WriteLog(LogType.Info, string.Format("AddTLVItem: Tag (Delimiter) = {0}, Len = {1:X}, Value = {2}", FF35_tlv.Tag, FF35_tlv.Len, FF35_tlv.Value));

                TempTLVList.Clear();        // reset tempTLV container
                DF0E_tlv = null;

                OtherTLVs = "";

                SHA1 = CalculateChecksum();
            }
            else
            {
                // Zero-length items are dropped; the rest wait in the temp list until a delimiter.
                if (i.Len == 0)
                    return;

                WriteLog(LogType.Info, string.Format("AddTLVItem: Tag = {0}, Len = {1:X}, Value = {2}", i.Tag, i.Len, i.Value));
                TempTLVList.Add(i);
            }
        }


        /// <summary>
        /// Calculate SHA1 checksum and return string with checksum.
        /// </summary>
        /// <returns></returns>
        private string CalculateChecksum()
        {
            string checksum = string.Empty;
            // The hash here covers only the built list and ignores a parsed Body.
            string b = TLV.tlvListToStringFlat(TLVList);
            Byte[] ba;
            int zero;

            ba = HexEncoding.GetBytes(b, out zero);

            if (zero > 0)
                throw new Exception("Failed to convert Body string to bytes!");

            try
            {
                using (SHA1Managed s1 = new SHA1Managed())
                {
                    byte[] hash = s1.ComputeHash(ba, 0, ba.Length);

                    string cs = BitConverter.ToString(hash).Replace("-", String.Empty);

                    SHA1 = cs;
                }
            }
            catch (Exception ex)
            {
                throw new Exception(Environment.NewLine + "CalculateChecksum: Exception = " + ex.Message);
            }

            return SHA1;
        }

        protected string GetTLVFileContent()
        {
            string b = "";

            if (string.IsNullOrEmpty(Body) && TLVList.Count > 0)
                b = TLV.tlvListToStringFlat(TLVList);
            else
                b = Body;

            string tlv = Version + SHA1 + b;
            return tlv;
        }

        /// <summary>
        /// Generate output file together with checksum
        /// </summary>
        protected void GenerateOutputFile(string outFile)
        {
            if (!bGenerateOutputFile)
                return;

            /// Write to external file.
            try
            {
                WriteLog(LogType.Normal, "GenerateOutputFile(): ");
                WriteLog(LogType.Info, outFile);

                if (File.Exists(outFile))
                {
                    File.Delete(outFile);
                    System.Threading.Thread.Sleep(1000);
                }

                byte[] b = utils.HexStringToByteArray(GetTLVFileContent());

                using (BinaryWriter writer = new BinaryWriter(File.OpenWrite(outFile)))
                {
                    writer.Write(b);
                    writer.Flush();     //     Write to file...

                    DumpTLVFile(outFile);
                }
            }
            catch (Exception ex)
            {
                throw new Exception(Environment.NewLine + "GenerateOutputFile exception = " + ex.Message);
            }
        }

        private void DumpTLVFile(string outFile)
        {
            string b = TLV.tlvListToStringFlat(TLVList);
            string tlv = Version + SHA1 + b;

            WriteLog(LogType.Normal, "--------------- DUMP TLV File: " + outFile + " ---------------");

            WriteLog(LogType.Normal, "Version = ");
            WriteLog(LogType.Info, Version);

            WriteLog(LogType.Normal, "SHA1 = ");
            WriteLog(LogType.Info, SHA1);


            foreach (TLV tlvitem in TLVList)
            {
                WriteLog(LogType.Info, string.Format("  Tag = {0}, Len = {1:X}, Value = {2}", tlvitem.Tag, tlvitem.Len, tlvitem.Value));
            }

            WriteLog(LogType.Normal, "------------------------------ END DUMP TLV File ------------------------------");
        }

        /// <summary>
        /// Custom method to write a message and transmit class event.
        /// </summary>
        /// <param name="lt">LogType indicator</param>
        /// <param name="s">string message</param>
        private void WriteLog(LogType lt, string s)
        {
            // Write for local log files.
            if (s != Environment.NewLine)
            {
                if (lt == LogType.Normal || lt == LogType.Info)
                    logger.Info(s);
                else
                    logger.Error(s);
            }

            // Write to the object's invoking class using event handler method.
            SendLog?.Invoke(this, new LogData(lt, s));
        }
    }       // EndOf class TLVfileWithDelimiter
}
