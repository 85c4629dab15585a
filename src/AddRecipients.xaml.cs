/*
 * Modal dialog for entering recipient text: the add button copies the text box into Emails and
 * closes with DialogResult true, while cancel closes with false and leaves Emails unchanged.
 */
using System.Windows;
using System.Windows.Controls;

namespace SMTPBulkMailer
{
    /// <summary>
    /// Interaction logic for AddRecipients.xaml
    /// </summary>
    public partial class AddRecipients : Window
    {
        public string Emails = "";

        public AddRecipients()
        {
            InitializeComponent();
        }

        private void btnAddEmails_Click(object sender, RoutedEventArgs e)
        {
            Emails = txtEmails.Text;
            this.DialogResult = true;
            this.Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Focuses the text box so typing can start right away.
            txtEmails.Focus();
        }
    }
}
