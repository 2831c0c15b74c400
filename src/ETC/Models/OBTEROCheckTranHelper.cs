using ETC.Models;
using System;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Linq;
using System.Xml.Serialization;
using Newtonsoft.Json;
using System.Linq;

namespace ETC.Models
{
    public class OBTEROCheckTranHelper
    {
        // Removes any Signature elements (ds:Signature / Signature) from xml and returns cleaned XML
        public static string RemoveSignature(string xml)
        {
            // Throws for null, empty or whitespace input. XDocument.Parse throws on malformed XML.
            if (string.IsNullOrWhiteSpace(xml)) throw new ArgumentException("xml must not be empty", nameof(xml));

            var doc = XDocument.Parse(xml);

            // Remove any element that is named Signature (namespace-agnostic)
            var sigElements = doc.Descendants().Where(e => string.Equals(e.Name.LocalName, "Signature", StringComparison.OrdinalIgnoreCase)).ToList();
            // The matches are collected with ToList first, because removing nodes while
            // Descendants is still enumerating would cut the walk short.
            foreach (var se in sigElements)
            {
                se.Remove();
            }

            return doc.ToString(SaveOptions.None);
        }
        public static string ConvertXmlToJson(string xml)
        {
            // Empty or whitespace input gives "{}", while malformed XML throws from LoadXml.
            if (string.IsNullOrWhiteSpace(xml))
                return "{}";

            var xmlDocument = new System.Xml.XmlDocument { PreserveWhitespace = false };
            xmlDocument.LoadXml(xml);

            // Convert the XML node into a JSON string  
            string jsonText = JsonConvert.SerializeXmlNode(xmlDocument, Newtonsoft.Json.Formatting.Indented, true);
            // The true argument omits the root object, so the JSON starts at the root's children.
            return jsonText;
        }
    }
}
