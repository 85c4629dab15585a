/*
 * Sends one test message through Common.SendMail so the user can check the mail settings before a
 * bulk run. The caller may set Email before showing the window, and Window_Loaded copies it into
 * the address box.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Net.Mail;

namespace SMTPBulkMailer
{
    /// <summary>
    /// Interaction logic for TestMail.xaml
    /// </summary>
    public partial class TestMail : Window
    {
        public string Email;
        public TestMail()
        {
            InitializeComponent();
        }

        private void btnTest_Click(object sender, RoutedEventArgs e)
        {
            // An empty address box makes the click do nothing.
            if (!string.IsNullOrEmpty(txtEmail.Text))
            {
                // SendMail returns its result directly, so the button stays disabled and the wait
                // cursor stays on until the send finishes, whatever the outcome.
                btnTest.IsEnabled = false;
                Cursor = Cursors.Wait;
                SentMailResult result = Common.SendMail(txtEmail.Text, "Test Mail", "This is a test mail", false);
                if (result.Result)
                {
                    MessageBox.Show("Test mail sent successfully", "SMTP Bulk Mailer", MessageBoxButton.OK, MessageBoxImage.Information);
                    lblStatus.Content = "Test Successful";
                    lblStatus.Foreground = Brushes.Green;
                }
                else
                {
                    MessageBox.Show("Test mail sending failed. The error message is\n\n" + result.Message, "SMTP Bulk Mailer", MessageBoxButton.OK, MessageBoxImage.Stop);
                    lblStatus.Content = "Test Failed";
                    lblStatus.Foreground = Brushes.Red;                    
                }
                // The status label stays visible after the first test and is recoloured on each
                // later one.
                lblStatus.Visibility = Visibility.Visible;
                btnTest.IsEnabled = true;
                Cursor = Cursors.Arrow;
            }            
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            txtEmail.Text = Email;
            txtEmail.Focus();
        }
    }
}
