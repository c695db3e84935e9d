// Stand-in for the remote signing server, which cannot be had here. It makes an RSA key and a
// self-signed signer certificate at start, answers EchoTime, and signs the SHA-256 digests that
// the RemoteSignature library sends for the tokens listed in its appsettings.json.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace RemoteSignatureServer
{
    public class Program
    {
        public static void Main(string[] args) => Create(args).Run();

        public static WebApplication Create(string[] args)
        {
            var app = WebApplication.CreateBuilder(args).Build();
            var tokens = app.Configuration.GetSection("Tokens").Get<string[]>() ?? [];
            var key = RSA.Create(2048);
            var certificate = new CertificateRequest("CN=RemoteSignatureServer stand-in signer", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));

            app.MapGet("v1/Signature/EchoTime", () => DateTime.Now);
            app.MapPost("v1/Signature/Sign", (SignRequest request) => tokens.Contains(request.Token)
                ? Results.Json(new
                {
                    IsSuccess = true,
                    Code = "0",
                    Message = "OK",
                    SignatureValue = Convert.ToBase64String(key.SignHash(Convert.FromBase64String(request.Digest), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)),
                    Certificate = Convert.ToBase64String(certificate.RawData),
                })
                : Results.Json(new { IsSuccess = false, Code = "401", Message = "Unknown token" }));
            return app;
        }

        private record SignRequest(string Token, string Digest);
    }
}
