/*
 * One recipient entry holding an address, a status code, message text and extra named fields in a
 * NameValueCollection. Only the one-argument constructor sets these; the parameterless one leaves
 * AdditionalFields null.
 */
using System.Collections.Specialized;

namespace SMTPBulkMailer
{
    public class EmailListItem
    {
        public string Email { get; set; }
        public string Message { get; set; }
        public string Image { get; set; }
        public int Status { get; set; }
        public NameValueCollection AdditionalFields { get; set; }

        public EmailListItem()
        { }

        public EmailListItem(string m_Email)
        {
            Email = m_Email;
            Status = 0;
            Message = "";
            AdditionalFields = new NameValueCollection();
        }
    }
}
