/*
 * Builds HTML notification emails from template files and sends them over SMTP. Each public
 * SendNotification method reads a template through ReadEmailFile and fills its placeholders with
 * String.Format. It then passes the body to one of the protected SendEmail helpers, choosing the
 * single-address or list overload to match its recipient argument. When GlobalVars.DBConnection is
 * TEST or QUALITY in any letter case, the real recipients are replaced by GetTestRecipientsList
 * and are worked into the subject instead. SendNotificationEmailToAdmin does not use templates and
 * takes its server and addresses from appSettings.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net.Mail;
using System.Text;
using System.Web;

namespace Fab2ApprovalSystem.Misc
{
    public class EmailNotification
    {
        /// <summary>
        /// Default subject, used by every public send whose Subject argument is null or empty.
        /// </summary>
        protected string _subject;
        /// <summary>
        /// Prefix joined directly to template file names, so it must end with its own path
        /// separator; it stays null when the parameterless constructor is used.
        /// </summary>
        protected string _TemplatesPath;

        /// <summary>
        /// Write-only; replaces the default subject for later sends on this instance.
        /// </summary>
        public string EmailSubject
        {
            set { _subject = value; }
        }

        /// <summary>
        /// Resolves the virtual path with HttpContext.Current.Server.MapPath, so it only works
        /// while an ASP.NET request is being handled. Any failure, including the not-found
        /// exception thrown inside, reaches the caller re-wrapped with an "Error Reading File."
        /// prefix that carries only the inner message.
        /// </summary>
        protected string ReadEmailFile(string FileName)
        {
            string s = null;

            try
            {
                string filePath = _TemplatesPath + FileName;
                if (!new FileInfo(HttpContext.Current.Server.MapPath(filePath)).Exists)
                {
                    throw new Exception("Could Not Find the file : " + FileName + " in the location " + _TemplatesPath);
                }

                // Reads the whole template into one string, decoding it with the fixed code page
                // given here rather than detecting the file's encoding.
                var sr = new StreamReader(HttpContext.Current.Server.MapPath(filePath), Encoding.GetEncoding(1256));
                s = sr.ReadToEnd();
                sr.Close();
            }
            catch (Exception ex)
            {
                throw new Exception("Error Reading File." + ex.Message);
            }
            return s;
        }

        /// <summary>
        /// Sends to one address string, which MailAddressCollection.Add may split on commas,
        /// through the host named below rather than the configured default. Send failures are
        /// written to the console and not rethrown, so the caller gets no exception when delivery
        /// fails.
        /// </summary>
        protected void SendEmail(string SenderEmail, string SenderName, string Recep, string cc,string email_title, string email_body)
        {
            var e = new MailMessage();
            e.IsBodyHtml = true;
            e.From = new MailAddress("FabApproval@mailer.example", "Fab Approval");
            e.Sender = new MailAddress("FabApproval@mailer.example", "Fab Approval");
            e.To.Add(Recep);

            // CC is optional; a null or empty value adds no CC address.
            if (!string.IsNullOrEmpty(cc))
            {
                e.CC.Add(cc);
            }

            e.Subject = email_title;
            e.Body = email_body;
            var smtp = new SmtpClient("mailrelay.example");
            try
            {
                smtp.Send(e);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception caught in CreateTestMessage2(): {0}", ex.ToString());
            }
        }


        /// <summary>
        /// Unlike SendEmail, errors from creating the Attachment or from Send reach the caller. The
        /// using blocks dispose the client, the message and its attachments, which releases the
        /// attachment file after sending.
        /// </summary>
        protected void SendEmailWithAttachment(string SenderEmail, string SenderName, string Recep, string cc, string email_title, string email_body, string attachmentPath)
        {
            var e = new MailMessage();
            e.IsBodyHtml = true;
            e.From = new MailAddress(SenderEmail, SenderName);
            e.To.Add(Recep);

            if (!string.IsNullOrEmpty(cc))
            {
                e.CC.Add(cc);
            }

            e.Subject = email_title;
            e.Body = email_body;
            e.Attachments.Add(new Attachment(attachmentPath));
            using (var smtp = new SmtpClient())
            using (e)
            using (e.Attachments)
            {
                smtp.Send(e);
            }
        }


        /// <summary>
        /// Adds one To entry per list item and builds the SmtpClient from the application's mail
        /// configuration; send failures are logged to the console as in the single-address
        /// overload.
        /// </summary>
        protected void SendEmail(string SenderEmail, string SenderName, List<string> RecepientList, string cc, string email_title, string email_body)
        {
            var e = new MailMessage();
            e.IsBodyHtml = true;
            e.From = new MailAddress("FabApproval@mailer.example", "Fab Approval");
            foreach (var recep in RecepientList)
            {

                e.To.Add(recep);
            }
            if (!string.IsNullOrEmpty(cc))
            {
                e.CC.Add(cc);
            }

            e.Subject = email_title;
            e.Body = email_body;
            var smtp = new SmtpClient();
            try
            {
                smtp.Send(e);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception caught in CreateTestMessage2(): {0}", ex.ToString());
            }
        }

        /// <summary>
        /// Null entries in the list are skipped. Otherwise this works like the single-address
        /// attachment overload, including passing errors to the caller and disposing the message.
        /// </summary>
        protected void SendEmailWithAttachment(string SenderEmail, string SenderName, List<string> RecepientList, string cc, string email_title, string email_body, string attachmentPath)
        {
            var e = new MailMessage();
            e.IsBodyHtml = true;
            e.From = new MailAddress(SenderEmail, SenderName);

            foreach (var recep in RecepientList)
            {
                if (recep != null)
                    e.To.Add(recep);
            }
            if (!string.IsNullOrEmpty(cc))
            {
                e.CC.Add(cc);
            }

            e.Subject = email_title;
            e.Body = email_body;
            e.Attachments.Add(new Attachment(attachmentPath));
            using (var smtp = new SmtpClient())
            using (e)
            using (e.Attachments)
            {
                smtp.Send(e);
            }
        }


        /// <summary>
        /// Attaches each path in list order; a path that cannot be opened throws before anything is
        /// sent.
        /// </summary>
        protected void SendEmailWithAttachments(string SenderEmail, string SenderName, string Recep, string cc, string email_title, string email_body, List<string> attachments)
        {
            var e = new MailMessage();
            e.IsBodyHtml = true;
            e.From = new MailAddress(SenderEmail, SenderName);
            e.To.Add(Recep);

            if (!string.IsNullOrEmpty(cc))
            {
                e.CC.Add(cc);
            }

            e.Subject = email_title;
            e.Body = email_body;
            foreach (var each in attachments)
            {
                e.Attachments.Add(new Attachment(each));
            }
            using (var smtp = new SmtpClient())
            using (e)
            using (e.Attachments)
            {
                smtp.Send(e);
            }
        }
        /// <summary>
        /// Combines the list recipient handling, which skips nulls, with the multiple-attachment
        /// handling of the overloads above.
        /// </summary>
        protected void SendEmailWithAttachments(string SenderEmail, string SenderName, List<string> RecepientList, string cc, string email_title, string email_body, List<string> attachments)
        {
            var e = new MailMessage();
            e.IsBodyHtml = true;
            e.From = new MailAddress(SenderEmail, SenderName);
            foreach (var recep in RecepientList)
            {
                if (recep != null)
                    e.To.Add(recep);
            }
            if (!string.IsNullOrEmpty(cc))
            {
                e.CC.Add(cc);
            }

            e.Subject = email_title;
            e.Body = email_body;
            foreach (var each in attachments)
            {
                e.Attachments.Add(new Attachment(each));
            }
            using (var smtp = new SmtpClient())
            using (e)
            using (e.Attachments)
            {
                smtp.Send(e);
            }
        }

        public EmailNotification()
        {

        }

        /// <summary>
        /// The first argument sets the default subject; TemplatesPath is the prefix ReadEmailFile
        /// puts before each template name.
        /// </summary>
        public EmailNotification(string EmailHeaderSubject, string TemplatesPath)
        {
            _subject = EmailHeaderSubject;
            _TemplatesPath = TemplatesPath;
        }

        /// <summary>
        /// Returns the filled body so callers can store or show what was sent. Args fill {0}, {1}
        /// and so on in order; a placeholder index past the end of Args, or an unescaped brace in
        /// the template, makes String.Format throw before any sending.
        /// </summary>
        public string SendNotificationEmail(string EmailTemplateFile, string SenderEmail, string SenderName, string RecepientEmail, string CC, string Subject, params string[] Args)
        {
            string s = ReadEmailFile(EmailTemplateFile);
            string body = String.Format(s, Args);

            try
            {
                // The comparison ignores letter case through ToUpper; any other value sends to the
                // real recipients.
                if (GlobalVars.DBConnection.ToUpper() == "TEST" || GlobalVars.DBConnection.ToUpper() == "QUALITY")
                {
                    // In test mode the real address goes only into the subject: Subject "Approval"
                    // with recipient "a@x" becomes "Approval for: a@x". With no Subject, the
                    // default subject is used and the address does not appear.
                    SendEmail(SenderEmail, SenderName, GetTestRecipientsList(), CC, !String.IsNullOrEmpty(Subject) ? Subject + " for: " + RecepientEmail : _subject, body);
                }
                else
                {
                    SendEmail(SenderEmail, SenderName, RecepientEmail, CC, !String.IsNullOrEmpty(Subject) ? Subject : _subject, body);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return body;

        }

        /// <summary>
        /// Follows the same flow as SendNotificationEmail but adds one attachment, and send errors
        /// reach the caller.
        /// </summary>
        public string SendNotificationEmailWithAttachment(string EmailTemplateFile, string SenderEmail, string SenderName, string RecepientEmail, string CC, string Subject, string attachmentPath, params string[] Args)
        {
            string s = ReadEmailFile(EmailTemplateFile);
            string body = String.Format(s, Args);

            try
            {
                if (GlobalVars.DBConnection.ToUpper() == "TEST" || GlobalVars.DBConnection.ToUpper() == "QUALITY")
                {
                    // The test subject gets a prefix, and the recipient is appended with no
                    // separator, giving " TESTING ONLY -IGNORE : Approvala@x".
                    SendEmailWithAttachment(SenderEmail, SenderName, GetTestRecipientsList(), CC, !String.IsNullOrEmpty(Subject) ? " TESTING ONLY -IGNORE : " + Subject+RecepientEmail : _subject, body, attachmentPath);
                } 
                else
                    SendEmailWithAttachment(SenderEmail, SenderName, RecepientEmail, CC, !String.IsNullOrEmpty(Subject) ? Subject : _subject, body, attachmentPath);
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return body;

        }

        /// <summary>
        /// In test mode the caller's list is emptied by Clear, so it no longer holds the recipients
        /// after this call returns.
        /// </summary>
        public string SendNotificationEmailWithAttachment(string EmailTemplateFile, string SenderEmail, string SenderName, List<string> RecepientEmail, string CC, string Subject, string attachmentPath, params string[] Args)
        {
            string s = ReadEmailFile(EmailTemplateFile);
            string body = String.Format(s, Args);

            try
            {
                if (GlobalVars.DBConnection.ToUpper() == "TEST" || GlobalVars.DBConnection.ToUpper() == "QUALITY")
                {
                    // Each address is appended with a trailing semicolon, so Subject "Approval"
                    // with a@x and b@y gives "Approvala@x;b@y;". A null Subject becomes the joined
                    // addresses alone, so the test prefix applies whenever the list is non-empty.
                    foreach (var Email in RecepientEmail )
                    {
                        Subject = Subject + Email + ";";
                     }

                         RecepientEmail.Clear();
                    SendEmailWithAttachment(SenderEmail, SenderName, GetTestRecipientsList(), CC, !String.IsNullOrEmpty(Subject) ? " TESTING ONLY -IGNORE : " + Subject : _subject, body, attachmentPath);
                    
                }
                else
                    SendEmailWithAttachment(SenderEmail, SenderName, RecepientEmail, CC, !String.IsNullOrEmpty(Subject) ? Subject : _subject, body, attachmentPath);
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return body;

        }

        /// <summary>
        /// Single-recipient version with several attachments; the test subject is built as in the
        /// single-attachment overload.
        /// </summary>
        public string SendNotificationEmailWithAttachments(string EmailTemplateFile, string SenderEmail, string SenderName, string RecepientEmail, string CC, string Subject, List<string> attachments, params string[] Args)
        {
            string s = ReadEmailFile(EmailTemplateFile);
            string body = String.Format(s, Args);

            try
            {
                if (GlobalVars.DBConnection.ToUpper() == "TEST" || GlobalVars.DBConnection.ToUpper() == "QUALITY")
                {
                    SendEmailWithAttachments(SenderEmail, SenderName, GetTestRecipientsList(), CC, !String.IsNullOrEmpty(Subject) ? " TESTING ONLY -IGNORE : " + Subject + RecepientEmail : _subject, body, attachments);
                }
                else
                    SendEmailWithAttachments(SenderEmail, SenderName, RecepientEmail, CC, !String.IsNullOrEmpty(Subject) ? Subject : _subject, body, attachments);
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return body;
        }

        /// <summary>
        /// Works like the list overload with one attachment, including emptying the caller's list
        /// in test mode.
        /// </summary>
        public string SendNotificationEmailWithAttachments(string EmailTemplateFile, string SenderEmail, string SenderName, List<string> RecepientEmail, string CC, string Subject, List<string> attachments, params string[] Args)
        {
            string s = ReadEmailFile(EmailTemplateFile);
            string body = String.Format(s, Args);

            try
            {
                if (GlobalVars.DBConnection.ToUpper() == "TEST" || GlobalVars.DBConnection.ToUpper() == "QUALITY")
                {
                    foreach (var email in RecepientEmail)
                    {
                        Subject = Subject + email + ";";
                    }
                    RecepientEmail.Clear();
                    SendEmailWithAttachments(SenderEmail, SenderName, GetTestRecipientsList(), CC, !String.IsNullOrEmpty(Subject) ? " TESTING ONLY -IGNORE : " + Subject : _subject, body, attachments);
                }
                else
                    SendEmailWithAttachments(SenderEmail, SenderName, RecepientEmail, CC, !String.IsNullOrEmpty(Subject) ? Subject : _subject, body, attachments);
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return body;
        }

        /// <summary>
        /// List counterpart of the first SendNotificationEmail. In test mode the addresses are
        /// appended to the subject and the caller's list is cleared, but unlike the attachment
        /// overloads no test prefix is added.
        /// </summary>
        public string SendNotificationEmail(string EmailTemplateFile, string SenderEmail, string SenderName, List<string> RecepientEmail, string CC, string Subject, params string[] Args)
        {
            string s = ReadEmailFile(EmailTemplateFile);
            string body = String.Format(s, Args);

            try
            {
                if (GlobalVars.DBConnection.ToUpper() == "TEST" || GlobalVars.DBConnection.ToUpper() == "QUALITY")
                {
                    foreach (var email in RecepientEmail)
                    {
                        Subject = Subject + email + ";";
                    }

                    RecepientEmail.Clear();
                    SendEmail(SenderEmail, SenderName, GetTestRecipientsList() , CC, !String.IsNullOrEmpty(Subject) ?  Subject : _subject, body);
                }
                else
                {
                    SendEmail(SenderEmail, SenderName, RecepientEmail, CC, !String.IsNullOrEmpty(Subject) ? Subject : _subject, body);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return body;
        }

        //Function to send an email message to the administrator
        //significant for the administration in case of problem
        //or for notification about anything interesting
        public void SendNotificationEmailToAdmin(string subject, string body, MailPriority importance)
        {
            try
            {
                // Rereads appSettings from disk so that edits to the server or addresses take
                // effect without a restart.
                System.Configuration.ConfigurationManager.RefreshSection("appSettings");

                var smtp = new SmtpClient(ConfigurationManager.AppSettings["SMTP Server"]);
                var notification = new MailMessage();

                //Recepient
                string to = ConfigurationManager.AppSettings["Admin Notification Recepient"];

                //Sender
                notification.From = new MailAddress(ConfigurationManager.AppSettings["Notification Sender"]);

                //The addresses can be seperated by comma
                string[] recep = to.Split(',');
                // If the recipient setting is missing, the Split above fails on null, and a blank
                // entry such as one left by a trailing comma fails in MailAddress; these errors,
                // like every other one here, are rethrown to the caller.
                foreach (string toperson in recep)
                {
                    notification.To.Add(new MailAddress(toperson.Trim()));
                }

                //Append a datetime stamp to the body of the email
                string strBodyWithDate = DateTime.Now.ToString() + " - " + body;

                notification.Subject = subject;
                notification.Body = strBodyWithDate;
                // Priority comes from the caller, and the subject is used exactly as passed.
                notification.Priority = importance;

                smtp.Send(notification);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Splits the "Test Email Recipients" setting on semicolons and commas and drops blank
        /// entries without trimming the others, so "a@x; b@y;" yields "a@x" and " b@y". If the
        /// setting is missing, the Split on null is caught and the list holds only the fallback
        /// address below.
        /// </summary>
        public List<string> GetTestRecipientsList()
        {
            List<string> lstRecepients = new List<string>();
            try
            {
                string[] emails = System.Configuration.ConfigurationManager.AppSettings["Test Email Recipients"].Split(new char[] { ';', ',' });
                foreach (var newMail in emails)
                {
                    if (!string.IsNullOrWhiteSpace(newMail))
                    {
                        lstRecepients.Add(newMail);
                    }
                }
            }
            catch
            {
                lstRecepients.Add("testrecipient@mailer.example");
            }
            return lstRecepients;
        }
    }

}
