/*
 * Console harness that forces database initialization, aligns one site's timestamp to another's
 * minute offset and prints both, then builds three AutoScale instances. One uses a negative
 * SecurityServeInPercv, one generates test data and simulates a 06:00 to 18:00 window, and the
 * third is disposed straight after construction.
 */
using Microsoft.Azure.Management.Compute.Fluent;
using System;
using Microsoft.Azure.Management.ResourceManager.Fluent;
using Shared;
using static Shared.SmartScale;
using System.Security.Cryptography;

namespace IxraVex.Shared
{
    class Test
    {
        static void Main(string[] args)
        {
           

            global::Shared.ScContext dc = new ScContext();
            // Passing true makes Entity Framework run the initializer even if it has already run
            // for this context.
            dc.Database.Initialize(true);

            DateTime otherSite = DateTime.Parse("2018/5/5 14:01");
            DateTime ourSite= DateTime.Parse("2018/5/5 13:59");
            // Only the Minute fields are compared, so hours and seconds play no part in the shift.
            int min = (otherSite.Minute - ourSite.Minute);
            // Gaps beyond ten minutes are treated as crossing an hour boundary: 1 minus 59 gives
            // -58, plus 60 gives 2, so otherSite moves back to 13:59.
            if (min < -10)
            {
                min += 60;
            }
            else if (min > 10)
            {
                min -= 60;
            }
            otherSite = otherSite.AddMinutes(-min);
            Console.WriteLine(ourSite);
            Console.WriteLine(otherSite);
            Console.ReadLine();

            global::Shared.SmartScale.AutoScale auto = new global::Shared.SmartScale.AutoScale(Guid.Parse("6F80727E-F6E2-4536-AD37-E0134ECFB0F7"), "pririvoProd.XA-Desktop-DG")
            {
                Break = true,
                Simulation = false,
                SimulationWriteSiteCollectionData = true,
                ScaleParameters = new global::Shared.SmartScale.TenantConfiguration.SiteCollectionConfiguration.ScaleParameter
                {
                    SecurityServeInPercv = -0.2,
                    SessionsPerWorker = 7
                },
                
            };

            

            AutoScale simu = new AutoScale(Guid.Parse("11111111-0000-0000-0000-000000000000"), "Simulation") { Break = true, Simulation = true,
               SimulationWriteSiteCollectionData = true};
            simu.ScaleParameters = new TenantConfiguration.SiteCollectionConfiguration.ScaleParameter() { SessionsPerWorker = 10 };
            // Test data must exist before SimulateTestRun reads it.
            simu.Test_GenerateTestData();
            simu.SimulateTestRun(DateTime.Parse("2018/1/2 06:00"), DateTime.Parse("2018/1/2 18:00"));
            
            new AutoScale(Guid.Parse("22222222-0000-0000-0000-000000000000"), "Obtevel") {Break = true, Simulation = false,
                SimulationWriteSiteCollectionData = true, ScaleParameters = new TenantConfiguration.SiteCollectionConfiguration.ScaleParameter {SessionsPerWorker = 10 } }.Dispose();


            auto.Dispose();
            simu.Dispose();

            // The ReadLine calls hold the console open before exit.
            Console.ReadLine();


            Console.ReadLine();

        }



    }
}
