using System;

namespace RenreRen.CryptoAPI.CryptoOperationsRequest.Models
{
    /// <summary>
    /// Операции над файлом запроса. Флаги складываются: Sign | Compress | Encrypt.
    /// </summary>
    [Flags]
    public enum FileOperation
    {
        Sign = 1,
        Decrypt = 2,
        Compress = 4,
        Uncompress = 8,
        Encrypt = 16
    }
}
