/*
 * Reads whether the Windows firewall is on for each profile through the late-bound firewall policy
 * COM object, and summarizes the results. The COM object is created once, on first use, and shared
 * by all later calls. When it cannot be created, GetFirewallState returns null instead of a state.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RenreRen.Messaging.Behaviours.WebReport.Helpers
{
    public static class FirewallHelper
    {
        private static readonly Lazy<dynamic> _netFwPolicy = new Lazy<dynamic>(() =>
        {
            Type firewallPolicy;
            try
            {
                firewallPolicy = Type.GetTypeFromProgID("HNetCfg.FwPolicy2");
            }
            catch (NotImplementedException)
            {
                // Mono has no COM class registry: the same as a missing class on Windows.
                return null;
            }
            if (firewallPolicy == null)
            {
                return null;
            }
            return Activator.CreateInstance(firewallPolicy);
        });

        /// <summary>
        /// Holds every FirewallProfileType value, and GetFirewallState queries each one in turn.
        /// </summary>
        private static readonly FirewallProfileType[] _firewallProfiles = Enum.GetValues(typeof(FirewallProfileType)) as FirewallProfileType[];

        public static FirewallState GetFirewallState()
        {
	        if (_netFwPolicy?.Value == null)
	        {
		        return null;
	        }

			var firewallState = new FirewallState();
            firewallState.Profiles.AddRange(_firewallProfiles.Select(CheckFirewallProfile));
            return firewallState;
        }

        /// <summary>
        /// A profile whose query fails, through a COM error or a runtime binding error on the
        /// dynamic call, is reported with IsEnabled null. The rest of the state is still built.
        /// </summary>
        private static FirewallProfileInfo CheckFirewallProfile(FirewallProfileType profileType) {
            try
            {
                return new FirewallProfileInfo
                {
                    Type = profileType,
                    IsEnabled = _netFwPolicy.Value.FirewallEnabled((int)profileType)
                };
            }
            catch (Exception)
            {
                return new FirewallProfileInfo
                {
                    Type = profileType,
                    IsEnabled = null
                };
            }
        }

	}

    public class FirewallState
    {
        /// <summary>
        /// True if any profile is enabled, counting unknown (null) as off. For example, true, null
        /// and false give true, while three nulls give false.
        /// </summary>
        public bool IsEnabled => Profiles.Any(x => x.IsEnabled ?? false);
        public List<FirewallProfileInfo> Profiles { get; set; } = new List<FirewallProfileInfo>();
    }

    public class FirewallProfileInfo
    {
        public FirewallProfileType Type { get; set; }
        public string TypeString => Type.ToString();
        public bool? IsEnabled { get; set; }
    }
}
