/*
 * Stores site collection totals of sessions, load and active workers, one row per tenant, site
 * collection and timestamp. Row ids are derived from those three values rather than random, so
 * building, finding and saving a state for the same triple all address one key.
 * CalculateFromSessionState fills these rows from SessionState data, and the lookup methods read
 * them back by exact time, near a time or newest first.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data;
using System.Data.Entity;
using System.Data.Entity.Migrations;
using System.Linq;
using System.Linq.Expressions;

namespace Shared
{
    public class SiteCollectionState
    {
        [Key]
        public Guid Guid { get; set; }
        [Index(IsClustered = false, IsUnique = false)]
        public DateTime LocalTime { get; set; }
        [Index(IsClustered = false, IsUnique = false)]
        public Guid Tenant { get; set; }
        [StringLength(60)]
        [Index(IsClustered = false, IsUnique = false)]
        public string SiteCollection { get; set; }
        [Index(IsClustered = false, IsUnique = false)]
        public int SessionCountAll { get; set; }
        public int SessionCountConnected { get; set; }
        public int SessionCountDiconnected { get; set; }
        public int Load { get; set; }
        public int WorkerActive { get; set; }
        public int WorkerAzureActive { get; set; }
        public int WorkerLocalActive { get; set; }

        public SiteCollectionState()
        {

        }


        /// <summary>
        /// Loads the row with the derived id; on a miss Guid and Tenant are empty and all other
        /// properties keep defaults, which callers detect through Guid == Guid.Empty.
        /// </summary>
        public SiteCollectionState(Guid tenant, string siteCollection, DateTime localTime)
        {
            using (var dbContext = new ScContext())
            {
                var id = GetSpecialGuidFormTenantSiteCollectionLocalTime(tenant, siteCollection, localTime);
                var item = dbContext.SiteCollectionStates.Find(id);
                if (item != null)
                {
                    Guid = item.Guid;
                    LocalTime = item.LocalTime;
                    Tenant = item.Tenant;
                    SiteCollection = item.SiteCollection;
                    SessionCountAll = item.SessionCountAll;
                    SessionCountConnected = item.SessionCountConnected;
                    SessionCountDiconnected = item.SessionCountDiconnected;
                    Load = item.Load;
                    WorkerActive = item.WorkerActive;
                    WorkerAzureActive = item.WorkerAzureActive;
                    WorkerLocalActive = item.WorkerLocalActive;
                }
                else
                {
                    Guid = Guid.Empty;
                    Tenant = Guid.Empty;
                    return;
                }
            }
        }

        /// <summary>
        /// Returns the exact row if present; otherwise, only when some row lies strictly within six
        /// minutes either side, it probes exact ids at T+5, T+4 down to T-4 minutes and returns the
        /// first hit. Nothing is averaged, and a full miss returns an object with an empty Guid.
        /// </summary>
        public SiteCollectionState GetExactOrAverageSiteCollectionState(Guid tenant, string siteCollection, DateTime localTime)
        {
            SiteCollectionState ret = new SiteCollectionState(tenant, siteCollection, localTime);
            if (ret.Guid == Guid.Empty)
            {
                using (var dbContext = new ScContext())
                {
                    var localTimeMin = localTime.AddMinutes(-6);
                    var localTimeMax = localTime.AddMinutes(6);
                    if (dbContext.SiteCollectionStates.Where(s => s.Tenant == tenant && s.SiteCollection == siteCollection && s.LocalTime > localTimeMin && s.LocalTime < localTimeMax).ToList().Any())
                    {
                        for (int m = 0; m < 10; m++)
                        {
                            ret = new SiteCollectionState(tenant, siteCollection, localTime.AddMinutes(5 - m));
                            if (ret.Guid != Guid.Empty)
                                return ret;
                        }
                    }
                }
            }
            return ret;
        }


        public SiteCollectionState GetNewestSiteCollectionState(Guid tenant, string siteCollection)
        {
            using (var dbContext = new ScContext())
            {
                // Site collection is compared case-insensitively and the newest LocalTime wins;
                // null means no rows exist.
                var items = dbContext.SiteCollectionStates.Where(s => s.Tenant == tenant && s.SiteCollection.ToLower() == siteCollection.ToLower()).OrderByDescending(s => s.LocalTime).Take(1);
                if (items.Any())
                    return items.FirstOrDefault();
                else
                    return null;
            }
        }


        public bool SaveChanges()
        {
            try
            {
                using (var dbContext = new ScContext())
                {
                    // Unsaved objects get the derived id, so saving a state for a stored triple
                    // updates that row instead of duplicating it.
                    if (Guid == Guid.Empty)
                        Guid = GetSpecialGuidFormTenantSiteCollectionLocalTime(Tenant, SiteCollection, LocalTime);
                    dbContext.SiteCollectionStates.AddOrUpdate(this);
                    dbContext.SaveChanges();
                }
                return true;
            }
            catch (Exception ex)
            {
                // Logs the error under the tenant with any inner exception message appended.
                Log.Error(Tenant, ex.Message +"\n" + ex.InnerException?.Message, "SaveChanges");
                return false;
            }
        }


        /// <summary>
        /// Joins session states to their workers, filters by tenant, case-insensitive site
        /// collection and an inclusive time range, then groups by exact LocalTime, so each
        /// timestamp yields one row with workers split by IsAzure, summed session counts and
        /// averaged load.
        /// </summary>
        public void CalculateFromSessionState(Guid tenant, string siteCollection, DateTime fromLocalDateTime, DateTime toLocalDateTime)
        {
            using (var dbContext = new ScContext())
            {
                var data = dbContext.SessionStates.Join(dbContext.Workers, s => s.WorkerId, w => w.Id, (s, w) => new { s, w }).Where(h => h.s.Tenant == tenant && h.s.SiteCollection.ToLower() == siteCollection.ToLower() && h.s.LocalTime >= fromLocalDateTime && h.s.LocalTime <= toLocalDateTime)
                .GroupBy(h => h.s.LocalTime).Select(g => new { g.Key, WorkerAzureActive = g.Count(w => w.w.IsAzure), WorkerLocalActive = g.Count(w => !w.w.IsAzure), WorkerActive = g.Count(), SessionCountAll = g.Sum(s => s.s.SessionCountAll), SessionCountConnected = g.Sum(s => s.s.SessionCountConnected), SessionCountDiconnected = g.Sum(s => s.s.SessionCountDiconnected), Load = g.Average(s => s.s.Load) })
                .ToList();
                int count = 0;
                var dbContext2 = new ScContext();
                // With automatic change detection off, adding many entities does not rescan
                // tracked ones each time.
                dbContext2.Configuration.AutoDetectChangesEnabled = false;
                int lastIndex = data.Count;
                // A final group with fewer active workers than the one before is overwritten by
                // that earlier group; zero or one group skips this.
                if (lastIndex > 1 && data[lastIndex - 1].WorkerActive < data[lastIndex - 2].WorkerActive)
                {
                    data[lastIndex - 1] = data[lastIndex - 2];
                    Log.Warning("Correct some session data", "CalculateFromSessionState");
                }
                foreach (var item in data)
                {
                    // Average load is rounded by Convert.ToInt32 to the nearest integer with
                    // halves to even, so 42.5 becomes 42 and 43.5 becomes 44.
                    var siteCollectionState = new SiteCollectionState()
                    {
                        Guid = GetSpecialGuidFormTenantSiteCollectionLocalTime(tenant, siteCollection, item.Key),
                        Load = Convert.ToInt32(item.Load),
                        LocalTime = item.Key,
                        SessionCountAll = item.SessionCountAll,
                        SessionCountConnected = item.SessionCountConnected,
                        SessionCountDiconnected = item.SessionCountDiconnected,
                        SiteCollection = siteCollection,
                        Tenant = tenant,
                        WorkerActive = item.WorkerActive,
                        WorkerAzureActive = item.WorkerAzureActive,
                        WorkerLocalActive = item.WorkerLocalActive
                    };
                    count++;
                    // Over 120 groups go through BulkInsert with the running count and 5000,
                    // keeping the returned context; smaller sets are upserted one by one, each
                    // through its own context.
                    if (data.Count > 120)
                        dbContext2 = dbContext2.BulkInsert(siteCollectionState, count, 5000);
                    else
                        siteCollectionState.SaveChanges();
                }
                dbContext.SaveChanges();
                dbContext2.SaveChanges();
                dbContext2.Dispose();
                Log.Info(tenant, "Inserted/updated " + data.Count.ToString() + " rows for siteCollection " + siteCollection, "CalculateFromSessionState");
            }
        }

        public Guid GetSpecialGuidFormTenantSiteCollectionLocalTime()
        {
            return GetSpecialGuidFormTenantSiteCollectionLocalTime(Tenant, SiteCollection, LocalTime);
        }
        /// <summary>
        /// Lowercases tenant, site collection and the round-trip "o" time text before hashing, so
        /// site collection case is ignored while times must match to the tick and in DateTimeKind.
        /// </summary>
        public Guid GetSpecialGuidFormTenantSiteCollectionLocalTime(Guid tenant, string siteCollection, DateTime localTime)
        {
            var s = tenant.ToString() + "#" + siteCollection + "#" + localTime.ToString("o");
            return Tools.GetMd5HashAsGuid(s.ToLower());
        }
    }
}
