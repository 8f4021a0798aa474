/*
 * Packs a folder and all its subfolders into one zip file at compression level 3. CreateZip opens
 * the output and works out how much of each path to drop; CompressFolder then adds one folder's
 * files, copying each in 4 KB chunks, and recurses into subfolders with the same stream and
 * offset. Folders without files add no entries.
 */
using System;
using System.Web;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Core;

namespace Fab2ApprovalSystem.Misc
{
    public class Zipper
    {
        public void CreateZip(string outPathname, string folderName)
        {
            ZipOutputStream zipStream = new ZipOutputStream(File.Create(outPathname));
            zipStream.SetLevel(3);

            // The offset drops the root and its separator, e.g. root "C:\data" (7 chars) gives 8,
            // so "C:\data\sub\a.txt" becomes "sub\a.txt" before CleanName.
            int folderOffset = folderName.Length + (folderName.EndsWith("\\") ? 0 : 1);


            try
            {
                CompressFolder(folderName, zipStream, folderOffset);
            }
            finally
            {
                // Owning the stream makes Close also close the file opened by File.Create.
                zipStream.IsStreamOwner = true;
                zipStream.Close();
            }
        }

        private void CompressFolder(string path
            , ZipOutputStream zipStream
            , int folderOffset)
        {
            string[] files = Directory.GetFiles(path);

            foreach (string filename in files)
            {
                FileInfo fi = new FileInfo(filename);

                ZipEntry entry = new ZipEntry(ZipEntry.CleanName(filename.Substring(folderOffset)));
                entry.DateTime = fi.LastWriteTime;
                entry.Size = fi.Length;

                zipStream.PutNextEntry(entry);

                byte[] buffer = new byte[4096];
                using (FileStream streamReader = File.OpenRead(filename))
                {
                    StreamUtils.Copy(streamReader, zipStream, buffer);
                }

                zipStream.CloseEntry();
            }

            string[] folders = Directory.GetDirectories(path);
            foreach (string folder in folders)
            {
                CompressFolder(folder, zipStream, folderOffset);
            }
        }
    }
}
