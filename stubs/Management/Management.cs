// Stand-in for WMI (System.Management), which Mono does not implement: the members DeviceIdChecker calls, answering from this machine's identity.
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ConnectionOptions
    {
    }

    /// <summary>
    /// Only the local machine is answered, so there is nothing to connect to.
    /// </summary>
    public class ManagementScope
    {
        public ManagementScope(string path, ConnectionOptions options)
        {
            Path = path;
        }

        public string Path { get; }

        public void Connect()
        {
        }
    }

    public class ObjectQuery
    {
        public ObjectQuery(string queryString)
        {
            QueryString = queryString;
        }

        public string QueryString { get; }
    }

    public class ManagementObject
    {
        private readonly Dictionary<string, object> properties;

        internal ManagementObject(Dictionary<string, object> properties)
        {
            this.properties = properties;
        }

        public object this[string propertyName] => properties[propertyName];
    }

    /// <summary>
    /// Answers "SELECT ... FROM Win32_ComputerSystemProduct" with one instance whose UUID is this
    /// machine's product UUID (/sys/class/dmi/id/product_uuid) or, where that can't be read, its
    /// /etc/machine-id written as a GUID. Any other class has no instances.
    /// </summary>
    public class ManagementObjectSearcher : IDisposable
    {
        private readonly ObjectQuery query;

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            this.query = query;
        }

        public IEnumerable<ManagementObject> Get()
        {
            var match = Regex.Match(query.QueryString, @"^\s*SELECT\s+(.+?)\s+FROM\s+(\w+)", RegexOptions.IgnoreCase);
            if (!match.Success)
            {
                throw new ArgumentException("Invalid query: " + query.QueryString);
            }

            if (string.Equals(match.Groups[2].Value, "Win32_ComputerSystemProduct", StringComparison.OrdinalIgnoreCase))
            {
                var product = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase) { { "UUID", ProductUuid() } };
                yield return new ManagementObject(product);
            }
        }

        private static string ProductUuid()
        {
            try
            {
                return Guid.Parse(File.ReadAllText("/sys/class/dmi/id/product_uuid").Trim()).ToString("D").ToUpperInvariant();
            }
            catch (Exception)
            {
                return Guid.ParseExact(File.ReadAllText("/etc/machine-id").Trim(), "N").ToString("D").ToUpperInvariant();
            }
        }

        public void Dispose()
        {
        }
    }
}
