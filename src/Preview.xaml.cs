/*
 * Shows a paged preview of the bulk mail as each recipient would receive it, reading the recipient
 * list, subject and both bodies from shared state on Common. Window_Loaded caches the recipient
 * count and the placeholder names found in each template. ShowPreview depends on those caches, so
 * it can only run after loading. ShowPreview renders the recipient at index Current and fills in
 * placeholders from that recipient, and the four navigation handlers move Current and call it
 * again.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace SMTPBulkMailer
{
    /// <summary>
    /// Interaction logic for Preview.xaml
    /// </summary>
    public partial class Preview : Window
    {
        /// <summary>
        /// Index into Common.EmailList of the recipient on screen; it stays within 0..Total-1
        /// because ShowPreview disables the buttons that would step past either end.
        /// </summary>
        private int Current;
        private int Total;
        /// <summary>
        /// Placeholder names for each template are found once on load and reused on every page,
        /// instead of rescanning the template text each time.
        /// </summary>
        private List<string> SubjectPlaceholders;
        private List<string> TextBodyPlaceholders;
        private List<string> HTMLBodyPlaceholders;

        public Preview()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Read once, so the counter and the end-of-list checks use the count as it was when
            // the window opened.
            Total = Common.EmailList.Count;
            SubjectPlaceholders = Common.FindPlaceholders(Common.Subject);
            TextBodyPlaceholders = Common.FindPlaceholders(Common.BodyText);
            HTMLBodyPlaceholders = Common.FindPlaceholders(Common.BodyHTML);
            ShowPreview();
        }

        private void ShowPreview()
        {
            // Indexes the list directly, so at least one recipient must be present.
            lblEmail.Content = "To: " + Common.EmailList[Current].Email;

            // Preview Subject
            if (SubjectPlaceholders.Count == 0)
            {
                lblSubject.Content = Common.Subject;
            }
            else
            {
                // Each placeholder name is substituted as {name}. The reserved name email takes
                // the recipient's address, and any other name is looked up in the recipient's
                // AdditionalFields; for example, with a subject of "Hi {first}" and a field first
                // = Ann, the label shows "Hi Ann".
                string SubjectPreview = Common.Subject;
                foreach (string placeholder in SubjectPlaceholders)
                {
                    // Any exception from a lookup is swallowed, so a placeholder the recipient has
                    // no value for stays in the preview as literal {name} text.
                    try
                    {
                        if (placeholder == "email")
                            SubjectPreview = SubjectPreview.Replace("{" + placeholder + "}", Common.EmailList[Current].Email);
                        else
                            SubjectPreview = SubjectPreview.Replace("{" + placeholder + "}", Common.EmailList[Current].AdditionalFields[placeholder]);
                    }
                    catch { }
                }
                lblSubject.Content = SubjectPreview;
            }

            // Preview HTML Body
            if (!string.IsNullOrEmpty(Common.BodyHTML))
            {
                // With no HTML body the outer check skips this whole block, and the browser
                // control keeps showing whatever it last displayed.
                if (HTMLBodyPlaceholders.Count == 0)
                {
                    wbBodyHTML.NavigateToString(Common.BodyHTML);
                }
                else
                {
                    string BodyHTMLPreview = Common.BodyHTML;
                    foreach (string placeholder in HTMLBodyPlaceholders)
                    {
                        try
                        {
                            if (placeholder == "email")
                                BodyHTMLPreview = BodyHTMLPreview.Replace("{" + placeholder + "}", Common.EmailList[Current].Email);
                            else
                                BodyHTMLPreview = BodyHTMLPreview.Replace("{" + placeholder + "}", Common.EmailList[Current].AdditionalFields[placeholder]);
                        }
                        catch { }
                    }
                    wbBodyHTML.NavigateToString(BodyHTMLPreview);
                }
            }

            // Preview Text Body
            if (TextBodyPlaceholders.Count == 0)
            {
                // Unlike the HTML body, the text body has no empty check and is always assigned.
                txtBodyText.Text = Common.BodyText;
            }
            else
            {
                string BodyTextPreview = Common.BodyText;
                foreach (string placeholder in TextBodyPlaceholders)
                {
                    try
                    {
                        if (placeholder == "email")
                            BodyTextPreview = BodyTextPreview.Replace("{" + placeholder + "}", Common.EmailList[Current].Email);
                        else
                            BodyTextPreview = BodyTextPreview.Replace("{" + placeholder + "}", Common.EmailList[Current].AdditionalFields[placeholder]);
                    }
                    catch { }
                }
                txtBodyText.Text = BodyTextPreview;
            }

            // With a single recipient, Current is both 0 and Total - 1, so all four navigation
            // buttons end up disabled.
            if (Current == 0)
            {
                btnFirst.IsEnabled = false;
                btnPrevious.IsEnabled = false;
            }
            else
            {
                btnFirst.IsEnabled = true;
                btnPrevious.IsEnabled = true;
            }
            if (Current == Total - 1)
            {
                btnNext.IsEnabled = false;
                btnLast.IsEnabled = false;
            }
            else
            {
                btnNext.IsEnabled = true;
                btnLast.IsEnabled = true;
            }
            // Shown one-based: Current 2 with Total 5 displays 3/5.
            txtCount.Text = string.Format("{0}/{1}", (Current + 1).ToString(), Total.ToString());
        }

        private void btnFirst_Click(object sender, RoutedEventArgs e)
        {
            Current = 0;
            ShowPreview();
        }

        private void btnPrevious_Click(object sender, RoutedEventArgs e)
        {
            // There is no bounds check here; the button is disabled at index 0, which keeps
            // Current from going negative.
            Current -= 1;
            ShowPreview();
        }

        private void btnNext_Click(object sender, RoutedEventArgs e)
        {
            // The button is disabled at the last index, which keeps Current from passing Total -
            // 1.
            Current += 1;
            ShowPreview();
        }

        private void btnLast_Click(object sender, RoutedEventArgs e)
        {
            Current = Total - 1;
            ShowPreview();
        }
    }
}
