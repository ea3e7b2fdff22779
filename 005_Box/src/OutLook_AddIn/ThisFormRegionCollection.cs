namespace Box.OutLook_AddIn
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using Microsoft.Office.Interop.Outlook;
    using Microsoft.Office.Tools.Outlook;

    /// <summary>
    /// FormRegionCollections
    /// </summary>
    [SuppressMessage("Globalization", "CA1303:Do not pass literals as localized parameters", MessageId = "Microsoft.VisualStudio.Tools.Applications.Attributes.StartupObjectAttribute.#ctor(System.String,Microsoft.VisualStudio.Tools.Applications.Attributes.LanguageSupport)", Justification = "Internal Implementation")]
    [System.Diagnostics.DebuggerNonUserCode]
    internal sealed class ThisFormRegionCollection : FormRegionCollectionBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ThisFormRegionCollection" /> class.
        /// </summary>
        /// <param name="list">IList</param>
        public ThisFormRegionCollection(System.Collections.Generic.IList<Microsoft.Office.Tools.Outlook.IFormRegion> list)
            : base(list)
        {
        }

        /// <summary>
        /// Gets WindowFormRegionCollection
        /// </summary>
        /// <param name="explorer">Holds the Explorer instance.</param>
        /// <returns>Returns a WindowFormRegionCollection.</returns>
        internal WindowFormRegionCollection this[Microsoft.Office.Interop.Outlook.Explorer explorer]
        {
            get
            {
                // The explorer overload and the inspector overload differ only in the window type
                // passed through; both ask the add-in for the form regions of that one window and
                // cast the result to WindowFormRegionCollection.
                return (WindowFormRegionCollection)Globals.ThisAddIn.GetFormRegions(explorer, typeof(WindowFormRegionCollection));
            }
        }

        /// <summary>
        /// Gets WindowFormRegionCollection
        /// </summary>
        /// <param name="inspector">Holds the Inspector instance.</param>
        /// <returns>Returns a WindowFormRegionCollection.</returns>
        internal WindowFormRegionCollection this[Microsoft.Office.Interop.Outlook.Inspector inspector]
        {
            get
            {
                // The cast relies on GetFormRegions creating an instance of the type passed as its
                // second argument; passing any other type here would make the cast throw.
                return (WindowFormRegionCollection)Globals.ThisAddIn.GetFormRegions(inspector, typeof(WindowFormRegionCollection));
            }
        }
    }
}
