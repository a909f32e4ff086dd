/*
 * Wraps an ELN register XML payload in a SOAP envelope for signing, unless the payload is already
 * an envelope. Generate loads the bytes and strips the XML declaration. It then builds the header
 * before the body. The header pass adds Id attributes to the elements holding each lnCode, and the
 * body embeds the document afterwards, so those Ids appear in the enveloped content. The register
 * number comes from the settings given to the constructor.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Directions.Fss.Helpers;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Directions.Fss.Interfaces;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Directions.Fss.Models;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Models;

namespace RenreRen.CryptoAPI.CryptoOperationsRequest.Directions.Fss.ElnCalculation
{
    public class FssElnCalculationSoapXmlGenerator : IFssSoapXmlGenerator
    {
        private const string ELN_NAMESPACE_V2 = "http://www.fss.ru/integration/types/eln/ins/v01";
        private const string ELN_NAMESPACE_V2_2 = "http://www.fss.ru/integration/types/eln/v01";
        /// <summary>
        /// The list order fixes the order of the security blocks for each ELN. Each lnCode yields
        /// one block for each of these three actors.
        /// </summary>
        public static IEnumerable<string> Signers { get; } = new List<string> {"insurer", "chief", "accountant"};
        private readonly FssElnRegisterInfo _elnRegisterInfo;

        public FssElnCalculationSoapXmlGenerator(FssElnRegisterInfo elnRegisterInfo)
        {
            _elnRegisterInfo = elnRegisterInfo;
        }
        public string Generate(LocalSignRequestFileVm file, byte[] payload)
        {
            var elnDocument = XmlHelper.Load(payload);
            // A payload whose root is already Envelope, in any namespace, is returned unchanged:
            // no Ids are added and no header is built.
            if (elnDocument.DocumentElement?.LocalName == "Envelope")
            {
                return elnDocument.OuterXml;
            }

            // Удаляем объявление XML. Это нужно, чтобы объявление не попало внутрь Security.
            elnDocument.RemoveDeclaration();

            // C# evaluates this concatenation left to right, so CreateHeaderPart mutates the
            // document before CreateBodyPart serializes it. If the two calls were swapped, the
            // added Id attributes would be missing from the body.
            return @"<soapenv:Envelope xmlns:soapenv=""http://schemas.xmlsoap.org/soap/envelope/""
     xmlns:ds=""http://www.w3.org/2000/09/xmldsig#""
     xmlns:wsse=""http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd""
     xmlns:wsu=""http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd"">
    <soapenv:Header>
        " + CreateHeaderPart(_elnRegisterInfo.FssRegNum, elnDocument) + @"
    </soapenv:Header>
    <soapenv:Body wsu:Id=""REGNO_" + _elnRegisterInfo.FssRegNum + @""">
        " + CreateBodyPart(_elnRegisterInfo.FssRegNum, elnDocument) + @"
    </soapenv:Body>
</soapenv:Envelope>";
        }

        protected string CreateHeaderPart(string fssRegNum, System.Xml.XmlDocument xmlDocument)
        {
            // Matches lnCode by local name, so any namespace or prefix works. With no matches, the
            // header is empty.
            var lnCodeNodes = xmlDocument.SelectNodes("//*[local-name()='lnCode']");
            var header = new StringBuilder();
            foreach (System.Xml.XmlNode lnCodeNode in lnCodeNodes)
            {
                var elnNum = lnCodeNode.InnerText;
                // The Id is added only when the parent has none in this namespace, so a payload
                // that already carries Ids keeps them. For lnCode 900, the parent gets
                // v011:Id="ELN_900".
                if (lnCodeNode.ParentNode.Attributes["Id", ELN_NAMESPACE_V2_2] == null)
                {
                    var idAttribute = xmlDocument.CreateAttribute("v011", "Id", ELN_NAMESPACE_V2_2);
                    idAttribute.InnerText = $"ELN_{elnNum}";
                    lnCodeNode.ParentNode.Attributes.Append(idAttribute);
                }

                // ReSharper disable once LoopCanBeConvertedToQuery
                foreach (string signer in Signers)
                {
                    header.Append(CreateSecurityTemplate(fssRegNum, elnNum, signer)).AppendLine();
                }
            }

            return header.ToString();
        }

        protected string CreateBodyPart(string fssRegNum, System.Xml.XmlDocument xmlDocument)
        {
            string documentContent = xmlDocument.OuterXml;

            // The document's markup goes into pXmlFile as literal XML, not escaped text. It
            // includes any Id attributes added by the header pass.
            return @"<v01:prParseReestrFileRequest xmlns:v01=""http://www.fss.ru/integration/types/eln/ins/v01"">
        <v01:request>
            <v01:regNum>" + fssRegNum + @"</v01:regNum>
            <v01:pXmlFile>" + documentContent + @"</v01:pXmlFile>
        </v01:request>
    </v01:prParseReestrFileRequest>";
        }

        protected static string CreateSecurityTemplate(string fssRegNum, string elnNum, string actor)
        {
            // Example: regNum 123, ELN 900 and actor chief give an actor URI ending in
            // chief/123/900 and the reference ELN_900, which matches the Id set in
            // CreateHeaderPart.
            return FssSoapEnvelope.SecurityTemplate("http://eln.fss.ru/actor/" + actor + "/" + fssRegNum + "/" + elnNum,
                "ELN_" + elnNum);
        }
    }
}
