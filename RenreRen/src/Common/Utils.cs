/*
 * Provides helpers for temporary files and folders, base64 and PEM decoding, and best-effort
 * deletion. Temporary names come from a new Guid, so separate calls never reuse a name.
 * CreateFileFromBase64 builds on GetNewTempFilePath. ReadBinaryDataFromPemFile relies on
 * IsBase64Encoded to choose between decoded PEM text and the raw file bytes.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace RenreRen.Common
{
    public static class Utils
    {
        /// <summary>
        /// Only builds a path such as &lt;folder&gt;\&lt;guid&gt;.bin and creates no file. A null
        /// or empty folder falls back to the system temp path.
        /// </summary>
        public static string GetNewTempFilePath(String folder = null)
        {
            return Path.Combine(String.IsNullOrEmpty(folder) ? Path.GetTempPath() : folder,
                string.Format("{0}.bin", Guid.NewGuid()));
        }

        public static string CreateTempFolder()
        {
            string folderPath =
                Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

            Directory.CreateDirectory(folderPath);

            return folderPath;
        }

        /// <summary>
        /// Writes the decoded bytes to a new temporary .bin file and returns its path. Nothing in
        /// this class deletes that file later.
        /// </summary>
        public static string CreateFileFromBase64(string base64Data)
        {
            string tempFilePath = GetNewTempFilePath();

            byte[] byteData;

            try
            {
                byteData = Convert.FromBase64String(base64Data);
            }
            catch (Exception ex)
            {
                // The decode error is rethrown as a plain Exception that carries the original
                // messages. No file is written, because writing happens only after decoding
                // succeeds.
                throw new Exception($"Не удалось конвертировать данные из base64.{ex.Message}{(ex.InnerException != null ? ex.InnerException.Message : string.Empty)}");
            }

            File.WriteAllBytes(tempFilePath, byteData);

            return tempFilePath;
        }

        /// <summary>
        /// Returns the decoded body of a PEM file, or the file's raw bytes when the text is not
        /// base64.
        /// </summary>
        public static byte[] ReadBinaryDataFromPemFile(string pemFilePath)
        {
            var content = File.ReadAllText(pemFilePath);

            // [^-]+ matches any label, such as "-----BEGIN CERTIFICATE-----" or "-----BEGIN PKCS7-----".
            var beginEndRegex = new Regex("-+(BEGIN|END) [^-]+-+");

            if (beginEndRegex.IsMatch(content))
            {
                // All BEGIN/END armor lines are removed, including several pairs in one file.
                content = beginEndRegex.Replace(content, "");
            }

            // Line breaks are stripped so the base64 body becomes a single string.
            content = content.Replace("\r", "").Replace("\n", "");

            if (IsBase64Encoded(content))
            {
                return Convert.FromBase64String(content);
            }

            // This fallback covers binary content such as a DER file, which fails the base64 test
            // above.
            return File.ReadAllBytes(pemFilePath);
        }

        public static bool IsBase64Encoded(String str)
        {
            try
            {
                str = str.Replace("\r", "").Replace("\n", "");
                Convert.FromBase64String(str);
                // FromBase64String ignores whitespace, so the length check is done after removing
                // spaces. For example, "QUJD" has length 4 and passes. Null input throws inside
                // the try and yields false.
                return (str.Replace(" ", "").Length % 4 == 0);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Deletion is best effort: errors such as a locked file are swallowed, and the caller is
        /// not told whether the file was removed.
        /// </summary>
        public static void TryDeleteFile(string filePath)
        {
            if (!File.Exists(filePath))
            {
                return;
            }
            
            try
            {
                File.Delete(filePath);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Deletes the folder recursively with the same best-effort handling: any failure is
        /// silently ignored.
        /// </summary>
        public static void TryDeleteFolder(string path)
        {
            if (!Directory.Exists(path))
            {
                return;
            }

            try
            {
                Directory.Delete(path, true);
            }
            catch (Exception)
            {
            }
        }
    }
}
