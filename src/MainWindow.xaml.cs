/*
 * Runs a WPF window that sends one templated message to each address in a recipient list through
 * an SMTP server. The form values are first copied into static fields on Common. A
 * BackgroundWorker then walks Common.EmailList, fills in {placeholders}, sends each message and
 * reports every outcome back to the UI thread. There it updates the matching row in lstEmail and
 * the progress counters. Recipients live in two parallel collections, Common.EmailList and
 * lstEmail, joined by the address stored in each row's Tag. Named SMTP profiles are kept as
 * "Key|Value" text files, and results can be exported as CSV.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Media;
using System.Net;
using System.Net.Mail;
using System.Windows;
using System.Text;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using NotifyIcon = System.Windows.Forms.NotifyIcon;
using ToolTipIcon = System.Windows.Forms.ToolTipIcon;
using DialogResult = System.Windows.Forms.DialogResult;

namespace SMTPBulkMailer
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Each saved SMTP profile is one file named "&lt;name&gt;.sbm" in this folder, under the
        /// user's roaming application data.
        /// </summary>
        string SettingsFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\SMTPBulkMailer\Settings";
        /// <summary>
        /// One worker is reused for every send, and its handlers are attached once in the
        /// constructor. RunWorkerAsync throws while the worker is busy, which is why btnSend is
        /// disabled before a send starts.
        /// </summary>
        BackgroundWorker bwEmailSender = new BackgroundWorker();
        /// <summary>
        /// Gate for cmbSaved_SelectionChanged. While false, selection changes caused by clearing or
        /// refilling the combo box do not load a profile into the form.
        /// </summary>
        bool ReadSettings;
        /// <summary>
        /// Made visible only while the window is hidden during a send, and hidden again on a normal
        /// close.
        /// </summary>
        NotifyIcon TrayIcon = new NotifyIcon();
        /// <summary>
        /// Counts recipients handled in the current run, on the UI thread. Reset to 0 in
        /// btnSend_Click and raised by both progress codes in bwEmailSender_ProgressChanged.
        /// </summary>
        int ProcessedEmails = 0;
        /// <summary>
        /// Set true at the start of DoWork and false in RunWorkerCompleted. While true,
        /// Window_Closing hides the window instead of closing it and btnExportResults_Click does
        /// nothing.
        /// </summary>
        bool SendingInProgress = false;

        public MainWindow()
        {
            // Must run before any named control is touched; the constructor and every handler
            // below rely on them.
            InitializeComponent();

            // Creates the program's folder and its Settings folder on a first start, so the
            // profile list and the registration marker have somewhere to live.
            Directory.CreateDirectory(SettingsFolder);

            // The file named "registered" under Common.AppDataFolder marks a completed
            // registration, so the Register dialog appears only while that file is absent.
            if (!File.Exists(Common.AppDataFolder + @"\registered"))
            {
                Register win = new Register();

                bool? res = win.ShowDialog();

                // ShowDialog returns false when the dialog is dismissed without success. In that
                // case the user is warned and Close is called, and the rest of the constructor
                // still runs.
                if (res.HasValue && res != true)
                {
                    MessageBox.Show("You must register before using this application", "SMTP Bulk Mailer", MessageBoxButton.OK, MessageBoxImage.Warning);
                    this.Close();
                }
            }

            // Progress reporting carries the per-recipient results to the UI thread, and
            // cancellation support is what btnPause_Click relies on.
            bwEmailSender.WorkerReportsProgress = true;
            bwEmailSender.WorkerSupportsCancellation = true;
            bwEmailSender.DoWork += new DoWorkEventHandler(bwEmailSender_DoWork);
            bwEmailSender.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bwEmailSender_RunWorkerCompleted);
            bwEmailSender.ProgressChanged += new ProgressChangedEventHandler(bwEmailSender_ProgressChanged);

            // The icon path is resolved against the process's current directory, not the folder of
            // the executable.
            TrayIcon.Icon = new System.Drawing.Icon(Path.Combine(Environment.CurrentDirectory, @"Icons\sbm.ico"));
            TrayIcon.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(TrayIcon_MouseDoubleClick);
            TrayIcon.Text = "SMTP Bulk Mailer";
        }

        /// <summary>
        /// Brings back the window that Window_Closing hid while a send was running.
        /// </summary>
        void TrayIcon_MouseDoubleClick(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            Show();
            WindowState = WindowState.Normal;
            this.BringIntoView();
        }

        /// <summary>
        /// SetSMTPValues runs first, so Common holds the form's server settings before the test
        /// dialog opens. On a validation failure no dialog is shown.
        /// </summary>
        private void btnTestMail_Click(object sender, RoutedEventArgs e)
        {
            if (SetSMTPValues())
            {
                TestMail win = new TestMail();
                win.Email = txtFromEmail.Text.Trim();
                win.ShowDialog();
                win = null;
            }
        }

        /// <summary>
        /// Validates the SMTP tab and, only when no error was found, copies the values into Common
        /// for the worker and the test dialog. Each problem adds one line to err, so all of them
        /// appear together in a single message box.
        /// </summary>
        private bool SetSMTPValues()
        {
            string err = "";

            // IsNullOrEmpty accepts a value made only of spaces, which then becomes an empty host
            // after Trim.
            if (String.IsNullOrEmpty(txtServer.Text))
            {
                err += "Please provide SMTP server\n";
            }

            int p;

            // The port is never reported as an error. An empty or non-numeric value such as "abc"
            // is replaced with "25" in the text box itself, so Convert.ToInt32 below receives
            // either a number that TryParse accepted or 25.
            if (String.IsNullOrEmpty(txtPort.Text))
            {
                txtPort.Text = "25";
            }
            else if (!Int32.TryParse(txtPort.Text, out p))
            {
                txtPort.Text = "25";
            }

            // Username and password are required only when authentication is ticked; otherwise
            // they are still copied but not used by DoWork.
            if (chkAuth.IsChecked == true)
            {
                if (String.IsNullOrEmpty(txtSMTPUser.Text))
                {
                    err += "Please provide authentication username\n";
                }

                if (String.IsNullOrEmpty(txtSMTPPassword.Password))
                {
                    err += "Please provide authentication password\n";
                }
            }

            if (String.IsNullOrEmpty(txtFromEmail.Text))
            {
                err += "Please provide from email\n";
            }

            if (err == "")
            {
                Common.Host = txtServer.Text.Trim();
                Common.Port = Convert.ToInt32(txtPort.Text);
                Common.SSL = chkSSL.IsChecked == true;
                Common.Auth = chkAuth.IsChecked == true;
                Common.AuthUser = txtSMTPUser.Text.Trim();
                Common.AuthPassword = txtSMTPPassword.Password.Trim();
                Common.FromName = txtFromName.Text.Trim();
                Common.FromEmail = txtFromEmail.Text.Trim();
                return true;
            }
            else
            {
                MessageBox.Show(err, "SMTP Bulk Mailer", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
        }

        /// <summary>
        /// Only reveals the panel that asks for a profile name; the file is written by
        /// btnSaveSettings2_Click.
        /// </summary>
        private void btnSaveSettings_Click(object sender, RoutedEventArgs e)
        {
            pnlSaveSettings.Visibility = Visibility.Visible;
            txtSettingsName.Focus();
        }

        /// <summary>
        /// Writes the current SMTP fields to "&lt;name&gt;.sbm" and refreshes the profile list.
        /// </summary>
        private void btnSaveSettings2_Click(object sender, RoutedEventArgs e)
        {
            if (String.IsNullOrEmpty(txtSettingsName.Text))
            {
                MessageBox.Show("Please provide a name for the settings", "SMTP Bulk Mailer", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!Directory.Exists(SettingsFolder))
            {
                Directory.CreateDirectory(SettingsFolder);
            }

            // The trimmed name becomes the file name, so saving under an existing name replaces
            // that profile (the StreamWriter is opened with append false).
            string filename = SettingsFolder + @"\" + txtSettingsName.Text.Trim() + ".sbm";

            using (StreamWriter sw = new StreamWriter(filename, false))
            {
                // File format: one "Key|Value" line per field, read back by ReadSMTPSettings.
                sw.WriteLine("Server|" + txtServer.Text);
                sw.WriteLine("Port|" + txtPort.Text);
                // bool.ToString writes "True" or "False", which Convert.ToBoolean in
                // ReadSMTPSettings reads back.
                sw.WriteLine("SSL|" + chkSSL.IsChecked.Value.ToString());
                sw.WriteLine("Auth|" + chkAuth.IsChecked.Value.ToString());
                sw.WriteLine("User|" + txtSMTPUser.Text);
                sw.WriteLine("Pass|" + txtSMTPPassword.Password);
                sw.WriteLine("FromName|" + txtFromName.Text);
                sw.WriteLine("FromEmail|" + txtFromEmail.Text);
            }

            pnlSaveSettings.Visibility = Visibility.Collapsed;
            // Reloading the combo box makes the new profile selectable right away.
            LoadSMTPSettings();
            MessageBox.Show("Settings saved", "SMTP Bulk Mailer", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void btnSaveSettingsCancel_Click(object sender, RoutedEventArgs e)
        {
            pnlSaveSettings.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Fills cmbSaved with the names of all ".sbm" files in SettingsFolder, without folder or
        /// extension.
        /// </summary>
        private void LoadSMTPSettings()
        {
            // Clearing the items raises SelectionChanged, and the flag makes that handler ignore
            // it until the list is rebuilt.
            ReadSettings = false;
            cmbSaved.Items.Clear();

            DirectoryInfo di = new DirectoryInfo(SettingsFolder);

            foreach (var f in di.GetFiles("*.sbm"))
            {
                cmbSaved.Items.Add(Path.GetFileNameWithoutExtension(f.Name));
            }

            ReadSettings = true;
        }

        /// <summary>
        /// Loads one profile into the form. Each line is split on its first '|' into key and value;
        /// unknown keys are ignored and keys absent from the file leave their field unchanged.
        /// </summary>
        private void ReadSMTPSettings(string SettingsName)
        {
            try
            {
                string txt = File.ReadAllText(SettingsFolder + @"\" + SettingsName + ".sbm");
                // Splits on "\r\n", the line ending StreamWriter.WriteLine writes by default on
                // Windows, and drops empty lines.
                string[] lines = txt.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);

                foreach (string line in lines)
                {
                    // Everything after the first '|' is the value, so a value may hold '|'.
                    string[] vals = line.Split(new char[] { '|' }, 2);

                    if (vals[0] == "Server")
                    {
                        txtServer.Text = vals[1];
                    }

                    if (vals[0] == "Port")
                    {
                        txtPort.Text = vals[1];
                    }

                    if (vals[0] == "SSL")
                    {
                        chkSSL.IsChecked = Convert.ToBoolean(vals[1]);
                    }

                    if (vals[0] == "Auth")
                    {
                        chkAuth.IsChecked = Convert.ToBoolean(vals[1]);
                    }

                    if (vals[0] == "User")
                    {
                        txtSMTPUser.Text = vals[1];
                    }

                    if (vals[0] == "Pass")
                    {
                        txtSMTPPassword.Password = vals[1];
                    }

                    if (vals[0] == "FromName")
                    {
                        txtFromName.Text = vals[1];
                    }

                    if (vals[0] == "FromEmail")
                    {
                        txtFromEmail.Text = vals[1];
                    }
                }
            }
            catch
            {
                // Any failure lands here, such as a missing file, a line with no '|' (vals[1] is
                // out of range) or a boolean Convert.ToBoolean rejects. Fields set from earlier
                // lines keep their new values.
                MessageBox.Show("Settings can not be loaded!", "SMTP Bulk Mailer", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void cmbSaved_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!ReadSettings)
            {
                return;
            }

            // The selected item is the bare profile name, which ReadSMTPSettings turns back into a
            // file path.
            ReadSMTPSettings(cmbSaved.SelectedItem.ToString());
        }

        /// <summary>
        /// Deletes the selected profile's file after confirmation and rebuilds the list.
        /// LoadSMTPSettings sets ReadSettings back to true.
        /// </summary>
        private void imgDeleteSettings_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (cmbSaved.SelectedIndex > -1)
            {
                string name = cmbSaved.SelectedItem.ToString();

                if (MessageBox.Show("Are you sure you want to delete the settings " + name + "?", "SMTP Bulk Mailer", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    ReadSettings = false;
                    File.Delete(SettingsFolder + @"\" + name + ".sbm");
                    LoadSMTPSettings();
                }
            }
        }

        /// <summary>
        /// Fills the profile list once the window's controls are loaded.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            LoadSMTPSettings();
        }

        private void btnAddRecipients_Click(object sender, RoutedEventArgs e)
        {
            AddRecipients dlg = new AddRecipients();

            if (dlg.ShowDialog().Value && !String.IsNullOrEmpty(dlg.Emails))
            {
                string[] emails = dlg.Emails.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                AddEmailsToList(emails, false);
            }
        }

        /// <summary>
        /// The first line of the chosen file is taken as the header row; every later line is one
        /// recipient.
        /// </summary>
        private void btnImportCSV_Click(object sender, RoutedEventArgs e)
        {
            using (System.Windows.Forms.OpenFileDialog ofd = new System.Windows.Forms.OpenFileDialog())
            {
                ofd.Filter = "CSV Files|*.csv";
                ofd.Title = "Select a CSV file";

                if (ofd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    string txt = File.ReadAllText(ofd.FileName);
                    string[] lines = txt.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                    AddEmailsToList(lines, true);
                }
            }
        }

        /// <summary>
        /// Adds recipients to Common.EmailList and a matching row to lstEmail. The address is the
        /// first comma-separated column, taken as is without trimming. When IsCSV is true, the
        /// first line supplies the column names for the extra fields. A failing row is skipped and
        /// noted in error, and processing goes on with the next one.
        /// </summary>
        private void AddEmailsToList(string[] Emails, bool IsCSV = false)
        {
            bool error = false;

            // Counts input lines from 1, so only the very first line can be the CSV header.
            int i = 1;

            List<string> headers = new List<string>();

            foreach (string line in Emails)
            {
                try
                {
                    // A plain split on ',' with no handling of quotes, so a quoted value
                    // containing a comma becomes two columns.
                    string[] vals = line.Split(',');

                    if (i == 1 && IsCSV != false)
                    {
                        headers = vals.ToList();
                    }
                    else
                    {
                        string email = vals[0];

                        if (!EmailExists(email))
                        {
                            EmailListItem emailListItem = new EmailListItem(email);

                            if (vals.Length > 1)
                            {
                                if (IsCSV)
                                {
                                    for (int j = 1; j < vals.Length; j++)
                                    {
                                        emailListItem.AdditionalFields.Add(headers[j], vals[j]);
                                    }
                                }
                            }

                            Common.EmailList.Add(emailListItem);

                            // Each list row is an icon plus the address. Tag holds the address,
                            // the key that RemoveSelectedEmails, RemoveEmailFromList and
                            // bwEmailSender_ProgressChanged use to find the row.
                            StackPanel sp = new StackPanel();
                            Image img = new Image();
                            Label lbl = new Label();

                            sp.Orientation = Orientation.Horizontal;
                            img.Width = 16;
                            img.Height = 16;
                            BitmapImage bi = new BitmapImage();
                            bi.BeginInit();
                            bi.UriSource = new Uri(@"pack://application:,,,/SMTPBulkMailer;component/Images/email.png");
                            bi.EndInit();
                            img.Source = bi;
                            lbl.Padding = new Thickness(0);
                            lbl.Margin = new Thickness(15, 0, 0, 0);
                            lbl.Content = email;

                            sp.Children.Add(img);
                            sp.Children.Add(lbl);
                            sp.Tag = email;

                            lstEmail.Items.Add(sp);
                        }
                    }
                }
                catch
                {
                    error = true;
                }

                i++;
            }

            // The label shows the total number of rows, not the number added by this call.
            lblRecipientCount.Content = lstEmail.Items.Count.ToString() + " Recipients";

            if (lstEmail.Items.Count > 0)
            {
                btnRemoveEmails.Visibility = Visibility.Visible;
                btnRemoveAllEmails.Visibility = Visibility.Visible;
            }

            // One summary warning covers all failed rows; it does not say which rows they were.
            if (error)
            {
                MessageBox.Show("There were errors while importing some records", "SMTP Bulk Mailer", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Clears both recipient collections together, so they stay in step.
        /// </summary>
        private void btnRemoveAllEmails_Click(object sender, RoutedEventArgs e)
        {
            Common.EmailList.Clear();

            lstEmail.Items.Clear();
            lblRecipientCount.Content = lstEmail.Items.Count.ToString() + " Recipients";
            btnRemoveEmails.Visibility = Visibility.Collapsed;
            btnRemoveAllEmails.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Removes the rows selected in lstEmail from both collections.
        /// </summary>
        private void RemoveSelectedEmails()
        {
            System.Collections.ArrayList alReq = new System.Collections.ArrayList();

            // The addresses are copied out first, because removing items from lstEmail while
            // enumerating SelectedItems would change the collection being enumerated.
            foreach (StackPanel sp in lstEmail.SelectedItems)
            {
                alReq.Add(sp.Tag.ToString());
            }

            foreach (string email in alReq)
            {
                RemoveEmailFromList(email);
            }

            lblRecipientCount.Content = lstEmail.Items.Count.ToString() + " Recipients";
        }

        private void btnRemoveEmails_Click(object sender, RoutedEventArgs e)
        {
            RemoveSelectedEmails();
        }

        /// <summary>
        /// Removes the first match in each collection. AddEmailsToList keeps addresses unique, so
        /// one match is the only one.
        /// </summary>
        private void RemoveEmailFromList(string Email)
        {
            for (int i = 0; i < lstEmail.Items.Count; i++)
            {
                if (((StackPanel)lstEmail.Items[i]).Tag.ToString() == Email)
                {
                    lstEmail.Items.RemoveAt(i);
                    break;
                }
            }

            for (int i = 0; i < Common.EmailList.Count; i++)
            {
                if (Common.EmailList[i].Email == Email)
                {
                    Common.EmailList.RemoveAt(i);
                    break;
                }
            }
        }

        private void lstEmail_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Delete)
            {
                RemoveSelectedEmails();
            }
        }

        /// <summary>
        /// Runs on the worker thread and touches no controls. It reads its settings from Common and
        /// passes every result to the UI through ReportProgress, where code 1 carries an updated
        /// EmailListItem and code 2 marks a skipped one. An exception outside the inner try blocks,
        /// such as an attachment path that cannot be opened or an invalid From address, ends the
        /// whole run and reaches RunWorkerCompleted as e.Error.
        /// </summary>
        private void bwEmailSender_DoWork(object sender, DoWorkEventArgs e)
        {
            SendingInProgress = true;
            // One client is used for every message in the run.
            SmtpClient sc = new SmtpClient();
            sc.Host = Common.Host;
            sc.Port = Common.Port;
            sc.EnableSsl = Common.SSL;

            if (Common.Auth)
            {
                sc.Credentials = new NetworkCredential(Common.AuthUser, Common.AuthPassword);
            }

            // Placeholder names are found once per run from the templates; per recipient only the
            // substitution is repeated.
            List<string> subjectPlaceholders = Common.FindPlaceholders(Common.Subject);
            List<string> bodyTextPlaceholders = Common.FindPlaceholders(Common.BodyText);
            List<string> bodyHTMLPlaceholders = Common.FindPlaceholders(Common.BodyHTML);

            // One MailMessage is reused for all recipients. Subject, body, alternate views and To
            // are reset on each pass, while the attachments added below go out with every message.
            MailMessage msg = new MailMessage();
            msg.BodyEncoding = Encoding.UTF8;
            msg.SubjectEncoding = Encoding.UTF8;
            msg.From = new MailAddress(Common.FromEmail, Common.FromName);

            if (Common.Attachments.Count > 0)
            {
                foreach (string att in Common.Attachments)
                {
                    msg.Attachments.Add(new Attachment(att));
                }
            }

            foreach (var emailInfo in Common.EmailList)
            {
                // Checked before each recipient, so after Pause the current message finishes and
                // the loop stops before the next one.
                if (bwEmailSender.CancellationPending)
                {
                    break;
                }

                // Status 0 means not yet processed. Items marked 1 (sent) or -1 (failed) by an
                // earlier run are skipped, so a run after Pause resumes with the remaining ones
                // and failed addresses are not retried.
                if (emailInfo.Status == 0)
                {
                    if (Common.IsValidEmail(emailInfo.Email))
                    {
                        string subject = Common.Subject;

                        // "{email}" becomes the address and any other "{name}" becomes the
                        // recipient's AdditionalFields value. If the lookup throws, for example
                        // for a recipient added through the dialog with no fields, the empty catch
                        // leaves that placeholder as typed. With subject "Hi {name}" and name=Ann,
                        // the result is "Hi Ann".
                        if (subjectPlaceholders.Count > 0)
                        {
                            foreach (string ph in subjectPlaceholders)
                            {
                                try
                                {
                                    if (ph == "email")
                                    {
                                        subject = subject.Replace("{" + ph + "}", emailInfo.Email);
                                    }
                                    else
                                    {
                                        subject = subject.Replace("{" + ph + "}", emailInfo.AdditionalFields[ph]);
                                    }
                                }
                                catch
                                {

                                }
                            }
                        }

                        msg.Subject = subject;

                        string BodyHTML = Common.BodyHTML;

                        // Same substitution as the subject, done only when an HTML template
                        // exists.
                        if (bodyHTMLPlaceholders.Count > 0 && !String.IsNullOrEmpty(BodyHTML))
                        {
                            foreach (string ph in bodyHTMLPlaceholders)
                            {
                                try
                                {
                                    if (ph == "email")
                                    {
                                        BodyHTML = BodyHTML.Replace("{" + ph + "}", emailInfo.Email);
                                    }
                                    else
                                    {
                                        BodyHTML = BodyHTML.Replace("{" + ph + "}", emailInfo.AdditionalFields[ph]);
                                    }
                                }
                                catch
                                {

                                }
                            }
                        }

                        string BodyText = Common.BodyText;

                        // Same substitution for the plain-text template.
                        if (bodyTextPlaceholders.Count > 0)
                        {
                            foreach (string ph in bodyTextPlaceholders)
                            {
                                try
                                {
                                    if (ph == "email")
                                    {
                                        BodyText = BodyText.Replace("{" + ph + "}", emailInfo.Email);
                                    }
                                    else
                                    {
                                        BodyText = BodyText.Replace("{" + ph + "}", emailInfo.AdditionalFields[ph]);
                                    }
                                }
                                catch
                                {

                                }
                            }
                        }

                        // Chooses the format from which bodies are non-empty: text only gives a
                        // plain message, HTML only gives an HTML body, and both give a text body
                        // with an HTML alternate view.
                        if (!String.IsNullOrEmpty(BodyText) && String.IsNullOrEmpty(BodyHTML))
                        {
                            //Normal text email
                            msg.Body = BodyText;
                            msg.IsBodyHtml = false;
                        }
                        else if (String.IsNullOrEmpty(BodyText) && !String.IsNullOrEmpty(BodyHTML))
                        {
                            //Plain HTML email
                            msg.Body = BodyHTML;
                            msg.IsBodyHtml = true;
                        }
                        else
                        {
                            //Body and alternate view
                            msg.Body = BodyText;
                            // Clearing is needed because msg is reused; otherwise each recipient
                            // would add one more HTML view to the ones left from earlier
                            // recipients.
                            msg.AlternateViews.Clear();
                            msg.AlternateViews.Add(AlternateView.CreateAlternateViewFromString(BodyHTML, new System.Net.Mime.ContentType("text/html")));
                            msg.IsBodyHtml = false;
                        }

                        // Cleared before adding, so each message goes to exactly one recipient.
                        msg.To.Clear();
                        msg.To.Add(emailInfo.Email);

                        // A send failure is recorded on the item with the exception text and the
                        // loop goes on. The Image value is the file name ProgressChanged uses to
                        // build the icon URI.
                        try
                        {
                            sc.Send(msg);

                            emailInfo.Status = 1;
                            emailInfo.Image = "check.png";
                            emailInfo.Message = "Sent Successfully";
                        }
                        catch (Exception ex)
                        {
                            emailInfo.Status = -1;
                            emailInfo.Image = "cross.png";
                            emailInfo.Message = ex.Message;
                        }

                        // The 1 here is a message code read by bwEmailSender_ProgressChanged, not
                        // a percentage.
                        bwEmailSender.ReportProgress(1, emailInfo);
                    }
                    else
                    {
                        // Addresses rejected by Common.IsValidEmail are marked failed without
                        // contacting the server.
                        emailInfo.Status = -1;
                        emailInfo.Image = "cross.png";
                        emailInfo.Message = "Invalid Email";

                        bwEmailSender.ReportProgress(1, emailInfo);
                    }
                }
                else
                {
                    // Code 2 only advances the processed counter; the row keeps its current icon.
                    bwEmailSender.ReportProgress(2);
                }
            }

            // Releases the attachment files and the server connection.
            msg.Dispose();
            sc.Dispose();
            msg = null;
            sc = null;
        }

        /// <summary>
        /// Raised both when the list is finished and after Pause cancels the worker, so the same
        /// "Mails sent" message appears in both cases. If the worker threw, its error is shown
        /// instead.
        /// </summary>
        private void bwEmailSender_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Restores every control disabled by btnSend_Click and shows the export button.
            btnSend.IsEnabled = true;
            tiSMTP.IsEnabled = true;
            tiContent.IsEnabled = true;
            spRecipientButtons.IsEnabled = true;
            btnPreview.IsEnabled = true;
            btnExportResults.Visibility = Visibility.Visible;
            SendingInProgress = false;
            btnPause.Visibility = Visibility.Collapsed;
            Title = "SMTP Bulk Mailer";

            // Cancelled is not checked, so a paused run shows the same "Mails sent" message as a
            // finished one.
            if (e.Error != null)
            {
                MessageBox.Show("Mails could not be sent. The error message is\n\n" + e.Error.Message, "SMTP Bulk Mailer", MessageBoxButton.OK, MessageBoxImage.Stop);
                return;
            }

            MessageBox.Show("Mails sent. Export the results to see detailed report.", "SMTP Bulk Mailer", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Runs on the UI thread for each ReportProgress call from DoWork.
        /// </summary>
        private void bwEmailSender_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (e.ProgressPercentage == 1)
            {
                // The row is found by comparing each row's Tag with the address. The counter rises
                // only when a row matches, and the loop stops at the first match.
                EmailListItem emailInfo = (EmailListItem)e.UserState;

                foreach (StackPanel sp in lstEmail.Items)
                {
                    if (sp.Tag.ToString() == emailInfo.Email)
                    {
                        Image img = (Image)sp.Children[0];

                        BitmapImage bi = new BitmapImage();
                        bi.BeginInit();
                        // emailInfo.Image is "check.png" or "cross.png", set in DoWork, so the row
                        // shows the outcome and its tooltip shows the message.
                        bi.UriSource = new Uri(@"pack://application:,,,/SMTPBulkMailer;component/Images/" + emailInfo.Image);
                        bi.EndInit();
                        img.Source = bi;
                        sp.ToolTip = emailInfo.Message;
                        ProcessedEmails++;

                        break;
                    }
                }
            }
            else if (e.ProgressPercentage == 2)
            {
                ProcessedEmails++;
            }

            // With 3 of 8 recipients handled, the label reads "3/8 Processed" and the title "37.5%
            // done". btnSend_Click requires at least one recipient, so the divisor is not zero
            // during a run.
            lblProcessProgress.Content = String.Format("{0}/{1} Processed", ProcessedEmails.ToString(), Common.EmailList.Count.ToString());
            Title = $"SMTP Bulk Mailer - {Math.Round(100.0 * ProcessedEmails / Common.EmailList.Count, 2).ToString()}% done";
        }

        /// <summary>
        /// Validates the content and recipients on top of the SMTP fields, copies everything the
        /// worker needs into Common, locks the editing controls and starts the worker.
        /// RunWorkerAsync comes last because DoWork reads only these Common values.
        /// </summary>
        private void btnSend_Click(object sender, RoutedEventArgs e)
        {
            if (SetSMTPValues())
            {
                string err = "";

                if (String.IsNullOrEmpty(txtSubject.Text))
                {
                    err += "Please provide mail subject\n";
                }

                if (String.IsNullOrEmpty(txtBodyText.Text) && String.IsNullOrEmpty(txtBodyHTML.Text))
                {
                    err += "Please provide mail body\n";
                }

                if (Common.EmailList.Count == 0)
                {
                    err += "Please add at least one recipient\n";
                }

                if (err == "")
                {
                    // Disabled here and re-enabled only in RunWorkerCompleted, so a second
                    // RunWorkerAsync cannot be called while the worker is busy.
                    btnSend.IsEnabled = false;
                    Common.Subject = txtSubject.Text.Trim();
                    Common.BodyText = txtBodyText.Text.Trim();
                    Common.BodyHTML = txtBodyHTML.Text.Trim();

                    // The attachment list is rebuilt from the chips' Tag paths on every send. The
                    // same path can appear twice if it was added twice.
                    Common.Attachments.Clear();

                    if (spAttachments.Children.Count > 0)
                    {
                        foreach (StackPanel sp in spAttachments.Children)
                        {
                            Common.Attachments.Add(sp.Tag.ToString());
                        }
                    }

                    // Only the counter is reset. Item statuses from an earlier run stay, so those
                    // items count as processed through progress code 2.
                    ProcessedEmails = 0;
                    tiSMTP.IsEnabled = false;
                    tiContent.IsEnabled = false;
                    spRecipientButtons.IsEnabled = false;
                    btnPreview.IsEnabled = false;

                    // Switching to the tab at index 2 is queued on the dispatcher rather than done
                    // inside this click handler.
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        tcMain.SelectedIndex = 2;
                    }));

                    btnPause.Visibility = Visibility.Visible;
                    lblProcessProgress.Content = String.Format("0/{0} Processed", Common.EmailList.Count.ToString());
                    lblProcessProgress.Visibility = Visibility.Visible;

                    bwEmailSender.RunWorkerAsync();
                }
                else
                {
                    MessageBox.Show(err, "SMTP Bulk Mailer", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }

        /// <summary>
        /// Linear, exact and case-sensitive match against Common.EmailList; used to keep addresses
        /// unique.
        /// </summary>
        private bool EmailExists(string Email)
        {
            foreach (var emailInfo in Common.EmailList)
            {
                if (emailInfo.Email == Email)
                {
                    return true;
                }
            }

            return false;
        }

        private void btnExportResults_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing while a send is running, so the file cannot be written from a list that
            // DoWork is still changing.
            if (!SendingInProgress)
            {
                using (System.Windows.Forms.SaveFileDialog sfd = new System.Windows.Forms.SaveFileDialog())
                {
                    sfd.AddExtension = true;
                    sfd.Filter = "CSV Files|*.csv";
                    sfd.FileName = "Results.csv";
                    if (sfd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        StreamWriter sw = new StreamWriter(sfd.FileName);
                        
                        // One line per recipient with three quoted columns (address, status,
                        // message) and no header row. Status -1 becomes "Failed", 1 "Sent", and
                        // any other value "Pending".
                        foreach (var emailInfo in Common.EmailList)
                        {
                            string sts = "Pending";

                            switch (emailInfo.Status)
                            {
                                case -1:
                                    sts = "Failed";
                                    break;
                                case 1:
                                    sts = "Sent";
                                    break;
                            }

                            // Newlines become spaces and double quotes become single quotes, so
                            // each record stays on one line and the quoting stays balanced.
                            string msg = emailInfo.Message.Replace("\n", " ").Replace("\"", "'");
                            sw.WriteLine("\"{0}\",\"{1}\",\"{2}\"", emailInfo.Email, sts, msg);
                        }

                        sw.Close();
                        MessageBox.Show("Results exported", "SMTP Bulk Mailer", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
            }
        }

        /// <summary>
        /// CancelAsync only sets CancellationPending; DoWork stops when it next checks it, before
        /// the following recipient.
        /// </summary>
        private void btnPause_Click(object sender, RoutedEventArgs e)
        {
            if (bwEmailSender.IsBusy)
            {
                bwEmailSender.CancelAsync();
            }
        }

        /// <summary>
        /// While a send runs, closing is cancelled and the window is hidden behind the tray icon
        /// with a 3-second balloon, and the worker keeps going. TrayIcon_MouseDoubleClick shows the
        /// window again.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (SendingInProgress)
            {
                e.Cancel = true;
                TrayIcon.Visible = true;
                TrayIcon.BalloonTipIcon = ToolTipIcon.Info;
                TrayIcon.BalloonTipText = "SMTP Bulk Mailer is still running. Double click on the icon to view.";
                TrayIcon.ShowBalloonTip(3000);
                this.Hide();
            }
            else
            {
                // Hides the tray icon on a normal close, so it does not remain after the window is
                // gone.
                TrayIcon.Visible = false;
            }
        }

        /// <summary>
        /// Adds one chip per chosen file: a blue label that opens the file and a cross icon that
        /// removes the chip. The panel, label and icon all carry the full path in Tag, which
        /// btnSend_Click reads back.
        /// </summary>
        private void btnAddAttachments_Click(object sender, RoutedEventArgs e)
        {
            using (System.Windows.Forms.OpenFileDialog ofd = new System.Windows.Forms.OpenFileDialog())
            {
                ofd.Multiselect = true;

                if (ofd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    foreach (string fn in ofd.FileNames)
                    {
                        StackPanel sp = new StackPanel();
                        sp.Orientation = System.Windows.Controls.Orientation.Horizontal;
                        sp.Margin = new Thickness(10, 0, 0, 0);
                        sp.Tag = fn;

                        Label lbl = new Label();
                        lbl.Tag = fn;
                        lbl.Padding = new Thickness(0);
                        lbl.Content = Path.GetFileName(fn);
                        lbl.VerticalAlignment = VerticalAlignment.Center;
                        lbl.Foreground = System.Windows.Media.Brushes.Blue;
                        lbl.Cursor = System.Windows.Input.Cursors.Hand;
                        lbl.MouseLeftButtonUp += new System.Windows.Input.MouseButtonEventHandler(lbl_MouseLeftButtonUp);
                        sp.Children.Add(lbl);

                        Image img = new Image();
                        img.VerticalAlignment = VerticalAlignment.Center;
                        img.Width = 12;
                        img.Height = 12;
                        img.Margin = new Thickness(5, 0, 0, 0);
                        img.Cursor = System.Windows.Input.Cursors.Hand;
                        img.Tag = fn;
                        BitmapImage bi = new BitmapImage();
                        bi.BeginInit();
                        bi.UriSource = new Uri(@"pack://application:,,,/SMTPBulkMailer;component/Images/cross.png");
                        bi.EndInit();
                        img.Source = bi;
                        img.MouseLeftButtonUp += new System.Windows.Input.MouseButtonEventHandler(img_MouseLeftButtonUp);
                        sp.Children.Add(img);

                        spAttachments.Children.Add(sp);
                    }
                }
            }
        }

        private void lbl_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Passes the attachment's full path from Tag to Process.Start.
            Process.Start(((Label)sender).Tag.ToString());
        }

        /// <summary>
        /// Removes every chip for the clicked file. The path in Tag is the match key.
        /// </summary>
        private void img_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Every chip with this path is removed, including duplicates of the same file.
            string fn = ((Image)sender).Tag.ToString();

            for (int i = 0; i < spAttachments.Children.Count; i++)
            {
                StackPanel sp = (StackPanel)spAttachments.Children[i];

                if (sp.Tag.ToString() == fn)
                {
                    spAttachments.Children.Remove(sp);
                    // The next chip has moved into this index.
                    i--;
                }
            }
        }

        private void lnk_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            // Passes the link's absolute URI to Process.Start; Handled stops the event from
            // routing further.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            e.Handled = true;
        }

        /// <summary>
        /// Runs the same content and recipient checks as btnSend_Click but not the SMTP ones. It
        /// copies the trimmed subject and bodies into Common, then opens Preview modally;
        /// attachments and server settings are not copied.
        /// </summary>
        private void btnPreview_Click(object sender, RoutedEventArgs e)
        {
            string err = "";

            if (String.IsNullOrEmpty(txtSubject.Text))
            {
                err += "Please provide mail subject\n";
            }

            if (String.IsNullOrEmpty(txtBodyText.Text) && String.IsNullOrEmpty(txtBodyHTML.Text))
            {
                err += "Please provide mail body\n";
            }

            if (Common.EmailList.Count == 0)
            {
                err += "Please add at least one recipient\n";
            }

            if (err == "")
            {
                Common.Subject = txtSubject.Text.Trim();
                Common.BodyText = txtBodyText.Text.Trim();
                Common.BodyHTML = txtBodyHTML.Text.Trim();
                Preview win = new Preview();
                win.ShowDialog();
            }
            else
            {
                MessageBox.Show(err, "SMTP Bulk Mailer", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
