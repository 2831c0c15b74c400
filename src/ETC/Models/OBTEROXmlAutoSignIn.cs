/*
 * Turns a ReqUPIChkTxn request model into signed XML text. The model is serialized, its root
 * element tags are cut away by string position, and the remaining children are rewrapped in an
 * etc-prefixed root bound to the npci etc namespace. That document then gets an enveloped XML-DSig
 * signature made with an RSA key from a PFX file and is returned as a string. The signature covers
 * the document as loaded, so any edit to the text after signing breaks verification.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using System.Xml.Serialization;
using System.Text;

namespace ETC.Models
{
    public static class OBTEROXmlAutoSignIn
    {
        public static string CreateSignedXml(OBTEROCheckTran.ReqUPIChkTxn model, string pfxPath, string pfxPassword)
        {
            if (model == null) throw new ArgumentNullException(nameof(model));

            var serializerNode = new XmlSerializer(typeof(OBTEROCheckTran.ReqUPIChkTxn));

            string inner;
            var writerSettingsNode = new XmlWriterSettings { Indent = false, OmitXmlDeclaration = true, Encoding = Encoding.UTF8 };
            var ns = new XmlSerializerNamespaces();
            // Mapping the empty prefix to the empty namespace stops the serializer from adding xsi
            // and xsd declarations to the root.
            ns.Add("", "");

            using (var sw = new Utf8StringWriter())
            using (var xw = XmlWriter.Create(sw, writerSettingsNode))
            {
                serializerNode.Serialize(xw, model, ns);
                inner = sw.ToString();
            }

            // Remove the outer root element tags from the serialized output
            var rootName = "ReqUPIChkTxn";
            // With the declaration omitted, the first '>' ends the root start tag and the last '<'
            // begins its end tag. For example, <ReqUPIChkTxn a="1"><Head/></ReqUPIChkTxn> leaves
            // <Head/>, and the root's own attributes are discarded along with its tag. A
            // self-closing <ReqUPIChkTxn /> fails the check below because its only '<' comes
            // before its '>'.
            var firstTagEnd = inner.IndexOf('>');
            if (firstTagEnd < 0) throw new System.InvalidOperationException("Serialized XML root start not found");
            var lastTagStart = inner.LastIndexOf('<');
            if (lastTagStart < 0 || lastTagStart <= firstTagEnd) throw new System.InvalidOperationException("Serialized XML root end not found");
            var innerOnly = inner.Substring(firstTagEnd + 1, lastTagStart - (firstTagEnd + 1));

            // Construct new document: namespaces + inner child elements wrapped with the expected root tags
            var ns2 = "http://npci.org/etc/schema/";
            var newDocStr = new StringBuilder();
            // Only the root gets the etc prefix; the inner children carry no prefix and no default
            // namespace is declared, so they stay in no namespace.
            newDocStr.Append("<etc:" + rootName + " xmlns:etc=\"" + ns2 + "\">");
            newDocStr.Append(innerOnly);
            newDocStr.Append("</etc:" + rootName + ">");

            // Whitespace is preserved so that the signed content is the same text that is
            // returned.
            var doc = new XmlDocument { PreserveWhitespace = true };
            doc.LoadXml(newDocStr.ToString());

            if (!File.Exists(pfxPath)) throw new FileNotFoundException("PFX file not found", pfxPath);
            var cert = new X509Certificate2(pfxPath, pfxPassword, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable);

            using (var rsa = cert.GetRSAPrivateKey())
            {
                if (rsa == null) throw new System.Security.Cryptography.CryptographicException("Private RSA key not found in certificate");

                var signed = new SignedXml(doc) { SigningKey = rsa };
                // The empty URI references the whole document. The enveloped transform keeps the
                // Signature element itself out of the digest, and the content is then
                // canonicalized, hashed with SHA-256 and signed with RSA-SHA256.
                var r = new Reference { Uri = "" };
                r.AddTransform(new XmlDsigEnvelopedSignatureTransform());
                r.AddTransform(new XmlDsigC14NTransform());
                r.DigestMethod = "http://www.w3.org/2001/04/xmlenc#sha256";
                signed.AddReference(r);
                signed.SignedInfo.SignatureMethod = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";
                var ki = new KeyInfo();
                var kx = new KeyInfoX509Data(cert);
                ki.AddClause(kx);
                signed.KeyInfo = ki;

                signed.ComputeSignature();
                var sigEl = signed.GetXml();
                var docEl = doc.DocumentElement;
                // The Signature element is appended as the root's last child, after the request
                // content.
                docEl!.AppendChild(doc.ImportNode(sigEl, true));
                return doc.OuterXml;
            }
        }

        // StringWriter defaults to UTF-16; force UTF-8 for proper encoding in XML
        private class Utf8StringWriter : StringWriter
        {
            public override Encoding Encoding => Encoding.UTF8;
        }
    }
}
