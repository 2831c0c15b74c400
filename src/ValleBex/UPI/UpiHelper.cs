using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using QRCoder;

/// <summary>
/// Shared pieces of the UPI bank controllers: the status answer, the status request, the XML signer
/// and the QR image.
/// </summary>
public static class UpiHelper
{
    public class TranStatusResponse
    {
        public int Status { get; set; }
        public string Message { get; set; }
    }

    public class CheckStatus
    {
        public string TransactionId { get; set; }
        public string TransactionId2 { get; set; }
        public string Extra1 { get; set; }
        public string Extra2 { get; set; }
        public string Extra3 { get; set; }
    }

    public static class XmlSignatureHelper
    {
        /// <summary>
        /// Appends an enveloped RSA-SHA256 signature, with the certificate's X509 data, to the root of doc.
        /// </summary>
        public static XmlDocument SignXmlDocumentEnveloped(XmlDocument doc, string pfxPath, string password)
        {
            var cert = new X509Certificate2(pfxPath, password, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable);
            using (RSA rsa = cert.GetRSAPrivateKey() ?? throw new CryptographicException("Private RSA key not found in certificate"))
            {
                var signedXml = new SignedXml(doc) { SigningKey = rsa };
                var reference = new Reference { Uri = "" };
                reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
                reference.AddTransform(new XmlDsigC14NTransform());
                reference.DigestMethod = "http://www.w3.org/2001/04/xmlenc#sha256";
                signedXml.AddReference(reference);
                signedXml.SignedInfo.SignatureMethod = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";
                var keyInfo = new KeyInfo();
                keyInfo.AddClause(new KeyInfoX509Data(cert));
                signedXml.KeyInfo = keyInfo;
                signedXml.ComputeSignature();
                doc.DocumentElement.AppendChild(doc.ImportNode(signedXml.GetXml(), true));
                return doc;
            }
        }
    }

    /// <summary>
    /// A base64 PNG QR code of the text, pixelsPerModule pixels a module.
    /// </summary>
    public static string GenerateQrBase64New(string text, int pixelsPerModule)
    {
        using (var generator = new QRCodeGenerator())
        using (QRCodeData data = generator.CreateQrCode(text ?? string.Empty, QRCodeGenerator.ECCLevel.Q))
        {
            return Convert.ToBase64String(new PngByteQRCode(data).GetGraphic(pixelsPerModule));
        }
    }
}
