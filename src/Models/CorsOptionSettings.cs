/*
 * Builds the default CORS policy from a bound list of origins. AddCorsFromAppSettings fills
 * CorsOptionSettings through the callback, then registers a policy that allows any method and
 * header for either every origin or only the listed ones.
 */
using Microsoft.AspNetCore.Cors.Infrastructure;
using Microsoft.Extensions.DependencyInjection;
using System.Text.RegularExpressions;

namespace RemoteSignatureClientService.Models
{
    public class CorsOptionSettings
    {
        public IEnumerable<string> Origins { get; set; } = null!;

        /// <summary>
        /// True when Origins is null, empty or contains "*"; the policy then uses the wildcard.
        /// </summary>
        public bool AllowAnyOrigins => Origins?.Any() is not true || Origins.Contains("*");

        /// <summary>
        /// Runs lazily, so a FormatException for a bad origin surfaces only when the policy
        /// callback enumerates it.
        /// </summary>
        public IEnumerable<string> GetOrigins()
        {
            if (AllowAnyOrigins) yield return "*";
            else
            {
                foreach (var origin in Origins)
                {
                    if (!IsHttpOrigin(origin))
                    {
                        throw new FormatException($"Invalid origin value in [{string.Join(",", Origins)}]");
                    }

                    yield return origin;
                }
            }
        }
        private static bool IsHttpOrigin(string value)
        {
            return Regex.IsMatch(value, @"^https?:\/\/[a-z0-9-_.\[\]:]+$", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        }
    }

    public static class CorsServiceCollectionExtensions
    {
        public static IServiceCollection AddCorsFromAppSettings(this IServiceCollection services, Action<CorsOptionSettings> configureAction = null)
        {
            var appsettings = new CorsOptionSettings();
            configureAction?.Invoke(appsettings);

            services.AddCors(options =>
            {
                options.AddDefaultPolicy(policy =>
                {
                    policy.WithOrigins(appsettings.GetOrigins().ToArray()).AllowAnyMethod().AllowAnyHeader();

                    // Credentials are allowed only with explicit origins, since CORS forbids
                    // credentials with the wildcard origin.
                    if (!appsettings.AllowAnyOrigins)
                    {
                        policy.AllowCredentials();
                    }
                });
            });

            return services;
        }
    }
}
