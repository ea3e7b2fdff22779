/*
 * Holds a device identity record that round-trips through JSON with DataContractJsonSerializer and
 * compares by its product UUID alone. FromJsonString turns text into an instance and wraps every
 * parse failure in DeviceDataParsingException. SerializeToJson turns an instance back into text.
 * Equals, GetHashCode and both operators share one rule: ComputerSystemProductUUID matched
 * case-insensitively, with Version ignored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace Box.Desktop.DeviceId
{
    [DataContract]
    public class DeviceData
    {
        public static DeviceData FromJsonString(string jsonData)
        {
            // Null, empty or whitespace-only input is rejected before the serializer runs, so the
            // message shows <empty> instead of the text.
            if (string.IsNullOrWhiteSpace(jsonData))
            {
                throw new DeviceDataParsingException("Failed to parse DeviceData Json: <empty>");
            }

            try
            {
                var settings = new DataContractJsonSerializerSettings()
                {
                    UseSimpleDictionaryFormat = true
                };

                var serializer = new DataContractJsonSerializer(typeof(DeviceData), settings);

                using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(jsonData)))
                {
                    return serializer.ReadObject(stream) as DeviceData;
                }
            }
            catch (Exception)
            {
                // Any exception raised while parsing is replaced by this one, which carries the
                // full input text and drops the original exception.
                throw new DeviceDataParsingException("Failed to parse DeviceData Json: " + jsonData);
            }
        }

        public string SerializeToJson()
        {
            using (var stream = new MemoryStream())
            {
                var serializer = new DataContractJsonSerializer(typeof(DeviceData));
                serializer.WriteObject(stream, this);
                // WriteObject leaves the position at the end of the stream; without rewinding,
                // ReadToEnd would return an empty string.
                stream.Position = 0;
                using (var streamReader = new StreamReader(stream))
                {
                    return streamReader.ReadToEnd();
                }
            }
        }

        [DataMember]
        public int Version = 1;

        [DataMember]
        public string ComputerSystemProductUUID;

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            // obj is typed as object, so this comparison is by reference and does not recurse into
            // the overloaded operator.
            if (this == obj)
            {
                return true;
            }

            var other = obj as DeviceData;
            return other != null
                   && string.Equals(ComputerSystemProductUUID, other.ComputerSystemProductUUID, StringComparison.OrdinalIgnoreCase);
        }

        public override int GetHashCode()
        {
            var hashCode = -1641113734;
            // A null UUID adds 0. The case-insensitive comparer keeps hashes equal for UUIDs that
            // differ only in letter case, matching Equals.
            hashCode = hashCode * -1521134295 + (ComputerSystemProductUUID == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(ComputerSystemProductUUID));
            return hashCode;
        }

        public static bool operator ==(DeviceData first, DeviceData second)
        {
            // A null left side is settled here without calling Equals; a null right side reaches
            // Equals and yields false.
            if (ReferenceEquals(first, null))
            {
                if (ReferenceEquals(second, null))
                {
                    return true;
                }
                return false;
            }
            return first.Equals(second);
        }

        public static bool operator !=(DeviceData first, DeviceData second)
        {
            return !(first == second);
        }
    }

    public class DeviceDataParsingException : Exception
    {
        public readonly string Reason;
        public DeviceDataParsingException(string reason)
        {
            Reason = reason;
        }
    }
}
