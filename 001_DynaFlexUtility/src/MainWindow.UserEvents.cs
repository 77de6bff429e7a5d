/*
 * Handles the device's mid-transaction callbacks: falling back to magstripe, trying again,
 * capturing a signature, letting the user pick from a list, and card, touch and NFC presence
 * events. OnUseMSR and OnTryAgain show a prompt, then on a background task wait three seconds and
 * restart the shared mTransaction with rebuilt payment methods. displayUserSelections moves itself
 * onto the UI thread, shows a modal dialog and sends the device a two-byte reply. processUserEvent
 * logs each event and, only when EventDrivenTransaction is set, starts a transaction or an NFC
 * read on presentation events.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Windows.Ink;
using System.Linq;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.Threading;

using MTUSDKNET;


namespace DynaFlexUtility
{
    public partial class MainWindow
    {
        /// <summary>
        /// Shared by both restart callbacks and must be set before they fire. OnUseMSR overwrites
        /// its PaymentMethods and OnTryAgain reads them back, so a Try Again after Use MSR restarts
        /// as magstripe only.
        /// </summary>
        protected ITransaction mTransaction;

        /// <summary>
        /// When true, prompts go only to the EMV log instead of the device display.
        /// </summary>
        bool mNonDisplayDevice = false;
        
        /// <summary>
        /// When true, card, touch and NFC presentation events start work by themselves instead of
        /// only being logged.
        /// </summary>
        public bool EventDrivenTransaction { get; set; } = false;

        /// <summary>
        /// Chooses between asking the device for a signature and just clearing the on-screen
        /// canvas.
        /// </summary>
        public bool GetSignatureFromDevice { get; set; }
        public string Amount { get; set; } = "1.00"; 

        /// <summary>
        /// Callback to handle Use MSR UI event.
        /// </summary>
        public void OnUseMSR()
        {
            logMsg("Display Message: USE MAGSTRIPE");
            if (mNonDisplayDevice)
            {
                logEMVMsg("USE MAGSTRIPE");
            }
            else
            {
                displayMessage("12", 0);
            }
      
            // The restart runs on a pool task, so this callback returns at once and the restart
            // starts about 3000 ms after the prompt.
            Task.Factory.StartNew((obj) =>
            {
                Thread.Sleep(3000);
                
                try
                {
                    // The first flag is the same magstripe flag OnTryAgain rebuilds from, so the
                    // restarted transaction offers magstripe alone.
                    mTransaction.PaymentMethods = TransactionBuilder.GetPaymentMethods(true, false, false, false);
                    mTransaction.PreventMSRSignatureForCardWithICC = false;

                    IDevice device = getDevice("");
                    // The transaction restarts only if a device is found and startTransaction
                    // returns true; otherwise nothing is logged.
                    if(device != null && device.startTransaction(mTransaction))
                    {
                        logMsg("[MSR Transaction Started]" );
                        logMsg("Amount=" + mTransaction.Amount + ", Timeout=" + mTransaction.Timeout.ToString() + ", Transaction Type=" + mTransaction.TransactionType.ToString());
                    }
                }
                catch(Exception)
                {

                }
            }, this);
        }

        /// <summary>
        /// Callback to handle Try Again UI event.
        /// </summary>
        public void OnTryAgain()
        {
            logMsg("Display Message: TRY AGAIN");
            if (mNonDisplayDevice)
            {
                logEMVMsg("TRY AGAIN");
            }
            else
            {
                displayMessage("13", 3);
            }

            Task.Factory.StartNew((obj) =>
            {
                Thread.Sleep(3000);

                try
                {
                    // The payment methods are rebuilt from the current set, so the retry offers
                    // the same magstripe, contact and contactless choices, with the fourth flag
                    // always false. Example: after OnUseMSR, includeMSR is true and the other two
                    // are false, giving a magstripe-only retry.
                    bool includeMSR = mTransaction.PaymentMethods.Contains(PaymentMethod.MSR);
                    bool includeICC = mTransaction.PaymentMethods.Contains(PaymentMethod.EMV_CONTACT);
                    bool includeCTLS = mTransaction.PaymentMethods.Contains(PaymentMethod.EMV_CONTACTLESS);

                    mTransaction.PaymentMethods = TransactionBuilder.GetPaymentMethods(includeMSR, includeICC, includeCTLS, false);

                    IDevice device = getDevice("");
                    if (device != null && device.startTransaction(mTransaction))
                    {
                        logMsg("[Transaction Started]");
                        logMsg("Amount=" + mTransaction.Amount + ", Timeout=" + mTransaction.Timeout.ToString() + ", Transaction Type=" + mTransaction.TransactionType.ToString());
                    }
                }
                catch (Exception)
                {

                }
            }, this);
        }

        /// <summary>
        /// Callback to handle Signature Capture event
        /// </summary>
        public void OnSignatureCaptureRequested()
        {
            logEMVMsg("Request Signature");
            logMsg("Request Signature");

            // Either way the request is logged to both logs first.
            if (GetSignatureFromDevice)
            {
                requestSignature();
            }
            else
            {
                clearSignatureCanvas();
            }
        }

        /// <summary>
        /// Shows the device's selection request and sends the choice back; the dialog closes by
        /// itself after the timeout (seconds), which goes back as timed out, and Cancel as cancelled.
        /// </summary>
        protected void displayUserSelections(string title, int selectionType, List<string> selectionList, long timeout)
        {
            // Device callbacks may arrive off the UI thread; the call is re-posted asynchronously
            // with the same arguments and this invocation returns, so the dialog is always built
            // on the dispatcher thread.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new UISelectionsDisptacher(displayUserSelections), title, selectionType, selectionList, timeout);
                return;
            }
            logMsg("[User Selection] " + title + ": " + string.Join(", ", selectionList));
            UserSelectionWindow window = new UserSelectionWindow(title, selectionList, timeout) { Owner = this };
            // ShowDialog returns a nullable bool; only an explicit true counts as a choice, so
            // false and null both fall through to the timeout or cancel test.
            bool chosen = window.ShowDialog() == true;
            // Status byte: 0 when chosen, 2 when the window reports a timeout, 1 for any other
            // close such as Cancel.
            byte status = chosen ? (byte)0 : window.TimedOut ? (byte)2 : (byte)1;
            // The list is indexed only when a choice was made, so an unset index is never used
            // here.
            logMsg("[User Selection] " + (chosen ? selectionList[window.SelectedIndex] : window.TimedOut ? "TIMED OUT" : "CANCELLED"));
            IDevice device = getDevice("");
            if (device != null)
            {
                // The reply is the status byte followed by the index, with a negative index raised
                // to 0 so it fits a byte. Example: a timeout with index -1 sends {2, 0}; picking
                // the third entry sends {0, 2}.
                device.sendSelection(new BaseData(new byte[] { status, (byte)Math.Max(window.SelectedIndex, 0) }));
            }
        }

        protected void processInputRequest(byte[] data)
        {
            logMsg("[processInputRequest]");
        }

        protected void processUserEvent(UserEvent userEvent)
        {
            // Presented, seated, swiped and touch events can start work; removed, unseated and
            // barcode events are only logged; values not listed are ignored.
            switch(userEvent)
            {
                case UserEvent.eContactlessPresented:
                    logMsg("[USER EVENT / CONTACTLESS CARD PRESENTED]");
                    if (EventDrivenTransaction)
                    {
                        // startTransaction is called on every such event, so a presentation and a
                        // seat for the same card would each call it.
                        startTransaction();
                    }
                    break;

                case UserEvent.eContactlessRemoved:
                    logMsg("[USER EVENT / CONTACTLESS CARD REMOVED]");
                    break;

                case UserEvent.eInsertionSeated:
                    logMsg("[USER EVENT / CARD SEATED]");
                    if (EventDrivenTransaction)
                    {
                        startTransaction();
                    }
                    break;

                case UserEvent.eInsertionUnseated:
                    logMsg("[USER EVENT / CARD UNSEATED]");
                    break;

                case UserEvent.eSwipeOccurred:
                    logMsg("[USER EVENT / CARD SWIPED]");
                    if (EventDrivenTransaction)
                    {
                        startTransaction();
                    }
                    break;

                case UserEvent.eTouchPresented:
                    logMsg("[USER EVENT / TOUCH PRESENTED]");
                    if (EventDrivenTransaction)
                    {
                        startTransaction();
                    }
                    break;

                case UserEvent.eTouchRemoved:
                    logMsg("[USER EVENT / TOUCH REMOVED]");
                    break;

                case UserEvent.eBarCodeRead:
                    logMsg("[USER EVENT / BARCODE READ]");
                    break;

                case UserEvent.eNFCMifareUltraLightPresented:
                    logMsg("[USER EVENT / NFC_MIFARE_ULTRALIGHT PRESENTED]");
                    if (EventDrivenTransaction)
                    {
                        // The previous NFC result view is cleared before a new read so old data
                        // isn't shown with the new card.
                        cleanUpNFCResultView();
                        startReadingNFC();
                    }
                    break;

                case UserEvent.eNFCMifareUltraLightRemoved:
                    logMsg("[USER EVENT / NFC_MIFARE_ULTRALIGHT REMOVED]");
                    break;

                case UserEvent.eNFCMifareClassic1KPresented:
                    logMsg("[USER EVENT / MIFARE_CLASSIC_1K PRESENTED]");
                    if (EventDrivenTransaction)
                    {
                        cleanUpNFCResultView();
                        startReadingNFC();
                    }
                    break;

               case UserEvent.eNFCMifareClassic1KRemoved:
                    logMsg("[USER EVENT / MIFARE_CLASSIC_1K REMOVED]");
                    break;

                case UserEvent.eNFCMifareClassic4KPresented:
                    logMsg("[USER EVENT / MIFARE_CLASSIC_4K PRESENTED]");
                    if (EventDrivenTransaction)
                    {
                        cleanUpNFCResultView();
                        startReadingNFC();
                    }
                    break;

               case UserEvent.eNFCMifareClassic4KRemoved:
                    logMsg("[USER EVENT / MIFARE_CLASSIC_4K REMOVED]");
                    break;
            }
        }

        /// <summary>
        /// Retrieve the device feature description for the feature id.
        /// </summary>
        /// <param name="feature">Device Feature</param>
        /// <returns>A description string.</returns>
        private string getFeatureName(DeviceFeature feature)
        {
            // Any feature not listed below comes back as "Unknown".
            string featureName = "Unknown";
            switch (feature)
            {
                case DeviceFeature.eSignatureCapture:
                    featureName = "Signature Capture";
                    break;

                case DeviceFeature.ePINEntry:
                    featureName = "PIN Entry";
                    break;

                case DeviceFeature.ePANEntry:
                    featureName = "PAN Entry";
                    break;

                case DeviceFeature.eShowBarCode:
                    featureName = "Show Bar Code";
                    break;

                case DeviceFeature.eScanBarCode:
                    featureName = "Scan Bar Code";
                    break;
            }

            return featureName;
        }
    }
}
