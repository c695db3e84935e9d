/*
 * Loads client certificates from configuration and builds remote-signature facades that pair the
 * API address, a certificate chosen by institution code, and an optional proxy. Program calls
 * ReadCerts once at startup on the singleton, filling a dictionary keyed by institution code with
 * the default certificate under the empty key. Each Create*Facade call then looks up its
 * certificate through GetCert. Certificate and proxy problems are logged rather than thrown during
 * loading, and surface as a KeyNotFoundException when a facade is requested.
 */
using Microsoft.Extensions.Options;
using RemoteSignature;
using System.Collections.Concurrent;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace RemoteSignatureClientService.Models
{
    public class RemoteSignatureHelper
    {
        private readonly ILogger<RemoteSignatureHelper> _logger;
        private readonly Config _config;
        private readonly Uri _uri;
        private readonly WebProxy _proxy;
        /// <summary>
        /// Maps institution code to certificate; the empty string key holds the default. Entries
        /// may be null when loading failed.
        /// </summary>
        private readonly ConcurrentDictionary<string, X509Certificate2> _certs = new();

        public RemoteSignatureHelper(ILogger<RemoteSignatureHelper> logger, IOptions<Config> config)
        {
            _logger = logger;
            _config = config.Value;
            _uri = new Uri(_config.Api.Uri);
            _proxy = CreateProxy();
        }

        private SecureString CreateSecureString(string value)
        {
            var secureString = new SecureString();
            foreach (var c in value)
            {
                secureString.AppendChar(c);
            }
            // The password copy is made read-only before being handed to
            // CertificateStore.TakeCertificate.
            secureString.MakeReadOnly();
            return secureString;
        }

        /// <summary>
        /// Returns null instead of throwing, so one bad certificate entry does not stop the others
        /// from loading; the error is logged with its path.
        /// </summary>
        private X509Certificate2? TakeCertificate(string path, string password)
        {
            try
            {
                var certificate = new CertificateStore(path);
                var secure = CreateSecureString(password);
                return certificate.TakeCertificate(secure);
            }
            catch (Exception ex)
            {
                _logger.LogError("appsettings.json：証明書エラー：" + path + "：" + ex.Message);
            }
            return null;
        }

        public void ReadCerts()
        {
            // デフォルト証明書
            if (!string.IsNullOrWhiteSpace(_config.Api.ClientCertificate?.Path))
            {
                var cert = TakeCertificate(
                    _config.Api.ClientCertificate.Path,
                    _config.Api.ClientCertificate.Password);
                // Stored even when null, so a failed default still occupies the empty key.
                _certs.TryAdd("", cert);
            }

            if (_config.Api.ClientCertificates != null)
            {
                foreach (var item in _config.Api.ClientCertificates)
                {
                    if (!string.IsNullOrWhiteSpace(item.InstitutionCode))
                    {
                        // A code that is not 10 characters is only logged; its certificate is
                        // still registered.
                        if (item.InstitutionCode?.Length != 10)
                        {
                            _logger.LogError("appsettings.json：InstitutionCodeが１０桁でありません：" + item.InstitutionCode);
                        }
                        if (!string.IsNullOrWhiteSpace(item.Path))
                        {
                            var cert = TakeCertificate(
                                item.Path,
                                item.Password);
                            // TryAdd keeps the first certificate for a repeated code and logs the
                            // duplicate.
                            if (!_certs.TryAdd(item.InstitutionCode, cert))
                            {
                                _logger.LogError("appsettings.json：同じInstitutionCodeがあります：" + item.InstitutionCode);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Prefers the exact code, then the default. A code whose entry is null does not fall back
        /// and throws just like a missing certificate. With entries {"": A, "1234567890": null},
        /// code "1234567890" throws while "9999999999" returns A.
        /// </summary>
        private X509Certificate2? GetCert(string institutionCode)
        {
            X509Certificate2? cert = null;
            if (_certs.ContainsKey(institutionCode))
            {
                cert = _certs[institutionCode];
            }
            else if (_certs.ContainsKey(""))
            {
                cert = _certs[""];
            }
            if (cert == null)
            {
                throw new KeyNotFoundException("証明書が見つかりません。医療機関コード：" + institutionCode);
            }
            return cert;
        }

        /// <summary>
        /// Returns null when no URL is set or WebProxy rejects the URL. Credentials are attached
        /// only if a user name is given.
        /// </summary>
        private WebProxy? CreateProxy()
        {
            if (string.IsNullOrEmpty(_config.Proxy?.Url))
            {
                return null;
            }
            try
            {
                var proxy = new WebProxy(_config.Proxy.Url);
                if (!string.IsNullOrEmpty(_config.Proxy.User))
                {
                    proxy.Credentials = new NetworkCredential(_config.Proxy.User, _config.Proxy.Password);
                }
                return proxy;
            }
            catch (Exception ex)
            {
                _logger.LogError("appsettings.json：Proxyエラー：" + ex.Message);
            }
            return null;
        }

        public Token CreateToken(string token)
        {
            return new Token(token);
        }

        public SignaturePrescriptionFacade CreatePrescriptionFacade(string institutionCode)
        {
            var cert = GetCert(institutionCode);
            var configuration = new RemoteSignatureConfiguration(_uri, cert, _proxy);
            return new SignaturePrescriptionFacade(configuration);
        }

        public SignatureDispensingFacade CreateDispensingFacade(string institutionCode)
        {
            var cert = GetCert(institutionCode);
            var configuration = new RemoteSignatureConfiguration(_uri, cert, _proxy);
            return new SignatureDispensingFacade(configuration);
        }

        /// <summary>
        /// The empty default code selects the default certificate directly.
        /// </summary>
        public SignatureDocumentFacade CreateDocumentFacade(string institutionCode = "")
        {
            var cert = GetCert(institutionCode);
            var configuration = new RemoteSignatureConfiguration(_uri, cert, _proxy);
            return new SignatureDocumentFacade(configuration);
        }
    }
}
