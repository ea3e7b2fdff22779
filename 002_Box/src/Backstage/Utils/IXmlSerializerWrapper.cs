using System;

namespace Box.Backstage.Utils
{
    /// <summary>
    /// Loads and saves objects as XML files.
    /// </summary>
    public interface IXmlSerializerWrapper
    {
        T Load<T>(string path, params Type[] extraTypes) where T : class;

        void Save<T>(T serializableObject, string path) where T : class;

        void Save<T>(T serializableObject, string path, params Type[] extraTypes) where T : class;
    }
}
