using System.Windows;

namespace ApolloFWLoader
{
    /// <summary>
    /// Dialog for the serial port settings: one input per value, OK keeps them, Cancel drops them.
    /// </summary>
    public partial class SerialSettingsWindow : Window
    {
        public SerialSettingsWindow()
        {
            InitializeComponent();
        }

        public void init(string baudRate, string dataBits, string parity, string stopBits, string handshake, string startingByte, string endingByte, bool crc)
        {
            BaudRateTextBox.Text = baudRate;
            DataBitsTextBox.Text = dataBits;
            ParityTextBox.Text = parity;
            StopBitsTextBox.Text = stopBits;
            HandshakeTextBox.Text = handshake;
            StartingByteTextBox.Text = startingByte;
            EndingByteTextBox.Text = endingByte;
            CRCCheckBox.IsChecked = crc;
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        public string getBaudRate() => BaudRateTextBox.Text;
        public string getDataBits() => DataBitsTextBox.Text;
        public string getParity() => ParityTextBox.Text;
        public string getStopBits() => StopBitsTextBox.Text;
        public string getHandshake() => HandshakeTextBox.Text;
        public string getStartingByte() => StartingByteTextBox.Text;
        public string getEndingByte() => EndingByteTextBox.Text;
        public bool getCRC() => CRCCheckBox.IsChecked == true;
    }
}
