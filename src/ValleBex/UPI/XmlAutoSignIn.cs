/*
 * Turns a ReqUPIChkTxn into an enveloped XML-DSig document. The model is serialized without a
 * declaration or xsi/xsd namespaces, and its root is rebuilt with an etc prefix bound to a fixed
 * schema namespace. The result is signed with the RSA key from a PFX file and returned as outer
 * XML, with the Signature element as the root's last child.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using static ETC.Models.OBTEROCheckTran;

namespace ValleBex.UPI
{
    public static class XmlAutoSignIn
    {
        /// <summary>
        /// StringWriter reports UTF-16 by default; overriding the encoding keeps the writer
        /// consistent with the UTF-8 settings.
        /// </summary>
        private class Utf8StringWriter : StringWriter
        {
            public override Encoding Encoding => Encoding.UTF8;
        }

        public static string CreateSignedXml(
          ReqUPIChkTxn model,
          string pfxPath,
          string pfxPassword)
        {
            if (model == null)
                throw new ArgumentNullException(nameof(model));

            var serializer =
                new XmlSerializer(typeof(ReqUPIChkTxn));

            string xmlStr;

            var settings = new XmlWriterSettings
            {
                Indent = false,
                OmitXmlDeclaration = true,
                Encoding = Encoding.UTF8
            };

            var ns = new XmlSerializerNamespaces();
            ns.Add("", ""); // remove default xsi / xsd

            // custom writer
            using (var stringWriter = new Utf8StringWriter())
            using (var xmlWriter = XmlWriter.Create(stringWriter, settings))
            {
                serializer.Serialize(xmlWriter, model, ns);
                xmlStr = stringWriter.ToString();
            }

            string rootElementName = "ReqUPIChkTxn";

            // ---- extract inner XML of root ----
            int startTagEnd = xmlStr.IndexOf('>');
            // With the declaration omitted, the first '>' closes the root start tag and the last
            // '<' opens its end tag. A self-closing root such as "<ReqUPIChkTxn />" puts the last
            // '<' before the first '>' and throws.
            if (startTagEnd < 0)
                throw new InvalidOperationException("Serialized XML root start not found");

            int endTagStart = xmlStr.LastIndexOf('<');
            if (endTagStart < 0 || endTagStart <= startTagEnd)
                throw new InvalidOperationException("Serialized XML root end not found");

            // Any attributes on the original root start tag, namespace declarations included, are
            // dropped here; only the children are kept.
            string innerXml =
                xmlStr.Substring(startTagEnd + 1, endTagStart - (startTagEnd + 1));

            // ---- rebuild with declared prefix ----
            string npciNs = "http://npci.org/etc/schema/";

            var sb = new StringBuilder();
            sb.Append("<etc:" + rootElementName + " xmlns:etc=\"" + npciNs + "\">");
            sb.Append(innerXml);
            sb.Append("</etc:" + rootElementName + ">");

            // Whitespace is preserved so that the signed bytes match the text the digest was
            // computed over.
            var doc = new XmlDocument
            {
                PreserveWhitespace = true
            };
            doc.LoadXml(sb.ToString());

            if (!File.Exists(pfxPath))
                throw new FileNotFoundException("PFX file not found", pfxPath);

            // The PFX must contain a private RSA key, otherwise the using statement throws before
            // anything is signed.
            var cert = new X509Certificate2(
                pfxPath,
                pfxPassword,
                X509KeyStorageFlags.MachineKeySet |
                X509KeyStorageFlags.Exportable);

            using (RSA rsa =
                   cert.GetRSAPrivateKey() ??
                   throw new CryptographicException("Private RSA key not found in certificate"))
            {
                var signedXml = new SignedXml(doc)
                {
                    SigningKey = rsa
                };

                // An empty Uri signs the whole document.
                var reference = new Reference
                {
                    Uri = ""
                };

                // The enveloped transform leaves the Signature element out of the digest, so
                // appending it afterwards keeps the digest valid. C14N then canonicalizes the
                // content before hashing.
                reference.AddTransform(
                    new XmlDsigEnvelopedSignatureTransform());
                reference.AddTransform(
                    new XmlDsigC14NTransform());
                reference.DigestMethod =
                    "http://www.w3.org/2001/04/xmlenc#sha256";

                signedXml.AddReference(reference);
                signedXml.SignedInfo.SignatureMethod =
                    "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";

                // The certificate is embedded in KeyInfo so the receiver can check the signature
                // without a separate key exchange.
                var keyInfo = new KeyInfo();
                var keyInfoData = new KeyInfoX509Data(cert);
                keyInfo.AddClause(keyInfoData);

                signedXml.KeyInfo = keyInfo;

                signedXml.ComputeSignature();

                XmlElement signatureElement =
                    signedXml.GetXml();

                // The signature is imported and appended only after ComputeSignature, because the
                // digest has to be calculated over the unsigned content.
                XmlElement root = doc.DocumentElement;
                root.AppendChild(
                    doc.ImportNode(signatureElement, true));

                return doc.OuterXml;
            }
        }

    }
}
