/*
 * Builds zip archives with SharpZipLib, overwriting any file at the target path and returning a
 * FileInfo for it. A null file list falls back to an empty archive. Otherwise each existing file
 * is compressed at the highest level under a name derived from rootPath.
 */
using System.IO;
using System.Collections.Generic;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Core;

namespace Box.GlobalLibrary
{
    public class ZipUtils
    {
        public static FileInfo CreateEmptyZipFile(string path)
        {
            using (ZipOutputStream emptyZipFile = new ZipOutputStream(File.Create(path)))
            {
                emptyZipFile.Finish();
            }
            return new FileInfo(path);
        }

        public static FileInfo CreateZipFile(string path, List<string> newFiles)
        {
            return CreateZipFile(path, newFiles, null);
        }

        public static FileInfo CreateZipFile(string path, List<string> newFiles, string rootPath)
        {
            ZipEntry zipEntry;
            byte[] buffer = new byte[4096];

            if (newFiles == null)
            {
                return CreateEmptyZipFile(path);
            }

            using (ZipOutputStream zipOut = new ZipOutputStream(File.Create(path)))
            {
                zipOut.SetLevel(9);
                foreach (string newFile in newFiles)
                {
                    // Paths that do not exist are skipped without error, so the archive may hold
                    // fewer entries than the list, or none.
                    if (File.Exists(newFile))
                    {
                        if (string.IsNullOrEmpty(rootPath))
                        {
                            // Only the file name is kept, so two files with the same name in
                            // different folders produce entries with the same name.
                            zipEntry = new ZipEntry(Path.GetFileName(newFile));
                        }
                        else
                        {
                            // Every occurrence of rootPath is removed, not just a leading one:
                            // rootPath C:\data\ and file C:\data\a\b.txt give entry a\b.txt.
                            zipEntry = new ZipEntry(newFile.Replace(rootPath, ""));
                        }
                        // Entries are stamped with the time of zipping, not the source file's
                        // modification time.
                        zipEntry.DateTime = System.DateTime.Now;

                        zipOut.PutNextEntry(zipEntry);
                        using (FileStream srm = File.OpenRead(newFile))
                        {
                            StreamUtils.Copy(srm, zipOut, buffer);
                        }
                    }
                }
                zipOut.Finish();
                zipOut.Close();
            }

            return new FileInfo(path);
        }
    }
}
