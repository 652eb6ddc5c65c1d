/*
 * Entity Framework entity for one user session, keyed by Guid, with indexed time, tenant, site
 * collection, user name and SID columns plus optional logon and logoff times. SaveChanges writes
 * the object itself through a short-lived ScContext.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity;
using System.Data.Entity.Migrations;
using System.Linq.Expressions;

namespace Shared
{
    public class SessionActive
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
        [Index(IsClustered = false, IsUnique = false)]
        public string UserName { get; set; }
        [StringLength(120)]
        [Index(IsClustered = false, IsUnique = false)]
        public string UserSid { get; set; }
        public DateTime? LogonTimeLocal { get; set; }
        public DateTime? LogoffTimeLocal { get; set; }
        public int LogoffReason { get; set; }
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
                    dbContext.SessionActives.AddOrUpdate(this);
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
