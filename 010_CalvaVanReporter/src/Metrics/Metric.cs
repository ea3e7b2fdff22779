/*
 * Base for all metrics. Construction captures the versions, the environment, a new event GUID and
 * the creation time, and Data turns them into the flat string dictionary that both the local store
 * and the HTTP endpoint receive. Subclasses supply Name, Category and EventType, and they extend
 * the dictionary through AddCustomData.
 */
namespace CalvaVan.Reporter.Metrics
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Reflection;

    public abstract class Metric
    {
        /// <summary>
        /// Chains to the private constructor first, so the captured values are set before the
        /// component.
        /// </summary>
        public Metric(Component component)
            : this()
        {
            this.Component = component;
        }

        private Metric()
        {
            // File version of this reporter's own assembly, not of the host process.
            this.ApplicationVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
            this.Environment = MetricsHelper.GetEnvironment();
            this.EventGuid = Guid.NewGuid();
            // Unix time in whole seconds; the int cast drops the fraction.
            this.Created = (int)DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1)).TotalSeconds;
            this.OSVersion = System.Environment.OSVersion.Version.ToString();
            // Version of the current process's main executable, read from its file.
            this.OfficeVersion = FileVersionInfo.GetVersionInfo(Process.GetCurrentProcess().MainModule.FileName).FileVersion;
        }

        public abstract string Name { get; }

        public abstract string Category { get; }

        public string ApplicationVersion { get; }

        public string OSVersion { get; }

        public string OfficeVersion { get; }

        public string Environment { get; }

        public abstract EventType EventType { get; }

        public Guid EventGuid { get; }

        public int Created { get; }

        /// <summary>
        /// Built anew on every read, so the device id is looked up each time and later changes to
        /// UserId or EnterpriseId show up. Subclass keys go in through Add, which throws on a key
        /// that is already present, so replacing a base key needs the indexer, as UserActionMetric
        /// does.
        /// </summary>
        public Dictionary<string, string> Data
        {
            get
            {
                var data = new Dictionary<string, string>
                {
                    { "application_version", this.ApplicationVersion },
                    { "os_version",  this.OSVersion },
                    { "office_version", this.OfficeVersion },
                    { "office_app", this.Component.ToString() },
                    { "environment", this.Environment },
                    { "category", this.Category },
                    { "event_type", this.EventType.ToString() },
                    { "installation_id", MetricsHelper.GetDeviceId() },
                    { "event_guid", this.EventGuid.ToString() },
                    { "created", this.Created.ToString() },
                    { "user_id", !string.IsNullOrEmpty(this.UserId) ? this.UserId : string.Empty },
                    { "enterprise_id", this.EnterpriseId ?? string.Empty },
                };

                this.AddCustomData(data);

                return data;
            }
        }

        public string UserId { get; set; }

        public string EnterpriseId { get; set; }

        /// <summary>
        /// Private, so outside code sees the component only as office_app in Data.
        /// </summary>
        private Component Component { get; }

        protected virtual void AddCustomData(Dictionary<string, string> data)
        {
        }
    }
}
