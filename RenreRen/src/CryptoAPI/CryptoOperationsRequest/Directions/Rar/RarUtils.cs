using System.Text;

namespace RenreRen.CryptoAPI.CryptoOperationsRequest.Directions.Rar
{
    /// <summary>
    /// PEM armour for the Rar direction: the base64 text in 64-character lines between BEGIN and
    /// END lines whose label tells a signed from an encrypted message.
    /// </summary>
    public static class RarUtils
    {
        public static string WrapPkcs7Signed(string base64)
        {
            return Wrap("PKCS7 SIGNED", base64);
        }

        public static string WrapPkcs7Encrypted(string base64)
        {
            return Wrap("PKCS7 ENCRYPTED", base64);
        }

        private static string Wrap(string label, string base64)
        {
            var pem = new StringBuilder().Append("-----BEGIN ").Append(label).Append("-----\r\n");
            for (var i = 0; i < base64.Length; i += 64)
            {
                pem.Append(base64, i, System.Math.Min(64, base64.Length - i)).Append("\r\n");
            }
            return pem.Append("-----END ").Append(label).Append("-----\r\n").ToString();
        }
    }
}
