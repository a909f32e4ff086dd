using System;
using System.IO;
using System.Xml;

namespace RenreRen.CryptoAPI.CryptoOperationsRequest.Directions.Fss.Helpers
{
    /// <summary>
    /// XML helpers shared by the SOAP generators.
    /// </summary>
    internal static class XmlHelper
    {
        /// <summary>
        /// Возвращает содержимое XML документа за исключением объявления.
        /// </summary>
        /// <param name="sourceDocument">XML документ.</param>
        /// <returns>Содержимое документа без объявления.</returns>
        public static string GetContent(XmlDocument sourceDocument)
        {
            // The root element, so comments or processing instructions before it are left out.
            if (sourceDocument.DocumentElement is XmlNode xmlNode)
            {
                return xmlNode.OuterXml;
            }
            throw new Exception("Содержимое документа отсутствует.");
        }

        internal static XmlDocument Load(byte[] xmlDocumentBytes)
        {
            using (MemoryStream memoryStream = new MemoryStream(xmlDocumentBytes))
            {
                // Whitespace is preserved so the signed bytes match the source. A null resolver
                // stops external entities and DTDs from being fetched.
                XmlDocument generatedDocument = new XmlDocument {PreserveWhitespace = true, XmlResolver = null};
                generatedDocument.Load(memoryStream);
                return generatedDocument;
            }
        }

        internal static XmlDocument RemoveDeclaration(this XmlDocument xmlDocument)
        {
            // Throws on a document with no children. Only a leading declaration is removed.
            if (xmlDocument.FirstChild.NodeType == XmlNodeType.XmlDeclaration)
            {
                xmlDocument.RemoveChild(xmlDocument.FirstChild);
            }

            return xmlDocument;
        }
    }
}
