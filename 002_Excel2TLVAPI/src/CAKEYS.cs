/*
 * Holds a set of CA public key entries as a hex body plus a SHA-1 digest of that body, built
 * either from Excel sheets or from an existing headered hex string. On the sheet path,
 * RunAndGenerateOutputFile reads one key per CAKEY sheet and adds it through AddCAKeyItem, which
 * recomputes the digest each time; it then writes body followed by digest to the output file. On
 * the string path, the constructor finds the CE TLV, splits off the last 40 hex characters as the
 * digest and checks them against a fresh SHA-1 of the rest. Body, CAKeyList and SHA1 are shared
 * state: GetBody prefers Body when it is set and otherwise concatenates the list, and every
 * checksum and output call goes through GetBody.
 */
using Excel2TLVAPI.Common;
using System;
using System.IO;
using System.Data;
using System.Collections.Generic;
using System.Globalization;
using NLog;
using System.Security.Cryptography;

namespace Excel2TLVAPI
{
    /// <summary>
    /// It keeps no TLV list; its content is raw key entries followed by a digest.
    /// </summary>
    public class CAKEYS //NOTE: THIS IS NOT A "TLV" file
    {
        #region Events
        public event EventHandler<LogData> SendLog; //fires event just before displaying or logging text after here
        #endregion

        #region Constructors
        /// <summary>
        /// Names the file as the other file types do, with file ID 3: "cfg" gives cfg_00000300_4_
        /// plus eight hex timestamp digits and the version as extension.
        /// </summary>
        public CAKEYS(string _SourceFile, string inputCfgName, string version, string destinationFolder)
        {
            string OutputFileName;

            OutputFileName = inputCfgName
                    + "_00000"
                    + this.GetFileID()
                    + "00_"
                    + "4"
                    + "_" + utils.GetTimeStamp().ToString("X8")
                    + "." + version;

            bGenerateOutputFile = true;

            SourceFile = _SourceFile;

            // A null folder disables writing but still yields a path beside the source file; an
            // empty string writes there.
            if (string.IsNullOrEmpty(destinationFolder))
            {
                if (destinationFolder == null) bGenerateOutputFile = false;
                destinationFolder = new FileInfo(SourceFile).Directory.FullName;
            }

            OutFile = Path.Combine(destinationFolder, OutputFileName);

            WriteLog(LogType.INFO, string.Format("CAKEYS Cstor called. OutFile = {0}", OutFile));
        } //cstor

        /// <summary>
        /// Expects the string to begin with the 16 hex characters of the same 8-byte header that
        /// GetDataWithTelsaLioHeader prepends, followed by TLVs; only the first CE value is used.
        /// If no CE is found, the object stays empty and HasData returns false.
        /// </summary>
        public CAKEYS(string s)
        {
            if (string.IsNullOrEmpty(s)) throw new Exception("Input is null or empty");

            string FileHeader = new string(s.ToCharArray(), 0, 16);

            if (FileHeader.ToUpper() != "4D47544B41503130") throw new Exception("File Header is not DynaFlex device!");

            string MainData = s.Substring(FileHeader.Length);
            string CAKEData = "";
            List<TLV> lTLV = TLV.parseTLVData(MainData);
            foreach (TLV t in lTLV)
            {
                if (t.Tag == "C1")
                {
                    WriteLog(LogType.DEBUG, string.Format("TLVfile(s): Tag = {0}, Len = {1:X}, Value = {2}", t.Tag, t.Len, t.Value));
                }
                else if (t.Tag == "E3")
                {
                    WriteLog(LogType.DEBUG, string.Format("TLVfile(s): Tag = {0}, Len = {1:X}, Value = {2}", t.Tag, t.Len, t.Value));
                }
                else if (t.Tag == "CE")
                {
                    WriteLog(LogType.DEBUG, string.Format("TLVfile(s): Tag = {0}, Len = {1:X}, Value = {2}", t.Tag, t.Len, t.Value));
                    CAKEData = t.Value;
                    break; //there is only 1 CE per Flex file
                }
            }

            if (string.IsNullOrEmpty(CAKEData))
            {
                return;
            }

            // The last 40 hex characters are the 20-byte SHA-1; a 300-character CE value gives
            // Body the first 260 and SHA1 the last 40.
            Body = CAKEData.Substring(0, CAKEData.Length - 40); //SHA1 is 20 bytes (40 characters)
            SHA1 = CAKEData.Substring(Body.Length);

            // Any nonzero count returned in characters is treated as a failed conversion.
            byte[] data = HexEncoding.GetBytes(Body, out int characters);
            if (characters > 0) throw new Exception("Failed to convert Body string to bytes!");
            
            try
            {
                using (SHA1Managed sha1 = new SHA1Managed())
                {
                    byte[] hash = sha1.ComputeHash(data, 0, data.Length);
                    string CalcSHA1 = BitConverter.ToString(hash).Replace("-", string.Empty);

                    // The embedded checksum may be written in either case.
                    if (!CalcSHA1.Equals(SHA1, StringComparison.OrdinalIgnoreCase)) throw new Exception("Calculated SHA1 of content NOT EQUAL Embedded SHA1 checksum!");
                    
                    // bFound is set only after the digest matches, so HasData here means the
                    // content was verified.
                    bFound = true;
                }
            }
            catch (Exception e)
            {
                // Any failure in this block, including a digest mismatch, is rethrown with its
                // message prefixed by a newline and the constructor name.
                throw new Exception(Environment.NewLine + "TLVfile(string s) constructor: Exception = " + e.Message);
            }
        } //TLVfile cstor
        #endregion

