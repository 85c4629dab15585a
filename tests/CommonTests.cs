/*
 * Tests Common's mail sending and its address and placeholder helpers. SendMail reads host, port
 * and sender from static fields on Common, so each send first writes them through SetSMTPValues.
 * Each send test then checks the returned SentMailResult and, where a local netDumbster server
 * runs, what it received.
 */
using System.Net;
using System.Net.Sockets;
using netDumbster.smtp;
using Xunit;

namespace SMTPBulkMailer.Tests
{
    public class SendMailTests
    {
        // Sets the values as MainWindow.SetSMTPValues does before the test mail dialog sends.
        private static void SetSMTPValues(int port, string fromEmail)
        {
            Common.Host = "127.0.0.1";
            Common.Port = port;
            Common.SSL = false;
            Common.Auth = false;
            Common.FromName = "Sender";
            Common.FromEmail = fromEmail;
        }

        [Fact]
        public void TestMailReachesServer()
        {
            // WithRandomPort takes any free port, and disposing the server at the end of the using
            // block stops it.
            using (SimpleSmtpServer server = Configuration.Configure().WithAddress(IPAddress.Loopback).WithRandomPort().Build())
            {
                SetSMTPValues(server.Configuration.Port, "sender@example.org");

                SentMailResult result = Common.SendMail("jane.doe@example.org", "Test Mail", "This is a test mail", false);

                // Passing result.Message makes a failed send show the reason SendMail gave.
                Assert.True(result.Result, result.Message);
                Assert.Equal(1, server.ReceivedEmailCount);
                Assert.Equal("Test Mail", server.ReceivedEmail[0].Subject);
                Assert.Equal("jane.doe@example.org", server.ReceivedEmail[0].ToAddresses[0].Address);
            }
        }

        [Fact]
        public void FailuresComeBackAsResult()
        {
            // A port that was free a moment ago has nothing listening on it.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Binding to port 0 lets the operating system choose a free port, read back here
            // before the listener releases it.
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            SetSMTPValues(port, "sender@example.org");
            SentMailResult refused = Common.SendMail("jane.doe@example.org", "Test Mail", "This is a test mail", false);
            Assert.False(refused.Result);
            Assert.NotEmpty(refused.Message);

            // A malformed sender must also come back as a false result, since an exception would
            // fail the test.
            SetSMTPValues(port, "not an address");
            Assert.False(Common.SendMail("jane.doe@example.org", "Test Mail", "This is a test mail", false).Result);
        }
    }

    public class AddressAndPlaceholderTests
    {
        [Fact]
        public void IsValidEmail()
        {
            Assert.True(Common.IsValidEmail("jane.doe@example.org"));
            Assert.False(Common.IsValidEmail("jane doe at example"));
            Assert.False(Common.IsValidEmail("spammer@example.org"));
        }

        [Fact]
        public void FindPlaceholders()
        {
            Assert.Equal(new[] { "Name", "City" }, Common.FindPlaceholders("Hi {Name}, {City}"));
            // Repeats are returned once per occurrence in text order, and empty braces give an
            // empty name.
            Assert.Equal(new[] { "Name", "Name" }, Common.FindPlaceholders("{Name} {Name}"));
            Assert.Equal(new[] { "" }, Common.FindPlaceholders("{}"));
        }
    }
}
