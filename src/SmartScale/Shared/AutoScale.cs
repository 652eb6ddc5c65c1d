/*
 * Turns session-host status from the ARM backend into per-worker rows. It consolidates those rows
 * into one per-minute state per tenant and site collection, and runs a background loop per site
 * collection that sizes and powers its Azure workers. ConsolidateSessionDataV3 walks the active
 * tenants and swaps credentials and configuration into the static WVD client and the static fields
 * below. It then writes each host's Worker row and calls ConsolidateSessionDataV2, which sums the
 * freshly stamped rows into SiteCollectionState records. Each AutoScale instance polls the newest
 * state, UpdateSessionVariables loads the current, recent and history-based predicted states,
 * CalculateNeededWorkerCount derives a target of running workers, and DoScale marks workers to
 * start or deallocate before Worker.ControlPowerStatesAsync acts on them. The remaining classes
 * carry worker figures, rate calculations and the JSON tenant configuration with its defaults.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Azure.Management.Compute.Fluent.Models;
using Microsoft.Azure.Management.ResourceManager.Fluent;
using Microsoft.Azure.Management.ResourceManager.Fluent.Authentication;
using Microsoft.Azure.Management.ResourceManager.Fluent.Core;
using Microsoft.Rest;
using Newtonsoft.Json;
using Shared;
using Tools;
using static Shared.LicenseReport;
using static Shared.LogAnalytics;
using System.Reflection;
using Microsoft.Azure.Management.Compute.Fluent;
using System.Dynamic;

namespace Shared
{
    /// <summary>
    /// Holds the consolidation entry points as static methods and nests the scaler, helper and
    /// configuration types used with them.
    /// </summary>
    public class SmartScale
    {
        /// <summary>
        /// Time of the last configuration and token refresh in ConsolidateSessionDataV3. It is
        /// static and shared by every tenant processed there. Setting it to DateTime.MinValue makes
        /// the next interval check true, which forces a token renewal and a configuration reload.
        /// </summary>
        static DateTime LastArmSubscriptionRefresh = DateTime.MinValue;
        /// <summary>
        /// Cached configuration of one tenant at a time. Because the tenant loop reuses it, every
        /// pass checks its Tenant and reloads it when it belongs to another tenant.
        /// </summary>
        static TenantConfiguration _tenantConfiguration = new TenantConfiguration();
        /// <summary>
        /// Consolidate collected instance data of virtual machines to site collection states. Consolidating means building an average set of data
        /// </summary>
        public static void ConsolidateSessionDataV3()
        {
            // Tenants are handled one after another because the WVD client and the static fields
            // above hold one tenant's state at a time.
            foreach (Guid tenant in new EndPointKey().GetAllActiveTenants())
            {
                EndPointKey endPointKey = new EndPointKey(tenant);
                // Only tenants whose CitrixMode is 0 are read from the ARM backend; every other
                // tenant is skipped without a log entry.
                if (endPointKey.CitrixMode == 0)
                {
                    // Guid.Empty means no usable endpoint key was loaded, so the tenant is logged
                    // and skipped.
                    if (endPointKey.Guid == Guid.Empty) { Log.Error(endPointKey.Guid, "The wvd tenant could not be found or is disabled: ", MethodBase.GetCurrentMethod().Name); continue; }
                    // When the stored login differs from what the static WVD client holds in any
                    // of client id, secret or directory id, the new values are swapped in and
                    // authentication is reset. LastArmSubscriptionRefresh is also cleared, so the
                    // check below renews the token and reloads configuration for this tenant.
                    if ((WVD.AppSecret != endPointKey.LoginClientKey || WVD.AppId != endPointKey.LoginClientId || WVD.TenantId != endPointKey.LoginAzureAdId.ToString()))
                    {
                        WVD.AppId = endPointKey.LoginClientId;
                        WVD.AppSecret = endPointKey.LoginClientKey;
                        WVD.TenantId = endPointKey.LoginAzureAdId.ToString();
                        LastArmSubscriptionRefresh = DateTime.MinValue;
                        WVD.ResetAuthentication();
                    }

                    // refresh contect if needed
                    bool renewArmToken = false;
                    // Refreshes when the configured interval has passed or the client is not
                    // authenticated. The setting has no fallback here and must parse as an
                    // integer. Example: interval 15 and last refresh at 10:00 UTC gives a renewal
                    // on the first pass after 10:15.
                    if (DateTime.UtcNow > LastArmSubscriptionRefresh.AddMinutes(int.Parse(ConfigurationManager.AppSettings["AzureControl-RefreshConfigurationEachMinutes"])) || !WVD.IsAuthenticated())
                    {
                        renewArmToken = true;
                        LastArmSubscriptionRefresh = DateTime.UtcNow;
                        _tenantConfiguration = new TenantConfiguration().GetTenantConfiguration(tenant);
                    }
                    // A timed refresh may not have happened on this pass, so a cache left over
                    // from a different tenant is replaced regardless of the interval.
                    if (_tenantConfiguration.Tenant != tenant)
                        _tenantConfiguration = new TenantConfiguration().GetTenantConfiguration(tenant);

                    // Blocks until the host pools and session hosts are loaded into WVD.Wvd2,
                    // passing on whether the refresh above fired. Everything below reads only this
                    // snapshot.
                    WVD.GetWvd2Resources(renewArmToken).GetAwaiter().GetResult();

                    // One timestamp for the whole tenant pass. Every host stamped in this pass
                    // carries the same LastSessionDataUtc and so falls into the same consolidation
                    // window.
                    DateTime now = DateTime.UtcNow;
                    try
                    {
                        foreach (WVD.V2.HostPool hostPool in WVD.Wvd2.HostPools)
                        {
                            // Matches the host pool to its site collection configuration by full
                            // name, ignoring case; null when the tenant configuration has no entry
                            // for it.
                            TenantConfiguration.SiteCollectionConfiguration tenantConfiguration = _tenantConfiguration.SiteCollectionConfigurations.FirstOrDefault(n => string.Equals(n.Name, hostPool.FullHostPoolName, StringComparison.CurrentCultureIgnoreCase));

                            // Time zone stored on each worker of this pool; it stays UTC unless
                            // the configured ID resolves.
                            string timezone = "UTC";
                            if (tenantConfiguration != null && tenantConfiguration.ScaleParameters != null && !string.IsNullOrEmpty(tenantConfiguration.ScaleParameters.TimeZone))
                            {
                                try
                                {
                                    // The call serves as a check that the configured ID resolves.
                                    // FindSystemTimeZoneById throws for an unknown ID, the
                                    // assignment below is then skipped and the catch leaves the
                                    // zone at UTC.
                                    DateTime time = TimeZoneInfo.ConvertTimeFromUtc(now, TimeZoneInfo.FindSystemTimeZoneById(tenantConfiguration.ScaleParameters.TimeZone));
                                    timezone = tenantConfiguration.ScaleParameters.TimeZone;
                                }
                                catch (Exception e)
                                {
                                    Log.Error($"Setting host pool time zone to UTC while while the named time zone is invalid. Host pool: {hostPool.FullHostPoolName} {e.Message}\n{e.StackTrace}", MethodBase.GetCurrentMethod().Name);
                                }
                            }
                            else
                            {
                                Log.Info($"Setting host pool time zone to UTC while not other configuration was found. Host pool: {hostPool.FullHostPoolName}", MethodBase.GetCurrentMethod().Name);
                            }

                            // Only hosts whose HostPoolId equals this pool's are processed. Each
                            // host has its own try, so one failing host does not stop the rest of
                            // the pool.
                            foreach (WVD.V2.SessionHost sessionHost in WVD.Wvd2.SessionHosts.Where(n => n.HostPoolId == hostPool.HostPoolId))
                            {
                                try
                                {

                                    // Loads the Worker row keyed by the VM id. When no row exists
                                    // yet its Id stays Guid.Empty, which the block further down
                                    // uses to fill first-time defaults. A VM id that is not a GUID
                                    // throws and is logged by the per-host catch.
                                    Worker worker = new Worker(Guid.Parse(sessionHost.Properties.VirtualMachineId));


                                    // An Available host with no LastUpdateTime, or one updated
                                    // within the last 120 seconds, is relabelled AvailablePlus in
                                    // memory. Example: last update 10:00:00 and now 10:01:30 is 90
                                    // seconds, so the label changes; at 10:02:30 it stays
                                    // Available. Both labels count as usable below.
                                    if (sessionHost.Properties.Status == WVD.V2.SessionHostStatus.Available)
                                    {
                                        if (sessionHost.Properties.LastUpdateTime == null)
                                        {
                                            sessionHost.Properties.Status = WVD.V2.SessionHostStatus.AvailablePlus;
                                            Log.Warning($"Session host {sessionHost.Name} is false flagged as unavailable. Setting state to availablePlus. Reason: LastUpdateTime is null. This is a workaround for the WVD API.", MethodBase.GetCurrentMethod().Name);
                                        }
                                        else if (sessionHost.Properties.LastUpdateTime.Value.AddSeconds(120) > DateTime.UtcNow)
                                        {
                                            sessionHost.Properties.Status = WVD.V2.SessionHostStatus.AvailablePlus;
                                            Log.Warning($"Session host {sessionHost.Name} is false flagged as unavailable/upgrading/initializing. Setting state to availablePlus. Reason: LastUpdateTime is less then 120 seconds ago. This is a workaround for the WVD API.", MethodBase.GetCurrentMethod().Name);
                                        }
                                    }

                                    // Only Available and AvailablePlus count as usable; every
                                    // other status keeps the host from being stamped as online.
                                    bool isOk = sessionHost.Properties.Status == WVD.V2.SessionHostStatus.Available || sessionHost.Properties.Status == WVD.V2.SessionHostStatus.AvailablePlus;
                                    // Maintenance follows the drain flag: a host that refuses new
                                    // sessions is in maintenance. The suspension block below can
                                    // also set it when a pending power change takes too long.
                                    worker.IsInMaintenance = !sessionHost.Properties.AllowNewSession;


                                    // Defaults are 30 minutes until a stuck power change is
                                    // dropped and a 0-minute wait; a wait of 0 switches the whole
                                    // suspension check off.
                                    int suspendMaxMinutes = int.Parse(ConfigurationManager.AppSettings["ARM-MaxSuspendMinutes"] ?? "30");
                                    int waitBeforeIsOkMinutes = int.Parse(ConfigurationManager.AppSettings["ARM-WaitToBeAvailableMinutes"] ?? "0");
                                    if (waitBeforeIsOkMinutes > 0)
                                    {
                                        // Only hosts reported as Unavailable or Shutdown with a
                                        // pending power change (UpdatePowerStateDate set) are
                                        // judged. Example with wait 10, max 30 and a change
                                        // requested at 09:00: at 09:05 nothing happens, at 09:15
                                        // the worker is put in maintenance, and after 09:30 the
                                        // pending change is cleared. Clearing ends the suspension
                                        // because the date is then null. If wait exceeds max, the
                                        // clearing branch always wins.
                                        if (sessionHost.Properties.Status == WVD.V2.SessionHostStatus.Unavailable || sessionHost.Properties.Status == WVD.V2.SessionHostStatus.Shutdown)
                                        {
                                            if (worker.UpdatePowerStateDate != null && worker.UpdatePowerStateDate.Value.AddMinutes(waitBeforeIsOkMinutes) < DateTime.UtcNow)
                                            {
                                                if (worker.UpdatePowerStateDate != null && worker.UpdatePowerStateDate.Value.AddMinutes(suspendMaxMinutes) < DateTime.UtcNow)
                                                {
                                                    Log.Warning(worker.Tenant, $"Worker {worker.Name} didn't get online after the defined time. Resetting suspension", MethodBase.GetCurrentMethod().Name);
                                                    worker.UpdatePowerState = "";
                                                    worker.UpdatePowerStateErrorMessage = "";
                                                    worker.UpdatePowerStateStarted = false;
                                                    worker.UpdatePowerRetryCount = 0;
                                                    worker.UpdatePowerStateDate = null;
                                                }
                                                else
                                                {
                                                    Log.Warning(worker.Tenant, $"Worker {worker.Name} didn't get online after the defined time. Suspending worker for {suspendMaxMinutes} minutes", MethodBase.GetCurrentMethod().Name);
                                                    worker.IsInMaintenance = true;
                                                }
                                            }
                                        }
                                    }

                                    // This stamp marks a worker online everywhere else, since
                                    // consolidation and DoScale only count recently stamped
                                    // workers. Unusable or draining hosts keep their old stamp and
                                    // age out of those windows.
                                    if (isOk && sessionHost.Properties.AllowNewSession)
                                    {
                                        worker.LastSessionDataUtc = now;
                                    }

                                    // A pending start is complete once the host is usable, so the
                                    // request fields are cleared; a pending deallocation is left
                                    // untouched here.
                                    if (isOk && String.Equals(worker.UpdatePowerState, PowerState.Running.ToString(), StringComparison.CurrentCultureIgnoreCase))
                                    {
                                        Log.Info(worker.Tenant, $"Worker {worker.Name} has the right power state and is available in WVD", MethodBase.GetCurrentMethod().Name);
                                        worker.UpdatePowerState = "";
                                        worker.UpdatePowerStateErrorMessage = "";
                                        worker.UpdatePowerStateStarted = false;
                                        worker.UpdatePowerRetryCount = 0;
                                        worker.UpdatePowerStateDate = null;
                                    }



                                    // The backend reports only a total. Connected is therefore set
                                    // to that total, and disconnected and load to zero, whenever
                                    // the stamp is more than 90 seconds from now or the total
                                    // changed. This must run before LastSessionCountAll is
                                    // overwritten below, because it compares against the previous
                                    // total. Example: a host stamped this pass with 12 sessions
                                    // before and 12 now keeps the previous split; 12 before and 14
                                    // now resets it to 14 connected.
                                    if (!(Math.Abs(((worker.LastSessionDataUtc ?? DateTime.MinValue) - DateTime.UtcNow).TotalSeconds) < 90) || (worker.LastSessionCountAll != (int)sessionHost.Properties.Sessions))
                                    {
                                        worker.LastSessionCountConnected = (int)sessionHost.Properties.Sessions;
                                        worker.LastSessionCountDiconnected = 0;
                                        worker.LastSessionLoad = 0;
                                    }

                                    worker.LastSessionCountAll = (int)sessionHost.Properties.Sessions;




                                    // Identity fields are rewritten on every pass from the backend
                                    // data, with the name upper-cased. LastUpdateUtc records the
                                    // pass even for hosts that were not stamped online.
                                    worker.Tenant = tenant;
                                    worker.IsAzure = true;
                                    worker.LocalTimeZoneId = timezone;
                                    worker.Name = sessionHost.ShortName.ToUpper();
                                    worker.SiteCollection = sessionHost.FullHostPoolName;
                                    worker.LastUpdateUtc = DateTime.UtcNow;
                                    // Guid.Empty means the Worker row did not exist. The id is
                                    // taken from the VM, placeholders fill fields the backend does
                                    // not supply, and no power change is marked as pending.
                                    if (worker.Id == Guid.Empty)
                                    {
                                        worker.Id = Guid.Parse(sessionHost.Properties.VirtualMachineId);
                                        worker.Location = "unknown";
                                        worker.VmSize = "unknown";
                                        worker.Domain = "unknown";
                                        worker.UpdatePowerStateDate = null;
                                    }


                                    // Each worker is saved on its own; a failure is logged with
                                    // host and pool names and the loop moves to the next host.
                                    worker.SaveChanges();


                                }
                                catch (Exception e)
                                {
                                    Log.Error("Cannot modify existing worker data for worker " + sessionHost.Name + " in hostpool " + hostPool.Name + " " + e.Message + "\n" + e.StackTrace, MethodBase.GetCurrentMethod().Name);
                                }
                            }
                        }

                        // Consolidation runs after all pools of this tenant are written. Its query
                        // is not limited to this tenant, so with several tenants the recently
                        // stamped workers of all tenants are consolidated once per tenant pass.
                        ConsolidateSessionDataV2();

                    }
                    catch (Exception e)
                    {
                        Log.Error("Error while working with session hosts from ARM backend. " + e.Message + "\n" + e.StackTrace, MethodBase.GetCurrentMethod().Name);
                    }
                }
            }
        }

        /// <summary>
        /// Sums the workers stamped in the last secondsBack seconds into one SiteCollectionState
        /// per tenant and site collection, at the local minute of the newest stamp. Example: the
        /// default 100 at 10:05:00 UTC counts workers stamped since 10:03:20.
        /// </summary>
        public static void ConsolidateSessionDataV2(int secondsBack = 100)
        {
            using (ScContext scContext = new ScContext())
            {
                DateTime now = DateTime.UtcNow;
                DateTime dateFrom = now.AddSeconds(-secondsBack);

                // Workers in maintenance are left out entirely, so they add neither sessions nor
                // active workers. Counts are summed, load is averaged, and WorkerAzureActive
                // counts the rows with IsAzure set.
                var tenantAndSiteCollections =
                    scContext.Workers.Where(w => w.LastSessionDataUtc >= dateFrom).Where(w => !w.IsInMaintenance)
                    .GroupBy(w => new { w.Tenant, w.SiteCollection })
                    .Select(g => new
                    {
                        Tenant = g.Key.Tenant,
                        SiteCollection = g.Key.SiteCollection,
                        LastSessionDataUtc = g.Max(w => w.LastSessionDataUtc),
                        SessionCountAll = g.Sum(n => n.LastSessionCountAll),
                        SessionCountConnected = g.Sum(n => n.LastSessionCountConnected),
                        SessionCountDiconnected = g.Sum(n => n.LastSessionCountDiconnected),
                        Load = g.Average(n => n.LastSessionLoad),
                        WorkerActive = g.Count(),
                        WorkerAzureActive = g.Count(n => n.IsAzure)
                    }).ToList();



                // With no fresh workers only a log line is written and the loop below does
                // nothing.
                if (tenantAndSiteCollections.Count == 0)
                {
                    Log.Info(Guid.Empty, "Nothing to consolidate", MethodBase.GetCurrentMethod().Name);
                }

                foreach (var tenantAndSiteCollection in tenantAndSiteCollections)
                {
                    // The maximum of nullable stamps can be null, in which case the group is
                    // skipped.
                    if (tenantAndSiteCollection.LastSessionDataUtc != null)
                    {
                        // The local zone comes from the majority of the site collection's recent
                        // workers, not from the host-pool configuration directly.
                        string timezone = WorkerInfo.PredictLocalTimeZoneId(tenantAndSiteCollection.Tenant, tenantAndSiteCollection.SiteCollection);

                        DateTime timePoint = TimeZoneInfo.ConvertTimeFromUtc((DateTime)tenantAndSiteCollection.LastSessionDataUtc, TimeZoneInfo.FindSystemTimeZoneById(timezone));

                        // Rounding down to whole minutes gives one state per site collection and
                        // local minute; for example 10:17:45 becomes 10:17.
                        timePoint = timePoint.RoundDown(TimeSpan.FromMinutes(1));

                        Log.Info(Guid.Empty, $"Consolidating session data for {tenantAndSiteCollection.SiteCollection} for local time {timePoint} (last {secondsBack} seconds)  - Session count: {tenantAndSiteCollection.SessionCountAll} - Worker count {tenantAndSiteCollection.WorkerActive}", MethodBase.GetCurrentMethod().Name);

                        // Guid.Empty is passed in and left to SaveChanges. Load goes through
                        // Convert.ToInt32, which rounds halves to even, so 12.5 becomes 12. Local
                        // workers are the difference: 5 active of which 3 are in Azure gives 2
                        // local.
                        new SiteCollectionState()
                        {
                            Guid = Guid.Empty,
                            Load = Convert.ToInt32(tenantAndSiteCollection.Load),
                            LocalTime = timePoint,
                            SessionCountAll = tenantAndSiteCollection.SessionCountAll,
                            SessionCountConnected = tenantAndSiteCollection.SessionCountConnected,
                            SessionCountDiconnected = tenantAndSiteCollection.SessionCountDiconnected,
                            SiteCollection = tenantAndSiteCollection.SiteCollection,
                            Tenant = tenantAndSiteCollection.Tenant,
                            WorkerActive = tenantAndSiteCollection.WorkerActive,
                            WorkerAzureActive = tenantAndSiteCollection.WorkerAzureActive,
                            WorkerLocalActive = tenantAndSiteCollection.WorkerActive - tenantAndSiteCollection.WorkerAzureActive,
                        }.SaveChanges();
                    }
                }
            };
        }





        /// <summary>
        /// Consolidate collected instance data of virtual machines to site collection states. Consolidating means building an average set of data
        /// </summary>
        public static void ConsolidateSessionData(DateTime now)
        {
            // Uses a five-minute window.
            ConsolidateSessionData(now, 5);
        }

        /// <summary>
        /// Consolidate collected instance data of virtual machines to site collection states. Consolidating means building an average set of data
        /// </summary>
        public static void ConsolidateSessionData(DateTime now, int minutesBack)
        {
            using (ScContext scContext = new ScContext())
            {
                // Despite its name, now acts as a lower bound: only workers stamped at or after it
                // are grouped.
                IQueryable<Worker> filteredWorkers = scContext.Workers.Where(w => w.LastSessionDataUtc >= now);


                var tenantAndSiteCollections = filteredWorkers.GroupBy(w => new { w.Tenant, w.SiteCollection })
                .Select(g => new
                {
                    g.Key.Tenant,
                    g.Key.SiteCollection,
                    LastSessionDataUtc = g.Max(w => w.LastSessionDataUtc)
                }).ToList();

                if (tenantAndSiteCollections.Any())
                {
                    Log.Info(Guid.Empty, "Try to consolidate session data for " + tenantAndSiteCollections.Count.ToString() + " tenant and sites", MethodBase.GetCurrentMethod().Name);
                }
                else
                {
                    Log.Warning("Nothing to consolidate. All siteCollectionState session updates are to old", MethodBase.GetCurrentMethod().Name);
                }

                // One task per tenant and site collection; i counts the tasks actually created and
                // also scales the timeout below.
                Task[] taskArray = new Task[tenantAndSiteCollections.Count()];
                int i = 0;
                foreach (var tenantAndSiteCollection in tenantAndSiteCollections)
                {
                    string timezone = WorkerInfo.PredictLocalTimeZoneId(tenantAndSiteCollection.Tenant, tenantAndSiteCollection.SiteCollection);

                    // The window ends a configured number of minutes before the newest stamp,
                    // converted to local time and rounded down to the minute. Example: newest
                    // stamp 10:20:30 UTC, setting 2 and zone UTC give 10:18; with minutesBack 5
                    // the range passed is 10:14 to 10:18.
                    DateTime timePoint = TimeZoneInfo.ConvertTimeFromUtc(tenantAndSiteCollection.LastSessionDataUtc.Value.AddMinutes(-int.Parse(ConfigurationManager.AppSettings["AzureControl-ConsolidateSessionDataLastCompleteTimeInMinutes"])), TimeZoneInfo.FindSystemTimeZoneById(timezone));

                    timePoint = timePoint.RoundDown(TimeSpan.FromMinutes(1));

                    Log.Info(tenantAndSiteCollection.Tenant, "Consolidate session data for site " + tenantAndSiteCollection.SiteCollection + " for local time " + timePoint.ToString(CultureInfo.InvariantCulture), MethodBase.GetCurrentMethod().Name);


                    // Each task calculates and stores the state for one group. The foreach
                    // variable and timePoint are fresh per iteration, so each closure keeps its
                    // own group and time.
                    taskArray[i] = Task.Factory.StartNew(() =>
                    {
                        new SiteCollectionState().CalculateFromSessionState(tenantAndSiteCollection.Tenant, tenantAndSiteCollection.SiteCollection, timePoint.AddMinutes(-minutesBack + 1), timePoint);
                    });

                    i++;
                }

                try
                {
                    // The timeout is ten minutes per task, so 3 tasks wait up to 30 minutes. A
                    // false result is only logged. Exceptions thrown inside the tasks arrive here
                    // as an AggregateException and are logged as JSON.
                    if (!Task.WaitAll(taskArray, 600000 * i))
                    {
                        Log.Error("Not all calls to Azure are back in time", MethodBase.GetCurrentMethod().Name);
                    }
                }
                catch (Exception e)
                {
                    Log.Error("Something went wrong (consolidate session data): " + e.Message + "\n" + Newtonsoft.Json.JsonConvert.SerializeObject(e), MethodBase.GetCurrentMethod().Name);
                }

            }
        }

        /// <summary>
        /// Scales one site collection. The parameterised constructor starts a background thread
        /// that recalculates the target worker count once per new consolidated minute and applies
        /// it through DoScale. Configuration fields are public and are assigned by the owner after
        /// construction.
        /// </summary>
        public class AutoScale : IDisposable
        {
            /// <summary>
            /// Read once when the type is initialised. A worker counts as online in DoScale when it
            /// was stamped within this many seconds (default 100).
            /// </summary>
            public static int ConsolidationV2SecondsBack = int.Parse(ConfigurationManager.AppSettings["AzureControl-ConsolidateV2SessionDataLastCompleteTimeInSeconds"] ?? "100");

            /// <summary>
            /// Default parameters apply until the owner assigns the site collection's own; the
            /// constructor already loads session data with these defaults.
            /// </summary>
            public TenantConfiguration.SiteCollectionConfiguration.ScaleParameter ScaleParameters = new TenantConfiguration.SiteCollectionConfiguration.ScaleParameter();
            public List<TenantConfiguration.SiteCollectionConfiguration.AlwaysOffCondition> AlwaysOffConditions = new List<TenantConfiguration.SiteCollectionConfiguration.AlwaysOffCondition>();
            public List<TenantConfiguration.SiteCollectionConfiguration.Schedule> Schedules = new List<TenantConfiguration.SiteCollectionConfiguration.Schedule>();

            /// <summary>
            /// Consecutive cycles in which the scale-down condition held; the count must pass
            /// ScaleDownMinCounts before the target is lowered.
            /// </summary>
            private int _scaleDownMinCountsCounter = 0;
            /// <summary>
            /// Consecutive cycles with zero sessions; cleared when sessions appear or after a
            /// scale-down.
            /// </summary>
            private int _scaleDownZeroAfterMinutesCounter = 0;
            /// <summary>
            /// Consecutive cycles in which sessions did not rise against the previous minute.
            /// </summary>
            private int _decreasingCount = 0;


            /// <summary>
            /// When nonzero, DoScale stamps UpdatePowerStateDate on each change and uses the
            /// candidate filter without LinkedAzureVms for starts.
            /// </summary>
            public int CitrixMode = 2;


            /// <summary>
            /// While true, the loop keeps waking every cycle but does nothing.
            /// </summary>
            public bool Break;

            /// <summary>
            /// Shared by all instances and locked, because Random is not thread-safe and each
            /// instance's thread draws from it.
            /// </summary>
            private static readonly Random Rnd = new Random();
            /// <summary>
            /// Set only by the parameterised constructor; the parameterless one leaves Guid.Empty
            /// and null.
            /// </summary>
            public readonly Guid Tenant;
            public readonly string SiteCollection;

            private TimeZoneInfo _timeZone;

            private Thread _updateThread;

            /// <summary>
            /// True only after UpdateSessionVariables found a state for the requested minute;
            /// otherwise CalculateNeededWorkerCount only logs an error.
            /// </summary>
            private bool _sessionDataValid;

            /// <summary>
            /// Local minute of the state being worked on. WorkerThread sets it from the newest
            /// state before calling UpdateSessionVariables.
            /// </summary>
            private DateTime _sessionNowDateTimeLocal;
            private DateTime _sessionNowDateTimeUtc;

            /// <summary>
            /// Inputs of one calculation, all loaded by UpdateSessionVariables: the current minute,
            /// the history-based predictions for now and for later, the state one startup time ago,
            /// and the previous minute.
            /// </summary>
            private SiteCollectionState _siteCollectionStateNow;
            private SiteCollectionState _siteCollectionStateShouldNow;
            private SiteCollectionState _siteCollectionStateLastStartTimeMinutes;
            private SiteCollectionState _siteCollectionStateLastMinute;
            private SiteCollectionState _siteCollectionStatePredicted;
            /// <summary>
            /// Maintenance workers stamped in the last 90 seconds. They are added to
            /// MinimumWorkerCount so the minimum counts serving workers only.
            /// </summary>
            private int _activeWorkerInMaintenance;

            /// <summary>
            /// Set once the scale-down condition has held long enough; a matching schedule clears
            /// it.
            /// </summary>
            private bool _isScaleDownTime;
            public bool Simulation;
            public bool SimulationWriteSiteCollectionData;

            /// <summary>
            /// WorkerCount caps how many Azure workers DoScale will have running; ReportToVendor 1
            /// enables the daily maximum report.
            /// </summary>
            public Crypto.SmartScaleLicense SmartScaleLicense = new Crypto.SmartScaleLicense();
            /// <summary>
            /// Day and highest value reported so far, so the vendor report is posted only when the
            /// day's maximum rises.
            /// </summary>
            DateTime LicenseReportCurrentDayDate = DateTime.MinValue;
            int LicenseReportCurrentDayValue = 0;

            /// <summary>
            /// Cleared after the first calculation. With SimulationWriteSiteCollectionData set, the
            /// first calculation takes the active count from the target instead of from the state.
            /// </summary>
            private bool _isFirstRun = true;

            /// <summary>
            /// -1 means not loaded yet. UpdateSessionVariables fills it from the current state only
            /// in that case; afterwards each calculation overwrites it.
            /// </summary>
            private int _workerActive = -1;
            /// <summary>
            /// Target number of running or starting workers, starting at 1.
            /// CalculateNeededWorkerCount, AlwaysOff handling and the minimum-count fallback write
            /// it; DoScale reads it.
            /// </summary>
            private int _workerRunningOrStarting = 1;

            private Queue<int> _simulation_WorkerRunningOrStartingQueue = new Queue<int>();

            /// <summary>
            /// No background thread is started and Tenant and SiteCollection stay at their
            /// defaults. Calculations therefore run only when the caller drives them, as
            /// SimulateTestRun does.
            /// </summary>
            public AutoScale()
            {
                AlwaysOffConditions = new List<TenantConfiguration.SiteCollectionConfiguration.AlwaysOffCondition>();
                Schedules = new List<TenantConfiguration.SiteCollectionConfiguration.Schedule>();
                UpdateSessionVariables();
            }


            /// <summary>
            /// Deallocates only Azure workers of this site collection that are online, not in
            /// maintenance and have zero sessions; busy workers keep running even when the target
            /// is zero. Site names are compared case-insensitively through ToLower.
            /// </summary>
            public void DoShutdown()
            {
                using (ScContext scContext = new ScContext())
                {
                    DateTime dateMin = DateTime.UtcNow.AddSeconds(-90);
                    List<Worker> workers = scContext.Workers.Where(w => w.Tenant == this.Tenant && w.SiteCollection.ToLower() == SiteCollection.ToLower() && w.IsAzure && !w.IsInMaintenance && w.LastSessionDataUtc > dateMin && w.LastSessionCountAll < 1 /*0 sessions*/).ToList();

                    if (workers.Any())
                    {
                        foreach (Worker worker in workers)
                        {
                            worker.UpdatePowerState = PowerState.Deallocated.ToString();
                            worker.SaveChanges();
                        }
                        // The rows only record the wanted state; ControlPowerStatesAsync is what
                        // acts on them.
                        new Worker().ControlPowerStatesAsync();
                    }
                }
            }

            /// <summary>
            /// Replaces _timeZone with the zone most recent workers report, as the constructor does
            /// once.
            /// </summary>
            public void UpdateTimeZone()
            {
                string timezone = WorkerInfo.PredictLocalTimeZoneId(this.Tenant, SiteCollection);
                _timeZone = TimeZoneInfo.FindSystemTimeZoneById(timezone);

                Log.Info(Tenant, SiteCollection + " Setting time zone to: " + timezone, MethodBase.GetCurrentMethod().Name);
            }

            /// <summary>
            /// Compares the target with the online workers and starts or deallocates Azure workers
            /// to close the gap. workerToShutdown holds the number of Azure workers that should be
            /// running: the target minus online on-premises and online maintenance workers.
            /// Example: target 6 with 1 on-premises and 1 in maintenance gives 4. With 6 Azure
            /// workers online, up to 2 are deallocated; with 3 online, 1 is started.
            /// </summary>
            public void DoScale()
            {
                using (ScContext scContext = new ScContext())
                {
                    // All rows of this site collection, offline ones included, so start candidates
                    // can be chosen from them below.
                    List<Worker> workers = scContext.Workers.Where(v => v.SiteCollection != null && v.Tenant == this.Tenant && v.SiteCollection.ToLower() == SiteCollection.ToLower()).ToList();
                    if (workers.Any())
                    {

                        // Calculate onlineWorkersOnPrem;
                        int onlineWorkersOnPrem = workers.Where(w => !w.IsAzure && !w.IsInMaintenance && (w.LastSessionDataUtc ?? DateTime.MinValue) > DateTime.UtcNow.AddSeconds(-ConsolidationV2SecondsBack)).Count();

                        // Calculate onlineWorkersInAzure;
                        int onlineWorkersInAzure = workers.Where(w => w.IsAzure && !w.IsInMaintenance && (w.LastSessionDataUtc ?? DateTime.MinValue) > DateTime.UtcNow.AddSeconds(-ConsolidationV2SecondsBack)).Count();

                        // Calculate maintenanceWorker;
                        int onlineMaintenanceWorkers = workers.Where(n => n.IsInMaintenance && (n.LastSessionDataUtc ?? DateTime.MinValue) > DateTime.UtcNow.AddSeconds(-ConsolidationV2SecondsBack)).Count();

                        Log.Info(Tenant, SiteCollection + " Try to manage VMs in Azure - localWorkerOnline: " + onlineWorkersOnPrem.ToString() + " azureWorkerOnline: " + onlineWorkersInAzure.ToString() + " _workerRunningOrStarting: " + _workerRunningOrStarting.ToString() + " workerInMaintenance: " + onlineMaintenanceWorkers.ToString(), MethodBase.GetCurrentMethod().Name);


                        // Online maintenance workers still use up part of the target, which is why
                        // CalculateNeededWorkerCount adds them to the minimum.
                        int workerToShutdown = _workerRunningOrStarting - onlineWorkersOnPrem - onlineMaintenanceWorkers;
                        if (workerToShutdown <= onlineWorkersInAzure)
                        {
                            // Shutdown VMs in Azure if needed
                            int maxToShutdown = onlineWorkersInAzure - workerToShutdown;
                            if (maxToShutdown > 0)
                            {

                                // Only reachable with a negative need. Example: target 0 with 2
                                // on-premises gives -2, and 3 Azure workers online then give 5,
                                // capped to 3.
                                maxToShutdown = maxToShutdown > onlineWorkersInAzure ? onlineWorkersInAzure : maxToShutdown;

                                Log.Info(Tenant, SiteCollection + $" Try to shutdown up to {maxToShutdown} worker in Azure", MethodBase.GetCurrentMethod().Name);
                                // Uses a stricter 90-second window and requires zero sessions,
                                // taking the highest names first, so fewer than maxToShutdown may
                                // stop. The sequence is deferred and re-evaluated by Any, Count
                                // and the foreach.
                                IEnumerable<Worker> shutDownCandidates = workers.Where(w => w.IsAzure && !w.IsInMaintenance && (w.LastSessionDataUtc ?? DateTime.MinValue) > DateTime.UtcNow.AddSeconds(-90) && w.LastSessionCountAll < 1 /*0 sessions*/).OrderByDescending(w => w.Name).Take(maxToShutdown);
                                if (shutDownCandidates.Any())
                                {
                                    Log.Info(Tenant, SiteCollection + " Shutting down " + shutDownCandidates.Count() + " from max. " + maxToShutdown + " VMs in Azure", MethodBase.GetCurrentMethod().Name);
                                    // Shut down VMs until needed workers are reached
                                    foreach (Worker worker in shutDownCandidates)
                                    {
                                        Log.Info(Tenant, SiteCollection + " Shutting down: " + worker.Name, MethodBase.GetCurrentMethod().Name);
                                        worker.UpdatePowerState = PowerState.Deallocated.ToString();
                                        if (this.CitrixMode != 0)
                                        {
                                            worker.UpdatePowerStateDate = DateTime.UtcNow;
                                        }
                                        worker.SaveChanges();
                                    }
                                    new Worker().ControlPowerStatesAsync();
                                }
                                else
                                {
                                    Log.Info(Tenant, SiteCollection + " There are no free Azure VMs to shutdown.", MethodBase.GetCurrentMethod().Name);
                                }
                            }
                            else
                            {
                                Log.Info(Tenant, SiteCollection + " No scaling action needed", MethodBase.GetCurrentMethod().Name);
                            }
                        }
                        else if (workerToShutdown > onlineWorkersInAzure)
                        {
                            // Startup VMs in Azure if needed
                            int extraWorkersNeeded = workerToShutdown - onlineWorkersInAzure;
                            if (extraWorkersNeeded > 0)
                            {

                                // Caps starts at the license. Example: license 10, 12 Azure
                                // workers needed and 8 online gives 2 starts instead of 4; the
                                // result is never below zero.
                                if (workerToShutdown > SmartScaleLicense.WorkerCount)
                                {
                                    int newLimitedWorkerToStart = (int)SmartScaleLicense.WorkerCount - onlineWorkersInAzure;

                                    if (newLimitedWorkerToStart < 0) newLimitedWorkerToStart = 0;

                                    Log.Warning(Tenant, $"License warning: Max. managed workers are {SmartScaleLicense.WorkerCount}. Correct the number of workers to be startup from {extraWorkersNeeded} to {newLimitedWorkerToStart}", MethodBase.GetCurrentMethod().Name);
                                    extraWorkersNeeded = newLimitedWorkerToStart;
                                }

                                if (SmartScaleLicense.ReportToVendor == 1)
                                {
                                    // When the stored report date, rounded down to its day, is a
                                    // day or more behind now, the running maximum restarts at zero
                                    // for the new day.
                                    if (LicenseReportCurrentDayDate.RoundDown(TimeSpan.FromDays(1)) <= DateTime.UtcNow.AddDays(-1))
                                    {
                                        LicenseReportCurrentDayValue = 0; // report is not from today, report new max value as 0
                                    }

                                    // The value reported is the need capped at the license count,
                                    // and it is posted only when it exceeds today's maximum: 3
                                    // then 5 posts twice, and a later 4 does not post.
                                    int valueToReport = workerToShutdown > SmartScaleLicense.WorkerCount ? SmartScaleLicense.WorkerCount : workerToShutdown;

                                    if (valueToReport > LicenseReportCurrentDayValue)
                                    {
                                        LicenseReportCurrentDayValue = workerToShutdown > SmartScaleLicense.WorkerCount ? SmartScaleLicense.WorkerCount : workerToShutdown;
                                        LicenseReportCurrentDayDate = DateTime.UtcNow;


                                        LicenseData licenseData = new LicenseData() { Host = SmartScaleLicense.HostName, LicenseUsedByHostPoolMaxCount = LicenseReportCurrentDayValue, LicenseUsedByHostPoolName = SiteCollection };
                                        Log.Info("Reporting license to vendor: " + JsonConvert.SerializeObject(licenseData, Formatting.Indented), MethodBase.GetCurrentMethod().Name);
                                        LicenseReport.LogAnalytics.PostDataAsync(licenseData);
                                    }
                                }

                                Log.Info(Tenant, SiteCollection + $" Try to startup up {extraWorkersNeeded} new worker in Azure", MethodBase.GetCurrentMethod().Name);
                                IEnumerable<Worker> startupCandidates;

                                // For CitrixMode 0, candidates must also have an entry in
                                // LinkedAzureVms with the same Id and must be offline, meaning
                                // never stamped or stamped over 180 seconds ago. Lowest names come
                                // first, the reverse of the shutdown order.
                                if (CitrixMode == 0)
                                {
                                    DateTime dateMin = DateTime.UtcNow.AddSeconds(-180);
                                    startupCandidates = ((from w in workers
                                                          join l in scContext.LinkedAzureVms on w.Id equals l.Id
                                                          select new { w, l }).Where(a => a.w.IsAzure && !a.w.IsInMaintenance && (a.w.LastSessionDataUtc == null || a.w.LastSessionDataUtc < dateMin)).Select(a => a.w)).OrderBy(x => x.Name).Take(extraWorkersNeeded);
                                }
                                else
                                {
                                    // Otherwise candidates must have been updated within 30
                                    // minutes and stamped over 180 seconds ago. A null stamp makes
                                    // the lifted comparison false, so never-stamped workers are
                                    // not chosen here.
                                    startupCandidates = workers.Where(w => w.IsAzure && !w.IsInMaintenance && w.LastUpdateUtc > DateTime.UtcNow.AddMinutes(-30) && w.LastSessionDataUtc < DateTime.UtcNow.AddSeconds(-180)).OrderBy(w => w.Name).Take(extraWorkersNeeded);
                                }


                                if (startupCandidates.Any())
                                {
                                    Log.Info(Tenant, SiteCollection + " Starting " + startupCandidates.Count() + " from max. " + extraWorkersNeeded + " VMs in Azure", MethodBase.GetCurrentMethod().Name);
                                    // Start VMs until needed workers are reached
                                    foreach (Worker worker in startupCandidates)
                                    {
                                        Log.Info(Tenant, SiteCollection + " Starting: " + worker.Name, MethodBase.GetCurrentMethod().Name);
                                        worker.UpdatePowerState = PowerState.Running.ToString();
                                        // Only a nonzero CitrixMode stamps the request time here.
                                        if (this.CitrixMode != 0)
                                        {
                                            worker.UpdatePowerStateDate = DateTime.UtcNow;
                                        }
                                        worker.SaveChanges();
                                    }
                                    new Worker().ControlPowerStatesAsync();
                                }
                                else
                                {
                                    Log.Warning(Tenant, SiteCollection + " There are no free Azure VMs to startup.", MethodBase.GetCurrentMethod().Name);
                                }
                            }
                        }

                    }
                }
            }

            /// <summary>
            /// Derives _workerRunningOrStarting for the current minute from current, recent and
            /// predicted session counts. A history-driven path, a trend-driven path and a free-slot
            /// check raise newWorkers. A scale-down path lowers the target once its condition has
            /// held for several cycles, and the minimum count, maintenance workers and schedules
            /// set floors. It must follow UpdateSessionVariables, whose states it reads, and its
            /// counters persist across calls, so each call stands for one new minute.
            /// </summary>
            public void CalculateNeededWorkerCount()
            {
                if (_sessionDataValid)
                {
                    string debugString = "";
                    int debug = 0;

                    _workerActive = _siteCollectionStateNow.WorkerActive;
                    // Zero active workers is treated as one, so the capacity terms below never
                    // vanish.
                    _workerActive = _workerActive == 0 ? 1 : _workerActive;
                    // Capacity is measured against the larger of the target already requested and
                    // the active workers, so workers still starting are not requested twice.
                    int maxWorkers = Math.Max(_workerRunningOrStarting, _workerActive);
                    if (SimulationWriteSiteCollectionData && _isFirstRun)
                    {
                        _workerActive = _workerRunningOrStarting;
                    }

                    int sessionCountNow = _siteCollectionStateNow.SessionCountAll;
                    int sessionCountLastMinute = _siteCollectionStateLastMinute.SessionCountAll;
                    int sessionCountLastStartupTimeMinutes = _siteCollectionStateLastStartTimeMinutes.SessionCountAll;
                    int sessionCountPredictNow = _siteCollectionStateShouldNow.SessionCountAll;
                    int sessionCountPredictLater = _siteCollectionStatePredicted.SessionCountAll;
                    int newWorkers = 0;

                    // Compares today with history: 30 sessions now against 20 predicted gives 1.5,
                    // and 1 is used when no prediction exists. Above three times active capacity
                    // the factor is fixed at 2, e.g. 2 workers of 15 sessions with 100 sessions.
                    double predictedFactor = sessionCountPredictNow > 0 ? (double)sessionCountNow / (double)sessionCountPredictNow : 1;
                    predictedFactor = sessionCountNow > (3 * _workerActive * ScaleParameters.SessionsPerWorker) ? 2 : predictedFactor;
                    // True when history expects fewer sessions later than now, which blocks the
                    // history-driven growth path.
                    bool sessionsAreReleasing = sessionCountPredictLater < sessionCountPredictNow;

                    if (debug != 0) Console.WriteLine("predictedFactor: " + predictedFactor.ToString());

                    // A negative count is treated as missing and replaced by the current count,
                    // which makes its trend zero.
                    sessionCountLastMinute = sessionCountLastMinute < 0 ? sessionCountNow : sessionCountLastMinute;
                    sessionCountLastStartupTimeMinutes = sessionCountLastStartupTimeMinutes < 0 ? sessionCountNow : sessionCountLastStartupTimeMinutes;


                    // Growth per minute is the smaller of the last-minute change and the average
                    // change over one startup time. Example: 40 now, 36 a minute ago and 30 five
                    // minutes ago with startup 5 give min(4, 2) = 2.
                    double deltaMax = Math.Min(((double)sessionCountNow - sessionCountLastMinute) / 1, ((double)sessionCountNow - sessionCountLastStartupTimeMinutes) / ScaleParameters.WorkerDefaultStartupTimeInMinutes) * 1;
                    if (debug != 0) Console.WriteLine("deltaMax " + deltaMax.ToString());

                    // Check if new workers are needed
                    if (sessionCountPredictLater * predictedFactor * (1 + ScaleParameters.SecurityServeInPercv) > sessionCountNow && sessionCountPredictLater * predictedFactor > (maxWorkers * ScaleParameters.SessionsPerWorker) && !sessionsAreReleasing)
                    {
                        // History-driven path. It is taken when the scaled later prediction plus
                        // reserve exceeds current sessions, the scaled prediction exceeds current
                        // capacity, and sessions are not expected to fall.
                        debugString += "High";
                        // Extra sessions for a predicted rise, damped by SessionsPerWorker cubed
                        // over itself plus current sessions. With 15 per worker and 28 sessions
                        // the factor is 3375/(3375+28), about 0.99; it falls to 0.5 at 3375
                        // sessions.
                        double predictedExtraSessions = (sessionCountPredictLater - sessionCountPredictNow) * predictedFactor * (1 + ScaleParameters.SecurityServeInPercv) * Math.Pow(ScaleParameters.SessionsPerWorker, 3) / (Math.Pow(ScaleParameters.SessionsPerWorker, 3) + _siteCollectionStateNow.SessionCountAll);

                        // The extra is kept only when sessions rose faster per minute over the
                        // startup time than the per-worker reserve and already exceed active
                        // capacity; otherwise it is zero.
                        bool sessionsRiseFasterThanReserve = ((double)sessionCountNow - sessionCountLastStartupTimeMinutes) / ScaleParameters.WorkerDefaultStartupTimeInMinutes > (ScaleParameters.SessionsPerWorker * ScaleParameters.SecurityServeInPercv) && ((_workerActive) * ScaleParameters.SessionsPerWorker) < sessionCountNow;
                        predictedExtraSessions = sessionCountNow > 0 & sessionsRiseFasterThanReserve ? predictedExtraSessions : 0;

                        // Workers needed to carry the scaled later prediction plus extras,
                        // additions and one reserve beyond current capacity. Example: 15 per
                        // worker, reserve 0.2, maxWorkers 2, later prediction 40, factor 1 and
                        // extra 0 give (40 + 3 - 30) / 15 = 0.87, rounded up to 1.
                        newWorkers = ((sessionCountPredictLater * predictedFactor + predictedExtraSessions + ScaleParameters.AddSessionsForCalculation + ScaleParameters.SecurityServeInPercv * ScaleParameters.SessionsPerWorker - maxWorkers * ScaleParameters.SessionsPerWorker) / ScaleParameters.SessionsPerWorker).RoundUp();
                    }
                    else if (sessionCountNow + ScaleParameters.WorkerDefaultStartupTimeInMinutes * (deltaMax) > ScaleParameters.SessionsPerWorker * (maxWorkers))
                    {
                        // Trend path, taken when the sessions expected after one startup time at
                        // deltaMax exceed current capacity; for example 28 + 5 × 2 = 38 against
                        // 30.
                        debugString += "Accelerated ";

                        // One worker plus the rounded-up overflow. Example: 28 sessions, deltaMax
                        // 2, reserve 0.2 and 2 workers of 15 give 1 + RoundUp(0.4 / 15) = 2.
                        newWorkers = 1 + ((sessionCountNow + ScaleParameters.AddSessionsForCalculation + (deltaMax) * (1 + ScaleParameters.SecurityServeInPercv) - maxWorkers * ScaleParameters.SessionsPerWorker) / ScaleParameters.SessionsPerWorker).RoundUp();
                    }


                    int additionalSecurityServe = sessionCountNow > 0.5 * ScaleParameters.SessionsPerWorker ? 0 : 0;

                    // if not all workers are busy (enough) recalculate
                    if (sessionCountNow + ScaleParameters.AddSessionsForCalculation + (additionalSecurityServe + ScaleParameters.SecurityServeInPercv) * ScaleParameters.SessionsPerWorker > (_workerActive) * ScaleParameters.SessionsPerWorker)
                    {
                        // Free-slot check against active workers only. When sessions plus
                        // additions and one worker's reserve exceed their capacity, the rounded-up
                        // shortfall replaces newWorkers if it is larger. Example: 28 sessions,
                        // reserve 0.2 and 2 workers of 15 give 31 > 30 and RoundUp(31/15 - 2) = 1.
                        int newWorkerNeededToFillFreeSlots = ((sessionCountNow + ScaleParameters.AddSessionsForCalculation + (additionalSecurityServe + ScaleParameters.SecurityServeInPercv) * ScaleParameters.SessionsPerWorker) / ScaleParameters.SessionsPerWorker - (_workerActive)).RoundUp();
                        if (newWorkerNeededToFillFreeSlots > newWorkers)
                        {
                            debugString += "Correct ";
                            newWorkers = newWorkerNeededToFillFreeSlots;
                        }

                    }




                    // Counts consecutive minutes without growth; an unchanged count also counts as
                    // not rising.
                    if (sessionCountNow <= sessionCountLastMinute)
                    {
                        _decreasingCount++;
                    }
                    else
                    {
                        _decreasingCount = 0;
                    }



                    // Consecutive empty minutes feed the ScaleDownZeroAfterMinutes test below.
                    if (sessionCountNow == 0)
                    {
                        _scaleDownZeroAfterMinutesCounter++;
                    }
                    else
                    {
                        _scaleDownZeroAfterMinutesCounter = 0;
                    }

                    if (debug != 0) Console.WriteLine("Con/DisCon: " + ((double)_siteCollectionStateNow.SessionCountDiconnected / (double)_siteCollectionStateNow.SessionCountAll).ToString());
                    // Scale-down holds when disconnected sessions exceed the configured share of
                    // all sessions. It also holds when capacity exceeds sessions plus one reserve
                    // and at least one of these applies: sessions are falling; sessions are flat
                    // while history predicts a drop larger than the reserve; there has been no
                    // growth for more than ScaleDownNoIncreasingAfterMinutes cycles; or there have
                    // been zero sessions for more than ScaleDownZeroAfterMinutes cycles. With zero
                    // sessions the share is 0/0, which is NaN in double arithmetic and compares
                    // false.
                    if ((((double)_siteCollectionStateNow.SessionCountDiconnected / (double)_siteCollectionStateNow.SessionCountAll) > ScaleParameters.ScaleDownIfDiscToAllSessionsGreater) || ((Math.Max(_workerRunningOrStarting, _workerActive) * ScaleParameters.SessionsPerWorker) > (sessionCountNow + ScaleParameters.SessionsPerWorker * ScaleParameters.SecurityServeInPercv) && (deltaMax < 0 || (deltaMax == 0 && ((sessionCountPredictNow - sessionCountPredictLater) > (ScaleParameters.SecurityServeInPercv * ScaleParameters.SessionsPerWorker))) || (_decreasingCount > ScaleParameters.ScaleDownNoIncreasingAfterMinutes) || (_scaleDownZeroAfterMinutesCounter > ScaleParameters.ScaleDownZeroAfterMinutes))))
                    {
                        // The counter is tested before it is incremented, so with the default of 3
                        // the target is first lowered on the fifth consecutive qualifying cycle.
                        if (_scaleDownMinCountsCounter > ScaleParameters.ScaleDownMinCounts)
                        {
                            _isScaleDownTime = true;
                            _scaleDownZeroAfterMinutesCounter = 0;
                            // The new target covers current sessions plus additions: 20 sessions
                            // at 15 per worker gives 2, and zero sessions gives 0 before the
                            // minimum below applies.
                            int newWorkerCount = ((double)(sessionCountNow + ScaleParameters.AddSessionsForCalculation) / (double)ScaleParameters.SessionsPerWorker).RoundUp();
                            _workerRunningOrStarting = newWorkerCount;
                        }
                        _scaleDownMinCountsCounter++;
                    }
                    else
                    {
                        // Any cycle that fails the condition restarts the count.
                        _isScaleDownTime = false;
                        _scaleDownMinCountsCounter = 0;
                    }

                    _isFirstRun = false;

                    // In scale-down time the target is recalculated from current sessions every
                    // cycle and growth is ignored.
                    if (_isScaleDownTime)
                    {
                        maxWorkers = ((double)(sessionCountNow + ScaleParameters.AddSessionsForCalculation) / (double)ScaleParameters.SessionsPerWorker).RoundUp();
                        _workerRunningOrStarting = ((double)(sessionCountNow + ScaleParameters.AddSessionsForCalculation) / (double)ScaleParameters.SessionsPerWorker).RoundUp();
                        newWorkers = 0;
                    }
                    else
                    {
                        // Outside scale-down time the target never drops below the active workers.
                        if (newWorkers < 0)
                        {
                            Log.Info(Tenant, $"Site collection: {SiteCollection} - Changing newWorkers from {newWorkers} to 0 while not in scale down time", MethodBase.GetCurrentMethod().Name);
                            newWorkers = 0;
                        }

                        maxWorkers = maxWorkers + newWorkers;
                        // The new target is built on the active workers, not on the previous
                        // target.
                        _workerRunningOrStarting = _workerActive + newWorkers;
                    }

                    // The floor is MinimumWorkerCount plus online maintenance workers, because
                    // DoScale subtracts the latter from the target: minimum 1 with 2 in
                    // maintenance gives at least 3.
                    if (_workerRunningOrStarting < ScaleParameters.MinimumWorkerCount + _activeWorkerInMaintenance)
                    {
                        _workerRunningOrStarting = ScaleParameters.MinimumWorkerCount + _activeWorkerInMaintenance;
                        Log.Info(Tenant, String.Format("Site collection: {0} - Adding {1} workers while some workers are in maintenance mode", SiteCollection, _activeWorkerInMaintenance), MethodBase.GetCurrentMethod().Name);
                    }


                    // Schedules are matched at the local time one startup time ahead, so workers
                    // are running when a window opens.
                    DateTime predictedTime = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, _timeZone).AddMinutes(ScaleParameters.WorkerDefaultStartupTimeInMinutes);

                    // GetHashCode on DayOfWeek returns the enum value, Sunday 0 to Saturday 6; a
                    // Weekday of 7 matches every day.
                    int dayOfWeek = predictedTime.DayOfWeek.GetHashCode();
                    int minuteOfDay = predictedTime.Hour * 60 + predictedTime.Minute;

                    // Among enabled schedules whose half-open window [from, to), in minutes of the
                    // day, contains the predicted minute, the lowest Priority wins; ties go to the
                    // first in list order.
                    TenantConfiguration.SiteCollectionConfiguration.Schedule schedule = Schedules?.Where(n => n.Enabled && (n.Weekday == 7 || n.Weekday == dayOfWeek) && n.TimeFromMinutes <= minuteOfDay && n.TimeToMinutes > minuteOfDay)?.ToList().OrderBy(n => n.Priority).FirstOrDefault();
                    if (schedule != null)
                    {
                        if (schedule.Enabled)
                        {
                            // A schedule only raises the target and ends scale-down time; it never
                            // lowers the target.
                            if (schedule.WorkerCount > _workerRunningOrStarting)
                            {
                                Log.Info(Tenant, string.Format("Site collection: {0} - Schedule time frame is active. Setting min. worker count from {1} to {2}", SiteCollection, _workerRunningOrStarting, schedule.WorkerCount), MethodBase.GetCurrentMethod().Name);
                                _isScaleDownTime = false;
                                _workerRunningOrStarting = schedule.WorkerCount;
                            }
                            else
                            {
                                Log.Info(Tenant, "Site collection: " + SiteCollection + " - Schedule time frame is active. Correction of minimum worker count is not needed", MethodBase.GetCurrentMethod().Name);
                            }
                        }
                    }

                    string isScaleDownTime = " Scale down time: " + (_isScaleDownTime ? "yes" : "no ");
                    debugString = debugString.Length > 0 ? " - Actions: " + debugString : "";

                    Log.Info(Tenant, "Site collection: " + SiteCollection + isScaleDownTime + " SessionCount: " + sessionCountNow.ToString() + " Active worker: " + _workerActive.ToString() + " New worker: " + newWorkers.ToString() + " Running+Starting: " + _workerRunningOrStarting.ToString() + debugString, MethodBase.GetCurrentMethod().Name);
                    Log.Info(Tenant, "Site collection: " + SiteCollection + " addSessionsForCalculation: " + ScaleParameters.AddSessionsForCalculation.ToString() + " deltaMax: " + deltaMax.ToString() + " predictedFactor: " + predictedFactor + " sessionCountPredictNow: " + sessionCountPredictNow.ToString() + " sessionCountPredictLater: " + sessionCountPredictLater.ToString() + " sessionCountLastMinute: " + sessionCountLastMinute.ToString() + " sessionCountLastNminute  : " + sessionCountLastStartupTimeMinutes.ToString(), MethodBase.GetCurrentMethod().Name);

                    // Posts one JSON record per calculation with its inputs and result; the UTC
                    // time is derived from the state's local time and the site's zone.
                    dynamic logEntry = new ExpandoObject();
                    logEntry.DateTimeUtc = TimeZoneInfo.ConvertTimeToUtc(_siteCollectionStateNow.LocalTime, _timeZone);
                    logEntry.LocalTime = _siteCollectionStateNow.LocalTime;
                    logEntry.Type = "Data";
                    logEntry.TenantId = Tenant;
                    logEntry.Site = SiteCollection;
                    logEntry.IsScaleDownTime = _isScaleDownTime;
                    logEntry.Sessions = sessionCountNow;
                    logEntry.Workers_Active = _workerActive;
                    logEntry.Workers_New = newWorkers;
                    logEntry.Workers_RunningOrStarting = _workerRunningOrStarting;
                    logEntry.Action = debugString;
                    logEntry.Sessions_PerWorker = ScaleParameters.SessionsPerWorker;
                    logEntry.Sessions_AddSessions = ScaleParameters.AddSessionsForCalculation;
                    logEntry.Sessions_PredictNow = sessionCountPredictNow;
                    logEntry.Sessions_PredictLater = sessionCountPredictLater;

                    LogAnalytics.PostDataAsync("-SiteCollections", JsonConvert.SerializeObject(logEntry), "DateTimeUtc");


                }
                else
                {
                    Log.Error(Tenant, "Cannot calculate needed worker count for site collection " + SiteCollection, MethodBase.GetCurrentMethod().Name);
                }
            }

            /// <summary>
            /// Reloads at the minute last set in _sessionNowDateTimeLocal.
            /// </summary>
            public void UpdateSessionVariables()
            {
                UpdateSessionVariables(_sessionNowDateTimeLocal);
            }

            /// <summary>
            /// Read all needed averaged session state data
            /// </summary>
            /// <param name="localTime"></param>
            public void UpdateSessionVariables(DateTime localTime)
            {
                // Rounds the request down to the whole minute under which states are stored.
                localTime = localTime.AddSeconds(0).RoundDown(TimeSpan.FromMinutes(1));

                // Guid.Empty in the result means no state, exact or averaged, was found for that
                // minute.
                SiteCollectionState siteCollectionState = new SiteCollectionState().GetExactOrAverageSiteCollectionState(this.Tenant, SiteCollection, localTime);
                if (siteCollectionState.Guid != Guid.Empty)
                {
                    Log.Info(Tenant, "Set session data for AutoScaling site collection " + SiteCollection + " at " + siteCollectionState.LocalTime.ToString(), MethodBase.GetCurrentMethod().Name);

                    _sessionDataValid = true;
                    _sessionNowDateTimeLocal = siteCollectionState.LocalTime;
                    // The UTC time is taken from the requested minute, while the local time comes
                    // from the state returned.
                    _sessionNowDateTimeUtc = TimeZoneInfo.ConvertTimeToUtc(localTime, _timeZone);

                    _siteCollectionStateNow = siteCollectionState;

                    // The later prediction looks ahead one startup time enlarged by the reserve
                    // and rounded up: reserve 0.2 and startup 5 give 6 minutes.
                    _siteCollectionStateLastMinute = new SiteCollectionState().GetExactOrAverageSiteCollectionState(this.Tenant, SiteCollection, _sessionNowDateTimeLocal.AddMinutes(-1));
                    _siteCollectionStateLastStartTimeMinutes = new SiteCollectionState().GetExactOrAverageSiteCollectionState(this.Tenant, SiteCollection, _sessionNowDateTimeLocal.AddMinutes(-ScaleParameters.WorkerDefaultStartupTimeInMinutes));
                    _siteCollectionStateShouldNow = GetSiteCollectionStatePredicted(localTime);
                    _siteCollectionStatePredicted = GetSiteCollectionStatePredicted(localTime.AddMinutes(((1 + ScaleParameters.SecurityServeInPercv) * ScaleParameters.WorkerDefaultStartupTimeInMinutes).RoundUp()));

                    // Only the first load takes the active count from here; later cycles take it
                    // in CalculateNeededWorkerCount.
                    if (_workerActive < 0)
                    {
                        _workerActive = _siteCollectionStateNow.WorkerActive;
                    }

                    // Reset first, so a failed read leaves zero maintenance workers rather than an
                    // old count.
                    _activeWorkerInMaintenance = 0;
                    try
                    {
                        using (ScContext scContext = new ScContext())
                        {
                            DateTime dateMin = DateTime.UtcNow.AddSeconds(-90);
                            _activeWorkerInMaintenance = scContext.Workers.Where(w => w.Tenant == this.Tenant && w.SiteCollection.ToLower() == SiteCollection.ToLower() && w.IsInMaintenance && (w.LastSessionDataUtc ?? DateTime.MinValue) > dateMin).Count();
                        }
                    }
                    catch
                    {
                        Log.Warning(Tenant, "Site collection: " + SiteCollection + " - cannot read worker table to calculate active maintained workers", MethodBase.GetCurrentMethod().Name);
                    }



                }
                else
                {
                    Log.Debug(Tenant, "No SiteCollectionState for " + SiteCollection + " at " + localTime.ToString(), MethodBase.GetCurrentMethod().Name);
                    _sessionDataValid = false;
                }

            }

            /// <summary>
            /// Predicts the state at a local time from history; with both look-backs at 0 it copies
            /// the current state. Otherwise it reads the same minute 7, 14 and more days back,
            /// stopping at the first missing week. If at most half the configured weeks were found,
            /// it adds the same minute 1 to LookBackDays days back, skipping missing days. Each
            /// field is the maximum across samples, so fields may come from different days.
            /// </summary>
            private SiteCollectionState GetSiteCollectionStatePredicted(DateTime predictedTime)
            {
                SiteCollectionState sessionCountPredicted = new SiteCollectionState();

                if (ScaleParameters.LookBackWeeks == 0 && ScaleParameters.LookBackDays == 0)
                {
                    Log.Info(Tenant, "Prediction is disabled while LookBackWeeks and Days = 0 (" + SiteCollection + ")", MethodBase.GetCurrentMethod().Name);

                    sessionCountPredicted.SessionCountAll = _siteCollectionStateNow.SessionCountAll;
                    sessionCountPredicted.SessionCountDiconnected = _siteCollectionStateNow.SessionCountDiconnected;
                    sessionCountPredicted.SessionCountConnected = _siteCollectionStateNow.SessionCountConnected;
                    sessionCountPredicted.Load = _siteCollectionStateNow.Load;
                    sessionCountPredicted.WorkerActive = _siteCollectionStateNow.WorkerActive;
                    sessionCountPredicted.WorkerLocalActive = _siteCollectionStateNow.WorkerLocalActive;
                    sessionCountPredicted.WorkerAzureActive = _siteCollectionStateNow.WorkerAzureActive;
                }
                else
                {
                    List<SiteCollectionState> siteCollectionStateList = new List<SiteCollectionState>();

                    // read sessions from last week
                    for (int i = 1; i < ScaleParameters.LookBackWeeks + 1; i++)
                    {
                        SiteCollectionState siteCollectionState = new SiteCollectionState().GetExactOrAverageSiteCollectionState(Tenant, SiteCollection, predictedTime.AddDays(-7 * (i)));
                        if (siteCollectionState.Guid != Guid.Empty)
                        {
                            siteCollectionStateList.Add(siteCollectionState);
                        }
                        else
                        {
                            // Setting i to the limit ends the loop after the increment, so weeks
                            // beyond the first gap are not read.
                            i = ScaleParameters.LookBackWeeks; // stop loop
                        }
                    }

                    // if to less data st that point - use day instead
                    if (siteCollectionStateList.Count <= ScaleParameters.LookBackWeeks / 2.0)
                    {
                        // read sessions from last day
                        for (int i = 1; i < ScaleParameters.LookBackDays + 1; i++)
                        {
                            // Example with 3 weeks: if week one is found and week two is missing,
                            // 1 sample is at most 1.5, so daily samples are added to it.
                            SiteCollectionState siteCollectionState = new SiteCollectionState().GetExactOrAverageSiteCollectionState(Tenant, SiteCollection, predictedTime.AddDays(-1 * (i)));
                            if (siteCollectionState.Guid != Guid.Empty)
                            {
                                siteCollectionStateList.Add(siteCollectionState);
                            }
                        }
                    }

                    sessionCountPredicted = new SiteCollectionState();
                    // The prediction gets a fresh Guid and is only held in memory here.
                    sessionCountPredicted.Guid = Guid.NewGuid();
                    sessionCountPredicted.LocalTime = predictedTime;
                    sessionCountPredicted.Tenant = Tenant;
                    sessionCountPredicted.SiteCollection = SiteCollection;

                    // Fewer samples than LookBackCountMin (default 1) fall back to the current
                    // state.
                    if (siteCollectionStateList.Count >= ScaleParameters.LookBackCountMin)
                    {
                        sessionCountPredicted.SessionCountAll = siteCollectionStateList.Max(x => x.SessionCountAll);
                        sessionCountPredicted.SessionCountDiconnected = siteCollectionStateList.Max(x => x.SessionCountDiconnected);
                        sessionCountPredicted.SessionCountConnected = siteCollectionStateList.Max(x => x.SessionCountConnected);
                        sessionCountPredicted.Load = siteCollectionStateList.Max(x => x.Load);
                        sessionCountPredicted.WorkerActive = siteCollectionStateList.Max(x => x.WorkerActive);
                        sessionCountPredicted.WorkerLocalActive = siteCollectionStateList.Max(x => x.WorkerLocalActive);
                        sessionCountPredicted.WorkerAzureActive = siteCollectionStateList.Max(x => x.WorkerAzureActive);

                    }
                    else
                    {
                        Log.Warning(Tenant, "Not enough past data to make a prediction (" + SiteCollection + ")", MethodBase.GetCurrentMethod().Name);

                        sessionCountPredicted.SessionCountAll = _siteCollectionStateNow.SessionCountAll;
                        sessionCountPredicted.SessionCountDiconnected = _siteCollectionStateNow.SessionCountDiconnected;
                        sessionCountPredicted.SessionCountConnected = _siteCollectionStateNow.SessionCountConnected;
                        sessionCountPredicted.Load = _siteCollectionStateNow.Load;
                        sessionCountPredicted.WorkerActive = _siteCollectionStateNow.WorkerActive;
                        sessionCountPredicted.WorkerLocalActive = _siteCollectionStateNow.WorkerLocalActive;
                        sessionCountPredicted.WorkerAzureActive = _siteCollectionStateNow.WorkerAzureActive;

                    }
                }

                return sessionCountPredicted;
            }

            /// <summary>
            /// Resolves the zone and loads the state for the current local minute using the default
            /// ScaleParameters, since the owner can assign its own only after construction. It then
            /// starts the background loop.
            /// </summary>
            public AutoScale(Guid tenant, string siteCollection)
            {
                Log.Info(tenant, "Initializing AutoScale object for site collection " + siteCollection, MethodBase.GetCurrentMethod().Name);

                this.Tenant = tenant;
                this.SiteCollection = siteCollection;

                _timeZone = TimeZoneInfo.FindSystemTimeZoneById(WorkerInfo.PredictLocalTimeZoneId(tenant, siteCollection));

                UpdateSessionVariables(TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, _timeZone));

                _updateThread = new Thread(WorkerThread) { IsBackground = true };
                _updateThread.Start();
            }

            /// <summary>
            /// Aborts the loop thread; SuppressFinalize keeps the finalizer's log line from running
            /// for a disposed object.
            /// </summary>
            public void Dispose()
            {
                Log.Info(Tenant, "Disposing AutoScale object for site collection " + SiteCollection, MethodBase.GetCurrentMethod().Name);

                _updateThread.Abort();
                GC.SuppressFinalize(this);
            }

            /// <summary>
            /// Only logs. The running loop thread refers to this instance through its delegate, so
            /// an undisposed scaler is not collected while that thread runs.
            /// </summary>
            ~AutoScale()
            {
                Log.Info(Tenant, "Destroying AutoScale object for site collection " + SiteCollection, @"Finalize");
            }

            /// <summary>
            /// Background loop of one scaler, run every ten seconds. Each pass either applies an
            /// active AlwaysOff window, or takes the newest consolidated state and removes states
            /// dated in the future. If that state is recent enough, the pass recalculates once per
            /// new local minute and calls DoScale when anything changed. An exception ends only the
            /// current pass.
            /// </summary>
            private void WorkerThread()
            {
                const int timeCycleInMilliseconds = 10 * 1000;

                // Run every timeCycleInMilliseconds

                int startDelayInMilliseconds;
                // A random start offset of up to one cycle spreads scalers that are created
                // together.
                lock (Rnd) startDelayInMilliseconds = Rnd.Next(0, timeCycleInMilliseconds);
                Thread.Sleep(startDelayInMilliseconds);

                DateTime doAutoScaleForLocalTime = DateTime.MinValue;

                while (true)
                {
                    try
                    {
                        if (!Break)
                        {
                            DateTime timeNow = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, _timeZone);

                            int dayOfWeek = timeNow.DayOfWeek.GetHashCode();
                            int minuteOfDay = timeNow.Hour * 60 + timeNow.Minute;

                            if (ScaleParameters.Enabled)
                            {
                                // Uses the same window and priority rules as schedules, at the
                                // current local minute. A match sets the target to zero and
                                // deallocates idle Azure workers; workers with sessions stay up.
                                TenantConfiguration.SiteCollectionConfiguration.AlwaysOffCondition alwaysOff = AlwaysOffConditions.Where(n => n.Enabled && (n.Weekday == 7 || n.Weekday == dayOfWeek) && n.TimeFromMinutes <= minuteOfDay && n.TimeToMinutes > minuteOfDay).ToList().OrderBy(n => n.Priority).FirstOrDefault();

                                if (alwaysOff != null && alwaysOff.Enabled)
                                {
                                    Log.Info(Tenant, "Site collection: " + SiteCollection + " - AlwaysOffCondition is true. Shutting down Azure workers without connections", MethodBase.GetCurrentMethod().Name);
                                    _workerRunningOrStarting = 0;
                                    DoShutdown();
                                }
                                else
                                {
                                    // Newest state of this site collection; its local time decides
                                    // which minute is scaled.
                                    SiteCollectionState siteCollectionState = new SiteCollectionState().GetNewestSiteCollectionState(this.Tenant, SiteCollection);
                                    if (siteCollectionState != null)
                                    {

                                        _sessionNowDateTimeLocal = siteCollectionState.LocalTime;
                                        _sessionNowDateTimeUtc = TimeZoneInfo.ConvertTimeToUtc(_sessionNowDateTimeLocal, _timeZone);

                                        // A state more than 20 minutes ahead of UTC leads to
                                        // deleting all states later than the current local time.
                                        // The fields still hold the future time, so this pass ends
                                        // in the out-of-window branch below.
                                        if (_sessionNowDateTimeUtc > DateTime.UtcNow.AddMinutes(20))
                                        {
                                            DateTime fromLocalTime = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, _timeZone);

                                            Log.Warning(Tenant, "Site collection: " + SiteCollection + " - Has data int the future. This could cause by a change of the time zone. Removing data never then local time " + fromLocalTime.ToString(), MethodBase.GetCurrentMethod().Name);

                                            // Delete data

                                            try
                                            {
                                                using (ScContext scContext = new ScContext())
                                                {
                                                    var states = scContext.SiteCollectionStates.Where(s => s.Tenant == Tenant && s.SiteCollection.ToUpper() == SiteCollection.ToUpper() && s.LocalTime > fromLocalTime);
                                                    if (states.Any())
                                                    {
                                                        scContext.SiteCollectionStates.RemoveRange(states); scContext.SaveChanges();
                                                    }
                                                }
                                            }
                                            catch (Exception)
                                            {
                                                Log.Error(Tenant, "Site collection: " + SiteCollection + " - Deleting failed", MethodBase.GetCurrentMethod().Name);
                                            }

                                        }

                                        TimeSpan timeSpan = _sessionNowDateTimeUtc.Subtract(DateTime.UtcNow);
                                        // The state must lie within the configured number of
                                        // minutes on either side of now. With a setting of 10, a
                                        // state 4 minutes old gives -4 and is used; one 12 minutes
                                        // old is not.
                                        if (timeSpan.TotalMinutes < int.Parse(ConfigurationManager.AppSettings["AzureControl-SessionTimeBackValidInMinutes"]) && timeSpan.TotalMinutes > -int.Parse(ConfigurationManager.AppSettings["AzureControl-SessionTimeBackValidInMinutes"]))
                                        {
                                            // The calculation runs once per state minute; later
                                            // passes over the same minute do nothing.
                                            if (doAutoScaleForLocalTime != _sessionNowDateTimeLocal)
                                            {
                                                Log.Info(Tenant, "Site collection: " + SiteCollection + " - Starting AutoScale task for local time " + _sessionNowDateTimeLocal.ToString(), MethodBase.GetCurrentMethod().Name);

                                                UpdateSessionVariables();

                                                int tempWorkerActive = _workerActive;
                                                bool tempIsScaleDownTime = _isScaleDownTime;
                                                int tempWorkerRunningOrStarting = _workerRunningOrStarting;
                                                CalculateNeededWorkerCount();
                                                // DoScale is called when the active count,
                                                // scale-down flag or target changed, or when the
                                                // earlier active count differs from the new target.
                                                if (tempWorkerActive != _workerActive || tempIsScaleDownTime != _isScaleDownTime || tempWorkerRunningOrStarting != _workerRunningOrStarting || tempWorkerActive != _workerRunningOrStarting)
                                                {
                                                    Log.Info(Tenant, "Site collection: " + SiteCollection + " - parameters changed.Info - workerActive: " + tempWorkerActive.ToString() + " _workerActive: " + _workerActive.ToString() + " workerRunningOrStarting: " + tempWorkerRunningOrStarting.ToString() + " _workerRunningOrStarting: " + _workerRunningOrStarting.ToString() + " isScaleDownTime != _isScaleDownTime: " + (tempIsScaleDownTime != _isScaleDownTime).ToString(), MethodBase.GetCurrentMethod().Name);
                                                    Log.Info(Tenant, "Site collection: " + SiteCollection + " - parameters changed. Handle start/stop/logoff of virtual machines if needed", MethodBase.GetCurrentMethod().Name);
                                                    DoScale();
                                                }

                                                doAutoScaleForLocalTime = _sessionNowDateTimeLocal;
                                            }
                                        }
                                        else
                                        {
                                            Log.Warning(Tenant, "Cannot AutoScale site collection " + SiteCollection + " because the time difference is to high (" + timeSpan.TotalMinutes.ToString() + " minutes)", MethodBase.GetCurrentMethod().Name);

                                            // Without fresh data the target falls back to
                                            // MinimumWorkerCount, and DoScale runs on every pass
                                            // while the data stays stale; with a minimum of 0
                                            // nothing changes.
                                            if (ScaleParameters.MinimumWorkerCount > 0)
                                            {
                                                Log.Info(Tenant, "Try to correct worker count for: " + SiteCollection + " Current parameters: MinimumWorkerCount: " + ScaleParameters.MinimumWorkerCount.ToString() + " - Last reported: _workerActive: " + _workerActive.ToString() + " - _workerRunningOrStarting: " + _workerRunningOrStarting.ToString() + "", MethodBase.GetCurrentMethod().Name);
                                                _workerRunningOrStarting = ScaleParameters.MinimumWorkerCount; // overwrite calculated counts with min worker count
                                                        Log.Info(Tenant, "Site collection restarting: " + SiteCollection + " - parameters changed. Handle start/stop/logoff of virtual machines if needed", MethodBase.GetCurrentMethod().Name);
                                                DoScale();
                                            }
                                        }
                                    }
                                    else
                                    {
                                        Log.Warning(Tenant, "Cannot AutoScale site collection " + SiteCollection + " because of no SiteCollectionData", MethodBase.GetCurrentMethod().Name);

                                    }

                                };
                            }
                            else
                            {
                                Log.Info(Tenant, "Site collection: " + SiteCollection + " Site collection is disabled. Skipping task.", MethodBase.GetCurrentMethod().Name);
                            }
                        

                        }
                    }
                    catch (Exception e)
                    {
                        Log.Error(Tenant, "Site collection: " + SiteCollection + " - AutoScale task failed: " + e.Message, MethodBase.GetCurrentMethod().Name);
                    }

                    Thread.Sleep(timeCycleInMilliseconds);
                }
            }





            /// <summary>
            /// Test helper that deletes the states of a fixed test tenant and site, then writes one
            /// state per minute over a 12-hour span plus a second series one day later. Today's
            /// sessions follow a half sine that peaks at maxSessions in the middle, so minute 360
            /// gives 150. The next day's series is zero outside minutes 31 to 569 and follows a
            /// faster sine inside them; minute 120 gives 78.
            /// </summary>
            public void Test_GenerateTestData()
            {
                int maxSessions = 150;
                DateTime from = DateTime.Parse("1.1.2018 06:00");
                DateTime to = DateTime.Parse("1.1.2018 18:00");
                string tenantString = "11111111-0000-0000-0000-000000000000";
                string siteString = "Simulation";

                Guid tenantGuid = Guid.Parse(tenantString);

                ScContext scContext = new ScContext();

                string sqlCommand = "DELETE FROM [SiteCollectionStates] where [Tenant]={0} and [SiteCollection]={1};";
                // The values are passed as command parameters through the {0} and {1}
                // placeholders.
                scContext.Database.ExecuteSqlCommand(sqlCommand, tenantString, siteString);

                int fromTotalMinutes = Convert.ToInt32(to.Subtract(from).TotalMinutes);

                for (int m = 0; m < fromTotalMinutes; m++)
                {
                    int sessions = Convert.ToInt32((Math.Sin(Math.PI * m / fromTotalMinutes) * maxSessions));
                    int tomorrowSessions = 0;

                    if (m > 30 && m < 570)
                    {
                        tomorrowSessions = Convert.ToInt32((Math.Sin(0.7 * Math.PI * 2 * (m - (30)) / fromTotalMinutes) * maxSessions * 1));
                    }

                    SiteCollectionState todayState = new SiteCollectionState()
                    {
                        Guid = Guid.Empty,
                        SessionCountAll = sessions,
                        Tenant = tenantGuid,
                        LocalTime = from.AddMinutes(m),
                        WorkerActive = 0,
                        SessionCountConnected = sessions,
                        SiteCollection = siteString,
                        WorkerLocalActive = 0,
                        WorkerAzureActive = 0,
                        Load = 6666,
                        SessionCountDiconnected = 0
                    };

                    SiteCollectionState tomorrowState = new SiteCollectionState()
                    {
                        Guid = Guid.Empty,
                        SessionCountAll = tomorrowSessions,
                        Tenant = tenantGuid,
                        LocalTime = from.AddMinutes(m).AddDays(1),
                        WorkerActive = 0,
                        SessionCountConnected = tomorrowSessions,
                        SiteCollection = siteString,
                        WorkerLocalActive = 0,
                        WorkerAzureActive = 0,
                        Load = 6666,
                        SessionCountDiconnected = 0
                    };

                    todayState.Guid = todayState.GetSpecialGuidFormTenantSiteCollectionLocalTime();
                    tomorrowState.Guid = tomorrowState.GetSpecialGuidFormTenantSiteCollectionLocalTime();

                    // BulkInsert returns the context to use next, so the variable is reassigned
                    // each time; the final SaveChanges and Dispose run on the last context
                    // returned.
                    scContext = scContext.BulkInsert(todayState, m, 1000);
                    scContext = scContext.BulkInsert(tomorrowState, m, 1000);


                    Log.Info("Adding test data for simulation: " + todayState.LocalTime.ToString() + " - " + tomorrowState.LocalTime.ToString(), MethodBase.GetCurrentMethod().Name);
                }

                scContext.SaveChanges();

                Log.Info("Adding test data for simulation - done.", MethodBase.GetCurrentMethod().Name);
                scContext.Dispose();
            }

            /// <summary>
            /// Test hook that seeds the active count and the target before a simulation.
            /// </summary>
            public void Test_SetActivWorkerAndShouldWorker(int activeWorker, int shouldWorker)
            {
                _workerActive = activeWorker;
                _workerRunningOrStarting = shouldWorker;
            }


            /// <summary>
            /// Replays one calculation per minute of the range against stored states, e.g. 60
            /// calculations for one hour. DoScale is never called, so no power state changes.
            /// Counters and target carry over from minute to minute as in live operation.
            /// </summary>
            public void SimulateTestRun(DateTime fromLocalTime, DateTime toLocalTime)
            {
                bool bak = Simulation;

                int fromTotalMinutes = Convert.ToInt32(toLocalTime.Subtract(fromLocalTime).TotalMinutes);

                for (int m = 0; m < fromTotalMinutes; m++)
                {
                    UpdateSessionVariables(fromLocalTime.AddMinutes(m));
                    CalculateNeededWorkerCount();
                }

                Simulation = bak;

            }
        }

        /// <summary>
        /// Keeps timed session and load samples and derives rates from the samples of the last ten
        /// minutes.
        /// </summary>
        public class LoadAcc
        {
            public List<SessionOverTime> SessionOverTimes { get; set; }
            public int SessionCount { get; set; }

            private int _deleteSessionCountOlderThenMinutes = 30;
            private int _maxMinutesToLookBack = 10;

            public LoadAcc()
            {
                SessionOverTimes = new List<SessionOverTime>();
            }


            public class SessionOverTime
            {
                public int SessionCount { get; set; }
                public int Load { get; set; }
                public DateTime DateTimeUtc { get; set; }
            }

            /// <summary>
            /// Rate from the newest and oldest sample in the window: 50 sessions at 10:08 and 40 at
            /// 10:03 give 2 per minute. Fewer than two samples give 0.
            /// </summary>
            public double SessionAccelerationPerMinute()
            {
                double acceleration = 0;
                DateTime now = DateTime.UtcNow;

                List<SessionOverTime> items = SessionOverTimes.Where(s => s.DateTimeUtc > now.AddMinutes(-_maxMinutesToLookBack)).OrderByDescending(s => s.DateTimeUtc).ToList();

                if (items.Count > 1)
                {
                    try
                    {
                        TimeSpan timeSpan = items.FirstOrDefault().DateTimeUtc - items.LastOrDefault().DateTimeUtc;
                        acceleration = (items.FirstOrDefault().SessionCount - items.LastOrDefault().SessionCount) / timeSpan.TotalMinutes;

                    }
                    catch (Exception e)
                    {
                        Log.Error(MethodBase.GetCurrentMethod().Name + ": " + e.Message, MethodBase.GetCurrentMethod().Name);
                    }
                }

                return acceleration;
            }

            public class AccelerationPerMinute
            {
                public double SessionsPerMinute { get; set; }
                public double LoadPerMinute { get; set; }
            }

            /// <summary>
            /// Uses the same window and endpoints as above and returns session and load rates
            /// together; both stay 0 with fewer than two samples.
            /// </summary>
            public AccelerationPerMinute GetAccelerationPerMinute()
            {
                AccelerationPerMinute accelerationPerMinute = new AccelerationPerMinute();
                accelerationPerMinute.SessionsPerMinute = 0;
                accelerationPerMinute.LoadPerMinute = 0;

                DateTime now = DateTime.UtcNow;

                List<SessionOverTime> items = SessionOverTimes.Where(s => s.DateTimeUtc > now.AddMinutes(-_maxMinutesToLookBack)).OrderByDescending(s => s.DateTimeUtc).ToList();

                if (items.Count > 1)
                {
                    try
                    {
                        TimeSpan timeSpan = items.FirstOrDefault().DateTimeUtc - items.LastOrDefault().DateTimeUtc;
                        accelerationPerMinute.SessionsPerMinute = (items.FirstOrDefault().SessionCount - items.LastOrDefault().SessionCount) / timeSpan.TotalMinutes;
                        accelerationPerMinute.LoadPerMinute = (items.FirstOrDefault().Load - items.LastOrDefault().Load) / timeSpan.TotalMinutes;
                    }
                    catch (Exception e)
                    {
                        Log.Error(MethodBase.GetCurrentMethod().Name + ": " + e.Message, MethodBase.GetCurrentMethod().Name);
                    }
                }

                return accelerationPerMinute;
            }
        }

        /// <summary>
        /// Data holder for the worker and session counts of one site collection.
        /// </summary>
        public class SiteCollectionInfo
        {
            public string Name { get; set; }

            public int WorkerRunning { get; set; }
            public int WorkerRunningInAzure { get; set; }
            public int WorkerRunningLocal { get; set; }
            public int WorkerOffline { get; set; }
            public int WorkerOfflineInAzure { get; set; }
            public int WorkerOfflineLocal { get; set; }
            public int WorkerMaintenance { get; set; }
            public int WorkerMaintenanceInAzure { get; set; }
            public int WorkerMaintenanceLocal { get; set; }
            public int WorkerCount { get; set; }
            public int WorkerInMaintenance { get; set; }

            public int SessionActive { get; set; }
            public int SessionDisconnected { get; set; }
            public int SessionAll { get; set; }

            public SiteCollectionInfo()
            {
            }
            public SiteCollectionInfo(Guid tenant, string siteCollectionName)
            {

            }

        }

        /// <summary>
        /// Data holder for one worker's identity, maintenance flag and power states.
        /// </summary>
        public class CitrixWorkerInfo
        {
            public Guid Id { get; set; }
            public Guid Tenant { get; set; }
            public string Name { get; set; }
            public string BrokerName { get; set; }
            public string SiteCollection { get; set; }
            public bool IsInMaintenance { get; set; }

            public string CurrentPowerState { get; set; }
            public string CurrentCitrixPowerState { get; set; }

            public DateTime LastUpdateUtc { get; set; }

        }



        /// <summary>
        /// Requested power state of a worker and the time it was requested.
        /// </summary>
        public class WorkerPowerState
        {
            public Guid Id { get; set; }
            public string Name { get; set; }
            public string SiteCollection { get; set; }
            public string ShouldPowerState { get; set; }
            public DateTime? UpdatePowerStateDate { get; set; }
        }

        /// <summary>
        /// Session figures of one worker or one site collection, built from SessionState rows or
        /// Worker rows.
        /// </summary>
        public class WorkerInfo
        {
            public DateTime? LastResponseUtc { get; set; }
            public DateTime? LastResponseLocalTime { get; set; }
            public int SessionCountAll { get; set; }
            public int SessionCountConnected { get; set; }
            public int SessionCountDiconnected { get; set; }
            public int Load { get; set; }

            public WorkerInfo()
            {
            }

            /// <summary>
            /// Fills this instance from the worker's newest SessionState, converting its local time
            /// to UTC with the worker's zone. Returns null when the worker row or a session row is
            /// missing.
            /// </summary>
            public WorkerInfo WorkInfoFromSessions(Guid id)
            {
                Worker worker = new Worker(id);

                if (worker.Id != Guid.Empty)
                {
                    using (ScContext scContext = new ScContext())
                    {
                        SessionState session = scContext.SessionStates.Where(v => v.WorkerId == id).OrderByDescending(v => v.LocalTime).Take(1).FirstOrDefault();
                        if (session != null)
                        {
                            this.LastResponseUtc = TimeZoneInfo.ConvertTimeToUtc(session.LocalTime, TimeZoneInfo.FindSystemTimeZoneById(worker.LocalTimeZoneId));
                            this.LastResponseLocalTime = session.LocalTime;
                            this.SessionCountAll = session.SessionCountAll;
                            this.SessionCountConnected = session.SessionCountConnected;
                            this.SessionCountDiconnected = session.SessionCountDiconnected;
                            this.Load = session.Load;
                            return this;
                        };
                    }
                }

                return null;
            }

            /// <summary>
            /// Sums the newest SessionState per worker over the last 22 minutes. The reported time
            /// is that of the first row in the list, and null is returned when no worker reported.
            /// </summary>
            public WorkerInfo WorkInfoFromSessions(Guid tenant, string siteCollectionName)
            {


                TimeZoneInfo timeZoneInfo = TimeZoneInfo.FindSystemTimeZoneById(PredictLocalTimeZoneId(tenant, siteCollectionName));
                DateTime localTimeMin = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow.AddMinutes(-22), timeZoneInfo);

                using (ScContext scContext = new ScContext())
                {
                    List<SessionState> sessions = scContext.SessionStates.Where(v => v.Tenant == tenant && v.SiteCollection.ToLower() == siteCollectionName.ToLower() && v.LocalTime > localTimeMin).GroupBy(v => v.WorkerId).Select(g => g.OrderByDescending(v => v.LocalTime).FirstOrDefault()).ToList();


                    if (sessions.Any())
                    {
                        this.LastResponseLocalTime = sessions.First().LocalTime;
                        this.LastResponseUtc = TimeZoneInfo.ConvertTimeToUtc((DateTime)this.LastResponseLocalTime, timeZoneInfo);

                        this.SessionCountAll = sessions.Sum(x => x.SessionCountAll);
                        this.SessionCountConnected = sessions.Sum(x => x.SessionCountConnected);
                        this.SessionCountDiconnected = sessions.Sum(x => x.SessionCountDiconnected);
                        this.Load = Convert.ToInt32(sessions.Average(x => x.Load));

                        return this;
                    }
                }

                return null;
            }


            /// <summary>
            /// Copies the figures stored on the Worker row; the local time stays null while the
            /// worker has never been stamped.
            /// </summary>
            public WorkerInfo(Guid id)
            {
                Worker worker = new Worker(id);
                if (worker.Id != Guid.Empty)
                {
                    TimeZoneInfo timeZoneInfo = TimeZoneInfo.FindSystemTimeZoneById(worker.LocalTimeZoneId);
                    this.LastResponseUtc = worker.LastSessionDataUtc;
                    this.LastResponseLocalTime = this.LastResponseUtc == null ? (DateTime?)null : TimeZoneInfo.ConvertTimeFromUtc((DateTime)this.LastResponseUtc, timeZoneInfo);

                    this.SessionCountAll = worker.LastSessionCountAll;
                    this.SessionCountConnected = worker.LastSessionCountConnected;
                    this.SessionCountDiconnected = worker.LastSessionCountDiconnected;
                    this.Load = worker.LastSessionLoad;
                }
            }

            /// <summary>
            /// Sums all non-maintenance workers stamped within the configured window, taking time
            /// and zone from the first worker in the list. Figures stay zero and times null when no
            /// worker qualifies.
            /// </summary>
            public WorkerInfo(Guid tenant, string siteCollectionName)
            {
                DateTime timeMin = DateTime.UtcNow.AddMinutes(-int.Parse(ConfigurationManager.AppSettings["AzureControl-SessionTimeBackValidInMinutes"]));
                using (ScContext scContext = new ScContext())
                {

                    List<Worker> workers = scContext.Workers.Where(v => v.Tenant == tenant && v.SiteCollection.ToLower() == siteCollectionName.ToLower() && !v.IsInMaintenance && v.LastSessionDataUtc > timeMin).ToList();



                    if (workers.Any())
                    {

                        TimeZoneInfo timeZoneInfo = TimeZoneInfo.FindSystemTimeZoneById(workers.First().LocalTimeZoneId);
                        this.LastResponseUtc = workers.First().LastSessionDataUtc;
                        this.LastResponseLocalTime = TimeZoneInfo.ConvertTimeFromUtc((DateTime)this.LastResponseUtc, timeZoneInfo);

                        this.SessionCountAll = workers.Sum(x => x.LastSessionCountAll);
                        this.SessionCountConnected = workers.Sum(x => x.LastSessionCountConnected);
                        this.SessionCountDiconnected = workers.Sum(x => x.LastSessionCountDiconnected);
                        this.Load = Convert.ToInt32(workers.Average(x => x.LastSessionLoad));
                    }
                }
            }


            /// <summary>
            /// Picks the zone most common among the 12 most recently updated workers, or UTC when
            /// there are none. Grouping keeps first-appearance order and the descending sort is
            /// stable, so a tie goes to the zone of the most recently updated worker: 6 workers of
            /// zone A and 6 of zone B pick whichever zone the newest worker has.
            /// </summary>
            public static string PredictLocalTimeZoneId(Guid tenant, string siteCollectionName)
            {
                using (ScContext scContext = new ScContext())
                {
                    List<Worker> worker = scContext.Workers.Where(v => v.Tenant == tenant && v.SiteCollection.ToLower() == siteCollectionName.ToLower()).OrderByDescending(v => v.LastUpdateUtc).Take(12).ToList();


                    if (worker.Any())
                    {
                        string localTimeZoneId = worker.GroupBy(s => s.LocalTimeZoneId).Select(g => new { Key = g.Key, Count = g.Count() }).OrderByDescending(x => x.Count).FirstOrDefault()?.Key;

                        return localTimeZoneId;
                    }
                    else
                    {
                        return "UTC";
                    }
                }


            }
        }




        /// <summary>
        /// Tenant configuration deserialized from the endpoint key's JSON document, with the tenant
        /// id and CitrixMode copied from the key.
        /// </summary>
        public class TenantConfiguration
        {


            public Guid Tenant { get; set; }
            public int CitrixMode { get; set; }

            public List<SiteCollectionConfiguration> SiteCollectionConfigurations { get; set; } = new List<SiteCollectionConfiguration>();




            /// <summary>
            /// Any failure while parsing, including a document that deserializes to null, is logged
            /// and replaced by a default configuration with no site collections.
            /// </summary>
            public TenantConfiguration GetTenantConfiguration(Guid tenant)
            {
                EndPointKey endPointKey = new EndPointKey(tenant);

                try
                {
                    TenantConfiguration configuration = JsonConvert.DeserializeObject<TenantConfiguration>(endPointKey.Configuration);
                    configuration.Tenant = tenant;
                    configuration.CitrixMode = endPointKey.CitrixMode;
                    return configuration;
                }
                catch (Exception e)
                {
                    Log.Warning(tenant, "Cannot get configuration. Using default settings. Error message: " + e.Message, MethodBase.GetCurrentMethod().Name);
                }

                return new TenantConfiguration() { Tenant = tenant, CitrixMode = endPointKey.CitrixMode };
            }

            /// <summary>
            /// Saves the endpoint key and returns its result; this object's own fields are not
            /// written.
            /// </summary>
            public bool SetTenantConfiguration(EndPointKey endPointKey)
            {
                return endPointKey.SaveChanges();
            }

            public EndPointKey GetFullTenantConfiguration(Guid tenant)
            {
                EndPointKey endPointKey = new EndPointKey(tenant);

                try
                {
                    return endPointKey;
                }
                catch (Exception e)
                {
                    Log.Warning(tenant, "Cannot get configuration. Using default settings. Error message: " + e.Message, MethodBase.GetCurrentMethod().Name);
                }

                return null;
            }





            public void GetAgentConfigurationFromEndPoint()
            {
            }
            /// <summary>
            /// Per-site-collection settings as they appear in the JSON. ScaleParameters is a field
            /// that stays null when the document omits it, which is why ConsolidateSessionDataV3
            /// checks for null.
            /// </summary>
            public class SiteCollectionConfiguration
            {
                public string Name { get; set; }
                public List<ActiveLogoffCondition> ActiveLogoffConditions { get; set; }
                public List<AlwaysOffCondition> AlwaysOffConditions { get; set; }
                public List<Schedule> Schedules { get; set; }



                public ScaleParameter ScaleParameters;
                /// <summary>
                /// Defaults used when the JSON omits a value. SecurityServeInPercv is a fraction:
                /// 0.2 adds 20% to predictions and reserves 3 sessions at 15 per worker. The
                /// scale-down counters are compared with greater-than, so with
                /// ScaleDownZeroAfterMinutes at 10 the zero-session test first holds on the 11th
                /// consecutive empty cycle.
                /// </summary>
                public class ScaleParameter
                {
                    public bool Enabled { get; set; } = true;
                    public bool DoAutoScale { get; set; } = true;
                    public double SecurityServeInPercv { get; set; }
                    public int AddSessionsForCalculation { get; set; }
                    public int SessionsPerWorker { get; set; } = 15;
                    public int WorkerDefaultStartupTimeInMinutes { get; set; } = 5;
                    public int LookBackWeeks { get; set; } = 3;
                    public int LookBackDays { get; set; } = 3;
                    public int LookBackCountMin { get; set; } = 1;
                    public int ScaleDownMinCounts { get; set; } = 3; // + 1
                    public int ScaleDownZeroAfterMinutes { get; set; } = 10; // + 1
                    public int ScaleDownNoIncreasingAfterMinutes { get; set; } = 20; // + 1
                    public int MinimumWorkerCount { get; set; } = 1;
                    public double ScaleDownIfDiscToAllSessionsGreater { get; set; } = 0.4;
                    public double AverageCostPerVmPerHour { get; set; } = 1;
                    public string AverageCostPerVmPerHourCurrency { get; set; } = "$";
                    public string TimeZone { get; set; } = "UTC";
                }


                /// <summary>
                /// Logoff rules; Weekday 7 and times in minutes of the day follow the same scheme
                /// as schedules.
                /// </summary>
                public class ActiveLogoffCondition
                {
                    public bool Enabled { get; set; } = true;
                    public int Priority { get; set; }
                    public bool WorkOnLocalWorkes { get; set; }

                    public string Groups { get; set; } = "*";

                    public int Weekday { get; set; } = 7;
                    public int TimeFromMinutes { get; set; }
                    public int TimeToMinutes { get; set; } = 1440;

                    public int AutoLogoffAfterLastDisconnetedPredictionInMinutes { get; set; } = 5;
                    public int MaxDisconnectedTimeBeforeLogoffInMinutes { get; set; } = 120;
                    public string ExceptIfProcessesRunning { get; set; }
                    public bool ClientLogoffSimulated { get; set; }

                }

                /// <summary>
                /// Disabled by default; the default window, minutes 1200 to 1440, runs from 20:00
                /// until midnight local time on every day.
                /// </summary>
                public class AlwaysOffCondition
                {
                    public bool Enabled { get; set; } = false;
                    public int Priority { get; set; }
                    public int Weekday { get; set; } = 7;
                    public int TimeFromMinutes { get; set; } = 1200;
                    public int TimeToMinutes { get; set; } = 1440;

                }

                /// <summary>
                /// Uses the same window defaults as AlwaysOffCondition; WorkerCount is the floor
                /// applied while the window is active.
                /// </summary>
                public class Schedule
                {
                    public bool Enabled { get; set; } = false;
                    public int Priority { get; set; }
                    public int WorkerCount { get; set; }
                    public int Weekday { get; set; } = 7;
                    public int TimeFromMinutes { get; set; } = 1200;
                    public int TimeToMinutes { get; set; } = 1440;

                }






            }




            public TenantConfiguration()
            {
            }
        }
    }
}
