/*
 * Writes network diagnostics about the configured signing API host to the debug log when DebugLog
 * is on. Log starts five background tasks: DNS lookup, local TCP listeners, netstat output, an
 * EchoTime request through the signed HttpClient, and a ping-based trace route. Each task catches
 * and logs its own exception. The tasks are not awaited, so Log returns at once and their entries
 * may appear in any order.
 */
using Microsoft.Extensions.Options;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;

namespace RemoteSignatureClientService.Models
{
    /// <summary>
    /// git-bashで確認する
    /// winpty dotnet run
    /// </summary>
    public class DebugHelper
    {
        private readonly ILogger<DebugHelper> _logger;
        private readonly Config _config;
        private readonly IHttpClientFactory _clientFactory;
        /// <summary>
        /// _uri and _echotimeUri are set only when DebugLog is true, the same condition under which
        /// Log uses them.
        /// </summary>
        private Uri _uri;
        private Uri _echotimeUri;

        public DebugHelper(ILogger<DebugHelper> logger, IOptions<Config> config, IHttpClientFactory clientFactory)
        {
            _logger = logger;
            _config = config.Value;
            _clientFactory = clientFactory;
            if (_config.DebugLog)
            {
                _uri = new Uri(_config.Api.Uri);
                _echotimeUri = new Uri(new Uri(_config.Api.Uri), "v1/Signature/EchoTime");
            }
        }

        public void Log()
        {

            if (_config.DebugLog)
            {
                NsLookupLog();
                TcpListenerLog();
                NetStatLog();
                EchoTimeLog();
                TraceRouteLog();
            }
        }

        private Task NsLookupLog()
        {
            // nslookup
            return Task.Run(() =>
            {
                try
                {
                    var name = GetNsLookup(_uri.Host);
                    _logger.LogDebug($"NsLookup: " + name);
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, $"NsLookup:");
                }
            });
        }

        private string GetNsLookup(string hostname)
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = "nslookup",
                Arguments = hostname,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true
            };
            using (Process process = Process.Start(startInfo))
            {
                // Reading standard output to the end before WaitForExit keeps the child from
                // blocking on a full output pipe. If nslookup cannot be started, Process.Start
                // throws and NsLookupLog logs it.
                var result = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return result;
            }
        }

        private Task NetStatLog()
        {
            // netstat -n
            return Task.Run(() =>
            {
                try
                {
                    var name = GetNetStat();
                    _logger.LogDebug($"NetStat: " + name);
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, $"NetStat:");
                }
            });
        }

        private string GetNetStat()
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = "netstat",
                Arguments = "-n",
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true
            };
            using (Process process = Process.Start(startInfo))
            {
                var result = process.StandardOutput.ReadToEnd();
                // Uses the same read-then-wait order as GetNsLookup.
                process.WaitForExit();
                return result;
            }
        }

        private Task TcpListenerLog()
        {
            return Task.Run(() =>
            {
                try
                {
                    // The listener list is enumerated lazily inside string.Join, so failures from
                    // IPGlobalProperties are caught by this try block.
                    var listeners = GetTcpListeners();
                    _logger.LogDebug($"TcpListener: " + string.Join(", ", listeners));
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, $"TcpListener:");
                }
            });
        }
        private IEnumerable<string> GetTcpListeners()
        {
            IPGlobalProperties ipProperties = IPGlobalProperties.GetIPGlobalProperties();
            IPEndPoint[] tcpListenerEndPoints = ipProperties.GetActiveTcpListeners();

            foreach (IPEndPoint tcpListenerEndPoint in tcpListenerEndPoints)
            {
                yield return $"{tcpListenerEndPoint.Address}:{tcpListenerEndPoint.Port}";
            }
        }

        private Task TraceRouteLog()
        {
            // traceroute
            return Task.Run(() =>
            {
                try
                {
                    // Pings run while string.Join enumerates the route, so exceptions from
                    // Ping.Send are caught here.
                    var traceRoute = GetTraceRoute(_uri.Host);
                    _logger.LogDebug($"TraceRoute: " + string.Join(", ", traceRoute));
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, $"TraceRoute:");
                }
            });
        }
        private IEnumerable<string> GetTraceRoute(string hostname)
        {
            // 32 random bytes form the payload of every probe.
            var data = new byte[32];
            new Random().NextBytes(data);

            using (var pinger = new Ping())
            {
                int ttl = 1;
                while (ttl <= 30)
                {
                    // Each probe raises the hop limit by one, from 1 up to 30, and sets
                    // don't-fragment. A router that drops the packet answers TtlExpired with its
                    // own address.
                    var options = new PingOptions(ttl, true);
                    var reply = pinger.Send(hostname, 10000, data, options);

                    if (reply.Status == IPStatus.Success || reply.Status == IPStatus.TtlExpired)
                    {
                        yield return $"{reply.Address}";
                    }
                    else if (reply.Status == IPStatus.TimedOut)
                    {
                        yield return $"{reply.Address} TimeOut";
                    }

                    // Only TtlExpired continues to the next hop. For example, hop 1 expires and
                    // yields the router; hop 2 succeeds at the destination, yields it and stops. A
                    // timeout or any other status also ends the trace.
                    if (reply.Status != IPStatus.TtlExpired)
                        break;

                    ttl++;
                }
            }
        }

        private Task EchoTimeLog()
        {
            return Task.Run(async () =>
            {
                try
                {
                    var echotime = await GetEchoTime(_echotimeUri);
                    _logger.LogDebug($"EchoTime: " + echotime);
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, $"EchoTime:");
                }
            });
        }

        private async Task<string> GetEchoTime(Uri uri)
        {
            // Uses the named "signed" client registered in Program, which presents the default
            // client certificate and proxy.
            var client = _clientFactory.CreateClient("signed");
            var response = await client.GetAsync(uri);
            var resultContent = await response.Content.ReadAsStringAsync();
            // Status and body are returned without checking for success, so error responses are
            // logged as text too.
            return $"{response.StatusCode}, {resultContent}";
        }
    }
}
