/*
 * Drives the main window's file, configuration and device-control actions for a connected
 * card-reader device. It sends raw files or EMV configuration to the device, reads files back, and
 * converts Excel, XML or JSON configuration into AmadisItem lists. Those lists can be shown in
 * listviewAmadisData, exported to binary, XML or JSON files, or copied to the clipboard. Other
 * handlers connect, disconnect and reset the device, set idle-screen images and read or write
 * single configuration items. While an Excel file is converted, an unawaited background task polls
 * a local flag every 200 ms and animates txtblkFlashStatus through setFlashStatus, which marshals
 * onto the UI thread. Many handlers read the shared mOperationStatus flag right after a device
 * call to report the outcome or decide whether to offer a reset.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using MTUSDKNET;
using System.IO;
using System.Windows.Controls;
using Excel2TLVAPI;
using Excel2TLVAPI.Interface;
using System.Text;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace DynaFlexUtility
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, IEventSubscriber, IConfigurationCallback, IFallbackAdapter
    {        
        /// <summary>
        /// Async void click handler. It needs a connected mDevice and a selected file ID. Any real
        /// ID has a binary file browsed and sent raw. The three pseudo-IDs "Excel", "XML" and
        /// "JSON" are converted and sent as EMV configuration instead, and a result dialog follows.
        /// </summary>
        private async void BtnSendFile_Click(object sender, RoutedEventArgs e)
        {
            string sFilepath = "";

            string sStatus = "";
            if (mDevice == null)
            {
                sStatus = "Device is not connected.";
                msgBox(sStatus, MSG_BOX_TYPE.ERROR ,"DynaFlex Utility");
                return;
            }

            if (cbGetFileId.SelectedItem == null)
            {
                msgBox("Please select a valid File ID from the dropdown.", MSG_BOX_TYPE.ERROR, "DynaFlex Utility");
                return;
            }

            string sFileID = cbGetFileId.SelectedValue.ToString();
            // Each of these checks compares the whole ID. BtnGetFile_Click instead rejects any ID
            // that merely contains one of these words.
            if (!utils.stringEqual(sFileID, "Excel", true) && !utils.stringEqual(sFileID, "XML", true)
                && !utils.stringEqual(sFileID, "JSON", true)) // applied only to Send File
            {
                sFilepath = utils.browseFile(BROWSE_FILE_FILTER.BINARY);
                if (string.IsNullOrEmpty(sFilepath))
                {
                    return;
                }

                sendFileToDevice_Raw(sFilepath, cbGetFileId.SelectedValue.ToString(), true);
            }
            else
            {   // For EMV Configuration Excel file

                // This branch runs only when the ID matched one of the three names, so one of the
                // cases below always replaces ALL_FILES.
                BROWSE_FILE_FILTER eFileType = BROWSE_FILE_FILTER.ALL_FILES;
                if (utils.stringEqual(sFileID, "Excel", true)) // Send Excel File ID
                {
                    eFileType = BROWSE_FILE_FILTER.EXCEL;
                }
                else if (utils.stringEqual(sFileID, "XML", true)) // Send XML File ID
                {
                    eFileType = BROWSE_FILE_FILTER.XML;
                }
                else if (utils.stringEqual(sFileID, "JSON", true)) // Send JSON File ID
                {
                    eFileType = BROWSE_FILE_FILTER.JSON;
                }

                sFilepath = utils.browseFile(eFileType);
                if (string.IsNullOrEmpty(sFilepath))
                {
                    return;
                }

                // Waits until every converted item has been sent or sending has stopped. Only then
                // does the success or failure dialog appear.
                bool isConverted = await convertAndSendConfigToDevice(sFilepath, eFileType);
                if (isConverted)
                {
                    msgBox("SUCCESSFULLY Sending Config data to Device."
                        , MSG_BOX_TYPE.INFO, "DynaFlex Utility");
                }
                else
                {
                    msgBox("FAILED Sending Config data to Device"
                        , MSG_BOX_TYPE.ERROR, "DynaFlex Utility");
                }
            }
        }

        /// <summary>
        /// Reads a file from the device for the selected ID. IDs containing "Excel", "JSON" or
        /// "XML" are rejected because those entries exist only for sending configuration. Any
        /// exception is logged and shown, and the window stays usable.
        /// </summary>
        private void BtnGetFile_Click(object sender, RoutedEventArgs e)
        {
            string sFileID = "";
            string sFilepath = "";

            try
            {
                if (cbGetFileId.SelectedValue == null)
                {
                    msgBox("Please select a valid FileID.", MSG_BOX_TYPE.ERROR, "DynaFlex Utility");
                    return;
                }

                sFileID = cbGetFileId.SelectedValue.ToString();

                if (sFileID.Contains("Excel") || sFileID.Contains("JSON") || sFileID.Contains("XML"))
                {
                    msgBox("GetFile does not support this file type [" + sFileID + "]", MSG_BOX_TYPE.ERROR, "DynaFlex Utility");
                    return;
                }

                getFile(sFileID);
            }
            catch (Exception ex)
            {
                logMsg(string.Format("Get File Error: {0}\nFile ID: [{1}]\nFile path: [{2}]", ex.Message, sFileID, sFilepath));
                msgBox(string.Format("Get File failed [File ID: {0}].\nError: {1}", sFileID, ex.Message)
                    , MSG_BOX_TYPE.ERROR, "DynaFlex Utility");
            }
        }

        /// <summary>
        /// Cancels any running transaction through the device, then re-enables the start button.
        /// The button is re-enabled even when no device is present.
        /// </summary>
        private void BtnStopEMV_Click(object sender, RoutedEventArgs e)
        {
            cancellTransaction();
            btnStartEMV.IsEnabled = true;
        }

        private void cancellTransaction()
        {
            IDevice device = getDevice();
            if (device != null)
            {
                device.cancelTransaction();
            }
        }

        /// <summary>
        /// Safe to call from background tasks because the work is run through Dispatcher.Invoke,
        /// which blocks the caller until the UI thread has applied it. RED and GREEN select their
        /// brushes. Any other value, including the default BLUE, gives blue.
        /// </summary>
        protected void setFlashStatus(string msg, LabelColor color = LabelColor.BLUE)
        {
            this.Dispatcher.Invoke(() =>
            {
                switch (color)
                {
                    case LabelColor.RED:
                        txtblkFlashStatus.Foreground = System.Windows.Media.Brushes.Red;
                        break;

                    case LabelColor.GREEN:
                        txtblkFlashStatus.Foreground = System.Windows.Media.Brushes.Green;
                        break;

                    default:
                        txtblkFlashStatus.Foreground = System.Windows.Media.Brushes.Blue;
                        break;
                }

                txtblkFlashStatus.Text = msg;
            });
        }

        /// <summary>
        /// Converts an Excel EMV configuration file with prefix "CFG000001" and version "X01". Each
        /// PROPERTIES entry is expanded into one item per PROPERTY, kept when Size &gt; 0. Every
        /// other entry is kept when hasData is true. On an exception it logs and returns whatever
        /// was collected, which may be an empty list, so the caller treats that as failure.
        /// </summary>
        private async Task<List<AmadisItem>> convertExcelConfigFile(string sFilepath)
        {
            List<AmadisItem> amadisItems = new List<AmadisItem>();
            IExcel2TLVApi excel2TLV_API = new Excel2TLVApi();

            bool isConverted = false;

            // Notify and wait for excel configuration file to be converted.
            Task.Run(async () =>
            {
                // The task is not awaited. It loops until isConverted is set, redrawing the label
                // every 200 ms with one more dot pair each tick, for example icount 2 gives
                // "CONVERTING DATA. . . . .PLEASE WAIT".
                int icount = 0;
                do
                {
                    setFlashStatus("CONVERTING DATA" + waitingDots(icount) + "PLEASE WAIT", LabelColor.RED);
                    icount++;
                    await Task.Delay(200);
                } while (!isConverted);

                // Once the flag flips, shows FINISHED for one second and then clears the label.
                setFlashStatus("CONVERTING DATA" + waitingDots(icount) + "FINISHED", LabelColor.BLUE);
                await Task.Delay(1000);
                setFlashStatus("");
            });

            // Gives the animation a second on screen before the conversion call starts.
            await Task.Delay(1000);

            // convert excel config file.
            try
            {
                List<object> listConfigData;
                excel2TLV_API.RunAndGenerateOutput(sFilepath, "CFG000001", "X01", null, out listConfigData);
                // Set straight after the converter returns so the animation stops even though the
                // result walk below is still running.
                isConverted = true;
                foreach (object item in listConfigData)
                {
                    if (item is PROPERTIES)
                    {
                        var properties = (PROPERTIES)item;
                        foreach (PROPERTY prop in properties.PropertyList)
                        {
                            AmadisItem amadisItem = new AmadisItem(prop);
                            if (amadisItem.Size > 0)
                                amadisItems.Add(amadisItem);
                        }
                    }
                    else
                    {
                        AmadisItem amadisItem = new AmadisItem(item);
                        if (amadisItem.hasData)
                        {
                            amadisItems.Add(amadisItem);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Also set on failure. Without it the polling loop above would never end.
                isConverted = true;
                logMsg("convertExcelConfigFile Error: " + ex.Message);
            }

            return amadisItems;
        }


        /// <summary>
        /// Returns false when conversion gives no items, the file type is not Excel, XML or JSON,
        /// or sending stops early on an exception, which is logged.
        /// </summary>
        private async Task<bool> convertAndSendConfigToDevice(string sFilepath, BROWSE_FILE_FILTER filetype)
        {
            string sLogMsg = "";
            List<AmadisItem> listAmadisItems = null;
            // Any other filter value leaves the list null, which the check below turns into a
            // false result.
            switch (filetype)
            {                
                case BROWSE_FILE_FILTER.EXCEL:
                    listAmadisItems = await convertExcelConfigFile(sFilepath);
                    break;

                case BROWSE_FILE_FILTER.XML:
                    listAmadisItems = utils.convertConfig_XML(sFilepath);
                    break;

                case BROWSE_FILE_FILTER.JSON:
                    listAmadisItems = utils.convertConfig_JSON(sFilepath);
                    break;
            }

            if(listAmadisItems == null || listAmadisItems.Count == 0)
            {
                return false;
            }

            try
            {
                // Items are sent one at a time in list order, each followed by a pause of
                // mEmvConfigSendingInterval.
                foreach (AmadisItem item in listAmadisItems)
                {
                    // Non-PROPERTY items are sent as a file keyed by item.ID. PROPERTY items are
                    // applied through setEmvPROPERTY instead.
                    if (utils.stringEqual( item.Type, "PROPERTY", true) == false)
                    {
                        // There is a need to INFORM User if there is an EMPTY data .................
                        MessageBoxResult empty_result = MessageBoxResult.Yes;
                        // An empty item would clear that configuration on the device, so the user
                        // must confirm it. Answering No skips just that item, and the loop carries
                        // on.
                        if (item.hasData == false)
                        {
                            empty_result = msgBox("The " + item.Name + " data is empty.\n\n" +
                                                "Sending empty data will result in emptying the database " +
                                                "for this EMV configuration.\n\nDo you want to proceed?", MSG_BOX_TYPE.YESNO, "DynaFlex Utility");
                        }

                        if (empty_result == MessageBoxResult.Yes)
                        {
                            string sFileID = item.ID;
                            // Items without an ID are skipped silently, but the pause after them
                            // still happens.
                            if (!string.IsNullOrEmpty(sFileID))
                            {
                                sLogMsg = string.Format("\nSend Config to device...\nFile: {0}; Type: {1}; Size: {2}\nData: [{3}]",
                                    item.Name, item.Type, item.Size, utils.ByteArrayToHexString(item.getDataBytes()));
                                logMsg(sLogMsg);
                                await sendFile(sFileID, false, item.getDataBytes());
                            }
                        }
                    }
                    else
                    { // AmadisItem is type: [PROPERTY]
                        await setEmvPROPERTY(item);
                    }
                    // Applied after every item, including skipped or declined ones.
                    await Task.Delay(mEmvConfigSendingInterval);
                }                
            }
            catch (Exception ex)
            {
                logMsg("Error: " + ex.Message);
                // Stops at the first exception. Items already sent before it stay on the device,
                // and the caller reports failure.
                return false;
            }
            return true;
        }


        /// <summary>
        /// Returns the value of the first mConfigFileId entry whose key contains sFileId as a
        /// substring. Enumeration order decides which entry wins when several keys match. Returns
        /// an empty string when none match.
        /// </summary>
        private string getFileId(string sFileId)
        {
            foreach (var pairs in mConfigFileId)
            {
                if (pairs.Key.Contains(sFileId))
                {
                    return pairs.Value;
                }
            }

            return "";
        }

        /// <summary>
        /// Logs type, name and size only for items whose Size is above zero.
        /// </summary>
        private void printConfigDataInfo(List<AmadisItem> amadisItems)
        {
            foreach (AmadisItem item in amadisItems)
            {
                if (item.Size > 0)
                {
                    logMsg(string.Format("\nType: {0}; Item: {1}; Size: {2}", item.Type, item.Name, item.Size));
                }
            }
        }

        /// <summary>
        /// Converts a chosen Excel file and shows the result in listviewAmadisData through
        /// mListAmadisItems. It uses the same progress animation and filtering as
        /// convertExcelConfigFile, but passes empty prefix and version values.
        /// </summary>
        private async void BtnGenerateEMVConfigFromExcel_Click(object sender, RoutedEventArgs e)
        {
            string sFilepath = "";
            string sDirFolder = "";
            bool isConverted = false;

            // Open EMV-formatted config excel file
            sFilepath = utils.browseFile(BROWSE_FILE_FILTER.EXCEL);
            if (string.IsNullOrEmpty(sFilepath))
            {
                return;
            }

            // update path and folder information

            txtExcelFilepath.Text = sFilepath;

            // The path box is filled first and then cleared again here, so a vanished file leaves
            // both the box and the list empty.
            if (!File.Exists(sFilepath))
            {
                msgBox("Invalid file path.\n\nClick [Convert Excel Data] button to select a new file or " +
                    "manually changing file path."
                    , MSG_BOX_TYPE.WARNING, "DynaFlex Utility");
                listviewAmadisData.ItemsSource = null;
                txtExcelFilepath.Text = "";
                return;
            }

            sDirFolder = Path.GetFullPath(Path.GetDirectoryName(sFilepath));

            try
            {
                // ItemsSource is detached before the list is replaced. A List<T> raises no change
                // notifications, so rebinding is how the view picks up the new contents.
                mListAmadisItems.Clear();
                listviewAmadisData.ItemsSource = null; // clear listview contents

                mListAmadisItems = new List<AmadisItem>(); // initialize List<AmadisItem>
                IExcel2TLVApi excel2TLV_API = new Excel2TLVApi();

                isConverted = false;

                // start notifying and wait for convert
                Task.Run(async () =>
                {
                    int icount = 0;
                    do
                    {
                        setFlashStatus("CONVERTING DATA" + waitingDots(icount) + "PLEASE WAIT", LabelColor.RED);
                        icount++;
                        await Task.Delay(200);
                    } while (!isConverted);

                    setFlashStatus("CONVERTING DATA" + waitingDots(icount) + "FINISHED", LabelColor.BLUE);
                    await Task.Delay(1000);
                    setFlashStatus("");
                });

                // Converting excel config file
                await Task.Delay(1000);                

                List<object> listConfigData;
                // Runs on the UI thread after the delay. Empty prefix and version strings differ
                // from the "CFG000001"/"X01" passed by convertExcelConfigFile.
                excel2TLV_API.RunAndGenerateOutput(sFilepath, "", "", null, out listConfigData);
                // Flipping the flag ends the polling animation started above.
                isConverted = true; // Set to inform wait loop that excel config file is converted.

                foreach (object _item in listConfigData)
                {
                    if (_item is PROPERTIES)
                    {
                        var lItems = (PROPERTIES)_item;
                        foreach (PROPERTY prop in lItems.PropertyList)
                        {
                            AmadisItem item = new AmadisItem(prop);
                            if (item.Size > 0)
                                mListAmadisItems.Add(item);
                        }
                    }
                    else
                    {
                        AmadisItem item = new AmadisItem(_item);
                        if (item.hasData)
                        {
                            mListAmadisItems.Add(item);
                        }
                    }
                }

                // Rebinding here is the only point at which the list view shows the new items.
                listviewAmadisData.ItemsSource = mListAmadisItems;

            }
            catch (Exception ex)
            {
                // Stops the animation on failure. The list view stays unbound, while
                // mListAmadisItems may keep items added before the exception.
                isConverted = true;
                logMsg("Generate Binary-format data from Excel... FAILED.\nError: " + ex.Message);
                logMsg("File: " + sFilepath);
            }
        }

        /// <summary>
        /// Exports the selected list items in SelectedItems order. BINARY writes one file per item,
        /// while XML and JSON build a single document that is saved after the last selected item.
        /// Failures are only logged.
        /// </summary>
        protected void exportConfigToFile(EXPORT_FILE_TYPE exportFileType)
        {
            string sFileContent = "";
            string sFilePath = "";
            string sFilename = "";
            string sFolderPath = "";            

            var lstView = listviewAmadisData;
            int iTotalSelected = lstView.SelectedItems.Count;
            logMsg(string.Format("iTotalSelected: {0}", iTotalSelected));

            if (iTotalSelected == 0)
            {
                return;
            }

            try
            {
                for (int i = 0; i < iTotalSelected; i++)
                {
                    AmadisItem amadisItem = (AmadisItem)lstView.SelectedItems[i];

                    switch (exportFileType)
                    {
                        case EXPORT_FILE_TYPE.BINARY:
                            // Items of size zero are skipped. With one selection the user picks a
                            // file named "{Description}-{ID}.bin". With several, a folder is asked
                            // for once and reused for every item.
                            if (amadisItem.Size >  0)
                            {
                                sFilename = string.Format("{0}-{1}.bin", amadisItem.Description, amadisItem.ID);
                                if (iTotalSelected == 1)
                                {
                                    sFilePath = utils.browseSaveFile(sFilename);
                                    // Cancelling leaves the switch, and with a single selection
                                    // the loop then ends without writing anything.
                                    if (string.IsNullOrEmpty(sFilePath)) { break; }
                                    
                                    amadisItem.saveToFile(sFilePath, "");
                                    logMsg("Successfully save file. File: " + sFilePath);
                                    return;
                                }
                                else
                                {
                                    if (string.IsNullOrEmpty(sFolderPath))
                                    {
                                        sFolderPath = utils.browseForFolder();
                                        // Cancelling the folder dialog aborts the whole export.
                                        if (string.IsNullOrEmpty(sFolderPath)) { return; }
                                    }

                                    sFilePath = Path.Combine(sFolderPath, sFilename);
                                    amadisItem.saveToFile(sFilePath);
                                    logMsg("Successfully save to file: " + sFilePath);
                                }
                            }

                            break;

                        case EXPORT_FILE_TYPE.XML:
                            // The header is added on the first item whatever its size, so a
                            // selection with no data still yields an empty <doc> element.
                            if (string.IsNullOrEmpty(sFileContent))
                            {
                                sFileContent = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<doc>\n";
                            }

                            if (amadisItem.Size > 0)
                            {
                                sFileContent = sFileContent + amadisItem.getExport_XML() + "\n";
                            }
                            logMsg(string.Format("Desc: {0}; Size: {1}", amadisItem.Description, amadisItem.Size));                            

                            // Only the last selected item closes the document and opens the save
                            // dialog. The default name is "{Description}_{ID}.xml" for one item,
                            // otherwise a timestamp of two-digit year, month, day, 12-hour hour
                            // and minute.
                            if (i == iTotalSelected - 1)
                            {
                                sFileContent += "\n</doc>";

                                if (iTotalSelected == 1)
                                {
                                    sFilename = amadisItem.Description + "_"+ amadisItem.ID + ".xml";
                                }else
                                {
                                    sFilename = "EMV_Export_" + DateTime.Now.ToString("yyMMddhhmm") + ".xml";
                                }
                                
                                sFilePath = utils.browseSaveFile(sFilename);
                                // Cancelling discards the built content.
                                if (string.IsNullOrEmpty(sFilePath)) { break; }

                                File.WriteAllText(sFilePath, sFileContent);

                                logMsg("Save to file... SUCCEEDED\nFile: " + sFilePath);
                            }
                            break;

                        case EXPORT_FILE_TYPE.JSON:
                            // The JSON array is built as "[\n" plus each non-empty item followed
                            // by a comma.
                            if(string.IsNullOrEmpty(sFileContent)) { sFileContent = "[\n"; }

                            if (amadisItem.Size > 0)
                            {
                                sFileContent = sFileContent + amadisItem.getExport_JSON() + ",";
                            }

                            if (i == iTotalSelected - 1)
                            {
                                // Drops the final character, normally the trailing comma. For
                                // example "[\n{a},{b}," becomes "[\n{a},{b}" and then
                                // "[\n{a},{b}\n]". With no data items the "\n" is removed instead,
                                // giving "[\n]".
                                sFileContent = sFileContent.Remove(sFileContent.Length - 1, 1);
                                sFileContent += "\n]";

                                if (iTotalSelected == 1)
                                {
                                    sFilename = amadisItem.Description + "-" + amadisItem.ID + ".json";
                                }
                                else
                                {
                                    sFilename = "EMV_Export_" + DateTime.Now.ToString("yyMMddhhmm") + ".json";
                                }

                                sFilePath = utils.browseSaveFile(sFilename);
                                if (string.IsNullOrEmpty(sFilePath)) { break; }

                                File.WriteAllText(sFilePath, sFileContent);

                                logMsg("Save to file... SUCCEEDED\nFile: " + sFilePath);
                            }
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // The first exception ends the export for all remaining items and is only logged,
                // with no dialog.
                logMsg(string.Format("exportConfigToFile[{0}] Error: {1}", exportFileType, ex.Message));
            }
        }

        /// <summary>
        /// Saves the selected items as binary through AmadisItem.saveToFile. One selection gets a
        /// save dialog suggesting item.Name. Several selections get a folder dialog, and each item
        /// then chooses its own file name.
        /// </summary>
        protected void exportAmadisDataToFile()
        {
            string sStatus = "";
            string sFilename = "";
            string sFolderPath = "";
            ListView lstView = listviewAmadisData;

            try
            {
                int itemCount = lstView.SelectedItems.Count;
                if (itemCount == 0)
                {
                    return;
                }

                if (itemCount == 1 )
                {
                    AmadisItem item = (AmadisItem)lstView.SelectedItem;
                    sFilename = utils.browseSaveFile(item.Name);
                    if (string.IsNullOrEmpty(sFilename))
                    {
                        return;     
                    }

                    sStatus = "Save to file... SUCCEEDED";

                    // PROPERTY items are written when Size > 0, while other items need Size > 17.
                    // When the check fails nothing is written and only the first status text is
                    // logged.
                    if (utils.stringEqual(item.Type, "property", true))
                    {
                        if (item.Size > 0)
                        {
                            if(!item.saveToFile(sFilename))
                            {
                                sStatus = "Save to file... FAILED";
                            }
                            sStatus = sStatus + "\nFile: " + sFilename + "\nSize: " + item.Size;
                        }
                    }
                    else
                    {
                        if (item.Size > 17)
                        {
                            if (!item.saveToFile(sFilename))
                            {
                                sStatus = "Save to file... FAILED";
                            }
                            sStatus = sStatus + "\nFile: " + sFilename + "\nSize: " + item.Size;
                        }
                    }
                    logMsg(sStatus);                    
                }else
                {
                    // The folder dialog starts at the process's current working directory.
                    string sCurrentFolder = Directory.GetCurrentDirectory();

                    // Browse for a folder ...
                    sFolderPath = utils.browseForFolder(sCurrentFolder);
                    if (string.IsNullOrEmpty(sFolderPath))
                    {
                        return;
                    }
                    
                    foreach (AmadisItem item in lstView.SelectedItems)
                    {
                        if (item.Size > 0)
                        {
                            sStatus = "Save to file... SUCCEEDED";

                            // Passing an empty name and a folder leaves the file name to
                            // saveToFile. The name logged below is rebuilt here from item.Name,
                            // not read back.
                            if (item.saveToFile("", sFolderPath) == false)
                            {
                                sStatus = "Save to file... FAILED.";
                            }
                        }
                        else
                        {
                            sStatus = "Unable to export to file. Data is empty.";
                        }

                        if (utils.stringEqual(item.Type, "property", true))
                        {
                            sStatus = sStatus + "\nFile: PROPERTY-" + item.Name + ".bin\nSize: " + item.Size;
                        }
                        else
                        {
                            sStatus = sStatus + "\nFile: " + item.Name + ".bin\nSize: " + item.Size;
                        }

                        logMsg(sStatus);
                    }
                }                
            }
            catch (Exception ex)
            {
                // An exception stops the remaining items, and the message is both logged and
                // shown.
                sStatus = "Export data to file FAILED.\nError: " + ex.Message;
                logMsg(sStatus);
                msgBox(sStatus, MSG_BOX_TYPE.ERROR, "DynaFlex Utility");
            }
        }

        /// <summary>
        /// This button uses exportAmadisDataToFile, while the context command below with a similar
        /// name uses exportConfigToFile in BINARY mode.
        /// </summary>
        private void BtnExportAmadisToFile_Click(object sender, RoutedEventArgs e)
        {
            exportAmadisDataToFile();
        }

        private void command_SendFileToDevice(object sender, RoutedEventArgs e)
        {
            sendFileToDevice();
        }

        private void command_ExportAmadisDataToFile(object sender, RoutedEventArgs e)
        {
            exportConfigToFile(EXPORT_FILE_TYPE.BINARY);
        }

        private void command_ExportAmadisDataToFile_XML(object sender, RoutedEventArgs e)
        {
            exportConfigToFile(EXPORT_FILE_TYPE.XML);
        }

        /// <summary>
        /// Copies a text block per selected item to the clipboard. PROPERTY items list fields of
        /// their PROPERTY, and all others list type, size, name and hex data.
        /// </summary>
        private void command_CopyAmadisDataToMemory(object sender, RoutedEventArgs e)
        {
            try
            {
                var view = listviewAmadisData;
                if (view.SelectedItems.Count == 0)
                {
                    return;
                }

                StringBuilder sb = new StringBuilder();

                foreach (AmadisItem item in view.SelectedItems)
                {
                    if (utils.stringEqual(item.Type, "PROPERTY", true) == false)
                    {                        
                        sb.Append(
                            "Type=[" + item.Type + "]\n"
                            + "Size=[" + item.Size + "]\n"
                            + "Name=[" + item.Name + "]\n"
                            + "Data=[" + utils.ByteArrayToHexString(item.getDataBytes()) + "]\n"
                            );
                        // AppendLine adds Environment.NewLine, which is "\r\n" on Windows, as a
                        // blank-line separator after each block.
                        sb.AppendLine();
                    }
                    else
                    {
                        PROPERTY prop = item.getPROPERTY();
                        sb.Append(
                            "Type=[" + item.Type + "]\n"
                            + "Command=[" + prop.Command + "]\n"
                            + "Desc=[" + prop.Description + "]\n"
                            + "OID-Function=[" + prop.OID.Function + "]\n"
                            + "OID-Formatted=[" + prop.OID.OID_Formated + "]\n"
                            + "Value=[" + prop.Value + "]\n"
                            );
                        sb.AppendLine();
                    }
                }

                // Removes one trailing character, the last character of the final block's
                // terminator.
                sb.Remove(sb.Length - 1, 1);

                Clipboard.SetData(DataFormats.Text, sb.ToString());
                msgBox("Successfully copy data to clipboard.", MSG_BOX_TYPE.INFO, "DynaFlex Utility");
            }catch(Exception ex)
            {
                msgBox("Copy binary data to clipboard failed.\nError: " + ex.Message, MSG_BOX_TYPE.INFO, "DynaFlex Utility");
            }
        }

        public void BtnRefreshConnection_Click(object sender, RoutedEventArgs e)
        {
            scanDevices();
        }

        /// <summary>
        /// Does nothing for a null or already connected device. The device name is recorded before
        /// opening so deviceReset can tell the user what to reconnect.
        /// </summary>
        private void connectDevice(IDevice device, bool isReset = false)
        {
            if (device == null)
            {
                return;
            }

            if (device.getConnectionState() == ConnectionState.CONNECTED)
            {
                logMsg("Device is already connected.");
                return;
            }

            logMsg("Connecting to " + device.Name +  "...");

            IDeviceControl devControl = device.getDeviceControl();
            mLastConnectedDeviceName = device.Name;
            if (devControl != null)
            {
                // mimic the latest SmartAPI subscription .... some events are not fire unless there is subscribe to event
                device.unsubscribeAll(this);
                device.subscribeAll(this);

                devControl.open();
            }
        }

        /// <summary>
        /// Only logs while a disconnect is already in progress. In any other state it calls close()
        /// on the device control when one exists.
        /// </summary>
        private void disconnectDevice(IDevice device)
        {
            if (device == null)
            {
                return;
            }

            if (device.getConnectionState() == ConnectionState.DISCONNECTING)
            {
                logMsg("Disconnecting... please wait.");
                return;
            }

            logMsg("Disconnecting...");
            IDeviceControl devControl = device.getDeviceControl();
            if (devControl != null)
            {
                devControl.close();
            }            
        }

        /// <summary>
        /// Returns true only when mHWConfig is present and its LCD field equals LCD.LCD_USED. A
        /// null config or any exception gives false.
        /// </summary>
        private bool isDeviceLCD()
        {
            bool isLCD = false;
            try
            {
                if(mHWConfig != null)
                {
                    isLCD = (mHWConfig.LCD == (int)LCD.LCD_USED);
                }
            }catch(Exception)
            {
                ;
            }
            return isLCD;
        }

        /// <summary>
        /// Same pattern as isDeviceLCD, testing the BarCode field against BarCode.BarCode_ENABLED.
        /// </summary>
        private bool isDeviceBCR()
        {
            bool isBCR = false;
            try
            {
                if (mHWConfig != null)
                {
                    isBCR = (mHWConfig.BarCode == (int)BarCode.BarCode_ENABLED);
                }
            }
            catch (Exception)
            {
                ;
            }
            return isBCR;

        }

        // Convert excel file to data list
        private List<AmadisItem> generateAmadisList(string sFilepath, string sFilePrefix = "CFG000001", string sFileVersion= "X01")
        {
            List<AmadisItem> listAmadisItems;
            List<object> listConfigData;
            try
            {
                listAmadisItems = new List<AmadisItem>();
                IExcel2TLVApi excel2TLV_API = new Excel2TLVApi();

                excel2TLV_API.RunAndGenerateOutput(sFilepath, sFilePrefix, sFileVersion, null, out listConfigData);

                foreach (object _item in listConfigData)
                {
                    if (_item is PROPERTIES)
                    {
                        var lItems = (PROPERTIES)_item;
                        foreach (PROPERTY prop in lItems.PropertyList)
                        {
                            AmadisItem item = new AmadisItem(prop);
                            if (item.Size > 0)
                                listAmadisItems.Add(item);
                        }
                    }
                    else
                    {
                        AmadisItem item = new AmadisItem(_item);
                        if (item.Size > 0)
                        {
                            listAmadisItems.Add(item);
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                throw new Exception("Generate Configuration data from Excel... FAILED.\nError: " + ex.Message);
            }
            return listAmadisItems;
        }


        #region Idle screen section
        /// <summary>
        /// An ID of -1 means nothing is selected, and 0 is refused. Any other ID has a bitmap
        /// browsed, read whole and sent through the device configuration as a byte-sized ID, with
        /// this window as the transfer callback.
        /// </summary>
        protected void run_sendImage(int iImageID)
        {
            if(iImageID == -1)
            {
                msgBox("Please select a valid Image ID" , MSG_BOX_TYPE.ERROR, "DynaFlex Utility");
                return;
            }

            if(iImageID == 0)
            {
                msgBox("Send Image does not support Image ID [" + cbDeviceSlots.Text + "]", MSG_BOX_TYPE.ERROR, "DynaFlex Utility");
                return;
            }


            try
            {
                var config = getDeviceConfiguration();
                if (config == null)
                {
                    // Returns silently when no device configuration is available.
                    return;
                }


                string filename = utils.browseFile(BROWSE_FILE_FILTER.BITMAP);
                
                if (!string.IsNullOrEmpty(filename))
                {
                    byte[] data = File.ReadAllBytes(filename);
                    byte id = (byte)iImageID;

                    if (data != null)
                    {
                        // Set before the transfer begins so later processing can tell an image
                        // transfer from other file transfers.
                        mFileTransferMode = FileTransferMode.SEND_IMAGE;
                        logMsg(string.Format("Sending Data for Image ID: {0}... {1}", id, mOperationStatusValue[mOperationStatus]));
                        
                        config.sendImage(id, data, this);                        
                    }
                }
            }catch(Exception ex)
            {
                logMsg("Send Image Failed: " + ex.Message);
            }
        }

        /// <summary>
        /// setDisplayImage returns true, so this handler always goes on to the restart prompt. OK
        /// resets the device, and Cancel leaves it running.
        /// </summary>
        private void BtnSetIdleScreenImage_Click(object sender, RoutedEventArgs e)
        {
            if(setDisplayImage() == false) { return; } // function is skipped

            MessageBoxResult result = msgBox("SUCCESSFULLY SET IMAGE FOR IDLE SCREEN.\n\n" +
                        "Device now needs to Restart.\n" +
                        "Do you want to restart Device now?", MSG_BOX_TYPE.OKCANCEL,"DynaFlex Utility");

            if (result == MessageBoxResult.Cancel) { return; }

            deviceReset();
        }

        protected bool setDisplayImage()
        {
            return true;
        }

        /// <summary>
        /// Sets which stored image the idle screen shows. A reset is offered only when
        /// mOperationStatus reports success for the setDisplayImage call.
        /// </summary>
        protected void run_SetDisplayImage(int iImageID)
        {
            try
            {
                var config = getDeviceConfiguration();
                if (config == null)
                {
                    return;
                }

                if (iImageID == -1)
                {
                    msgBox("Please select a valid ImageID.", MSG_BOX_TYPE.ERROR, "DynaFlex Utility");
                    return;
                }

                byte id = (byte)iImageID;
                config.setDisplayImage(id);

                logMsg(string.Format("Set Display Idle Image to ImageID = {0}... {1}",
                    iImageID, mOperationStatusValue[mOperationStatus]));



                // mOperationStatus is updated outside this method. When it reports failure, the
                // reset prompt is skipped.
                if (!mOperationStatus)  { return; }

                MessageBoxResult result = msgBox("SUCCESSFULLY SET IMAGE FOR IDLE SCREEN.\n\n" +
                        "Device now needs to Restart.\n" +
                        "Do you want to restart Device now?", MSG_BOX_TYPE.OKCANCEL, "DynaFlex Utility");

                if (result == MessageBoxResult.Cancel) {return;}

                deviceReset();
            }
            catch (Exception ex)
            {
                logMsg("Set Display Image...FAILED\nError: " + ex.Message);
            }
            return;                
        }
        #endregion

        /// <summary>
        /// Appends " ." to the starting dots once per count. For example icount 0 gives ". . ." and
        /// icount 3 gives ". . . . . .".
        /// </summary>
        private string waitingDots(int icount, string initDots = ". . .")
        {
            for (int j = 0; j < icount; j++)
            {
                initDots = initDots + " .";
            }

            return initDots;
        }

        /// <summary>
        /// Async void, so callers don't wait for it. It queries connection info, waits 500 ms, and
        /// then asks the device control to reset. It then marks the device as neither inserted nor
        /// connected and asks the user to reconnect using the stored mLastConnectedDeviceName.
        /// </summary>
        protected async void deviceReset()
        {
            try
            {
                logMsg("Resetting Device...Please wait.");
                IDeviceControl devControl = getDeviceControl();

                if (devControl == null)
                {
                    return;
                }


                // Uses mDevice directly. If it is null, the call throws and the catch logs "Device
                // Reset Failed".
                mDevice.getConnectionInfo();
                await Task.Delay(500);
                devControl.deviceReset();
                

                mIsDeviceInserted = false;

                mIsConnected = false;

                msgBox("Please re-connect " + mLastConnectedDeviceName + " after reset is done."
                    , MSG_BOX_TYPE.INFO, "DynaFlex Utility");
            }
            catch (Exception ex)
            {
                logMsg("Device Reset Failed: " + ex.Message);
            }            
        }

        private void BtnResetDevice_Click(object sender, RoutedEventArgs e)
        {
            deviceReset();
        }

        /// <summary>
        /// Asks the device to display a stored image by ID, after the device-control and -1 checks.
        /// The log line reports mOperationStatus as it stands after the call, or the exception
        /// message.
        /// </summary>
        protected void showImage(int iImageID)
        {
            string sLogmsg = "";
            try
            {
            
                IDeviceControl devControl = getDeviceControl();

                if (devControl == null)
                {
                    return;
                }

                if (iImageID == -1)
                {
                    msgBox("Please select a valid Iamge ID.", MSG_BOX_TYPE.ERROR, "DynaFlex Utility");
                    return;
                }

                devControl.showImage((byte)iImageID);
                sLogmsg = string.Format("Show Image: [{0}]... {1}", iImageID, mOperationStatusValue[mOperationStatus]);

            }catch(Exception ex)
            {
                sLogmsg = string.Format("Show Image: [{0}]... FAILED\nError: {1}", iImageID, ex.Message);
            }

            logMsg(sLogmsg);
        }

        #region Events

        #region Device Driven Config
        /// <summary>
        /// The clicked button's Uid is the key passed to getConfigItem. A returned "01" shows
        /// Enabled, and any other value shows Disabled.
        /// </summary>
        private void btnGetDevDrivenFallback_Click(object sender, RoutedEventArgs e)
        {
            string uid = ((Button)sender).Uid;
            try
            {
                var dynaFlexConfigItem = getConfigItem(uid);
                if(dynaFlexConfigItem != null)
                {
                    string sRetVal = dynaFlexConfigItem.Get();
                    logMsg("Get [" + uid + "] return value: [" + sRetVal + "]... " + mOperationStatusValue[mOperationStatus]);

                    if(utils.stringEqual(sRetVal, "01", true))
                    {
                        cbDeviceDrivenFallback.Text = "Enabled";
                    }
                    else
                    {
                        cbDeviceDrivenFallback.Text = "Disabled";
                    }
                }
            }catch(Exception ex)
            {
                logMsg("Get [" + uid + "] Error: [" + ex.Message + "]");
            }            
        }

        /// <summary>
        /// Writes the fallback setting. Empty combo text does nothing, "disabled" maps to "00" and
        /// any other text maps to "01".
        /// </summary>
        private void btnSetDevDrivenFallback_Click(object sender, RoutedEventArgs e)
        {

            string uid = ((Button)sender).Uid;
            string data = cbDeviceDrivenFallback.Text;
            try
            {
                if (string.IsNullOrEmpty(data))
                {
                    return;
                }   

                var dynaFlexConfigItem = getConfigItem(uid);
                if(dynaFlexConfigItem != null)
                {
                    if (utils.stringEqual(data, "disabled", true))
                    {
                        data = "00";
                    }
                    else
                    {
                        data = "01";
                    }

                    dynaFlexConfigItem.Set(data);

                    logMsg("Set [" + uid + "] value: [" + data + "]... " + mOperationStatusValue[mOperationStatus]);

                }
            }catch(Exception ex)
            {
                logMsg("Set [" + uid + "] value: [" + data + "]... FAILED\nError: [" + ex.Message + "]");
            }
        }
        #endregion

        #region ScreenOrientation

        /// <summary>
        /// Reads the orientation item and parses the returned string as a decimal Int16 for the
        /// combo index. A non-numeric value throws and is logged.
        /// </summary>
        private void btnGetScreenOrientation_Click(object sender, RoutedEventArgs e)
        {
            string uid = ((Button)sender).Uid;
            try
            {
                var dynaFlexConfigItem = getConfigItem(uid);
                if (dynaFlexConfigItem != null)
                {
                    string sRetVal = dynaFlexConfigItem.Get();
                    logMsg("Get [" + uid + "] return value: [" + sRetVal + "]... " + mOperationStatusValue[mOperationStatus]);

                    if (!string.IsNullOrEmpty(sRetVal))
                    {
                        cbScreenOrientation.SelectedIndex = Int16.Parse(sRetVal);
                    }
                }
            }
            catch (Exception ex)
            {
                logMsg("Get [" + uid + "] Error: [" + ex.Message + "]");
            }
        }

        /// <summary>
        /// Writes the selected index as two hex digits, for example index 1 becomes "01". A reset
        /// is offered only when mOperationStatus reports success.
        /// </summary>
        private void btnSetScreenOrientation_Click(object sender, RoutedEventArgs e)
        {

            string uid = ((Button)sender).Uid;
            if (cbScreenOrientation.SelectedIndex == -1)
            {
                msgBox("Please select a valid option for " + uid, MSG_BOX_TYPE.INFO, "DynaFlex Utility");
                cbScreenOrientation.Focus();
                return;
            }

            try
            {
                var dynaFlexConfigItem = getConfigItem(uid);
                if (dynaFlexConfigItem != null)
                {                    
                    string data = string.Format("{0:X2}", cbScreenOrientation.SelectedIndex);
                    dynaFlexConfigItem.Set(data);

                    logMsg(string.Format("Set [{0}] value: [{1:X2}]... {2}"
                        , uid, cbScreenOrientation.SelectedIndex, mOperationStatusValue[mOperationStatus]));

                    if (!mOperationStatus) { return; }

                    MessageBoxResult result = msgBox("Successfully Set " + uid + ".\n\n" +
                        "Device now needs to Reset.\n" +
                        "Do you want to reset Device now?", MSG_BOX_TYPE.OKCANCEL, "DynaFlex Utility");

                    if (result == MessageBoxResult.Cancel)
                    {
                        return;
                    }

                    deviceReset();
                }
            }
            catch (Exception ex)
            {
                logMsg("Set [" + uid + "]... FAILED\nError: [" + ex.Message + "]");
            }
        }

        #endregion
        /// <summary>
        /// Returns null when there is no device or the device has no control interface, and every
        /// caller checks for that.
        /// </summary>
        protected IDeviceControl getDeviceControl()
        {
            IDeviceControl devControl = null;
            var device = getDevice();
            if (device != null)
            {
                devControl = device.getDeviceControl();
            }

            return devControl;
        }

        /// <summary>
        /// data is a hex string, and only its first byte is used as the message ID, so "11" sends
        /// ID 0x11. Convert.ToByte throws OverflowException for a timeout outside 0–255.
        /// </summary>
        protected void displayMessage(string data, int timeout = 0)
        {
            IDeviceControl devControl = getDeviceControl();
            if (devControl != null)
            {
                byte[] id = MTParser.getByteArrayFromHexString(data);
                logMsg("Request Display Message ID=" + id[0]);
                devControl.displayMessage(id[0], Convert.ToByte(timeout));
            }
        }

        /// <summary>
        /// Shows or logs USE CHIP READER, then restarts the stored transaction on a background task
        /// after three seconds. The restart is restricted to chip, keeping magnetic stripe credit
        /// only if the original payment methods included it.
        /// </summary>
        public void OnUseChipReader()
        {
            logMsg("Display Message: USE CHIP READER");

            if (mNonDisplayDevice)
            {
                logEMVMsg("USE CHIP READER");
                // no displayMessage
            }
            else
            {
                displayMessage("11", 0);
            }

            // start Transaction per EMV specification after 3 seconds of displaying Use Chip Reader screen.
            Task.Factory.StartNew(obj =>
            {
                Thread.Sleep(3000);
                try
                {
                    // Reads the shared mTransaction three seconds after the prompt, then rewrites
                    // its payment methods before reusing it for the new transaction.
                    bool isMSR_Contained = mTransaction.PaymentMethods.Contains(PaymentMethod.MAGNETIC_STRIPE_CREDIT);
                    mTransaction.PaymentMethods = TransactionBuilder.GetPaymentMethods(isMSR_Contained, true, false, false); // exclude contactless from the payment methods
                    IDevice device = getDevice();
                    if (device != null)
                    {
                        // restarting emv transaction
                        if(device.startTransaction(mTransaction))
                        {
                            logMsg("[Chip Transaction Started]");
                            logMsg("Amount=" + mTransaction.Amount + ", Timeout=" + mTransaction.Timeout + ", Transaction Type=" + mTransaction.TransactionType);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any failure while restarting is only logged, and the prompt is not repeated.
                    logMsg("Restart Chip Transaction failed: " + ex.Message);
                }
            }, this);
        }
        #endregion
    }
}
