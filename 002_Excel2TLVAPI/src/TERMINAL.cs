using System;
using System.Data;
using System.Globalization;
using System.IO;
using NLog;
using Excel2TLVAPI.Common;

namespace Excel2TLVAPI
{
    public class TERMINAL : TLVfile
    {
        static Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// cstor - expects a source file name being passed in.
        /// </summary>
        public TERMINAL(string SourceFile, string inputCfgName, string version, string destinationFolder, byte _Version = 0xAA) : base(SourceFile, _Version)
        {

            // Output name is config name, "_00000", the file ID, "00_4_", an eight-digit hex
            // timestamp, then the version as extension; with ID 0 and version "bin" this gives
            // e.g. "CFG_00000000_4_0001E240.bin".
            string OutFileName = inputCfgName + "_00000" + GetFileID() + "00_" + "4" + "_" + utils.GetTimeStamp().ToString("X8") + "." + version;

            bGenerateOutputFile = true;
            // Empty and null both fall back to the source file's folder, but only null turns file
            // writing off; an empty string still writes the file.
            if (string.IsNullOrEmpty(destinationFolder))
            {
                if (destinationFolder == null)
                    bGenerateOutputFile = false;    // Backward compatibility, in new system we will always have destinationFolder.

                destinationFolder = new FileInfo(SourceFile).Directory.FullName;
            }

            OutFile = Path.Combine(destinationFolder, OutFileName);

            WriteLog(LogType.Normal, string.Format("TERMINAL Cstor called. Version = {0}, OutFile = {1}", _Version.ToString("X2"), OutFile));
        }

        // cstor. One parameter where we receive the TLVFile contents and parse it
        public TERMINAL(string s) : base(s) { }

        /// <summary>
        /// Always zero, so every name and C1 header built from it carries the same ID "00000000".
        /// </summary>
        public int GetFileID()
        {
            return 0;
        }

        /// <summary>
        /// Get it bHasData.
        /// </summary>
        /// <returns></returns>
        public bool HasData()
        {
            return bHasData;
        }

        /// <summary>
        /// Retrieve the TLV File contents as byte[].
        /// </summary>
        /// <returns></returns>
        public byte[] GetDataBytes()
        {
            return utils.HexStringToByteArray(GetTLVFileContent());
        }

        /// <summary>
        /// Retrieve the TLV File contents as string.
        /// </summary>
        /// <returns></returns>
        public string GetData()
        {
            return GetTLVFileContent();
        }

        /// <summary>
        /// Retrieve the TLV File contents with header as hex string.
        /// </summary>
        /// <returns></returns>
        public string GetDataWithTelsaLioHeader()
        {
            // The body is Version + SHA1 + TLV body, and the header below wraps it as 8 header
            // bytes, a C1 TLV holding the file ID, then a CE TLV holding that body.
            string s = GetTLVFileContent();

            // Insert MGTKAP10 we need to output as hex
            byte[] telsalioHeader = new byte[8] { 0x4D, 0x47, 0x54, 0x4B, 0x41, 0x50, 0x31, 0x30 };
            string ID = "00000" + GetFileID() + "00";
            // Length -1 lets TLV work out the length from the value instead of taking a fixed one.
            TLV iAPTerminalFileIDTLV = new TLV("C1", ID, -1);
            TLV APTerminalFileIDCommandTLV = new TLV("CE", s, -1);
            return utils.ByteArrayToHexString(telsalioHeader) + iAPTerminalFileIDTLV.ToString() + APTerminalFileIDCommandTLV.ToString();
        }

        /// <summary>
        /// Retrieve the TLV File contents with header as byte[].
        /// </summary>
        /// <returns></returns>
        public byte[] GetDataWithTelsaLioHeaderBytes()
        {
            return utils.HexStringToByteArray(GetDataWithTelsaLioHeader());
        }

