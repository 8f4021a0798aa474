/*
 * Static helpers shared across the application. They write to the event log and email admins on
 * errors, and read configuration values fresh from appSettings on each call. They also copy ECN
 * attachment folders, check users against Active Directory in two domain setups, and turn enums
 * and document numbers into strings. GetAttachmentFolder chooses its setting from
 * GlobalVars.DBConnection, and CopyAttachments builds both of its paths from that folder. The FTP
 * getters supply the server, user and password that FTPWrapper uses to connect.
 */
using System;
using System.IO;
using System.Configuration;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Diagnostics;
using System.DirectoryServices.AccountManagement;

namespace Fab2ApprovalSystem.Misc
{
    public static class Functions
    {
        /// <summary>
        /// Writes the text to the Application log under the fixed source name. Error entries are
        /// also emailed to the admins at high priority, except when the text contains
        /// "SendEmailNotification()". Any exception from the log write or the email is swallowed,
        /// and the EventLog is disposed in every case.
        /// </summary>
        public static void WriteEvent(string logtext, EventLogEntryType eventType)
        {
            EmailNotification objNot = new EmailNotification();
            EventLog moLog = new EventLog("Application");

            moLog.Source = "Fab Approval System";
            try
            {
                moLog.WriteEntry(logtext, eventType);

                // Send an email notification
                if ((!logtext.Contains("SendEmailNotification()")) && (eventType == EventLogEntryType.Error))
                {
                    objNot.SendNotificationEmailToAdmin(moLog.Source + " - Error Notification", logtext, System.Net.Mail.MailPriority.High);
                }
            }
            catch
            {
                return;
            }
            finally
            {
                moLog.Dispose();
            }
        }

        public static string FTPServer()
        {
            // RefreshSection makes the next read go back to the config file, so a changed setting
            // takes effect without a restart. The other getters below repeat this for the same
            // reason.
            ConfigurationManager.RefreshSection("appSettings");
            return ConfigurationManager.AppSettings["FTP Server"];
        }

        public static string FTPUser()
        {
            ConfigurationManager.RefreshSection("appSettings");
            return ConfigurationManager.AppSettings["FTP User"];
        }

        public static string FTPPassword()
        {
            ConfigurationManager.RefreshSection("appSettings");
            return ConfigurationManager.AppSettings["FTP Password"];
        }

        public static string GetAttachmentFolder()
        {
            ConfigurationManager.RefreshSection("appSettings");
            // The comparison ignores case through ToUpper. "test", "TEST" and "Quality" all select
            // AttachmentFolderTest, and any other value selects AttachmentFolder. Because
            // GlobalVars.DBConnection starts as "TEST", the test folder is used until that field
            // is changed.
            if ( (GlobalVars.DBConnection.ToUpper() == "TEST") || (GlobalVars.DBConnection.ToUpper() == "QUALITY") )
                return ConfigurationManager.AppSettings["AttachmentFolderTest"];
            else
                return ConfigurationManager.AppSettings["AttachmentFolder"];
        }

        /// <summary>
        /// Copies the attachments of one ECN into the folder of another. For example, old 1234 and
        /// new 1250 copy the files in &lt;folder&gt;ECN\1234 into &lt;folder&gt;ECN\1250. Files
        /// whose names contain "ECNApprovalLog_1234" or "ECNForm_1234" are skipped. The configured
        /// folder must end with a backslash, because "ECN\" is appended to it directly.
        /// </summary>
        public static void CopyAttachments(int oldECNNumber, int newECNNumber)
        {
            DirectoryInfo destinationDir;
            DirectoryInfo sourceDir;
            string sourcePath = Functions.GetAttachmentFolder() + "ECN\\" + oldECNNumber.ToString();
            string destinationPath = Functions.GetAttachmentFolder() + "ECN\\" + newECNNumber.ToString();

            destinationDir = new DirectoryInfo(destinationPath);

            // Only the destination is created if it is missing. If the source folder does not
            // exist, GetFiles throws. CopyTo does not overwrite, so a file that is already in the
            // destination makes it throw.
            if (!destinationDir.Exists)
                destinationDir.Create();

            sourceDir = new DirectoryInfo(sourcePath);

            //Copy all files
            foreach (FileInfo file in sourceDir.GetFiles())
            {
                if ((!file.Name.Contains("ECNApprovalLog_" + oldECNNumber.ToString())) && (!file.Name.Contains("ECNForm_" + oldECNNumber.ToString())))
                    file.CopyTo(Path.Combine(destinationPath, file.Name));
            }
        }

