/*
 * Uploads one local file to an FTP server whose address, user and password are read from
 * configuration, and records each outcome in the event log. The constructor only stores the local
 * path and the remote name, and FTPToSPN does the work: it connects, opens the upload, then calls
 * DoUpload again and again. A failed connection is logged but not rethrown, so the upload step
 * still runs. A failed upload is logged and then rethrown as a plain Exception that carries only
 * the source and the message.
 */
using System;
using System.Web;
using System.Diagnostics;

namespace Fab2ApprovalSystem.Misc
{
    class FTPWrapper
    {
        private string m_OutputFile;
        private string m_DestinationFileName;

        public FTPWrapper(string outputFile, string destinationFileName)
        {
            m_OutputFile = outputFile;
            m_DestinationFileName = destinationFileName;
        }

        public void FTPToSPN()
        {
            FTP myFTP = new FTP();

            //Do the connection
            try
            {
                myFTP.Connect(Functions.FTPServer(), Functions.FTPUser(), Functions.FTPPassword());
            }
            catch (Exception ex)
            {
                Functions.WriteEvent("Listener - ProcessFile(): FTP Connection Error " + m_OutputFile + " - " + ex.Source + ": " + ex.Message, EventLogEntryType.Error);
            }

            //Do the upload
            try
            {
                myFTP.OpenUpload(m_OutputFile, m_DestinationFileName);

                // The empty body is intended: each DoUpload call moves part of the file, and the
                // loop stops once it returns zero or less.
                while (myFTP.DoUpload() > 0)
                {
                }
                Functions.WriteEvent(m_OutputFile + " was sucessfully FTPed to SPN.", EventLogEntryType.Information);
            }
            catch (Exception ex)
            {
                Functions.WriteEvent("MRB - FTPToSPN(): FTP Upload Error " + m_OutputFile + " - " + ex.Source + ": " + ex.Message, EventLogEntryType.Error);
                throw new Exception(ex.Source + ": " + ex.Message);
            }
        }
    }
}
