/*
 * Builds a snapshot of the machine: the OS version, its bitness, installed crypto providers of the
 * CryptoProvider.VipNet and CryptoProvider.CryptoPro types, embedded license information for a
 * given subject key id, and the firewall state. Lookup failures are logged and the partly filled
 * object is still returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RenreRen.CryptoAPI;
using RenreRen.Messaging.Behaviours.WebReport;
using RenreRen.Messaging.Behaviours.WebReport.Helpers;
using NLog;

namespace RenreRen.Common
{
    public class SystemInfo
    {
        public string OS { get; set; }
        public bool Is64Bit { get; set; }
        public IEnumerable<CSPInfo> Providers { get; set; }
        public FirewallState FirewallState { get; set; }
        
        public EmbeddedLicenseInfo EmbeddedLicenseInfo { get; set; }
    }

    public static class SystemInfoGatherer
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();

        public static SystemInfo GetSystemInfo(string subjectKeyId)
        {
            // The OS fields are set before the try block, so they are present even when later
            // lookups fail.
            var systemInfo = new SystemInfo
            {
                OS = Environment.OSVersion.ToString(),
                Is64Bit = Environment.Is64BitOperatingSystem,
            };

            try
            {
                var publicProviderTypes = new[] { CryptoProvider.VipNet, CryptoProvider.CryptoPro };
                // GetProvidersEx runs here, but Where is deferred. The code filter is applied only
                // when Providers is enumerated by a consumer.
                systemInfo.Providers = CryptoEngine.GetProvidersEx()
                    .Where(c => publicProviderTypes.Cast<int>().Contains(c.ProviderCode));

                EmbeddedLicenseInfo licInfo = EmbeddedLicenseHelper.GetEmbeddedLicenseInfo(subjectKeyId);
                systemInfo.EmbeddedLicenseInfo   = licInfo;
                systemInfo.FirewallState = FirewallHelper.GetFirewallState();
            }
            catch (Exception ex)
            {
                // A failure leaves the property being set and every later one at its default, and
                // the method still returns the object.
                _logger.Error(ex, "Ошибка получения информации об установленных криптопровайдерах");
            }

            return systemInfo;
        }
        

    }
}