        /// <summary>
        /// Returns true only when the provider named "ADMembershipProvider" finds a user with this
        /// ID. Passing false as the second argument means the lookup does not mark the user as
        /// online.
        /// </summary>
        public static bool CheckITARAccess(string userID)
        {
            System.Web.Security.MembershipUser user;

            user = System.Web.Security.Membership.Providers["ADMembershipProvider"].GetUser(userID, false);

            if (user == null)
                return false;
            else
                return true;
        }

        /// <summary>
        /// Binds to the NA domain and container with the caller's own ID and password and looks up
        /// that user. It then checks whether the user belongs to the group named by ECADGroup in
        /// ECDomain. An unknown user returns false. This method has no try/catch, so binding or
        /// lookup failures reach the caller, whereas NA_ADAuthenticate turns them into false.
        /// </summary>
        public static bool NA_HasITARAccess(string userID, string pwd)
        {
            string EC_Domain, EC_ADGroup, NA_Container, NA_Domain;

            EC_Domain = System.Configuration.ConfigurationManager.AppSettings["ECDomain"];
            EC_ADGroup = System.Configuration.ConfigurationManager.AppSettings["ECADGroup"];
            NA_Container = System.Configuration.ConfigurationManager.AppSettings["NAContainer"];
            NA_Domain = System.Configuration.ConfigurationManager.AppSettings["NADomain"];

            using (var ecContext = new PrincipalContext(ContextType.Domain, EC_Domain))
            using (var userContext = new PrincipalContext(ContextType.Domain, NA_Domain, NA_Container, ContextOptions.Negotiate, userID, pwd))
            using (GroupPrincipal ecPrincipalGroup = GroupPrincipal.FindByIdentity(ecContext, EC_ADGroup))
            using (UserPrincipal userPrincipal = UserPrincipal.FindByIdentity(userContext, userID))
            {
                if (userPrincipal == null)
                    return false;
                else 
                    return userPrincipal.IsMemberOf(ecPrincipalGroup);
            }
        }

        /// <summary>
        /// Same check as NA_HasITARAccess, with the user looked up in the BRIRARA domain and
        /// container.
        /// </summary>
        public static bool BRIRARA_HasITARAccess(string userID, string pwd)
        {
            string EC_Domain, EC_ADGroup, BRIRARA_Container, BRIRARA_Domain;

            EC_Domain = System.Configuration.ConfigurationManager.AppSettings["ECDomain"];
            EC_ADGroup = System.Configuration.ConfigurationManager.AppSettings["ECADGroup"];
            BRIRARA_Container = System.Configuration.ConfigurationManager.AppSettings["BRIRARAContainer"];
            BRIRARA_Domain = System.Configuration.ConfigurationManager.AppSettings["BRIRARADomain"];

            // As in NA_HasITARAccess, exceptions from binding or searching are not caught here.
            using (var ecContext = new PrincipalContext(ContextType.Domain, EC_Domain))
            using (var userContext = new PrincipalContext(ContextType.Domain, BRIRARA_Domain, BRIRARA_Container, ContextOptions.Negotiate, userID, pwd))
            using (GroupPrincipal ecPrincipalGroup = GroupPrincipal.FindByIdentity(ecContext, EC_ADGroup))
            using (UserPrincipal userPrincipal = UserPrincipal.FindByIdentity(userContext, userID))
            {
                if (userPrincipal == null)
                    return false;
                else 
                    return userPrincipal.IsMemberOf(ecPrincipalGroup);
            }
        }

