/*
 * Creates and extracts zip archives with Ionic.Zip. CompressFile wraps CompressFiles for a single
 * path. Uncompress checks every entry before extracting anything, so an archive with any entry
 * that resolves outside the output directory is rejected as a whole and nothing is written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Ionic.Zip;

namespace RenreRen.Common
{
    public static class ZipUtil
    {
        public static void CompressFiles(IEnumerable<string> sourceFilePaths, string zipFilePath)
        {
            using (var zip = new ZipFile())
            {
                // Passing false and "" flattens the files: each one is stored at the archive root
                // under its file name only.
                zip.AddFiles(sourceFilePaths, false, "");
                zip.Save(zipFilePath);
            }
        }
        
        public static void CompressFile(string sourceFilePath, string zipFilePath)
        {
            CompressFiles(new[] {sourceFilePath}, zipFilePath);
        }

        public static void Uncompress(string zipFilePath, string outputDirectory)
        {
            using (ZipFile zip = ZipFile.Read(zipFilePath))
            {
                Directory.CreateDirectory(outputDirectory);

                // Trailing separators are trimmed so that basePath and each target are compared in
                // one form.
                string basePath = Path.GetFullPath(outputDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                // The added separator stops a sibling such as C:\out2 from passing as inside
                // C:\out.
                string basePrefix = basePath + Path.DirectorySeparatorChar;

                foreach (ZipEntry entry in zip)
                {
                    string targetPath = Path.GetFullPath(Path.Combine(basePath, entry.FileName))
                        .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

                    // For example, an entry named "..\x.txt" resolves above basePath, fails both
                    // tests, and throws IOException.
                    if (!string.Equals(targetPath, basePath, StringComparison.OrdinalIgnoreCase) &&
                        !targetPath.StartsWith(basePrefix, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new IOException($"Недопустимый путь элемента архива: {entry.FileName}");
                    }
                }

                // Existing files in the output directory are overwritten without notice.
                zip.ExtractAll(outputDirectory, ExtractExistingFileAction.OverwriteSilently);
            }
        }
    }
}
