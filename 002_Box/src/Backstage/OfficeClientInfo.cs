/*
 * Builds the Box API client settings for the Office host: the constructor composes a user-agent
 * string from the host application and this assembly's version, and pushes it into UrlMon. A
 * machine-wide registry value can force the legacy agent; otherwise the legacy text is appended to
 * UrlMon's current agent. The proxy is created on first read unless one is assigned.
 */
using System;
using System.Net;
using Box.Backstage.Utils;
using Box.FileSharing;
using Box.FileSharing.Providers.V2;
using Box.GlobalLibrary;

namespace Box.Backstage
{
    /// <summary>
    ///     Office-specific V2ClientInfo class.
    /// </summary>
    internal class OfficeClientInfo : V2ClientInfo
    {
        private IWebProxy _proxy;
        private const string BoxForOfficeRegistryLocation = @"Software\Box\Box for Office";
        private const string UseLegacyUserAgentRegistryKey = "UseLegacyUserAgent";

        public OfficeClientInfo(string clientId, string clientSecret)
            : base(clientId, clientSecret)
        {
            var appVersion = CommonFunctions.AppVersion();
            var appName = CommonFunctions.AppName();

            // SetUserAgent also hands the string to UrlMon, so constructing an instance changes
            // the process-wide agent as well as this object's.
            UserAgent = SetUserAgent(appName, appVersion);
            Logging.LogDebug("UserAgent: {0}", UserAgent);
        }

        /// <summary>
        /// Starts from the legacy agent and replaces it only when the registry does not request
        /// legacy; any exception from the check or the build keeps the legacy string. UrlMon
        /// receives the result on every path.
        /// </summary>
        private static string SetUserAgent(string appName, string appVersion)
        {
            var userAgent = CreateLegacyUserAgent(appName, appVersion);

            try
            {
                if (!UseLegacyUserAgent())
                {
                    userAgent = CreateCompatibleUserAgent(appName, appVersion);
                }
            }
            catch (Exception e)
            {
                Logging.LogError("Couldn't create compatible User Agent. Defaulting to Legacy UA. Error: " + e.Message);
            }

            UrlMonUtils.SetUserAgent(userAgent);

            return userAgent;
        }

        private static string CreateCompatibleUserAgent(string appName, string appVersion)
        {
            var userAgent = UrlMonUtils.GetUserAgent();
            var legacyAgent = CreateLegacyUserAgent(appName, appVersion);

            // The containment check keeps repeated construction from appending the legacy suffix
            // twice, since UrlMon already holds the combined agent after the first run.
            if (!userAgent.Contains(legacyAgent))
            {
                userAgent = userAgent + " " + legacyAgent;
            }

            return userAgent;
        }

        private static string CreateLegacyUserAgent(string appName, string appVersion)
        {
            // Example: "Box for Office/<assembly version> (<app> <version>);Windows/<OS
            // version>;<arch>", where arch comes from the machine-level environment variable.
            return string.Format("Box for Office/{0} ({1} {2});Windows/{3};{4}", AssemblyVersion, appName, appVersion,
                Environment.OSVersion.Version, Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE",
                    EnvironmentVariableTarget.Machine));
        }

        private static bool UseLegacyUserAgent()
        {
            int isUsingLegacyUseragent;

            var hasRegistryValue = RegistryUtils.GetLocalMachineSubKeyValue(BoxForOfficeRegistryLocation,
                UseLegacyUserAgentRegistryKey, out isUsingLegacyUseragent);

            // Only a present value equal to exactly 1 selects legacy; an absent value or any other
            // number leaves the compatible agent.
            return hasRegistryValue && isUsingLegacyUseragent == 1;
        }

        private static string AssemblyVersion
        {
            get
            {
                return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            }
        }

        public override IWebProxy Proxy
        {
            get
            {
                // The first read creates an AutoProxy and caches it; later reads return the same
                // instance.
                return _proxy ?? (_proxy = new Net.AutoProxy());
            }
            set
            {
                // The setter writes both the base property and _proxy, so this getter returns the
                // assigned proxy.
                base.Proxy = value;
                _proxy = value;
            }
        }
    }
}
