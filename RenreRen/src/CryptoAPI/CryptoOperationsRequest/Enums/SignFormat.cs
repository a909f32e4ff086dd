namespace RenreRen.CryptoAPI.CryptoOperationsRequest.Enums
{
    /// <summary>
    /// Формат подписи; по нему выбирается стратегия обработки файла.
    /// </summary>
    public enum SignFormat
    {
        Undefined = 0,
        Cms = 1,
        XmlDSignFssElnCalculation = 2,
        XmlDSignFssRequestEln = 3,
        XmlDSignFssPovedHistoryRequest = 4,
        XmlDSignFssPoved = 5,
        XmlDSignFssSedo = 6,
        XmlDSignRpn = 7,
        XmlDSignPfr2 = 8,
        CmsRar = 9,
        CmsRarString = 10
    }

    /// <summary>
    /// Тип получателя, чьи сертификаты отдает API криптоконтроллера.
    /// </summary>
    public enum RecipientType
    {
        Unknown = 0,
        FssEln = 1,
        Rpn = 2
    }
}
