/*
 * Stores one connection and settings record per tenant in the EndPointKeys table, and uses its
 * LastUpdateFromAzureUtc column to limit how often Azure worker data is refreshed. The tenant
 * constructor copies the first row for a tenant into a new object, and SaveChanges or SaveAdd
 * write an object back. Each method opens and disposes its own ScContext, so objects are detached
 * and carry no shared state. ShouldUpdateAzure reports an enabled row as stale once its stamp is
 * more than one minute old. UpdateAzureOnDemand calls UpdatedAzure only in that case, which pulls
 * workers and then stamps the time.
 */
namespace Shared
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;
    using System.Data.Entity.Migrations;
    using System.Linq;
    using System.Reflection;
    using Newtonsoft.Json;

    public class EndPointKey
    {
        [Key]
        public Guid Guid { get; set; }

        [Index(IsClustered = false, IsUnique = false)]
        public Guid Tenant { get; set; }

        [StringLength(128)]
        [Index(IsClustered = false, IsUnique = false)]
        public string Key { get; set; }

        public bool IsEnabled { get; set; }
        public int CitrixMode { get; set; }
        public string LoginClientId { get; set; }
        public string LoginClientKey { get; set; }
        public string LoginAzureAdId { get; set; }
        public string Configuration { get; set; }
        public DateTime LastUpdateFromAzureUtc { get; set; }

        public EndPointKey() { }

        /// <summary>
        /// When no row matches, the object keeps its defaults: Guid.Empty, a null Key, and
        /// IsEnabled false.
        /// </summary>
        public EndPointKey(Guid tenant) // retrieve from database
        {
            using (var db = new ScContext())
            {
                var key = db.EndPointKeys.FirstOrDefault(x => x.Tenant == tenant);
                if (key != null)
                {
                    Guid = key.Guid;
                    Tenant = key.Tenant;
                    Key = key.Key;
                    IsEnabled = key.IsEnabled;
                    LoginClientId = key.LoginClientId;
                    LoginClientKey = key.LoginClientKey;
                    LoginAzureAdId = key.LoginAzureAdId;
                    // The stored JSON is passed through TenantConfiguration and written back
                    // indented, so with default Newtonsoft settings any members that type does not
                    // declare are dropped from Configuration.
                    var tenantConfiguration = JsonConvert.DeserializeObject<SmartScale.TenantConfiguration>(key.Configuration);
                    Configuration = JsonConvert.SerializeObject(tenantConfiguration, Formatting.Indented);
                    CitrixMode = key.CitrixMode;
                    LastUpdateFromAzureUtc = key.LastUpdateFromAzureUtc;
                }
            }
        }

        public bool SaveChanges()
        {
            try
            {
                using (var db = new ScContext())
                {
                    // AddOrUpdate matches on the [Key] Guid. It inserts when no row has that Guid,
                    // and otherwise overwrites every mapped column with this object's values.
                    db.EndPointKeys.AddOrUpdate(this);
                    db.SaveChanges();
                }

                return true;
            }
            catch (Exception ex)
            {
                // Failures are logged with up to two levels of inner exception messages and
                // reported as false rather than thrown.
                Log.Error("Error writing data to database. Error message is: " + ex.Message + "\n" + ex.InnerException?.Message + "\n" + ex.InnerException?.InnerException?.Message, MethodBase.GetCurrentMethod()?.Name);
                return false;
            }
        }

        public bool SaveAdd()
        {
            try
            {
                using (var db = new ScContext())
                {
                    // Add always inserts, so an existing Guid fails at SaveChanges, is logged, and
                    // returns false.
                    db.EndPointKeys.Add(this);
                    db.SaveChanges();
                }

                return true;
            }
            catch (Exception ex)
            {
                Log.Error("Error adding data to database. Error message is: " + ex.Message + "\n" + ex.InnerException?.Message + "\n" + ex.InnerException?.InnerException?.Message, MethodBase.GetCurrentMethod()?.Name);
                return false;
            }
        }

        public static bool UpdateAzureOnDemand(Guid tenant)
        {
            // Short-circuits, so Azure is contacted only when data is stale. For example, a stamp
            // 30 seconds old returns true without a refresh, and a missing or disabled tenant also
            // returns true.
            return !ShouldUpdateAzure(tenant) || UpdatedAzure(tenant);
        }

        public List<Guid> GetAllActiveTenants()
        {
            using (var db = new ScContext())
            {
                // Only enabled rows count, and a tenant with several enabled rows appears once per
                // row.
                return db.EndPointKeys.Where(x => x.IsEnabled).Select(x => x.Tenant).ToList();
            }
        }

        public static bool ShouldUpdateAzure(Guid tenant)
        {
            using (var db = new ScContext())
            {
                var key = db.EndPointKeys.FirstOrDefault(x => x.IsEnabled && x.Tenant == tenant);
                if (key != null)
                {
                    // For example, at 12:00:00 a stamp of 11:58:30 is earlier than 11:59:00, so
                    // the data is outdated.
                    if (key.LastUpdateFromAzureUtc < DateTime.UtcNow.AddMinutes(-1))
                    {
                        Log.Info(tenant, "Azure data are outdated");
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Marks the data fresh without fetching anything, and returns false when the tenant has no
        /// enabled row.
        /// </summary>
        public static bool UpdatedAzureSetTimeStamp(Guid tenant)
        {
            using (var db = new ScContext())
            {
                var key = db.EndPointKeys.FirstOrDefault(x => x.IsEnabled && x.Tenant == tenant);
                if (key != null)
                {
                    key.LastUpdateFromAzureUtc = DateTime.UtcNow;
                    db.EndPointKeys.AddOrUpdate(key);
                    db.SaveChanges();
                    return true;
                }
            }

            return false;
        }

        public static bool UpdatedAzure(Guid tenant)
        {
            using (var db = new ScContext())
            {
                var key = db.EndPointKeys.FirstOrDefault(x => x.IsEnabled && x.Tenant == tenant);
                if (key != null)
                {
                    Log.Info(tenant, "Updating Azure data");
                    // The refresh runs before the stamp is written, so if it throws, the old
                    // timestamp remains and the next on-demand call tries again.
                    new LinkedAzureVm().UpdateWorkersFromAzure(tenant);
                    key.LastUpdateFromAzureUtc = DateTime.UtcNow;
                    db.EndPointKeys.AddOrUpdate(key);
                    db.SaveChanges();
                    return true;
                }
            }

            return false;
        }
    }
}
