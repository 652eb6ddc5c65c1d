using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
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
        static DatabaseTest()
        {
            File.Delete("SmartScale.Tests.db");
            using (var db = new ScContext())
            {
                db.Database.Initialize(true);
            }
        }

        protected static void AddState(Guid tenant, string site, DateTime localTime, int sessions, int workers = 1)
        {
            Assert.True(new SiteCollectionState { Tenant = tenant, SiteCollection = site, LocalTime = localTime, SessionCountAll = sessions, SessionCountConnected = sessions, WorkerActive = workers, WorkerAzureActive = workers }.SaveChanges());
        }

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
            Console.SetOut(TextWriter.Synchronized(_writer));
        }

        public string[] Lines(string contains)
        {
            return _writer.ToString().Split('\n').Where(l => l.Contains(contains)).ToArray();
        }

        public static int Number(string line, string name)
        {
            return int.Parse(Regex.Match(line, Regex.Escape(name) + @":? (-?\d+)").Groups[1].Value);
        }

        public void Dispose()
        {
            Console.SetOut(_original);
        }
    }
}
