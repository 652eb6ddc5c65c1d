/*
 * Keeps an in-memory picture of Azure Virtual Desktop host pools and session hosts by calling
 * Azure Resource Manager over REST with a bearer token from the service-principal
 * client-credentials grant. GetWvd2Resources drives the load: it checks the token, fills the
 * cached subscription list, lists host pools per subscription, then starts one session-host
 * listing per host pool and stores the results in the shared Wvd2 object. The ARM calls go through
 * the paging list helpers or the single-resource helpers. Each of them first calls
 * RefreshWvdAuthentication, and on failure logs, records the exception in the shared
 * _lastException field and returns null, an empty object or false instead of throwing. Resource
 * ids are split on '/' to get subscription, resource group and host pool names, and MD5 hashes of
 * those parts give the GUID keys that link session hosts, user sessions, app groups and host
 * pools.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.ComponentModel;
using static Shared.WVD;
using Microsoft.Azure.Management.ResourceManager.Fluent;
using Microsoft.Azure.Management.ResourceManager.Fluent.Authentication;
using Microsoft.Azure.Management.ResourceManager.Fluent.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Threading.Tasks;
using System.Diagnostics;

namespace Shared  // Do not change namespace, or you will need to change all imports
{
    /// <summary>
    /// All things connected to Azure Virtual Desktop.
    /// Mostly about access to Azure Resource Manager APIs and Azure Active Directory Graph API.
    /// In the most recent version we have started learning towards asynchroneous when calling the API.
    /// </summary>
    public static class WVD
    {
        /// <summary>
        /// Shared snapshot that GetWvd2Resources replaces list by list, and that
        /// HostPool.CalculatedSessionCount reads user sessions from, so every reader sees the
        /// result of the last successful load.
        /// </summary>
        public static Wvd2Environment Wvd2 = new Wvd2Environment();
        /// <summary>
        /// Cache of subscriptions with their resource groups. GetWvd2Resources fills it only when
        /// it is empty or a refresh is asked for, and GetRestHostPoolsAsync and
        /// GetSubscriptionNameFromResourceId read it. It can become null when the subscription
        /// listing fails.
        /// </summary>
        public static List<RestAzureSubscription> _restAzureSubscriptions = new List<RestAzureSubscription>();
        public static List<Tuple<string, string>> DeploymentTags = new List<Tuple<string, string>>();

        /// <summary>
        /// Base of every ARM URL; resource ids, which start with '/', are appended directly to it.
        /// </summary>
        private const string RessourceMgmtUri = "https://management.azure.com";
        private const string GraphUri = "https://graph.microsoft.com";
        /// <summary>
        /// api-version used for the subscription, resource group and generic resource listings.
        /// </summary>
        private const string ApiManagement = "2019-10-01";
        /// <summary>
        /// api-version used for the DesktopVirtualization resources themselves (host pools and
        /// session hosts).
        /// </summary>
        private const string ApiWvd = "2024-04-03";

        /// <summary>
        /// Token for Resource Manager. It starts with ExpiresOn 0, so the first
        /// RefreshWvdAuthentication call always requests a token.
        /// </summary>
        private static AccessToken _accessTokenV2 = new AccessToken();
        /// <summary>
        /// Graph token, kept separately because each token is issued for a single resource and
        /// expires on its own schedule.
        /// </summary>
        private static AccessToken _accessTokenGraph = new AccessToken();
        /// <summary>
        /// Shared error flag. Every REST helper and both token refreshes write the failing
        /// exception here, and GetWvd2Resources clears it and then checks it after its concurrent
        /// calls to decide whether the load failed.
        /// </summary>
        private static Exception _lastException = null;

        /// <summary>
        /// Primary service principal. RefreshWvdAuthentication and RefreshGraphAuthentication send
        /// these three values in the token request, and GetRestClient uses them when no alternative
        /// app id is set.
        /// </summary>
        public static string AppId = "";        // Service principal config - will be found by script, please do not enter values here
        public static string AppSecret = "";    // Service principal config - will be found by script, please do not enter values here
        public static string TenantId = "";     // Service principal config - will be found by script, please do not enter values here

        /// <summary>
        /// Alternative service principal, read only by GetRestClient, and only when
        /// AzResAlternativeAppId is not empty.
        /// </summary>
        public static string AzResAlternativeAppId = "";        // Alternative Service principal config - will be found by script, please do not enter values here
        public static string AzResAlternativeAppSecret = "";    // Alternative Service principal config - will be found by script, please do not enter values here
        public static string AzResAlternativeTenantId = "";     // Alternative Service principal config - will be found by script, please do not enter values here


        /// <summary>
        /// Resets token / bearer and forces re-authentication.
        /// </summary>
        public static void ResetAuthentication()
        {
            // Reset tokens
            _accessTokenV2 = new AccessToken();
            // New AccessToken objects have ExpiresOn 0, which converts to the Unix epoch, so the
            // next RefreshWvdAuthentication or RefreshGraphAuthentication call sees both tokens as
            // expired and requests new ones.
            _accessTokenGraph = new AccessToken();
        }

        /// <summary>
        /// Check if token has expired.
        /// </summary>
        public static bool IsAuthenticated()
        {
            // ExpiresOn holds seconds since the Unix epoch in UTC, so it is added to 1970-01-01 to
            // get the expiry time. A null token counts as 0, which means expired.
            var expTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(_accessTokenV2?.ExpiresOn ?? 0);
            // The token counts as expired 10 minutes early, the same margin
            // RefreshWvdAuthentication uses. For example, a token expiring at 12:05 UTC is
            // reported as not authenticated from 11:55 UTC on.
            if (expTime.AddMinutes(-10) < DateTime.UtcNow) return false;    // not authenticated
            return true;    // authenticated
        }


        /// <summary>
        /// GetWvd2Resources (uses a common token for all Wvd2 API Management)
        /// Will update the in-memory environment (Wvd2) with host pools and session hosts.
        /// </summary>
        public static async Task<bool> GetWvd2Resources(bool refreshSubscriptions = false)
        {
            // Exceptions that escape the helpers, such as those from the log calls or task awaits,
            // are caught below and turned into a false result, so callers only need to check the
            // returned bool.
            try
            {
                // Refreshes the token once up front so that the concurrent session-host calls
                // below find a valid token and normally do not each start their own refresh.
                RefreshWvdAuthentication(log: true);
                // Cleared after the refresh, so only failures from the listings that follow decide
                // the result. A failed refresh is still caught again when the first listing calls
                // RefreshWvdAuthentication.
                _lastException = null;
                // Subscriptions and resource groups are loaded once and reused on later calls.
                // Passing refreshSubscriptions forces a reload, and so does an earlier failed load
                // that left the cache null or empty.
                if ((_restAzureSubscriptions == null || !_restAzureSubscriptions.Any()) || refreshSubscriptions)
                    _restAzureSubscriptions = GetRestSubscriptions();

                // Only host pools and session hosts are filled below; the other lists are assigned
                // as the empty lists created here.
                var workspaces = new List<V2.Workspace>();
                var hostPools = new List<V2.HostPool>();
                var appGroups = new List<V2.AppGroup>();
                var sessionHosts = new List<V2.SessionHost>();
                var userSessions = new List<V2.UserSession>();
                var apps = new List<V2.App>();
                var desktops = new List<V2.Desktop>();


                Log.Info("Reading hostpools from ARM", "GetWvd2Resources");

                // Host pools are read one subscription at a time, with logging turned off. A
                // failed subscription adds nothing, but its exception is left in _lastException.
                hostPools = await GetRestHostPoolsAsync(false);

                // Every task is started in the loop before any is awaited, so the session-host
                // listings for all host pools run concurrently.
                var taskList = new List<Task<List<V2.SessionHost>>>();
                foreach (var hostPool in OrEmptyIfNull(hostPools))
                {
                    // hostPool.Id is the full ARM id, which GetRestSessionHostsByHostPoolAsync
                    // appends to the management URL.
                    taskList.Add(GetRestSessionHostsByHostPoolAsync(hostPool.Id));
                }
                foreach (var task in taskList)
                {
                    // Awaiting in list order keeps session hosts grouped by host pool in the same
                    // order as hostPools. A failed listing returns null, which becomes an empty
                    // list here.
                    sessionHosts.AddRange(await task ?? new List<V2.SessionHost>());
                }

                // Any failure in the host-pool or session-host calls makes the whole load fail,
                // and Wvd2 then keeps its previous contents rather than holding a partial
                // snapshot.
                if (_lastException != null)
                {
                    Log.Error("An error occured running parallel tasks: " + _lastException.Message, "GetWvd2Resources");
                    return false;
                }

                // Whole lists are swapped in rather than changed in place, so code still
                // enumerating the old lists is not affected.
                Wvd2.Workspaces = workspaces;
                Wvd2.HostPools = hostPools;
                Wvd2.AppGroups = appGroups;
                Wvd2.SessionHosts = sessionHosts;
                Wvd2.Apps = apps;
                Wvd2.Desktops = desktops;
                Wvd2.UserSessions = userSessions;

                return true;
            }
            catch (Exception e)
            {
                // Failures are only logged here; _lastException is not set on this path.
                Log.Error("Cannot get resources from WVD ARM backend: " + e.Message + "\n" + e.StackTrace, "GetWvd2Resources");
                return false;
            }
        }

        /// <summary>
        /// Get all subscriptions and resource groups
        /// </summary>
        /// <returns></returns>
        public static List<RestAzureSubscription> GetRestSubscriptions()
        {
            // Authenticate
            RefreshWvdAuthentication(log: true);

            // The listing follows nextLink paging. If it fails, it returns null and the loop below
            // does nothing, so the method returns null.
            var subscriptions = GetListFromRest<RestAzureSubscription>(
                new HttpRequestMessage(HttpMethod.Get, $"{RessourceMgmtUri}/subscriptions?api-version={ApiManagement}")
                );
            // The null-conditional count logs an empty value when the listing failed.
            Log.Info($"Reading subscriptions. Got {subscriptions?.Count}", "GetRestSubscriptions");

            foreach (var subscription in OrEmptyIfNull(subscriptions))
            {
                // One synchronous request per subscription. A failed request leaves that
                // subscription's RestAzureResourceGroups as null, not an empty list.
                subscription.RestAzureResourceGroups = GetListFromRest<RestAzureResourceGroup>(
                new HttpRequestMessage(HttpMethod.Get, $"{RessourceMgmtUri}/subscriptions/{subscription.subscriptionId}/resourcegroups?api-version={ApiManagement}")
                );
            }
            return subscriptions;
        }

        /// <summary>
        /// Get Hostpools (V2). Uses Azure Resources.
        /// </summary>
        /// <returns></returns>
        public static async Task<List<V2.HostPool>> GetRestHostPoolsAsync(bool log = true)
        {
            var hostpools = new List<V2.HostPool>();
            // The null check is needed because a failed GetRestSubscriptions call stores null in
            // the cache.
            if (_restAzureSubscriptions != null)
                foreach (var subscription in _restAzureSubscriptions)
                {
                    // Subscriptions are awaited one after another, so host pools come back grouped
                    // in subscription order.
                    hostpools.AddRange(await GetRestHostPoolsAsync(subscription.subscriptionId, log));
                }
            return hostpools;
        }

        /// <summary>
        /// Get Hostpools (V2). Uses Azure Resources.
        /// </summary>
        /// <param name="subscription">Subscription id</param>
        /// <returns></returns>
        public static async Task<List<V2.HostPool>> GetRestHostPoolsAsync(string subscription, bool log = true)
        {
            var hostpools = new List<V2.HostPool>();

            // A generic resource listing filtered by resource type returns only basic fields, so
            // each host pool is then fetched again below for its properties.
            var hostPoolsBasic = await GetListFromRestAsync<RestAzureResource>(
                new HttpRequestMessage(HttpMethod.Get, $"{RessourceMgmtUri}/subscriptions/{subscription}/resources?$filter=resourceType eq 'Microsoft.DesktopVirtualization/hostpools'&api-version={ApiManagement}"),
                log
                );
            // When the listing fails it returns null, and this loop then runs zero times.
            foreach (var item in OrEmptyIfNull(hostPoolsBasic))
            {
                // Call API to retrieve details
                var hostpool = await WorkRestResourceFromRestAsync<V2.HostPool>(
                    new HttpRequestMessage(HttpMethod.Get, $"{RessourceMgmtUri}{item.id}?api-version={ApiWvd}"),
                    null,
                    log);
                // A failed detail fetch returns a new, empty HostPool whose Name is null, so this
                // line logs an empty name instead of throwing.
                if (log) Log.Info($"Working on hostpool {hostpool.Name}", "GetRestHostPoolsAsync");

                // Empty HostPool objects from failed fetches are added as well, so the count
                // always equals the number of listed resources.
                hostpools.Add(hostpool);
            }
            return hostpools;
        }

        /// <summary>
        /// Get Session hosts (V2). Uses Azure Resources.
        /// </summary>
        /// <param name="id">Areal resource id of hostpool</param>
        /// <returns></returns>
        public static async Task<List<V2.SessionHost>> GetRestSessionHostsByHostPoolAsync(string id, bool log = true)
        {
            // id is a full host pool ARM id, for example
            // /subscriptions/s/resourceGroups/rg/providers/Microsoft.DesktopVirtualization/hostpools/hp,
            // and the paging helper follows nextLink until all session hosts are read. Returns
            // null on failure.
            var desktops = await GetListFromRestAsync<V2.SessionHost>(
                new HttpRequestMessage(HttpMethod.Get, $"{RessourceMgmtUri}{id}/sessionHosts?api-version={ApiWvd}"),
                log
                );
            if (log) Log.Info($"Working on session hosts. Session host count: {desktops?.Count}", "GetRestSessionHostsByHostPoolAsync");
            return desktops;
        }

        /// <summary>
        /// Update session host (V2)
        /// </summary>
        public static V2.SessionHost PutRestSessionHost(V2.SessionHost sessionHost, bool log = true)
        {
            if (log) Log.Info("Working on session host " + sessionHost?.Name, "PutRestSessionHost");
            // Sends the whole serialized session host as the PATCH body and returns the resource
            // as the server answers it. On failure it returns a new, empty SessionHost, so callers
            // can tell failure apart by a null Id.
            return WorkRestResourceFromRest<V2.SessionHost>(
                new HttpRequestMessage(new HttpMethod("PATCH"), $"{RessourceMgmtUri}{sessionHost.Id}?api-version={ApiWvd}"),
                sessionHost,
                log
                );
        }

        /// <summary>
        /// Get host pool (V2)
        /// </summary>
        public static V2.HostPool GetRestHostPool(V2.HostPool hostPool, bool log = true)
        {
            if (log) Log.Info("Reading host pool " + hostPool?.Name, "GetRestHostPool");
            // Re-reads a single host pool by its ARM id; with a null body no content is sent.
            // Returns an empty HostPool on failure.
            return WorkRestResourceFromRest<V2.HostPool>(
                new HttpRequestMessage(HttpMethod.Get, $"{RessourceMgmtUri}{hostPool.Id}?api-version={ApiWvd}"),
                null,
                log
                );
        }


        /// <summary>
        /// Get session host (V2)
        /// </summary>
        public static V2.SessionHost GetRestSessionHost(V2.SessionHost sessionHost, bool log = true)
        {
            if (log) Log.Info("Reading session host " + sessionHost?.Name, "GetRestSessionHost");
            // Re-reads a single session host by its ARM id; returns an empty SessionHost on
            // failure.
            return WorkRestResourceFromRest<V2.SessionHost>(
                new HttpRequestMessage(HttpMethod.Get, $"{RessourceMgmtUri}{sessionHost.Id}?api-version={ApiWvd}"),
                null,
                log
                );
        }

        /// <summary>
        /// Get a REST client using latest REST-library.
        /// Alternative account support
        /// </summary> 
        public static void GetRestClient()
        {
            try
            {
                // Builds a client with the Azure management SDK instead of the hand-made HTTP
                // calls used by the rest of the file.
                var credentialEnvironment = AzureEnvironment.AzureGlobalCloud;
                AzureCredentials credentials;
                // An empty alternative app id selects the primary service principal; otherwise all
                // three alternative values are used together.
                if (string.IsNullOrEmpty(AzResAlternativeAppId))
#pragma warning disable CS0618 // Type or member is obsolete
                    credentials = SdkContext.AzureCredentialsFactory.FromServicePrincipal(AppId, AppSecret, TenantId, credentialEnvironment);
#pragma warning restore CS0618 // Type or member is obsolete
                else
                    credentials = SdkContext.AzureCredentialsFactory.FromServicePrincipal(AzResAlternativeAppId, AzResAlternativeAppSecret, AzResAlternativeTenantId, credentialEnvironment);

                // The RestClient built here is not stored in any field.
                RestClient
                  .Configure()
                  .WithEnvironment(AzureEnvironment.AzureGlobalCloud)
                  .WithLogLevel(HttpLoggingDelegatingHandler.Level.Basic)
                  .WithCredentials(credentials)
                  .Build();
            }
            catch (Exception e)
            {
                // Failures are only logged; _lastException is left as it is.
                Log.Error("Can not connect to Azure with service principal: " + e.Message, "GetRestClient");
            }
        }


        /// <summary>
        /// Handle any list from service (and normalizing nextlink stuff).
        /// To future developer: Sorry about how this function looks :-(  
        /// </summary>
        private static List<T> GetListFromRest<T>(HttpRequestMessage httpRequestMessage, bool log = true)
        {
            // Returns null on any failure, never a partial list, even when earlier pages were
            // already read.
            try
            {
                // Authenticate
                RefreshWvdAuthentication(log: true);

                // Collects the raw items of every page; nextLink is copied from each page so the
                // loop knows whether another page follows.
                var valueObject = new RestRootValue();
                valueObject.value = new List<object>();

                // A do-while is used so the first page is always fetched; the loop ends when a
                // page has no nextLink.
                do
                {
                    // A new HttpClient is created for each page and disposed after it.
                    using (var httpClient = new HttpClient())
                    {
                        // The token is read again for each page, which is why authentication is
                        // refreshed before the loop starts.
                        httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _accessTokenV2.Token);
                        // Blocks on the asynchronous send;
                        // HttpCompletionOption.ResponseHeadersRead returns once the headers
                        // arrive, and the body is read on the next line.
                        var response = httpClient.SendAsync(httpRequestMessage, HttpCompletionOption.ResponseHeadersRead, new System.Threading.CancellationToken()).GetAwaiter().GetResult();
                        // The status code is not checked. An error body has no value array, so
                        // AddRange below throws ArgumentNullException and the catch returns null.
                        string payload = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                        // Items arrive as untyped objects (JSON tokens in Newtonsoft) and are
                        // mapped to T only after all pages are in.
                        var root = JsonConvert.DeserializeObject<RestRootValue>(payload);
                        valueObject.value.AddRange(root.value);
                        valueObject.nextLink = root.nextLink;
                        // An HttpRequestMessage can be sent only once, so a new one is built for
                        // the next page. On the last page nextLink is null, the loop ends, and
                        // this last message is never sent.
                        httpRequestMessage = new HttpRequestMessage(httpRequestMessage.Method, valueObject.nextLink);
                    }
                } while (valueObject.nextLink != null);
                // Each JSON token is serialized back to text with ToString and deserialized as T.
                // For example, two pages with 100 and 3 items give a list of 103 T objects.
                return valueObject.value.Select(item => JsonConvert.DeserializeObject<T>(item.ToString())).ToList();
            }
            catch (Exception e)
            {
                // The log flag only silences the error message; the exception is always recorded.
                if (log) Log.Error("Error while reading data directly from the Azure REST-api: " + e.Message, "GetListFromRest");
                // Recording the exception lets GetWvd2Resources notice failures that only show up
                // here as a null result.
                _lastException = e;
                return null;
            }
        }
        /// <summary>
        /// Asynchronous twin of GetListFromRest with the same paging, error handling and
        /// null-on-failure result. Authentication is still refreshed synchronously before the first
        /// page.
        /// </summary>
        private static async Task<List<T>> GetListFromRestAsync<T>(HttpRequestMessage httpRequestMessage, bool log = true)
        {
            try
            {
                // Authenticate
                RefreshWvdAuthentication(log: true);

                // Holds the items of all pages until the last nextLink is null.
                var valueObject = new RestRootValue();
                valueObject.value = new List<object>();

                do
                {
                    using (var httpClient = new HttpClient())
                    {
                        httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _accessTokenV2.Token);

                        // Awaited rather than blocked on, so many calls can run at once, as in the
                        // session-host fan-out of GetWvd2Resources.
                        var response = await httpClient.SendAsync(httpRequestMessage, HttpCompletionOption.ResponseHeadersRead, new System.Threading.CancellationToken());
                        string payload = await response.Content.ReadAsStringAsync();

                        var root = JsonConvert.DeserializeObject<RestRootValue>(payload);
                        valueObject.value.AddRange(root.value);
                        valueObject.nextLink = root.nextLink;
                        // A fresh message is needed for each page because a sent
                        // HttpRequestMessage cannot be reused.
                        httpRequestMessage = new HttpRequestMessage(httpRequestMessage.Method, valueObject.nextLink);
                    }
                } while (valueObject.nextLink != null);
                // The raw tokens are mapped to T only after every page has arrived.
                return valueObject.value.Select(item => JsonConvert.DeserializeObject<T>(item.ToString())).ToList();
            }
            catch (Exception e)
            {
                if (log) Log.Error("Error while reading data directly from the Azure REST-api: " + e.Message, "GetListFromRestAsync");
                _lastException = e;
                return null;
            }
        }

        /// <summary>
        /// Handle any service
        /// </summary>
        private static T WorkRestResourceFromRest<T>(HttpRequestMessage httpRequestMessage, object obj, bool log = true) where T : new()
        {
            // On failure returns false when T is bool, and otherwise a new T() built by the new()
            // constraint, so callers receive an empty object rather than null.
            try
            {
                // Authenticate/re-authenticate if necessary
                RefreshWvdAuthentication(log: true);
                // The using declaration disposes the client when the method returns, including
                // from the catch block.
                using var httpClient = new HttpClient();
                httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _accessTokenV2.Token);

                // A body is added only when an object is passed, so GET calls pass null and send
                // no content; otherwise the object is sent as UTF-8 JSON.
                if (obj != null)
                    httpRequestMessage.Content = new StringContent(JsonConvert.SerializeObject(obj), Encoding.UTF8, "application/json");

                // Blocks on the asynchronous send.
                var response = httpClient.SendAsync(httpRequestMessage, HttpCompletionOption.ResponseHeadersRead, new System.Threading.CancellationToken()).GetAwaiter().GetResult();

                // The body is read before the status check so that an error body can go into the
                // exception text.
                string s = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();

                // Check for success (Http code 200-299
                if (!response.IsSuccessStatusCode)
                    throw new WebException(response.StatusCode.ToString() + " - " + s);


                // When T is bool the caller only wants to know whether the call succeeded, so true
                // is returned and the body is not parsed. ChangeType boxes the value so that it
                // can be cast to T.
                if (typeof(T) == typeof(bool))
                    return (T)Convert.ChangeType(true, typeof(T));
                // An empty success body deserializes to null, which is passed on to the caller as
                // is.
                return JsonConvert.DeserializeObject<T>(s);
            }
            catch (Exception e)
            {
                // Non-2xx answers reach this block as a WebException whose message is the status
                // code name, a dash and the response body.
                if (log) Log.Error("Error while reading data directly from the Azure REST-API\n " + e.Message, "WorkRestResourceFromRest");
                _lastException = e;
                // bool callers get false as the failure signal.
                if (typeof(T) == typeof(bool))
                    return (T)Convert.ChangeType(false, typeof(T));
                // For resource types the result is an object whose properties are all defaults, so
                // Id and Name are null.
                return new T();
            }
        }

        /// <summary>
        /// Handle any service
        /// </summary>
        private static async Task<T> WorkRestResourceFromRestAsync<T>(HttpRequestMessage httpRequestMessage, object obj, bool log = true) where T : new()
        {
            // Asynchronous twin of WorkRestResourceFromRest with the same body handling, status
            // check and fallback results.
            try
            {
                // Authenticate
                RefreshWvdAuthentication(log: true);
                // Disposed when the method ends, after the response has been read.
                using var httpClient = new HttpClient();
                httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _accessTokenV2.Token);

                // Only calls that pass an object send a JSON body.
                if (obj != null)
                    httpRequestMessage.Content = new StringContent(JsonConvert.SerializeObject(obj), Encoding.UTF8, "application/json");

                // Awaited, so several detail fetches can be in flight from different callers.
                var response = await httpClient.SendAsync(httpRequestMessage, HttpCompletionOption.ResponseHeadersRead, new System.Threading.CancellationToken());
                string s = await response.Content.ReadAsStringAsync();

                // Check for success (Http code 200-299
                if (!response.IsSuccessStatusCode)
                    throw new WebException(response.StatusCode.ToString() + " - " + s);

                // bool success is reported without parsing the body.
                if (typeof(T) == typeof(bool))
                    return (T)Convert.ChangeType(true, typeof(T));

                // Deserializes the successful body straight into T.
                return JsonConvert.DeserializeObject<T>(s);
            }
            catch (Exception e)
            {
                // The same WebException text as the synchronous version reaches the log.
                if (log) Log.Error("Error while reading data directly from the Azure REST-API\n " + e.Message, "WorkRestResourceFromRestAsync");
                _lastException = e;
                // false signals failure to bool callers.
                if (typeof(T) == typeof(bool))
                    return (T)Convert.ChangeType(false, typeof(T));

                // Empty fallback objects let loops such as the one in GetRestHostPoolsAsync go on
                // without null checks.
                return new T();
            }
        }

        /// <summary>
        /// An ARM id starts with '/', so splitting it gives an empty first element. For
        /// "/subscriptions/abc/resourceGroups/rg" the parts are "", "subscriptions", "abc",
        /// "resourceGroups", "rg", so index 2 is the subscription id.
        /// </summary>
        private static string GetSubscriptionIdFromResourceId(string id)
        {
            string[] returnvalues = id?.Split('/');
            // Ids with fewer than three parts, and null ids, give an empty string instead of an
            // index error.
            if (returnvalues == null || returnvalues.Length <= 2)
                return "";
            return returnvalues[2];
        }

        /// <summary>
        /// Index 4 is the resource group name in an id of the form
        /// /subscriptions/s/resourceGroups/rg/...; ids with five parts or fewer give an empty
        /// string.
        /// </summary>
        public static string GetResourceGroupNameFromResourceId(string id)
        {
            string[] returnvalues = id?.Split('/');
            if (returnvalues == null || returnvalues.Length <= 4)
                return "";
            return returnvalues[4];
        }

        /// <summary>
        /// Rebuilds only the resource-group prefix of any ARM id. Missing parts become empty
        /// strings, so a short id gives an incomplete path instead of an error.
        /// </summary>
        public static string GetResourceGroupPathFromResourceId(string id)
        {
            return $"/subscriptions/{GetPartOfId(id, 2)}/resourcegroups/{GetPartOfId(id, 4)}";
        }
        /// <summary>
        /// Index 8 holds the host pool name in a host pool id and in any child id below it, such as
        /// a session host or user session, so all of them reduce to the parent host pool path.
        /// </summary>
        public static string GetHostPoolPathFromResourceId(string id)
        {
            return $"/subscriptions/{GetPartOfId(id, 2)}/resourceGroups/{GetPartOfId(id, 4)}/providers/Microsoft.DesktopVirtualization/hostpools/{GetPartOfId(id, 8)}";
        }
        /// <summary>
        /// Index 8 holds the application group name in an app group id and in its application and
        /// desktop child ids.
        /// </summary>
        public static string GetAppGroupPathFromResourceId(string id)
        {
            return $"/subscriptions/{GetPartOfId(id, 2)}/resourceGroups/{GetPartOfId(id, 4)}/providers/Microsoft.DesktopVirtualization/applicationgroups/{GetPartOfId(id, 8)}";
        }

        /// <summary>
        /// Get a part of an ARM id without having parse the whole string.
        /// </summary>
        /// <param name="inputString">An ARM id, or any string with the "/" delimiter</param>
        /// <param name="i">Index</param>
        /// <returns>The string element</returns>
        private static string GetPartOfId(string inputString, int i)
        {
            // Splits the whole string on every call. For
            // "/subscriptions/s/resourceGroups/rg/providers/Microsoft.DesktopVirtualization/hostpools/hp/sessionhosts/vm1"
            // the indices give 2=s, 4=rg, 6=Microsoft.DesktopVirtualization, 8=hp and 10=vm1.
            string[] returnvalues = inputString?.Split('/');
            // Any index past the end gives an empty string; for example i = 8 on an id with 8
            // parts (indices 0 to 7) returns "".
            if (returnvalues == null || i + 1 > returnvalues.Length)
                return "";
            return returnvalues[i];
        }


        /// <summary>
        /// Looks up the name in the cached subscription list, so it depends on GetRestSubscriptions
        /// having filled _restAzureSubscriptions.
        /// </summary>
        public static string GetSubscriptionNameFromResourceId(string id)
        {
            string subscriptionId = GetSubscriptionIdFromResourceId(id);
            // Returns "-" when no cached subscription has that id, including when the id is too
            // short and the derived id is "".
            return _restAzureSubscriptions.FirstOrDefault(n => n.subscriptionId == subscriptionId)?.displayName ?? "-";
        }

        /// <summary>
        /// Compare two Azure Locations.
        /// </summary>
        /// <param name="a">Location 1</param>
        /// <param name="b">Location 2</param>
        /// <returns>True if they match. False if not.</returns>
        public static bool CompareLocations(string a, string b)
        {
            // Spaces are removed and case is ignored, so "West Europe" and "westeurope" compare as
            // equal. Both arguments must not be null.
            return string.Compare(a.Replace(" ", ""), b.Replace(" ", ""), StringComparison.InvariantCultureIgnoreCase) == 0;
        }

        /// <summary>
        /// To easier support NULL values in foreach (REST calls may return NULL instead of a list).
        /// </summary>
        private static IEnumerable<T> OrEmptyIfNull<T>(IEnumerable<T> source) => source ?? Enumerable.Empty<T>();


        /// <summary>
        /// Common function to refresh the authentication for Azure Resource Manager.
        /// Uses the service principal (app registration with rights to WVD) client secret grant.
        /// </summary>
        public static void RefreshWvdAuthentication(bool log = true)
        {
            // Errors are logged and stored in _lastException but never thrown. After a failure the
            // old token stays in place, and the next caller tries again.
            try
            {
                // ExpiresOn is in Unix seconds; a missing token counts as 0 and is therefore
                // expired.
                var expTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(_accessTokenV2?.ExpiresOn ?? 0);
                // The token is renewed 10 minutes before it expires, so a token fetched here stays
                // usable through a long run of calls. When it is still valid, the method does no
                // network work.
                if (expTime.AddMinutes(-10) < DateTime.UtcNow)
                {
                    // Tenant-specific token endpoint that takes a resource parameter, which
                    // matches the resource field in the form body below.
                    string url = $"https://login.microsoftonline.com/{TenantId}/oauth2/token";
                    // Management: https://management.core.windows.net/
                    StringContent paramContent = new StringContent(
                        $"resource=https://management.core.windows.net%2F&client_id={AppId}&client_secret={WebUtility.UrlEncode(AppSecret)}&grant_type=client_credentials",  // Service principal client secret grant
                        System.Text.Encoding.UTF8, "application/x-www-form-urlencoded");

                    // One HttpClient per refresh, disposed at the end of the block.
                    using var request = new HttpClient();

                    // The token response is deserialized into AccessToken, and its expires_on
                    // value becomes the new expiry checked above. If the answer has no expires_on,
                    // ExpiresOn stays 0 and the next call refreshes again.
                    _accessTokenV2 = JsonConvert.DeserializeObject<AccessToken>(
                        request.PostAsync(url, paramContent).GetAwaiter().GetResult().Content.ReadAsStringAsync().GetAwaiter().GetResult());

                    // The logged time uses the same epoch conversion as the expiry check.
                    if (log) Log.Info($"Refreshing authentication token. Now valid to {(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(_accessTokenV2.ExpiresOn))}", "RefreshWvdAuthentication");
                }
            }
            catch (Exception e)
            {
                // _lastException is set, so a failed refresh also fails any check that
                // GetWvd2Resources runs afterwards.
                Log.Error("Cannot refresh authentication for WVD V2: " + e.Message, "RefreshWvdAuthentication");
                _lastException = e;
            }
        }

        /// <summary>
        /// Common function to refresh the authentication for Graph (AAD).
        /// </summary>
        public static void RefreshGraphAuthentication(bool log = true)
        {
            // Works like RefreshWvdAuthentication but fills the Graph token and uses a 5-minute
            // margin instead of 10.
            try
            {
                // A missing or reset Graph token counts as expiring at the epoch, so it is always
                // refreshed.
                var expTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(_accessTokenGraph?.ExpiresOn ?? 0);
                // Renewed 5 minutes before expiry, for example at 11:55 UTC for a token expiring
                // at 12:00 UTC.
                if (expTime.AddMinutes(-5) < DateTime.UtcNow)
                {
                    // Same tenant endpoint and service principal as for Resource Manager; only the
                    // resource value in the body differs.
                    string url = $"https://login.microsoftonline.com/{TenantId}/oauth2/token";
                    StringContent paramContent = new StringContent(
                        $"resource=https://graph.microsoft.com&client_id={AppId}&client_secret={WebUtility.UrlEncode(AppSecret)}&grant_type=client_credentials",  // Service principal client secret grant
                        System.Text.Encoding.UTF8, "application/x-www-form-urlencoded");

                    // Disposed when the refresh block ends.
                    using var request = new HttpClient();
                    // Replaces the Graph token only; the Resource Manager token is not touched.
                    _accessTokenGraph = JsonConvert.DeserializeObject<AccessToken>(
                        request.PostAsync(url, paramContent).GetAwaiter().GetResult().Content.ReadAsStringAsync().GetAwaiter().GetResult());

                    if (log) Log.Info($"Refreshing authentication token. Now valid to {(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(_accessTokenGraph.ExpiresOn))}", "RefreshGraphAuthentication");
                }
            }
            catch (Exception e)
            {
                // Failures are logged and recorded in the shared error field like all other REST
                // errors.
                Log.Error("Cannot refresh authentication for Graph: " + e.Message, "RefreshGraphAuthentication");
                _lastException = e;
            }
        }


        /// <summary>
        /// Generates deterministic GUID for a given object.
        /// </summary>
        /// <returns>GUID</returns>
        public static Guid GetMd5HashAsGuid(string text)
        {
            // Guid.Parse accepts the 8-4-4-4-12 hex string from GetMd5Hash. The same text always
            // gives the same GUID, and because of the lower-casing, so does the same text in
            // another case.
            return Guid.Parse(GetMd5Hash(text));
        }

        /// <summary>
        /// Produces MD5 hash, which is shown in a GUID-ish format for deterministic purposes
        /// </summary>
        /// <returns>GUID as string</returns>
        public static string GetMd5Hash(string text)
        {
            // text must not be null or empty. For that input GetMd5HashCode returns an empty
            // string, and the Substring calls below throw ArgumentOutOfRangeException.
            var hashString = GetMd5HashCode(text);
            // BitConverter gives 16 bytes as "AB-CD-..." (47 characters); removing the dashes
            // leaves 32 hex characters.
            hashString = hashString.Replace("-", "");
            // Splits the 32 hex characters into groups of 8, 4, 4, 4 and 12, the layout Guid.Parse
            // accepts.
            hashString = hashString.Substring(0, 8) + "-" + hashString.Substring(8, 4) + "-" + hashString.Substring(12, 4) + "-" + hashString.Substring(16, 4) + "-" + hashString.Substring(20, 12);
            return hashString;
        }

        /// <summary>
        /// Helper function to work with the object model in ARM which is mostly about GUIDs.
        /// </summary>
        public static string GetMd5HashCode(string text)
        {
            // Null or empty input returns an empty string instead of a hash.
            if (text == null || text.Length == 0)
                return string.Empty;

            // A new MD5 provider is created for each call.
            MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();

            // Input is lower-cased before hashing, so ids that differ only in case, such as
            // "resourceGroups" and "resourcegroups", hash to the same value.
            byte[] bytes = System.Text.Encoding.Default.GetBytes(text.ToLower());
            // Returns upper-case hex byte pairs joined by dashes.
            return BitConverter.ToString(md5.ComputeHash(bytes));
        }

        /// <summary>
        /// For simpler cloning of objects.
        /// </summary>
        public static T DeepCopy<T>(T obj)
        {
            // Deep copy by JSON round-trip: properties marked JsonIgnore are not copied and return
            // to their defaults, for example UserSession.IsChecked becomes false. Computed
            // properties are recalculated from the copied fields.
            return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(obj));
        }

        /// <summary>
        /// Basic fields of a generic ARM resource listing, used only to get each host pool id
        /// before its detail fetch.
        /// </summary>
        public class RestAzureResource
        {
            public string id { get; set; }
            public string name { get; set; }
            public string type { get; set; }
            public string location { get; set; }
            public string managedBy { get; set; }
            public string kind { get; set; }
        }

        /// <summary>
        /// Subscription as returned by the subscription listing. Lower-case property names match
        /// the JSON fields without attributes.
        /// </summary>
        public class RestAzureSubscription
        {
            public string id { get; set; }
            public string authorizationSource { get; set; }
            public string subscriptionId { get; set; }
            public string tenantId { get; set; }
            public string displayName { get; set; }
            public string state { get; set; }
            /// <summary>
            /// Filled by a second request per subscription in GetRestSubscriptions; null when that
            /// request failed.
            /// </summary>
            public List<RestAzureResourceGroup> RestAzureResourceGroups { get; set; }
        }
        /// <summary>
        /// Resource group entry from the per-subscription resource-group listing.
        /// </summary>
        public class RestAzureResourceGroup
        {
            public string id { get; set; }
            public string name { get; set; }
            public string type { get; set; }
            public string location { get; set; }
        }

        /// <summary>
        /// Generic root level HTTP answer type.
        /// </summary>
        public class RestRootValue
        {
            /// <summary>
            /// URL of the next page. The paging helpers stop when it is null.
            /// </summary>
            public string nextLink { get; set; }
            /// <summary>
            /// Items of one page, kept untyped until all pages are collected.
            /// </summary>
            public List<object> value { get; set; }
        }

        /// <summary>
        /// In-memory representation of resources in WVD
        /// Will be populated from API calls.
        /// </summary>
        public class Wvd2Environment
        {
            /// <summary>
            /// Every list starts empty so that readers such as CalculatedSessionCount can enumerate
            /// before the first load finishes.
            /// </summary>
            public List<V2.Workspace> Workspaces { get; set; } = new List<V2.Workspace>();
            public List<V2.HostPool> HostPools { get; set; } = new List<V2.HostPool>();
            public List<V2.AppGroup> AppGroups { get; set; } = new List<V2.AppGroup>();
            public List<V2.App> Apps { get; set; } = new List<V2.App>();
            public List<V2.Desktop> Desktops { get; set; } = new List<V2.Desktop>();
            public List<V2.SessionHost> SessionHosts { get; set; } = new List<V2.SessionHost>();
            public List<V2.UserSession> UserSessions { get; set; } = new List<V2.UserSession>();
        }

        /// <summary>
        /// Namespace for new entities in April 2020.
        /// </summary>
        public class V2
        {
            /// <summary>
            /// Workspace resource shape. In this file it is only assigned as an empty list by
            /// GetWvd2Resources.
            /// </summary>
            public class Workspace
            {
                /// <summary>
                /// Clone
                /// </summary>
                public V2.Workspace Clone()
                {
                    // Copies by JSON round-trip, so the LocationAndId value is recalculated on the
                    // copy.
                    return DeepCopy(this);
                }

                [JsonProperty("name")]
                public string Name { get; set; }

                [JsonProperty("id")]
                public string Id { get; set; }

                [JsonProperty("type")]
                public string Type { get; set; }

                [JsonProperty("location")]
                public string Location { get; set; }

                [JsonProperty("kind")]
                public dynamic Kind { get; set; }

                /// <summary>
                /// Display text made of location and id; ignored in JSON, so it is neither sent to
                /// nor read from the API.
                /// </summary>
                [JsonIgnore]
                public string LocationAndId { get { return $"{this.Location} : {this.Id}"; } }

                [JsonProperty("properties")]
                public WorkSpaceProperties Properties { get; set; }

                public class WorkSpaceProperties
                {
                    [JsonProperty("description")]
                    public dynamic Description { get; set; }

                    [JsonProperty("friendlyName")]
                    public dynamic FriendlyName { get; set; }

                    [JsonProperty("applicationGroupReferences")]
                    public string[] ApplicationGroupReferences { get; set; }
                }
            }

            /// <summary>
            /// Host pool as returned by the WVD api-version detail fetch. The GUID and name
            /// properties below are derived from Id.
            /// </summary>
            public class HostPool
            {
                /// <summary>
                /// Clone
                /// </summary>
                public V2.HostPool Clone()
                {
                    return DeepCopy(this);
                }

                [JsonProperty("name")]
                public string Name { get; set; }

                [JsonProperty("id")]
                public string Id { get; set; }

                [JsonProperty("type")]
                public string Type { get; set; }

                [JsonProperty("location")]
                public string Location { get; set; }

                [JsonProperty("kind")]
                public dynamic Kind { get; set; }

                /// <summary>
                /// Hash of "subscription/resourceGroup/hostPool" taken from the id.
                /// SessionHost.HostPoolId, UserSession.HostPoolId and AppGroup.HostPoolId hash the
                /// same three parts, so equal GUIDs link the objects. An empty HostPool with a null
                /// Id hashes "//".
                /// </summary>
                [JsonIgnore]
                public Guid HostPoolId { get { return WVD.GetMd5HashAsGuid(WVD.GetPartOfId(this.Id, 2) + "/" + WVD.GetPartOfId(this.Id, 4) + "/" + WVD.GetPartOfId(this.Id, 8)); } }

                /// <summary>
                /// Resource group and host pool name joined with a dot, for example "rg.hp";
                /// SessionHost.FullHostPoolName builds the same text.
                /// </summary>
                [JsonIgnore]
                public string FullHostPoolName { get { return WVD.GetPartOfId(this.Id, 4) + "." + WVD.GetPartOfId(this.Id, 8); } }

                [JsonIgnore]
                public string LocationAndId { get { return $"{this.Location} : {this.Id}"; } }

                /// <summary>
                /// Counts user sessions in the shared Wvd2 snapshot whose id gives the same host
                /// pool GUID, so the result depends on the last load.
                /// </summary>
                [JsonIgnore]
                public int? CalculatedSessionCount { get { return Wvd2.UserSessions.Where(n => n.HostPoolId == this.HostPoolId)?.Count(); } }

                /// <summary>
                /// Compares with Persistent, so a host pool without properties or load balancer
                /// type gives false, not null.
                /// </summary>
                [JsonIgnore]
                public bool? Persistent { get { return this?.Properties?.LoadBalancerType == SessionHostLoadBalancingAlgorithm.Persistent; } }

                [JsonProperty("properties")]
                public HostPoolProperties Properties { get; set; }

                public class HostPoolProperties
                {
                    [JsonProperty("friendlyName")]
                    public dynamic FriendlyName { get; set; }

                    [JsonProperty("description")]
                    public string Description { get; set; }

                    /// <summary>
                    /// StringEnumConverter reads and writes enum names such as "Pooled" instead of
                    /// numbers.
                    /// </summary>
                    [JsonProperty("hostPoolType")]
                    [JsonConverter(typeof(StringEnumConverter))]
                    public HostPoolType HostPoolType { get; set; }

                    [JsonProperty("personalDesktopAssignmentType")]
                    [JsonConverter(typeof(StringEnumConverter))]
                    public PersonalDesktopAssignmentType? PersonalDesktopAssignmentType { get; set; }

                    [JsonProperty("applicationGroupReferences")]
                    public string[] ApplicationGroupReferences { get; set; }

                    [JsonProperty("customRdpProperty")]
                    public string CustomRdpProperty { get; set; }

                    /// <summary>
                    /// Non-nullable, so a missing value deserializes as 0.
                    /// </summary>
                    [JsonProperty("maxSessionLimit")]
                    public long MaxSessionLimit { get; set; }

                    /// <summary>
                    /// Nullable, so a missing loadBalancerType stays null; Persistent then reports
                    /// false.
                    /// </summary>
                    [JsonProperty("loadBalancerType")]
                    [JsonConverter(typeof(StringEnumConverter))]
                    public SessionHostLoadBalancingAlgorithm? LoadBalancerType { get; set; }

                    [JsonProperty("validationEnvironment")]
                    public bool? ValidationEnvironment { get; set; }

                    [JsonProperty("ring")]
                    public int? Ring { get; set; }

                    [JsonProperty("registrationInfo")]
                    public RegistrationInfo RegistrationInfo { get; set; }

                    [JsonProperty("vmTemplate")]
                    public string VmTemplate { get; set; }
                }
            }

            /// <summary>
            /// Registration details nested in host pool properties.
            /// </summary>
            public class RegistrationInfo
            {
                [JsonProperty("expirationTime")]
                public DateTime? ExpirationTime { get; set; }

                [JsonProperty("token")]
                public string Token { get; set; }

                [JsonProperty("resetToken")]
                public bool ResetToken { get; set; }

                [JsonProperty("registrationTokenOperation")]
                public string RegistrationTokenOperation { get; set; }
            }


            /// <summary>
            /// Application group shape. Its own GUID comes from its id, and its host pool link
            /// comes from HostPoolArmPath.
            /// </summary>
            public class AppGroup
            {
                /// <summary>
                /// Clone
                /// </summary>
                public V2.AppGroup Clone()
                {
                    return DeepCopy(this);
                }

                [JsonProperty("name")]
                public string Name { get; set; }

                [JsonProperty("id")]
                public string Id { get; set; }

                [JsonProperty("type")]
                public string Type { get; set; }

                [JsonProperty("location")]
                public string Location { get; set; }

                [JsonProperty("kind")]
                public string Kind { get; set; }

                [JsonIgnore]
                public string LocationAndId { get { return $"{this.Location} : {this.Id}"; } }

                /// <summary>
                /// Hash of subscription, resource group and app group name; App.AppGroupId and
                /// Desktop.AppGroupId give the same GUID for their parent group.
                /// </summary>
                [JsonIgnore]
                public Guid AppGroupId { get { return WVD.GetMd5HashAsGuid(WVD.GetPartOfId(this.Id, 2) + "/" + WVD.GetPartOfId(this.Id, 4) + "/" + WVD.GetPartOfId(this.Id, 8)); } }

                /// <summary>
                /// Uses the host pool's ARM path rather than the group's own id, so it equals
                /// HostPool.HostPoolId of the referenced pool. With no properties, all parts are
                /// empty and "//" is hashed.
                /// </summary>
                [JsonIgnore]
                public Guid HostPoolId { get { return WVD.GetMd5HashAsGuid(WVD.GetPartOfId(this.Properties?.HostPoolArmPath, 2) + "/" +WVD.GetPartOfId(this.Properties?.HostPoolArmPath, 4) + "/" +WVD.GetPartOfId(this.Properties?.HostPoolArmPath, 8)); } }

                [JsonProperty("properties")]
                public AppGroupProperties Properties { get; set; }

                public class AppGroupProperties
                {
                    [JsonProperty("hostPoolArmPath")]
                    public string HostPoolArmPath { get; set; }

                    [JsonProperty("workspaceArmPath")]
                    public string WorkspaceArmPath { get; set; }
                    
                    [JsonProperty("description")]
                    public string Description { get; set; }

                    [JsonProperty("friendlyName")]
                    public string FriendlyName { get; set; }

                    /// <summary>
                    /// Has no StringEnumConverter; Newtonsoft still reads enum names such as
                    /// "RemoteApp" from strings when deserializing.
                    /// </summary>
                    [JsonProperty("applicationGroupType")]
                    public AppGroupResource ApplicationGroupType { get; set; }
                }
            }

            /// <summary>
            /// Published application inside an application group.
            /// </summary>
            public class App
            {
                /// <summary>
                /// Clone
                /// </summary>
                public V2.App Clone()
                {
                    return DeepCopy(this);
                }

                [JsonProperty("name")]
                public string Name { get; set; }

                [JsonProperty("id")]
                public string Id { get; set; }

                [JsonProperty("type")]
                public string Type { get; set; }

                /// <summary>
                /// In an application id, index 8 is the application group name, so this hash points
                /// at the owning AppGroup.
                /// </summary>
                [JsonIgnore]
                public Guid AppGroupId { get { return WVD.GetMd5HashAsGuid(WVD.GetPartOfId(this.Id, 2) + "/" + WVD.GetPartOfId(this.Id, 4) + "/" + WVD.GetPartOfId(this.Id, 8)); } }

                /// <summary>
                /// Name has the form "group/app", so the part after the first '/' is returned, for
                /// example "ag/notepad" gives "notepad". A name without '/' or a null name gives
                /// "unknown".
                /// </summary>
                [JsonIgnore]
                public string ShortName { get { return ((this.Name??"").Split('/')?.Length > 1) ? this.Name.Split('/')[1] : "unknown"; } }

                [JsonProperty("properties")]
                public AppProperties Properties { get; set; }

                public class AppProperties
                {
                    [JsonProperty("appAlias")]
                    public string AppAlias { get; set; }

                    [JsonProperty("description")]
                    public string Description { get; set; }

                    [JsonProperty("friendlyName")]
                    public string FriendlyName { get; set; }

                    [JsonProperty("filePath")]
                    public string FilePath { get; set; }

                    [JsonProperty("commandLineSetting")]
                    public CommandLineSetting CommandLineSetting { get; set; }

                    [JsonProperty("commandLineArguments")]
                    public string CommandLineArguments { get; set; }
                    [JsonProperty("showInPortal")]
                    public bool ShowInPortal { get; set; }

                    [JsonProperty("iconPath")]
                    public string IconPath { get; set; }

                    [JsonProperty("iconIndex")]
                    public long IconIndex { get; set; }

                    [JsonProperty("iconHash")]
                    public string IconHash { get; set; }

                    [JsonProperty("iconContent")]
                    public string IconContent { get; set; }
                }
            }

            /// <summary>
            /// Desktop resource inside an application group.
            /// </summary>
            public class Desktop
            {
                /// <summary>
                /// Clone
                /// </summary>
                public V2.Desktop Clone()
                {
                    return DeepCopy(this);
                }

                [JsonProperty("name")]
                public string Name { get; set; }

                [JsonProperty("id")]
                public string Id { get; set; }

                [JsonProperty("type")]
                public string Type { get; set; }

                /// <summary>
                /// Index 8 of a desktop id is the application group name, which links it to
                /// AppGroup.AppGroupId.
                /// </summary>
                [JsonIgnore]
                public Guid AppGroupId { get { return WVD.GetMd5HashAsGuid(WVD.GetPartOfId(this.Id, 2) + "/" + WVD.GetPartOfId(this.Id, 4) + "/" + WVD.GetPartOfId(this.Id, 8)); } }

                [JsonProperty("properties")]
                public DesktopProperties Properties { get; set; }

                public class DesktopProperties
                {
                    [JsonProperty("description")]
                    public string Description { get; set; }

                    [JsonProperty("friendlyName")]
                    public string FriendlyName { get; set; }

                    [JsonProperty("iconHash")]
                    public string IconHash { get; set; }

                    [JsonProperty("iconContent")]
                    public string IconContent { get; set; }
                }
            }

            /// <summary>
            /// Session host as returned by the host pool's sessionHosts listing; the id nests it
            /// under its host pool.
            /// </summary>
            public class SessionHost
            {
                /// <summary>
                /// Clone
                /// </summary>
                public V2.SessionHost Clone()
                {
                    return DeepCopy(this);
                }

                [JsonProperty("name")]
                public string Name { get; set; }

                [JsonProperty("id")]
                public string Id { get; set; }

                [JsonProperty("type")]
                public string Type { get; set; }

                /// <summary>
                /// Name has the form "hostpool/vm1.domain"; the part after '/' is returned, and a
                /// name without '/' is returned whole.
                /// </summary>
                [JsonIgnore]
                public string Fqdn { get { return (this.Name.Split('/').Length <= 1) ? this.Name : this.Name.Split('/')[1]; } }

                /// <summary>
                /// Same three id parts as HostPool.HostPoolId, so session hosts group with their
                /// host pool.
                /// </summary>
                [JsonIgnore]
                public Guid HostPoolId { get { return WVD.GetMd5HashAsGuid(WVD.GetPartOfId(this.Id, 2) + "/" + WVD.GetPartOfId(this.Id, 4) + "/" + WVD.GetPartOfId(this.Id, 8)); } }

                /// <summary>
                /// "rg.hp" text from the parent path, matching HostPool.FullHostPoolName.
                /// </summary>
                [JsonIgnore]
                public string FullHostPoolName { get { return WVD.GetPartOfId(this.Id, 4) + "." + WVD.GetPartOfId(this.Id, 8); } }

                /// <summary>
                /// Adds index 10, the session host name, to the host pool parts;
                /// UserSession.SessionHostId hashes the same four parts.
                /// </summary>
                [JsonIgnore]
                public Guid SessionHostId { get { return WVD.GetMd5HashAsGuid(WVD.GetPartOfId(this.Id, 2) + "/" + WVD.GetPartOfId(this.Id, 4) + "/" + WVD.GetPartOfId(this.Id, 8) + "/" + WVD.GetPartOfId(this.Id, 10)); } }

                /// <summary>
                /// Text before the first dot of Fqdn, for example "vm1" from "vm1.domain".
                /// </summary>
                [JsonIgnore]
                public string ShortName { get { return this.Fqdn.Split('.')[0]; } }

                [JsonProperty("properties")]
                public SessionHostProperties Properties { get; set; }

                public class SessionHostProperties
                {
                    [JsonProperty("lastHeartBeat")]
                    public DateTime? LastHeartBeat { get; set; }

                    [JsonProperty("sessions")]
                    public long Sessions { get; set; }

                    [JsonProperty("agentVersion")]
                    public string AgentVersion { get; set; }

                    [JsonProperty("allowNewSession")]
                    public bool AllowNewSession { get; set; }

                    [JsonProperty("assignedUser")]
                    public string AssignedUser { get; set; }

                    [JsonProperty("status")]
                    public SessionHostStatus Status { get; set; }

                    [JsonProperty("statusTimestamp")]
                    public DateTime? StatusTimestamp { get; set; }

                    [JsonProperty("osVersion")]
                    public string OsVersion { get; set; }

                    [JsonProperty("sxSStackVersion")]
                    public string SxSStackVersion { get; set; }

                    [JsonProperty("updateState")]
                    public UpdateState UpdateState { get; set; }

                    [JsonProperty("lastUpdateTime")]
                    public DateTime? LastUpdateTime { get; set; }

                    [JsonProperty("updateErrorMessage")]
                    public string UpdateErrorMessage { get; set; }

                    [JsonProperty("sessionHostHealthCheckResult")]
                    public string SessionHostHealthCheckResult { get; set; }

                    [JsonProperty("resourceId")]
                    public string ResourceId { get; set; }

                    [JsonProperty("virtualMachineId")]
                    public string VirtualMachineId { get; set; }
                }
            }

            /// <summary>
            /// User session under a session host. Its id carries host pool, session host and
            /// session number at indices 8, 10 and 12.
            /// </summary>
            public class UserSession
            {
                [JsonProperty("name")]
                public string Name { get; set; }

                [JsonProperty("id")]
                public string Id { get; set; }

                [JsonProperty("type")]
                public string Type { get; set; }

                /// <summary>
                /// Matches SessionHost.SessionHostId for the host this session runs on.
                /// </summary>
                [JsonIgnore]
                public Guid SessionHostId { get { return WVD.GetMd5HashAsGuid(WVD.GetPartOfId(this.Id, 2) + "/" + WVD.GetPartOfId(this.Id, 4) + "/" + WVD.GetPartOfId(this.Id, 8) + "/" + WVD.GetPartOfId(this.Id, 10)); } }

                /// <summary>
                /// Matches HostPool.HostPoolId; CalculatedSessionCount counts sessions by this
                /// value.
                /// </summary>
                [JsonIgnore]
                public Guid HostPoolId { get { return WVD.GetMd5HashAsGuid(WVD.GetPartOfId(this.Id, 2) + "/" + WVD.GetPartOfId(this.Id, 4) + "/" + WVD.GetPartOfId(this.Id, 8)); } }

                [JsonIgnore]
                public string HostPoolName { get { return WVD.GetPartOfId(this.Id, 8); } }

                [JsonIgnore]
                public string SessionHostName { get { return WVD.GetPartOfId(this.Id, 10); } }

                /// <summary>
                /// For an id ending in "/sessionhosts/vm1/usersessions/3", index 12 gives "3". A
                /// shorter id gives "".
                /// </summary>
                [JsonIgnore]
                public string SessionId { get { return WVD.GetPartOfId(this.Id, 12); } }

                /// <summary>
                /// Local UI state only; it is not serialized, so a clone or reload resets it to
                /// false.
                /// </summary>
                [JsonIgnore]
                public bool IsChecked { get; set; } = false;    // Shows or hides with a filter (in session tab)

                [JsonProperty("properties")]
                public UserSessionProperties Properties { get; set; }

                public class UserSessionProperties
                {
                    [JsonProperty("userPrincipalName")]
                    public string UserPrincipalName { get; set; }

                    [JsonProperty("sessionState")]
                    public SessionState SessionState { get; set; }

                    [JsonProperty("applicationType")]
                    public string ApplicationType { get; set; }

                    [JsonProperty("activeDirectoryUserName")]
                    public string ActiveDirectoryUserName { get; set; }

                    [JsonProperty("createTime")]
                    public DateTimeOffset CreateTime { get; set; }
                }
            }

            /// <summary>
            /// Title and body sent to a user session.
            /// </summary>
            public class UserMessage
            {
                /// <summary>
                /// Not serialized, so only the title and body go into the JSON body.
                /// </summary>
                [JsonIgnore]
                public string Id {  get; set;  }

                [JsonProperty("MessageTitle")]
                public string MessageTitle { get; set; }

                [JsonProperty("MessageBody")]
                public string MessageBody { get; set; }
            }

            /// <summary>
            /// Known enums
            /// </summary>
            public enum AppGroupResource
            {
                /// <summary>
                /// Value names must match the API strings, because enums are read by name.
                /// </summary>
                RemoteApp,
                Desktop
            }
            /// <summary>
            /// Read by name from the commandLineSetting field.
            /// </summary>
            public enum CommandLineSetting
            {
                DoNotAllow,
                Allow,
                Require
            }
            /// <summary>
            /// Serialized and read by name through the StringEnumConverter on HostPoolProperties.
            /// </summary>
            public enum HostPoolType
            {
                Personal,
                Shared,
                Pooled,
                BYODesktop
            }
            public enum PersonalDesktopAssignmentType
            {
                Automatic,
                Direct
            }
            /// <summary>
            /// Persistent is the value that HostPool.Persistent checks.
            /// </summary>
            public enum SessionHostLoadBalancingAlgorithm
            {
                BreadthFirst,
                DepthFirst,
                Persistent
            }
            /// <summary>
            /// Read by name from the status field; values without an explicit number are numbered 0
            /// upward in order.
            /// </summary>
            public enum SessionHostStatus
            {
                Available,
                Unavailable,
                Shutdown,
                Disconnected,
                Upgrading,
                UpgradeFailed,
                NoHeartbeat,
                NotJoinedToDomain,
                DomainTrustRelationshipLost,
                NeedsAssistance,
                SxSStackListenerNotReady,
                FSLogixNotHealthy,
                /// <summary>
                /// Set to 99 so that it stays apart from the 0-based values above and does not
                /// shift them.
                /// </summary>
                AvailablePlus = 99  // special for this script, staying on because of new sessions
            }
            /// <summary>
            /// Read by name from sessionState in user session properties.
            /// </summary>
            public enum SessionState
            {
                Unknown,
                Active,
                Disconnected,
                Pending,
                LogOff,
                UserProfileDiskMounted
            }
            /// <summary>
            /// Read by name from updateState in session host properties.
            /// </summary>
            public enum UpdateState
            {
                Initial,
                Pending,
                Started,
                Succeeded,
                Failed,
                FailedHostRename
            }
        }

        /// <summary>
        /// Used to send only ids / object guids to get display information.
        /// </summary>
        public class AadObjectsGetQuery
        {
            /// <summary>
            /// JSON body with object ids and the object types to return.
            /// </summary>
            [JsonProperty("ids")]
            public string[] Ids { get; set; }

            [JsonProperty("types")]
            public string[] Types { get; set; }
        }

        /// <summary>
        /// Graph answer to an object query; Values holds one entry per object found.
        /// </summary>
        public class AadObjectsResponse
        {
            [JsonProperty("@odata.context")]
            public Uri OdataContext { get; set; }

            [JsonProperty("value")]
            public Value[] Values { get; set; }



            /// <summary>
            /// This is a lazy cover of only the most important parts of the object (odata.type, id, creationtimestamp, description and display name - the rest is better investigated in detail with other methods).
            /// </summary>
            public class Value
            {
                [JsonProperty("@odata.type")]
                public string OdataType { get; set; }

                [JsonProperty("id")]
                public Guid Id { get; set; }

                [JsonProperty("deletedDateTime")]
                public dynamic DeletedDateTime { get; set; }

                [JsonProperty("classification")]
                public dynamic Classification { get; set; }

                /// <summary>
                /// Fields marked NullValueHandling.Ignore skip JSON nulls, so the property keeps
                /// its default of null.
                /// </summary>
                [JsonProperty("createdDateTime", NullValueHandling = NullValueHandling.Ignore)]
                public DateTimeOffset? CreatedDateTime { get; set; }

                [JsonProperty("creationOptions", NullValueHandling = NullValueHandling.Ignore)]
                public dynamic[] CreationOptions { get; set; }

                [JsonProperty("description")]
                public dynamic Description { get; set; }

                [JsonProperty("displayName")]
                public string DisplayName { get; set; }

                [JsonProperty("groupTypes", NullValueHandling = NullValueHandling.Ignore)]
                public dynamic[] GroupTypes { get; set; }

                [JsonProperty("isAssignableToRole")]
                public dynamic IsAssignableToRole { get; set; }

                [JsonProperty("mail")]
                public dynamic Mail { get; set; }

                [JsonProperty("mailEnabled", NullValueHandling = NullValueHandling.Ignore)]
                public bool? MailEnabled { get; set; }

                [JsonProperty("mailNickname", NullValueHandling = NullValueHandling.Ignore)]
                public string MailNickname { get; set; }

                [JsonProperty("onPremisesDomainName")]
                public dynamic OnPremisesDomainName { get; set; }

                [JsonProperty("onPremisesLastSyncDateTime", NullValueHandling = NullValueHandling.Ignore)]
                public DateTimeOffset? OnPremisesLastSyncDateTime { get; set; }

                [JsonProperty("onPremisesNetBiosName")]
                public dynamic OnPremisesNetBiosName { get; set; }

                [JsonProperty("onPremisesSamAccountName")]
                public dynamic OnPremisesSamAccountName { get; set; }

                [JsonProperty("onPremisesSecurityIdentifier", NullValueHandling = NullValueHandling.Ignore)]
                public string OnPremisesSecurityIdentifier { get; set; }

                [JsonProperty("onPremisesSyncEnabled", NullValueHandling = NullValueHandling.Ignore)]
                public bool? OnPremisesSyncEnabled { get; set; }

                [JsonProperty("preferredDataLocation")]
                public dynamic PreferredDataLocation { get; set; }

                [JsonProperty("proxyAddresses", NullValueHandling = NullValueHandling.Ignore)]
                public dynamic[] ProxyAddresses { get; set; }

                [JsonProperty("renewedDateTime", NullValueHandling = NullValueHandling.Ignore)]
                public DateTimeOffset? RenewedDateTime { get; set; }

                [JsonProperty("resourceBehaviorOptions", NullValueHandling = NullValueHandling.Ignore)]
                public dynamic[] ResourceBehaviorOptions { get; set; }

                [JsonProperty("resourceProvisioningOptions", NullValueHandling = NullValueHandling.Ignore)]
                public dynamic[] ResourceProvisioningOptions { get; set; }

                [JsonProperty("securityEnabled", NullValueHandling = NullValueHandling.Ignore)]
                public bool? SecurityEnabled { get; set; }

                [JsonProperty("securityIdentifier", NullValueHandling = NullValueHandling.Ignore)]
                public string SecurityIdentifier { get; set; }

                [JsonProperty("visibility")]
                public dynamic Visibility { get; set; }

                [JsonProperty("onPremisesProvisioningErrors", NullValueHandling = NullValueHandling.Ignore)]
                public dynamic[] OnPremisesProvisioningErrors { get; set; }

                [JsonProperty("businessPhones", NullValueHandling = NullValueHandling.Ignore)]
                public dynamic[] BusinessPhones { get; set; }

                [JsonProperty("givenName")]
                public dynamic GivenName { get; set; }

                [JsonProperty("jobTitle")]
                public dynamic JobTitle { get; set; }

                [JsonProperty("mobilePhone")]
                public dynamic MobilePhone { get; set; }

                [JsonProperty("officeLocation")]
                public dynamic OfficeLocation { get; set; }

                [JsonProperty("preferredLanguage")]
                public dynamic PreferredLanguage { get; set; }

                [JsonProperty("surname")]
                public dynamic Surname { get; set; }

                [JsonProperty("userPrincipalName", NullValueHandling = NullValueHandling.Ignore)]
                public string UserPrincipalName { get; set; }
            }
        }

        /// <summary>
        /// Used for V2 GraphAPI SSO (client secret)
        /// </summary>
        public class AccessToken
        {
            /// <summary>
            /// Shape of the token endpoint answer, used for both the Resource Manager and the Graph
            /// tokens.
            /// </summary>
            [JsonProperty("token_type")]
            public string TokenType { get; set; }

            [JsonProperty("expires_in")]
            public long ExpiresIn { get; set; }

            [JsonProperty("ext_expires_in")]
            public long ExtExpiresIn { get; set; }

            /// <summary>
            /// Expiry as Unix seconds. The refresh methods and IsAuthenticated convert it from the
            /// 1970 UTC epoch and compare it with the current UTC time.
            /// </summary>
            [JsonProperty("expires_on")]
            public long ExpiresOn { get; set; }

            [JsonProperty("not_before")]
            public long NotBefore { get; set; }

            /// <summary>
            /// The resource the token was issued for.
            /// </summary>
            [JsonProperty("resource")]
            public Uri Resource { get; set; }

            /// <summary>
            /// Sent as the Bearer value in the Authorization header of every ARM request.
            /// </summary>
            [JsonProperty("access_token")]
            public string Token { get; set; }
        }
    }

}
