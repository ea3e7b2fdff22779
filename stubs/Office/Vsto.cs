// Stand-in for the VSTO runtime (Microsoft.Office.Tools, Microsoft.VisualStudio.Tools.Applications.Runtime): the add-in base class and what the host calls on it.
using System;
using System.ComponentModel;
using Microsoft.Office.Core;
using Microsoft.Office.Tools.Ribbon;
using Microsoft.VisualStudio.Tools.Applications.Runtime;

namespace Microsoft.VisualStudio.Tools.Applications.Runtime
{
    /// <summary>Marks the add-in's startup class.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class StartupObjectAttribute : Attribute
    {
        public StartupObjectAttribute(int index)
        {
            Index = index;
        }

        public int Index { get; private set; }
    }

    /// <summary>Cached data of a document; add-ins have none (their DataHost is null).</summary>
    public interface ICachedDataHost
    {
        bool IsCacheInitialized { get; }
        void FillCachedData(object hostItem);
        void StartCaching(object hostItem, string memberName);
        void StopCaching(object hostItem, string memberName);
        bool IsCached(object hostItem, string memberName);
        bool NeedsFill(object hostItem, string memberName);
    }

    /// <summary>What the host calls on a loaded add-in, in this order.</summary>
    public interface IAddInEntry
    {
        void Initialize();
        void InitializeDataBindings();
        void FinishInitialization();
        IRibbonExtensibility CreateRibbonExtensibilityObject();
        void Shutdown();
    }
}

namespace Microsoft.Office.Tools
{
    public interface Factory
    {
        CustomTaskPaneCollection CreateCustomTaskPaneCollection(IServiceProvider serviceProvider, object hostContext, string primaryCookie, string identifier, object container);
        RibbonFactory GetRibbonFactory();
    }

    /// <summary>The factory the runtime hands to an add-in.</summary>
    public class AddInFactory : Factory, RibbonFactory
    {
        public CustomTaskPaneCollection CreateCustomTaskPaneCollection(IServiceProvider serviceProvider, object hostContext, string primaryCookie, string identifier, object container)
        {
            return new CustomTaskPaneCollection();
        }

        public RibbonFactory GetRibbonFactory()
        {
            return this;
        }
    }

    /// <summary>The add-in's task panes; none are shown by this host.</summary>
    public class CustomTaskPaneCollection : ISupportInitialize, IDisposable
    {
        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }

        public void Dispose()
        {
        }
    }

    public abstract class AddInBase : ISupportInitialize, IAddInEntry
    {
        private readonly IServiceProvider _serviceProvider;

        protected AddInBase(Factory factory, IServiceProvider serviceProvider, string primaryCookie, string identifier)
        {
            _serviceProvider = serviceProvider;
        }

        public event EventHandler Startup;

        public event EventHandler Shutdown;

        protected ICachedDataHost DataHost
        {
            get { return null; }
        }

        /// <summary>The host's object of the given type (its Application), asked from the host.</summary>
        protected T GetHostItem<T>(Type type, string primaryCookie)
        {
            return (T)_serviceProvider.GetService(type);
        }

        protected virtual void Initialize()
        {
        }

        protected virtual void InitializeDataBindings()
        {
        }

        protected virtual void FinishInitialization()
        {
        }

        protected virtual void OnStartup()
        {
            Startup?.Invoke(this, EventArgs.Empty);
        }

        protected virtual void OnShutdown()
        {
            Shutdown?.Invoke(this, EventArgs.Empty);
        }

        protected virtual IRibbonExtensibility CreateRibbonExtensibilityObject()
        {
            return null;
        }

        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }

        void IAddInEntry.Initialize() => Initialize();

        void IAddInEntry.InitializeDataBindings() => InitializeDataBindings();

        void IAddInEntry.FinishInitialization() => FinishInitialization();

        IRibbonExtensibility IAddInEntry.CreateRibbonExtensibilityObject() => CreateRibbonExtensibilityObject();

        void IAddInEntry.Shutdown() => OnShutdown();
    }
}

namespace Microsoft.Office.Tools.Ribbon
{
    public interface RibbonFactory
    {
    }

    /// <summary>The add-in's designer ribbons; this add-in's ribbon comes from XML instead.</summary>
    public abstract class RibbonCollectionBase
    {
        protected RibbonCollectionBase(RibbonFactory factory)
        {
        }
    }
}
