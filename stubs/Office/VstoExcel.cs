// Stand-in for the VSTO runtime's Excel part (Microsoft.Office.Tools.Excel): the factory handed to an Excel add-in and its smart tag collection.
using System;
using System.ComponentModel;

namespace Microsoft.Office.Tools
{
    /// <summary>The add-in's smart tags; none are shown by this host.</summary>
    public class SmartTagCollection : ISupportInitialize, IDisposable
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
}

namespace Microsoft.Office.Tools.Excel
{
    public interface ApplicationFactory : Factory
    {
        SmartTagCollection CreateSmartTagCollection(IServiceProvider serviceProvider, object hostContext, string primaryCookie, string identifier, object container);
    }

    /// <summary>The factory the runtime hands to an Excel add-in.</summary>
    public class ExcelAddInFactory : AddInFactory, ApplicationFactory
    {
        public SmartTagCollection CreateSmartTagCollection(IServiceProvider serviceProvider, object hostContext, string primaryCookie, string identifier, object container)
        {
            return new SmartTagCollection();
        }
    }
}
