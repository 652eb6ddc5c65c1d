namespace Shared
{
    using System;
    using System.Linq;
    using System.Net.NetworkInformation;
    using SendGrid.Helpers.Mail;
    using System.Configuration;
    using System.Net;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Reflection;
    using System.Security.Cryptography;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using Microsoft.Azure.Management.Fluent;
    using Microsoft.Azure.Management.ResourceManager.Fluent;
    using Microsoft.Azure.Management.ResourceManager.Fluent.Authentication;
    using Newtonsoft.Json;

    public class Tools
    {
        /// <summary>
        /// Uppercased so it matches GetGuidFromFqdn(string). With an empty DomainName the result
        /// ends in a dot, for example "HOST.".
        /// </summary>
        public static string GetLocalHostFqdn()
        {
            var ipProperties = IPGlobalProperties.GetIPGlobalProperties();
            var myFqdn = $@"{ipProperties.HostName}.{ipProperties.DomainName}";
            return myFqdn.ToUpper();
        }

        /// <summary>
        /// Uppercasing makes case variants of one name give the same Guid. A null fqdn throws.
        /// </summary>
        public static Guid GetGuidFromFqdn(string fqdn)
        {
            return GetMd5HashAsGuid(fqdn.ToUpper());
        }
        public static Guid GetGuidFromFqdn()
        {
            return GetMd5HashAsGuid(GetLocalHostFqdn());
        }
        /// <summary>
        /// Returns 16 bytes as dash-separated hex, 47 characters such as "0A-1B-…".
        /// Encoding.Default depends on the runtime and system code page, so non-ASCII text may hash
        /// differently on other machines.
        /// </summary>
        public static string GetMd5Hash(string TextToHash)
        {
            if ((TextToHash == null) || (TextToHash.Length == 0))
            {
                return string.Empty;
            }

            // MD5 Hash
            var md5 = new MD5CryptoServiceProvider();
            var bytes = Encoding.Default.GetBytes(TextToHash);
            return BitConverter.ToString(md5.ComputeHash(bytes));
        }
        public static Guid GetMd5HashAsGuid(string TextToHash)
        {
            var fastMd5Guid = GetMd5Hash(TextToHash);

            fastMd5Guid = fastMd5Guid.Replace("-", ""); //remove the dashes
            // Regroups the 32 hex digits as 8-4-4-4-12. Null or empty input gets an empty hash
            // from GetMd5Hash, so Substring throws here. Guid.Parse stores the first three groups
            // little-endian, so ToByteArray does not return the MD5 bytes in order.
            fastMd5Guid = fastMd5Guid.Substring(0, 8) + "-" + fastMd5Guid.Substring(8, 4) + "-" + fastMd5Guid.Substring(12, 4) + "-" + fastMd5Guid.Substring(16, 4) + "-" + fastMd5Guid.Substring(20, 12);

            return Guid.Parse(fastMd5Guid);
        }
        public static string GetNewAccessToken()
        {
            // 8 bytes of time plus 16 Guid bytes give 24 bytes, which is 32 Base64 characters with
            // no padding.
            var time = BitConverter.GetBytes(DateTime.UtcNow.ToBinary());
            var key = Guid.NewGuid().ToByteArray();
            var token = Convert.ToBase64String(time.Concat(key).ToArray());

            return token;
        }
        public static async Task SendAlertMessage(string htmlMsg, string subject)
        {
            try
            {
                var apiKey = ConfigurationManager.AppSettings["SendGrid-ApiKey"];
                var fromMail = ConfigurationManager.AppSettings["SendGrid-FromMail"] ??
                                "no-reply@example.com";
                var fromName  = ConfigurationManager.AppSettings["SendGrid-FromName"]  ?? "CSP-Alert  - MySmartScale";
                // Addresses are separated by ';'. An unset receiver setting yields one empty
                // address.
                var toMailAddresses = (ConfigurationManager.AppSettings["SendGrid-Receiver"] ?? "").Split(';');

                // The host name is appended with no separator.
                subject += Environment.GetEnvironmentVariable("WEBSITE_HOSTNAME");
                var client = new SendGrid.SendGridClient(apiKey);
                var message = new SendGridMessage
                {
                    From = new EmailAddress(fromMail, fromName),
                    Subject = subject,
                    PlainTextContent = "This is a html message.",
                    HtmlContent = htmlMsg
                };

                foreach (var mailAddress in toMailAddresses)
                {
                    message.AddTo(new EmailAddress(mailAddress));
                }

                await client.SendEmailAsync(message);
            }
            catch (Exception ex)
            {
                // Send failures are logged as a warning and never reach the caller.
                Log.Warning(Guid.Empty,"Cannot send an email via SendGrid. " + ex.Message, MethodBase.GetCurrentMethod()?.Name);
            }
        }
        /// <summary>
        /// Returns silently when appId is not a Guid. All errors are swallowed and the PUT response
        /// is not read, so the caller gets no result either way.
        /// </summary>
        public static void SetAzurePartnerAdminLink(string tenantId, string appId, string appSecret, string pal)
        {
            try
            {
                if (!Guid.TryParse(appId, out _)) return;
                // no option to do it via SDK directly - https://github.com/Azure/azure-sdk-for-net/issues/1911#issuecomment-456442636
                // create token via http call
                var urlGetToken = "https://login.microsoftonline.com/" + tenantId + "/oauth2/token";
                const string resource =
                    "resource=https://management.core.windows.net%2F&client_id={0}&client_secret={1}&grant_type=client_credentials";
                // Only the secret is URL-encoded, since it goes into a form body. appId has
                // already parsed as a Guid.
                var body = string.Format(resource, appId, WebUtility.UrlEncode(appSecret));
                var requestContent = new StringContent(body, Encoding.UTF8, "application/x-www-form-urlencoded");

                using var client = new HttpClient();
                var responseGetToken = client.PostAsync(urlGetToken, requestContent).Result;
                var tokenContent = responseGetToken.Content.ReadAsStringAsync().Result;
                dynamic dataGetToken = JsonConvert.DeserializeObject(tokenContent);
                var token = dataGetToken["access_token"].Value;
                //update pal via token
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                var urlPal = "https://management.azure.com/providers/Microsoft.ManagementPartner/partners/" + pal +
                             "?api-version=2018-02-01";
                var requestContentPal = new StringContent("", Encoding.UTF8, "application/x-www-form-urlencoded");
                var responseUpdatePal = client.PutAsync(urlPal, requestContentPal).Result;
            }
            catch (Exception)
            {
                // ignored
            }
        }

        /// <summary>
        /// Sets the WebClient's Timeout.
        /// </summary>
        public class NewWebClient : WebClient
        {
            /// <summary>
            /// Applied to each request in GetWebRequest, so changes take effect for later calls
            /// only.
            /// </summary>
            public int Timeout = 5000;  // of milliseconds

            protected override WebRequest GetWebRequest(Uri uri)
            {
                var webRequest = base.GetWebRequest(uri);
                webRequest.Timeout = Timeout;
                return webRequest;
            }
        }

        public class Time
        {
            public static DateTime RoundDown(DateTime dt, TimeSpan d)
            {
                // Floors dt to a multiple of d, for example 10:07 with 5 minutes gives 10:05, and
                // 10:05 stays 10:05. A zero d throws DivideByZeroException. The result's Kind is
                // Unspecified.
                return new DateTime((dt.Ticks + d.Ticks) / d.Ticks * d.Ticks - d.Ticks);
            }
            private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

            /// <summary>
            /// Converts a unix timestamp representation to a DateTime instance
            /// </summary>
            /// <param name="unixTime">The unix time to convert</param>
            /// <returns>A new DateTime instance</returns>
            public static DateTime FromUnixTime(long unixTime)
            {
                // The result has Kind Utc.
                return Epoch.AddSeconds(unixTime);
            }

            /// <summary>
            /// Converts a DateTime instance to its unix timestamp equivalent
            /// </summary>
            /// <param name="utcDateTime">The DateTime instane to convert</param>
            /// <returns>The unix timestamp representation of the supplied DateTime instance</returns>
            public static long ToUnixTime(DateTime utcDateTime)
            {
                // The Kind of the input is not checked, so a local time is off by its UTC offset.
                // Fractional seconds are truncated.
                return (long)(utcDateTime - Epoch).TotalSeconds;
            }
        }
        public static class RetryHelper
        {
            /// <summary>
            /// Retries the supplied <see cref="operation" /> if any <see cref="Exception" /> is thrown
            /// for up to number of <see cref="times" /> with some <see cref="delay" /> in between.
            /// </summary>
            /// <param name="times">How many times the operation is retried. Minimum is one.</param>
            /// <param name="delay">How long to wait between retries.</param>
            public static async Task RetryOnExceptionAsync(int times, TimeSpan delay, LogWriter log, Func<Task> operation)
            {
                await RetryOnExceptionAsync<Exception>(times, delay, operation);
            }

            /// <summary>
            /// Retries the supplied <see cref="operation"/> if an <see cref="Exception"></see> of type <see cref="TException"></see> is thrown
            /// for up to number of <see cref="times"/> with some <see cref="delay"/> in between.
            /// </summary>
            /// <param name="times">How many times the operation is retried. Minimum is one.</param>
            /// <param name="delay">How long to wait between retries.</param>
            public static async Task RetryOnExceptionAsync<TException>(int times, TimeSpan delay, Func<Task> operation) where TException : Exception
            {
                // times counts all calls, not retries: times = 3 means at most 3 calls and 2
                // waits.
                if (times <= 0)
                    throw new ArgumentOutOfRangeException(nameof(times));

                var attempts = 0;
                do
                {
                    try
                    {
                        attempts++;
                        await operation();
                        break;
                    }
                    catch (TException ex)
                    {
                        // The last failure is rethrown with its original stack.
                        if (attempts == times)
                            throw;

                        await CreateDelayForException(times, attempts, delay, ex);
                    }
                } while (true);
            }



            /// <summary>
            /// Creates a new Delay for the exception, given the delay it's already been through
            /// and the number of attempts.
            /// 
            /// Also includes a bit of logging fun.
            /// </summary>
            private static Task CreateDelayForException(int times, int attempts, TimeSpan delay, Exception ex)
            {
                // Each wait is the given delay plus the table entry. With delay 1s: attempt 1
                // waits 3s, attempt 2 waits 4s, and attempt 6 or later waits 10s.
                delay += TimeSpan.FromSeconds(IncreasingDelayInSeconds(attempts));
                Log.Warning($"Exception on attempt {attempts} of {times}. Will retry after sleeping for {delay}.\nError message: " + ex.Message, MethodBase.GetCurrentMethod()?.Name);
                return Task.Delay(delay);
            }

            /// <summary>
            /// Calculates the delay for the given attempt number.
            /// If there's more attempts than we have definitions then we take the maximum time from our definition.
            /// </summary>
            private static int IncreasingDelayInSeconds(int failedAttempts)
            {
                if (failedAttempts <= 0)
                {
                    throw new ArgumentOutOfRangeException();
                }

                if (failedAttempts <= DelayPerAttemptInSeconds.Length)
                {
                    return DelayPerAttemptInSeconds[failedAttempts - 1];
                }

                return DelayPerAttemptInSeconds.Last();
            }

            /// <summary>
            /// Delay for the nth attempt
            /// If there's more attempts than the numbers we have here then we'll use the maximum
            /// defined here.
            /// </summary>
            internal static int[] DelayPerAttemptInSeconds = {
                (int) TimeSpan.FromSeconds(2).TotalSeconds,
                (int) TimeSpan.FromSeconds(3).TotalSeconds,
                (int) TimeSpan.FromSeconds(4).TotalSeconds,
                (int) TimeSpan.FromSeconds(7).TotalSeconds,
                (int) TimeSpan.FromSeconds(9).TotalSeconds
            };
        }

        public class MathExtend
        {
            /// <summary>
            /// RoundUp(2.1) is 3 and RoundUp(-2.1) is -2. NaN or values beyond int range throw
            /// OverflowException.
            /// </summary>
            public static int RoundUp(double value)
            {
                return Convert.ToInt32(Math.Ceiling(value));
            }
            public static int RoundDown(double value)
            {
                 return Convert.ToInt32(Math.Floor(value));
            }
        }

        public class Azure
        {
            /// <summary>
            /// Reuses azureIdentity only when a subscriptionId is given and matches its
            /// subscription, ignoring case. An empty subscriptionId always re-authenticates against
            /// the default subscription, using the tenant's service principal in the global cloud.
            /// </summary>
            public static Microsoft.Azure.Management.Fluent.Azure GetAzureAuthentication(Microsoft.Azure.Management.Fluent.Azure azureIdentity, string subscriptionId, EndPointKey tenant)
            {
                bool needsNewAuthentication = false;
                bool useDefaultSub = false;
                if (azureIdentity == null)
                {
                    needsNewAuthentication = true;
                    useDefaultSub = string.IsNullOrEmpty(subscriptionId);
                }
                else
                {
                    if (string.IsNullOrEmpty(subscriptionId))
                    {
                        needsNewAuthentication = true;
                        useDefaultSub = true;
                    }
                    else if (azureIdentity.SubscriptionId.ToLower() != subscriptionId.ToLower())
                    {
                        needsNewAuthentication = true;
                    }
                }

                if (needsNewAuthentication)
                {

                    AzureEnvironment azureEnvironment = AzureEnvironment.AzureGlobalCloud;
                    AzureCredentials azureCredentials = SdkContext.AzureCredentialsFactory.FromServicePrincipal(tenant.LoginClientId, tenant.LoginClientKey, tenant.LoginAzureAdId, azureEnvironment);
                    if (useDefaultSub)
                    {
                        return (Microsoft.Azure.Management.Fluent.Azure)Microsoft.Azure.Management.Fluent.Azure.Configure()
                            .Authenticate(azureCredentials)
                            .WithDefaultSubscription();
                    }

                    return (Microsoft.Azure.Management.Fluent.Azure)Microsoft.Azure.Management.Fluent.Azure.Configure()
                        .Authenticate(azureCredentials)
                        .WithSubscription(subscriptionId);
                }

                return azureIdentity;
            }
        }
    }



}

namespace Tools
{
    using System;

    /// <summary>
    /// Extension forms of Shared.Tools.Time.RoundDown and Shared.Tools.MathExtend.RoundUp
    /// </summary>
    public static class Extensions
    {
        /// <summary>
        /// Same rounding and edge cases as Shared.Tools.Time.RoundDown.
        /// </summary>
        public static DateTime RoundDown(this DateTime dt, TimeSpan d)
        {
            return Shared.Tools.Time.RoundDown(dt, d);
        }

        public static int RoundUp(this double value)
        {
            return Shared.Tools.MathExtend.RoundUp(value);
        }
    }
}
