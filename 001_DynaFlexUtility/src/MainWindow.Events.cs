/*
 * Handles each event the device sends, logs it, and passes it, usually parsed by the SDK's
 * builders, to the handler for its kind. NFC reads work as a state machine on mNFCState:
 * onUserEvent starts a read that matches the tag type when reading is armed, and onNFCData and
 * onNFCAPDUData note the state before they pass each reply on, then compare it with the state
 * after. That comparison tells them when a read or write has finished, so they can fill the tag
 * panels and release anyone waiting on mWaitForNFCReadComplete. Transaction and operation flags
 * that other parts of the window read are also set here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using Excel2TLVAPI.Common;
using MTUSDKDemo;
using MTUSDKNET;

namespace DynaFlexUtility
{
    /// <summary>
    /// The device's events, handed on to the parts of the window that wait for them. Events come
    /// on the SDK's threads; the sinks move to the UI thread themselves.
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>
        /// Event types that no case lists are ignored, and an exception from any handler is logged
        /// here instead of reaching the SDK's caller.
        /// </summary>
        public void OnEvent(EventType eventType, IData data)
        {
            try
            {
                switch (eventType)
                {
                    case EventType.DEVICE_REPORT:
                        onConnectionState(ConnectionStateBuilder.GetValue(data.StringValue));
                        break;
                    case EventType.DEVICE_RESPONSE:
                        // Both kinds of response overwrite mCommandResponse, so it holds whichever
                        // one came last.
                        mCommandResponse = data.StringValue;
                        logMsg("[Device Response]\n" + data.StringValue);
                        break;
                    case EventType.DEVICE_EXTENDED_RESPONSE:
                        mCommandResponse = data.StringValue;
                        logMsg("[Device Extended Response]\n" + data.StringValue);
                        break;
                    case EventType.DEVICE_NOTIFICATION:
                        logMsg("[Device Notification]\n" + data.StringValue);
                        break;
                    case EventType.DISPLAY_MESSAGE:
                        logMsg("[Display Message] " + data.StringValue);
                        logEMVMsg(data.StringValue);
                        break;
                    case EventType.TRANSACTION_STATUS:
                        onTransactionStatus(TransactionStatusBuilder.GetStatusCode(data.StringValue));
                        break;
                    case EventType.AUTHORIZATION_REQUEST:
                        logMsg("[ARQC]\n" + data.StringValue);
                        // The ARQC's EMV tags are shown before processAuthorizationRequest gets
                        // the raw bytes.
                        logTransactionResult_ARQC(emvTags(data.ByteArray));
                        processAuthorizationRequest(data.ByteArray);
                        break;
                    case EventType.TRANSACTION_RESULT:
                        logMsg("[Batch Data]\n" + data.StringValue);
                        logTransactionResult_Batch(emvTags(data.ByteArray));
                        break;
                    case EventType.CARD_DATA:
                        logMsg("[Card Data]\n" + data.StringValue);
                        // The two extra '|' make Split give at least three parts: "A|B" becomes
                        // "A|B||", which splits into "A", "B", "", "", so tracks[2] is "" instead
                        // of out of range.
                        string[] tracks = (data.StringValue + "||").Split('|');
                        showMSRData(tracks[0], tracks[1], tracks[2], "", "");
                        break;
                    case EventType.SIGNATURE:
                        logMsg("[Signature]");
                        showSignature(data.ByteArray);
                        break;
                    case EventType.EMV_REQUEST:
                        // The input request is processed before its title, type, list and timeout
                        // are shown for the user's choice.
                        processInputRequest(data.ByteArray);
                        displayUserSelections(SelectionRequestBuilder.GetTitle(data.ByteArray), SelectionRequestBuilder.GetSelectionType(data.ByteArray),
                            SelectionRequestBuilder.GetSelectionList(data.ByteArray), SelectionRequestBuilder.GetTimeout(data.ByteArray));
                        break;
                    case EventType.USER_EVENT:
                        onUserEvent(UserEventBuilder.GetValue(data.StringValue));
                        break;
                    case EventType.OPERATION_STATUS:
                        onOperationStatus(data.StringValue);
                        break;
                    case EventType.FEATURE_STATUS:
                        onFeatureStatus(FeatureStatusBuilder.GetDeviceFeature(data.StringValue), FeatureStatusBuilder.GetFeatureStatus(data.StringValue));
                        break;
                    case EventType.DEVICE_EVENT:
                        logMsg("[Device Event " + DeviceEventBuilder.GetEventValue(data.StringValue) + ": " + DeviceEventBuilder.GetDetail(data.StringValue) + "]");
                        break;
                    case EventType.PIN_DATA:
                        onPINData(data.ByteArray);
                        break;
                    case EventType.PAN_DATA:
                        logMsg("[PAN Data]\n" + data.StringValue);
                        displayOutput_PAN(data.ByteArray);
                        break;
                    case EventType.BAR_CODE_DATA:
                        onBarCodeData(data.ByteArray);
                        break;
                    case EventType.NFC_DATA:
                        onNFCData(data);
                        break;
                    case EventType.NFC_APDU_DATA:
                        onNFCAPDUData(data);
                        break;
                }
            }
            catch (Exception ex)
            {
                logMsg("OnEvent::Ex:: " + ex.Message);
            }
        }

        private void onConnectionState(ConnectionState state)
        {
            logMsg("[" + state + "]");
            bool connected = state == ConnectionState.CONNECTED;
            // Only CONNECTED and DISCONNECTED change the flags and the window; any other state is
            // only logged.
            if (state != ConnectionState.CONNECTED && state != ConnectionState.DISCONNECTED)
                return;
            mIsConnected = connected;
            mIsDeviceInserted = connected;
            // Dispatcher.Invoke holds the event thread until the window has been updated.
            Dispatcher.Invoke(() =>
            {
                StatusRectangle.Opacity = connected ? 1.0 : 0.3;
                changeItems(connected);
            });
        }

        /// <summary>The EMV items of ARQC or batch data (two length bytes, then TLV), constructed items opened up.</summary>
        private static List<TLV> emvTags(byte[] data)
        {
            var tags = new List<TLV>();
            void add(List<TLV> items)
            {
                foreach (TLV item in items)
                {
                    if (item.IsConstructed)
                        add(TLV.parseTLVData(item.Value));
                    else
                        tags.Add(item);
                }
            }
            // The two length bytes are skipped. add replaces each constructed item with its
            // children at any depth and keeps primitive items in order, so a constructed item
            // holding 9F02 and 5A adds those two but not itself.
            add(TLV.parseTLVData(data.Skip(2).ToArray()));
            return tags;
        }

        private void onTransactionStatus(TransactionStatus status)
        {
            logMsg("[Transaction Status] " + status);
            logEMVMsg(status.ToString());
            // Every status other than Ended counts as running; onUserEvent reads this flag to keep
            // a card of the running transaction from starting another.
            mTransactionRunning = status != TransactionStatus.Ended;
            // Without a fallback manager, statuses are only logged and tracked.
            mFallbackManager?.processTransactionStatus(status);
            if (status == TransactionStatus.Ended)
            {
                mIsTransactionFinished = true;
                resetTransactionButtons();
            }
        }

        private void onOperationStatus(string value)
        {
            OperationStatus status = OperationStatusBuilder.GetStatusCode(value);
            string operation = OperationStatusBuilder.GetOperationDetail(value);
            mOperationStat = status;
            // mOperationStatus is true only after END, and mOperationStat keeps the last status of
            // any kind.
            mOperationStatus = status == OperationStatus.END;
            if (status == OperationStatus.STARTED)
                logMsg("[OPERATION STARTED: " + operation + "]");
            else if (status == OperationStatus.END)
                logMsg("[OPERATION DONE: " + operation + "]");
            else
                logMsg("[OPERATION " + status + ": " + operation + "]\n[Operation Detail]: " + OperationStatusBuilder.GetStatusDetail(value)
                    + "\n[Device Detail]: " + OperationStatusBuilder.GetDeviceDetail(value));
        }

        private void onFeatureStatus(DeviceFeature feature, FeatureStatus status)
        {
            mFeatureStatus = status;
            logMsg("[Feature " + getFeatureName(feature) + "]: " + status);
            // When the bar-code scan goes idle, the scan buttons are enabled again and the stop
            // button is disabled.
            if (feature == DeviceFeature.eScanBarCode && status == FeatureStatus.Idle)
            {
                Dispatcher.Invoke(() =>
                {
                    btnStopScanBarCode.IsEnabled = false;
                    btnScanBarCode.IsEnabled = true;
                    btnScanBarCodeEncrypted.IsEnabled = true;
                });
            }
        }

        /// <summary>The PIN data is shown; unless the PIN was approved, the device is asked again.</summary>
        private void onPINData(byte[] data)
        {
            logMsg("[PIN Data]\n" + MTParser.getHexString(data));
            displayOutput_PIN(data);
            // Once the PIN has been approved, later PIN data is only shown.
            if (mPIN_Approval == PIN_APPROVAL.Success)
                return;
            // PIN data is parsed for the connected device type; a pending PAN request takes the
            // PAN path instead of the ordinary PIN path.
            PINData pinData = PINDataBuilder.GetPINData(mDevice.getConnectionInfo().getDeviceType(), data);
            if (mPANRequest != null)
                processPINDataForPANRequest(pinData);
            else
                processPINData(pinData);
        }

        private void onBarCodeData(byte[] data)
        {
            logMsg("[Bar Code Data]\n" + MTParser.getHexString(data));
            BarCodeData barcode = BarCodeDataBuilder.GetBarCodeData(mDevice.getConnectionInfo().getDeviceType(), data);
            // Data the builder cannot parse stops here, after it has been logged.
            if (barcode == null)
                return;
            sendToScanBR_Data(MTParser.getHexString(barcode.Data));
            if (barcode.Encrypted)
            {
                sendToScanBR_KSN(MTParser.getHexString(barcode.KSN));
                // The encryption type is shown as two hex digits, so 2 is shown as "0x02".
                sendToScanBR_EncType(string.Format("0x{0:X2}", barcode.EncryptionType));
            }
            else
            {
                // Only unencrypted data is also decoded as UTF-8 text.
                sendToScanBR_Text(Encoding.UTF8.GetString(barcode.Data));
            }
        }

        /// <summary>
        /// A tag held to the reader while a read is armed starts the read by tag type; any other
        /// user event goes to processUserEvent.
        /// </summary>
        private void onUserEvent(UserEvent userEvent)
        {
            // A read is armed when NFC is enabled, or when a caller is still waiting for a read to
            // complete.
            bool armed = mNFCState == NFCState.ENABLED || (mWaitForNFCReadComplete != null && !mWaitForNFCReadComplete.Task.IsCompleted);
            string command = null;
            if (armed)
            {
                switch (userEvent)
                {
                    // The card type and the next state are set before the command goes out, so the
                    // reply, which onNFCData and onNFCAPDUData handle by state, finds them ready.
                    case UserEvent.eNFCMifareUltraLightPresented:
                        mNFCCardType = NFCState.TAG_DETECTED;
                        mNFCState = NFCState.GET_VERSION;
                        command = "60";
                        mDevice.sendNFCCommand(new BaseData(command), false, false);
                        break;
                    case UserEvent.eNFCMifareClassic1KPresented:
                    case UserEvent.eNFCMifareClassic4KPresented:
                        bool is4K = userEvent == UserEvent.eNFCMifareClassic4KPresented;
                        mNFCCardType = is4K ? NFCState.CLASSIC_4K_DETECTED : NFCState.CLASSIC_1K_DETECTED;
                        mNFCState = is4K ? NFCState.CLASSIC_4K_READ : NFCState.CLASSIC_1K_READ;
                        // The sector list and counter start again at sector 0, so a new Classic
                        // read does not add to the data of the last one.
                        mClassicNFCData = new List<string>();
                        mReadSector = 0;
                        command = "3000000300" + ClassicKeyA[0];
                        mDevice.sendClassicNFCCommand(new BaseData(command), false, false);
                        break;
                    case UserEvent.eContactlessPresented:
                        mNFCCardType = NFCState.DESFIRE_DETECTED;
                        mNFCState = NFCState.DESFIRE_GET_VERSION_P1;
                        command = "9060000000";
                        mDevice.sendDESFireNFCCommand(new BaseData(command), false, false);
                        break;
                }
            }
            // command stays null when no read is armed or the event is not one of the tag kinds
            // above, and the event then takes one of the branches below.
            if (command != null)
            {
                logMsg("[NFC Tag " + userEvent + "] Read Command=" + command);
                sendToNFCStatus("Reading tag...");
            }
            else if (mTransactionRunning && EventDrivenTransaction)
            {
                // The card of the running transaction: it starts no second one.
                logMsg("[USER EVENT / " + userEvent + "]");
            }
            else
            {
                // User events that neither start an NFC read nor belong to a running event-driven
                // transaction go to processUserEvent.
                processUserEvent(userEvent);
            }
        }

        /// <summary>Between a transaction's start and its end.</summary>
        private bool mTransactionRunning;

        /// <summary>Hands the reply on, then shows what a finished read or write gives.</summary>
        private void onNFCData(IData data)
        {
            // The state is captured before the reply is processed; the change that
            // processNFCResponse makes shows which step has just finished.
            NFCState before = mNFCState;
            processNFCResponse(data);
            // A FAST_READ reply that leaves the state at READY is the end of an NTAG read.
            if (before == NFCState.FAST_READ && mNFCState == NFCState.READY)
            {
                NFCData nfcData = NFCDataBuilder.GetNFCData(mDevice.getConnectionInfo().getDeviceType(), data.ByteArray);
                // Null or encrypted data gives no records, and the panel is then filled with "".
                string records = nfcData == null || nfcData.Encrypted ? ""
                    : string.Concat(MTNdef.getNDEFMessages(MTParser.getHexString(nfcData.Data)).Select(parseNDEFMessage));
                setNFCTagItems(records);
                // The record panel serves NTAG and DESFire tags.
                enableNFCCardGUI(false);
                readComplete();
            }
            else if ((before == NFCState.CLASSIC_1K_READ || before == NFCState.CLASSIC_4K_READ) && mNFCState != before)
            {
                setNFCTagItems_Classic(mClassicNFCData);
                // The sector panel serves both Classic sizes.
                enableNFCCardGUI(true);
                // The first 8 hex digits (4 bytes) of the first block become the UID, but only
                // when that block is long enough.
                if (mClassicNFCData.Count > 0 && mClassicNFCData[0].Length >= 8)
                    setNFCUID(mClassicNFCData[0].Substring(0, 8));
                readComplete();
            }
            else if (before != mNFCState && (before == NFCState.WRITE || before == NFCState.CLASSIC_1K_WRITE || before == NFCState.CLASSIC_4K_WRITE))
            {
                // Any reply that moves the state out of a write state is reported as a finished
                // write.
                sendToNFCStatus("Write complete");
            }
        }

        private void onNFCAPDUData(IData data)
        {
            NFCState before = mNFCState;
            processNFCAPDUResponse(data);
            // After the third version reply, the first 7 bytes of unencrypted data, 14 hex digits,
            // are shown as the UID.
            if (before == NFCState.DESFIRE_GET_VERSION_P3)
            {
                NFCRAPDUData npdata = NFCDataBuilder.GetNFCRAPDUData(mDevice.getConnectionInfo().getDeviceType(), data.ByteArray);
                if (npdata != null && !npdata.Encrypted && npdata.Data.Length >= 7)
                    setNFCUID(MTParser.getHexString(npdata.Data.Take(7).ToArray()));
            }
            else if (before == NFCState.DESFIRE_READ_DATA)
            {
                // A reply received in the read state counts as the end of the DESFire read,
                // whatever state processNFCAPDUResponse sets.
                enableNFCCardGUI(false);
                readComplete();
            }
            else if (before == NFCState.DESFIRE_WRITE_DATA)
            {
                sendToNFCStatus("Write complete");
            }
        }

        private void readComplete()
        {
            sendToNFCStatus("Read complete");
            // TrySetResult does not throw when the task is already complete, so a second
            // completion is harmless; with no waiter, only the status is shown.
            mWaitForNFCReadComplete?.TrySetResult(true);
        }
    }
}