        #region Members
        static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        public string GetVersion()
        {
            return string.Empty;
        }

        private string SourceFile { get; set; }

        private string OutFile { get; set; }

        private string SHA1 { get; set; }

        /// <summary>
        /// Stays empty for an object built from a string until GetCAKeyList or SetBody fills it.
        /// </summary>
        private List<CAKEY> CAKeyList = new List<CAKEY>();

        private string Body { get; set; }

        /// <summary>
        /// When Body is set, as after string parsing, it is returned as is; otherwise each entry's
        /// ToString form is joined, so two keys give their two strings back to back.
        /// </summary>
        public string GetBody()
        {
            string s = "";

            if (string.IsNullOrEmpty(Body) && CAKeyList.Count > 0)
            {
                foreach (CAKEY item in CAKeyList)
                {
                    s += item.ToString();
                }
            }
            else s = Body;

            return s;
        }

        /// <summary>
        /// Replaces the content: Body is cleared so that GetBody falls back to the rebuilt list,
        /// and the digest is recomputed from that re-serialized text, which is also returned.
        /// </summary>
        public string SetBody(string s)
        {
            WriteLog(LogType.DEBUG, "SetBody: new body = " + s);

            if (string.IsNullOrEmpty(s)) throw new Exception("SetBody: Input string null or empty!");

            //reset CAKeyItems list
            Body = null;
            CAKeyList.Clear();

            //Rebuild CAKeyitems from body NEW string
            CAKeyList = BuildCAKeyList(s);

            SHA1 = CalculateChecksum();

            WriteLog(LogType.DEBUG, "SetBody: new SHA1 = " + SHA1);

            return GetBody();
        }

        private bool bGenerateOutputFile { get; set; }

        public int GetFileID()
        {
            return 3;
        }

        public bool HasData()
        {
            return bFound;
        }

        public byte[] GetDataBytes()
        {
            return utils.HexStringToByteArray(GetFileContent());
        }

        public string GetData()
        {
            return GetFileContent();
        }


        /// <summary>
        /// Uses the same wrapping as the TLV file classes: header, C1 with slot 00000300, then CE
        /// holding body plus digest.
        /// </summary>
        public string GetDataWithTelsaLioHeader()
        {
            string Body = GetFileContent();

            byte[] telsalioHeader = { 0x4D, 0x47, 0x54, 0x4B, 0x41, 0x50, 0x31, 0x30 };
            string slot = "00000" + this.GetFileID() + "00";

            TLV C1 = new TLV("C1", slot, -1);
            TLV CE = new TLV("CE", Body, -1);

            return utils.ByteArrayToHexString(telsalioHeader) + C1.ToString() + CE.ToString();
        }

        public byte[] GetDataWithTelsaLioHeaderBytes()
        {
            return utils.HexStringToByteArray(GetDataWithTelsaLioHeader());
        }


        /// <summary>
        /// Set by the verifying string constructor or by finding a CAKEY sheet; read by HasData.
        /// </summary>
        private bool bFound = false;

        public string GetOutputFile()
        {
            return OutFile;
        }

        public string GetHashValue()
        {
            return SHA1;
        }

        public bool IsOutputFileGenerated()
        {
            return bGenerateOutputFile;
        }

