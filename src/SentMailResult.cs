/*
 * Send outcome, which starts as success with an empty Message.
 */
namespace SMTPBulkMailer
{
    public class SentMailResult
    {
        public bool Result = true;
        public string Message = "";
    }
}
