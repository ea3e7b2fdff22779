/*
 * Process-wide registry that maps each service type to one registered object, reached through the
 * Instance singleton, which is created lazily.
 */
using System;
using System.Collections.Generic;

namespace Box.Backstage.Services
{
    public class ServiceLocator
    {
        private readonly Dictionary<Type, object> services = new Dictionary<Type, object>();

        private static ServiceLocator instance;

        private static readonly object LockObject = new object();

        public static ServiceLocator Instance
        {
            get
            {
                lock (LockObject)
                {
                    if (instance == null)
                    {
                        instance = new ServiceLocator();
                    }
                }

                return instance;
            }
        }

        public void RegisterInstance<T>(T instance)
        {
            // Keyed by the type argument T, not the object's runtime type; registering the same T
            // twice throws ArgumentException from Dictionary.Add.
            services.Add(typeof(T), instance);
        }

        public T GetService<T>()
        {
            var type = typeof(T);

            object service;

            // For an unregistered type, service stays null, so a reference-type lookup returns
            // null instead of throwing.
            services.TryGetValue(type, out service);

            return (T)service;
        }
    }
}
