/*
 * Holds process-wide SMTP settings, message content and the recipient list in static fields, with
 * helpers that send one message, screen an address and extract brace placeholders. SendMail reads
 * the connection and sender fields when it is called, so they must be set before any send. It
 * reports failure through the returned SentMailResult instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Mime;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Collections;
using System.Text.RegularExpressions;

namespace SMTPBulkMailer
{
    public static class Common
    {
        public static string Host;
        public static int Port;
        public static bool SSL;
        public static bool Auth;
        public static string AuthUser;
        public static string AuthPassword;
        public static string FromName;
        public static string FromEmail;
        public static string Subject;
        public static string BodyText;
        public static string BodyHTML;
        public static List<EmailListItem> EmailList = new List<EmailListItem>();
        /// <summary>
        /// Appends a backslash-separated subfolder to the roaming application data path; nothing
        /// here creates that folder.
        /// </summary>
        public static string AppDataFolder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + "\\SMTPBulkMailer";
        public static ArrayList Attachments = new ArrayList();

        /// <summary>
        /// Sends email using SMTP server
        /// </summary>
        public static SentMailResult SendMail(string MailTo, string Subject, string Body, bool IsHTML)
        {
            // Starts with Result true and an empty Message, so a send that raises nothing reports
            // success.
            SentMailResult MS = new SentMailResult();

            // The outer catch covers failures while building the client or message, such as a
            // malformed FromEmail or MailTo, which happen before the inner block is reached.
            try
            {
                // ==================== SMTP Configuration ====================
                SmtpClient mailClient = new SmtpClient();
                mailClient.Host = Host;
                mailClient.Port = Port;
                mailClient.EnableSsl = SSL;
                
                // SMTP Server Auth
                if (Auth)
                    mailClient.Credentials = new NetworkCredential(AuthUser, AuthPassword);

                // ==================== Message ====================
                MailMessage mailMessage = new MailMessage();
                mailMessage.BodyEncoding = System.Text.Encoding.UTF8;
                mailMessage.SubjectEncoding = System.Text.Encoding.UTF8;
                mailMessage.From = new MailAddress(FromEmail, FromName);
                mailMessage.Subject = Subject;
                mailMessage.Body = Body;
                mailMessage.IsBodyHtml = IsHTML;
                mailMessage.To.Clear();
                // MailAddressCollection.Add accepts a comma-separated list, so one MailTo string
                // can address several recipients.
                mailMessage.To.Add(MailTo);

                try
                {
                    mailClient.Send(mailMessage); // <== SEND MESSAGE
                }
                catch (Exception ex)
                {
                    MS.Result = false;
                    MS.Message = ex.Message;
                }
                finally
                {
                    // Runs whether or not Send threw, releasing both the message and the client.
                    mailMessage.Dispose();
                    mailClient.Dispose();
                }
            }
            catch (Exception ex)
            {
                MS.Result = false;
                MS.Message = ex.Message;
            }

            return MS;
        }

        /// <summary>
        /// Check if Email is formated correctly
        /// </summary>
        public static bool IsValidEmail(string Email)
        {
            // The pattern is unanchored, so it only has to match somewhere in the string, and text
            // around an address still passes this step.
            Regex EmailRegex = new Regex(@"[a-z0-9!#$%&'*+/=?^_`{|}~-]+(?:\.[a-z0-9!#$%&'*+/=?^_`{|}~-]+)*@(?:[a-z0-9](?:[a-z0-9-]*[a-z0-9])?\.)+[a-z0-9](?:[a-z0-9-]*[a-z0-9])?", RegexOptions.IgnoreCase);
            if (!EmailRegex.IsMatch(Email))
                return false;

            string[] TEST = new string[] { "nomail", "spam", "thank", "dont", "asd", "sdf", "dsf", "abcd", "mailnator", "bulk", "sdf", "test", "none", "noone", "nothing", "abuse", "hell", "fuck", "aaa", "bbb",
                    "ccc", "ddd", "eee", "fff", "ggg", "hhh", "iii", "jjj", "kkk", "lll", "mmm", "nnn", "ooo", "ppp", "qqq", "rrr", "sss", "ttt", "uuu", "vvv", "www", "xxx", "yyy", "zzz", "asd", "qwe", "zxc",
                    "xyz", "sdf", "jsd", "jkl", "djf", "111", "222", "333", "444", "555", "666", "777", "888", "999", "000", "abc@", "aa@", "xyz@", "aa@", "bb@", "cc@", "dd@", "ee@", "ff@", "gg@", "hh@", "ii@", "jj@",
                    "kk@", "ll@", "mm@", "nn@", "oo@", "pp@", "qq@", "rr@", "ss@", "tt@", "uu@", "vv@", "ww@", "xx@", "yy@", "zz@" };

            foreach (string t_item in TEST)
            {
                if (Email.Contains(t_item))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Find placeholders in the text
        /// </summary>
        public static List<string> FindPlaceholders(string Text)
        {
            List<string> Placeholders = new List<string>();

            // The lookarounds leave the braces out and the lazy group stops at the first closing
            // brace, so 'Hi {Name}, {City}!' yields Name and City; duplicates are kept, and '{}'
            // yields an empty string.
            Regex PlaceholderRegex = new Regex(@"(?<=\{)(.*?)(?=\})");
            foreach (Match mr in PlaceholderRegex.Matches(Text))
            {
                Placeholders.Add(mr.Value);
            }

            return Placeholders;
        }
    }
}
