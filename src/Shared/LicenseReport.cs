using System.Configuration;
using Newtonsoft.Json;

namespace Shared
{
    /// <summary>
    /// Reports the licensed use of the host pools to the vendor
    /// </summary>
    public class LicenseReport
    {
        public class LicenseData
        {
            public string Host { get; set; }
            public int LicenseUsedByHostPoolMaxCount { get; set; }
            public string LicenseUsedByHostPoolName { get; set; }
        }

        public class LogAnalytics
        {
            /// <summary>
            /// Posts the data to the vendor's workspace (fire and forget)
            /// </summary>
            public static void PostDataAsync(LicenseData licenseData)
            {
                Shared.LogAnalytics.PostDataAsync(ConfigurationManager.AppSettings["LicenseReport-WorkspaceId"], ConfigurationManager.AppSettings["LicenseReport-SharedKey"], ConfigurationManager.AppSettings["LicenseReport-LogName"] ?? "SmartScaleLicense", JsonConvert.SerializeObject(licenseData), "");
            }
        }
    }
}
