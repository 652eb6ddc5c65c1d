/*
 * Runs against a live Azure subscription through AzureTest, covering session host consolidation,
 * the handling of hosts that do not come up after a start request, and the WVD REST helpers. The
 * constructor resets state before every test. It disables all endpoint keys, deletes the workers,
 * key and states left by earlier runs for the fixed tenant, and adds one enabled key whose
 * configuration names only pool1. The consolidation tests therefore see this tenant alone. The
 * expected names, session counts and flags describe the resources of that subscription, such as
 * three sessions on vm1 and a second pool, pool2, with no configuration.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Shared;
using Xunit;

namespace SmartScale.Tests
{
    public class AvdTests : AzureTest
    {
        private static readonly Guid Tenant = Guid.Parse("a7d00000-0000-4000-8000-000000000001");
        /// <summary>
        /// Only pool1 gets a time zone. pool2 is left out so that the consolidation falls back to
        /// UTC for it, as the first test checks in the log and on vm4.
        /// </summary>
        private const string Configuration = "{\"SiteCollectionConfigurations\":[{\"Name\":\"rg-smartscale.pool1\",\"ScaleParameters\":{\"TimeZone\":\"Europe/Berlin\"}}]}";

        public AvdTests()
        {
            using (var db = new ScContext())
            {
                // Disabling every key keeps other tenants out of the consolidation. Deleting
                // workers whose ids start with 11110000- keeps power requests or maintenance flags
                // from an earlier test from carrying over.
                db.Database.ExecuteSqlCommand("UPDATE EndPointKeys SET IsEnabled = 0");
                db.Database.ExecuteSqlCommand("DELETE FROM Workers WHERE Id LIKE '11110000-%'");
                db.Database.ExecuteSqlCommand("DELETE FROM EndPointKeys WHERE Tenant = {0}", Tenant.ToString());
                // an earlier test's consolidation may have written its states in another minute
                db.Database.ExecuteSqlCommand("DELETE FROM SiteCollectionStates WHERE Tenant = {0}", Tenant.ToString());
            }
            AddKey(Tenant, Configuration);
        }

        /// <summary>
        /// Loads the stored worker for VM number vm anew on each call, so the asserts read what the
        /// code under test saved rather than an object held in memory.
        /// </summary>
        private static Worker Worker(int vm)
        {
            return new Worker(Guid.Parse(VmId(vm)));
        }

        [Fact]
        public void ConsolidateSessionDataV3WritesWorkersAndOneStatePerHostPool()
        {
            using (var log = new LogCapture())
            {
                Shared.SmartScale.ConsolidateSessionDataV3();
                Assert.Single(log.Lines("Setting host pool time zone to UTC while not other configuration was found. Host pool: rg-smartscale.pool2"));
                // vm4 has a null LastUpdateTime, which is logged as a false unavailable flag; its
                // state is set to availablePlus.
                Assert.Single(log.Lines("Session host pool2/vm4.contoso.local is false flagged as unavailable. Setting state to availablePlus. Reason: LastUpdateTime is null"));
            }

            Worker vm1 = Worker(1);
            // vm1 takes the Berlin time zone from pool1's configuration and its three sessions,
            // and is stored as an Azure worker that is not in maintenance.
            Assert.Equal(new object[] { Tenant, "VM1", "rg-smartscale.pool1", "Europe/Berlin", 3, false, true }, new object[] { vm1.Tenant, vm1.Name, vm1.SiteCollection, vm1.LocalTimeZoneId, vm1.LastSessionCountAll, vm1.IsInMaintenance, vm1.IsAzure });
            Assert.True(vm1.LastSessionDataUtc > DateTime.UtcNow.AddMinutes(-1));
            Assert.Null(Worker(2).LastSessionDataUtc); // shut down
            Assert.True(Worker(3).IsInMaintenance);     // allows no new session
            Assert.Equal("UTC", Worker(4).LocalTimeZoneId);

            using (var db = new ScContext())
            {
                // ToList then Single demands exactly one state row per host pool for this tenant.
                var pool1 = db.SiteCollectionStates.Where(s => s.Tenant == Tenant && s.SiteCollection == "rg-smartscale.pool1").ToList().Single();
                var pool2 = db.SiteCollectionStates.Where(s => s.Tenant == Tenant && s.SiteCollection == "rg-smartscale.pool2").ToList().Single();
                // pool1 counts 3 sessions on one active worker, which is also its one Azure
                // worker; pool2 counts 2 sessions on one active worker.
                Assert.Equal(new[] { 3, 1, 1 }, new[] { pool1.SessionCountAll, pool1.WorkerActive, pool1.WorkerAzureActive });
                Assert.Equal(new[] { 2, 1 }, new[] { pool2.SessionCountAll, pool2.WorkerActive });
                // The state's LocalTime is vm1's last session time converted to Berlin time and
                // cut down to the minute; for example 09:15:42 UTC in winter gives 10:15.
                var berlin = TimeZoneInfo.ConvertTimeFromUtc(vm1.LastSessionDataUtc.Value, TimeZoneInfo.FindSystemTimeZoneById("Europe/Berlin"));
                Assert.Equal(Shared.Tools.Time.RoundDown(berlin, TimeSpan.FromMinutes(1)), pool1.LocalTime);
            }
        }

        [Fact]
        public void SessionHostsThatDoNotComeUpAreSuspendedThenReset()
        {
            // Lowers the wait to 5 minutes, so a start requested ten minutes ago is already
            // overdue.
            using (new AppSetting("ARM-WaitToBeAvailableMinutes", "5"))
            {
                // vm2 was started ten minutes ago and is still shut down: suspended for ARM-MaxSuspendMinutes
                Assert.True(new Worker { Id = Guid.Parse(VmId(2)), Tenant = Tenant, Name = "VM2", UpdatePowerState = "PowerState/running", UpdatePowerStateStarted = true, UpdatePowerStateDate = DateTime.UtcNow.AddMinutes(-10) }.SaveChanges());
                Shared.SmartScale.ConsolidateSessionDataV3();
                Assert.True(Worker(2).IsInMaintenance);
                // The start request stays stored while the host is suspended.
                Assert.Equal("PowerState/running", Worker(2).UpdatePowerState);

                // after forty minutes the request is given up and the suspension ends
                var vm2 = Worker(2);
                // Moving the request date forty minutes back makes the next consolidation give the
                // request up.
                vm2.UpdatePowerStateDate = DateTime.UtcNow.AddMinutes(-40);
                Assert.True(vm2.SaveChanges());
                Shared.SmartScale.ConsolidateSessionDataV3();
                // Giving up clears the request to an empty state, false for started and a null
                // date, and takes the worker out of maintenance.
                Assert.Equal(new object[] { "", false, null, false }, new object[] { Worker(2).UpdatePowerState, Worker(2).UpdatePowerStateStarted, Worker(2).UpdatePowerStateDate, Worker(2).IsInMaintenance });
            }
        }

        [Fact]
        public void AvdResourcesAreReadAndUpdated()
        {
            // Credentials are set and the cached authentication is reset before any REST call, so
            // every call below authenticates with the test app.
            WVD.AppId = AppId;
            WVD.AppSecret = AppSecret;
            WVD.TenantId = AadTenant;
            WVD.ResetAuthentication();
            // The full resource id of pool1; the session host id below is built by appending to
            // it.
            string pool = "/subscriptions/" + Subscription + "/resourceGroups/rg-smartscale/providers/Microsoft.DesktopVirtualization/hostpools/pool1";

            var subscriptions = WVD.GetRestSubscriptions();
            Assert.Equal(Subscription, subscriptions.Single().subscriptionId);
            Assert.Equal("rg-smartscale", subscriptions.Single().RestAzureResourceGroups.Single().name);
            Assert.True(WVD.IsAuthenticated());

            var hostPool = WVD.GetRestHostPool(new WVD.V2.HostPool { Id = pool, Name = "pool1" });
            Assert.Equal("rg-smartscale.pool1", hostPool.FullHostPoolName);
            Assert.Equal(WVD.V2.HostPoolType.Pooled, hostPool.Properties.HostPoolType);

            // The session host is read, AllowNewSession is switched off and written with PUT, and
            // then the host is read back. This checks both the PUT response and what was stored,
            // while Available status and three sessions stay unchanged.
            var sessionHost = WVD.GetRestSessionHost(new WVD.V2.SessionHost { Id = pool + "/sessionHosts/vm1.contoso.local" });
            Assert.Equal("vm1", sessionHost.ShortName);
            Assert.True(sessionHost.Properties.AllowNewSession);
            sessionHost.Properties.AllowNewSession = false;
            Assert.False(WVD.PutRestSessionHost(sessionHost).Properties.AllowNewSession);
            var readBack = WVD.GetRestSessionHost(sessionHost);
            Assert.False(readBack.Properties.AllowNewSession);
            Assert.Equal(WVD.V2.SessionHostStatus.Available, readBack.Properties.Status);
            Assert.Equal(3, readBack.Properties.Sessions);
            // App and Desktop are checked only for deserialization: friendlyName nested under
            // properties maps to Properties.FriendlyName.
            Assert.Equal("Word", JsonConvert.DeserializeObject<WVD.V2.App>("{\"properties\":{\"friendlyName\":\"Word\"}}").Properties.FriendlyName);
            Assert.Equal("Desktop", JsonConvert.DeserializeObject<WVD.V2.Desktop>("{\"properties\":{\"friendlyName\":\"Desktop\"}}").Properties.FriendlyName);

            using (var log = new LogCapture())
            {
                // The client is obtained before the refresh; the capture must then hold exactly
                // one refresh line and no line containing " Error ".
                WVD.GetRestClient();
                WVD.RefreshGraphAuthentication();
                Assert.Single(log.Lines("RefreshGraphAuthentication - Refreshing authentication token. Now valid to"));
                Assert.Empty(log.Lines(" Error "));
            }
        }
    }
}
