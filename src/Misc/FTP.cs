using System;
using System.IO;
using System.Net;

namespace Fab2ApprovalSystem.Misc
{
    /// <summary>
    /// Uploads one file to an FTP server a block at a time: Connect, OpenUpload, then DoUpload
    /// until it returns 0.
    /// </summary>
    public class FTP
    {
        private string server;
        private NetworkCredential credentials;
        private Stream source;
        private Stream target;
        private FtpWebRequest request;

        public void Connect(string server, string user, string password)
        {
            this.server = server;
            credentials = new NetworkCredential(user, password);
        }

        public void OpenUpload(string localFile, string remoteFile)
        {
            request = (FtpWebRequest)WebRequest.Create("ftp://" + server + "/" + remoteFile);
            request.Method = WebRequestMethods.Ftp.UploadFile;
            request.Credentials = credentials;
            source = File.OpenRead(localFile);
            target = request.GetRequestStream();
        }

        /// <summary>
        /// Sends the next block and returns its size; 0 once the whole file is sent and the server
        /// has taken it.
        /// </summary>
        public long DoUpload()
        {
            byte[] buffer = new byte[8192];
            int read = source.Read(buffer, 0, buffer.Length);
            if (read > 0)
            {
                target.Write(buffer, 0, read);
                return read;
            }
            source.Close();
            target.Close();
            request.GetResponse().Close();
            return 0;
        }
    }
}
