/*
 * Tests the AutoScale worker-count calculation in simulation, against site collection states
 * stored for a fresh tenant. Each test seeds states, and sometimes a worker or schedules, at fixed
 * offsets from one pinned moment. It then runs the calculation through the Calculate helper and
 * checks the log lines that the calculation writes for that site collection, which LogCapture
 * collects. The expected texts are matched as substrings, including their spacing, so any change
 * to those log formats breaks these tests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Shared;
using Xunit;
using ScaleParameter = Shared.SmartScale.TenantConfiguration.SiteCollectionConfiguration.ScaleParameter;
using Schedule = Shared.SmartScale.TenantConfiguration.SiteCollectionConfiguration.Schedule;

namespace SmartScale.Tests
{
    public class AutoScaleTests : DatabaseTest
    {
        /// <summary>
        /// The clock is pinned so that the states stored at minus one minute, one day, one week and
        /// two weeks are exactly the points the calculation looks back to.
        /// </summary>
        private static readonly DateTime Now = new DateTime(2018, 3, 7, 10, 0, 0);

        /// <summary>
        /// Returns only the log lines that start with "Site collection: " plus the site name.
        /// Schedules default to an empty list, so no schedule applies unless a test passes one. The
        /// times parameter repeats the calculation on the same object, so a test can see what a
        /// later round does with what the earlier rounds left behind.
        /// </summary>
        private static string[] Calculate(Guid tenant, string site, ScaleParameter parameters, int times = 1, List<Schedule> schedules = null)
        {
            var autoScale = new Shared.SmartScale.AutoScale(tenant, site) { Break = true, Simulation = true, ScaleParameters = parameters, Schedules = schedules ?? new List<Schedule>() };
            using (var log = new LogCapture())
            {
                // Session variables are loaded once, at the pinned moment, and every round of the
                // loop below works from them.
                autoScale.UpdateSessionVariables(Now);
                for (int i = 0; i < times; i++)
                    autoScale.CalculateNeededWorkerCount();
                // Disposed while the capture is still open and before the lines are filtered.
                autoScale.Dispose();
                return log.Lines("Site collection: " + site);
            }
        }

        [Fact]
        public void SimulationLogsOneLineAMinuteWithWorkersFollowingTheSessions()
        {
            var simu = new Shared.SmartScale.AutoScale(Guid.Parse("11111111-0000-0000-0000-000000000000"), "Simulation") { Break = true, Simulation = true, SimulationWriteSiteCollectionData = true };
            simu.ScaleParameters = new ScaleParameter { SessionsPerWorker = 10 };
            using (var log = new LogCapture())
            {
                // Builds the test data first, then simulates the one-hour range; the assert below
                // expects exactly 60 scale lines, one per simulated minute.
                simu.Test_GenerateTestData();
                simu.SimulateTestRun(DateTime.Parse("2018/1/2 06:00"), DateTime.Parse("2018/1/2 07:00"));
                simu.Dispose();

                Assert.Single(log.Lines("Adding test data for simulation - done."));
                var lines = log.Lines("Site collection: Simulation Scale down time:");
                Assert.Equal(60, lines.Length);
                foreach (var line in lines)
                {
                    int sessions = LogCapture.Number(line, "SessionCount");
                    // With ten sessions per worker, each minute needs at least ceil(sessions / 10)
                    // running or starting workers: 21 sessions need 3, 20 need 2 and 0 need none.
                    Assert.True(LogCapture.Number(line, "Running+Starting") >= Math.Ceiling(sessions / 10.0), line);
                }
                // The generated data starts at zero sessions and ends above 20, so the last minute
                // needs at least ceil(21 / 10) = 3 workers.
                Assert.Equal(0, LogCapture.Number(lines.First(), "SessionCount"));
                Assert.True(LogCapture.Number(lines.Last(), "SessionCount") > 20);
                Assert.True(LogCapture.Number(lines.Last(), "Running+Starting") >= 3);
            }
        }

        [Fact]
        public void PredictionTakesPastWeeksAndFallsBackToDays()
        {
            // two of three weeks known: the days are not read
            Guid weeks = Guid.NewGuid();
            AddState(weeks, "Pool", Now, 10);
            AddState(weeks, "Pool", Now.AddDays(-7), 80);
            AddState(weeks, "Pool", Now.AddDays(-14), 60);
            AddState(weeks, "Pool", Now.AddDays(-1), 200);
            // The prediction is 80, the highest of 10, 80 and 60, while the 200 stored one day
            // back is ignored. The trailing space in the expected text keeps a value such as 800
            // from matching.
            Assert.Contains(Calculate(weeks, "Pool", new ScaleParameter()), l => l.Contains("sessionCountPredictNow: 80 "));

            // one of three weeks known: the days are read too, and the highest value counts
            Guid days = Guid.NewGuid();
            AddState(days, "Pool", Now, 10);
            AddState(days, "Pool", Now.AddDays(-7), 30);
            AddState(days, "Pool", Now.AddDays(-1), 50);
            // Only one past week is known here, so the 50 from the day before wins over 10 and 30.
            Assert.Contains(Calculate(days, "Pool", new ScaleParameter()), l => l.Contains("sessionCountPredictNow: 50 "));
        }

        [Fact]
        public void ScaleDownTimeFollowsFallingSessionsAfterScaleDownMinCounts()
        {
            Guid tenant = Guid.NewGuid();
            AddState(tenant, "Pool", Now.AddMinutes(-1), 30, 4);
            AddState(tenant, "Pool", Now, 5, 4);
            // With ScaleDownMinCounts at 0, two rounds run on the same data: a minute ago there
            // were 30 sessions, now there are 5, with 4 workers both times.
            var lines = Calculate(tenant, "Pool", new ScaleParameter { SessionsPerWorker = 10, ScaleDownMinCounts = 0 }, 2).Where(l => l.Contains("Scale down time:")).ToArray();

            Assert.Contains("Scale down time: no  SessionCount: 5 Active worker: 4 New worker: 0 Running+Starting: 4", lines[0]);
            // The first round is not yet scale down time and keeps 4 workers. The second round is,
            // and cuts to ceil(5 / 10) = 1. The double space after "no" in the line above lines it
            // up with "yes".
            Assert.Contains("Scale down time: yes SessionCount: 5 Active worker: 4 New worker: 0 Running+Starting: 1", lines[1]);
        }

        [Fact]
        public void ActiveScheduleRaisesTheWorkerCount()
        {
            Guid tenant = Guid.NewGuid();
            AddState(tenant, "Pool", Now, 5);
            var schedules = new List<Schedule>
            {
                new Schedule { Enabled = false, WorkerCount = 9, TimeFromMinutes = 0, TimeToMinutes = 1440 },
                new Schedule { Enabled = true, WorkerCount = 5, TimeFromMinutes = 0, TimeToMinutes = 1440 }
            };
            // The disabled schedule asking for 9 workers is skipped. The enabled one lifts the
            // minimum from the 1 worker that 5 sessions need (ceil(5 / 10)) to 5, which is the
            // Running+Starting total asserted below.
            var lines = Calculate(tenant, "Pool", new ScaleParameter { SessionsPerWorker = 10 }, 1, schedules);

            Assert.Contains(lines, l => l.Contains("Schedule time frame is active. Setting min. worker count from 1 to 5"));
            Assert.Contains(lines, l => l.Contains("SessionCount: 5 Active worker: 1 New worker: 0 Running+Starting: 5"));
        }

        [Fact]
        public void MinimumWorkerCountAddsWorkersInMaintenance()
        {
            Guid tenant = Guid.NewGuid();
            // A single worker, flagged as in maintenance, is saved for the tenant with current
            // update times.
            Assert.True(new Worker { Id = Guid.NewGuid(), Tenant = tenant, SiteCollection = "Pool", Name = "MAINT", IsAzure = true, IsInMaintenance = true, LocalTimeZoneId = "UTC", LastUpdateUtc = DateTime.UtcNow, LastSessionDataUtc = DateTime.UtcNow }.SaveChanges());
            AddState(tenant, "Pool", Now, 0);
            // With zero sessions and a minimum of two workers, the log must report adding one
            // worker because of maintenance, and three workers running or starting in total.
            var lines = Calculate(tenant, "Pool", new ScaleParameter { SessionsPerWorker = 10, MinimumWorkerCount = 2 });

            Assert.Contains(lines, l => l.Contains("Adding 1 workers while some workers are in maintenance mode"));
            Assert.Contains(lines, l => l.Contains("SessionCount: 0 Active worker: 1 New worker: 0 Running+Starting: 3"));
        }
    }
}
