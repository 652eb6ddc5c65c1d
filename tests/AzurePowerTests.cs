/*
 * Tests Azure power control end to end: linking workers to their VMs, carrying out and closing
 * power state requests, and AutoScale starting or deallocating VMs on its own. Each test gets a
 * new tenant with four Azure workers, VM1 to VM4. VM1 and VM4 report current session data, VM4
 * with two sessions, while VM2 and VM3 last reported an hour ago. A request is a target power
 * state stored in a worker's UpdatePowerState. ControlPowerStates or a running AutoScale acts on
 * it, and the asserts expect the field to be back to an empty string once the request is done or
 * given up. Because the VMs change state on their own time, tests poll with WaitUntil, and each
 * AutoScale is disposed in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Shared;
using Xunit;
using AlwaysOffCondition = Shared.SmartScale.TenantConfiguration.SiteCollectionConfiguration.AlwaysOffCondition;
using ScaleParameter = Shared.SmartScale.TenantConfiguration.SiteCollectionConfiguration.ScaleParameter;
using Schedule = Shared.SmartScale.TenantConfiguration.SiteCollectionConfiguration.Schedule;

namespace SmartScale.Tests
{
    public class AzurePowerTests : AzureTest
    {
        /// <summary>
        /// These full values are stored in UpdatePowerState and LastPowerState, while PowerState()
        /// is compared with the bare state such as "running".
        /// </summary>
        private const string Running = "PowerState/running";
        private const string Deallocated = "PowerState/deallocated";
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own tenant and reads
        /// only its own workers.
        /// </summary>
        private readonly Guid _tenant = Guid.NewGuid();

        public AzurePowerTests()
        {
            AddKey(_tenant);
            // vm1 and vm4 are online (vm4 with sessions), vm2 and vm3 have been offline for an hour
            for (int i = 1; i <= 4; i++)
            {
                // An hour-old LastSessionDataUtc marks VM2 and VM3 as offline. VM4's two sessions
                // make it the busy worker that must not be deallocated. An empty UpdatePowerState
                // means no pending request.
                bool online = i == 1 || i == 4;
                Assert.True(new Worker { Id = Guid.Parse(VmId(i)), Tenant = _tenant, SiteCollection = "Pool", Name = "VM" + i, IsAzure = true, LocalTimeZoneId = "UTC", LastUpdateUtc = DateTime.UtcNow, LastSessionDataUtc = DateTime.UtcNow.AddHours(online ? 0 : -1), LastSessionCountAll = i == 4 ? 2 : 0, UpdatePowerState = "" }.SaveChanges());
            }
        }

        /// <summary>
        /// Loads the stored worker, sets the requested state and lets the caller change more
        /// fields, such as the date or retry count, before saving. A failed save stops the test
        /// here.
        /// </summary>
        private static Worker Request(int vm, string powerState, Action<Worker> change = null)
        {
            var worker = new Worker(Guid.Parse(VmId(vm))) { UpdatePowerState = powerState };
            change?.Invoke(worker);
            Assert.True(worker.SaveChanges());
            return worker;
        }

        /// <summary>
        /// Links workers to their VMs first, so power requests can be carried out, then stores a
        /// state for the current UTC minute with the given session and active worker counts. The
        /// tests call nothing else on the returned object; they wait and then Dispose it. With ten
        /// sessions per worker, 15 sessions need 2 workers and 35 need 4.
        /// </summary>
        private Shared.SmartScale.AutoScale AutoScale(int sessions, int workerActive)
        {
            new LinkedAzureVm().UpdateWorkersFromAzure(_tenant);
            AddState(_tenant, "Pool", Shared.Tools.Time.RoundDown(DateTime.UtcNow, TimeSpan.FromMinutes(1)), sessions, workerActive);
            return new Shared.SmartScale.AutoScale(_tenant, "Pool") { CitrixMode = 0, ScaleParameters = new ScaleParameter { SessionsPerWorker = 10 } };
        }

        [Fact]
        public void UpdateAzureOnDemandLinksWorkersToTheirVmsOnceAMinute()
        {
            using (var log = new LogCapture())
            {
                Assert.True(EndPointKey.UpdateAzureOnDemand(_tenant));
                Assert.True(EndPointKey.UpdateAzureOnDemand(_tenant));
                // Two calls but only one update line, because the second call within the same
                // minute does not update again.
                Assert.Single(log.Lines(_tenant + " UpdatedAzure - Updating Azure data"));
            }

            var link = new LinkedAzureVm(Guid.Parse(VmId(2)));
            // The link holds vm2's full resource id, its subscription as a Guid and the power
            // state read from Azure: deallocated for vm2 and running for vm4.
            Assert.Equal("/subscriptions/" + Subscription + "/resourceGroups/rg-smartscale/providers/Microsoft.Compute/virtualMachines/vm2", link.VmId);
            Assert.Equal(Guid.Parse(Subscription), link.SubscriptionId);
            Assert.Equal(Deallocated, link.LastPowerState);
            Assert.Equal(Running, new LinkedAzureVm(Guid.Parse(VmId(4))).LastPowerState);
        }

        [Fact]
        public void ControlPowerStatesStartsAndDeallocatesVms()
        {
            // vm2 is offline and is asked to run; vm1 is online without sessions and is asked to
            // deallocate.
            new LinkedAzureVm().UpdateWorkersFromAzure(_tenant);
            Request(2, Running);
            Request(1, Deallocated);

            Assert.True(new Worker().ControlPowerStates());

            // ControlPowerStates returns before the VMs reach their states, so the test polls
            // Azure until they do.
            Assert.True(WaitUntil(() => PowerState("vm2") == "running" && PowerState("vm1") == "deallocated"));
            var started = new Worker(Guid.Parse(VmId(2)));
            // After the first round, vm2's request is marked started with a date and no retries.
            Assert.Equal(new object[] { Running, true, 0 }, new object[] { started.UpdatePowerState, started.UpdatePowerStateStarted, started.UpdatePowerRetryCount });
            Assert.NotNull(started.UpdatePowerStateDate);
            // The links still show deallocated: LastPowerState is not updated in the round that
            // sends the request.
            Assert.Equal(Deallocated, new LinkedAzureVm(started.Id).LastPowerState);
            Assert.Equal(Deallocated, new LinkedAzureVm(Guid.Parse(VmId(1))).LastPowerState);

            // the next round finds the right power states and closes the requests
            Assert.True(new Worker().ControlPowerStates());
            foreach (var worker in new[] { new Worker(Guid.Parse(VmId(1))), new Worker(Guid.Parse(VmId(2))) })
            {
                Assert.Equal("", worker.UpdatePowerState);
                Assert.False(worker.UpdatePowerStateStarted);
                Assert.Null(worker.UpdatePowerStateDate);
            }
            Assert.Equal(Running, new LinkedAzureVm(Guid.Parse(VmId(2))).LastPowerState);
        }

        [Fact]
        public void ControlPowerStatesClosesRequestsItCannotOrMustNotCarryOut()
        {
            new LinkedAzureVm().UpdateWorkersFromAzure(_tenant);
            // Its random id matches no VM, so no link exists for it.
            var unlinked = new Worker { Id = Guid.NewGuid(), Tenant = _tenant, SiteCollection = "Pool", Name = "UNLINKED", IsAzure = true, LocalTimeZoneId = "UTC", UpdatePowerState = Running };
            Assert.True(unlinked.SaveChanges());
            // A request dated three hours back is closed as long-lasting, and vm3 is not started.
            Request(3, Running, w => w.UpdatePowerStateDate = DateTime.UtcNow.AddHours(-3));
            // Already started with three retries, so the request is given up and an error message
            // is stored.
            Request(2, Running, w => { w.UpdatePowerStateStarted = true; w.UpdatePowerRetryCount = 3; });
            // vm4 has two sessions, so its deallocation is skipped.
            Request(4, Deallocated);

            using (var log = new LogCapture())
            {
                Assert.True(new Worker().ControlPowerStates());
                Assert.Single(log.Lines("Cannot handle worker UNLINKED because there is no linked Azure VM"));
                Assert.Single(log.Lines("Long lasting power update request closed for worker VM3"));
                Assert.Single(log.Lines("Power state of worker VM2 couldn't changed after 3 retries"));
                Assert.Single(log.Lines("Skipping deallocation of worker VM4 while LastSessionCountAll is not 0"));
            }

            Assert.Equal("", new Worker(unlinked.Id).UpdatePowerState);
            Assert.Null(new Worker(Guid.Parse(VmId(3))).UpdatePowerStateDate);
            Assert.StartsWith("Power state couldn't changed at", new Worker(Guid.Parse(VmId(2))).UpdatePowerStateErrorMessage);
            // Every request ends closed, and no VM changed: vm2 and vm3 stay deallocated and vm4
            // keeps running.
            Assert.All(new[] { 2, 3, 4 }, vm => Assert.Equal("", new Worker(Guid.Parse(VmId(vm))).UpdatePowerState));
            Assert.Equal(new[] { "deallocated", "deallocated", "running" }, new[] { PowerState("vm2"), PowerState("vm3"), PowerState("vm4") });
        }

        [Fact]
        public void AutoScaleStartsTheVmsThatAnActiveScheduleNeeds()
        {
            // 15 sessions need two workers, which are online; the schedule asks for four
            var autoScale = AutoScale(15, 2);
            // The schedule asks for four workers while 15 sessions need only ceil(15 / 10) = 2, so
            // vm2 and vm3 must be started.
            autoScale.Schedules = new List<Schedule> { new Schedule { Enabled = true, WorkerCount = 4, TimeFromMinutes = 0, TimeToMinutes = 1440 } };
            // A licence for ten workers is set; a new licence object alone permits no worker, as
            // the next test shows.
            autoScale.SmartScaleLicense = new Crypto.SmartScaleLicense { WorkerCount = 10 };
            try
            {
                Assert.True(WaitUntil(() => PowerState("vm2") == "running" && PowerState("vm3") == "running", 45));
                // the requests are stored as started, and not later on the workers of the next test
                Assert.True(WaitUntil(() => new Worker(Guid.Parse(VmId(2))).UpdatePowerStateStarted && new Worker(Guid.Parse(VmId(3))).UpdatePowerStateStarted));
                Assert.Equal(Running, new Worker(Guid.Parse(VmId(2))).UpdatePowerState);
                // vm1 is left running.
                Assert.Equal("running", PowerState("vm1"));
            }
            finally
            {
                autoScale.Dispose();
            }
        }

        [Fact]
        public void AutoScaleStartsNoVmWithoutLicense()
        {
            using (var log = new LogCapture())
            {
                var autoScale = AutoScale(35, 2);
                try
                {
                    Assert.True(WaitUntil(() => log.Lines("Pool There are no free Azure VMs to startup.").Any(), 45));
                    // The default licence cuts the workers to start from three to zero, so no
                    // start request is stored and both offline VMs stay deallocated.
                    Assert.Single(log.Lines("License warning: Max. managed workers are 0. Correct the number of workers to be startup from 3 to 0"));
                    Assert.Single(log.Lines("Pool Try to startup up 0 new worker in Azure"));
                }
                finally
                {
                    autoScale.Dispose();
                }
            }
            Assert.Equal("", new Worker(Guid.Parse(VmId(2))).UpdatePowerState);
            Assert.Equal(new[] { "deallocated", "deallocated" }, new[] { PowerState("vm2"), PowerState("vm3") });
        }

        [Fact]
        public void AlwaysOffConditionDeallocatesTheIdleVms()
        {
            // A non-Azure worker with current data, used to check that the always-off condition
            // leaves it alone.
            var local = new Worker { Id = Guid.NewGuid(), Tenant = _tenant, SiteCollection = "Pool", Name = "LOCAL", IsAzure = false, LocalTimeZoneId = "UTC", LastUpdateUtc = DateTime.UtcNow, LastSessionDataUtc = DateTime.UtcNow, UpdatePowerState = "" };
            Assert.True(local.SaveChanges());
            using (var log = new LogCapture())
            {
                var autoScale = AutoScale(2, 2);
                // The condition covers the whole day, minute 0 to 1440, so the idle vm1 is
                // deallocated while vm4, which holds the 2 sessions, keeps running.
                autoScale.AlwaysOffConditions = new List<AlwaysOffCondition> { new AlwaysOffCondition { Enabled = true, TimeFromMinutes = 0, TimeToMinutes = 1440 } };
                try
                {
                    Assert.True(WaitUntil(() => PowerState("vm1") == "deallocated", 45));
                    Assert.Equal("running", PowerState("vm4"));
                }
                finally
                {
                    autoScale.Dispose();
                }
                // neither the busy VM nor the local worker is asked to deallocate
                Assert.Empty(log.Lines("Skipping deallocation of worker VM4"));
            }
            // The local worker gets no power request.
            Assert.Equal("", new Worker(local.Id).UpdatePowerState);
        }

        [Fact]
        public void AutoScaleGoesOnAfterARoundFails()
        {
            using (var log = new LogCapture())
            {
                Shared.SmartScale.AutoScale autoScale;
                // With this setting removed, the first round fails and logs the failure. After the
                // block ends, the test expects later rounds of the same object to still start vm2
                // and vm3.
                using (new AppSetting("AzureControl-SessionTimeBackValidInMinutes", null))
                {
                    autoScale = AutoScale(15, 2);
                    autoScale.Schedules = new List<Schedule> { new Schedule { Enabled = true, WorkerCount = 4, TimeFromMinutes = 0, TimeToMinutes = 1440 } };
                    autoScale.SmartScaleLicense = new Crypto.SmartScaleLicense { WorkerCount = 10 };
                    Assert.True(WaitUntil(() => log.Lines("Site collection: Pool - AutoScale task failed").Any(), 30));
                }
                try
                {
                    Assert.True(WaitUntil(() => PowerState("vm2") == "running" && PowerState("vm3") == "running", 45));
                }
                finally
                {
                    autoScale.Dispose();
                }
            }
        }
    }
}
