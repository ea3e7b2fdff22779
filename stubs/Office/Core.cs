// Stand-in for the rest of Office's shared library (Microsoft.Office.Core) that the add-ins use; the ribbon interfaces are the project's own (002_Box/Office.Core.csproj).
using System;
using System.Globalization;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace Microsoft.Office.Core
{
    public enum MsoTriState
    {
        msoTrue = -1,
        msoFalse = 0,
        msoTriStateMixed = -2
    }

    public enum MsoAppLanguageID
    {
        msoLanguageIDUI
    }

    /// <summary>The thread Office runs on (the one that made the application): a call from another thread is carried out there, as COM does for Office.</summary>
    public class OfficeThread
    {
        private readonly SynchronizationContext _context = SynchronizationContext.Current;
        private readonly int _thread = Thread.CurrentThread.ManagedThreadId;

        internal T Run<T>(Func<T> call)
        {
            if (_context == null || Thread.CurrentThread.ManagedThreadId == _thread)
            {
                return call();
            }
            T result = default(T);
            Exception error = null;
            _context.Send(_ => { try { result = call(); } catch (Exception ex) { error = ex; } }, null);
            if (error != null)
            {
                ExceptionDispatchInfo.Capture(error).Throw();
            }
            return result;
        }

        internal void Run(Action call) => Run(() => { call(); return 0; });
    }

    /// <summary>The host's languages: the language id (LCID) of each use, taken from the culture the host started in.</summary>
    public class LanguageSettings
    {
        private readonly int _uiLanguage = CultureInfo.CurrentUICulture.LCID;

        public int get_LanguageID(MsoAppLanguageID id)
        {
            return _uiLanguage;
        }
    }
}