        /// <summary>
        /// Builds the list lazily from Body the first time it is requested while empty.
        /// </summary>
        public List<CAKEY> GetCAKeyList()
        {
            if (CAKeyList.Count == 0)
            {
                CAKeyList = BuildCAKeyList(Body);
            }

            return CAKeyList;
        }

        /// <summary>
        /// Walks the body entry by entry, because key entries carry no tag of their own, and
        /// returns a new list; a null or empty input returns null.
        /// </summary>
        private List<CAKEY> BuildCAKeyList(string input)
        {
            WriteLog(LogType.INFO, Environment.NewLine);
            WriteLog(LogType.INFO, "BuildCAKeyList entered (to reconstruct CAKey objects based on a input String)");

            List<CAKEY> retVal = new List<CAKEY>();
            if (String.IsNullOrEmpty(input)) return null;

            int startPos = 0;
            string stHex = input; //copy the input
            string _stHex = "";
            string RID, Index, _ExponentLength, _ModulusLength, ExponentStr, ModulusStr, CheckSum;

            //input string contains our (parsed) CA key entries (key_i)
            //key_i will not have a "preceding" tag like the other tags. i.e.: DF"7E"07 "A0000000031010". Key_i will not have this tag (i.e DF"7D") before its data
            //For this reason, we need to manually parse key_i and build key_i objects ("reuse" traditional flow).

            //key_i entry will have the following structure:  RID (5 bytes) + Index (1 byte) + ExpLength (1 byte) + ModLenght (1 byte) + Exp + Mod
            //note: SHA1 WILL NOT BE PART OF THE STRING. SHA1 IS STORED SEPARATELLY

            while (stHex.Length != 0)
            {

                // Each entry is RID (10 hex characters), index (2), exponent length (2) and
                // modulus length (2), followed by the exponent and modulus, whose sizes come from
                // those length bytes.
                RID = stHex.Substring(0, 4 * 2 + 2); //RID=5 bytes=10 chars
                startPos = 4 * 2 + 2; //init startPos

                Index = stHex.Substring(startPos, 1 * 2);
                startPos += 1 * 2;

                _ExponentLength = stHex.Substring(startPos, 1 * 2);
                startPos += 1 * 2;

                _ModulusLength = stHex.Substring(startPos, 1 * 2);

                int ExponentLength = 0, ModulusLength = 0;

                try
                {
                    ExponentLength = int.Parse(_ExponentLength, System.Globalization.NumberStyles.HexNumber);
                }
                catch (Exception)
                {
                    throw new Exception("Exponent length failed to parse string-->int");
                }

                // Skips the modulus length byte read above, so startPos now points at the
                // exponent.
                startPos += 2;
                ExponentStr = stHex.Substring(startPos, ExponentLength * 2);

                try
                {
                    ModulusLength = int.Parse(_ModulusLength, System.Globalization.NumberStyles.HexNumber);
                }
                catch (Exception)
                {
                    throw new Exception("Modulus length failed to parse string-->int");
                }


                // With exponent length 03 and modulus length 80, the exponent is 6 characters and
                // the modulus 256, so the entry spans 16 + 6 + 256 = 278 characters.
                startPos += ExponentLength * 2;
                ModulusStr = stHex.Substring(startPos, ModulusLength * 2);

                // The per-key digest covers RID, index, modulus and exponent, in that order,
                // without the length bytes.
                CheckSum = CalculateChecksum(RID + Index + ModulusStr + ExponentStr);

                CAKEY CAKeyItem = new CAKEY() { RID = RID, Index = Index, ExponentLength = _ExponentLength, ModulusLength = _ModulusLength, Exponent = ExponentStr, Modulus = ModulusStr, CheckSum = CheckSum };

                retVal.Add(CAKeyItem);

                // ToString reproduces the parsed fields in input order, so the running length of
                // _stHex equals the number of characters consumed so far.
                _stHex += CAKeyItem.ToString();

                WriteLog(LogType.INFO, "(Reconstructed) CAKeyItem = ");
                WriteLog(LogType.DEBUG, "   RID = " + CAKeyItem.RID);
                WriteLog(LogType.DEBUG, "   Index = " + CAKeyItem.Index);
                WriteLog(LogType.DEBUG, "   ExponentLength = " + CAKeyItem.ExponentLength);
                WriteLog(LogType.DEBUG, "   ModulusLength = " + CAKeyItem.ModulusLength);
                WriteLog(LogType.DEBUG, "   Exponent = " + CAKeyItem.Exponent);
                WriteLog(LogType.DEBUG, "   Modulus = " + CAKeyItem.Modulus);
                WriteLog(LogType.DEBUG, "   CheckSum = " + CAKeyItem.CheckSum);
                WriteLog(LogType.DEBUG, "   --> ToString() = " + CAKeyItem.ToString());

                // Re-slices the original input past everything consumed; the loop ends when the
                // input is used up exactly.
                stHex = input.Substring(_stHex.Length); //get rid of processed computation

            } //while

            return retVal;
        } //BuildCAKeyList

