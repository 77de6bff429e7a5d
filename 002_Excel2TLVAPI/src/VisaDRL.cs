using System;
using System.Data;
using System.Text.RegularExpressions;
using Excel2TLVAPI.Common;
using NLog;

namespace Excel2TLVAPI
{
    public class VisaDRL : TLVfileWithDelmitersDRL
    {
        /// <summary>
        /// Defaults the version byte to 0xAA unless the caller passes one.
        /// </summary>
        public VisaDRL(String SourceFile, String inputCfgName, String version, String destinationFolder, Byte _Version = 0xAA) : base(SourceFile, _Version)
        {
            // Visa readcard drl adk spec
            String fileName = $"{inputCfgName}_00000{GetFileID()}00_4_{(utils.GetTimeStamp()):X8}.{version}";

            bGenerateOutputFile = true;
            // An empty string still writes the file next to the source; only a null folder
            // disables writing.
            if (String.IsNullOrEmpty(destinationFolder))
            {
                // Case no destination folder, the cstor did not receive intended param
                // this means that no file will be written
                if (destinationFolder == null)
                    bGenerateOutputFile = false;
                // Throws if SourceFile is null or empty, since FileInfo needs a path.
                destinationFolder = new System.IO.FileInfo(SourceFile).Directory.FullName;  
            }
            OutFile = System.IO.Path.Combine(destinationFolder, fileName);
            WriteLog(LogType.INFO, $"VISA DRL Cstor called. Version = {_Version:X2}, OutFile = {OutFile}");
        }

        // Constructor only called to read device drl. Called by UI.
        public VisaDRL(String s)
            : base(s)
        {
        }

        // Note: Currently hard coded to support Visa withdrawal/debit only.
        // Cash Advance and Refund transactions must be modified to support those.
        public Int32 GetFileID()
        {
            return 4;
        }

        public bool HasData()
        {
            return bFound;
        }

        // Return entire data content in byte array ready to be flashed
        public byte[] GetDataBytes()
        {
            return utils.HexStringToByteArray(GetTLVFileContent());
        }

        // Return entire data content
        public string GetData()
        {
            return GetTLVFileContent();
        }
        /// <summary>
        /// Produces the device form the string constructor accepts: header, then C1 with the tag
        /// list, then CE wrapping version, SHA-1 and body.
        /// </summary>
        public string GetDataWithTelsaLioHeader()
        {
            String newStr = GetTLVFileContent();
            // Append the telsalio header and tag list as well
            Byte[] telsalioHeader = { 0x4D, 0x47, 0x54, 0x4B, 0x41, 0x50, 0x31, 0x30 };
            // With file ID 4 this gives "00000400".
            String taglist = "00000" + GetFileID() + "00";
            TLV tlvTagList = new TLV("C1", taglist);
            TLV tlvConsH = new TLV("CE", newStr);
            return utils.ByteArrayToHexString(telsalioHeader)
                                + tlvTagList.ToString()
                                + tlvConsH.ToString();
        }
        public Byte[] GetDataWithTelsaLioHeaderBytes()
        {
            return utils.HexStringToByteArray(GetDataWithTelsaLioHeader());
        }


