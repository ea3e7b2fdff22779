// Stand-in for the rest of Office's shared library (Microsoft.Office.Core) that the add-ins use; the ribbon interfaces are the project's own (002_Box/Office.Core.csproj).
using System.Globalization;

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

    /// <summary>The host's languages: the language id (LCID) of each use, taken from the culture the host started in.</summary>
    public class LanguageSettings
    {
        private readonly int _uiLanguage = CultureInfo.CurrentUICulture.LCID;

        public int this[MsoAppLanguageID id]
        {
            get { return _uiLanguage; }
        }
    }
}