        /// <summary>
        /// A null item is only logged; otherwise it is appended and the file digest is recomputed
        /// over the whole body, so SHA1 matches the list after each add.
        /// </summary>
        private void AddCAKeyItem(CAKEY i)
        {
            if (i is null)
            {
                WriteLog(LogType.DEBUG, "AddCAKeyItem: Item is null. Nothing to add");
                return;
            }

            WriteLog(LogType.INFO, "AddCAKeyItem = ");
            WriteLog(LogType.DEBUG, "   RID = " + i.RID);
            WriteLog(LogType.DEBUG, "   Index = " + i.Index);
            WriteLog(LogType.DEBUG, "   ExponentLength = " + i.ExponentLength);
            WriteLog(LogType.DEBUG, "   ModulusLength = " + i.ModulusLength);
            WriteLog(LogType.DEBUG, "   Exponent = " + i.Exponent);
            WriteLog(LogType.DEBUG, "   Modulus = " + i.Modulus);
            WriteLog(LogType.DEBUG, "   CheckSum = " + i.CheckSum);

            CAKeyList.Add(i);

            SHA1 = CalculateChecksum();
        }
        #endregion

        #region Methods
        /// <summary>
        /// Hashes the bytes of GetBody, stores the uppercase hex digest in SHA1 and returns it;
        /// BitConverter's dashes are removed, leaving 40 characters.
        /// </summary>
        private string CalculateChecksum()
        {
            string stHex = GetBody();

            byte[] data = HexEncoding.GetBytes(stHex, out int characters);
            if (characters > 0) throw new Exception("Failed to convert Body string to bytes!");
            
            try
            {
                using (SHA1Managed sha1 = new SHA1Managed())
                {
                    byte[] hash = sha1.ComputeHash(data, 0, data.Length);
                    string digest = BitConverter.ToString(hash).Replace("-", string.Empty);
                    SHA1 = digest;
                }
            }
            catch (Exception e)
            {
                throw new Exception(Environment.NewLine + "CalculateChecksum: Exception = " + e.Message);
            }

            return SHA1;
       } //CalculateChecksum

        /// <summary>
        /// Hashes the given hex string the same way but leaves SHA1 untouched; it is used for the
        /// per-key checksum.
        /// </summary>
        private string CalculateChecksum(string s)
        {
            string stHex = s;

            byte[] data = HexEncoding.GetBytes(stHex, out int characters);
            if (characters > 0) throw new Exception("Failed to convert input string to bytes!");
            
            string CalcSHA1 = "";
            try
            {
                using (SHA1Managed sha1 = new SHA1Managed())
                {
                    byte[] hash = sha1.ComputeHash(data, 0, data.Length);
                    CalcSHA1 = BitConverter.ToString(hash).Replace("-", string.Empty);
                }
            }
            catch (Exception e)
            {
                throw new Exception(Environment.NewLine + "CalculateChecksum(string): Exception = " + e.Message);
            }

            return CalcSHA1;
        } //CalculateChecksum

