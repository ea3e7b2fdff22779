// Stand-in for the VSTO runtime's Outlook part (Microsoft.Office.Tools.Outlook): the Outlook add-in base class, its factory and form region collections.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection;
using Microsoft.Office.Tools.Ribbon;

namespace Microsoft.Office.Tools.Outlook
{
    public interface Factory : Microsoft.Office.Tools.Factory
    {
    }

    /// <summary>The factory the runtime hands to an Outlook add-in.</summary>
    public class OutlookAddInFactory : AddInFactory, Factory
    {
    }

    /// <summary>A form region the add-in shows inside an Outlook window; this host shows none.</summary>
    public interface IFormRegion
    {
    }

    /// <summary>The form regions of the add-in, or of one window.</summary>
    public class FormRegionCollectionBase : ReadOnlyCollection<IFormRegion>
    {
        public FormRegionCollectionBase(IList<IFormRegion> list)
            : base(list)
        {
        }
    }

    public abstract class OutlookAddInBase : AddInBase
    {
        protected OutlookAddInBase(Factory factory, IServiceProvider serviceProvider, string primaryCookie, string identifier)
            : base(factory, serviceProvider, primaryCookie, identifier)
        {
        }

        /// <summary>The add-in's form regions: none are registered with this host.</summary>
        public IList<IFormRegion> GetFormRegions() => new List<IFormRegion>();

        /// <summary>The form regions of one explorer or inspector, as a collection of the given type.</summary>
        public FormRegionCollectionBase GetFormRegions(object window, Type type)
        {
            return (FormRegionCollectionBase)Activator.CreateInstance(type, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new object[] { GetFormRegions() }, null);
        }
    }

    public static class RibbonCollectionExtensions
    {
        /// <summary>The designer ribbons of one explorer or inspector; the add-in's ribbon comes from XML, so there are none (null).</summary>
        public static T GetRibbonContextCollection<T>(this RibbonCollectionBase ribbons, object window) where T : RibbonCollectionBase
        {
            return null;
        }
    }
}
