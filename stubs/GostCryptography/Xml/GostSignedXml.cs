// Stand-in for GostCryptography's GOST XML-DSig (the package is not served here): SignedXml with
// the GOST R 34.10-2012 / 34.11-2012 (256) URIs registered with CryptoConfig, signing with the key
// of the container that the certificate is installed in.
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using GostCryptography.Base;

namespace GostCryptography.Xml
{
    public class GostSignedXml : SignedXml
    {
        static GostSignedXml()
        {
            CryptoConfig.AddAlgorithm(typeof(GostHashAlgorithm), GostHashAlgorithm.DigestUri);
            CryptoConfig.AddAlgorithm(typeof(GostSignatureDescription), GostAsymmetricAlgorithm.SignatureUri);
        }

        public GostSignedXml(XmlDocument document) : base(document)
        {
        }

        /// <summary>
        /// Finds the element a Reference URI "#id" points at (given the id without '#'); when
        /// null, SignedXml's own lookup by Id attributes is used.
        /// </summary>
        public Func<XmlDocument, string, XmlElement> GetIdElementHandler { get; set; }

        /// <summary>
        /// Signs with the private key of the certificate's container.
        /// </summary>
        public void SetSigningCertificate(X509Certificate2 certificate)
        {
            SigningKey = certificate.GetPrivateKeyAlgorithm();
        }

        public override XmlElement GetIdElement(XmlDocument document, string idValue)
        {
            return GetIdElementHandler != null ? GetIdElementHandler(document, idValue) : base.GetIdElement(document, idValue);
        }

        /// <summary>
        /// What SignedXml needs for the GOST signature URI: the hash, and a formatter and
        /// deformatter over <see cref="GostAsymmetricAlgorithm"/>.
        /// </summary>
        public sealed class GostSignatureDescription : SignatureDescription
        {
            public GostSignatureDescription()
            {
                KeyAlgorithm = typeof(GostAsymmetricAlgorithm).AssemblyQualifiedName;
                DigestAlgorithm = typeof(GostHashAlgorithm).AssemblyQualifiedName;
            }

            public override HashAlgorithm CreateDigest()
            {
                return new GostHashAlgorithm();
            }

            public override AsymmetricSignatureFormatter CreateFormatter(AsymmetricAlgorithm key)
            {
                return new Formatter { Key = (GostAsymmetricAlgorithm)key };
            }

            public override AsymmetricSignatureDeformatter CreateDeformatter(AsymmetricAlgorithm key)
            {
                return new Deformatter { Key = (GostAsymmetricAlgorithm)key };
            }

            private sealed class Formatter : AsymmetricSignatureFormatter
            {
                public GostAsymmetricAlgorithm Key;

                public override void SetKey(AsymmetricAlgorithm key) => Key = (GostAsymmetricAlgorithm)key;

                public override void SetHashAlgorithm(string strName)
                {
                }

                public override byte[] CreateSignature(byte[] rgbHash) => Key.CreateSignature(rgbHash);
            }

            private sealed class Deformatter : AsymmetricSignatureDeformatter
            {
                public GostAsymmetricAlgorithm Key;

                public override void SetKey(AsymmetricAlgorithm key) => Key = (GostAsymmetricAlgorithm)key;

                public override void SetHashAlgorithm(string strName)
                {
                }

                public override bool VerifySignature(byte[] rgbHash, byte[] rgbSignature) => Key.VerifySignature(rgbHash, rgbSignature);
            }
        }
    }
}
