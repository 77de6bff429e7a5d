/*
 * A dialog for entering a certificate password. OK copies the password textbox into a field and
 * closes with DialogResult true, and Cancel closes with false. The caller checks the dialog result
 * and then reads the values through the getter methods.
 */
using System;
using System.Windows;
using System.Windows.Controls;


namespace DynaFlexUtility
{
    /// <summary>
    /// Interaction logic for CertificateInfoWindow.xaml
    /// </summary>
    public partial class CertificateInfoWindow : Window
    {

        private String mCertFilepath;
        private String mCertPassword;

        public bool SaveCertInfo { get; set; }

        public CertificateInfoWindow()
        {
            InitializeComponent();

        }

        public String getCertFilepath()
        {
            return mCertFilepath;
        }

        /// <summary>
        /// Holds the textbox text captured on OK, and stays null if OK was never clicked.
        /// </summary>
        public String getCertPassword()
        {
            return mCertPassword;
        }


        private void btnBrowseCertFile_Click(object sender, RoutedEventArgs e)
        {
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The text is copied before DialogResult is set, since setting it ends a dialog
                // opened with ShowDialog.
                mCertPassword = textboxCertPassword.Text;
                DialogResult = true;
                Close();
            }
            catch (Exception)
            {

            }
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // This makes ShowDialog return false, so the caller can skip reading the getters.
                DialogResult = false;
                Close();
            }
            catch (Exception)
            {

            }
        }
    }
}
