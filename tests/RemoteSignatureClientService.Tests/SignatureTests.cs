// Tests through the service's own Program (WebApplicationFactory runs its Main) against the
// stand-in signing server, which they start on a free loopback port.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Text.Json;
using System.Xml;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Testing;
using RemoteSignatureClientService;
using RemoteSignatureClientService.Models.Signature;

/// <summary>
/// Starts the signing server in the test process and records the path of each request it gets;
/// xUnit builds one instance for the whole test class, so all tests share the same server and the
/// same Requests queue.
/// </summary>
public sealed class StandInServer : IAsyncLifetime
{
    /// <summary>
    /// Five steps up from the test output folder, assuming the default
    /// bin/&lt;configuration&gt;/&lt;framework&gt; layout: framework, configuration, bin, the test
    /// project and tests, which ends at the repository root.
    /// </summary>
    public static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));

    public StandInServer()
    {
        // Port 0 lets the operating system pick a free port. The content root is the server's
        // project folder, so its appsettings.json, and with it the accepted Tokens list, is the
        // one read.
        App = RemoteSignatureServer.Program.Create(["--urls", "http://127.0.0.1:0", "--contentRoot", Path.Combine(Root, "stubs/RemoteSignatureServer")]);
        // Added before the app starts, so it runs for every request, including ones no endpoint
        // matches; the queue is concurrent because requests are handled on pool threads while
        // tests read it.
        App.Use((context, next) =>
        {
            Requests.Enqueue(context.Request.Path);
            return next();
        });
    }

    public WebApplication App { get; }
    public ConcurrentQueue<string> Requests { get; } = new();
    /// <summary>
    /// With port 0 the real address is known only after InitializeAsync has started the app, so
    /// read this afterwards. The trailing slash makes relative paths such as v1/Signature/Sign
    /// resolve under the base instead of replacing its last segment.
    /// </summary>
    public string Uri => App.Urls.First() + "/";
    public Task InitializeAsync() => App.StartAsync();
    public Task DisposeAsync() => App.DisposeAsync().AsTask();
}

public class SignatureTests : IClassFixture<StandInServer>
{
    // Record "1" fields 3,1,2 and record "11" fields 2,3,4 both give institution code 1312345678.
    private const string PrescriptionCsv = "1,1,2345678,13,テスト医院\n5,処方,1\n";
    private const string DispensingCsv = "11,1,13,1,2345678,テスト薬局\n";
    private readonly StandInServer _server;

    public SignatureTests(StandInServer server)
    {
        _server = server;
        // As under `dotnet run --project src`, the certificate paths in the settings start from src/.
        Directory.SetCurrentDirectory(Path.Combine(StandInServer.Root, "src"));
    }

    /// <summary>
    /// Builds a fresh in-memory host of the service for each call. Settings passed in are applied
    /// after the Api Uri, so a test that gives its own Config:Api:Uri replaces the test server's
    /// address.
    /// </summary>
    private WebApplicationFactory<Program> Service(params (string Key, string Value)[] settings) =>
        new WebApplicationFactory<Program>().WithWebHostBuilder(builder =>
        {
            builder.UseContentRoot(Directory.GetCurrentDirectory());
            builder.UseSetting("Config:Api:Uri", _server.Uri);
            foreach (var (key, value) in settings)
            {
                builder.UseSetting(key, value);
            }
        });

    private static string Base64(string value) => Convert.ToBase64String(Encoding.UTF8.GetBytes(value));

