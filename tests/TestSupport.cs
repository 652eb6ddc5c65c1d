/*
 * Tests share one database file, the process console, the app settings and the state of the HTTP
 * service at StandInUrl, so the assembly attribute runs them one at a time. DatabaseTest recreates
 * the database once per process and gives helpers to add rows and to poll for results. AzureTest
 * builds on it by resetting the HTTP service before each test and reading or merging its recorded
 * JSON state. LogCapture and AppSetting are disposable scopes that redirect the console and
 * override settings, and restore the previous value on Dispose.
 */
using System;
using System.Configuration;
using System.Configuration.Internal;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;
using Shared;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SmartScale.Tests
{
    /// <summary>
    /// Tests on the database: the file of the run is made new once per test process
    /// </summary>
    public abstract class DatabaseTest
    {
        /// <summary>
        /// A static constructor runs once per process, before the first use of any derived test
        /// class. Each run therefore starts from an empty schema, and File.Delete does not throw
        /// when the file is absent.
        /// </summary>
        static DatabaseTest()
        {
            File.Delete("SmartScale.db");
            using (var db = new ScContext())
            {
                // Passing true forces initialization even if the context believes it has already
                // run in this process.
                db.Database.Initialize(true);
            }
        }

        /// <summary>
        /// Both session counts get the same value, and both worker counts get the same value, so a
        /// test sets one figure per row. The assert fails the test at once when the save reports
        /// false.
        /// </summary>
        protected static void AddState(Guid tenant, string site, DateTime localTime, int sessions, int workers = 1)
        {
            Assert.True(new SiteCollectionState { Tenant = tenant, SiteCollection = site, LocalTime = localTime, SessionCountAll = sessions, SessionCountConnected = sessions, WorkerActive = workers, WorkerAzureActive = workers }.SaveChanges());
        }

        /// <summary>
        /// Polls every 250 ms until the deadline, which is about 120 checks at the default 30 s. It
        /// then checks once more, so a condition met just as time runs out still counts. With
        /// seconds = 0 only that final check runs.
        /// </summary>
        protected static bool WaitUntil(Func<bool> condition, int seconds = 30)
        {
            for (var end = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < end; Thread.Sleep(250))
            {
                if (condition()) return true;
            }
            return condition();
        }
    }

    /// <summary>
    /// Reads what Log writes to the console while it is alive
    /// </summary>
    public sealed class LogCapture : IDisposable
    {
        private readonly TextWriter _original = Console.Out;
        private readonly StringWriter _writer = new StringWriter();

        public LogCapture()
        {
            // The writer is synchronized because log lines may arrive from other threads while the
            // test reads the buffer.
            Console.SetOut(TextWriter.Synchronized(_writer));
        }

        public string[] Lines(string contains)
        {
            // Searches everything written since construction, not only new lines, so assertions on
            // counts include earlier writes.
            return _writer.ToString().Split('\n').Where(l => l.Contains(contains)).ToArray();
        }

        public static int Number(string line, string name)
        {
            // Takes the first integer after the name, with an optional colon: for "Sessions: -3"
            // and name "Sessions" it returns -3. If nothing matches, the group is empty and
            // int.Parse throws.
            return int.Parse(Regex.Match(line, Regex.Escape(name) + @":? (-?\d+)").Groups[1].Value);
        }

        public void Dispose()
        {
            Console.SetOut(_original);
        }
    }

    /// <summary>
    /// The Azure stand-in (stubs/azure) that tests/run.sh starts with tests/azure-state.json
    /// </summary>
    public abstract class AzureTest : DatabaseTest
    {
        protected const string AadTenant = "0a0a0a0a-0000-4000-8000-000000000001";
        protected const string AppId = "0c0c0c0c-0000-4000-8000-000000000001";
        protected const string AppSecret = "standin-secret";
        protected const string Subscription = "5b5b5b5b-0000-4000-8000-000000000001";
        private const string StandInUrl = "http://127.0.0.1:18080/";

        /// <summary>
        /// xUnit builds a new instance for every test, so _reset clears the service state before
        /// each one. EnsureSuccessStatusCode fails the test early if the service is not reachable.
        /// </summary>
        protected AzureTest()
        {
            using (var client = new HttpClient())
            {
                client.PostAsync(StandInUrl + "_reset", new StringContent("")).Result.EnsureSuccessStatusCode();
            }
        }

        protected static JObject StandInState(string merge = null)
        {
            using (var client = new HttpClient())
            {
                // With no merge the state is only read (GET). Otherwise the JSON body is POSTed to
                // the same path, and the response is parsed either way.
                var response = merge == null ? client.GetAsync(StandInUrl + "_state").Result : client.PostAsync(StandInUrl + "_state", new StringContent(merge)).Result;
                return JObject.Parse(response.Content.ReadAsStringAsync().Result);
            }
        }

        protected static string PowerState(string vm)
        {
            // A JSONPath filter finds the VM by name at any depth. If no VM matches, the cast
            // yields null.
            return (string)StandInState().SelectToken("$..virtualMachines[?(@.name == '" + vm + "')].powerState");
        }

        protected static string VmId(int number)
        {
            // The number becomes the trailing digit of a fixed id, so VmId(1) is the id the tests
            // expect for the first VM.
            return "11110000-0000-4000-8000-00000000000" + number;
        }

        protected static EndPointKey AddKey(Guid tenant, string configuration = "{}")
        {
            // The key text is derived from the tenant, so each tenant gets a distinct key, while
            // all keys share the AzureTest credentials.
            var key = new EndPointKey { Guid = Guid.NewGuid(), Tenant = tenant, Key = "key-" + tenant, IsEnabled = true, CitrixMode = 0, LoginAzureAdId = AadTenant, LoginClientId = AppId, LoginClientKey = AppSecret, Configuration = configuration };
            Assert.True(key.SaveAdd());
            return key;
        }
    }

    /// <summary>
    /// Sets app settings of the test process for the life of the object
    /// </summary>
    public sealed class AppSetting : IDisposable
    {
        private readonly string _key;
        private readonly string _old;

        public AppSetting(string key, string value)
        {
            _key = key;
            // Keeps the current value, which may be null, so Dispose can put back exactly what was
            // there.
            _old = ConfigurationManager.AppSettings[key];
            Set(key, value);
        }

        private static void Set(string key, string value)
        {
            // Mono builds appSettings anew on each read from its client configuration, and refreshes none from the file
            var system = typeof(ConfigurationManager).GetFields(BindingFlags.NonPublic | BindingFlags.Static).First(f => f.FieldType == typeof(IInternalConfigSystem)).GetValue(null);
            var settings = ((Configuration)system.GetType().GetProperty("Configuration", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(system)).AppSettings.Settings;
            // The key is removed first so that Add cannot collide with an existing entry. A null
            // value leaves the key absent, which is how Dispose restores a setting that did not
            // exist.
            settings.Remove(key);
            if (value != null) settings.Add(key, value);
        }

        public void Dispose()
        {
            // Nested using blocks dispose in reverse order, so stacked overrides unwind correctly.
            Set(_key, _old);
        }
    }
}
