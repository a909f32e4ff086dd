// Stand-in for Spire.Pdf's PdfDocument, which is not served here. The printer is a device, so
// Print hands the loaded PDF to a spool folder instead: SPIRE_PDF_SPOOL names it, by default
// "pdf-spool" in the temp folder. Only the members that the program calls are here.
using System;
using System.IO;
using System.Text;

namespace Spire.Pdf
{
    public class PdfDocument : IDisposable
    {
        private byte[] _content;

        public void LoadFromBytes(byte[] bytes)
        {
            if (bytes == null || bytes.Length < 5 || Encoding.ASCII.GetString(bytes, 0, 5) != "%PDF-")
                throw new InvalidDataException("The data is not a PDF document.");
            _content = bytes;
        }

        /// <summary>
        /// Sends the document to the default printer: a new file in the spool folder.
        /// </summary>
        public void Print()
        {
            if (_content == null)
                throw new InvalidOperationException("No document is loaded.");
            var spool = Environment.GetEnvironmentVariable("SPIRE_PDF_SPOOL");
            if (string.IsNullOrEmpty(spool))
                spool = Path.Combine(Path.GetTempPath(), "pdf-spool");
            Directory.CreateDirectory(spool);
            File.WriteAllBytes(Path.Combine(spool, $"{DateTime.Now:yyyyMMddHHmmssfff}-{Guid.NewGuid():N}.pdf"), _content);
        }

        public void Dispose()
        {
            _content = null;
        }
    }
}
