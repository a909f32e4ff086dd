using System;
using Spire.Pdf;

namespace RenreRen.Print
{
    /// <summary>
    /// Класс для печати PDF-документов на принтере по умолчанию.
    /// </summary>
    public class PdfPrinter
    {
        /// <summary>
        /// Распечатать документ на принтере по умолчанию.
        /// </summary>
        /// <param name="base64Pdf">Строка, содержащая PDF-документ, закодированный в Base64.</param>
        public void Print(string base64Pdf)
        {
            // Blank input is rejected here. Malformed Base64 throws FormatException on the next
            // line.
            if (string.IsNullOrWhiteSpace(base64Pdf))
                throw new ArgumentException("Содержимое документа не может быть пустой строкой.", nameof(base64Pdf));
            var bytes = Convert.FromBase64String(base64Pdf);
            using (var pdfDocument = new PdfDocument())
            {
                pdfDocument.LoadFromBytes(bytes);
                // Goes to the default printer. The document is disposed once Print returns.
                pdfDocument.Print();
            }
        }
    }
}
