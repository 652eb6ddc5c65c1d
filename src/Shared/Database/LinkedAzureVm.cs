/*
 * Stores and refreshes the link between a worker and its Azure virtual machine in the
 * LinkedAzureVms table. The id constructor reads a row by key, and SaveChanges inserts or
 * overwrites the row. UpdateWorkersFromAzure walks every subscription that the tenant's endpoint
 * key can reach, lists each subscription's VMs, matches them to the tenant's workers and saves a
 * link with the VM's current power state. Each method opens and disposes its own ScContext, so no
 * database state is shared between calls.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Data.Entity.Migrations;
using System.Linq;
using System.Reflection;
using Microsoft.Azure.Management.Compute.Fluent;

namespace Shared
{
    /// <summary>
    /// Link between a worker and its virtual machine in Azure
    /// </summary>
    public class LinkedAzureVm
    {
        /// <summary>
        /// Id of the worker: the vmId of the Azure VM
        /// </summary>
        [Key]
        public Guid Id { get; set; }

        /// <summary>
        /// Azure resource id of the VM
        /// </summary>
        public string VmId { get; set; }
        public Guid SubscriptionId { get; set; }
        public string LastPowerState { get; set; }

        public LinkedAzureVm()
        {

        }

        /// <summary>
        /// If no row has this id, the object keeps its defaults: Id stays Guid.Empty, not the
        /// requested id, and the strings stay null.
        /// </summary>
        public LinkedAzureVm(Guid id)
        {
            using (var db = new ScContext())
            {
                var linkedAzureVm = db.LinkedAzureVms.FirstOrDefault(v => v.Id == id);
                if (linkedAzureVm != null)
                {
                    Id = linkedAzureVm.Id;
                    VmId = linkedAzureVm.VmId;
                    SubscriptionId = linkedAzureVm.SubscriptionId;
                    LastPowerState = linkedAzureVm.LastPowerState;
                }
            }
        }

        public bool SaveChanges()
        {
            try
            {
                using (var db = new ScContext())
                {
                    // AddOrUpdate matches on the key Id, so an existing link for the worker is
                    // overwritten and a new one is inserted.
                    db.LinkedAzureVms.AddOrUpdate(this);
                    db.SaveChanges();
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Error("Error writing data to database. Error message is: " + ex.Message, MethodBase.GetCurrentMethod().Name);
                // Database failures are logged and become false rather than an exception, so
                // callers must check the result.
                return false;
            }
        }

        /// <summary>
        /// Links the workers of a tenant to the virtual machines of its Azure subscriptions
        /// </summary>
        public void UpdateWorkersFromAzure(Guid tenant)
        {
            try
            {
                EndPointKey endPointKey = new EndPointKey(tenant);
                using (var db = new ScContext())
                {
                    // The tenant's workers are loaded once into memory, so matching them against
                    // each VM needs no further queries.
                    var workers = db.Workers.Where(w => w.Tenant == tenant).ToList();
                    // This first authentication has no previous identity and no subscription id
                    // and is used only to list subscriptions. Each pass of the loop replaces
                    // azureIdentity with one obtained for that subscription before its VMs are
                    // listed.
                    Microsoft.Azure.Management.Fluent.Azure azureIdentity = Tools.Azure.GetAzureAuthentication(null, "", endPointKey);
                    foreach (var subscription in azureIdentity.Subscriptions.List())
                    {
                        azureIdentity = Tools.Azure.GetAzureAuthentication(azureIdentity, subscription.SubscriptionId, endPointKey);
                        foreach (IVirtualMachine virtualMachine in azureIdentity.VirtualMachines.List())
                        {
                            // Guid.ToString gives lower-case hex, so a VMId in upper case still
                            // matches: "ABC…" equals "abc…" when case is ignored.
                            Worker worker = workers.FirstOrDefault(w => string.Equals(w.Id.ToString(), virtualMachine.VMId, StringComparison.OrdinalIgnoreCase));
                            if (worker != null)
                            {
                                Log.Info(tenant, "Linking worker " + worker.Name + " to " + virtualMachine.Id, MethodBase.GetCurrentMethod().Name);
                                // Each link is saved through its own context. The bool result is
                                // not checked, so a failed write is only logged and the loop goes
                                // on.
                                new LinkedAzureVm()
                                {
                                    Id = worker.Id,
                                    VmId = virtualMachine.Id,
                                    SubscriptionId = Guid.Parse(subscription.SubscriptionId),
                                    LastPowerState = (virtualMachine.PowerState ?? PowerState.Unknown).ToString()
                                }.SaveChanges();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from authentication, listing or Guid.Parse ends the whole update.
                // Links saved before the exception stay saved.
                Log.Error(tenant, "Cannot update workers from Azure. Error message is: " + ex.Message, MethodBase.GetCurrentMethod().Name);
            }
        }
    }
}
