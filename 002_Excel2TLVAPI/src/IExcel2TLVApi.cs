using System;
using System.Collections.Generic;
using Excel2TLVAPI.Common;

namespace Excel2TLVAPI.Interface
{
    public interface IExcel2TLVApi
    {
        event EventHandler<LogData> SendLog;

        int RunAndGenerateOutput(string inputFile, string inputCfgName, string version, string destinationFolder, out List<object> tlvObjects);
    }
}
