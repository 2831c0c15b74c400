/*
 * Two static helpers for XML text. One removes every element whose local name is Signature, in any
 * namespace and any letter case, and returns the rest of the document re-serialized. The other
 * turns an XML string into indented JSON. They share no state and can be called in any order.
 */
using System.Text.Json.Serialization;

namespace ValleBex.Mode
{
    using System;
    using System.Linq;
    using System.Xml.Linq;

    /// <summary>
    /// Utility to remove Signature element from an XML string.
    /// </summary>
    public class AirtelNew
    {
        public static string RemoveSignature(string xml)
        {
            // Blank or whitespace-only input is rejected with ArgumentException, whereas
            // ConvertXmlToJson answers the same input with an empty JSON object.
            if (string.IsNullOrWhiteSpace(xml))
                throw new ArgumentException("xml must not be empty", nameof(xml));

            // parse
            var doc = XDocument.Parse(xml);

            // find any Signature elements anywhere in the document (namespace-agnostic)
            var sigs = doc.Descendants()
                          .Where(e => string.Equals(e.Name.LocalName, "Signature", StringComparison.OrdinalIgnoreCase))
                          .ToList();

            // The matches were copied into a list first, because removing nodes while Descendants
            // is still being enumerated would disturb that enumeration.
            foreach (var s in sigs)
            {
                // remove from its parent
                s.Remove();
            }

            // return cleaned XML (no added whitespace)
            return doc.ToString(SaveOptions.None);
        }

        public static string ConvertXmlToJson(string xml)
        {
            if (string.IsNullOrWhiteSpace(xml))
                return "{}";

            // Load XML document
            var doc = new System.Xml.XmlDocument
            {
                PreserveWhitespace = false // keeps cleaner formatting
            };
            // Malformed XML throws XmlException here, and nothing in this method catches it.
            doc.LoadXml(xml);

            // Convert using Newtonsoft.Json
            var json = Newtonsoft.Json.JsonConvert.SerializeXmlNode(doc, Newtonsoft.Json.Formatting.Indented, true);
            // The true argument omits the root element, so <a><b>1</b></a> comes back as an object
            // holding only b, not nested under a.
            return json;
        }
        
    }









}
