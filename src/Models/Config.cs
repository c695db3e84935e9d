/*
 * Holds the settings bound from the Config section of appsettings: the signing API address and
 * client certificates, an optional proxy, and switches for HTTPS redirection, CORS and diagnostic
 * logging. RemoteSignatureHelper, DebugHelper and Program all read it.
 */
using System.ComponentModel.DataAnnotations;

namespace RemoteSignatureClientService.Models
{
    public class Config
    {
        public ApiConfig Api { get; set; } = null!;
        public bool UseHttpsRedirection { get; set; }
        public bool UseCors { get; set; }
        public ProxyConfig? Proxy { get; set; }
        public bool DebugLog { get; set; }  // ログに出力
    }
    // APIサーバー設定
    public class ApiConfig
    {
        public string Uri { get; set; }
        /// <summary>
        /// The default certificate. RemoteSignatureHelper stores it under the empty key, and it is
        /// also loaded directly into the signed HttpClient.
        /// </summary>
        public ClientCertificateConfig ClientCertificate { get; set; } = null!;
        public ClientCertificateConfigWithCode[]? ClientCertificates { get; set; }
    }

    public class ClientCertificateConfig
    {
        public string? Path { get; set; }
        public string? Password { get; set; }
    }

    public class ClientCertificateConfigWithCode
    {
        public string InstitutionCode { get; set; }
        public string Path { get; set; }
        public string Password { get; set; }
    }

    // Proxyサーバー設定
    public class ProxyConfig
    {
        public string Url { get; set; } = null!;
        public string? User { get; set; }
        public string? Password { get; set; }
    }
}
