/*
 * Keeps a timestamped log in memory that other code adds to through the three Write methods. Each
 * method appends one line to the shared _text string and then queues a refresh of the text box.
 * The window hides instead of closing, so the same instance and its text survive being dismissed.
 * The full log can be copied to the clipboard or mailed over SMTP, and a failed send is itself
 * logged as an error.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Net.Mail;
using System.Text;
using System.Windows;
using System.Windows.Navigation;
using System.Windows.Threading;

namespace Bralator
{
    public partial class Auditlog : Window
    {
        public string _text;

        public Auditlog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// A closed WPF window cannot be shown again, so cancelling and hiding keeps this instance
        /// reusable.
        /// </summary>
        private void AuditlogClosing(object sender, CancelEventArgs e)
        {
            e.Cancel = true;
            Hide();
        }

        public void WriteInfo(string txt)
        {
            // Each entry is one line made of the local time, the level tag and the message, such
            // as a timestamp followed by " - Info - started".
            _text += DateTime.Now + " - Info - ";
            _text += txt;
            _text += Environment.NewLine;
            WriteText();
        }

        public void WriteError(string txt)
        {
            _text += DateTime.Now + " - Error - ";
            _text += txt;
            _text += Environment.NewLine;
            WriteText();
        }

        public void WriteWarning(string txt)
        {
            _text += DateTime.Now + " - Warning - ";
            _text += txt;
            _text += Environment.NewLine;
            WriteText();
        }

        private void WriteText()
        {
            // The update is queued on the application dispatcher at background priority, and it
            // reads _text when it runs, so several quick writes end up showing the latest text.
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                auditTb.Text = _text;
                textSv.ScrollToEnd();
            }));
        }

        public void SendMail()
        {
            try
            {
                var message = new MailMessage("log@mailer.example", "dev@mailer.example");
                var client = new SmtpClient();
                client.Port = 2525;
                client.DeliveryMethod = SmtpDeliveryMethod.Network;
                client.UseDefaultCredentials = false;
                client.Credentials = new NetworkCredential("log@mailer.example", "SMTP_PASSWORD_PLACEHOLDER");
                client.Host = "smtp.mailer.example";
                client.Timeout = 10000;
                message.Subject = "1.1.3.0";
                // The body is the whole log as it stands when the mail is sent, and the 10000 ms
                // timeout limits how long Send blocks the caller.
                message.Body = _text;
                message.BodyEncoding = Encoding.UTF8;
                client.Send(message);
            }
            catch (Exception ex)
            {
                // The error becomes part of _text, so the next send includes it.
                WriteError("Sending the log failed: " + ex.Message);
            }
        }

        private void MailBtnClick(object sender, RoutedEventArgs e)
        {
            // The link inside the button raises the same Click, which bubbles up to here.
            SendMail();
        }

        private void ClipBtnClick(object sender, RoutedEventArgs e)
        {
            // This copies the displayed text, which can lag behind _text until the queued refresh
            // has run.
            Clipboard.SetData(DataFormats.Text, auditTb.Text);
        }

        private void HyperlinkRequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // The link target is opened through the shell, and setting Handled stops further
            // navigation processing.
            Process.Start(e.Uri.ToString());
            e.Handled = true;
        }
    }
}
