/*
 * Starts the ASP.NET Core host with NLog logging. The Config section is read once into a local
 * object for startup decisions and the HTTP handler. It is also bound as IOptions<Config> for
 * RemoteSignatureHelper and DebugHelper. Certificates are loaded through ReadCerts after the app
 * is built and before it serves requests. Startup failures are logged and rethrown, and NLog is
 * shut down in finally.
 */
using NLog.Web;
using RemoteSignatureClientService.Models;

namespace RemoteSignatureClientService
{
    #region snippet
    public class Program
    {
        public static void Main(string[] args)
        {
            // NLog Config
            var logger = NLog.LogManager.Setup().LoadConfigurationFromAppSettings().GetCurrentClassLogger();

            logger.Debug("init main");

            try
            {
                var assembly = typeof(Program).Assembly.GetName();
                logger.Debug("Version {0}", assembly.Version);

                var builder = WebApplication.CreateBuilder(args);

                // appsettings.jsonファイルのConfigセクションを構成に追加
                var config = builder.Configuration.GetSection("Config").Get<Config>()!;

                // Add services to the container.
                builder.Services.AddControllers();
                builder.Services.AddRouting(options => options.LowercaseUrls = true);
                builder.Services.AddOptions<Config>().Bind(builder.Configuration.GetSection("Config"));
                builder.Services.AddSingleton<RemoteSignatureHelper>();
                builder.Services.AddSingleton<DebugHelper>();

                // HttpClientFactory
                builder.Services.AddHttpClient("signed", client =>
                {
                    // タイムアウトを設定（オプション）
                    client.Timeout = TimeSpan.FromSeconds(30);
                })
                .ConfigurePrimaryHttpMessageHandler(() =>
                {
                    // The handler for the named "signed" client allows only TLS 1.2 or 1.3 and
                    // presents the default ClientCertificate, not a per-institution certificate.
                    var httpClientHandler = new HttpClientHandler
                    {
                        SslProtocols = System.Security.Authentication.SslProtocols.Tls12 | System.Security.Authentication.SslProtocols.Tls13,
                        ClientCertificateOptions = ClientCertificateOption.Manual,
                    };
                    // The certificate file is opened when the factory builds this handler, so a
                    // bad path or password fails when the signed client is first created rather
                    // than at startup.
                    var clientCert = new System.Security.Cryptography.X509Certificates.X509Certificate2(
                        config.Api.ClientCertificate.Path,
                         config.Api.ClientCertificate.Password);

                    httpClientHandler.ClientCertificates.Add(clientCert);

                    if (!string.IsNullOrEmpty(config.Proxy?.Url))
                    {
                        // Proxyつける
                        var proxy = new System.Net.WebProxy(config.Proxy.Url);
                        if (!string.IsNullOrEmpty(config.Proxy.User))
                        {
                            proxy.Credentials = new System.Net.NetworkCredential(config.Proxy.User, config.Proxy.Password);
                        }
                        httpClientHandler.Proxy = proxy;
                    }
                    return httpClientHandler;
                }
                );

                // Add NLog 
                builder.Logging.ClearProviders();
                builder.Host.UseNLog();

                if (config.UseCors)
                {
                    builder.Services.AddCorsFromAppSettings(options =>
                    {
                        // Binds Config:CorsOptions onto CorsOptionSettings, so an Origins array
                        // there fills the origin list.
                        builder.Configuration.Bind("Config:CorsOptions", options);
                    });
                }

                var app = builder.Build();

                // サービスプロバイダーを作成
                using (var scope = app.Services.CreateScope())
                {
                    var serviceProvider = scope.ServiceProvider;
                    var helper = serviceProvider.GetRequiredService<RemoteSignatureHelper>();
                    // Runs before app.Run so certificate errors are logged at startup. The helper
                    // is a singleton, so the loaded certificates serve every later request.
                    helper.ReadCerts();
                }

                // HTTPS redirection is skipped in Development even when enabled in configuration.
                if (config.UseHttpsRedirection && !app.Environment.IsDevelopment())
                {
                    // Configure the HTTP request pipeline.
                    app.UseHttpsRedirection();
                }

                app.UseRouting();

                // UseCors sits between UseRouting and UseAuthorization, the order ASP.NET Core
                // needs for the policy to apply to routed endpoints.
                if (config.UseCors)
                {
                    app.UseCors();
                }

                app.UseAuthorization();

                app.MapControllers();

                app.Run();
            }
            catch (Exception exception)
            {
                // NLog: catch setup errors
                logger.Error(exception, "Stopped program because of exception");
                // Rethrowing after logging lets the process exit with the original exception.
                throw;
            }
            finally
            {
                // Ensure to flush and stop internal timers/threads before application-exit (Avoid segmentation fault on Linux)
                NLog.LogManager.Shutdown();
            }
        }
    }
    #endregion
}
