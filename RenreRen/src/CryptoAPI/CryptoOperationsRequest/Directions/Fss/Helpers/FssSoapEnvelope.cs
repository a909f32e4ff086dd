using System.Security;

namespace RenreRen.CryptoAPI.CryptoOperationsRequest.Directions.Fss.Helpers
{
    /// <summary>
    /// SOAP envelopes and wsse:Security templates shared by the FSS generators. The signature
    /// fields of a template stay empty until FssSoapXmlSigner fills them.
    /// </summary>
    internal static class FssSoapEnvelope
    {
        /// <summary>
        /// A message whose Body the insurer signs: one template for the actor
        /// http://eln.fss.ru/actor/insurer/{regNum}, referencing the Body by its wsu:Id
        /// "REGNO_{regNum}".
        /// </summary>
        public static string Create(string fssRegNum, string body)
        {
            var regNum = SecurityElement.Escape(fssRegNum);

            return @"<soapenv:Envelope xmlns:soapenv=""http://schemas.xmlsoap.org/soap/envelope/""
     xmlns:ds=""http://www.w3.org/2000/09/xmldsig#""
     xmlns:wsse=""http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd""
     xmlns:wsu=""http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd"">
    <soapenv:Header>
        " + SecurityTemplate("http://eln.fss.ru/actor/insurer/" + regNum, "REGNO_" + regNum) + @"
    </soapenv:Header>
    <soapenv:Body wsu:Id=""REGNO_" + regNum + @""">
        " + body + @"
    </soapenv:Body>
</soapenv:Envelope>";
        }

        /// <summary>
        /// The actor names both the block and its BinarySecurityToken; the Reference points at the
        /// element whose Id is referenceId.
        /// </summary>
        public static string SecurityTemplate(string actor, string referenceId)
        {
            return @"<wsse:Security soapenv:actor=""" + actor + @""">
        <wsse:BinarySecurityToken
            EncodingType=""http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-soap-message-security-1.0#Base64Binary""
            ValueType=""http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-x509-token-profile-1.0#X509v3""
            wsu:Id=""" + actor + @""" />
        <ds:Signature>
            <ds:SignedInfo>
                <ds:CanonicalizationMethod Algorithm=""http://www.w3.org/2001/10/xml-exc-c14n#"" />
                <ds:SignatureMethod Algorithm=""urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr34102012-gostr34112012-256"" />
                <ds:Reference URI=""#" + referenceId + @""">
                    <ds:Transforms>
                        <ds:Transform Algorithm=""http://www.w3.org/2000/09/xmldsig#enveloped-signature"" />
                        <ds:Transform Algorithm=""http://www.w3.org/2001/10/xml-exc-c14n#"" />
                    </ds:Transforms>
                    <ds:DigestMethod Algorithm=""urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr34112012-256"" />
                    <ds:DigestValue />
                </ds:Reference>
            </ds:SignedInfo>
            <ds:SignatureValue />
            <ds:KeyInfo />
        </ds:Signature>
    </wsse:Security>";
        }

        /// <summary>
        /// An element with escaped text, for example &lt;v01:regNum&gt;123&lt;/v01:regNum&gt;.
        /// </summary>
        public static string Element(string prefix, string name, object value)
        {
            return $"<{prefix}:{name}>{SecurityElement.Escape(value?.ToString())}</{prefix}:{name}>";
        }
    }
}
