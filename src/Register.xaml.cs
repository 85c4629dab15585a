/*
 * Activates the program against a remote activation service using the user's email address. The
 * register button checks that the address is present and valid, then sends it in a web request,
 * and it treats a response body of exactly 1 as success. On success it records the trimmed address
 * in a file named registered under Common.AppDataFolder, sets IsRegistered and closes.
 * Window_Closing turns that flag into the dialog result, so ShowDialog returns true only after a
 * successful activation.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Net;
using System.IO;

namespace SMTPBulkMailer
{
    /// <summary>
    /// Interaction logic for Register.xaml
    /// </summary>
    public partial class Register : Window
    {
        private bool IsRegistered;
        public Register()
        {
            InitializeComponent();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Runs on every close, including the title-bar close button, so closing without
            // activating yields false.
            DialogResult = IsRegistered;
        }

        private void btnRegister_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(txtEmail.Text))
            {
                MessageBox.Show("Please provide your email", "SMTP Bulk Mailer", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }
            if (Common.IsValidEmail(txtEmail.Text))
            {
                WebClient client = new WebClient();
                string response = null;
                try
                {
                    // The address is trimmed and URL-escaped into the query string. A WebException
                    // leaves response null, which falls through to the failure message below.
                    response = client.DownloadString("http://www.mailer-activation.example/SMTPBulkMailer/activate.php?e=" + Uri.EscapeDataString(txtEmail.Text.Trim()));
                }
                catch (WebException) { }
                if (response == "1")
                {
                    // Written only after the service confirms activation.
                    StreamWriter writer = new StreamWriter(Common.AppDataFolder + "\\registered");
                    writer.WriteLine(txtEmail.Text.Trim());
                    writer.Close();
                    writer = null;
                    IsRegistered = true;
                    Close();
                }
                else
                    MessageBox.Show("Could not activate, please check your internet connection and try again.", "SMTP Bulk Mailer", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
            else
                MessageBox.Show("Please provide valid email", "SMTP Bulk Mailer", MessageBoxButton.OK, MessageBoxImage.Exclamation);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            txtEmail.Focus();
        }
    }
}
