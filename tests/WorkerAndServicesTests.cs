/*
 * Exercises Worker, WorkerInfo, Log, AutoScale and Tools end to end against the database and the
 * HTTP service set up by AzureTest. Most tests act through the shared code and then read back what
 * the service recorded, through StandInState or the Records helper. Posts that may arrive late are
 * checked with WaitUntil. Settings needed for a single test are scoped with AppSetting, so the
 * next test sees the defaults again.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Shared;
using Xunit;
using ScaleParameter = Shared.SmartScale.TenantConfiguration.SiteCollectionConfiguration.ScaleParameter;

namespace SmartScale.Tests
{
    public class WorkerAndServicesTests : AzureTest
    {
        private const string Workspace = "77770000-0000-4000-8000-000000000001";
        private const string WorkspaceKey = "c3RhbmRpbi1sb2cta2V5";

        private static JToken[] Records(string logType)
        {
            // A missing log type gives an empty array rather than null, so WaitUntil predicates
            // can run before the first record arrives.
            return StandInState().SelectToken("logs." + logType)?.ToArray() ?? new JToken[0];
        }

        [Fact]
        public void GetVmInfoFromMachineReadsAzureMetadataElseTheMachine()
        {
            // Argument 0 uses the metadata served by the HTTP service, whose first VM is expected
            // to match VmId(1).
            var azure = new Worker().GetVmInfoFromMachine(0);
            Assert.Equal(new object[] { Guid.Parse(VmId(1)), "VM1", "westeurope", "Standard_D2s_v3", "HostPool:pool1", true }, new object[] { azure.Id, azure.Name, azure.Location, azure.VmSize, azure.Tags, azure.IsAzure });

            // Citrix mode: the id comes from the FQDN
            Assert.Equal(Shared.Tools.GetGuidFromFqdn(), new Worker().GetVmInfoFromMachine(1).Id);

            // no metadata: the machine's own values after the retries
            StandInState("{\"metadata\": null}");
            // Merging a null metadata entry removes it, so the call with default arguments must
            // fall back to the machine's own name and report IsAzure false.
            var local = new Worker().GetVmInfoFromMachine();
            Assert.Equal(new object[] { Guid.Parse("4d4d4d4d-0000-4000-8000-000000000001"), Environment.MachineName.ToUpper(), "local/unknown", false }, new object[] { local.Id, local.Name, local.Location, local.IsAzure });
        }

        [Fact]
        public void WorkerAndSessionFiguresAreReadBack()
        {
            Guid tenant = Guid.NewGuid();
            DateTime now = DateTime.UtcNow;
            var worker = new Worker { Id = Guid.NewGuid(), Tenant = tenant, SiteCollection = "Pool", Name = "W1", LocalTimeZoneId = "Europe/Berlin", LastUpdateUtc = now, LastSessionDataUtc = now, LastSessionCountAll = 4, LastSessionLoad = 30 };
            Assert.True(worker.SaveChanges());
            Assert.True(new Worker { Id = Guid.NewGuid(), Tenant = tenant, SiteCollection = "Pool", Name = "W2", LocalTimeZoneId = "Europe/Berlin", LastUpdateUtc = now, LastSessionDataUtc = now, LastSessionCountAll = 2, LastSessionLoad = 10 }.SaveChanges());
            // W3 was last seen 10 days ago, so it falls inside the 30-day name list but outside
            // the 3-day one.
            Assert.True(new Worker { Id = Guid.NewGuid(), Tenant = tenant, SiteCollection = "Old", Name = "W3", LocalTimeZoneId = "UTC", LastUpdateUtc = now.AddDays(-10), LastSessionDataUtc = now.AddDays(-10) }.SaveChanges());
            DateTime local = new DateTime(2030, 7, 1, 12, 0, 0);
            Assert.True(new SessionState { Tenant = tenant, SiteCollection = "Pool", WorkerId = worker.Id, LocalTime = local, SessionCountAll = 5, Load = 40 }.SaveChanges());

            Assert.Equal("W1", new Worker(worker.Id).Name);
            var info = new Shared.SmartScale.WorkerInfo(worker.Id);
            // The worker's own stored figures (4 and 30) are expected here, not the later
            // SessionState row (5 and 40).
            Assert.Equal(new[] { 4, 30 }, new[] { info.SessionCountAll, info.Load });
            Assert.Equal(TimeZoneInfo.ConvertTimeFromUtc(now, TimeZoneInfo.FindSystemTimeZoneById("Europe/Berlin")), info.LastResponseLocalTime);
            var neverReported = new Worker { Id = Guid.NewGuid(), Tenant = Guid.NewGuid(), SiteCollection = "Pool", Name = "W4", LocalTimeZoneId = "UTC", LastUpdateUtc = now };
            Assert.True(neverReported.SaveChanges());
            // A worker without LastSessionDataUtc is expected to have no local response time,
            // rather than a default value.
            Assert.Null(new Shared.SmartScale.WorkerInfo(neverReported.Id).LastResponseLocalTime);
            var pool = new Shared.SmartScale.WorkerInfo(tenant, "Pool");
            // The expected 6 and 20 are the sum of W1 and W2 sessions (4 + 2) and the mean of
            // their loads ((30 + 10) / 2).
            Assert.Equal(new[] { 6, 20 }, new[] { pool.SessionCountAll, pool.Load });
            var sessions = new Shared.SmartScale.WorkerInfo().WorkInfoFromSessions(worker.Id);
            Assert.Equal(new object[] { 5, 40, local }, new object[] { sessions.SessionCountAll, sessions.Load, sessions.LastResponseLocalTime });
            // The lower-case "pool" still resolves to W1's zone, so the lookup is asserted to
            // ignore case. An unknown site falls back to "UTC".
            Assert.Equal("Europe/Berlin", Shared.SmartScale.WorkerInfo.PredictLocalTimeZoneId(tenant, "pool"));
            Assert.Equal("UTC", Shared.SmartScale.WorkerInfo.PredictLocalTimeZoneId(tenant, "Unknown"));
            Assert.Equal(new[] { "Pool" }, new Worker().GetDistinctSiteCollectionNamesOnlineLast3Days(tenant));
            // The names are sorted before comparing because the query's order is not asserted.
            Assert.Equal(new[] { "Old", "Pool" }, new Worker().GetDistinctSiteCollectionNamesOnlineLast30Days(tenant).OrderBy(n => n));
        }

        [Fact]
        public void LogWritesTheFileAndTheConsoleAndPostsToLogAnalytics()
        {
            Guid tenant = Guid.NewGuid();
            // Builds the expected log file name from the working directory, the app domain name
            // and the upper-case machine name.
            string file = Environment.CurrentDirectory + "\\" + AppDomain.CurrentDomain.FriendlyName + "_" + Environment.MachineName.ToUpper() + ".log";
            using (new AppSetting("LogAnalytics-WorkspaceId", Workspace))
            using (new AppSetting("LogAnalytics-SharedKey", WorkspaceKey))
            using (var log = new LogCapture())
            {
                Log.Info(tenant, "Posted entry", "Caller");
                // Single checks that one Info call writes exactly one console line.
                Assert.Single(log.Lines(tenant + " Caller - Posted entry"));
                Assert.Contains(tenant + " Caller - Posted entry", File.ReadAllText(file));
                Assert.True(WaitUntil(() => Records("SmartScale").Any(r => (string)r["Message"] == "Posted entry" && (string)r["Method"] == "Caller" && (string)r["Category"] == "Information")));

                // the scaling data lines go to their own log type
                AddState(tenant, "Pool", new DateTime(2018, 3, 7, 10, 0, 0), 12);
                // AutoScale is driven by SimulateTestRun over one minute that starts at the state
                // row's time, so the 12 sessions are in range.
                var autoScale = new Shared.SmartScale.AutoScale(tenant, "Pool") { Break = true, ScaleParameters = new ScaleParameter { SessionsPerWorker = 10 } };
                autoScale.SimulateTestRun(new DateTime(2018, 3, 7, 10, 0, 0), new DateTime(2018, 3, 7, 10, 1, 0));
                autoScale.Dispose();
                Assert.True(WaitUntil(() => Records("SmartScale-SiteCollections").Any(r => (Guid)r["TenantId"] == tenant && (int)r["Sessions"] == 12 && (string)r["Site"] == "Pool")));
            }
        }

        [Fact]
        public void LogAnalyticsPostsNothingWithoutWorkspaceOrWithAWrongKey()
        {
            Log.Info("Without workspace");
            using (new AppSetting("LogAnalytics-WorkspaceId", Workspace))
            using (new AppSetting("LogAnalytics-SharedKey", Convert.ToBase64String(new byte[] { 1, 2, 3 })))
            {
                Log.Info("With a wrong key");
            }
            Log.Info("Without workspace again");
            // An absent post cannot be polled for, so the test waits a fixed 2 s instead. The
            // prefix "With" matches all three messages, including both "Without workspace" lines.
            System.Threading.Thread.Sleep(2000);
            Assert.DoesNotContain(Records("SmartScale"), r => ((string)r["Message"]).StartsWith("With"));
        }

        [Fact]
        public void LicenseReportPostsEachNewDailyMaximum()
        {
            Guid tenant = Guid.NewGuid();
            Assert.True(new Worker { Id = Guid.NewGuid(), Tenant = tenant, SiteCollection = "Licensed", Name = "LOCAL", LocalTimeZoneId = "UTC", LastUpdateUtc = DateTime.UtcNow, LastSessionDataUtc = DateTime.UtcNow }.SaveChanges());
            var autoScale = new Shared.SmartScale.AutoScale(tenant, "Licensed") { Break = true };
            using (new AppSetting("LicenseReport-WorkspaceId", "77770000-0000-4000-8000-000000000002"))
            using (new AppSetting("LicenseReport-SharedKey", "dmVuZG9yLXdvcmtzcGFjZS1rZXk="))
            {
                // unlicensed: nothing is reported
                autoScale.Test_SetActivWorkerAndShouldWorker(1, 3);
                // This DoScale runs before SmartScaleLicense is set, so it must not add a licence
                // record.
                autoScale.DoScale();

                autoScale.SmartScaleLicense = new Crypto.SmartScaleLicense { WorkerCount = 3, ReportToVendor = 1, HostName = "smartscale.example.com" };
                foreach (int shouldWorker in new[] { 3, 2, 3, 6 })
                {
                    autoScale.Test_SetActivWorkerAndShouldWorker(1, shouldWorker);
                    autoScale.DoScale();
                }
                autoScale.Dispose();
                // After at least two records arrive, the extra second lets any further post land,
                // so the exact two-value comparison below can catch a surplus record.
                Assert.True(WaitUntil(() => Records("SmartScaleLicense").Length >= 2));
                System.Threading.Thread.Sleep(1000);
            }

            // one local worker is online: 2 then, capped at the licence, 3
            var records = Records("SmartScaleLicense");
            // The values are sorted first because the arrival order of the records is not
            // guaranteed.
            Assert.Equal(new[] { 2, 3 }, records.Select(r => (int)r["LicenseUsedByHostPoolMaxCount"]).OrderBy(n => n));
            Assert.All(records, r => Assert.Equal("smartscale.example.com", (string)r["Host"]));
            Assert.All(records, r => Assert.Equal("Licensed", (string)r["LicenseUsedByHostPoolName"]));
        }

        [Fact]
        public void AlertMailAndPartnerLinkReachTheirServices()
        {
            using (new AppSetting("SendGrid-ApiKey", "SG.standin-key"))
            using (new AppSetting("SendGrid-Receiver", "ops@example.com;admin@example.com"))
            {
                // GetAwaiter().GetResult() blocks until the send completes and rethrows the
                // original exception, not an AggregateException.
                Shared.Tools.SendAlertMessage("<b>VM down</b>", "Alert").GetAwaiter().GetResult();
            }
            var mail = StandInState()["mails"].Single();
            Assert.Equal("no-reply@example.com", (string)mail["from"]);
            // The receiver setting holds two addresses separated by ';' and is expected to become
            // two recipients, in order.
            Assert.Equal(new[] { "ops@example.com", "admin@example.com" }, mail["to"].Select(t => (string)t));
            Assert.Equal("Alert", (string)mail["subject"]);
            Assert.Equal("<b>VM down</b>", (string)mail["html"]);

            Shared.Tools.SetAzurePartnerAdminLink(AadTenant, AppId, AppSecret, "1234567");
            var partner = StandInState()["partners"].Single();
            // The asserted fields show how the arguments map onto the recorded link: the last
            // argument is the partner id, and the first two are the tenant and client ids.
            Assert.Equal(new[] { "1234567", AadTenant, AppId }, new[] { (string)partner["partnerId"], (string)partner["tenantId"], (string)partner["clientId"] });
        }
    }
}