    /// <summary>
    /// Returns the status and the raw body so failure cases can compare the plain-text message as a
    /// tuple.
    /// </summary>
    private static async Task<(HttpStatusCode Status, string Body)> Sign(WebApplicationFactory<Program> service, string endpoint, object request)
    {
        var response = await service.CreateClient().PostAsJsonAsync($"/signature/{endpoint}/sign", request);
        return (response.StatusCode, await response.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// Web options match camelCase names case-insensitively.
    /// </summary>
    private static SignResponse Answer(string body) => JsonSerializer.Deserialize<SignResponse>(body, JsonSerializerOptions.Web)!;

    [Fact]
    public async Task EchoTimeIsTheServerTimeInWholeSeconds()
    {
        using var service = Service();
        var time = await service.CreateClient().GetFromJsonAsync<DateTime>("/signature/echotime");
        // Zero remaining ticks means no fraction of a second; 12:00:00.5 would leave 5,000,000
        // ticks.
        Assert.Equal(0, time.Ticks % TimeSpan.TicksPerSecond);
        // The time has whole seconds only, so it is at most the current time; five seconds allows
        // for a slow run.
        Assert.InRange(DateTime.Now - time, TimeSpan.Zero, TimeSpan.FromSeconds(5));
    }

    [Theory]
    [InlineData("prescription", """{"Token":" ","CsvData":"MQ=="}""", "TokenまたはCsvDataがありません")]
    [InlineData("dispensing", """{"Token":"test-token"}""", "TokenまたはCsvDataまたはPrescriptionXmlがありません")]
    [InlineData("document", """{"JsonData":"e30="}""", "TokenまたはJsonDataがありません")]
    public async Task MissingTokenOrDataIsBadRequest(string endpoint, string request, string message)
    {
        // Fake logging collects the service's log records so the test can read what was written
        // for the failed request.
        using var service = Service().WithWebHostBuilder(builder => builder.ConfigureLogging(logging => logging.AddFakeLogging()));
        // Sending a JsonElement keeps the request exactly as written, so absent properties stay
        // absent; the first case shows that a token of only a space also counts as missing.
        Assert.Equal((HttpStatusCode.BadRequest, message), await Sign(service, endpoint, JsonSerializer.Deserialize<JsonElement>(request)));
        // The request is logged without its token.
        var logged = service.Services.GetFakeLogCollector().GetSnapshot().Single(record => record.Message.StartsWith("400 BadRequest"));
        Assert.DoesNotContain("Token", logged.Message);
    }

    [Fact]
    public async Task CorsAllowsTheConfiguredOriginsOnly()
    {
        using var service = Service(("Config:UseCors", "true"), ("Config:CorsOptions:Origins:0", "https://app.example"));
        // An OPTIONS request with Origin and Access-Control-Request-Method is what the CORS
        // middleware treats as a preflight.
        async Task<HttpResponseMessage> Preflight(string origin)
        {
            var request = new HttpRequestMessage(HttpMethod.Options, "/signature/document/sign");
            request.Headers.Add("Origin", origin);
            request.Headers.Add("Access-Control-Request-Method", "POST");
            return await service.CreateClient().SendAsync(request);
        }

        var allowed = await Preflight("https://app.example");
        Assert.Equal("https://app.example", allowed.Headers.GetValues("Access-Control-Allow-Origin").Single());
        Assert.Equal("true", allowed.Headers.GetValues("Access-Control-Allow-Credentials").Single());
        // An origin not in the list gets no Allow-Origin header, so a browser would refuse the
        // response.
        Assert.False((await Preflight("https://other.example")).Headers.Contains("Access-Control-Allow-Origin"));
    }

    [Fact]
    public async Task HttpsRedirectionOutsideDevelopment()
    {
        // https_port is the redirect target; 443 is the https default, so it does not appear in
        // the expected Location.
        using var service = Service(("environment", "Production"), ("Config:UseHttpsRedirection", "true"), ("https_port", "443"));
        // Redirects are not followed, so the 307 itself is seen.
        var response = await service.CreateClient(new() { AllowAutoRedirect = false }).GetAsync("/signature/echotime");
        Assert.Equal(HttpStatusCode.TemporaryRedirect, response.StatusCode);
        Assert.Equal("https://localhost/signature/echotime", response.Headers.Location?.ToString());
    }

    /// <summary>
    /// Each row gives the endpoint, the request and a fragment that the signed XML must contain.
    /// </summary>
    public static TheoryData<string, object, string> Documents => new()
    {
        { "prescription", new { Token = "test-token", CsvData = Base64(PrescriptionCsv) }, "<Record><Field>1</Field><Field>1</Field><Field>2345678</Field><Field>13</Field><Field>テスト医院</Field></Record>" },
        { "dispensing", new { Token = "test-token", CsvData = Base64(DispensingCsv), PrescriptionXml = Base64("<Prescription><Record /></Prescription>") }, "<Field>テスト薬局</Field></Record><Prescription><Record /></Prescription>" },
        { "document", new { Token = "test-token", JsonData = Base64("""{"title":"紹介状"}""") }, """<Property Name="title">紹介状</Property>""" },
    };

    [Theory]
    [MemberData(nameof(Documents))]
    public async Task SignReturnsTheDataWithAVerifiableSignature(string endpoint, object request, string data)
    {
        using var service = Service();
        var (status, body) = await Sign(service, endpoint, request);
        Assert.Equal(HttpStatusCode.OK, status);
        var answer = Answer(body);
        Assert.True(answer.IsSuccess);
        // Whitespace is kept so the document is checked exactly as signed; any change to it would
        // change the digest.
        var xml = new XmlDocument { PreserveWhitespace = true };
        xml.LoadXml(Encoding.UTF8.GetString(Convert.FromBase64String(answer.SignedXmlData)));
        Assert.Contains(data, xml.OuterXml);
        var signature = new SignedXml(xml);
        // The enveloped signature is a child of the root element, in the XML-DSig namespace.
        signature.LoadXml(xml.DocumentElement!["Signature", SignedXml.XmlDsigNamespaceUrl]!);
        // With no key given, CheckSignature takes the public key from the certificate in KeyInfo.
        Assert.True(signature.CheckSignature());
    }

    [Fact]
    public async Task RefusalAndBadDataAnswers()
    {
        using var service = Service();
        var (status, body) = await Sign(service, "document", new { Token = "unknown", JsonData = Base64("{}") });
        Assert.Equal(HttpStatusCode.OK, status);
        var answer = Answer(body);
        // A refusal by the signing server still returns 200; its code and message are passed on,
        // and no signed XML is sent.
        Assert.Equal((false, "401", "Unknown token", null), (answer.IsSuccess, answer.StatusCode, answer.StatusMessage, answer.SignedXmlData));
        // Data that is not Base64 fails inside the service and gets the generic 500 message.
        Assert.Equal((HttpStatusCode.InternalServerError, "サーバーでエラーが発生しました"), await Sign(service, "prescription", new { Token = "test-token", CsvData = "not base64!" }));
    }

    [Fact]
    public async Task UnreachableServerAnswersWithTheConnectionError()
    {
        // Nothing listens on port 1, so the connection fails, and the test expects its error text
        // in the body.
        using var service = Service(("Config:Api:Uri", "http://localhost:1/"));
        var (status, body) = await Sign(service, "document", new { Token = "test-token", JsonData = Base64("{}") });
        Assert.Equal(HttpStatusCode.InternalServerError, status);
        Assert.Contains("Connection refused", body);
    }

    [Fact]
    public async Task InstitutionCodeFromTheCsvPicksTheCertificate()
    {
        // The certificate set for 1312345678 fails to load; other codes fall back to the default one.
        using var service = Service(("Config:Api:ClientCertificates:0:InstitutionCode", "1312345678"), ("Config:Api:ClientCertificates:0:Path", "missing.pfx"));
        // Fields 3, 1 and 2 of "1,1,2345678,13" give 13, 1 and 2345678, that is 1312345678, so the
        // certificate that fails to load is the one chosen.
        Assert.Equal(HttpStatusCode.InternalServerError, (await Sign(service, "prescription", new { Token = "test-token", CsvData = Base64(PrescriptionCsv) })).Status);
        Assert.Equal(HttpStatusCode.InternalServerError, (await Sign(service, "dispensing", new { Token = "test-token", CsvData = Base64(DispensingCsv) })).Status);
        // Fields 3, 1 and 2 give 27, 1 and 2345678, that is 2712345678, which matches no
        // configured code, so the default certificate is used.
        Assert.Equal(HttpStatusCode.OK, (await Sign(service, "prescription", new { Token = "test-token", CsvData = Base64("1,1,2345678,27\n") })).Status);
    }

    [Fact]
    public async Task SigningServerIsReachedThroughTheConfiguredProxy()
    {
        // signing.invalid resolves nowhere: only the proxy, here the stand-in itself, can answer.
        using var service = Service(("Config:Api:Uri", "http://signing.invalid/"), ("Config:Proxy:Url", _server.Uri));
        var (status, body) = await Sign(service, "document", new { Token = "test-token", JsonData = Base64("{}") });
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.True(Answer(body).IsSuccess);
    }

    [Fact]
    public async Task DebugLogProbesTheSigningServerAfterAFailedRequest()
    {
        using var service = Service(("Config:DebugLog", "true"));
        // The queue is shared by the whole class, so it is emptied to count only this test's
        // requests.
        _server.Requests.Clear();
        await Sign(service, "document", new { Token = "test-token", JsonData = "not base64!" });
        // The probe happens after the response, so this polls for up to 50 × 100 ms, five seconds.
        for (var i = 0; i < 50 && !_server.Requests.Contains("/v1/Signature/EchoTime"); i++)
        {
            await Task.Delay(100);
        }
        Assert.Contains("/v1/Signature/EchoTime", _server.Requests);
    }
}