        /// <summary>
        /// Each sheet whose name contains CAKEY yields exactly one key built from its rows, so a
        /// file with several keys needs several sheets.
        /// </summary>
        public void RunAndGenerateOutputFile(DataSet ds)
        {

            string Comment = "";

            foreach (DataTable dt in ds.Tables)
            {
                string Name = dt.ToString();
                // The empty marker is tested first because it also contains CAKEY; it marks data
                // as found, fixes the digest over the current body and stops reading later tables.
                if (Name.ToUpper().IndexOf("CAKEY_EMPTY") >= 0)
                {
                    bFound = true;
                    SHA1 = CalculateChecksum();
                    break;
                }
                else if (Name.ToUpper().IndexOf("CAKEY") < 0)
                    continue;

                else
                    bFound = true;


                /*
                 * gets the slot number. This will be the last 2 letters in sheet name. Example: CAKEY10
                 * slot number will be 10
                 */

                //Get slot number to build output file name
                int Slot;
                // Trims trailing and then leading non-digits, so "CAKEY10" becomes "10"; the slot
                // is only logged.
                try
                {
                    while (!int.TryParse(Name.Substring(Name.Length - 1, 1), out _)) Name = Name.Substring(0, Name.Length - 1); //while
                    while (!int.TryParse(Name.Substring(0, 1), out _)) Name = Name.Substring(1); //while
                }
                catch { Name = ""; } //try

                Slot = int.Parse(Name);

                WriteLog(LogType.INFO, Environment.NewLine);
                WriteLog(LogType.INFO, "CAKEY. Slot = " + Slot);

                // The fields start empty for each sheet, so a tag missing from the sheet leaves
                // its field as an empty string.
                string RID = "";
                string Index = "";
                string ExponentLength = "";
                string ModulusLength = "";
                string Exponent = "";
                string Modulus = "";
                string CheckSum = "";

                foreach (DataRow row in dt.Rows) //for each row of the datatable
                {
                    //TAG, VALUE, LEN, FORMAT, COMMENTS
                    string Tag = row[0].ToString().Trim();

                    if (string.IsNullOrEmpty(Tag)) continue;
                    if (Tag.ToUpper() == "TAG") continue;

                    try
                    {
                        if (Tag.Substring(0, 2).ToUpper() == "0X") Tag = Tag.Substring(2);
                    }
                    catch
                    {
                        WriteLog(LogType.ERROR, "Tag does not have expected format (i.e. 0xDF7E)");
                        throw new Exception("Tag does not have expected format (i.e. 0xDF7E)");
                    }

                    if (row[4].ToString().Length > 0)
                    {
                        Comment = row[4].ToString();
                        Comment = Comment.Replace('\n', ' '); //remove line breaks
                        Comment = Comment.Replace('\r', ' '); //remove carriage returns
                    }

                    string strValue = row[1].ToString();

                    // Only these five tags are used, and any other row is ignored; if a tag
                    // repeats, the last row wins. Lengths come from the LEN column.
                    switch (Tag.ToUpper())
                    {
                        case "DFDF79": //RID
                            RID = strValue;
                            break;
                        case "DFDF7A": //KEY INDEX
                            Index = strValue;
                            break;
                        case "DFDF7B": //MODULUS
                            Modulus = strValue; //MODULUS ALREADY HAS ITS LENGHT ENCODED
                            ModulusLength = row[2].ToString();
                            break;
                        case "DFDF7C": //EXPONENT
                            Exponent = strValue; //EXPONENT ALREADY HAS ITS LENGTH ENCODED
                            ExponentLength = row[2].ToString();
                            // A one-character exponent length is padded, so 3 becomes 03, keeping
                            // the two-character layout that BuildCAKeyList reads.
                            if (ExponentLength.Length == 1) ExponentLength = "0" + ExponentLength;
                            break;
                        case "DFDF7D": //CHECKSUM
                            // The sheet's checksum is stored on the key but is not written into
                            // the body, because CAKEY.ToString leaves it out.
                            CheckSum = strValue;
                            break;
                    } //switch

                } //foreach row

                CAKEY CAKeyItem = new CAKEY() { RID = RID, Index = Index, ExponentLength = ExponentLength, ModulusLength = ModulusLength, Exponent = Exponent, Modulus = Modulus, CheckSum = CheckSum };
                 
                AddCAKeyItem(CAKeyItem);

            } //foreach table

            if (bFound)
            {
                GenerateOutputFile(OutFile);
            }
        } //RunAndGenerateOutputFile


        /// <summary>
        /// Writes nothing when the constructor got a null destination folder.
        /// </summary>
        private void GenerateOutputFile(string outFile)
        {
            if (!bGenerateOutputFile) return;

            try
            {
                WriteLog(LogType.INFO, "GenerateOutputFile(): ");
                WriteLog(LogType.DEBUG, outFile);

                // File.OpenWrite does not truncate, so an existing file is deleted first to avoid
                // trailing bytes left over from a longer old file; the one-second pause follows
                // the delete.
                if (File.Exists(outFile))
                {
                    File.Delete(OutFile);
                    System.Threading.Thread.Sleep(1000);
                }
                // The bytes are body followed by the 20-byte digest, the same layout the string
                // constructor splits apart.
                byte[] Content = utils.HexStringToByteArray(GetFileContent());
                using (BinaryWriter outStream = new BinaryWriter(File.OpenWrite(outFile)))
                {
                    try
                    {
                        outStream.Write(Content);
                        outStream.Flush();
                        DumpTLVFile(outFile);
                    }
                    catch (ArgumentNullException)
                    {
                        // Reached when Content is null, which makes BinaryWriter.Write throw; the
                        // opened file then stays empty.
                        WriteLog(LogType.DEBUG, "GenerateOutputFile(): Creating binary file without content");
                    }
                }
            } //try

            catch (Exception e)
            {
                // Any other failure, such as a failed delete or conversion, is rethrown with its
                // message prefixed.
                throw new Exception(Environment.NewLine + "GenerateOutputFile exception = " + e.Message);
            }
        } //GenerateOutputFile