        // Suppored tables: VisaDRL and VisaDRLx where n is an int 
        // (i.e. VisaDRL and VisaDRL1, VisaDRL2 and so on)
        public void RunAndGenerateOutputFile(DataSet ds)
        {
            String Description = "";
            String Value = "";
            Int64 lngLen = 0;
            String StrLength;

            // iterate to each table within $ds
            foreach (DataTable dataTable in ds.Tables)
            {
                String slot = dataTable.ToString();
                // A table named VisaDRL_EMPTY stops all table processing but marks data as found,
                // so a file is still generated even if no group was added.
                if (slot.ToUpper().IndexOf("VISADRL_EMPTY") >= 0)  // Skip if it is just empty 
                {
                    bFound = true;
                    break;
                }
                // The table name is compared without regard to case, so VisaDRL, VISADRL1 and
                // visadrl2 are all processed.
                if (slot.ToUpper().IndexOf("VISADRL") < 0)    // Skip if it is neither VisaDRL nor symbol name (end_OR)
                {
                    continue;
                }

                bFound = true;
                // Visa DRL
                int ivalue;
                try
                {
                    // Trim all non-digits from the end
                    while (int.TryParse(slot.Substring((slot.Length - 1),1), out ivalue) == false)
                    {
                        slot = slot.Substring(0, (slot.Length - 1));
                    }
                    // Trim all non-digits from the beginning
                    while (int.TryParse(slot.Substring(0,1), out ivalue) == false)
                    {
                        slot = slot.Substring(1);
                    }
                }
                catch
                {
                    // With no digits the slot falls back to "", and TryParse below gives id 0. The
                    // id is only logged.
                    slot = "";
                }
                int id;
                int.TryParse(slot, out id);
                WriteLog(LogType.INFO, Environment.NewLine);
                WriteLog(LogType.INFO, $"Visa DRL. Slot = {id}");

                foreach (System.Data.DataRow dataRow in dataTable.Rows)
                {
                    // Note that the name of the tag is a random string, i.e. dataRow[0]
                    // Get tag and note that if it starts with 0x then we need to remove
                    // the 0x. The expected device data is FFFF instead of 0xFFFF.
                    // Tag
                    String StrTag = dataRow[0].ToString().Trim();
                    if (String.IsNullOrEmpty(StrTag))
                        continue;

                    //  Skip #1 row which is the column descriptor
                    if (StrTag.ToUpper() == "TAG")
                        continue;

                    // Handle the hex prefix tag format prefix, i.e. 0xAABB vs. AABB
                    try
                    {
                        // Tags shorter than two characters cause Substring to throw, which is
                        // reported as a format error.
                        if (StrTag.Substring(0, 2).ToUpper() == "0X")
                            StrTag = StrTag.Substring(2);
                    }
                    catch
                    {
                        WriteLog(LogType.ERROR, "Tag does not have expected format (i.e. 0xDF7E)");
                        throw new Exception("Tag does not have expected format (i.e. 0xDF7E)");
                    }

                    // Description
                    if (dataRow[4].ToString().Length > 0)  // Doesn't matter what value was in the cell[4] 
                    {
                        Description = dataRow[4].ToString();
                        Description = Description.Replace('\n',' ');
                        Description = Description.Replace('\r', ' ');
                    }

                    // Length
                    lngLen = dataRow[2] is DBNull ? -1 : long.Parse(dataRow[2].ToString(), System.Globalization.NumberStyles.HexNumber);

                    // Length encoding: up to 0x7F it is one byte ("05"), above that it is "82"
                    // plus four digits (0x100 becomes "820100"); 0x83FFFFFF is passed through as
                    // it is.
                    if (lngLen == 0x83FFFFFF)
                    {
                        StrLength = ("83FFFFFF"); // This means it contains value 'FFFFFF'
                    }
                    else if (lngLen > 0x7F)
                    {
                        StrLength = "82" + lngLen.ToString("X4").PadLeft(4, '0'); //0000
                    }
                    else
                    {
                        StrLength = (lngLen.ToString("X2").PadLeft(2, '0')); //00
                    }                
                    // The encoded length is computed but only the raw numeric length is handed to
                    // the TLV constructor.

                    // Value
                    Value = dataRow[1].ToString();
                    // Remove all spaces
                    String newValue = Regex.Replace(Value, @"\s+", "");
                    // Create a new TLV object
                    TLV newTLV = new TLV(StrTag, newValue, (int)lngLen);
                    // Add the object to the list
                    AddTLVItem(newTLV);

                    // We are done with this row in the TLVList
                }
                // Add the terminating tag FF36
                AddTLVItem(new TLV("FF36", ""));
            }

            // Create Output File if requested only when the content Table was found
            if (bFound)
            {
                // Done with processing all tables. Add Tag FF37 at the end of the 
                // list to terminate the entire list and include the total (Len)
                // of the collection, i.e. all FF36 (delimiter) as well as all Data.
                if (TLVList.Count > 0) // Only add terminating delimiter if there is at least one DATA
                    AddTLVItem(new TLV("FF37", ""));
                // GenerateOutputFile returns without writing when no destination folder was given.
                GenerateOutputFile(OutFile);
            }
        }

        private void WriteLog(LogType lt, String s)
        {
            if (s != Environment.NewLine)
            {
                if (lt == LogType.DEBUG || lt == LogType.INFO)
                    logger.Info(s);
                else
                    logger.Error(s);
            }

            // Send strings to users as well
            LogData lData = new LogData(lt, s);
            // Routes through _SendLog so that subclasses overriding it also see these messages.
            _SendLog(lData);
        }
        protected override void _SendLog(LogData e)
        {
            base._SendLog(e); 
        }

        // Create logger object to log all events
        private static NLog.Logger logger = LogManager.GetCurrentClassLogger();
    }
}
