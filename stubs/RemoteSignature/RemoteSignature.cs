// Stand-in for the RemoteSignature client library of the remote signing service, which cannot be
// had here; written from RemoteSignatureClientService's calls. A facade builds the document XML,
// signs it as an enveloped XML signature (XML-DSig) whose private key stays on the signing server
// (stubs/RemoteSignatureServer): the SHA-256 digest to sign goes there with the token, and the
// signature value and signer certificate that come back are put into the XML.
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;

namespace RemoteSignature
{
    /// <summary>
    /// The caller's access token, checked by the signing server.
    /// </summary>
    public class Token
    {
        public Token(string value) => Value = value;
        public string Value { get; }
    }

    /// <summary>
    /// A PKCS#12 file holding a client certificate; a wrong path or password throws.
    /// </summary>
    public class CertificateStore
    {
        private readonly string _path;
        public CertificateStore(string path) => _path = path;
        public X509Certificate2 TakeCertificate(SecureString password) => new X509Certificate2(_path, password);
    }

    /// <summary>
    /// Where the signing server is and how to reach it: client certificate and proxy (null for a
    /// direct connection).
    /// </summary>
    public class RemoteSignatureConfiguration
    {
        public RemoteSignatureConfiguration(Uri uri, X509Certificate2? certificate, WebProxy? proxy)
        {
            Uri = uri;
            Certificate = certificate;
            Proxy = proxy;
        }
        public Uri Uri { get; }
        public X509Certificate2? Certificate { get; }
        public WebProxy? Proxy { get; }
    }

    /// <summary>
    /// The signing server's answer.
    /// </summary>
    public class SignStatus
    {
        public SignStatus(bool isSuccess, string code, string message)
        {
            IsSuccess = isSuccess;
            Code = code;
            Message = message;
        }
        public bool IsSuccess { get; }
        public string Code { get; }
        public string Message { get; }
    }

    /// <summary>
    /// The outcome of a Sign call: its status and, on success, the signed XML.
    /// </summary>
    public class SignedDocument
    {
        private readonly XmlDocument? _xml;
        internal SignedDocument(SignStatus signStatus, XmlDocument? xml)
        {
            SignStatus = signStatus;
            _xml = xml;
        }
        public SignStatus SignStatus { get; }
        public string ToXml() => _xml?.OuterXml ?? "";
    }

    public abstract class SignatureFacade
    {
        private readonly RemoteSignatureConfiguration _configuration;
        protected SignatureFacade(RemoteSignatureConfiguration configuration) => _configuration = configuration;

        /// <summary>
        /// An element a CSV line, holding that line's fields in order.
        /// </summary>
        protected static XElement FromCsv(string name, string csv) =>
            new(name, csv.Split(["\r\n", "\n"], StringSplitOptions.RemoveEmptyEntries)
                .Select(line => new XElement("Record", line.Split(',').Select(field => new XElement("Field", field)))));

        /// <summary>
        /// Appends the enveloped signature to the root; a refusal leaves the document unsigned.
        /// </summary>
        protected SignedDocument SignDocument(Token token, XElement root)
        {
            var document = new XmlDocument();
            document.LoadXml(root.ToString(SaveOptions.DisableFormatting));
            var key = new RemoteKey(_configuration, token);
            var signedXml = new SignedXml(document) { SigningKey = key };
            var reference = new Reference("");
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            signedXml.AddReference(reference);
            signedXml.ComputeSignature();
            if (!key.Status!.IsSuccess)
            {
                return new SignedDocument(key.Status, null);
            }
            signedXml.KeyInfo.AddClause(new KeyInfoX509Data(key.Certificate!));
            document.DocumentElement!.AppendChild(document.ImportNode(signedXml.GetXml(), true));
            return new SignedDocument(key.Status, document);
        }

        /// <summary>
        /// The key SignedXml signs with: the private key is the server's, so SignHash sends it the
        /// digest. An unreachable server throws WebException.
        /// </summary>
        private sealed class RemoteKey : RSA
        {
            private readonly RemoteSignatureConfiguration _configuration;
            private readonly Token _token;

            public RemoteKey(RemoteSignatureConfiguration configuration, Token token)
            {
                _configuration = configuration;
                _token = token;
            }

            public SignStatus? Status { get; private set; }
            public X509Certificate2? Certificate { get; private set; }

            public override byte[] SignHash(byte[] hash, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding)
            {
                var request = WebRequest.CreateHttp(new Uri(_configuration.Uri, "v1/Signature/Sign"));
                request.Method = "POST";
                request.ContentType = "application/json";
                request.Proxy = _configuration.Proxy;
                if (_configuration.Certificate != null)
                {
                    request.ClientCertificates.Add(_configuration.Certificate);
                }
                using (var body = request.GetRequestStream())
                {
                    JsonSerializer.Serialize(body, new { Token = _token.Value, Digest = Convert.ToBase64String(hash) }, JsonSerializerOptions.Web);
                }
                using var response = request.GetResponse();
                var answer = JsonSerializer.Deserialize<Answer>(response.GetResponseStream(), JsonSerializerOptions.Web)!;
                Status = new SignStatus(answer.IsSuccess, answer.Code, answer.Message);
                if (!answer.IsSuccess)
                {
                    return [];
                }
                Certificate = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(answer.Certificate!));
                return Convert.FromBase64String(answer.SignatureValue!);
            }

            public override RSAParameters ExportParameters(bool includePrivateParameters) => throw new NotSupportedException();
            public override void ImportParameters(RSAParameters parameters) => throw new NotSupportedException();

            private record Answer(bool IsSuccess, string Code, string Message, string? SignatureValue, string? Certificate);
        }
    }

    public class SignaturePrescriptionFacade : SignatureFacade
    {
        public SignaturePrescriptionFacade(RemoteSignatureConfiguration configuration) : base(configuration) { }

        public SignedDocument Sign(Token token, string csv) => SignDocument(token, FromCsv("Prescription", csv));
    }

    public class SignatureDispensingFacade : SignatureFacade
    {
        public SignatureDispensingFacade(RemoteSignatureConfiguration configuration) : base(configuration) { }

        /// <summary>
        /// The prescription XML, when given, is carried inside the dispensing document.
        /// </summary>
        public SignedDocument Sign(Token token, string csv, string? prescriptionXml)
        {
            var root = FromCsv("Dispensing", csv);
            if (prescriptionXml != null)
            {
                root.Add(XElement.Parse(prescriptionXml));
            }
            return SignDocument(token, root);
        }
    }

    public class SignatureDocumentFacade : SignatureFacade
    {
        public SignatureDocumentFacade(RemoteSignatureConfiguration configuration) : base(configuration) { }

        /// <summary>
        /// The JSON object's properties become elements in their order.
        /// </summary>
        public SignedDocument Sign(Token token, string json)
        {
            using var parsed = JsonDocument.Parse(json);
            return SignDocument(token, new XElement("Document", parsed.RootElement.EnumerateObject()
                .Select(property => new XElement("Property", new XAttribute("Name", property.Name), property.Value.ToString()))));
        }
    }
}
