using System;
using System.Windows;
using System.Windows.Controls;

namespace zalraLio
{
    /// <summary>
    /// Interaction logic for GetMainFileNameDialog.xaml
    /// </summary>
    public partial class GetMainFileNameDialog : Window
    {
        /// <summary>
        /// Null when the dialog was closed without a valid URL; the caller uses null to abort.
        /// </summary>
        public string mainFileUrl;
        public GetMainFileNameDialog()
        {
            InitializeComponent();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            mainFileUrl = null;
            Close();
        }

        private void Download_Click(object sender, RoutedEventArgs e)
        {
            // Only an absolute, well-formed URI is stored and closes the dialog; otherwise it stays
            // open with an example.
            mainFileUrl = Uri.IsWellFormedUriString(URL.Text,UriKind.Absolute) ? URL.Text : null;
            if (mainFileUrl != null)
                Close();
            else
                MessageBox.Show("Enter valid URL e.g. https://www.coursefiles.example/file/serve/1234567890123456", "Select Main File", MessageBoxButton.OK);

        }

        private void URL_TextChanged(object sender, TextChangedEventArgs e)
        {
            Download.IsEnabled = URL.Text.Length > 0;
        }
    }
}
