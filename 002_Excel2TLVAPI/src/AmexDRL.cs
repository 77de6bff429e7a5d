/*
 * Turns Excel sheets whose names contain AMEXDRL into a TLV list, writes it to a file, and exposes
 * that content as hex or bytes, optionally wrapped with a fixed header and C1/CE TLVs. The
 * constructor fixes the output path first. RunAndGenerateOutputFile then appends one TLV per data
 * row through the inherited AddTLVItem, closes each sheet with FF36 and the whole list with FF37,
 * and calls GenerateOutputFile. The getters read GetTLVFileContent, so they return whatever the
 * list holds when they are called.
 */
using Excel2TLVAPI.Common;
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Data;
using System.Globalization;
using NLog;

namespace Excel2TLVAPI
{
    public class AmexDRL : TLVfileWithDelmitersDRL
    {
        /// <summary>
        /// Builds the name from the configuration name, the file ID and a hex timestamp; with "cfg"
        /// and version "v1" it reads cfg_00000500_4_ plus eight hex digits and .v1.
        /// </summary>
        public AmexDRL(string SourceFile, string inputCfgName, string version, string destinationFolder, byte _Version = 170) : base(SourceFile, _Version)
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

            // A null folder turns writing off but still gets a path in the source file's
            // directory; an empty string keeps writing on and writes into that directory.
            if (string.IsNullOrEmpty(destinationFolder))
            {
                if (destinationFolder == null) bGenerateOutputFile = false;
                destinationFolder = new FileInfo(SourceFile).Directory.FullName;
            }

            OutFile = Path.Combine(destinationFolder, OutputFileName);

            WriteLog(LogType.INFO, string.Format("AMEX DRL Cstor called. Version = {0}, OutFile = {1}", _Version.ToString("X2"), OutFile));
        }  //cstor

        public AmexDRL(string s) : base(s)
        {
        }

        static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// ID 5 is used both in the output file name and in the C1 slot value.
        /// </summary>
        public int GetFileID()
        {
            return 5;
        }

        public bool HasData()
        {
            return bFound;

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
        /// Returns the fixed 8-byte header as hex, then a C1 TLV holding slot 00000500, then a CE
        /// TLV carrying the whole body.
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

            foreach (DataTable dt in ds.Tables)
            {
                string Name = dt.ToString();
                // The _EMPTY test must come first because such a name also contains AMEXDRL; it
                // marks data as found and stops reading later tables, but the file is still
                // generated.
                if (Name.ToUpper().IndexOf("AMEXDRL_EMPTY") >= 0)
                {
                    bFound = true;
                    break;
                }
                else if (Name.ToUpper().IndexOf("AMEXDRL") < 0)
                    continue;

                else
                    bFound = true;


                /*
                 * gets the slot number. This will be the last 2 letters in sheet name. Example: AmexDRL2
                 * slot number will be 2
                 * 
                 * Note: we will support only 1 "Data Group" per file (file 0x05 only. the other files
                 * (2,3,4 shall have as many "groups" as you want)
                 */

                //Get slot number to build output file name
                int Slot;
                // Trailing and then leading non-digits are trimmed, so "AmexDRL2" becomes "2"; the
                // slot is only logged.
                try
                {
                    while (!int.TryParse(Name.Substring(Name.Length - 1, 1), out _)) Name = Name.Substring(0, Name.Length - 1); //while
                    while (!int.TryParse(Name.Substring(0, 1), out _)) Name = Name.Substring(1); //while
                }
                catch { Name = ""; } //try

                Slot = int.Parse(Name);

                WriteLog(LogType.INFO, Environment.NewLine);
                WriteLog(LogType.INFO, "Amex DRL. Slot = " + Slot);

                foreach (DataRow row in dt.Rows) //for each row of the datatable
                {
                    //TAG, VALUE, LEN, FORMAT, COMMENTS
                    strTag = row[0].ToString().Trim();

                    if (string.IsNullOrEmpty(strTag)) continue;
                    if (strTag.ToUpper() == "TAG") continue;

                    // A tag shorter than two characters makes Substring throw, which is reported
                    // as a format error and ends the run.
                    try
                    {
                        if (strTag.Substring(0, 2).ToUpper() == "0X") strTag = strTag.Substring(2);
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

                    // The LEN column is hex, so "1A" means 26 bytes; an empty cell gives -1.
                    lngLen = row[2] is DBNull ? -1 : long.Parse(row[2].ToString(), NumberStyles.HexNumber);

                    // Above 127 the length takes the 82 form with four hex digits, e.g. 200 gives
                    // 8200C8, while 26 gives 1A.
                    if (lngLen == 0x83FFFFFF)
                    {
                        Len = "83FFFFFF";
                    }
                    else if (lngLen > 127)
                    {
                        Len = "82" + lngLen.ToString("X4").PadLeft(4, '0');
                    }
                    else
                        Len = lngLen.ToString("X2").PadLeft(2, '0');

                    strValue = row[1].ToString();

                    // All whitespace is removed, so "9F 1A" becomes "9F1A".
                    Value = Regex.Replace(strValue, @"\s+", "");

                    TLV _TLV = new TLV(strTag, Value, (int)lngLen);

                    AddTLVItem(_TLV);

                } //foreach row

                //Using TAG FF36 NO LENGTH to indicate the DRL termination in the TLV output. This will be detected by the device EMV firmware so it can process other DRLs (i.e Amex after Default DRL)
                AddTLVItem(new TLV("FF36", "", -1));

            } //foreach table

            // FF37 is added only if some TLV exists.
            if (bFound)
            {
                if (TLVList.Count > 0) AddTLVItem(new TLV("FF37", "", -1));
                GenerateOutputFile(OutFile);
            }
        } //RunAndGenerateOutputFile

        /// <summary>
        /// A bare newline is not sent to NLog but is still forwarded to _SendLog; INFO and DEBUG go
        /// to the Info level, and any other type goes to Error.
        /// </summary>
        private void WriteLog(LogType lt, string s)
        {
            if (s != Environment.NewLine)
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

    } //AmexDRL
} //Excel2TLVAPI