        /// <summary>
        /// Works as a password check. It binds with the supplied credentials and looks the user up
        /// by their own ID. The result is true only if that lookup finds them, and any exception
        /// while binding or searching gives false.
        /// </summary>
        public static bool NA_ADAuthenticate(string userID, string pwd)
        {
            string NA_Container, NA_Domain;

            NA_Container = System.Configuration.ConfigurationManager.AppSettings["NAContainer"];
            NA_Domain = System.Configuration.ConfigurationManager.AppSettings["NADomain"];

            try
            {
                using (var userContext = new PrincipalContext(ContextType.Domain, NA_Domain, NA_Container, ContextOptions.Negotiate, userID, pwd))
                using (UserPrincipal userPrincipal = UserPrincipal.FindByIdentity(userContext, userID))
                {
                    if (userPrincipal == null)
                        return false;
                    else
                        return true;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Same as NA_ADAuthenticate, against the BRIRARA domain and container settings.
        /// </summary>
        public static bool BRIRARA_ADAuthenticate(string userID, string pwd)
        {
            string BRIRARA_Container, BRIRARA_Domain;

            BRIRARA_Container = System.Configuration.ConfigurationManager.AppSettings["BRIRARAContainer"];
            BRIRARA_Domain = System.Configuration.ConfigurationManager.AppSettings["BRIRARADomain"];

            try
            {
                using (var userContext = new PrincipalContext(ContextType.Domain, BRIRARA_Domain, BRIRARA_Container, ContextOptions.Negotiate, userID, pwd))
                using (UserPrincipal userPrincipal = UserPrincipal.FindByIdentity(userContext, userID))
                {
                    if (userPrincipal == null)
                        return false;
                    else
                        return true;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the configured batch file name. FTPSPNBatch_Test below reads a separate key so
        /// that test runs can use a different name.
        /// </summary>
        public static string FTPSPNBatch()
        {
            ConfigurationManager.RefreshSection("appSettings");
            return ConfigurationManager.AppSettings["FTPSPNBatchFileName"];
        }

        public static string FTPSPNBatch_Test()
        {
            ConfigurationManager.RefreshSection("appSettings");
            return ConfigurationManager.AppSettings["FTPSPNBatchFileName_Test"];
        }

        /// <summary>
        /// For every defined CASection the result equals the member name, for example CASection.CF
        /// gives "CF". A value outside the enum, such as (CASection)20, gives "".
        /// </summary>
        public static string CASectionMapper(GlobalVars.CASection casection)
        {
            switch (casection)
            {
                case GlobalVars.CASection.D1:
                    return "D1";
                case GlobalVars.CASection.D2:
                    return "D2";
                case GlobalVars.CASection.D3:
                    return "D3";
                case GlobalVars.CASection.D4:
                    return "D4";
                case GlobalVars.CASection.D5:
                    return "D5";
                case GlobalVars.CASection.D6:
                    return "D6";
                case GlobalVars.CASection.D7:
                    return "D7";
                case GlobalVars.CASection.D8:
                    return "D8";
                case GlobalVars.CASection.CF:
                    return "CF";
                default:
                    return "";
            }
        }

        /// <summary>
        /// LotTraveler and PartsRequest have no case here, so they map to "", as do undefined
        /// values.
        /// </summary>
        public static string DocumentTypeMapper(GlobalVars.DocumentType docType)
        {
            switch (docType)
            {
                case GlobalVars.DocumentType.Audit:
                    return "Audit";
                case GlobalVars.DocumentType.ChangeControl:
                    return "ChangeControl";
                case GlobalVars.DocumentType.CorrectiveAction:
                    return "CorrectiveAction";
                case GlobalVars.DocumentType.ECN:
                    return "ECN";
                case GlobalVars.DocumentType.EECN:
                    return "EECN";
                case GlobalVars.DocumentType.LotDisposition:
                    return "LotDisposition";
                case GlobalVars.DocumentType.MRB:
                    return "MRB";
                case GlobalVars.DocumentType.TECNCancelledExpired:
                    return "TECNCancelledExpired";
                default:
                    return "";
            }
        }

        public static string ReturnCANoStringFormat(int caNo)
        {
            // Zero means no number and gives "".
            if (caNo == 0)
                return "";

            // Pads to at least five digits but never truncates: 42 gives "C00042" and 123456 gives
            // "C123456".
            return "C" + caNo.ToString().PadLeft(5, '0');
        }

        public static string ReturnAuditNoStringFormat(int auditNo)
        {
            if (auditNo == 0)
                return "";

            // Same padding rule as ReturnCANoStringFormat: 7 gives "A00007".
            return "A" + auditNo.ToString().PadLeft(5, '0');
        }

        public static string ReturnPartsRequestNoStringFormat(int PRNumber)
        {
            if (PRNumber == 0)
                return "";

            // The "000000" format pads to six digits: 42 gives "PR000042", and longer numbers are
            // kept whole.
            return String.Format("PR{0:000000}", PRNumber);
        }

    }
}
