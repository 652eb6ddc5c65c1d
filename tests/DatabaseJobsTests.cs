/*
 * Database tests for turning per-worker session states into one site collection state per minute,
 * for tenant keys and configuration with their cache, for the plain session record types, and for
 * the load acceleration measure. Each test uses a new tenant Guid or fixed timestamps of its own,
 * so its rows can be picked out again. Results are read back through new objects or a fresh
 * ScContext, so the tests see what was saved rather than what they hold in memory.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Shared;
using Xunit;
using TenantConfiguration = Shared.SmartScale.TenantConfiguration;

namespace SmartScale.Tests
{
    public class DatabaseJobsTests : DatabaseTest
    {
        /// <summary>
        /// The name comes from the first six characters of the tenant Guid. Both update times are
        /// set to the given moment, from which the consolidation finds the last complete minute.
        /// </summary>
        private static Worker AddWorker(Guid tenant, string site, bool isAzure, DateTime lastSessionDataUtc)
        {
            var worker = new Worker { Id = Guid.NewGuid(), Tenant = tenant, SiteCollection = site, Name = "W" + tenant.ToString().Substring(0, 6), IsAzure = isAzure, LocalTimeZoneId = "UTC", LastUpdateUtc = lastSessionDataUtc, LastSessionDataUtc = lastSessionDataUtc };
            Assert.True(worker.SaveChanges());
            return worker;
        }

        /// <summary>
        /// Stores one minute of one worker with connected sessions equal to all sessions.
        /// </summary>
        private static void AddSessionState(Worker worker, DateTime localTime, int sessions, int load)
        {
            Assert.True(new SessionState { Tenant = worker.Tenant, SiteCollection = worker.SiteCollection, WorkerId = worker.Id, WorkerName = worker.Name, LocalTime = localTime, SessionCountAll = sessions, SessionCountConnected = sessions, Load = load }.SaveChanges());
        }

        /// <summary>
        /// Ordered by LocalTime, so index 0 is the earliest minute.
        /// </summary>
        private static SiteCollectionState[] States(Guid tenant)
        {
            using (var db = new ScContext())
            {
                return db.SiteCollectionStates.Where(s => s.Tenant == tenant).OrderBy(s => s.LocalTime).ToArray();
            }
        }

        [Fact]
        public void ConsolidationWritesOneStatePerMinuteAndCorrectsADroppingLastMinute()
        {
            // last session data 2031-01-01 10:00:30 UTC: the last complete minute is 09:59
            DateTime last = new DateTime(2031, 1, 1, 10, 0, 30, DateTimeKind.Utc);
            DateTime minute = new DateTime(2031, 1, 1, 9, 59, 0);
            Guid tenant = Guid.NewGuid();
            Worker azure = AddWorker(tenant, "Pool", true, last);
            Worker local = AddWorker(tenant, "Pool", false, last);
            AddSessionState(azure, minute.AddMinutes(-1), 4, 20);
            AddSessionState(local, minute.AddMinutes(-1), 2, 40);
            AddSessionState(azure, minute, 5, 30);
            AddSessionState(local, minute, 3, 50);

            // last minus 30 seconds is 10:00:00, the full minute of the last session data.
            Shared.SmartScale.ConsolidateSessionData(last.AddSeconds(-30));

            var states = States(tenant);
            Assert.Equal(new[] { minute.AddMinutes(-1), minute }, states.Select(s => s.LocalTime));
            // For 09:59, 5 + 3 = 8 sessions, and a load of 40, the mean of 30 and 50.
            Assert.Equal(8, states[1].SessionCountAll);
            Assert.Equal(40, states[1].Load);
            // Two active workers, split into one Azure worker and one local worker.
            Assert.Equal(new[] { 2, 1, 1 }, new[] { states[1].WorkerActive, states[1].WorkerAzureActive, states[1].WorkerLocalActive });

            // the last minute has one worker less: the code writes the minute before in its place
            Guid dropping = Guid.NewGuid();
            azure = AddWorker(dropping, "Pool", true, last);
            local = AddWorker(dropping, "Pool", false, last);
            AddSessionState(azure, minute.AddMinutes(-1), 4, 20);
            AddSessionState(local, minute.AddMinutes(-1), 2, 40);
            AddSessionState(azure, minute, 5, 30);

            Shared.SmartScale.ConsolidateSessionData(last.AddSeconds(-30), 5);

            states = States(dropping);
            // Only 09:58 remains, with 4 + 2 = 6 sessions, because at 09:59 only one of the two
            // workers reported.
            Assert.Equal(new[] { minute.AddMinutes(-1) }, states.Select(s => s.LocalTime));
            Assert.Equal(6, states[0].SessionCountAll);
        }

        [Fact]
        public void ConsolidationOfMoreThan120MinutesInsertsInBulk()
        {
            DateTime last = new DateTime(2032, 1, 1, 10, 0, 30, DateTimeKind.Utc);
            Guid tenant = Guid.NewGuid();
            Worker worker = AddWorker(tenant, "Pool", true, last);
            // One state per minute going back from 09:59 for 130 minutes, with m sessions at m
            // minutes back; the earliest minute therefore holds 129.
            for (int m = 0; m < 130; m++)
                AddSessionState(worker, new DateTime(2032, 1, 1, 9, 59, 0).AddMinutes(-m), m, 10);

            using (var log = new LogCapture())
            {
                Shared.SmartScale.ConsolidateSessionData(last.AddSeconds(-30), 200);
                // All 130 minutes must be written in one bulk run for the site collection.
                Assert.Single(log.Lines("Inserted/updated 130 rows for siteCollection Pool"));
            }

            var states = States(tenant);
            Assert.Equal(130, states.Length);
            Assert.Equal(129, states[0].SessionCountAll);
        }

        [Fact]
        public void TenantKeysAndConfigurationAreStoredAndRead()
        {
            Guid tenant = Guid.NewGuid();
            var configuration = new TenantConfiguration { SiteCollectionConfigurations = new System.Collections.Generic.List<TenantConfiguration.SiteCollectionConfiguration> { new TenantConfiguration.SiteCollectionConfiguration { Name = "rg.pool" } } };
            var key = new EndPointKey { Guid = Guid.NewGuid(), Tenant = tenant, Key = "key-" + tenant, IsEnabled = true, CitrixMode = 0, Configuration = JsonConvert.SerializeObject(configuration) };
            Assert.True(key.SaveAdd());
            // A second SaveAdd of the same key must fail, so a key cannot be added twice.
            Assert.False(key.SaveAdd());

            var loaded = new EndPointKey(tenant);
            Assert.Equal(key.Guid, loaded.Guid);
            // The configuration is serialized on one line here but comes back with line breaks, so
            // it is formatted when stored or read.
            Assert.Contains("\n", loaded.Configuration);
            Assert.Contains(tenant, new EndPointKey().GetAllActiveTenants());
            Assert.Equal("rg.pool", new TenantConfiguration().GetTenantConfiguration(tenant).SiteCollectionConfigurations.Single().Name);
            Assert.Equal(tenant, new TenantConfiguration().GetTenantConfiguration(tenant).Tenant);
            Assert.Equal(key.Key, new TenantConfiguration().GetFullTenantConfiguration(tenant).Key);

            // the cache of five minutes holds a key until it is refreshed
            Assert.Equal(key.Guid, Access.GetEnpointKey(key.Key, true).Guid);
            loaded.IsEnabled = false;
            Assert.True(new TenantConfiguration().SetTenantConfiguration(loaded));
            // After disabling, false still returns the cached key, while true reads it again and,
            // being disabled, returns null.
            Assert.NotNull(Access.GetEnpointKey(key.Key, false));
            Assert.Null(Access.GetEnpointKey(key.Key, true));
            Assert.DoesNotContain(tenant, new EndPointKey().GetAllActiveTenants());

            using (var log = new LogCapture())
            {
                // A tenant with no key falls back to default settings with no site collections,
                // and logs that once.
                Assert.Empty(new TenantConfiguration().GetTenantConfiguration(Guid.NewGuid()).SiteCollectionConfigurations);
                Assert.Single(log.Lines("Cannot get configuration. Using default settings."));
            }
        }

        [Fact]
        public void SessionRecordsAreStoredAndRead()
        {
            DateTime date = new DateTime(2033, 5, 6, 7, 8, 0);
            using (var db = new ScContext())
            {
                // Stored through the context directly, then read back by its date.
                db.SessionDatas.Add(new SessionData { Date = date, DistinctSessions = 7, ActiveWorker = 2 });
                db.SaveChanges();
            }
            Assert.Equal(7, new SessionData(date).DistinctSessions);

            var empty = new SessionTestData(date);
            // With no row for the date, the defaults are 1 worker starting or running, -1 for the
            // two unknown values and 0 for scale down time. Setting one field and saving creates
            // the row.
            Assert.Equal(new[] { 1, -1, -1, 0 }, new[] { empty.WorkerStartingOrRunning, empty.ShouldSessionCountAll, empty.IsSessionLoad, empty.IsScaleDownTime });
            empty.ShouldSessionCountAll = 12;
            Assert.True(empty.SaveChanges());
            Assert.Equal(12, new SessionTestData(date).ShouldSessionCountAll);

            var state = new SessionState { Tenant = Guid.NewGuid(), LocalTime = date, SessionCountAll = 4 };
            var active = new SessionActive { Tenant = state.Tenant, LocalTime = date, UserName = "user" };
            Assert.True(state.SaveChanges());
            Assert.True(active.SaveChanges());
            using (var db = new ScContext())
            {
                // Both rows are read back by their Guid on a new context.
                Assert.Equal(4, db.SessionStates.Find(state.Guid).SessionCountAll);
                Assert.Equal("user", db.SessionActives.Find(active.Guid).UserName);
            }
        }

        [Fact]
        public void LoadAccelerationIsMeasuredOverTheLastTenMinutes()
        {
            DateTime now = DateTime.UtcNow;
            var loadAcc = new Shared.SmartScale.LoadAcc();
            // Three points, 12, 6 and 2 minutes back; only the two within ten minutes may count.
            loadAcc.SessionOverTimes.Add(new Shared.SmartScale.LoadAcc.SessionOverTime { DateTimeUtc = now.AddMinutes(-12), SessionCount = 0, Load = 0 });
            loadAcc.SessionOverTimes.Add(new Shared.SmartScale.LoadAcc.SessionOverTime { DateTimeUtc = now.AddMinutes(-6), SessionCount = 10, Load = 100 });
            loadAcc.SessionOverTimes.Add(new Shared.SmartScale.LoadAcc.SessionOverTime { DateTimeUtc = now.AddMinutes(-2), SessionCount = 30, Load = 300 });

            // From 6 to 2 minutes back, sessions rise from 10 to 30, so 20 / 4 = 5 per minute, and
            // load from 100 to 300 gives 50. Including the 12-minute point would give 30 / 10 = 3
            // instead. The third argument is the precision in decimal places.
            Assert.Equal(5, loadAcc.SessionAccelerationPerMinute(), 6);
            var acceleration = loadAcc.GetAccelerationPerMinute();
            Assert.Equal(5, acceleration.SessionsPerMinute, 6);
            Assert.Equal(50, acceleration.LoadPerMinute, 6);
        }
    }
}
