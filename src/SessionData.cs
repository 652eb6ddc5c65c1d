/*
 * Defines two time-stamped statistics records, each keyed by its DateTime so that one row exists
 * per timestamp. Each loading constructor looks for the row whose Date exactly equals the given
 * value and copies its columns into the new object. SessionTestData also fills in starting values
 * when no row exists and can upsert itself by Date. SessionData can only be read here, because it
 * has no save method.
 */
namespace Shared
{
    using System;
    using System.ComponentModel.DataAnnotations;
    using System.Data.Entity.Migrations;
    using System.Linq;
    using System.Reflection;

    public class SessionData
    {
        [Key]
        public DateTime Date { get; set; }

        public int DistinctSessions { get; set; }
        public int DistinctActive { get; set; }
        public int DistinctDisconnected { get; set; }
        public int ActiveWorker { get; set; }
        public SessionData() { }

        /// <summary>
        /// The match is exact equality on Date. If no row exists, Date stays DateTime.MinValue and
        /// every counter stays zero, so the requested time is not kept.
        /// </summary>
        public SessionData(DateTime localTime)
        {
            using (var db = new ScContext())
            {
                var status = db.SessionDatas.FirstOrDefault(v => v.Date == localTime);
                if (status != null)
                {
                    Date = status.Date;
                    DistinctSessions = status.DistinctSessions;
                    DistinctActive = status.DistinctActive;
                    DistinctDisconnected = status.DistinctDisconnected;
                    ActiveWorker = status.ActiveWorker;
                }
            }
        }

    }

    public class SessionTestData
    {
        [Key]
        public DateTime Date { get; set; }
        public int ActiveWorker { get; set; }
        public int WorkerStartingOrRunning { get; set; }
        public int SessionPerWorkerAvg { get; set; }
        public int ShouldSessionCountAll { get; set; }
        public int ShouldSessionLoad { get; set; }
        public int IsSessionCountAll { get; set; }
        public int IsSessionLoad { get; set; }
        public int IsScaleDownTime { get; set; }
                             
        public SessionTestData() { }

        /// <summary>
        /// A missing row yields an unsaved record under the requested date. A later SaveChanges
        /// inserts it with these starting values.
        /// </summary>
        public SessionTestData(DateTime date) // retrieve from database
        {
            try
            {
                using (var db = new ScContext())
                {
                    var status = db.SessionTestDatas.FirstOrDefault(v => v.Date == date);
                    if (status == null)
                    {
                        Date = date;
                        WorkerStartingOrRunning = 1;
                        ShouldSessionCountAll = -1;
                        ShouldSessionLoad = -1;
                        IsSessionCountAll = -1;
                        IsSessionLoad = -1;
                        IsScaleDownTime = 0;
                    }
                    else
                    {
                        Date = status.Date;
                        ActiveWorker = status.ActiveWorker;
                        WorkerStartingOrRunning = status.WorkerStartingOrRunning;
                        SessionPerWorkerAvg = status.SessionPerWorkerAvg;
                        ShouldSessionCountAll = status.ShouldSessionCountAll;
                        ShouldSessionLoad = status.ShouldSessionLoad;
                        IsSessionCountAll = status.IsSessionCountAll;
                        IsSessionLoad = status.IsSessionLoad;
                        IsScaleDownTime = status.IsScaleDownTime;
                    }
                }
            }
            catch (Exception ex)
            {
                // Database errors are logged and swallowed, so the object can be left with all
                // fields at their defaults, including Date as DateTime.MinValue.
                Log.Error("Cannot log to database: " + ex.Message, MethodBase.GetCurrentMethod()?.Name);
            }
        }

        public bool SaveChanges()
        {

            try
            {
                using (var db = new ScContext())
                {
                    // Upsert keyed on Date: an existing row for the same timestamp has all its
                    // columns overwritten by this object's values.
                    db.SessionTestDatas.AddOrUpdate(this);
                    db.SaveChanges();
                }

                return true;
            }
            catch (Exception ex)
            {
                Log.Error("Can not write  to database :" + ex.Message, MethodBase.GetCurrentMethod()?.Name);
                return false;
            }
        }
    }

}
