/*
 * Sends JSON records to the Log Analytics HTTP Data Collector API. The two shorter overloads read
 * the workspace id, shared key and log name from app settings and pass them on to the
 * five-argument overload. That overload signs the request with HMAC-SHA256 and posts it on a
 * thread-pool task. Callers get control back before the request is sent and never see its result.
 */
using System;
using System.Configuration;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace Shared
{
    /// <summary>
    /// Posts log entries to the Azure Monitor HTTP Data Collector API of a Log Analytics workspace
    /// </summary>
    public static class LogAnalytics
    {
        public static void PostDataAsync(string json, string timeStampField)
        {
            PostDataAsync("", json, timeStampField);
        }

        public static void PostDataAsync(string logTypeSuffix, string json, string timeStampField)
        {
            // The log name defaults to "SmartScale" and the suffix is appended. For example, the
            // suffix "Errors" with no LogName setting gives the Log-Type "SmartScaleErrors".
            PostDataAsync(ConfigurationManager.AppSettings["LogAnalytics-WorkspaceId"], ConfigurationManager.AppSettings["LogAnalytics-SharedKey"], (ConfigurationManager.AppSettings["LogAnalytics-LogName"] ?? "SmartScale") + logTypeSuffix, json, timeStampField);
        }

        /// <summary>
        /// Fire and forget: does nothing without a workspace and never throws into its caller
        /// </summary>
        public static void PostDataAsync(string workspaceId, string sharedKey, string logType, string json, string timeStampField)
        {
            // If the workspace settings are missing, nothing is sent and nothing is reported.
            if (string.IsNullOrEmpty(workspaceId) || string.IsNullOrEmpty(sharedKey))
                return;

            Task.Run(async () =>
            {
                try
                {
                    // The "r" format gives an RFC 1123 date. The same string goes into both the
                    // signed text and the x-ms-date header, so the two always agree.
                    string date = DateTime.UtcNow.ToString("r");
                    byte[] content = Encoding.UTF8.GetBytes(json);
                    // The signed length is the UTF-8 byte count, not the character count: "é"
                    // counts as 2.
                    string stringToSign = "POST\n" + content.Length + "\napplication/json\nx-ms-date:" + date + "\n/api/logs";
                    string signature;
                    // The shared key must be Base64. A malformed key throws here, the exception is
                    // caught below, and nothing is posted.
                    using (var hmac = new HMACSHA256(Convert.FromBase64String(sharedKey)))
                    {
                        signature = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(stringToSign)));
                    }

                    using (var client = new HttpClient())
                    {
                        client.DefaultRequestHeaders.Add("Accept", "application/json");
                        client.DefaultRequestHeaders.Add("Log-Type", logType);
                        client.DefaultRequestHeaders.Add("Authorization", "SharedKey " + workspaceId + ":" + signature);
                        client.DefaultRequestHeaders.Add("x-ms-date", date);
                        if (!string.IsNullOrEmpty(timeStampField))
                            client.DefaultRequestHeaders.Add("time-generated-field", timeStampField);

                        var httpContent = new ByteArrayContent(content);
                        httpContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
                        // The response status is not read, so a request the service rejects goes
                        // unnoticed.
                        await client.PostAsync("https://" + workspaceId + ".ods.opinsights.azure.com/api/logs?api-version=2016-04-01", httpContent);
                    }
                }
                catch (Exception)
                {
                    // ignored: logging must not fail its caller (and can't log its own failure)
                }
            });
        }
    }
}
