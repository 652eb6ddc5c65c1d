/*
 * Queues one entity per call and, whenever count is a multiple of batchSize, saves, disposes the
 * context and returns a fresh one, so callers must keep using the returned context.
 */
namespace Shared
{
    using System;
    using System.Reflection;
    using System.Data.SqlClient;
    using System.Data.Common;
    using System.Data.Entity;

    public static class DataContextExtensions
    {
        public static ScContext BulkInsert<T>(this ScContext context, T entity, int count, int batchSize) where T : class
        {
            // save on the fly
            context.Set<T>().Add(entity);

            // With batchSize 500, counts 500 and 1000 trigger a save; a batchSize of zero throws
            // on the modulo.
            if (count % batchSize == 0)
            {
                try
                {
                    context.SaveChanges();
                }
                catch (Exception ex)
                {
                    Log.Error("Failure saving data: " + ex.Message, MethodBase.GetCurrentMethod()?.Name);
                }

                context.Dispose();
                context = new ScContext();
            }

            return context;
        }
    }
}
