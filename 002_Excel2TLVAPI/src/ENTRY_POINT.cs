using Excel2TLVAPI.Common;
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Data;
using System.Globalization;
using NLog;
using System.Linq;

namespace Excel2TLVAPI
{
    /// <summary>
    /// Builds the entry point file (file ID 2) from sheets whose names contain "ENTRYPOINT", ending
    /// each sheet with FF35.
    /// </summary>
    public class ENTRY_POINT : TLVfileWithDelimiters
    {
        public ENTRY_POINT(string SourceFile, string inputCfgName, string version, string destinationFolder, byte _Version = 170) : base(SourceFile, _Version)
        {
            string OutputFileName;

            OutputFileName = inputCfgName
                  + "_00000"
                  + this.GetFileID()
                  + "00_"
                  + "4"
                  + "_" + utils.GetTimeStamp().ToString("X8")
                  + "." + version;

            // A null folder disables writing; an empty folder writes next to the source file.
            bGenerateOutputFile = true;

            if (string.IsNullOrEmpty(destinationFolder))
            {
                if (destinationFolder == null) bGenerateOutputFile = false;
                destinationFolder = new FileInfo(SourceFile).Directory.FullName;
            }

            OutFile = Path.Combine(destinationFolder, OutputFileName);

            WriteLog(LogType.INFO, string.Format("ENTRY_POINT Cstor called. Version = {0}, OutFile = {1}", _Version.ToString("X2"), OutFile));
        }  //cstor

        public ENTRY_POINT(string s) : base(s)
        {
        }

        static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();


        public int GetFileID()
        {
            return 2;
        }

        /// <summary>
        /// Set only by RunAndGenerateOutputFile when a matching sheet exists.
        /// </summary>
        public bool HasData()
        {
            return bHasData;
        }

        public byte[] GetDataBytes()
        {
            return utils.HexStringToByteArray(GetTLVFileContent());
        }

        public string GetData()
        {
            return GetTLVFileContent();
        }


        /// <summary>
        /// Same layout as the other files, with slot "00000200".
        /// </summary>
        public string GetDataWithTelsaLioHeader()
        {
            string Body = GetTLVFileContent();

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


        public void RunAndGenerateOutputFile(DataSet ds)
        {

            string Comment = "";
            string Len = "";
            long lngLen = 0;

            string strTag = "";
            string strValue = "";
            string Value = "";
            bool bOtherTLVs = false;

            foreach (DataTable dt in ds.Tables)
            {
                string Name = dt.ToString();
                if (Name.ToUpper().IndexOf("ENTRYPOINT") < 0)
                    continue;

                else
                    bHasData = true;


                /*
                 * gets the slot number. This will be the last 2 letters in sheet name. Example: ENTRYPOINT2
                 * slot number will be 2
                 * 
                 * Note: we will support only 1 "Data Group" per file (file 0x02 only. the other files 
                 * (3,4,5 shall have as many "groups" as you want)
                 */

                //Get slot number to build output file name
                int Slot;
                // Digits are stripped from both ends of the sheet name, e.g. "ENTRYPOINT2" gives
                // 2; a name without digits gives slot 0, which is only logged.
                try
                {
                    while (!int.TryParse(Name.Substring(Name.Length - 1, 1), out _)) Name = Name.Substring(0, Name.Length - 1); //while
                    while (!int.TryParse(Name.Substring(0, 1), out _)) Name = Name.Substring(1); //while
                }
                catch { Name = ""; } //try

                int.TryParse(Name, out Slot);

                WriteLog(LogType.INFO, Environment.NewLine);
                WriteLog(LogType.INFO, "ENTRYPOINT. Slot = " + Slot);

                foreach (DataRow row in dt.Rows) //for each row of the datatable
                {
                    //TAG, VALUE, LEN, FORMAT, COMMENTS
                    bOtherTLVs = false;
                    // Reset for each row so a comment is not carried over to the next row.
                    Comment = "";

                    strTag = row[0].ToString().Trim();
                    strValue = row[1].ToString();

                    if (row[4].ToString().Length > 0)
                    {
                        Comment = row[4].ToString();
                        Comment = Comment.Replace('\n', ' '); //remove line breaks
                        Comment = Comment.Replace('\r', ' '); //remove carriage returns
                    }

                    //A row without a tag but with a value, marked "Other TLVs" in its comments, is kept as free format content
                    if (string.IsNullOrEmpty(strTag) && !string.IsNullOrEmpty(strValue) && Comment.ToUpper().Contains("OTHER TLVS")) bOtherTLVs = true;

                    // A tagless "Other TLVs" row is kept with an empty tag, and its value is
                    // written as is.
                    if (string.IsNullOrEmpty(strTag) && !bOtherTLVs) continue;
                    if (strTag.ToUpper() == "TAG") continue;

                    try
                    {
                        if (!string.IsNullOrEmpty(strTag) && strTag.Substring(0, 2).ToUpper() == "0X") strTag = strTag.Substring(2);
                    }
                    catch
                    {
                        WriteLog(LogType.ERROR, "Tag does not have expected format (i.e. 0xDF7E)");
                        throw new Exception("Tag does not have expected format (i.e. 0xDF7E)");
                    }

                    // The LEN cell is hex, e.g. "1A" is 26 bytes; an empty cell, as an "Other
                    // TLVs" row may leave it, takes the value's own length.
                    lngLen = row[2] is DBNull ? -1 : long.Parse(row[2].ToString(), NumberStyles.HexNumber);

                    if (lngLen == 0x83FFFFFF) //This should not happen with this type of file data
                    {
                        Len = "83FFFFFF";
                    }
                    else if (lngLen > 127)
                    {
                        // Lengths of 128 and above use the two byte "82" form, e.g. 0x90 becomes
                        // "820090".
                        Len = "82" + lngLen.ToString("X4").PadLeft(4, '0');
                    }
                    else
                        Len = lngLen.ToString("X2").PadLeft(2, '0');

                    Value = Regex.Replace(strValue, @"\s+", "");
                    TLV _TLV = new TLV(strTag, Value, (int)lngLen);

                    AddTLVItem(_TLV);

                } //foreach row

                //Using TAG FF35 NO LENGTH to indicate the Entry Point file termination in the TLV output.
                AddTLVItem(new TLV("FF35", "", -1));

            } //foreach table

            if (bHasData)
            {
                GenerateOutputFile(OutFile);
            }
        } //RunAndGenerateOutputFile

        private void WriteLog(LogType lt, string s)
        {
            if (s != System.Environment.NewLine)
            {
                if (lt == LogType.INFO || lt == LogType.DEBUG) logger.Info(s);
                else logger.Error(s);
            }

            _SendLog(new LogData(lt, s));
        }

        protected override void _SendLog(LogData e)
        {
            base._SendLog(e);
        }

    } //ENTRY_POINT
} //Excel2TLVAPI
