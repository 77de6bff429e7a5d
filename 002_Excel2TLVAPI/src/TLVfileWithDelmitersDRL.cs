using Excel2TLVAPI.Common;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Excel2TLVAPI
{
    /// <summary>
    /// TelsaLio Device's TLV Constructed File with Delimiters
    /// </summary>
    public abstract class TLVfileWithDelmitersDRL
    {
        // Declare log type to be sent externally
        public event EventHandler<LogData> SendLog;

        // Publish SendLog event
        protected virtual void _SendLog(LogData e)
        {
            SendLog?.Invoke(this, e);
        }

        protected String SourceFile { get; set; }
        protected String OutFile { get; set; }
        protected bool bFound { get; set; }
        private String Version { get; set; }
        private String SHA1 { get; set; }
        private String Body { get; set; }
        protected bool bGenerateOutputFile { get; set; }

        // Keep track of all TLV Constructed objects
        protected List<TLV> TLVList = new List<TLV>();
        // Keep track of all TLV Primitives
        private List<TLV> TempTLVList = new List<TLV>();

        /// <summary>
        /// Mandatory constructor from input file
        /// </summary>
        /// <param name="_Version"></param>
        public TLVfileWithDelmitersDRL(String _SourceFile, Byte _Version)
        {
            // X2 yields two uppercase hex digits, so a version byte of 0xAA becomes "AA" and 0x05
            // becomes "05"; this string is later prefixed to the file content as-is.
            Version = _Version.ToString("X2");
            SourceFile = _SourceFile;
            WriteLog(LogType.INFO, $"Base Cstor called. Version = {Version}, SourceFile = {SourceFile}");
        }

        // Used specifially for TLV Constructed File. Expect to have data formated as follow:
        // 4D47544B41503130     Always
        // 00000102 or          (1) C1 Tag List 
        // 00000103 
        // E30220AA             (2) E3 Ter Attribute
        // CExxxx               (3) CE Device Data
        public TLVfileWithDelmitersDRL(String s)
        {
            // A string shorter than 16 characters passes this check but makes Substring throw
            // ArgumentOutOfRangeException.
            if (String.IsNullOrEmpty(s))
                throw new Exception("Input is null or empty");
            // Start with 4D47544B41503130. Case INsensitive
            String Header = s.Substring(0, 16);
            // Only the first 16 characters are checked, and the comparison ignores case; the
            // header is dropped before TLV parsing so the parser starts at the first tag.
            if (Header.ToUpper() != "4D47544B41503130")
                throw new Exception("File Header is not DynaFlex device!");
            // Truck Header and start processing TLV objects
            String newStr = s.Substring(Header.Length);
            // Stays empty unless a CE tag is found, which makes the constructor return early with
            // bFound left false.
            String strFF37 = "";

            // Parse to retrieve the output tag list tag (Tag = 'C1') as well as the
            // device data Engine("CE"). Every other tag is ignored
            List<TLV> tmpTLVList = TLV.parseTLVData(newStr);
            foreach (TLV t in tmpTLVList)
            {
                if (t.Tag == "C1")
                {
                    WriteLog(LogType.DEBUG, $"TLVfile(s): Tag = {t.Tag}, Len = {t.Len:X}, Value = {t.Value}");
                    continue; // CONTINUE. Doing nothing for this Tag
                    // This TLVfileWithDelmiter interface does not store output tag list
                }
                else if (t.Tag == "E3")
                {
                    WriteLog(LogType.DEBUG, $"TLVfile(s): Tag = {t.Tag}, Len = {t.Len:X}, Value = {t.Value}");
                }
                else if (t.Tag == "CE")
                {
                    WriteLog(LogType.DEBUG, $"TLVfile(s): Tag = {t.Tag}, Len = {t.Len:X}, Value = {t.Value}");
                    // Only the first CE tag is used; any tags after it are not examined.
                    strFF37 = t.Value; // Found ("CE") Device Data. No need to parse through the rest
                    break;
                }
            }
            // Case s is FF37<len><value>, the $strFF37 remains empty. No need to process
            if (String.IsNullOrEmpty(strFF37))
                return;

            // Dissemble Device Data. It contains the version, sha1 and content of FF37
            // Version : 2-bytes
            // SHA1 : 20-byte or 40 characters
            // Content: Remaining content of CE in Constructed TLV file. Either "001F8407F00000FF38<len><FF38>
            //          or "00" meaning not container non-TLV items
            Version = strFF37.Substring(0, 2);
            // Version has already been read from the first two characters, so a not-found reply
            // still reports "AA" through GetVersion while SHA1 and Body stay null.
            if (strFF37.Equals("AA")) // When ReadData was called and there is no data, StatusCode = AA(NOT FOUND)
                return;

            // Layout of the CE value: two hex characters of version, forty of SHA-1, then the
            // body. A value shorter than 42 characters throws here.
            SHA1 = strFF37.Substring(2, 40);
            Body = strFF37.Substring(42);

            // Convert Body(originally string) to byte[] making it ready to compute SHA-1 checksum
            int convertFailure;
            // The checksum covers only the body bytes, never the version or the embedded SHA-1
            // itself.
            byte[] BodyByteArray = HexEncoding.GetBytes(Body, out convertFailure);
            // Verify if conversion succeeds
            if (convertFailure > 0)
                throw new Exception("Failed to convert Body string to bytes!");

            // Calculate Body SHA1 block
            try
            {
                // The computed hash is uppercase hex without dashes; the embedded SHA-1 may be
                // written in either case.
                using (SHA1Managed SHA1Hash = new SHA1Managed())
                {
                    // Convert enncoded header and encoded message and store in byte array
                    byte[] hash = SHA1Hash.ComputeHash(BodyByteArray, 0, BodyByteArray.Length);
                    // convert the byte array into hexadecimal string
                    string BodyChecksum = BitConverter.ToString(hash).Replace("-", String.Empty);
                    // Verify if CALCULATED SHA1 matches EMBEDDED SHA1
                    if (!BodyChecksum.Equals(SHA1, StringComparison.OrdinalIgnoreCase))
                        throw new Exception("Calculated SHA1 of content NOT EQUAL Embedded SHA1 checksum!");
                    // Set flag to indicate that VISA DRL object was found
                    bFound = true;
                }
            }
            catch (Exception e)
            {
                // Mismatch and conversion errors are rethrown with only the message kept; the
                // original exception type and stack are lost.
                throw new Exception(Environment.NewLine + "TLVfile(string s) constructor: Exception = " + e.Message);
            }
       }

        public String GetVersion()
        {
            return Version;
        }

        // Return full body of TLV delimiter file
        public String GetBody()
        {
            // Body is set only by the string constructor and cleared by SetBody, so the TLV list
            // is flattened only when the object was built from table data or SetBody.
            String strFlatList = "";
            // ADK API always return 'Body'
            // Return the reconstructed file when the source is from CSV.
            // To identify this condition, just look if TLVList's length is more than zero
            if (String.IsNullOrEmpty(Body) && TLVList.Count > 0)
            {
                // When both Body and TLVList are empty, Body (null or empty) is returned, and
                // CalculateChecksum then hashes no bytes.
                strFlatList = TLV.tlvListToStringFlat(TLVList);
            }
            else
                strFlatList = Body;
            return strFlatList;
        }

        // Used to initialized TLVList from string s and calculate SHA1Value
        // Return the complete TLV content of $s. Useful to identify if any delmimiters are
        // missing
        public String SetBody(String s)
        {
            WriteLog(LogType.DEBUG, "SetBody: new body = " + s);
            if (String.IsNullOrEmpty(s))
                throw new Exception("SetBody: Input string null or empty!");

            // Setup 'Body' to null since we are not using it here
            Body = null;

            // Create a list of all objects in s
            List<TLV> newTLVList = TLV.parseTLVData(s);
            // Only constructed FF37 objects at the top level are kept; any other top-level tag in
            // s is dropped from the body.
            List<TLV> list = new List<TLV>();

            // Go through the list and look for tag = "FF37"
            foreach (TLV i in newTLVList)
            {
                if (i.IsConstructed && i.Tag == "FF37")
                    list.Add(i);
            }
            // Save the list as a member of the class
            TLVList = list;
            // Make sure initialization occured properly
            String strFlatList = TLV.tlvListToStringFlat(TLVList);
            // Calculate SHA1Value Checksum
            SHA1 = CalculateChecksum();
            // SHA1 now reflects the filtered FF37 list, not the raw input s.
            WriteLog(LogType.DEBUG, "SetBody: new SHA1 = " + SHA1);
            return strFlatList;
        }

        public String GetOutputFile()
        {
            return OutFile;
        }
        
        public String GetHashValue()
        {
            return SHA1;
        }

        public bool IsOutputFileGenerated()
        {
            return bGenerateOutputFile;
        }

        // The FF36 (Delimiters) are added at the end of each group
        protected void AddTLVItem(TLV i)
        {
            // A null item adds nothing and does not close a group.
            if (i == null)
            {
                WriteLog(LogType.DEBUG, "AddTLVItem: Item is null. Nothing to add");
                return;
            }

            // FF36 closes the current group: the primitives collected so far are wrapped into one
            // FF36 container in TLVList, and the temporary list is emptied for the next group.
            if (i.Tag.ToUpper() == "FF36")
            {
                // Clean up. Reverse functionality
                // Make into a string of values of all the TLVs in the temp list ($TempTLVList)
                String strFlatList = TLV.tlvListToStringFlat(TempTLVList);
                // Create a new object that will hold all TLV values in its container
                TLV newTLV = new TLV("FF36", strFlatList);
                // Add the object to the FF37 group. FF36 will continue
                // to be used as delimiters.
                TLVList.Add(newTLV);
                WriteLog(LogType.DEBUG, $"AddTLVItem: Tag (Delimiter) = {newTLV.Tag}, Len = {newTLV.Len:X}, Value = {newTLV.Value}");
                // Clearing is required so each FF36 holds only its own table's items.
                TempTLVList.Clear();
                return;
            }
            else if (i.Tag.ToUpper() == "FF37") {
                // Clean up. Reverse functionality
                // Make into a string of values of all THE TLVs in the TLVList ($TLVList)
                // This is the one to be returned to application any time SetBody or GetBody
                // is called
                String strFlatList = TLV.tlvListToStringFlat(TLVList);
                TLV newTLV = new TLV("FF37", strFlatList);
                TLVList.Clear();
                TLVList.Add(newTLV);
                WriteLog(LogType.DEBUG, $"AddTLVItem: Tag (Delimiter) = {newTLV.Tag}, Len = {newTLV.Len:X}, Value = {newTLV.Value}");
                // The checksum must follow the FF37 wrap because GetBody flattens TLVList, so the
                // hash covers the final FF37 object.
                SHA1 = CalculateChecksum();
                return;
            }

            // Zero-length primitives are never stored, so they do not appear in any FF36 group.
            if (i.Len == 0)
                return;

            // Save the object to the temp list
            WriteLog(LogType.DEBUG, $"AddTLVItem: Tag = {i.Tag}, Len = {i.Len:X}, Value = {i.Value}");
            TempTLVList.Add(i);
        }

        #region SHA-1 Checksum

        // Brute-force method to calculate payload SHA-1 CheckSum. Look for Tag = 'ff36'
        // For every occurence, Add its value to a byte-array. At the end of WriteTLVFile, 
        // before Header checksum, call this method to retrieve the entire body content and
        // calculate the SHA-1 checksum
        private String CalculateChecksum()
        {
            // Also stores the result in SHA1 as a side effect, besides returning it.
            String SHA1String = string.Empty;
            // Start calculating SHA1Value where the Length is present
            // Get entire Body and remove Tag and Len from all TLV Items. Calculate the SHA1 CheckSum
            // Place it at the beginning of the file right after <Version><SHA1Value>
            // Retrieve the TLV Content. Convert it to bytes and calculate its SHA-1 CheckSum
            String ff37body = GetBody();
            // Convert string to bytes
            int iFailedConvertion;
            // The body must be an even-length hex string; any conversion failure stops the
            // checksum.
            byte[] ff37bodybytes = HexEncoding.GetBytes(ff37body, out iFailedConvertion);
            // Verify if conversion succeeds
            if (iFailedConvertion > 0)
                throw new Exception("Failed to convert Body string to bytes!");

            // Calculate SHA1Value for FF37 object
            try
            {
                using (SHA1Managed SHA1Hash = new SHA1Managed())
                {
                    byte[] hash = SHA1Hash.ComputeHash(ff37bodybytes, 0, ff37bodybytes.Length);
                    string SHA1Value = BitConverter.ToString(hash).Replace("-", String.Empty);
                    SHA1 = SHA1Value;
                }
            }
            catch (Exception e)
            {
                throw new Exception(Environment.NewLine + "CalculateChecksum: Exception = " + e.Message);
            }
            return SHA1;
        }
        #endregion

        // Build string content of the terminal drl file, 
        // <version><SHA1Value><Content<
        protected String GetTLVFileContent()
        {
            // Field order is version, SHA-1, body, matching what the string constructor splits
            // back apart.
            String strCollection = GetBody();
            // Entire file body is the same as the body content when producing
            // TelsaLio payment data, i.e. there is no other 'non-drl' content.
            String newStr = Version + SHA1 + strCollection;
            return newStr;
        }

        // Save terminal drl file. This applies to terminal drl file only. The file
        // shall always contain a constructed object with tag = 'ff37'.
        protected void GenerateOutputFile(string outFile)
        {
            // Verify if user wants the output file to be generated
            if (!bGenerateOutputFile)
                return;
            try
            {
                WriteLog(LogType.INFO, "GenerateOutputFile(): ");
                WriteLog(LogType.DEBUG, outFile);
                // Delete output file if it exists
                if (File.Exists(outFile))
                {
                    // Existence is checked on the outFile parameter but OutFile is deleted;
                    // callers pass OutFile, so both are the same path here.
                    File.Delete(OutFile);
                    // Waits a second after deleting before the file is reopened for writing.
                    System.Threading.Thread.Sleep(1000);
                }

                

                // Convert the TLV Content (version + Body) to byte[] ready to be
                // written to the file
                byte[] newBuffer = utils.HexStringToByteArray(GetTLVFileContent());
                // Create file. Lock it until we are done with it
                using (BinaryWriter Writer = new BinaryWriter(File.OpenWrite(outFile)))
                {
                    // Write TLV Content to the file. 
                    try
                    {
                        Writer.Write(newBuffer);
                        Writer.Flush();
                        DumpTLVFile(outFile);
                    }
                    catch (ArgumentNullException) {
                        // A null buffer leaves an empty file instead of failing the whole
                        // generation.
                        WriteLog(LogType.DEBUG, "GenerateOutputFile(): Creating binary file without content");
                    }
                } // File is automatically closed when we exit the using braces
            }
            catch (Exception e)
            {
                throw new Exception(Environment.NewLine + "GenerateOutputFile exception = " + e.Message);
            }
        }

        // Debug Only
        private void DumpTLVFile(String outFile) {
            // Output Header
            // <Version><SHA1Value>
            // Convert the content into TLV
            String ff37body = GetBody();
            // Builds the same content as GetTLVFileContent; it is only assembled here and is never
            // written.
            String newStr = Version + SHA1 + ff37body;

            WriteLog(LogType.INFO, "--------------- DUMP TLV File: " + outFile + " ---------------");
            WriteLog(LogType.INFO, "Version = ");
            WriteLog(LogType.DEBUG, Version);
            WriteLog(LogType.INFO, "SHA1 = ");
            WriteLog(LogType.DEBUG, SHA1);

            // Go through the TLV list for debugging purposes
            foreach (TLV t in TLVList)
            {
                WriteLog(LogType.DEBUG, $"  Tag = {t.Tag}, Len = {t.Len:X}, Value = {t.Value}");
            }
            WriteLog(LogType.INFO, "------------------------------ END DUMP TLV File ------------------------------");
        }

        // Log messages
        private void WriteLog(LogType lt, String s)
        {
            // A bare newline is not written to NLog but is still passed to event subscribers.
            if (s != Environment.NewLine)
            {
                if (lt == LogType.DEBUG || lt == LogType.INFO)
                    logger.Info(s);
                else
                    logger.Error(s);
            }

            // Send strings to users as well
            LogData lData = new LogData(lt, s);
            SendLog?.Invoke(this, lData);
        }

        // Create logger object to log all events
        private static NLog.Logger logger = LogManager.GetCurrentClassLogger();

    }
}
