using System.Configuration;

namespace Crypto
{
    /// <summary>
    /// The licence of this installation. A new object is unlicensed: no worker may be started and nothing is reported to the vendor.
    /// </summary>
    public class SmartScaleLicense
    {
        public int WorkerCount { get; set; }
        public int ReportToVendor { get; set; }
        public string HostName { get; set; } = ConfigurationManager.AppSettings["WEBSITE_HOSTNAME"];
    }
}
