namespace RenreRen.Print
{
    /// <summary>
    /// DTO для передачи параметров в метод печати PDF-документов.
    /// </summary>
    public class PdfPrintParams
    {
        /// <summary>
        /// Строка, содержащая PDF-документ, закодированный в Base64.
        /// </summary>
        public string Base64Pdf { get; set; }
    }
}
