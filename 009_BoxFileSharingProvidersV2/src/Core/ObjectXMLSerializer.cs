/*
 * Saves an object of type T to a file path or an isolated storage file and loads it back, as an
 * XML document by default or with BinaryFormatter on request. Each public overload opens a stream,
 * passes it to Read or Write with the chosen format and extra types, and disposes the stream when
 * done. The format is not recorded in the file, so a load must name the format the save used.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Runtime.Serialization.Formatters.Binary;
using System.Xml.Serialization;

namespace Box.FileSharing
{
    public enum SerializedFormat
    {
        Binary,
        Document
    }

    /// <summary>
    /// Loads and saves an object as an XML document (or in binary form), at a path or in an isolated store.
    /// </summary>
    public static class ObjectXMLSerializer<T> where T : class
    {
        public static T Load(string path)
        {
            return Load(path, SerializedFormat.Document);
        }

        public static T Load(string path, SerializedFormat serializedFormat)
        {
            // File.OpenRead throws when the path does not exist, and nothing here catches it.
            using (var stream = File.OpenRead(path))
            {
                return Read(stream, serializedFormat, null);
            }
        }

        /// <summary>
        /// extraTypes lists derived types the XmlSerializer must know about, for members declared
        /// as a base type.
        /// </summary>
        public static T Load(string path, Type[] extraTypes)
        {
            using (var stream = File.OpenRead(path))
            {
                return Read(stream, SerializedFormat.Document, extraTypes);
            }
        }

        public static T Load(string fileName, IsolatedStorageFile isolatedStorageDirectory)
        {
            return Load(fileName, isolatedStorageDirectory, SerializedFormat.Document);
        }

        public static T Load(string fileName, IsolatedStorageFile isolatedStorageDirectory, SerializedFormat serializedFormat)
        {
            // FileMode.Open requires the file to exist already in the store.
            using (var stream = new IsolatedStorageFileStream(fileName, FileMode.Open, isolatedStorageDirectory))
            {
                return Read(stream, serializedFormat, null);
            }
        }

        public static T Load(string fileName, IsolatedStorageFile isolatedStorageDirectory, Type[] extraTypes)
        {
            using (var stream = new IsolatedStorageFileStream(fileName, FileMode.Open, isolatedStorageDirectory))
            {
                return Read(stream, SerializedFormat.Document, extraTypes);
            }
        }

        public static void Save(T serializableObject, string path)
        {
            Save(serializableObject, path, SerializedFormat.Document);
        }

        public static void Save(T serializableObject, string path, SerializedFormat serializedFormat)
        {
            // File.Create overwrites any existing file at the path, starting from its first byte.
            using (var stream = File.Create(path))
            {
                Write(stream, serializableObject, serializedFormat, null);
            }
        }

        public static void Save(T serializableObject, string path, Type[] extraTypes)
        {
            using (var stream = File.Create(path))
            {
                Write(stream, serializableObject, SerializedFormat.Document, extraTypes);
            }
        }

        public static void Save(T serializableObject, string fileName, IsolatedStorageFile isolatedStorageDirectory)
        {
            Save(serializableObject, fileName, isolatedStorageDirectory, SerializedFormat.Document);
        }

        public static void Save(T serializableObject, string fileName, IsolatedStorageFile isolatedStorageDirectory, SerializedFormat serializedFormat)
        {
            // FileMode.Create likewise overwrites an existing file in the store.
            using (var stream = new IsolatedStorageFileStream(fileName, FileMode.Create, isolatedStorageDirectory))
            {
                Write(stream, serializableObject, serializedFormat, null);
            }
        }

        public static void Save(T serializableObject, string fileName, IsolatedStorageFile isolatedStorageDirectory, Type[] extraTypes)
        {
            using (var stream = new IsolatedStorageFileStream(fileName, FileMode.Create, isolatedStorageDirectory))
            {
                Write(stream, serializableObject, SerializedFormat.Document, extraTypes);
            }
        }

        /// <summary>
        /// The binary path ignores extraTypes, and its cast throws InvalidCastException when the
        /// stream holds another type.
        /// </summary>
        private static T Read(Stream stream, SerializedFormat serializedFormat, Type[] extraTypes)
        {
            if (serializedFormat == SerializedFormat.Binary)
            {
                return (T)new BinaryFormatter().Deserialize(stream);
            }
            // A null extraTypes becomes Type.EmptyTypes, so the constructor always receives an
            // array.
            return (T)new XmlSerializer(typeof(T), extraTypes ?? Type.EmptyTypes).Deserialize(stream);
        }

        private static void Write(Stream stream, T serializableObject, SerializedFormat serializedFormat, Type[] extraTypes)
        {
            if (serializedFormat == SerializedFormat.Binary)
            {
                // BinaryFormatter throws SerializationException unless T and the types it holds
                // are marked serializable.
                new BinaryFormatter().Serialize(stream, serializableObject);
                return;
            }
            // XmlSerializer throws InvalidOperationException unless T is public with a
            // parameterless constructor.
            new XmlSerializer(typeof(T), extraTypes ?? Type.EmptyTypes).Serialize(stream, serializableObject);
        }
    }
}
