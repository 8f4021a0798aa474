using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Fab2ApprovalSystem.Tests
{
    /// <summary>
    /// The mails the SMTP sink kept, one file each.
    /// </summary>
    public class Mail
    {
        private static readonly string Folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", ".run", "mail", "new");
        private readonly string[] before = Directory.GetFiles(Folder);

        /// <summary>
        /// The mails sent since this object was made.
        /// </summary>
        public List<string> Sent()
        {
            return Directory.GetFiles(Folder).Except(before).Select(File.ReadAllText).ToList();
        }

        public bool SentTo(string address, string text)
        {
            return Sent().Any(m => m.Contains("To: " + address) && m.Contains(text));
        }
    }
}