        /// <summary>
        /// Reads every table whose name contains "TERM" in any case, skips rows until a "TAG"
        /// marker row, then turns each later row into one TLV item; the file is written once after
        /// all tables are read.
        /// </summary>
        public void RunAndGenerateOutputFile(DataSet ds)
        {
            string Comment = "";    // Tag description
            long lngLen = 0;       // Length in bytes.
            string Len = "";
            string strValue = "";        // TAG InitialValue
            string Value = "";
            // Cleared for each table, so every tab skips its own rows before its "TAG" marker.
            bool bTagDataStarted = false;   // Become true when we start getting records containing tag data.

            /// For each datatable (tabname)
            foreach (DataTable dt in ds.Tables)     
            {
                string tableName = dt.ToString();

                /// Process only TERM tabs.
                if( tableName.ToUpper().IndexOf("TERM") < 0)
                {
                    continue;       //     not the tab we need.
                }    

                // Set as soon as a matching tab exists, even if it holds no tag rows, so an empty
                // output body can still be written.
                bHasData = true;
                bTagDataStarted = false;

                /// For each row of this tab, in this table...
                foreach (DataRow row in dt.Rows)
                {
                    string strTag = row[0].ToString().Trim();      // TAG COLUMN

                    /// Skip if no valid data, empty row.
                    if (string.IsNullOrEmpty(strTag))
                    {
                        continue;
                    }

                    /// Skip row until we find Tag keyword or bTagDataStarted==true
                    if (strTag.ToUpper() != "TAG" && !bTagDataStarted)
                    {
                        continue;
                    }
                    else if (strTag.ToUpper() == "TAG")
                    {
                        bTagDataStarted = true; // Mark that we've seen the desired valid data.
                        continue;
                    }

                    // Substring(0, 2) throws on one-character tags, which is turned into a format
                    // error here.
                    try
                    {
                        /// Will remove leading 0x of Tag...
                        if (strTag.Substring(0, 2).ToUpper() == "0X")
                            strTag = strTag.Substring(2);
                    }
                    catch
                    {
                        WriteLog(LogType.Error, "Tag does not have expected format (i.e. 0xDF7E)");
                        throw new Exception("Tag does not have expected format (i.e. 0xDF7E)");
                    }

                    // Column 4 holds the description; when blank, the previous row's text is kept.
                    // It is only stored here and not put into the TLV.
                    if(row[4].ToString().Length>0)
                    {
                        Comment = row[4].ToString();
                        Comment = Comment.Replace('\n', ' ');        // Remove CR, LF
                        Comment = Comment.Replace('\r', ' ');
                    }

                    // Column 2 is the length in hex, "1A" gives 26 bytes; an empty cell takes the
                    // value's own length.
                    lngLen = row[2] is DBNull ? -1 : long.Parse(row[2].ToString(), NumberStyles.HexNumber);

                    // The length prefix built here is not passed to the TLV below, which gets only
                    // the plain length.
                    if (lngLen == 0x83FFFFFF)      // value is max...
                    {
                        Len = "83FFFFFF";
                    }
                    else if (lngLen > 127)
                    {
                        // Lengths over 127 use the 82 form with two length bytes: 0x0200 gives
                        // "820200".
                        Len = "82" + lngLen.ToString("X4").PadLeft(4, '0');
                    }
                    else
                    {
                        // Short form for 0..127: 0x1A gives "1A".
                        Len = lngLen.ToString("X2").PadLeft(2, '0');
                    }

                    strValue = row[1].ToString();
                    // All whitespace is dropped so values split over spaces or lines in the cell
                    // form one hex string.
                    Value = System.Text.RegularExpressions.Regex.Replace(strValue, @"\s+", "");       // Remove spaces.

                    // A zero length makes AddTLVItem drop the row.
                    TLV tlv = new TLV(strTag, Value, (int)lngLen);
                    AddTLVItem(tlv);      // Add to TLVfile
                }
            }
            /// After processing all records, write output.
            if (bHasData)
            {
                GenerateOutputFile(OutFile);
            }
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

            /// Write to the object's invoking class using event handler method.
            _SendLog(new LogData(lt, s));
        }

        /// <summary>
        /// This is the event to be passed to the caller of this Excel2TLVAPI.
        /// </summary>
        /// <param name="e"></param>
        protected override void _SendLog(LogData e)
        {
            base._SendLog(e);
        }

    }

}