        /// <summary>
        /// Only logs; nothing is written to the file here.
        /// </summary>
        private void DumpTLVFile(string outFile)
        {
            string b = GetBody();
            string s = b + SHA1;

            WriteLog(LogType.INFO, "--------------- DUMP TLV File: " + outFile + " ---------------");
            WriteLog(LogType.INFO, "Body = ");
            WriteLog(LogType.DEBUG, b);
            WriteLog(LogType.INFO, "SHA1 = ");
            WriteLog(LogType.DEBUG, SHA1);
            WriteLog(LogType.DEBUG, Environment.NewLine);
            foreach (CAKEY c in CAKeyList)
            {
                WriteLog(LogType.INFO, "{");

                WriteLog(LogType.DEBUG, "   RID = " + c.RID);
                WriteLog(LogType.DEBUG, "   Index = " + c.Index);
                WriteLog(LogType.DEBUG, "   ExponentLength = " + c.ExponentLength);
                WriteLog(LogType.DEBUG, "   ModulusLength = " + c.ModulusLength);
                WriteLog(LogType.DEBUG, "   Exponent = " + c.Exponent);
                WriteLog(LogType.DEBUG, "   Modulus = " + c.Modulus);
                WriteLog(LogType.DEBUG, "   CheckSum = " + c.CheckSum);
                WriteLog(LogType.DEBUG, "--> ToString() = " + c.ToString());

                WriteLog(LogType.INFO, "}");
            }
            WriteLog(LogType.INFO, "------------------------------ END DUMP TLV File ------------------------------");

        }

        /// <summary>
        /// Body followed by the 40-character digest, the layout used for the file and the CE value.
        /// </summary>
        private string GetFileContent()
        {
            string b = GetBody();
            string s = b + SHA1;

            return s;
        }

        /// <summary>
        /// A bare newline skips NLog but still raises SendLog; the null-conditional call means no
        /// exception is thrown when nothing is subscribed.
        /// </summary>
        private void WriteLog(LogType lt, string s)
        {
            if (s != Environment.NewLine)
            {
                if (lt == LogType.INFO || lt == LogType.DEBUG) logger.Info(s);
                else logger.Error(s);
            }

            //Raising the event & invoking the method
            SendLog?.Invoke(this, new LogData(lt, s));
        }

        #endregion

    } //CAKEYS

    #region cakeyItem class
    /// <summary>
    /// One CA key entry, with every field held as a hex string.
    /// </summary>
    public class CAKEY
    {
        /// <summary>
        /// Two hex characters per byte, so RID is 10 characters long and Index is 2.
        /// </summary>
        public string RID { get; set; } //5 bytes

        public string Index { get; set; } //1 byte

        public string ExponentLength { get; set; }

        public string ModulusLength { get; set; }

        public string Exponent { get; set; }

        public string Modulus { get; set; }

        public string CheckSum { get; set; }

        /// <summary>
        /// Serializes in the same body layout that BuildCAKeyList parses.
        /// </summary>
        public override string ToString()
        {
            return (RID + Index + ExponentLength + ModulusLength + Exponent + Modulus); //Note: CheckSum Is not included!
        }

        /// <summary>
        /// Compares all seven fields, CheckSum included, with ordinal case-sensitive equality, so
        /// keys that differ only in the case of hex letters are not equal.
        /// </summary>
        public bool IsEqual(CAKEY rhs)
        {
            if (RID.Equals(rhs.RID) && Index.Equals(rhs.Index) && ExponentLength.Equals(rhs.ExponentLength) && ModulusLength.Equals(rhs.ModulusLength) && Exponent.Equals(rhs.Exponent) && Modulus.Equals(rhs.Modulus) && CheckSum.Equals(rhs.CheckSum))
            {
                return true;
            }
            else return false;

        }

    } //CAKEY
    #endregion
} //Excel2TLVAPI
