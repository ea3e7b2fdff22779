/*
 * Exposes the static generic ObjectXMLSerializer<T> through the instance interface
 * IXmlSerializerWrapper, so code holding that interface can load and save objects. Every method
 * passes its arguments unchanged to the ObjectXMLSerializer<T> overload of the same shape, using
 * the method's own type parameter, and the class keeps no state between calls. Overloads differ
 * only in where the file lives, a path or a file name inside an IsolatedStorageFile, and in
 * whether a SerializedFormat or an array of extra types is passed along.
 */
using Box.FileSharing;
using System;
using System.IO.IsolatedStorage;

namespace Box.Backstage.Utils
{
    public class XmlSerializerWrapper : IXmlSerializerWrapper
    {
        public T Load<T>(string path) where T : class
        {
            return ObjectXMLSerializer<T>.Load(path);
        }

        public T Load<T>(string path, SerializedFormat serializedFormat) where T : class
        {
            return ObjectXMLSerializer<T>.Load(path, serializedFormat);
        }

        /// <summary>
        /// The extraTypes array is forwarded as given, so any handling of a null or empty array
        /// happens inside ObjectXMLSerializer&lt;T&gt;.
        /// </summary>
        public T Load<T>(string path, Type[] extraTypes) where T : class
        {
            return ObjectXMLSerializer<T>.Load(path, extraTypes);
        }

        /// <summary>
        /// Here fileName is looked up inside the given isolated storage store rather than as a file
        /// system path, and the store is not disposed here, so the caller keeps ownership of it.
        /// </summary>
        public T Load<T>(string fileName, IsolatedStorageFile isolatedStorageDirectory) where T : class
        {
            return ObjectXMLSerializer<T>.Load(fileName, isolatedStorageDirectory);
        }

        public T Load<T>(string fileName, IsolatedStorageFile isolatedStorageDirectory, SerializedFormat serializedFormat) where T : class
        {
            return ObjectXMLSerializer<T>.Load(fileName, isolatedStorageDirectory, serializedFormat);
        }

        public T Load<T>(
            string fileName,
            IsolatedStorageFile isolatedStorageDirectory,
            Type[] extraTypes) where T : class
        {
            return ObjectXMLSerializer<T>.Load(fileName, isolatedStorageDirectory, extraTypes);
        }

        /// <summary>
        /// Save returns nothing, so the caller gets no success flag, and nothing here catches, so
        /// anything ObjectXMLSerializer&lt;T&gt;.Save throws reaches the caller unchanged.
        /// </summary>
        public void Save<T>(T serializableObject, string path) where T : class
        {
            ObjectXMLSerializer<T>.Save(serializableObject, path);
        }
        public void Save<T>(
            T serializableObject,
            string path,
            SerializedFormat serializedFormat) where T : class
        {
            ObjectXMLSerializer<T>.Save(serializableObject, path, serializedFormat);
        }

        public void Save<T>(
            T serializableObject,
            string path,
            Type[] extraTypes) where T : class
        {
            ObjectXMLSerializer<T>.Save(serializableObject, path, extraTypes);
        }

        /// <summary>
        /// The same file name and store used here locate the file for the matching isolated storage
        /// Load overload.
        /// </summary>
        public void Save<T>(
            T serializableObject,
            string fileName,
            IsolatedStorageFile isolatedStorageDirectory) where T : class
        {
            ObjectXMLSerializer<T>.Save(serializableObject, fileName, isolatedStorageDirectory);
        }

        public void Save<T>(
            T serializableObject,
            string fileName,
            IsolatedStorageFile isolatedStorageDirectory,
            SerializedFormat serializedFormat) where T : class
        {
            ObjectXMLSerializer<T>.Save(serializableObject, fileName, isolatedStorageDirectory, serializedFormat);
        }

        public void Save<T>(
            T serializableObject,
            string fileName,
            IsolatedStorageFile isolatedStorageDirectory,
            Type[] extraTypes) where T : class
        {
            ObjectXMLSerializer<T>.Save(serializableObject, fileName, isolatedStorageDirectory, extraTypes);
        }
    }
}
