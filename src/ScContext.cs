/*
 * Defines the Entity Framework context with its eight entity sets and a migrations configuration;
 * constructing a context registers an initializer that migrates the database to the latest model
 * on first use.
 */
namespace Shared
{
    using System.Data.Entity;
    using System.Data.Entity.Migrations;

    public class ScContext : DbContext
    {
        public ScContext()
        {
            // Runs for every instance, so the contexts that BulkInsert recreates each batch
            // register the same initializer again.
            Database.SetInitializer(new MigrateDatabaseToLatestVersion<ScContext, Configuration>());
        }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            base.OnModelCreating(modelBuilder);
        }
        public DbSet<SessionData> SessionDatas { get; set; }
        public DbSet<SessionState> SessionStates { get; set; }
        public DbSet<SessionActive> SessionActives { get; set; }
        public DbSet<SiteCollectionState> SiteCollectionStates { get; set; }
        public DbSet<EndPointKey> EndPointKeys { get; set; }
        public DbSet<Worker> Workers { get; set; }
        public DbSet<LinkedAzureVm> LinkedAzureVms { get; set; }
        public DbSet<SessionTestData> SessionTestDatas { get; set; }
    }

    internal sealed class Configuration : DbMigrationsConfiguration<ScContext>
    {
        public Configuration()
        {
            AutomaticMigrationsEnabled = true;
            // Lets automatic migrations drop columns or tables when the model shrinks, instead of
            // failing.
            AutomaticMigrationDataLossAllowed = true;
            // Name under which this context's migration history is recorded.
            ContextKey = "ScContext";
        }

        protected override void Seed(ScContext context)
        {

        }
    }
}
