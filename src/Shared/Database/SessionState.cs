/*
 * Entity Framework entity for one worker's session snapshot at a point in time, carrying worker id
 * and name, session counts, load and a shutdown flag.
 * SiteCollectionState.CalculateFromSessionState joins these rows to workers on WorkerId and sums
 * them per LocalTime.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity;
using System.Data.Entity.Migrations;
using System.Linq.Expressions;

namespace Shared
{
    public class SessionState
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
        [StringLength(60)]
        public string WorkerName { get; set; }
        [Index(IsClustered = false, IsUnique = false)]
        public Guid WorkerId { get; set; }
        public bool CouldShutdown { get; set; }
        public int SessionCountAll { get; set; }
        public int SessionCountConnected { get; set; }
        public int SessionCountDiconnected { get; set; }
        public int Load { get; set; }
        public bool SaveChanges()
        {
            try
            {
                using (var dbContext = new ScContext())
                {
                    // An empty Guid gets a fresh random one, so a new object becomes a new row,
                    // while a set Guid makes AddOrUpdate update the row with that key.
                    if (Guid == Guid.Empty)
                        Guid = Guid.NewGuid();
                    dbContext.SessionStates.AddOrUpdate(this);
                    dbContext.SaveChanges();
                }
                return true;
            }
            catch (Exception)
            {
                // Every failure, database errors included, is swallowed and reported only as
                // false.
                return false;
            }
        }
    }
}
