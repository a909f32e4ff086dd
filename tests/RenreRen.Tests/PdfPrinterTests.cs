using System;
using System.IO;
using System.Linq;
using System.Text;
using RenreRen.Print;
using Xunit;

namespace RenreRen.Tests
{
    public class PdfPrinterTests
    {
        [Fact]
        public void Print_LeavesThePdfInTheSpool()
        {
            var spool = Path.Combine(Path.GetTempPath(), "spool-" + Guid.NewGuid().ToString("N"));
            // A fresh directory per run, so Single() below sees only the file this Print call
            // wrote.
            Environment.SetEnvironmentVariable("SPIRE_PDF_SPOOL", spool);
            var pdf = Encoding.ASCII.GetBytes("%PDF-1.4\n1 0 obj<</Type/Catalog/Pages 2 0 R>>endobj\n" +
                "2 0 obj<</Type/Pages/Kids[]/Count 0>>endobj\ntrailer<</Root 1 0 R>>\n%%EOF\n");

            new PdfPrinter().Print(Convert.ToBase64String(pdf));

            // The spooled file must equal the decoded input byte for byte; Single() also fails if
            // Print wrote no file or several.
            Assert.Equal(pdf, File.ReadAllBytes(Directory.GetFiles(spool).Single()));
        }

        [Fact]
        public void Print_RejectsEmptyAndNonBase64Input()
        {
            Assert.Throws<ArgumentException>(() => new PdfPrinter().Print(""));
            Assert.Throws<FormatException>(() => new PdfPrinter().Print("not base64!"));
        }
    }
}
