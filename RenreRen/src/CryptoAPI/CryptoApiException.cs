/*
 * Exception that carries a numeric Code next to its message; Code is -1 when the caller gives
 * none.
 */
using System;
using System.Security.Cryptography;
using System.CodeDom.Compiler;

namespace RenreRen.CryptoAPI
{
    public class CryptoApiException : Exception
    {
        public CryptoApiException(string message, int code = -1) : base(message) {
            Code = code;
        }
        public int Code { get; set; }
    }
}
