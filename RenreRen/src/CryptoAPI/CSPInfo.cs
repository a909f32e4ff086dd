namespace RenreRen.CryptoAPI
{
    /// <summary>
    /// Установленный криптопровайдер.
    /// </summary>
    public class CSPInfo
    {
        /// <summary>
        /// Тип провайдера, например 80 для CryptoPro.
        /// </summary>
        public int ProviderCode { get; set; }
        public string ProviderName { get; set; }
    }

    /// <summary>
    /// Типы криптопровайдеров, с которыми работает плагин.
    /// </summary>
    public enum CryptoProvider
    {
        VipNet = 77,
        CryptoPro = 80
    }
}
