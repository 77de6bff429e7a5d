/*
 * Closes the reader connection from the UI, resets the scan state the window shares, and provides
 * two UI helpers. BtnCloseDevice_Click first stops any running scan. It then clears the flags and
 * output panels, restores the scan buttons and yields for 200 ms. Only after that does it close
 * the device, mark it disconnected and start a fresh device enumeration. changeItems switches the
 * controls between their connected and disconnected layout, and msgBox shows a centered dialog
 * chosen by message type.
 */
using MTUSDKNET;
using System;
using System.Management;
using System.Threading.Tasks;
using System.Windows;

namespace BCRUtility
{
     /// <summary>
        /// Interaction logic for MainWindow.xaml
        /// </summary>
        public partial class MainWindow : Window, IEventSubscriber
        {
            private async void BtnCloseDevice_Click(object sender, RoutedEventArgs e)
            {
            // Stopping the reader comes first because cleanUp then sets mIsScanningFinished, which
            // releases the polling wait in scanBarCode whether or not bar code data arrived.
            scanBarCode_Stop();
            cleanUp();
            cleanUpOutputPanel();
            btnBarcodeReader.IsEnabled = true;
            btnStopScanning.IsEnabled = false;
            gridScanBarcode.IsEnabled = true;
            // The await frees the UI thread for one 200 ms polling interval of scanBarCode's wait
            // loop before the device is closed.
            await Task.Delay(200);
            // getDevice returns mDevice while it is connected; otherwise it takes the combo box
            // selection.
            disconnectDevice(getDevice());
            // The assignment clears mIsConnected and passes its new value, false, to the status
            // update.
            updateDeviceStatusUI(mIsConnected = false);
            // scanDevices runs on a background task, so the combo box is refilled after this
            // handler has already re-enabled it.
            scanDevices();
            DeviceAddressCB.IsEnabled = true;
        }
        protected void cleanUp()
        {
            // mIsStopScanning ends the auto-arm loop in btnBarcodeReader_Click, and
            // mIsScanningFinished ends the per-scan wait in scanBarCode.
            mIsScanningBarcode = false;
            mIsStopScanning = true;
            mIsScanningFinished = true;
            progressScanning.IsIndeterminate = false;
            progressScanStatusText.Text = "";
        }
        /// <summary>
        /// The open button is always the inverse of the other controls. Every control is touched
        /// directly, so background callers wrap this call in Dispatcher.Invoke.
        /// </summary>
        protected void changeItems(bool isConnected)
        {
            if (isConnected)
            {
                btnOpenDevice.IsEnabled = false;
            }
            else
            {
                btnOpenDevice.IsEnabled = true;

            }
            gridScanBarcode.IsEnabled = isConnected;
            btnCloseDevice.IsEnabled = isConnected;
            stackpanelScanButton.IsEnabled = isConnected;
            btnSaveSettings.IsEnabled = isConnected;
            btnUseDefaultSettings.IsEnabled = isConnected;
        }

        /// <summary>
        /// The result stays OK unless a dialog returns something else. INFO and any unlisted type
        /// fall to the default branch, which shows an OK-only box with no icon. The centering
        /// helper is prepared before each Show call.
        /// </summary>
        private MessageBoxResult msgBox(string sMsg, MSG_BOX_TYPE msgType = MSG_BOX_TYPE.INFO, string sCaption = "DynaFlex Utility")
        {
            MessageBoxResult result = MessageBoxResult.OK;

            MessageBoxHelper.PrepToCenterMessageBoxOnForm(this);
            switch (msgType)
            {
                case MSG_BOX_TYPE.WARNING:
                    {
                        result = MessageBox.Show(sMsg, sCaption, MessageBoxButton.OK, MessageBoxImage.Warning);
                        break;
                    }
                case MSG_BOX_TYPE.ERROR:
                    {
                        result = MessageBox.Show(sMsg, sCaption, MessageBoxButton.OK, MessageBoxImage.Error);
                        break;
                    }
                case MSG_BOX_TYPE.OKCANCEL:
                    {
                        result = MessageBox.Show(sMsg, sCaption, MessageBoxButton.OKCancel, MessageBoxImage.Question);
                        break;
                    }
                case MSG_BOX_TYPE.YESNO:
                    {
                        result = MessageBox.Show(sMsg, sCaption, MessageBoxButton.YesNo, MessageBoxImage.Question);
                        break;
                    }
                default:
                    {
                        result = MessageBox.Show(sMsg, sCaption);
                        break;
                    }
            }
            return result;
        }
    }
}
