/*
 * Stores one worker machine as an Entity Framework row and drives Azure VM start and deallocation
 * from requests written into that row. A worker fills itself from the local machine and the Azure
 * instance metadata endpoint in GetVmInfoFromMachine and is written with SaveChanges, or a
 * detached copy is loaded by id through the Guid constructor. ControlPowerStates scans enabled
 * tenants, collects their Azure workers that have a pending UpdatePowerState, and runs
 * ControlPowerStateSingle for each in parallel, with one Azure login shared per tenant under a
 * lock. Each run compares the VM's power state with the request, issues a start or a deallocation
 * with retry and throttle rules, and stores only the power columns through UpdatePowerStateInfo.
 */
using Microsoft.Azure.Management.Compute.Fluent;
using Microsoft.Azure.Management.Fluent;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Shared;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Configuration;
using System.Data.Entity;
using System.Data.Entity.Migrations;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Shared
{
    public class Worker
    {
        /// <summary>
        /// With LegacyMode "old" version : VmId
        /// With LegacyMode "new" version : MachineGuid
        /// </summary>
        [Key]
        public Guid Id { get; set; }

        /// <summary>
        /// Non-unique index, since many workers belong to one tenant; the power control and site
        /// collection queries filter on this column.
        /// </summary>
        [Index(IsClustered = false, IsUnique = false)]
        public Guid Tenant { get; set; }

        // Maybe smaller columns need more space...
        [StringLength(60)]
        [Index(IsClustered = false, IsUnique = false)]
        public string SiteCollection { get; set; }

        //15 + $ + spaces?
        [StringLength(16)]
        [Index(IsClustered = false, IsUnique = false)]
        public string Name { get; set; }
        /// <summary>
        /// GetVmInfoFromMachine fills this with the lowercased user domain name of the running
        /// process.
        /// </summary>
        public string Domain { get; set; }
        /// <summary>
        /// Holds the Azure region from instance metadata, or "local/unknown" (13 characters) when
        /// metadata could not be read.
        /// </summary>
        [StringLength(26)]
        public string Location { get; set; }
        /// <summary>
        /// Holds the Azure VM size from instance metadata, or "local/unknown" off Azure.
        /// </summary>
        [StringLength(28)]
        public string VmSize { get; set; }
        /// <summary>
        /// Set true only after the instance metadata call succeeded; ControlPowerStates skips
        /// workers where this is false.
        /// </summary>
        public bool IsAzure { get; set; }
        /// <summary>
        /// Workers in maintenance are excluded from power control, and a running worker in
        /// maintenance is not held back by the ARM availability wait.
        /// </summary>
        public bool IsInMaintenance { get; set; }

        //Worker data
        public DateTime LastUpdateUtc { get; set; }

        /// <summary>
        /// See https://msdn.microsoft.com/en-us/library/system.timezoneinfo.findsystemtimezonebyid(v=vs.110).aspx
        /// </summary>
        public string LocalTimeZoneId { get; set; }

        //Power state
        public DateTime? UpdatePowerStateDate { get; set; }
        /// <summary>
        /// False while a request is new; set true once the first start or deallocate command has
        /// been handled, after which further runs count retries.
        /// </summary>
        public bool UpdatePowerStateStarted { get; set; }
        /// <summary>
        /// Number of repeated attempts after the first command; compared against the
        /// AzureControl-RetryCount setting and reset to 0 whenever a request ends.
        /// </summary>
        public int UpdatePowerRetryCount { get; set; }
        /// <summary>
        /// Requested target state in PowerState string form; an empty string means no request, and
        /// only workers with a non-empty value are picked up by ControlPowerStates.
        /// </summary>
        public string UpdatePowerState { get; set; }
        /// <summary>
        /// Set when a request is given up or unrecognised, and cleared when the target state is
        /// reached.
        /// </summary>
        public string UpdatePowerStateErrorMessage { get; set; }

        //Session data
        public DateTime? LastSessionDataUtc { get; set; }
        /// <summary>
        /// Total session count; a non-zero value with session data from the last hour blocks
        /// deallocation.
        /// </summary>
        public int LastSessionCountAll { get; set; }
        public int LastSessionCountConnected { get; set; }
        /// <summary>
        /// Disconnected session count, kept alongside the other session figures.
        /// </summary>
        public int LastSessionCountDiconnected { get; set; }
        /// <summary>
        /// Session load value reported with the session counts.
        /// </summary>
        public int LastSessionLoad { get; set; }

        /// <summary>
        /// Tags from Azure in JSON structure
        /// </summary>
        [NotMapped]
        [JsonIgnore]
        public string Tags { get; set; }

        /// <summary>
        /// Entity Framework creates entities through this parameterless constructor when
        /// materialising rows.
        /// </summary>
        public Worker()
        {

        }

        /// <summary>
        /// Loads the row with this id in a short-lived context and copies its mapped columns onto
        /// this new instance, so the object is not tracked by any context. If no row matches, every
        /// property keeps its default, including Id as Guid.Empty. Tags is not copied because it is
        /// not stored.
        /// </summary>
        public Worker(Guid id)
        {
            using (var db = new ScContext())
            {
                var worker = db.Workers.Where(v => v.Id == id).FirstOrDefault();
                if (worker != null)
                {
                    Id = worker.Id;
                    Tenant = worker.Tenant;
                    SiteCollection = worker.SiteCollection;
                    Name = worker.Name;
                    Domain = worker.Domain;
                    Location = worker.Location;
                    VmSize = worker.VmSize;
                    IsAzure = worker.IsAzure;
                    IsInMaintenance = worker.IsInMaintenance;
                    LastUpdateUtc = worker.LastUpdateUtc;
                    LocalTimeZoneId = worker.LocalTimeZoneId;
                    UpdatePowerState = worker.UpdatePowerState;
                    UpdatePowerStateDate = worker.UpdatePowerStateDate;
                    UpdatePowerRetryCount = worker.UpdatePowerRetryCount;
                    UpdatePowerStateStarted = worker.UpdatePowerStateStarted;
                    UpdatePowerStateErrorMessage = worker.UpdatePowerStateErrorMessage;
                    LastSessionDataUtc = worker.LastSessionDataUtc;
                    LastSessionCountAll = worker.LastSessionCountAll;
                    LastSessionCountConnected = worker.LastSessionCountConnected;
                    LastSessionCountDiconnected = worker.LastSessionCountDiconnected;
                    LastSessionLoad = worker.LastSessionLoad;
                }
            }
        }

        /// <summary>
        /// Inserts or updates the whole row by its key through AddOrUpdate in a fresh context. Any
        /// exception is logged and reported as false instead of being thrown.
        /// </summary>
        public bool SaveChanges()
        {
            try
            {
                using (var db = new ScContext())
                {
                    db.Workers.AddOrUpdate(this);
                    db.SaveChanges();
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Error("Error writing data to database. Error message is: " + ex.Message, "SaveChanges");                
                return false;
            }
        }

        /// <summary>
        /// Writes only the five power request columns: the object is attached as unchanged and only
        /// those properties are marked modified, so SaveChanges issues an update limited to them
        /// and leaves session and metadata columns untouched. A row with this Id must already
        /// exist. Returns false after logging if saving fails.
        /// </summary>
        public bool UpdatePowerStateInfo()
        {
            try
            {
                using (var db = new ScContext())
                {
                    db.Workers.Attach(this);
                    db.Entry(this).Property(n => n.UpdatePowerStateErrorMessage).IsModified = true;
                    db.Entry(this).Property(n => n.UpdatePowerState).IsModified = true;
                    db.Entry(this).Property(n => n.UpdatePowerRetryCount).IsModified = true;
                    db.Entry(this).Property(n => n.UpdatePowerStateDate).IsModified = true;
                    db.Entry(this).Property(n => n.UpdatePowerStateStarted).IsModified = true;
                    Log.Info($"Storing power state to worker table. Worker: {this.Name} Retry: {this.UpdatePowerRetryCount} UpdatePowerState: {this.UpdatePowerState}", "UpdatePowerStateInfo");                    
                    db.SaveChanges();
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Error("Error writing data to database. Error message is: " + ex.Message, "UpdatePowerStateInfo");
                return false;
            }
        }

        /// <summary>
        /// Same as the overload with citrixMode 0, so Id is never replaced from the FQDN.
        /// </summary>
        public Worker GetVmInfoFromMachine()
        {
            return GetVmInfoFromMachine(0);
        }

        /// <summary>
        /// Fills this instance from the local machine, then tries the metadata endpoint and returns
        /// this same object. Registry MachineGuid, the upper-cased machine name and "local/unknown"
        /// values are set first, so they remain when the metadata call fails. The loop allows two
        /// attempts with a one second pause after a failure; on success i is set to 2 to leave the
        /// loop and the Azure VM id, name, location, size and tags overwrite the defaults.
        /// </summary>
        public Worker GetVmInfoFromMachine(int citrixMode)
        {
            //Default values
            Id = Guid.Parse((string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", ""));
            // Upper-cased so it matches the upper-cased Azure name taken from metadata.
            Name = System.Environment.MachineName.ToUpper();
            Location = "local/unknown";
            VmSize = "local/unknown";
            IsAzure = false;
            // Runs at most twice; each failure, whether timeout, HTTP error or missing JSON field,
            // is caught and followed by a one second sleep.
            for (int i = 0; i < 2; i++)
            {
                try
                {
                    //Guaranteed values
                    Tenant = Guid.Empty;
                    // Tenant and SiteCollection are reset to empty here; they are filled by other
                    // code before the row is used per tenant.
                    SiteCollection = "";
                    LastUpdateUtc = DateTime.UtcNow;
                    LocalTimeZoneId = TimeZoneInfo.Local.Id;
                    Domain = System.Environment.UserDomainName.ToLower();

                    using (var client = new Tools.NewWebClient())
                    {
                        // Keeps each attempt at about four seconds, so a machine outside Azure
                        // spends roughly ten seconds in this loop (two timeouts plus two sleeps).
                        client.Timeout = 4000; //4 seconds
                        // The instance metadata service requires the Metadata header with value
                        // true.
                        client.Headers.Add("Metadata", "true");
                        client.Headers.Add(HttpRequestHeader.ContentType, "application/json");
                        // The endpoint comes from the AzureControl-InstanceMetadataUrl setting,
                        // with a built-in default used when the setting is missing.
                        var body = client.DownloadString(ConfigurationManager.AppSettings["AzureControl-InstanceMetadataUrl"] ?? "http://169.254.169.254/metadata/instance?api-version=2017-08-01");
                        var obj = JObject.Parse(body);
                        // On Azure the VM id replaces the registry MachineGuid as the worker Id,
                        // which is the key later used to find the linked Azure VM.
                        Id = Guid.Parse(obj["compute"]["vmId"].ToString());
                        Name = obj["compute"]["name"].ToString().ToUpper();
                        Location = obj["compute"]["location"].ToString();
                        VmSize = obj["compute"]["vmSize"].ToString();
                        Tags = obj["compute"]["tags"].ToString();
                        
                        // Marked only after every field parsed, so a partly read response leaves
                        // IsAzure false for that attempt.
                        IsAzure = true;
                        // Ends the loop after a successful read, because the loop condition then
                        // fails.
                        i = 2;
                    }
                }
                catch (Exception)
                {
                    Thread.Sleep(1000);
                }
            }

            //Check for Citrix Cloud
            if (citrixMode > 0)
            {
                // In Citrix mode the Id from Tools.GetGuidFromFqdn replaces both the registry and
                // the metadata value.
                Id = Tools.GetGuidFromFqdn();
            }

            return this;
        }

        public List<string> GetDistinctSiteCollectionNamesOnlineLast3Days(Guid tenant)
        {
            // 72 hours equals the last 3 days.
            return GetDistinctSiteCollectionNamesOnlineLastHours(tenant, 72);
        }

        public List<string> GetDistinctSiteCollectionNamesOnlineLast30Days(Guid tenant)
        {
            // 720 hours equals the last 30 days.
            return GetDistinctSiteCollectionNamesOnlineLastHours(tenant, 720);
        }

        /// <summary>
        /// Returns the distinct site collection names of the tenant's workers whose session data is
        /// newer than now minus the given hours. Example: hours 72 at noon UTC on one day keeps
        /// workers reporting after noon three days earlier. Workers without session data (null
        /// LastSessionDataUtc) fail the comparison and are left out.
        /// </summary>
        public List<string> GetDistinctSiteCollectionNamesOnlineLastHours(Guid tenant, int hours)
        {
            using (var db = new ScContext())
            {
                var dateMin = DateTime.UtcNow.AddHours(-hours);
                return db.Workers.Where(m => m.Tenant == tenant && m.LastSessionDataUtc > dateMin).Select(m => m.SiteCollection).Distinct().ToList();
             }
        }

        /// <summary>
        /// Runs ControlPowerStates on a thread pool task; its boolean result is not passed on to
        /// the caller.
        /// </summary>
        public async Task ControlPowerStatesAsync()
        {
            await Task.Run(() =>
            {
                return ControlPowerStates();
            });
        }

        /// <summary>
        /// Processes pending power requests for every enabled tenant that has an Azure AD login id
        /// and CitrixMode 0. Per tenant, each eligible worker either gets its request cleared (no
        /// linked VM, or request older than the configured hours) or is handed to
        /// ControlPowerStateSingle on its own task. The method then waits for that tenant's tasks
        /// up to the configured timeout before moving on. ret starts true and is returned as is.
        /// </summary>
        public bool ControlPowerStates()
        {
            bool ret = true;
            // Both settings are parsed with int.Parse, so a missing or non-numeric value throws
            // before any tenant is processed.
            int powerStateUpdateToOldInHours = int.Parse(ConfigurationManager.AppSettings["AzureControl-PowerStateUpdateToOldInHours"]);
            int azureCallTimeoutInMillisec;
            // The setting is in seconds; for example 30 gives a wait of 30000 ms for each tenant's
            // batch of tasks.
            azureCallTimeoutInMillisec = 1000 * int.Parse(ConfigurationManager.AppSettings["AzureControl-PowerStateChangeInAzureTimeoutInSeconds"]);

            using (var db = new ScContext())
            {
                //In one function: Get all tenants with local credentials
                foreach (var tenant in db.EndPointKeys.Where(u => u.IsEnabled && !String.IsNullOrEmpty(u.LoginAzureAdId)))
                {
                    // Each tenant object from this loop is also the lock used by
                    // ControlPowerStateSingle, so only this tenant's tasks serialise their login.
                    Log.Info(tenant.Tenant, "Working on tenant", "ControlPowerStates");

                    //Only valid for normal mode
                    if (tenant.CitrixMode == 0)
                    {
                        // A second context runs the worker query while the outer tenant query is
                        // still being enumerated on db.
                        using (var db2 = new ScContext())
                        {
                            //Now go to worker table and check for the tenant for each worker a shutdown/startup command
                            var workersAzure = db2.Workers.Where(v => v.Tenant == tenant.Tenant && v.IsAzure && !v.IsInMaintenance && !String.IsNullOrEmpty(v.UpdatePowerState)).ToList();
                            // Tenants with no pending request skip login and task creation
                            // entirely.
                            if (workersAzure.Any())
                            {
                                //Login to Azure
                                Microsoft.Azure.Management.Fluent.Azure azureIdentity = null;

                                // Sized for every worker, but only workers that reach the task
                                // branch fill a slot; taskCounter tracks how many slots are used,
                                // which is why only that many are taken when waiting.
                                Task[] tasks = new Task[workersAzure.Count];
                                int taskCounter = 0;
                                foreach (var worker in workersAzure)
                                {
                                    //Get VM Id within Azure from LinkedAzurevm
                                    var linkedAzureVm = new LinkedAzureVm(worker.Id);
                                    // LinkedAzureVm is looked up by the worker Id; an empty Id
                                    // means no link exists, so the request cannot be executed and
                                    // is cleared instead of being retried.
                                    if (linkedAzureVm.Id == Guid.Empty)
                                    {
                                        Log.Error(tenant.Tenant, "Cannot handle worker " + worker.Name + " because there is no linked Azure VM", "ControlPowerStates");
                                        worker.UpdatePowerStateErrorMessage = "";
                                        worker.UpdatePowerState = "";
                                        worker.UpdatePowerStateStarted = false;
                                        worker.UpdatePowerRetryCount = 0;
                                        worker.UpdatePowerStateInfo();
                                    }
                                    else
                                    {
                                        //Get Azure VM details
                                        Log.Info(tenant.Tenant, "Working on worker: " + worker.Name + "(" + linkedAzureVm.VmId + ")", "ControlPowerStates");

                                        //Check if the power state update is too old (just to be sure)
                                        if (worker.UpdatePowerStateDate < DateTime.UtcNow.AddHours(-powerStateUpdateToOldInHours))
                                        {
                                            Log.Warning(tenant.Tenant, "Long lasting power update request closed for worker " + worker.Name, "ControlPowerStates");
                                            worker.UpdatePowerState = "";
                                            worker.UpdatePowerStateStarted = false;
                                            worker.UpdatePowerRetryCount = 0;
                                            worker.UpdatePowerStateDate = null;
                                            worker.UpdatePowerStateInfo();
                                        }
                                        else
                                        {
                                            //Working on the worker
                                            tasks[taskCounter] = Task.Factory.StartNew(() => ControlPowerStateSingle(worker, ref azureIdentity, linkedAzureVm, tenant));
                                            taskCounter++;                                            
                                        }                                    
                                    }

                                }

                                //Wait until all tasks are done
                                try
                                {
                                    // Waits only for the started tasks. After the timeout the
                                    // remaining tasks keep running in the background while the
                                    // loop continues with the next tenant.
                                    if (!Task.WaitAll(tasks.Take(taskCounter).ToArray(), azureCallTimeoutInMillisec))
                                    {
                                        Log.Error(tenant.Tenant, "Not all calls to Azure are back in time", "ControlPowerStates");
                                    }
                                }
                                catch (AggregateException e)
                                {
                                    // WaitAll raises AggregateException when any task faulted, for
                                    // example when login or the VM lookup failed outside
                                    // ControlPowerStateSingle's try block.
                                    Log.Error(tenant.Tenant, "Calls to Azure failed: " + string.Join("; ", e.InnerExceptions.Select(x => x.Message)), "ControlPowerStates");
                                }
                                catch
                                {
                                    //Nothing to do
                                }
                            }
                        }
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Advances one worker's power request by one step and always ends by saving the power
        /// columns. The flow: log in and fetch the VM under the tenant lock, record the current
        /// power state on the linked VM, then either clear the request when the target is reached,
        /// or issue or repeat the start/deallocate command, giving up after the configured retry
        /// count. Commands are fire-and-forget; the next ControlPowerStates run reads the outcome.
        /// </summary>
        private static void ControlPowerStateSingle(Worker worker, ref Microsoft.Azure.Management.Fluent.Azure azureIdentity, LinkedAzureVm linkedAzureVm, EndPointKey tenant)
        {
            int powerStateChangeRetryCount = int.Parse(ConfigurationManager.AppSettings["AzureControl-RetryCount"]);
            int powerStateChangeWaitTimeInMinutesForReCheck = int.Parse(ConfigurationManager.AppSettings["AzureControl-WaitForCheckPowerStateAgainInMinutes"]);

            //Login (one task of the tenant at a time, as the identity is shared)
            IVirtualMachine azureVm;
            // Serialises login per tenant because azureIdentity is shared by reference between
            // that tenant's parallel tasks; GetAzureAuthentication receives the current identity
            // and its result replaces it.
            lock (tenant)
            {
                azureIdentity = Tools.Azure.GetAzureAuthentication(
                    azureIdentity,
                    linkedAzureVm.SubscriptionId.ToString(),
                    tenant);

                // Lookups and login failures here are outside the try block, so they fault the
                // task and are reported by ControlPowerStates instead of the catch below.
                azureVm = azureIdentity.VirtualMachines.GetById(linkedAzureVm.VmId);
            }
            try
            {
                //Get current power state
                var currentPowerState = azureVm.PowerState;
                // A null power state is stored as Unknown on the linked VM.
                linkedAzureVm.LastPowerState = (currentPowerState ?? PowerState.Unknown).ToString();
                linkedAzureVm.SaveChanges();

                // Compares lowercased string forms, so the stored request must equal the
                // PowerState string form apart from case.
                if (currentPowerState != null && currentPowerState.ToString().ToLower() == worker.UpdatePowerState.ToLower())
                {
                    //Everything seems to be fine
                    //Check for an editional wait for the worker
                    bool waitToBeUpAndRunning = false;
                    // A missing ARM-WaitToBeAvailableMinutes setting counts as 0; only whether the
                    // value is above zero is checked here.
                    if (int.Parse(ConfigurationManager.AppSettings["ARM-WaitToBeAvailableMinutes"] ?? "0") > 0)
                    {
                        //Check only if running
                        if (String.Equals(currentPowerState?.Value, PowerState.Running.Value, StringComparison.CurrentCultureIgnoreCase) && !worker.IsInMaintenance)
                        {
                            //add additional time
                            waitToBeUpAndRunning = true;
                            // The request is left pending in this case, so later runs keep
                            // checking until this wait no longer applies.
                            Log.Info(tenant.Tenant, "Worker " + worker.Name + " has the right power state (" + currentPowerState?.Value + ") but engine is waiting for the ARM availability", "ControlPowerStateSingle");
                        }
                    }

                    // Reaching the target clears the whole request, including the error message
                    // and retry count.
                    if (!waitToBeUpAndRunning)
                    {
                        //Everything seems to be fine
                        Log.Info(tenant.Tenant, "Worker " + worker.Name + " has the right power state (" + currentPowerState?.Value + ")", "ControlPowerStateSingle");
                        worker.UpdatePowerState = "";
                        worker.UpdatePowerStateErrorMessage = "";
                        worker.UpdatePowerStateStarted = false;
                        worker.UpdatePowerRetryCount = 0;
                        worker.UpdatePowerStateDate = null;                            
                    }
                }
                else
                {
                    //Current power state is not the expected
                    //Check for long lasting request
                    if (worker.UpdatePowerStateStarted)
                    {
                        //Power state change is currently running
                        Log.Warning(tenant.Tenant, "Worker " + worker.Name + " has not reached the right power state. Current power state is " + currentPowerState, "ControlPowerStateSingle");
                        // Example with AzureControl-RetryCount 3: runs with counts 0, 1 and 2 each
                        // increment and retry; the run that sees 3 gives up and clears the
                        // request.
                        if (worker.UpdatePowerRetryCount >= powerStateChangeRetryCount)
                        {
                            //Reset database to stop this until someone changes something
                            Log.Error(tenant.Tenant, "Power state of worker " + worker.Name + " couldn't changed after " + worker.UpdatePowerRetryCount.ToString() + " retries", "ControlPowerStateSingle");
                            // The request is dropped but the message with the UTC time stays for
                            // inspection.
                            worker.UpdatePowerStateErrorMessage = $"Power state couldn't changed at {DateTime.UtcNow}";
                            worker.UpdatePowerState = "";
                            worker.UpdatePowerStateStarted = false;
                            worker.UpdatePowerRetryCount = 0;                            
                        }
                        else
                        {
                            //Executed another retry
                            worker.UpdatePowerRetryCount++;
                            //Next try --> Check for running command --> Wait until command is executed or timeout (cross boarder timeout)                            
                            if (worker.UpdatePowerState.ToLower() == PowerState.Running.ToString().ToLower())
                            {
                                //Start worker (even with wait time)
                                if (worker.UpdatePowerStateDate == null || worker.UpdatePowerStateDate?.AddSeconds(155) < DateTime.UtcNow)
                                {
                                    Log.Info(tenant.Tenant, "Starting worker " + worker.Name, "ControlPowerStateSingle");
                                    worker.UpdatePowerStateDate = DateTime.UtcNow;
                                    // The start task is not awaited; success is detected by the
                                    // power state read on a later run.
                                    azureVm.StartAsync();
                                }
                                else
                                {
                                    // The retry count was already incremented above, so a skipped
                                    // run still uses up one retry.
                                    Log.Info("Skipping to avoid penetrating the Azure API: Starting worker " + worker.Name, "ControlPowerStateSingle");
                                }
                            }
                            else if (worker.UpdatePowerState.ToLower() == PowerState.Deallocated.ToString().ToLower())
                            {
                                //Do some check before shut-down                                    
                                if (worker.LastSessionCountAll != 0 &&
                                    !(worker.LastSessionDataUtc < DateTime.UtcNow.AddHours(-1)))
                                {
                                    //Force stop of powerstate change request
                                    Log.Warning(tenant.Tenant, "Skipping deallocation of worker " + worker.Name + " while LastSessionCountAll is not 0. Additionally, removing worker shutdown command from Worker table", "ControlPowerStateSingle");
                                    worker.UpdatePowerState = "";
                                    worker.UpdatePowerStateStarted = false;
                                    worker.UpdatePowerRetryCount = 0;
                                    worker.UpdatePowerStateDate = null;
                                }
                                else
                                {
                                    //Deallocate
                                    if (worker.UpdatePowerStateDate == null || worker.UpdatePowerStateDate?.AddSeconds(155) < DateTime.UtcNow)
                                    {
                                        Log.Info(tenant.Tenant, "Deallocating worker " + worker.Name, "ControlPowerStateSingle");
                                        Log.Info(tenant.Tenant, $"Last Worker Data: LastSessionCountAll={worker.LastSessionCountAll} LastSessionDataUtc:{worker.LastSessionDataUtc}", "ControlPowerStateSingle");
                                        worker.UpdatePowerStateDate = DateTime.UtcNow;
                                        // Deallocation is started without awaiting; the linked VM
                                        // is marked deallocated right away so later state checks
                                        // see the intended state.
                                        azureVm.DeallocateAsync();
                                        //Update power state to linked worker (otherwise the VM Monitoring script can't detect the start correct)
                                        linkedAzureVm.LastPowerState = PowerState.Deallocated.Value;
                                        linkedAzureVm.SaveChanges();
                                    }
                                    else
                                    {
                                        Log.Info("Skipping to avoid penetrating the Azure API: Deallocating worker " + worker.Name, "ControlPowerStateSingle");
                                    }
                                }
                            }
                            else
                            {
                                //Something wrong
                                Log.Warning(tenant.Tenant, "Unknown power state for worker " + worker.Name, "ControlPowerStateSingle");
                                // The request value is not one of the two handled states, so
                                // retries stop and an error message is recorded.
                                worker.UpdatePowerStateErrorMessage = "Unknown power state";
                                worker.UpdatePowerStateStarted = false;
                                worker.UpdatePowerRetryCount = 0;
                                worker.UpdatePowerStateDate = null;
                            }
                        }
                    }
                    else
                    {
                        //Initial call to change the power state
                        Log.Info(tenant.Tenant, "New power state for worker: " + worker.Name + " " + worker.UpdatePowerState, "ControlPowerStateSingle");
                        // First handling of a request: counting starts at 0 and Started is set, so
                        // the next run with an unmatched state goes through the retry branch.
                        worker.UpdatePowerRetryCount = 0;
                        worker.UpdatePowerStateStarted = true;
                        if (worker.UpdatePowerState.ToLower() == PowerState.Running.ToString().ToLower())
                        {
                            //Start worker
                            if (worker.UpdatePowerStateDate == null || worker.UpdatePowerStateDate?.AddSeconds(155) < DateTime.UtcNow)
                            {
                                Log.Info(tenant.Tenant, "Starting worker " + worker.Name, "ControlPowerStateSingle");
                                worker.UpdatePowerStateDate = DateTime.UtcNow;
                                azureVm.StartAsync();
                            }
                            else
                            {
                                Log.Info("Skipping to avoid penetrating the Azure API: Starting worker " + worker.Name, "ControlPowerStateSingle");
                            }
                        }
                        else if (worker.UpdatePowerState.ToLower() == PowerState.Deallocated.ToString().ToLower())
                        {
                            //Do some check before shut-down                                    
                            if (worker.LastSessionCountAll != 0 &&
                                !(worker.LastSessionDataUtc < DateTime.UtcNow.AddHours(-1)))
                            {
                                //Force stop of powerstate change request
                                Log.Warning(tenant.Tenant, "Skipping deallocation of worker " + worker.Name + " while LastSessionCountAll is not 0. Additionally, removing worker shutdown command from Worker table", "ControlPowerStateSingle");
                                worker.UpdatePowerState = "";
                                worker.UpdatePowerStateStarted = false;
                                worker.UpdatePowerRetryCount = 0;
                                worker.UpdatePowerStateDate = null;
                            }
                            else
                            {
                                //Deallocate
                                if (worker.UpdatePowerStateDate == null || worker.UpdatePowerStateDate?.AddSeconds(155) < DateTime.UtcNow)
                                {
                                    Log.Info(tenant.Tenant, "Deallocating worker " + worker.Name, "ControlPowerStateSingle");
                                    Log.Info(tenant.Tenant, $"Last Worker Data: LastSessionCountAll={worker.LastSessionCountAll} LastSessionDataUtc:{worker.LastSessionDataUtc}", "ControlPowerStateSingle");
                                    worker.UpdatePowerStateDate = DateTime.UtcNow;
                                    // Not awaited; the linked VM state is updated immediately
                                    // after starting the call.
                                    azureVm.DeallocateAsync();
                                    //Update power state to linked worker (otherwise the VM Monitoring script can't detect the start correct)
                                    linkedAzureVm.LastPowerState = PowerState.Deallocated.Value;
                                    linkedAzureVm.SaveChanges();
                                }
                                else
                                {
                                    Log.Info("Skipping to avoid penetrating the Azure API: Deallocating worker " + worker.Name, "ControlPowerStateSingle");
                                }
                            }
                        }
                        else
                        {
                            //Something wrong
                            Log.Warning(tenant.Tenant, "Unknown power state for worker " + worker.Name + " (" + worker.UpdatePowerState + ")", "ControlPowerStateSingle");
                            // An unrecognised request is cleared entirely in this branch, along
                            // with the error message being set.
                            worker.UpdatePowerStateErrorMessage = "Unknown power state";
                            worker.UpdatePowerState = "";
                            worker.UpdatePowerStateStarted = false;
                            worker.UpdatePowerRetryCount = 0;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors while reading state or sending commands are logged here; the worker's
                // power columns are still written afterwards with whatever changes were made
                // before the error.
                Log.Error("Cannot change power state for " + azureVm.Name + ". Message: " + ex.Message, "ControlPowerStateSingle");
            }

            //Stores updated worker data
            worker.UpdatePowerStateInfo();
        }
    }
}
