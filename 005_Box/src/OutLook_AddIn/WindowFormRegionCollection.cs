namespace Box.OutLook_AddIn
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using Microsoft.Office.Tools.Outlook;

    /// <summary>
    /// WindowFormRegionCollection
    /// </summary>
    [SuppressMessage("Globalization", "CA1303:Do not pass literals as localized parameters", MessageId = "Microsoft.VisualStudio.Tools.Applications.Attributes.StartupObjectAttribute.#ctor(System.String,Microsoft.VisualStudio.Tools.Applications.Attributes.LanguageSupport)", Justification = "Internal Implementation")]
    [System.Diagnostics.DebuggerNonUserCode]
    internal sealed class WindowFormRegionCollection : FormRegionCollectionBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="WindowFormRegionCollection" /> class.
        /// </summary>
        /// <param name="list">IList</param>
        public WindowFormRegionCollection(System.Collections.Generic.IList<Microsoft.Office.Tools.Outlook.IFormRegion> list)
            : base(list)
        {
        }
    }
}
